using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.SQL;
using Xunit;

namespace Tests;

/// <summary>
/// The API's command groups, run the way the web server, the relay and the MCP client run
/// them: through JsonProcessor.LoadJson, on the program's own configuration and objects.
/// </summary>
[Collection("Statics")]
public class JsonProcessorTests
{
    private static async Task<JsonNode> Run(string cmd, string args = "", string data = "", int oid = 0, int ot = 0)
    {
        string reply = await JsonProcessor.LoadJson(oid, ot, "en", cmd, cmd + args, data);
        return JsonNode.Parse(reply);
    }

    // A posted settings form: one section whose items are bound to members of the edited object.
    private static string Form(string ident, params (string bindto, JsonNode value)[] items)
    {
        var list = new JsonArray(items.Select(i => (JsonNode)new JsonObject { ["bindto"] = i.bindto, ["value"] = i.value }).ToArray());
        return new JsonObject { ["ident"] = ident, ["sections"] = new JsonArray(new JsonObject { ["items"] = list }) }.ToJsonString();
    }

    // A camera added as the add-device form adds one (source type 2).
    internal static async Task<Camera> AddCamera()
    {
        var added = await Run("adddevice", "&ot=2&sourceTypeID=2");
        Assert.Equal("editsource", added["actionResult"]!.ToString());
        Assert.Equal(2, (int)added["typeID"]!);
        return (Camera)Statics.GetControl(2, (int)added["ID"]!);
    }

    [Fact]
    public async Task AddedCameraIsInTheObjectList()
    {
        int id = (await AddCamera()).ObjectID;
        var list = (await Run("loadobjects")).AsArray();
        Assert.Contains(list, o => (int)o!["typeID"]! == 2 && (int)o["id"]! == id);
    }

    [Fact]
    public async Task CameraSettingsFormSavesIntoItsConfiguration()
    {
        int id = (await AddCamera()).ObjectID;
        var saved = await Run("editcamera", data: Form(id.ToString(), ("name", "Porch"), ("settings.substream", "/tmp/porch.mp4"), ("recorder.filename", "porch")), oid: id, ot: 2);
        Assert.Equal("ok", saved["actionResult"]!.ToString());
        var config = await Run("getobject", $"&ot=2&oid={id}", oid: id, ot: 2);
        Assert.Equal("Porch", config["name"]!.ToString());
        Assert.Equal("/tmp/porch.mp4", config["settings"]!["substream"]!.ToString());
    }

    [Fact]
    public async Task CameraWithoutASourceIsNotSaved()
    {
        int id = (await AddCamera()).ObjectID;
        var saved = await Run("editcamera", data: Form(id.ToString(), ("settings.substream", ""), ("recorder.filename", "x")), oid: id, ot: 2);
        Assert.NotNull(saved["error"]);
    }

    [Fact]
    public async Task AlertListAnswers()
    {
        var alerts = await Run("getalerts", "&limit=10");
        Assert.NotNull(alerts);
        Assert.Null(alerts["error"]);
    }

    [Fact]
    public async Task NewScheduleEntryIsStored()
    {
        int id = (await AddCamera()).ObjectID;
        int before = Statics.Schedule.Count(s => s.objectid == id && s.objecttypeid == 2);
        await Run("editschedule", data: Form("new", ("time", 480), ("daysofweek", "1,2,3")), oid: id, ot: 2);
        var entries = Statics.Schedule.Where(s => s.objectid == id && s.objecttypeid == 2).ToList();
        Assert.Equal(before + 1, entries.Count);
        Assert.Equal("1,2,3", entries.Last().daysofweek);
    }

    [Fact]
    public async Task NewProfileIsListed()
    {
        await Run("editprofile", "&ind=-1&name=Night");
        var profiles = (await Run("loadprofiles")).AsArray();
        Assert.Contains(profiles, p => p!["name"]!.ToString() == "Night");
    }

    [Fact]
    public async Task SavingANewProfileAddsIt()
    {
        int before = Statics.Profiles.Count;
        await Run("saveprofile", "&ind=-1");
        Assert.Equal(before + 1, Statics.Profiles.Count);
    }

