using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.AI;
using AlmeLio.AI.Models;
using AlmeLio.Analytics;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Server;
using ConfigurationData;
using Xunit;

namespace Tests;

/// <summary>
/// The AI features of a camera reading a local video file: the program's own ONNX recognizer on
/// a small model the test writes, the object, plate and face providers of an AI server and the
/// ask-AI provider, both a local stand-in the settings point at, and the analytics store read
/// back through the API.
/// </summary>
[Collection("Statics")]
public class AITests
{
    // A camera whose AI feature runs on every frame (mode 2) and an action that calls the AI
    // stand-in when the camera raises the given event.
    private static Camera StartCamera(string reason, AIServerStandIn server, Action<objectsCamera> setup)
    {
        var cam = CameraTests.StartCamera(true, setup);
        Statics.Actions.Add(new objectsActionsEntry
        {
            objecttypeid = 2,
            objectid = cam.ObjectID,
            mode = reason,
            actionEntries = new List<objectsActionsEntryEntry> { new() { type = "URL", param1 = server.Url + "alert/{EVENT}?tags={TAGS}" } }
        });
        return cam;
    }

    private static void Stop(Camera cam)
    {
        Statics.Actions.RemoveAll(a => a.objecttypeid == 2 && a.objectid == cam.ObjectID);
        CameraTests.Stop(cam);
    }

    // The program's own ONNX recognizer ("agent_ai") needs a licence: on a server without one the
    // camera's object detection stays off.
    [Fact]
    public void OnnxRecognizerNeedsALicence()
    {
        var cam = CameraTests.StartCamera(true, oc =>
        {
            oc.objectdetect.enabled = true;
            oc.objectdetect.mode = 2;
            oc.objectdetect.aiident = "agent_ai";
            oc.objectdetect.findobject = "person";
        });
        try
        {
            Assert.True(CameraTests.WaitFor(() => cam.LastFrameVersion > 0));
            Assert.True(Statics.Restricted);
            Assert.False(cam.ObjectController.Available);
        }
        finally
        {
            CameraTests.Stop(cam);
        }
    }

    // Object detection on an AI server: each frame goes to its detection endpoint and a found
    // object raises the camera's "objectfound" event with the object as its tag.
    [Fact]
    public void ObjectDetectionRaisesObjectFound()
    {
        using var server = new AIServerStandIn();
        server.Answers["/v1/vision/detection"] = """{"success":true,"predictions":[{"label":"person","confidence":0.9,"x_min":100,"y_min":60,"x_max":200,"y_max":180}]}""";
        var cam = StartCamera("objectfound", server, oc =>
        {
            oc.objectdetect.enabled = true;
            oc.objectdetect.mode = 2;
            oc.objectdetect.aiident = server.Ident;
            oc.objectdetect.findobject = "person";
        });
        try
        {
            Assert.True(CameraTests.WaitFor(() => server.Asked("/alert/objectfound?tags=person")));
            Assert.True(server.SentBytes("/v1/vision/detection") > 0);
        }
        finally
        {
            Stop(cam);
        }
    }

    // Plate recognition on an AI server: a plate on the camera's plate list raises
    // "licenseplaterecognized" with the plate as its tag.
    [Fact]
    public void PlateRecognitionRaisesRecognizedPlate()
    {
        using var server = new AIServerStandIn();
        server.Answers["/v1/image/alpr"] = """{"success":true,"predictions":[{"label":"Plate: AB123","confidence":0.9,"x_min":100,"y_min":100,"x_max":200,"y_max":140}]}""";
        var cam = StartCamera("licenseplaterecognized", server, oc =>
        {
            oc.lpr.enabled = true;
            oc.lpr.mode = 2;
            oc.lpr.aiident = server.Ident;
            oc.lpr.platelist = "XY999,AB123";
        });
        try
        {
            Assert.True(CameraTests.WaitFor(() => server.Asked("/alert/licenseplaterecognized?tags=AB123")));
            Assert.True(server.SentBytes("/v1/image/alpr") > 0);
        }
        finally
        {
            Stop(cam);
        }
    }

    // Face recognition on an AI server: a known face raises "facerecognized" with the name as
    // its tag.
    [Fact]
    public void FaceRecognitionRaisesRecognizedFace()
    {
        using var server = new AIServerStandIn();
        server.Answers["/v1/vision/face/recognize"] = """{"success":true,"predictions":[{"userid":"alice","confidence":0.9,"x_min":100,"y_min":60,"x_max":200,"y_max":180}]}""";
        var cam = StartCamera("facerecognized", server, oc =>
        {
            oc.face.enabled = true;
            oc.face.mode = 2;
            oc.face.aiident = server.Ident;
        });
        try
        {
            Assert.True(CameraTests.WaitFor(() => server.Asked("/alert/facerecognized?tags=alice")));
            Assert.True(server.SentBytes("/v1/vision/face/recognize") > 0);
        }
        finally
        {
            Stop(cam);
        }
    }

