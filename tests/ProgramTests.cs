using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using NAudio.Wave;
using Xunit;

namespace Tests;

/// <summary>
/// The program as the README starts it (dotnet AgentCore.dll), from a folder of its own: the
/// program keeps its data in the Media folder beside itself, so each test gets a copy of the
/// program folder the build puts beside the tests (the program's files copied, the libraries
/// linked) with its own Media.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("agentcore").FullName;
    private string XmlDir => Path.Combine(_dir, "Media", "XML");

    public ProgramTests()
    {
        string program = Path.GetDirectoryName(typeof(AgentCore.Program).Assembly.Location)!;
        foreach (var entry in new DirectoryInfo(program).EnumerateFileSystemInfos())
        {
            string target = Path.Combine(_dir, entry.Name);
            if (entry.Name == "Media")
                continue;
            if (entry.Name.StartsWith("AgentCore.", StringComparison.Ordinal))
                File.Copy(entry.FullName, target);
            else if (entry is DirectoryInfo)
                Directory.CreateSymbolicLink(target, entry.FullName);
            else
                File.CreateSymbolicLink(target, entry.FullName);
        }
        Directory.CreateDirectory(XmlDir);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A config.json the program starts from: nothing that reaches beyond this machine.</summary>
    private void WriteConfig(JsonObject values)
    {
        values["ONVIFDiscovery"] = false;
        values["EnableZeroConf"] = false;
        values["EnableUpdateCheck"] = false;
        File.WriteAllText(Path.Combine(XmlDir, "config.json"), values.ToJsonString());
    }

    private JsonNode Config() => JsonNode.Parse(File.ReadAllText(Path.Combine(XmlDir, "config.json")))!;

    /// <summary>The licence and account id: license.json keeps them apart from config.json while it can.</summary>
    private string Identity(string name)
    {
        string file = Path.Combine(XmlDir, "license.json");
        string fromFile = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?[name]?.ToString() : null;
        return string.IsNullOrEmpty(fromFile) ? Config()[name]?.ToString() ?? "" : fromFile;
    }

    private Process Start(string args, string? path = null)
    {
        var psi = new ProcessStartInfo("dotnet", "AgentCore.dll " + args)
        {
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // No sound reaches a device: SDL plays to its dummy driver.
        psi.Environment["SDL_AUDIODRIVER"] = "dummy";
        if (path != null)
            psi.Environment["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi)!;
    }

    private (int Exit, string Output) Run(string args, string? path = null)
    {
        using var p = Start(args, path);
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), "the command did not finish");
        return (p.ExitCode, output.Result);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    private static async Task<string> Post(int port, string cmd, string data = "", int ot = 0, int oid = 0)
    {
        using var http = new HttpClient();
        var form = new Dictionary<string, string> { ["cmd"] = cmd, ["data"] = data, ["ot"] = ot.ToString(), ["oid"] = oid.ToString() };
        var reply = await http.PostAsync("http://127.0.0.1:" + port + "/command.jpg", new FormUrlEncodedContent(form));
        return await reply.Content.ReadAsStringAsync();
    }

    // An element of the older XML objects file: values as attributes, sections as elements, a
    // list as a wrapper holding one element per item.
    private static XElement ObjectsXml(string name, JsonObject o)
    {
        var e = new XElement(name);
        foreach (var (key, value) in o)
        {
            if (value is JsonObject section)
                e.Add(ObjectsXml(key, section));
            else if (value is JsonArray list && (key == "entries" || list.FirstOrDefault() is JsonObject))
                e.Add(new XElement(key, list.Select(i => ObjectsXml(key == "cameras" ? "camera" : key == "microphones" ? "microphone" : name == "profiles" ? "profile" : "entry", i!.AsObject()))));
            else if (value is JsonValue)
                e.Add(new XAttribute(key, value.ToString()));
        }
        return e;
    }

    [Fact]
    public async Task StartsServesTheApiAndTheServerRootAndStopsOnSigterm()
    {
        int port = HttpStandIn.FreePort();
        WriteConfig(new JsonObject { ["ServerPort"] = port });
        string root = Path.Combine(_dir, "Media", "WebServerRoot");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "hello.txt"), "served from the root");

        var (p, lines) = await Serve();
        using var _ = p;
        try
        {
            lock (lines) Assert.Contains("http://localhost:" + port + "/", lines.Single(l => l.Contains("Running at ")));

            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            Assert.Equal("served from the root", await http.GetStringAsync("/hello.txt"));

            var reply = await http.PostAsync("/command.jpg", new FormUrlEncodedContent(new Dictionary<string, string> { ["cmd"] = "getstatus" }));
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            var status = JsonNode.Parse(await reply.Content.ReadAsStringAsync())!;
            Assert.NotNull(status["armed"]);
        }
        finally
        {
            kill(p.Id, 15);
            bool exited = p.WaitForExit(30000);
            if (!exited) p.Kill(true);
            Assert.True(exited, "no exit after SIGTERM");
        }
        Assert.Equal(0, p.ExitCode);
        lock (lines) Assert.Contains(lines, l => l.Contains("Shutting down"));
    }

    /// <summary>The program started and serving on the port of the config it starts with; its output lines are collected.</summary>
    private async Task<(Process P, List<string> Lines)> Serve()
    {
        var p = Start("");
        var lines = new List<string>();
        var running = new TaskCompletionSource();
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (lines) lines.Add(e.Data);
            if (e.Data.Contains("Running at ")) running.TrySetResult();
        };
        p.BeginOutputReadLine();
        await running.Task.WaitAsync(TimeSpan.FromSeconds(90));
        return (p, lines);
    }

    private static void Stop(Process p)
    {
        kill(p.Id, 15);
        if (!p.WaitForExit(30000)) p.Kill(true);
        p.Dispose();
    }

    // The figures come from the main timer's usage stats: CPU 0-100, memory as /proc/meminfo
    // gives it, the media drive's use as df counts it.
    [Fact]
    public async Task SystemStatsAnswerThisMachinesFigures()
    {
        int port = HttpStandIn.FreePort();
        WriteConfig(new JsonObject { ["ServerPort"] = port });
        var (p, _) = await Serve();
        try
        {
            JsonNode stats = null!;
            for (int i = 0; i < 60 && (stats == null || (int)stats["cpup"]! < 0); i++, await Task.Delay(500))
                stats = JsonNode.Parse(await Post(port, "getsystemstats"))!;
            Assert.InRange((int)stats["cpup"]!, 0, 100);

            var mem = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(l => l[0], l => double.Parse(l[1].Trim().Split(' ')[0]));
            double ramp = 100 * (1 - mem["MemAvailable"] / mem["MemTotal"]);
            Assert.InRange((int)stats["ramp"]!, ramp - 5, ramp + 5);

            var df = Process.Start(new ProcessStartInfo("df", "-P " + _dir) { RedirectStandardOutput = true })!;
            int use = int.Parse(df.StandardOutput.ReadToEnd().Split('\n')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[4].TrimEnd('%'));
            Assert.InRange((int)stats["diskp"]!, use - 2, use + 2);
            Assert.NotEmpty(stats["disks"]!.AsArray());
        }
        finally
        {
            Stop(p);
        }
    }

    // An action "S" on a camera, made through the API, plays its sound file through SDL.
    [Fact]
    public async Task SoundActionPlaysTheFileThroughSdl()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "Media", "sounds"));
        File.WriteAllBytes(Path.Combine(_dir, "Media", "sounds", "tone.wav"), SoundTests.Wav(new WaveFormat(16000, 16, 1), 0.5));
        int port = HttpStandIn.FreePort();
        WriteConfig(new JsonObject { ["ServerPort"] = port });
        var (p, lines) = await Serve();
        try
        {
            int cam = (int)JsonNode.Parse(await Post(port, "adddevice&sourceTypeID=2", ot: 2))!["ID"]!;
            string action = JsonNode.Parse(await Post(port, "editaction&ident=new&id=S", ot: 2, oid: cam))!["ident"]!.ToString();
            var items = new JsonArray(new JsonObject { ["bindto"] = "type", ["value"] = "S" }, new JsonObject { ["bindto"] = "param1", ["value"] = "tone.wav" });
            var task = new JsonObject { ["ident"] = action, ["ind"] = -1, ["sections"] = new JsonArray(new JsonObject { ["items"] = items }) };
            await Post(port, "savetask", task.ToJsonString(), ot: 2, oid: cam);
            Assert.Equal("ok", JsonNode.Parse(await Post(port, "actionrun&id=" + action))!["status"]!.ToString());

            for (int i = 0; i < 50; i++, await Task.Delay(200))
                lock (lines) if (lines.Any(l => l.Contains("Played tone.wav"))) break;
            lock (lines) Assert.Contains(lines, l => l.Contains("Played tone.wav"));
        }
        finally
        {
            Stop(p);
        }
    }

    [Fact]
    public async Task ASettingSavedThroughTheApiReachesConfigJsonWhileRunning()
    {
        int port = HttpStandIn.FreePort();
        WriteConfig(new JsonObject { ["ServerPort"] = port });
        var (p, _) = await Serve();
        try
        {
            string form = new JsonObject { ["ident"] = "new", ["sections"] = new JsonArray(new JsonObject { ["items"] = new JsonArray(
                new JsonObject { ["bindto"] = "Name", ["value"] = "Local AI" }, new JsonObject { ["bindto"] = "URL", ["value"] = "127.0.0.1:5000" }) }) }.ToJsonString();
            Assert.Contains("reloadAIServers", await Post(port, "editaiserver", form));
            for (int i = 0; i < 50 && !File.ReadAllText(Path.Combine(XmlDir, "config.json")).Contains("http://127.0.0.1:5000/"); i++)
                await Task.Delay(100);
            Assert.Equal("Local AI", Config()["AIServers"]!.AsArray().Single()!["Name"]!.ToString());
        }
        finally
        {
            Stop(p);
        }
    }

    [Fact]
    public async Task AnOlderXmlConfigAndObjectsFileLoadWithTheirValues()
    {
        int port = HttpStandIn.FreePort();
        File.WriteAllText(Path.Combine(XmlDir, "config.xml"), new XElement("configuration",
            new XElement("ServerPort", port), new XElement("ONVIFDiscovery", "false"), new XElement("EnableZeroConf", "false"),
            new XElement("EnableUpdateCheck", "false"), new XElement("UniqueID", "old-server-id"), new XElement("MachineName", "Old server")).ToString());
        var (p, _) = await Serve();
        try
        {
            Assert.Contains("\"machinename\":\"Old server\"", await Post(port, "getstatus"));
            Assert.Equal(("old-server-id", false), (Config()["UniqueID"]!.ToString(), (bool)Config()["ONVIFDiscovery"]!));

            // Two cameras and a microphone as the program keeps them, written the older way and posted.
            foreach (int ot in new[] { 2, 2, 1 })
                await Post(port, "adddevice&sourceTypeID=2", ot: ot);
            string file = Path.Combine(XmlDir, "objects.json");
            for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains("Microphone 1")); i++)
                await Task.Delay(100);
            var objects = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            objects["cameras"]![1]!["name"] = "Garden";
            objects["cameras"]![1]!["flipx"] = true;
            objects["cameras"]![1]!["width"] = 640;
            string upload = new JsonObject { ["filename"] = "objects.xml", ["xml"] = ObjectsXml("objects", objects).ToString() }.ToJsonString();
            Assert.Contains("ok", await Post(port, "setobjectsxml", upload));

            var list = JsonNode.Parse(await Post(port, "loadobjects"))!.AsArray();
            Assert.Equal(["Camera 1", "Garden", "Microphone 1"], list.Select(o => o!["name"]!.ToString()).Order());
            var garden = JsonNode.Parse(await Post(port, "getobject", ot: 2, oid: 2))!;
            Assert.Equal((true, 640), ((bool)garden["flipx"]!, (int)garden["width"]!));
        }
        finally
        {
            Stop(p);
        }
    }

    // An older face detector loads as the objects detector with the cascade its type named.
    [Fact]
    public async Task ACatFaceDetectorLoadsWithTheCatFaceCascade()
    {
        int port = HttpStandIn.FreePort();
        WriteConfig(new JsonObject { ["ServerPort"] = port });
        var (p, _) = await Serve();
        try
        {
            await Post(port, "adddevice&sourceTypeID=2", ot: 2);
            string file = Path.Combine(XmlDir, "objects.json");
            for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains("Camera 1")); i++)
                await Task.Delay(100);
            var objects = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            objects["cameras"]![0]!["detector"]!["type"] = "catface";
            string upload = new JsonObject { ["filename"] = "objects.json", ["xml"] = objects.ToJsonString() }.ToJsonString();
            Assert.Contains("ok", await Post(port, "setobjectsxml", upload));

            var detector = JsonNode.Parse(await Post(port, "getobject", ot: 2, oid: 1))!["detector"]!;
            Assert.Equal(("objects", "catface.xml"), (detector["type"]!.ToString(), detector["haarcascade"]!.ToString()));
        }
        finally
        {
            Stop(p);
        }
    }

    [Fact]
    public void ShowIdPrintsTheUniqueIdOfTheConfig()
    {
        var (exit, output) = Run("show-id");
        Assert.Equal(0, exit);
        string id = Config()["UniqueID"]!.ToString();
        Assert.False(string.IsNullOrEmpty(id));
        Assert.Contains("Unique ID: " + id, output);
    }

    [Fact]
    public void OpenBrowserOpensTheServerAddress()
    {
        WriteConfig(new JsonObject { ["ServerPort"] = 18123 });
        string bin = Directory.CreateDirectory(Path.Combine(_dir, "fakebin")).FullName;
        string opened = Path.Combine(_dir, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, Run("openbrowser", bin).Exit);
        for (int i = 0; i < 50 && !File.Exists(opened); i++)
            Thread.Sleep(100);
        Assert.Equal("http://localhost:18123/", File.ReadAllText(opened).Trim());
    }

    [Fact]
    public void ResetMovesTheConfigAside()
    {
        WriteConfig(new JsonObject { ["ServerPort"] = 18124 });
        Assert.Equal(0, Run("reset").Exit);
        Assert.False(File.Exists(Path.Combine(XmlDir, "config.json")));
        var backup = Assert.Single(Directory.GetFiles(XmlDir, "config_*.json"));
        Assert.Equal(18124, (int)JsonNode.Parse(File.ReadAllText(backup))!["ServerPort"]!);
    }

    [Fact]
    public void ResetAccountClearsTheAccountAndTheApiPassword()
    {
        WriteConfig(new JsonObject { ["APIPassword"] = true, ["UserIdent"] = "someone" });
        Assert.Equal(0, Run("reset-account").Exit);
        var conf = Config();
        Assert.False((bool)conf["APIPassword"]!);
        Assert.Equal("", Identity("UserIdent"));
    }

    [Fact]
    public void ResetLocalLoginRemovesTheUsers()
    {
        WriteConfig(new JsonObject
        {
            ["APIPassword"] = true,
            ["Users"] = new JsonArray(new JsonObject { ["ident"] = "1", ["username"] = "admin", ["password"] = "x", ["isAdmin"] = true })
        });
        Assert.Equal(0, Run("reset-local-login").Exit);
        var conf = Config();
        Assert.Empty(conf["Users"]!.AsArray());
        Assert.False((bool)conf["APIPassword"]!);
    }

    [Fact]
    public void LicenseStoresTheValueAndChecksIt()
    {
        var (exit, output) = Run("license \"not-a-licence\"");
        Assert.Equal(0, exit);
        Assert.Contains("License not accepted", output);
        Assert.Equal("not-a-licence", Identity("License"));
        Assert.Equal(1, Run("license").Exit);
    }

    [Theory]
    [InlineData("install-service")]
    [InlineData("uninstall-service")]
    public void ServiceCommandsAreRefusedOffWindows(string command)
    {
        if (OperatingSystem.IsWindows())
            return;
        var (exit, output) = Run(command);
        Assert.Equal(1, exit);
        Assert.Contains("Windows-only", output);
    }
}