    [Fact]
    public async Task CameraGrabsAreListedWithoutADateRange()
    {
        var cam = await AddCamera();
        Directory.CreateDirectory(Path.Combine(cam.Folder, "grabs"));
        File.WriteAllBytes(Path.Combine(cam.Folder, "grabs", "grab1.jpg"), [0xFF, 0xD8, 0xFF, 0xD9]);
        var grabs = await Run("getcameragrabs", oid: cam.ObjectID, ot: 2);
        Assert.Equal("grab1.jpg", grabs["results"]!.AsArray().Single()!["name"]!.ToString());
        Assert.False((bool)grabs["prepend"]!);
    }

    [Fact]
    public async Task NewStorageLocationIsAdded()
    {
        string folder = Path.Combine(Path.GetTempPath(), "json-storage-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        var saved = await Run("editstorage", data: Form("new", ("Entry", folder)));
        Assert.Equal("reloadStorage", saved["actionResult"]!.ToString());
        Assert.Contains(Statics.Conf.MediaDirectories, d => d.Entry == folder);
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public async Task NewUserIsAddedAndMismatchedPasswordsAreRefused()
    {
        string name = "user" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var refused = await Run("edituser", data: Form("new", ("username", name), ("password", "secret1"), (null, "secret2"), ("groups", ""), ("isAdmin", true)));
        Assert.NotNull(refused["error"]);
        Assert.DoesNotContain(Statics.Conf.Users, u => u.username == name);

        var saved = await Run("edituser", data: Form("new", ("username", name), ("password", "secret1"), (null, "secret1"), ("groups", ""), ("isAdmin", true)));
        Assert.Equal("reloadUsers", saved["actionResult"]!.ToString());
        Assert.Contains(Statics.Conf.Users, u => u.username == name);
    }

    [Fact]
    public async Task GenericMakeIsListedWithItsAddresses()
    {
        Assert.Contains("Generic", (await Run("loadmakes", "&search=gen"))["makes"]!.AsArray().Select(m => m!.ToString()));
        var models = (await Run("loadmodels", "&make=Generic&search="))["models"]!.AsArray().Select(m => m!.ToString());
        Assert.Equal(new[] { "JPEG", "MJPEG", "RTSP" }, models);
    }

    // A camera web server on this machine that serves a JPEG at the generic MJPEG and snapshot
    // addresses: the scan finds both, each with its source type.
    [Fact]
    public async Task ScanFindsTheGenericAddressesACameraServes()
    {
        using var camera = new HttpStandIn();
        camera.Files["/video.mjpg"] = camera.Files["/snapshot.jpg"] = [0xFF, 0xD8, 0xFF, 0xD9];
        await Run("scandevice", "&url=" + Uri.EscapeDataString(camera.Url) + "&makemodel=Generic:MJPEG");
        JsonNode scan = null;
        for (int i = 0; i < 100 && scan?["finished"]?.GetValue<bool>() != true; i++)
        {
            await Task.Delay(100);
            scan = await Run("getscandeviceresults");
        }
        var found = scan!["results"]!.AsArray().Select(r => (r!["type"]!.ToString(), r["URL"]!.ToString())).OrderBy(r => r.Item1);
        Assert.Equal(new[] { ("JPEG", camera.Url + "snapshot.jpg"), ("MJPEG", camera.Url + "video.mjpg") }, found);
    }

    [Fact]
    public async Task FilesOpLocksAndUnlocksEveryFileOfTheWindow()
    {
        var cams = new[] { await AddCamera(), await AddCamera() };
        foreach (var cam in new[] { cams[0], cams[1], cams[1] })
            await Statics.FileAdd(Statics.GenerateAgentFile(cam, new FileInfo(Path.GetTempFileName())));
        var window = new JsonObject
        {
            ["objects"] = new JsonArray(cams.Select(c => (JsonNode)new JsonObject { ["oid"] = c.ObjectID, ["ot"] = 2 }).ToArray()),
            ["winToMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000
        };
        async Task<int[]> Locks() => (await Run("files-window", data: window.ToJsonString()))["items"]!.AsArray().Select(i => (int)i!["l"]!).ToArray();

        foreach (var (op, locked) in new[] { ("lock", 1), ("unlock", 0) })
        {
            window["op"] = op;
            Assert.Equal(3, (int)(await Run("files-op", data: window.ToJsonString()))["total"]!);
            for (int i = 0; i < 50 && (await Locks()).Any(l => l != locked); i++)
                await Task.Delay(100);
            Assert.Equal([locked, locked, locked], await Locks());
        }
    }

    [Fact]
    public async Task FilesOpDeletesTheFilesOfCamerasAndMicrophones()
    {
        var mic = Statics.GetControl(1, (int)(await Run("adddevice", "&ot=1&sourceTypeID=2"))["ID"]!);
        var devices = new[] { await AddCamera(), mic };
        var files = new List<string>();
        foreach (var io in devices)
        {
            Directory.CreateDirectory(io.Folder);
            files.Add(Path.Combine(io.Folder, "rec" + io.ObjectTypeID + ".mp4"));
            File.WriteAllBytes(files[^1], [1]);
            await Statics.FileAdd(Statics.GenerateAgentFile(io, new FileInfo(files[^1])));
        }
        var window = new JsonObject
        {
            ["objects"] = new JsonArray(devices.Select(d => (JsonNode)new JsonObject { ["oid"] = d.ObjectID, ["ot"] = d.ObjectTypeID }).ToArray()),
            ["winToMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000
        };
        async Task<int> Listed() => (await Run("files-window", data: window.ToJsonString()))["items"]!.AsArray().Count;
        Assert.Equal(2, await Listed());

        window["op"] = "delete";
        Assert.Equal(2, (int)(await Run("files-op", data: window.ToJsonString()))["total"]!);
        for (int i = 0; i < 50 && (files.Any(File.Exists) || await Listed() > 0); i++)
            await Task.Delay(100);
        Assert.DoesNotContain(files, File.Exists);
        Assert.Equal(0, await Listed());
    }

    [Fact]
    public async Task EditedInvestigationCommentIsListed()
    {
        var af = Statics.GenerateAgentFile(await AddCamera(), new FileInfo(Path.GetTempFileName()));
        await Statics.FileAdd(af);
        var inv = new Investigations { Name = "Case", Date = DateTime.UtcNow, Open = true };
        inv.AddFileLink(new FileLink { ID = af.ID, Comment = "first look", Ident = "link1" });
        await AgentDatabase.Database.SaveInvestigationAsync(inv);

        var edited = await Run("editinvestigationmedia", data: new JsonObject { ["id"] = inv.ID, ["ident"] = "link1", ["text"] = "at the gate" }.ToJsonString());
        Assert.Null(edited["error"]);
        string form = (await Run("editinvestigation", "&ident=" + inv.ID)).ToJsonString();
        Assert.Contains("at the gate", form);
        Assert.DoesNotContain("first look", form);
    }

    // The object sensitivity level reads back as it was set, so "higher" goes up from there and
    // lowers the confidence the detection needs.
    [Fact]
    public async Task HigherSensitivityLevelStepsUpFromTheSetLevel()
    {
        var cam = await AddCamera();
        await Run("setsensitivitylevel", "&what=objects&level=low", oid: cam.ObjectID, ot: 2);
        var reply = await Run("setsensitivitylevel", "&what=objects&level=higher", oid: cam.ObjectID, ot: 2);
        Assert.Equal((25, 40), ((int)reply["was"]!, (int)reply["level"]!));
        Assert.Equal(60, cam.CameraObject.objectdetect.confidence);
    }

    [Fact]
    public async Task UnknownCommandIsReportedAsNotFound()
    {
        string reply = await JsonProcessor.LoadJson(0, 0, "en", "nosuchcommand", "nosuchcommand", "");
        Assert.Equal(Statics.NotFound, reply);
    }
}