    // Ask AI with a local chat server: the camera's picture and prompt go to the server and a
    // word of the answer on the camera's find list raises "askairecognised" with that word.
    [Fact]
    public void AskAIRaisesRecognisedWord()
    {
        using var server = new AIServerStandIn();
        server.Answers["/api/chat"] = """{"message":{"role":"assistant","content":"PERSON"}}""";
        var (url, model) = (Statics.Conf.Ollama.URL, Statics.Conf.Ollama.Model);
        (Statics.Conf.Ollama.URL, Statics.Conf.Ollama.Model) = (server.Url + "api/chat", "test");
        var cam = StartCamera("askairecognised", server, oc =>
        {
            oc.openai.enabled = true;
            oc.openai.provider = (int)AIProvider.Ollama;
            oc.openai.mode = (int)GeminiMode.Interval;
            oc.openai.prompt = "If you see a person respond only with PERSON";
            oc.openai.find = "PERSON";
        });
        try
        {
            Assert.True(CameraTests.WaitFor(() => server.Asked("/alert/askairecognised?tags=person")));
            Assert.Contains("respond only with PERSON", server.Bodies["/api/chat"]);
        }
        finally
        {
            Stop(cam);
            (Statics.Conf.Ollama.URL, Statics.Conf.Ollama.Model) = (url, model);
        }
    }

    // The face tracker heals an unknown face that sits on a known person's track to that person,
    // but only once: a second unknown face on the same track in the same frame stays unknown.
    [Fact]
    public void FaceTrackerHealsOnlyOneFaceFromATrack()
    {
        var tracker = new PermanenceTracker<FaceResponse.Face>();
        static FaceResponse.Face Face(string id, int x) => new() { userid = id, unknown = id == "unknown", confidence = 0.9f, x_min = x, y_min = 60, x_max = x + 100, y_max = 180 };
        for (int i = 0; i < 3; i++)
            tracker.SmoothFrame(new List<FaceResponse.Face> { Face("alice", 100) });

        var frame = new List<FaceResponse.Face> { Face("unknown", 100), Face("unknown", 120) };
        tracker.SmoothFrame(frame);
        Assert.Equal(new[] { "alice", "unknown" }, frame.Select(f => f.userid));
    }

    // A model's classes are matched to the camera's find list whatever their case: a custom
    // model listing "Person" keeps "person".
    [Fact]
    public void ObjectClassesMatchTheModelsLabelsIgnoringCase()
    {
        var model = new configurationAIModel { name = "custom", classes = "Person,Car" };
        Statics.Conf.AIModels.Add(model);
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        try
        {
            cam.CameraObject.objectdetect.modelident = model.ident;
            cam.ObjectController.Translate("person,dog", "en", out var valid);
            Assert.Equal("person", valid);
        }
        finally
        {
            CameraTests.Stop(cam);
            Statics.Conf.AIModels.Remove(model);
        }
    }

    // Analytics events go through the sink into the analytics store, and the "analyticsstats"
    // command of the API reads the counts back from it.
    [Fact]
    public async Task AnalyticsEventsAreCountedByTheApi()
    {
        static async Task<JsonNode> Stats() => JsonNode.Parse(await JsonProcessor.LoadJson(0, 0, "en", "analyticsstats", "analyticsstats", ""))!;
        var before = await Stats();
        Assert.True((bool)before["open"]!);

        string ident = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow;
        foreach (var id in new[] { 1L, 2L })
            AnalyticsSink.Emit(new AnalyticsEvent { Type = AnalyticsEventType.ObjectDisappeared, TimeUtc = now, ObjectId = id, Label = "person", Seconds = 5, CameraIdent = ident, CameraName = "Yard" }, null);
        AnalyticsSink.Emit(new AnalyticsEvent { Type = AnalyticsEventType.LineCrossed, TimeUtc = now, CrossedUtc = now, ObjectId = 1, Label = "person", LineKey = "l1", Wire = 1, Right = true, CameraIdent = ident, CameraName = "Yard" }, null);

        long Added(JsonNode after, string table) => after[table]!.GetValue<long>() - before[table]!.GetValue<long>();
        Assert.True(CameraTests.WaitFor(() =>
        {
            var after = Stats().GetAwaiter().GetResult();
            return Added(after, "ObjectVisit") == 2 && Added(after, "LineCrossing") == 1;
        }, 15));
    }
}

/// <summary>
/// A local AI server for the tests: an entry in the settings' AI servers pointing at a listener
/// on 127.0.0.1 that answers each path with the JSON set for it and keeps what it was sent.
/// </summary>
internal sealed class AIServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly configurationAIServer _conf;
    public readonly ConcurrentDictionary<string, string> Answers = new();
    public readonly ConcurrentDictionary<string, string> Bodies = new();
    private readonly ConcurrentQueue<string> _asked = new();
    public string Url { get; }
    public string Ident => _conf.ident;

    public AIServerStandIn()
    {
        Url = "http://127.0.0.1:" + HttpStandIn.FreePort() + "/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
        _conf = new configurationAIServer { ident = Guid.NewGuid().ToString(), Name = "test", URL = Url };
        Statics.Conf.AIServers.Add(_conf);
    }

    public bool Asked(string pathAndQuery) => _asked.Contains(pathAndQuery);

    // The size of the last request body (the picture, the prompt) sent to the path.
    public int SentBytes(string path) => Bodies.TryGetValue(path, out var b) ? b.Length : 0;

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.Latin1))
                Bodies[ctx.Request.Url!.AbsolutePath] = await reader.ReadToEndAsync();
            _asked.Enqueue(ctx.Request.Url.PathAndQuery);
            var answer = Answers.TryGetValue(ctx.Request.Url.AbsolutePath, out var a) ? a : "{}";
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        Statics.Conf.AIServers.Remove(_conf);
        _listener.Close();
    }
}
