using AlmeLio.AI;
using AlmeLio.Analytics;
using AlmeLio.Imaging;
using AlmeLio.MQTT;
using AlmeLio.Objects.Helpers;
using AlmeLio.Server.WebRTC;
using AlmeLio.SignalR;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using Emgu.CV;

namespace AlmeLio.Objects;

/// <summary>
/// The AI features run on the camera's frames, and alert handling: the alert reasons the camera
/// acts on and the short window in which a new alert waits for its AI results.
/// </summary>
public partial class Camera
{
    /// <summary>
    /// Seconds an alert is held open so that AI results and further alerts join it before it is
    /// sent.
    /// </summary>
    private const int AlertMergeSeconds = 3;

    private readonly System.Threading.Lock _pendingLock = new();
    private PendingAlert _pendingAlert;

    public ObjectController ObjectController { get; private set; }
    public FaceController FaceController { get; private set; }
    public LPRController LPRController { get; private set; }
    public AIAsker AIAsker { get; private set; }
    internal AnalyticsRunner AnalyticsRunner { get; private set; }

    public bool AskAIConfigured => AIAsker.Configured;
    public string AskAIProvider => AIAsker.ProviderName;
    public bool AskAIBackingOff => AIAsker.BackingOff;
    public bool AskAIAvailable => AIAsker.Available;

    private void CreateAI()
    {
        ObjectController = new ObjectController(this);
        FaceController = new FaceController(this);
        LPRController = new LPRController(this);
        AIAsker = new AIAsker(this);
        AnalyticsRunner = new AnalyticsRunner(this);
    }

    /// <summary>
    /// Clears the AI results of an earlier run, so no stale boxes are drawn after a start.
    /// </summary>
    private void ResetAI()
    {
        ObjectController.Init();
        FaceController.Init();
        LPRController.Init();
        AIAsker.Init();
    }

    private void DisposeAI()
    {
        AnalyticsRunner?.Stop();
        ObjectController?.Dispose();
        FaceController?.Dispose();
        LPRController?.Dispose();
        AIAsker?.Dispose();
        using (_aiFrameLock.EnterScope())
        {
            _aiFrame?.Release();
            _aiFrame = null;
        }
    }

    /// <summary>
    /// Each AI feature looks at the frame; those switched off only drain their queue. Their
    /// overlays are drawn onto the frame.
    /// </summary>
    private void CheckAI(Mat frame)
    {
        ObjectController.Check(frame);
        FaceController.Check(frame);
        LPRController.Check(frame);
        AIAsker.Check(frame);
        AnalyticsRunner.Check(frame);
        AnalyticsRunner.Draw(frame);
    }

    /// <summary>
    /// Queues a run of each AI feature set to run on motion (mode 0). Called on "detected".
    /// </summary>
    public void QueueAI()
    {
        QueueAI(0);
    }

    private void QueueAI(int mode)
    {
        var o = CameraObject;
        if (o.objectdetect.enabled && o.objectdetect.mode == mode)
            ObjectController.QueueRun();
        if (o.face.enabled && o.face.mode == mode)
            FaceController.QueueRun();
        if (o.lpr.enabled && o.lpr.mode == mode)
            LPRController.QueueRun();
        if (o.openai.enabled && o.openai.mode == mode)
            AIAsker.QueueRun();
    }

    /// <summary>
    /// Runs object recognition on the next frame whatever its mode; false when it is switched off.
    /// </summary>
    public bool TriggerObject()
    {
        if (!CameraObject.objectdetect.enabled)
            return false;
        ObjectController.QueueRun(true);
        return true;
    }

    public bool TriggerFace()
    {
        if (!CameraObject.face.enabled)
            return false;
        FaceController.QueueRun(true);
        return true;
    }

    public bool TriggerLPR()
    {
        if (!CameraObject.lpr.enabled)
            return false;
        LPRController.QueueRun(true);
        return true;
    }

    public bool AskAI()
    {
        if (!CameraObject.openai.enabled)
            return false;
        AIAsker.QueueRun(true);
        return true;
    }

    /// <summary>
    /// The frame as a JPEG at the given width, Base64 encoded.
    /// </summary>
    public string GetBase64(Mat frame, int width)
    {
        if (frame == null || frame.IsEmpty)
            return "";
        return Convert.ToBase64String(Imaging.Encoder.EncodeStatic(frame, width));
    }

    private sealed class PendingAlert
    {
        public string Reason, Tags, AIJson, Msg, Filename, TrackedZones, SourceEvent, Image;
        public IAgentControl Source;
        public List<AlertTag> AlertTags;
        public DateTime Opened;
        public bool AIAttached;
    }

