using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.SQL;
using SQLite;
using Xunit;

namespace Tests;

// The tests swap AgentDatabase.Database and the repair flag, so they run apart from the other
// tests on the program's statics.
[Collection("Statics")]
public class AgentDatabaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("agentdb").FullName;
    private string DbPath => Path.Combine(_dir, "fileDB.db3");

    public void Dispose()
    {
        Statics.Conf.RepairDatabase = false;
    }

    private async Task<AgentDatabase> Open()
    {
        AgentDatabase.Init();
        AgentDatabase.Database = await AgentDatabase.CreateAsync(DbPath);
        return AgentDatabase.Database;
    }

    private static Microphone Mic(int id) => new Microphone(new ConfigurationData.objectsMicrophone { id = id, name = "mic" + id });

    private async Task<AgentFile> AddRecording(IAgentControl io, string name, DateTime createdUtc, string tags = "")
    {
        var fi = new FileInfo(Path.Combine(_dir, name));
        File.WriteAllText(fi.FullName, "data");
        var af = Statics.GenerateAgentFile(io, fi);
        af.CreatedDateTicksUTC = createdUtc.Ticks;
        af.DurationSeconds = 30;
        af.Tags = tags;
        await Statics.FileAdd(af);
        return af;
    }

    [Fact]
    public async Task RecordingAndAlertAreListedAsTheApiReadsThem()
    {
        var db = await Open();
        var mic = Mic(41);
        var af = await AddRecording(mic, "41_rec.mp3", DateTime.UtcNow);
        int alertId = await db.AddAlert(mic, "alert", "Loud noise", "sound");

        // files-window: the count and the page under the same WHERE clause
        string where = "(ObjectId = ? AND ObjectTypeId = ?)";
        object[] args = [41, 1];
        Assert.Equal(1, await db.CountAgentFilesWhereAsync(where, args));
        var page = await db.GetAgentFilesWindowAsync(where, args, 10, 0, false);
        Assert.Contains("\"fn\":\"41_rec.mp3\"", Assert.Single(page).JSONDescription);
        Assert.Equal(af.ID, (await Statics.FileSetWatched("41_rec.mp3")).ID);

        // getalertcount / getalerts / getalertimage
        Assert.Equal(1, await db.AlertsCount());
        string json = await db.BuildAlertJSON(true, "noise", 0, 0, 0);
        Assert.Contains("\"id\":" + alertId, json);
        Assert.Contains("\"msg\":\"Loud noise\"", json);
        await db.MarkAsRead(alertId);
        Assert.Equal(0, await db.AlertsCount());
    }

    [Fact]
    public async Task TagsAndInvestigationsAreSavedAndReadBack()
    {
        var db = await Open();
        var mic = Mic(42);
        var af = await AddRecording(mic, "42_rec.mp3", DateTime.UtcNow, "sound");

        await Statics.FileAddTags("42_rec.mp3", "Dog, sound", 5);
        Assert.Equal("sound,Dog", (await db.GetAgentFileAsync("42_rec.mp3")).Tags);
        Assert.Contains("Dog", db.RecordingTags);

        await Statics.AddImageTags(mic, "grab1.jpg", "cat");
        await Statics.AddImageTags(mic, "grab1.jpg", "bird");
        Assert.Equal("bird", Assert.Single(await db.GetImageTagsAsync(42)).Tags);

        var inv = new Investigations { Name = "Case", Date = DateTime.UtcNow, Open = true };
        await db.SaveInvestigationAsync(inv);
        inv.AddFileLink(new FileLink { ID = af.ID, Comment = "barking", Ident = "x" });
        await db.SaveInvestigationAsync(inv);
        var stored = Assert.Single(await db.GetInvestigations());
        Assert.Equal("barking", Assert.Single(stored.FileIDs).Comment);
        await db.DeleteInvestigation(stored.ID);
        Assert.Empty(await db.GetInvestigations());
    }

    [Fact]
    public async Task DeletingKeepsLockedFilesAndRemovesTheRest()
    {
        var db = await Open();
        var mic = Mic(43);
        await AddRecording(mic, "43_a.mp3", DateTime.UtcNow);
        await AddRecording(mic, "43_b.mp3", DateTime.UtcNow);
        await Statics.FileSetLocked("43_b.mp3", true);

        var refs = await db.GetAgentFileDeleteRefsAsync(43, 1, ["43_a.mp3", "43_b.mp3"]);
        Assert.True(refs["43_b.mp3"].Locked);
        Assert.Equal(0, await db.FlushFileOpsAsync([refs["43_a.mp3"].ID], [], []));
        Assert.Equal(["43_b.mp3"], (await db.GetAgentFilesAsync(mic)).Select(f => f.Filename));
    }

    [Fact]
    public async Task DayCountsPutADevicesRecordingsOfOneDayTogether()
    {
        var db = await Open();
        var mic = Mic(44);
        var day = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        await AddRecording(mic, "44_a.mp3", day);
        await AddRecording(mic, "44_b.mp3", day.AddHours(1));

        var rows = await db.GetAgentFilesDayCountsByDeviceAsync("ObjectId = ?", [44], 0);
        Assert.Equal(2, Assert.Single(rows).C);
    }

    // A database with recordings, written by sqlite-net as the program writes it, then closed.
    private void WriteRecordings(int count)
    {
        using var c = new SQLiteConnection(DbPath, storeDateTimeAsTicks: true);
        c.CreateTable<AgentFile>();
        for (int i = 0; i < count; i++)
            c.Insert(new AgentFile { Filename = i + ".mp4", ObjectId = 45, ObjectTypeId = 2, AlertData = new string('a', 500) });
    }

    [Fact]
    public async Task RepairCommandRebuildsADamagedFile()
    {
        WriteRecordings(300);
        using (var fs = new FileStream(DbPath, FileMode.Open))
        {
            fs.Position = fs.Length / 2;
            fs.Write(Enumerable.Repeat((byte)0xAB, 4096).ToArray());
        }

        Statics.Conf.RepairDatabase = true;
        var db = await Open();

        Assert.False(Statics.Conf.RepairDatabase);
        int left = await db.CountAgentFilesWhereAsync("ObjectId = ?", [45]);
        Assert.InRange(left, 1, 299);
        Assert.False(File.Exists(Path.Combine(_dir, "fileDB_CORRUPTED_BACKUP.db3")));
    }

    [Fact]
    public async Task AnUnreadableFileIsKeptAsBackupAndANewOneOpened()
    {
        WriteRecordings(10);
        using (var fs = new FileStream(DbPath, FileMode.Open))
            fs.Write(new byte[100]);

        var db = await Open();

        Assert.Equal(0, await db.CountAgentFilesWhereAsync("1", []));
        Assert.True(File.Exists(Path.Combine(_dir, "fileDB_CORRUPTED_BACKUP.db3")));
    }
}
