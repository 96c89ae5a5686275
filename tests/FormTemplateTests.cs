using System.Text.Json;
using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.Dewarp;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Xunit;

namespace Tests;

/// <summary>
/// The form templates and data files the program ships as resources, used the way the API and
/// the devices use them.
/// </summary>
[Collection("Statics")]
public class FormTemplateTests
{
    private static async Task<JsonNode> Run(string cmd, string args = "", string data = "", int oid = 0, int ot = 0)
    {
        return JsonNode.Parse(await JsonProcessor.LoadJson(oid, ot, "en", cmd, cmd + args, data))!;
    }

    private static JsonNode Item(JsonNode form, string bindto) =>
        form["sections"]!.AsArray().SelectMany(s => s!["items"]!.AsArray()).First(i => i?["bindto"]?.ToString() == bindto)!;

    [Fact]
    public async Task FtpServerFormIsFilledFromItsServerAndSavesBackUnchanged()
    {
        // A new server: the empty form, filled in and posted to the save command it names.
        var form = await Run("editftp", "&ident=new");
        Item(form, "name")["value"] = "Backup";
        Item(form, "server")["value"] = "127.0.0.1";
        await Run(form["okResult"]!.ToString(), data: form.ToJsonString());
        var server = Statics.Conf.FTPServers.Last();
        Assert.Equal("Backup", server.name);
        Assert.Equal(21, server.port);

        var loaded = await Run("editftp", "&ident=" + server.ident);
        Assert.Equal("127.0.0.1", Item(loaded, "server")["value"]!.ToString());
        string before = JsonSerializer.Serialize(server);
        var saved = await Run(loaded["okResult"]!.ToString(), data: loaded.ToJsonString());
        Assert.Equal("reloadFTPServers", saved["actionResult"]!.ToString());
        Assert.Equal(before, JsonSerializer.Serialize(Statics.Conf.FTPServers.Single(p => p.ident == server.ident)));
    }

    [Fact]
    public async Task SettingsListTheDefaultLayout()
    {
        var settings = await Run("getsettings");
        var layouts = settings["sections"]!.AsArray().SelectMany(s => s!["items"]!.AsArray()).First(i => i?["text"]?.ToString() == "layouts")!;
        Assert.Contains(layouts["options"]!.AsArray(), o => o!["text"]!.ToString() == "Grid");
    }

    [Fact]
    public async Task VirtualCameraDewarpDrawsTheDefaultViews()
    {
        var added = await Run("adddevice", "&ot=2&sourceTypeID=2");
        var cam = (Camera)Statics.GetControl(2, (int)added["ID"]!);
        cam.CameraObject.dewarp.enabled = true;
        cam.CameraObject.dewarp.mode = "VirtualCameras";
        using var source = new Mat(480 * 3 / 2, 640, DepthType.Cv8U, 1);
        source.Fill(new Bgr(255, 255, 255));
        using var views = new DewarperHelper(cam).Process(source);
        // Each of the four default views shows the white picture in its quarter.
        foreach (var (x, y) in new[] { (160, 120), (480, 120), (160, 360), (480, 360) })
            Assert.True(System.Runtime.InteropServices.Marshal.ReadByte(views.DataPointer, y * views.Step + x) > 200);
    }
}