    /// <summary>
    /// True while a new alert waits to be sent; alerts raised meanwhile join it.
    /// </summary>
    public bool AlertMergeOpen
    {
        get
        {
            using (_pendingLock.EnterScope())
                return _pendingAlert != null;
        }
    }

    protected override bool HasPendingAlert => AlertMergeOpen;

    /// <summary>
    /// True while the waiting alert has no AI result attached yet.
    /// </summary>
    public bool HasPendingAIAttach
    {
        get
        {
            using (_pendingLock.EnterScope())
                return _pendingAlert is { AIAttached: false };
        }
    }

    /// <summary>
    /// Attaches an AI result and its picture to the waiting alert; false when there is none or it
    /// already has one.
    /// </summary>
    public Task<bool> TryAttachAIToRecentAlert(string aijson, string imageBase64)
    {
        using (_pendingLock.EnterScope())
        {
            if (_pendingAlert is not { AIAttached: false } p)
                return Task.FromResult(false);
            p.AIJson = aijson;
            p.Image = imageBase64;
            p.AIAttached = true;
            return Task.FromResult(true);
        }
    }

    protected override bool TryMergePendingAlert(string tags, string aijson, string msg, string filename, IAgentControl source,
        string trackedZones, Mat processedFrame, string sourceEvent)
    {
        using (_pendingLock.EnterScope())
        {
            var p = _pendingAlert;
            if (p == null)
                return false;
            p.Tags = Statics.MergeTags(p.Tags, tags);
            p.TrackedZones = Statics.MergeTags(p.TrackedZones, trackedZones);
            if (string.IsNullOrEmpty(p.AIJson))
                p.AIJson = aijson;
            if (string.IsNullOrEmpty(p.Msg))
                p.Msg = msg;
            if (string.IsNullOrEmpty(p.Filename))
                p.Filename = filename;
            return true;
        }
    }

    /// <summary>
    /// Sends the waiting alert once its window has passed; called from the housekeeping tick.
    /// </summary>
    private async Task FlushPendingAlert()
    {
        PendingAlert p;
        using (_pendingLock.EnterScope())
        {
            p = _pendingAlert;
            if (p == null || (DateTime.UtcNow - p.Opened).TotalSeconds < AlertMergeSeconds)
                return;
            _pendingAlert = null;
        }
        await SendAlert(p).ConfigureAwait(false);
    }

    public async Task<bool> ProcessAlert(string reason, string tags, string aijson, string msg, string filename, IAgentControl source = null,
        List<AlertTag> alertTags = null, string trackingZones = null, Mat processedFrame = null, string sourceEvent = null)
    {
        try
        {
            var po = PairedControl;
            switch (reason.ToLowerInvariant())
            {
                case "alert":
                {
                    // Group alert rules can suppress the alert completely.
                    if (!Helper.GroupAlert(AlertGroupIndex))
                        return false;
                    LastAlerted = DateTime.UtcNow;
                    if (po != null && source != po)
                        po.DoAlert("alert", tags, aijson, msg == "" ? "Alert" : msg, "", this, null, null, null, sourceEvent);

                    switch (RecordMode)
                    {
                        case Enums.RecordMode.Alert:
                        case Enums.RecordMode.GroupAlert:
                            StartSaving(tags, true, !string.IsNullOrEmpty(aijson));
                            break;
                        case Enums.RecordMode.Detect:
                            StartSaving(tags);
                            break;
                    }

                    WriteBuffer.SetAlerted(!string.IsNullOrEmpty(aijson));
                    _raiseStop = true;
                    QueueAI(1);

                    var pending = new PendingAlert
                    {
                        Reason = reason, Tags = tags, AIJson = aijson, Msg = msg, Filename = filename, Source = source,
                        AlertTags = alertTags, TrackedZones = trackingZones, SourceEvent = sourceEvent,
                        Opened = DateTime.UtcNow, AIAttached = !string.IsNullOrEmpty(aijson)
                    };
                    // When object recognition runs on motion or alerts, the alert waits briefly so
                    // its result can go out with it; otherwise it is sent at once.
                    var waitForAI = CameraObject.objectdetect.enabled && CameraObject.objectdetect.mode is 0 or 1 && !pending.AIAttached;
                    if (waitForAI)
                    {
                        using (_pendingLock.EnterScope())
                            _pendingAlert = pending;
                        return true;
                    }

                    await SendAlert(pending).ConfigureAwait(false);
                    return true;
                }
                case "detected":
                {
                    _lastActivityNotification = DateTime.UtcNow;
                    // Motion push events are limited to one per 60 seconds.
                    if (_lastMotionNotification < DateTime.UtcNow.AddSeconds(-60))
                    {
                        _lastMotionNotification = DateTime.UtcNow;
                        _ = CommsFlow.SendEvent("motion_detected", this, "", "", "", "Alert");
                    }
                    msg = msg == "" ? "Detected" : msg;
                    RTCServer.SendToAll(reason, ObjectName + ": " + msg, this);
                    if (po != null && source != po)
                        po.DoAlert("detected");
                    SendPluginEvent("MotionDetect");
                    break;
                }
                case "manualalert":
                {
                    LastAlerted = DateTime.UtcNow;
                    // A manual alert ignores the group alert result and always goes ahead.
                    Helper.GroupAlert(AlertGroupIndex);
                    switch (RecordMode)
                    {
                        case Enums.RecordMode.Detect:
                        case Enums.RecordMode.Alert:
                        case Enums.RecordMode.GroupAlert:
                            po?.DoAlert("manualalert");
                            StartSaving("manual alert");
                            break;
                    }
                    msg = msg == "" ? "Manual Alert" : msg;
                    _raiseStop = true;
                    await SendAlert(new PendingAlert
                    {
                        Reason = reason, Tags = tags, AIJson = aijson, Msg = msg, Filename = filename, Source = source,
                        AlertTags = alertTags, TrackedZones = trackingZones, SourceEvent = sourceEvent, Opened = DateTime.UtcNow
                    }).ConfigureAwait(false);
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(tags))
                SetTags(tags);

            var actions = AlertProcessor.ActionList(reason, this);
            if (actions.Count > 0)
                AlertProcessor.AlertTask(actions, reason, msg, tags, aijson, this, source, filename, alertTags, -1);

            if (CameraObject.settings.mqttpush)
                MQTTGateway.ProcessEvent(this, reason);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "ProcessAlert", false);
        }

        return true;
    }

