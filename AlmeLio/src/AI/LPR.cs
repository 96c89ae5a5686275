/*
 * Runs licence plate recognition for one camera. Check is called per frame; when the feature is
 * enabled, available and due, Process copies the frame and starts Detect as a background task.
 * Detect fetches a high-resolution frame, encodes it and passes the bytes to a recognizer chosen
 * from the aiident setting. FinishProcessing takes a result with its alert tags, marks each tag
 * found or not against the plate list, saves a snapshot and raises recognized and not-recognized
 * alerts. The plate list is either inline text or text fetched from an http URL and cached for
 * reloadinterval seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AlmeLio.AI.LPRRecognizers;
using AlmeLio.AI.LPRRecognizers.OpenAI;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using AlmeLio.VideoProcessing;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Newtonsoft.Json;
using static AlmeLio.Objects.Helpers.AlertProcessor;

namespace AlmeLio.AI;

public class LPR : AIBase
{
    private ConfigurationData.objectsCameraLpr _obj;

    private DateTime _lastPlateList = DateTime.MinValue;
    private DateTime _lastProcess = DateTime.UtcNow;
    private ILPRRecognizer _lprProvider;

    private string _plateList;
    public bool Installed = true;
    private Task imageProcessor;

    public LPR(Camera camera) : base("lpr")
    {
        _camera = camera;
        _obj = _camera.CameraObject.lpr;
    }

    private ILPRRecognizer LPRProvider
    {
        get
        {
            // aiident is matched case-insensitively through ToUpper. The cached recognizer is
            // reused while its type still matches, so changing aiident swaps in a new instance on
            // the next access. Any unmatched value falls through to CodeProjectRecognizer.
            switch (_obj.aiident.ToUpper())
            {
                case "PLATERECOGNIZER":
                    if (_lprProvider is PlateRecognizer) return _lprProvider;
                    _lprProvider = new PlateRecognizer(_camera, this);
                    return _lprProvider;
                case "GEMINI":
                    if (_lprProvider is GeminiRecognizer) return _lprProvider;
                    _lprProvider = new GeminiRecognizer(_camera, this);
                    return _lprProvider;
                case "OPENAI":
                    if (_lprProvider is OpenAIRecognizer) return _lprProvider;
                    _lprProvider = new OpenAIRecognizer(_camera, this);
                    return _lprProvider;
                case "VLLM":
                    if (_lprProvider is vLLMRecognizer) return _lprProvider;
                    _lprProvider = new vLLMRecognizer(_camera, this);
                    return _lprProvider;
                case "LMSTUDIO":
                    if (_lprProvider is LMStudioRecognizer) return _lprProvider;
                    _lprProvider = new LMStudioRecognizer(_camera, this);
                    return _lprProvider;
                case "OLLAMA":
                    if (_lprProvider is OllamaRecognizer) return _lprProvider;
                    _lprProvider = new OllamaRecognizer(_camera, this);
                    return _lprProvider;
                default:
                    if (_lprProvider is CodeProjectRecognizer) return _lprProvider;
                    _lprProvider = new CodeProjectRecognizer(_camera, this);
                    return _lprProvider;
            }
        }
    }

    public bool Available
    {
        get
        {
            // While a retry backoff is pending, this reports unavailable without touching the
            // provider.
            if (_nextAIRetry > DateTime.UtcNow) return false;
            return LPRProvider.Available;
        }
    }

    private async Task Detect()
    {
        try
        {
            using var frame = await _camera.GetHighResFrame(_obj.usesnapshoturi, _currentFrame, (Enums.ResizeMode)_obj.resizemode).ConfigureAwait(false);
            if (!frame.IsEmpty)
            {
                Encoder.Initialize(frame.RealSize());
                var mem = Encoder.EncodeToStream(frame);
                // GetBuffer returns the whole backing array, which can be longer than the data
                // written, so the segment is cut to mem.Length.
                var image = new ArraySegment<byte>(mem.GetBuffer(), 0, (int)mem.Length);
                await LPRProvider.Process(image, frame).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Failures from frame retrieval, encoding or the provider all end up here.
            SetFailed("ANPR", ex);
        }
    }

    private void Process(Mat frame)
    {
        if (!Available) return;
        // Throttle: with interval 5 and a last run at 12:00:00, every call before 12:00:05 returns
        // here.
        if (_lastProcess > DateTime.UtcNow.AddSeconds(0 - _obj.interval))
            return;
        // Only one Detect task may be in flight at a time.
        if (Helper.TaskRunning(imageProcessor)) return;
        // The timestamp is set before starting, so a start that throws still counts toward the
        // interval.
        _lastProcess = DateTime.UtcNow;
        //RUN TASK TO PROCESS
        try
        {
            // Detect runs asynchronously and reads _currentFrame, so it gets its own copy rather
            // than the caller's Mat, which can change after this returns.
            frame.CopyTo(_currentFrame);
            Logger.LogDebug("Recognize Plates", _camera);
            // Not awaited; the task is kept so the TaskRunning check above can see it.
            imageProcessor = Detect();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, _camera);
        }

        DeQueueRun();
    }

    public void Check(Mat frame)
    {
        if (!_obj.enabled) return;
        if (!Available)
        {
            DeQueueRun();
            return;
        }

        // Mode 2 skips the NeedsRun check, so recognition runs on every eligible frame.
        if (NeedsRun() || _obj.mode == 2) Process(frame);
        // The last result is drawn on every frame, whether or not a new run started.
        DrawLast(frame, _obj.overlay, _obj.blur);
    }

    public async Task FinishProcessing(Mat f, OverlayResult ores, string json, List<AlertTag> alertTags)
    {
        var plates = await PlateList().ConfigureAwait(false);
        var platesStr = "," + plates + ",";
        // PlateList already wraps the list in commas, so each plate is bounded by commas. Example:
        // list "AB12CD, XY99" gives ",,AB12CD,XY99,,". Tag "ab12cd" matches ",AB12CD," but tag
        // "B12" does not.
        foreach (var alert in alertTags) alert.Found = platesStr.Contains("," + alert.Text.ToUpperInvariant() + ",");

        var filename = Snapshot(f, ores, _obj.snapshots, _obj.norepeatphoto, _obj.aisnapshotslabel,
            _obj.ftpsnapshots, _obj.aicrop);
        lastResult = ores;
        // The recognized alert and the MQTT push happen only when tags exist, and the alert
        // carries only the found tags.
        if (alertTags.Count > 0)
        {
            if (ActionList("licenseplaterecognized", _camera).Count > 0)
                await _camera.DoAlert("licenseplaterecognized", "", json, "", filename, null,
                    alertTags.Where(p => p.Found).ToList(),
                    null, GetProcessedFrame(f, _obj.overlay, _obj.blur)).ConfigureAwait(false);
            if (_camera.CameraObject.settings.mqttpush)
                MQTTGateway.ProcessEvent(_camera, "licenseplaterecognized", json);
        }

        // This alert is raised even when alertTags is empty, and it carries the tags that were not
        // found.
        if (ActionList("licenseplatenotrecognized", _camera).Count > 0)
            await _camera.DoAlert("licenseplatenotrecognized", "", json, "", filename, null,
                alertTags.Where(p => !p.Found).ToList(),
                null, GetProcessedFrame(f, _obj.overlay, _obj.blur)).ConfigureAwait(false);
    }

    public void Init()
    {
        // Clears the stored overlay result.
        lastResult = null;
    }

    public async Task<string> PlateList()
    {
        var plates = _obj.platelist.Trim();
        if (plates.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // A reload happens only after reloadinterval seconds. The timestamp moves before the
            // fetch, so a failed fetch also waits a full interval.
            if (_lastPlateList < DateTime.UtcNow.AddSeconds(0 - _obj.reloadinterval))
            {
                _lastPlateList = DateTime.UtcNow;
                using (var wc = new ImpatientHttpClient())
                {
                    try
                    {
                        plates = _plateList = await wc.GetStringAsync(new Uri(plates)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, _camera, "PlateList");
                        // On failure this falls back to the last fetched list. That is null before
                        // the first success, and FormatPlates turns null into an empty string.
                        plates = _plateList;
                    }
                }
            }
            else
            {
                // Between reloads, the cached text is used.
                plates = _plateList;
            }
        }

        return "," + FormatPlates(plates) + ",";
    }

    public string FormatPlates(string plates)
    {
        if (plates == null) plates = "";
        plates = plates.Replace(" ", "").ToUpperInvariant();
        if (!_obj.normalize)
            return plates;
        // Normalizing maps letters to digits of similar shape. Example: "bos 12" becomes "BOS12"
        // and then "80512".
        plates = plates.Replace("B", "8").Replace("O", "0").Replace("I", "1").Replace("Z", "2").Replace("S", "5")
            .Replace(" ", "");

        return plates;
    }
}
