using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.Cloud;
using AlmeLio.Imaging;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.Utilities;
using ConfigurationData;
using MQTTnet;
using MQTTnet.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Tests;

/// <summary>
/// Cloud and FTP uploads, MQTT, alert e-mail and the MCP endpoint, each against a local stand-in
/// of the server it talks to, to which the program is pointed by its own settings.
/// </summary>
[Collection("Statics")]
public class IntegrationsTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static async Task<IAgentControl> AddCamera(string name)
    {
        var cam = await JsonProcessorTests.AddCamera();
        cam.CameraObject.name = name;
        return cam;
    }

    private static string Recording(IAgentControl io, string name)
    {
        Directory.CreateDirectory(io.Folder);
        string file = Path.Combine(io.Folder, name);
        File.WriteAllBytes(file, Encoding.ASCII.GetBytes("recording " + name + " " + Guid.NewGuid()));
        return file;
    }

    // An alert of a camera is published on its alert topic, and a command sent on the commands
    // topic is run and answered on the responses topic.
    [Fact]
    public async Task CameraAlertIsPublishedAndCommandIsAnswered()
    {
        int port = HttpStandIn.FreePort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        var subscribed = new TaskCompletionSource();
        broker.ClientSubscribedTopicAsync += e =>
        {
            if (e.TopicFilter.Topic == MQTTGateway.SafeName + "/commands") subscribed.TrySetResult();
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        using var listener = new MqttClientFactory().CreateMqttClient();
        var received = new System.Collections.Concurrent.ConcurrentQueue<(string Topic, string Payload)>();
        listener.ApplicationMessageReceivedAsync += e =>
        {
            received.Enqueue((e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
            return Task.CompletedTask;
        };
        await listener.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await listener.SubscribeAsync("#");

        var mqtt = Statics.Conf.MQTT;
        var (server, p, enable) = (mqtt.Server, mqtt.Port, mqtt.Enable);
        try
        {
            (mqtt.Server, mqtt.Port, mqtt.Enable) = ("127.0.0.1", port, true);
            await MQTTGateway.Init();
            await subscribed.Task.WaitAsync(Wait);

            var io = await AddCamera("Mqtt Yard");
            io.MQTTPush = true;
            io.Alerts = true;
            Assert.True(await io.DoAlert("alert"));
            string alertTopic = MQTTGateway.SafeName + "/cameras/mqtt yard/alert";
            Assert.True(await Until(() => received.Any(m => m.Topic == alertTopic && m.Payload == "true")));

            await listener.PublishStringAsync(MQTTGateway.SafeName + "/commands", "cmd=getstatus");
            Assert.True(await Until(() => received.Any(m => m.Topic == MQTTGateway.SafeName + "/responses" && m.Payload.Contains("\"machineid\""))));
        }
        finally
        {
            (mqtt.Server, mqtt.Port, mqtt.Enable) = (server, p, enable);
            await MQTTGateway.Shutdown();
            await broker.StopAsync();
        }
    }

    // A machine name with an MQTT wildcard in it ("Yard #2") still gives topics the broker
    // takes: the commands topic is subscribed and an alert is published.
    [Fact]
    public async Task AlertIsPublishedForAMachineNameWithAWildcard()
    {
        int port = HttpStandIn.FreePort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        var subscribed = new TaskCompletionSource();
        broker.ClientSubscribedTopicAsync += e =>
        {
            if (e.TopicFilter.Topic.EndsWith("/commands")) subscribed.TrySetResult();
            return Task.CompletedTask;
        };
        var received = new ConcurrentQueue<string>();
        broker.InterceptingPublishAsync += e =>
        {
            received.Enqueue(e.ApplicationMessage.Topic);
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        var mqtt = Statics.Conf.MQTT;
        var (server, p, enable, machine) = (mqtt.Server, mqtt.Port, mqtt.Enable, Statics.Conf.MachineName);
        try
        {
            (mqtt.Server, mqtt.Port, mqtt.Enable, Statics.Conf.MachineName) = ("127.0.0.1", port, true, "Yard #2");
            await MQTTGateway.Init();
            await subscribed.Task.WaitAsync(Wait);

            var io = await AddCamera("Mqtt Gate");
            io.MQTTPush = true;
            io.Alerts = true;
            Assert.True(await io.DoAlert("alert"));
            Assert.True(await Until(() => received.Contains("Yard 2/cameras/mqtt gate/alert")));
        }
        finally
        {
            (mqtt.Server, mqtt.Port, mqtt.Enable, Statics.Conf.MachineName) = (server, p, enable, machine);
            await MQTTGateway.Shutdown();
            await broker.StopAsync();
        }
    }

    // A recording queued for a camera whose cloud provider is Nextcloud is put into the remote
    // folder and path of its settings over WebDAV, signed in with the stored account.
    [Fact]
    public async Task RecordingIsUploadedOverWebDav()
    {
        using var dav = new HttpStandIn("agent", "dav-secret");
        var cloud = Statics.Conf.Cloud;
        cloud.NextCloudURL = dav.Url + "remote.php/dav/files/agent/";
        cloud.NextCloudUsername = "agent";
        cloud.NextCloudPassword = EncDec.EncryptData("dav-secret", Statics.Conf.UniqueID);
        cloud.NextCloudValid = "yes";

        var io = await AddCamera("Porch");
        ((objectsCamera)io.DataObject).settings.cloudprovider.provider = "nextcloud";
        string file = Recording(io, "porch_1.mp4");

        CloudGateway.Upload(io, file, "en", out bool queued);
        Assert.True(queued);
        string remote = "/remote.php/dav/files/agent/Agent/video/Porch/porch_1.mp4";
        Assert.True(await Until(() => dav.Files.ContainsKey(remote)));
        Assert.Equal(File.ReadAllBytes(file), dav.Files[remote]);
        Assert.Contains("/remote.php/dav/files/agent/Agent/video/Porch", dav.Folders);
    }

    // A recording queued for a camera whose cloud provider is S3 is stored in the bucket under
    // the remote folder and path of its settings, on the S3-compatible endpoint configured.
    [Fact]
    public async Task RecordingIsUploadedToS3Endpoint()
    {
        using var s3 = new HttpStandIn();
        var cloud = Statics.Conf.Cloud;
        cloud.S3URL = s3.Url.TrimEnd('/');
        cloud.S3 = "AKIDLOCALTEST";
        cloud.S3SecretKey = EncDec.EncryptData("s3-secret", Statics.Conf.UniqueID);
        cloud.S3BucketName = "recordings";
        cloud.S3Region = "";
        cloud.S3Valid = "yes";

        var io = await AddCamera("Drive");
        ((objectsCamera)io.DataObject).settings.cloudprovider.provider = "s3";
        string file = Recording(io, "drive_1.mp4");

        CloudGateway.Upload(io, file, "en", out bool queued);
        Assert.True(queued);
        string remote = "/recordings/Agent/video/Drive/drive_1.mp4";
        Assert.True(await Until(() => s3.Files.ContainsKey(remote)));
        Assert.Equal(File.ReadAllBytes(file), s3.Files[remote]);
    }

    // The FTP test of a server puts the placeholder picture there, and uploadftp sends each
    // recording named to the camera's recordings server, on a local FTP server.
    [Fact]
    public async Task FtpTestAndRecordingUploadReachTheServer()
    {
        string root = Directory.CreateTempSubdirectory("ftp-").FullName;
        int port = HttpStandIn.FreePort();
        using var ftpd = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {root}") { RedirectStandardError = true })!;
        var server = new configurationServer { ident = Guid.NewGuid().ToString(), server = "127.0.0.1", port = port, username = "anonymous" };
        Statics.Conf.FTPServers.Add(server);
        try
        {
            Assert.True(await Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }));
            var test = JsonNode.Parse(await JsonProcessor.LoadJson(0, 0, "en", "testftp", "testftp&ident=" + server.ident, ""))!;
            Assert.Equal("OK", test["message"]!.ToString());
            Assert.Equal(ImageHelpers.GetBytes("cam_removed.jpg"), File.ReadAllBytes(Path.Combine(root, "agent_test.jpg")));

            var io = await AddCamera("Shed");
            ((objectsCamera)io.DataObject).ftp.identrecordings = server.ident;
            string[] files = { Recording(io, "shed_1.mp4"), Recording(io, "shed_2.mp4") };
            var data = new JsonObject { ["files"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject { ["name"] = Path.GetFileName(f) }).ToArray()) };
            var upload = JsonNode.Parse(await JsonProcessor.LoadJson(io.ObjectID, 2, "en", "uploadftp", "uploadftp", data.ToJsonString()))!;
            Assert.True((bool)upload["success"]!, upload.ToJsonString());
            foreach (var f in files)
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(root, Path.GetFileName(f))));
        }
        finally
        {
            Statics.Conf.FTPServers.Remove(server);
            ftpd.Kill();
        }
    }

    // An alert of a camera with an e-mail action sends the mail through the SMTP server of the
    // settings, with the action's subject filled in for the camera.
    [Fact]
    public async Task AlertEmailReachesSmtpServer()
    {
        using var smtp = new SmtpStandIn();
        var conf = Statics.Conf;
        (conf.UseSMTP, conf.SMTPServer, conf.SMTPPort, conf.SMTPSSL, conf.SMTPFromAddress, conf.SMTPUsername) = (true, "127.0.0.1", smtp.Port, false, "agent@localhost", "");

        var io = await AddCamera("Gate");
        io.Alerts = true;
        var action = new objectsActionsEntry
        {
            objecttypeid = 2,
            objectid = io.ObjectID,
            mode = "alert",
            actionEntries = new List<objectsActionsEntryEntry> { new() { type = "E", param1 = "owner@localhost", param3 = "Alert at {NAME}" } }
        };
        Statics.Actions.Add(action);
        try
        {
            Assert.True(await io.DoAlert("alert"));
            Assert.True(await Until(() => !smtp.Messages.IsEmpty));
            var mail = Assert.Single(smtp.Messages);
            Assert.Equal(new List<string> { "owner@localhost" }, mail.To);
            Assert.Contains("Subject: Alert at Gate", mail.Data);
        }
        finally
        {
            Statics.Actions.Remove(action);
            conf.UseSMTP = false;
        }
    }

    // The MCP endpoint of the web server lists its tools and runs one of them on this server.
    [Fact]
    public async Task McpEndpointListsAndRunsTools()
    {
        Statics.Conf.McpEnabled = true;
        if (Statics.LocalServer == null)
        {
            Statics.Conf.ServerPort = HttpStandIn.FreePort();
            Statics.InitServer();
        }
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Statics.LocalServerPort + "/") };

        var list = await Rpc(http, "tools/list", new JsonObject());
        var names = list["tools"]!.AsArray().Select(t => t!["name"]!.ToString()).ToList();
        Assert.Contains("get_activity_summary", names);
        Assert.Contains("create_rule", names);
        Assert.Contains("control_api", names);

        var call = await Rpc(http, "tools/call", new JsonObject { ["name"] = "list_api_commands", ["arguments"] = new JsonObject() });
        Assert.NotEqual(true, (bool?)call["isError"]);
        var commands = JsonNode.Parse(call["content"]![0]!["text"]!.ToString())!.AsArray();
        Assert.Contains(commands, c => c!["cmd"]!.ToString() == "getstatus");
    }

    // The relay connects to the comms server of the settings, registers with this server's id,
    // and answers an API command the comms server passes on with an apireply carrying its id.
    [Fact]
    public async Task RelayRegistersAndAnswersApiCommand()
    {
        int port = HttpStandIn.FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        builder.Logging.ClearProviders();
        builder.Services.AddSignalR();
        await using var hub = builder.Build();
        hub.MapHub<CommsHub>("/agentHub");
        await hub.StartAsync();

        string before = Statics.Conf.CommsServer;
        try
        {
            Statics.Conf.CommsServer = "http://127.0.0.1:" + port + "/";
            AlmeLio.SignalR.CommsFlow.Init();
            var register = await CommsHub.Next("register", Wait);
            Assert.Equal(Statics.Conf.UniqueID, register?["guid"]?.ToString());

            await hub.Services.GetRequiredService<IHubContext<CommsHub>>().Clients.All.SendAsync("MessageReceived",
                new JsonObject { ["command"] = "api", ["id"] = "r1", ["cmd"] = "getstatus", ["scope"] = "read" }.ToJsonString());
            var reply = await CommsHub.Next("apireply", Wait);
            Assert.Equal("r1", reply?["id"]?.ToString());
            Assert.Contains("\"machineid\"", reply?["response"]?.ToString());
        }
        finally
        {
            Statics.Conf.CommsServer = before;
            AlmeLio.SignalR.CommsFlow.Disconnect();
            await hub.StopAsync();
        }
    }

    // A local comms server: greets a connection with "register" and keeps what it is sent.
    public sealed class CommsHub : Hub
    {
        private static readonly ConcurrentQueue<JsonNode> Received = new();

        public override Task OnConnectedAsync() => Clients.Caller.SendAsync("MessageReceived", "{\"command\":\"register\"}");

        public void ProcessJson(string json) => Received.Enqueue(JsonNode.Parse(json)!);

        public static async Task<JsonNode> Next(string action, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                var hit = Received.FirstOrDefault(m => m["action"]?.ToString() == action);
                if (hit != null)
                    return hit;
                await Task.Delay(100);
            }
            return null;
        }
    }

    // A JSON-RPC request to /mcp; the answer comes as JSON or as a server-sent event.
    private static async Task<JsonNode> Rpc(HttpClient http, string method, JsonObject parameters)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters };
        using var msg = new HttpRequestMessage(HttpMethod.Post, "mcp") { Content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json") };
        msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var res = await http.SendAsync(msg);
        Assert.True(res.IsSuccessStatusCode, res.StatusCode.ToString());
        string body = await res.Content.ReadAsStringAsync();
        string json = body.TrimStart().StartsWith("{")
            ? body
            : body.Split('\n').Select(l => l.Trim()).Last(l => l.StartsWith("data:")).Substring(5);
        var reply = JsonNode.Parse(json)!;
        Assert.Null(reply["error"]);
        return reply["result"]!;
    }

    private static async Task<bool> Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Wait;
        while (DateTime.UtcNow < until)
        {
            if (condition())
                return true;
            await Task.Delay(100);
        }
        return false;
    }
}