    /// <summary>
    /// Sends an alert: push notification, alert record, plugin event, actions and MQTT, and the
    /// AI description when the alert asks for one.
    /// </summary>
    private async Task SendAlert(PendingAlert p)
    {
        try
        {
            var manual = p.Reason == "manualalert";
            var msg = string.IsNullOrEmpty(p.Msg) ? (manual ? "Manual Alert" : "Alert") : p.Msg;

            if (!string.IsNullOrEmpty(p.Tags))
                SetTags(p.Tags);

            var image = p.Image;
            if (string.IsNullOrEmpty(image))
                image = GetLiveBase64(512);

            if (PushEnabled && CommsFlow.SendPushEvents && !ThrottlePush())
                _ = CommsFlow.SendEvent("alert", this, image, "",
                    LocRm.GetString(manual ? "json.manualalert" : "json.alert", Statics.Conf.Language), "Alert");

            var alertid = await AgentDatabase.Database.AddAlert(this, p.Reason, msg, p.Tags, image, p.AIJson).ConfigureAwait(false);
            SendPluginEvent(manual ? "ManualAlert" : "Alert");
            RTCServer.SendToAll(p.Reason, ObjectName + ": " + msg, this);

            var actions = AlertProcessor.ActionList(p.Reason, this);
            if (actions.Count > 0)
                AlertProcessor.AlertTask(actions, p.Reason, msg, p.Tags, p.AIJson, this, p.Source, p.Filename, p.AlertTags, alertid);

            if (CameraObject.settings.mqttpush)
                MQTTGateway.ProcessEvent(this, p.Reason);

            if (!manual && CameraObject.alerts.aidescribe && AIAsker.Available)
                _ = DescribeAlert();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "SendAlert", false);
        }
    }

    /// <summary>
    /// Asks the AI for a description of the alert from aiframes pictures taken a second apart.
    /// The asker raises "aidescribereceived" with the answer.
    /// </summary>
    private async Task DescribeAlert()
    {
        try
        {
            var jpegs = new List<byte[]>();
            var count = Math.Max(1, CameraObject.alerts.aiframes);
            for (var i = 0; i < count; i++)
            {
                if (i > 0)
                    await Task.Delay(1000).ConfigureAwait(false);
                using var frame = await GetHighResFrame(CameraObject.openai.usesnapshoturi, null, (Enums.ResizeMode)CameraObject.openai.resizemode).ConfigureAwait(false);
                if (!frame.IsEmpty)
                    jpegs.Add(Imaging.Encoder.EncodeStatic(frame));
            }
            await AIAsker.Describe(jpegs).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "DescribeAlert", false);
        }
    }

    private string GetLiveBase64(int width)
    {
        var frame = new Mat();
        try
        {
            return GetLastFrame(frame) ? GetBase64(frame, width) : "";
        }
        finally
        {
            frame.Dispose();
        }
    }
}
