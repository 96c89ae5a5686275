/*
 * Takes timelapse captures for a camera in two forms: single high-resolution photos saved at an
 * interval, and frames appended to a timelapse video file that is rolled over after a set
 * duration. Each controller acts only when its CheckTimeLapse is called. It does not start a new
 * capture while the previous task is still running, and it waits 5 seconds after a failed capture
 * before trying again. The video controller guards its MediaWriter with a lock; when the writer
 * raises RecordingClosed, the file is registered, alerted and uploaded. TokenHelper keeps the
 * ONVIF preset name/token map as a serialized string in the camera settings, and each change
 * re-serializes it and saves the object schedule.
 */
using AlmeLio.Cloud;
using AlmeLio.Dewarp.VirtualViewer;
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Onvif;
using AlmeLio.RealTime;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using AlmeLio.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Objects.Helpers;

/// <summary>
/// Saves single frames as timelapse photos once every recorder.timelapseframes seconds.
/// </summary>
public class TimelapsePhotoController : IDisposable
{
    /// <summary>
    /// Earliest UTC time a new attempt may start; it is moved Reattempt seconds ahead after an
    /// exception. Its MinValue default lets the first attempt run at once.
    /// </summary>
    private DateTime _tlfAttempt = DateTime.MinValue;
    /// <summary>
    /// Only set after a saved frame, so its default lets the first check pass.
    /// </summary>
    private DateTime _lastTimeLapseFrame;
    private readonly ConfigurationData.objectsCamera _cameraObject;
    private readonly Camera _camera;
    private const int Reattempt = 5; //seconds wait after a failed frame
    private Task _timelapseFramesTask;

    public TimelapsePhotoController(Camera camera)
    {
        _camera = camera;
        _cameraObject = camera.CameraObject;
    }

    public void CheckTimeLapse()
    {
        if (!_cameraObject.recorder.timelapseenabled)
            return;

        //run again if the previous task is already completed;
        if (_timelapseFramesTask != null && !_timelapseFramesTask.IsCompleted) return;

        // Example: with timelapseframes = 30, a photo is taken only once the last one is more than
        // 30 seconds old; a value of 0 or less turns photos off even when timelapse is enabled.
        if (_cameraObject.recorder.timelapseframes > 0 && _tlfAttempt < DateTime.UtcNow)
            if (_lastTimeLapseFrame < DateTime.UtcNow.AddSeconds(-_cameraObject.recorder.timelapseframes))
                _timelapseFramesTask = ProcessTimeLapseFramesAsync();
    }

    private async Task ProcessTimeLapseFramesAsync()
    {
        try
        {
            using var frame = await _camera
                .GetHighResFrame(_cameraObject.recorder.timelapseusephotourl, null, ResizeMode.Native)
                .ConfigureAwait(false);

            // An empty frame changes neither timestamp, so the next check tries again at once,
            // with no back-off.
            if (frame.IsEmpty) return;

            _camera.SaveFrame(frame, "Timelapse");

            _lastTimeLapseFrame = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            ex.LogException();
            _tlfAttempt = DateTime.UtcNow.AddSeconds(Reattempt);
        }
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Appends a frame every recorder.timelapse seconds to a video file opened on the first frame, and
/// closes that file after timelapsesave minutes plus one interval.
/// </summary>
public class TimelapseController : IDisposable
{
    private DateTime _lastTimelapse = DateTime.MinValue;
    private DateTime _tlwAttempt = DateTime.MinValue;
    private DateTime _timelapseStart;
    private readonly ConfigurationData.objectsCamera _cameraObject;
    private readonly Camera _camera;
    /// <summary>
    /// Guards _timelapse, which the capture task, Close and the RecordingClosed handler all replace
    /// or clear.
    /// </summary>
    private readonly Lock _lock = new();
    private MediaWriter _timelapse;
    private const int Reattempt = 5; //seconds wait after a failed frame
    /// <summary>
    /// When set, the next closed timelapse file with data is sent by FTP and the flag is cleared.
    /// </summary>
    public bool UploadFTPTimelapseNext;
    /// <summary>
    /// When set, the next closed timelapse file with data is uploaded to the cloud and the flag is
    /// cleared.
    /// </summary>
    public bool UploadCloudTimelapseNext;
    private Task _timelapseVideoTask;

    public TimelapseController(Camera camera)
    {
        _camera = camera;
        _cameraObject = camera.CameraObject;
    }

    public void CheckTimeLapse()
    {
        if (!_cameraObject.recorder.timelapseenabled)
        {
            // Turning timelapse off closes any open video so the file is finished.
            Close();
            return;
        }

        //run again if the previous task is already completed;
        if (_timelapseVideoTask is { IsCompleted: false }) return;

        // Example: with timelapse = 10, a frame is added only when the last one is over 10 seconds
        // old and no back-off is pending.
        if (_cameraObject.recorder.timelapse > 0 && _tlwAttempt < DateTime.UtcNow && _lastTimelapse < DateTime.UtcNow.AddSeconds(-_cameraObject.recorder.timelapse))
            _timelapseVideoTask = ProcessTimeLapseVideoAsync();
    }

    private async Task ProcessTimeLapseVideoAsync()
    {
        try
        {
            using var frame = await _camera.GetHighResFrame(_cameraObject.recorder.timelapseusephotourl, null, ResizeMode.Native).ConfigureAwait(false);
            if (!frame.IsEmpty)
            {
                _lock.Enter();
                try
                {
                    // The writer is opened from the first frame so its size matches that frame. If
                    // opening fails, _timelapse stays null and the write below is skipped.
                    if (_timelapse == null)
                    {
                        OpenTimelapseWriter(frame);
                        _timelapseStart = DateTime.UtcNow;
                    }

                    _timelapse?.WriteFrame(frame, _camera.AnalyzerLevelPercent, Stopwatch.GetTimestamp());
                }
                finally
                {
                    _lock.Exit();
                }

                // Set even when the writer could not be opened, so the next attempt waits a full
                // interval.
                _lastTimelapse = DateTime.UtcNow;
            }
        }
        catch (Exception ex)
        {
            ex.LogException();
            _tlwAttempt = DateTime.UtcNow.AddSeconds(Reattempt);
        }

        // Checked after both success and failure. Example: with timelapsesave = 5 and timelapse =
        // 10, the file is closed once it started more than 310 seconds ago.
        if (_timelapse != null &&
            _timelapseStart < DateTime.UtcNow.AddSeconds(0 - (60 * _cameraObject.recorder.timelapsesave + _cameraObject.recorder.timelapse)))
            Close();
    }

    /// <summary>
    /// Takes the writer out under the lock and closes it outside the lock. A second call finds null
    /// and returns; errors from closing are logged, not thrown.
    /// </summary>
    public void Close()
    {
        MediaWriter mediaWriter;
        _lock.Enter();
        try
        {
            mediaWriter = _timelapse;
            _timelapse = null;
        }
        finally
        {
            _lock.Exit();
        }

        if (mediaWriter == null) return;

        try
        {
            mediaWriter.Close();
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }

    /// <summary>
    /// Builds the name from the timelapsefilename pattern and local time, then opens the writer at
    /// the frame's real size and timelapseframerate. It writes a 96x72 thumbnail and a full-size
    /// image, then raises the timelapsestarted alert.
    /// </summary>
    private void OpenTimelapseWriter(Mat bmp)
    {
        var fileName = Helper.GenerateFilename(_camera, _camera.CameraObject.recorder.timelapsefilename,
            _camera.FileExtension, DateTime.Now);

        if (!Directory.Exists(_camera.Folder + "thumbs" + Statics.DS))
            Directory.CreateDirectory(_camera.Folder + "thumbs" + Statics.DS);

        try
        {
            Logger.LogMessage("Opening Timelapse Writer", _camera);

            _timelapse = new MediaWriter(_camera, true) { IsTimelapse = true };
            var s = bmp.RealSize();
            _timelapse.Open(fileName, s.Width, s.Height, _camera.EncodeCodec, _cameraObject.recorder.timelapseframerate,
                global::FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_NONE, _cameraObject.recorder.quality);
            _timelapse.RecordingClosed += TimelapseRecordingClosed;
            
            // The thumbnail takes the video's path with the camera folder swapped for its thumbs
            // subfolder and the extension changed to .jpg; the large image's name comes from that
            // path.
            var fn = fileName.Replace(_camera.Folder, _camera.Folder + "thumbs" + Statics.DS).ReplaceExtension(".jpg");
            Imaging.Encoder.EncodeStaticToFile(bmp, new Size(96, 72), fn);
            FileOperations.SetFilePermissions(fn);

            fn = fn.ReplaceExtension("_large.jpg");
            Imaging.Encoder.EncodeStaticToFile(bmp, s, fn, 0, "Timelapse");
            FileOperations.SetFilePermissions(fn);

            _timelapseStart = DateTime.UtcNow;

            _camera.DoAlert("timelapsestarted", "", "", "", _timelapse.Filename, null, null, null, null, null);
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }

    /// <summary>
    /// Runs when a writer's file is closed. It clears _timelapse so the next frame opens a new
    /// file; a file of zero bytes gets no registration, alert or upload.
    /// </summary>
    private void TimelapseRecordingClosed(object sender, EventArgs e)
    {
        if (sender is not MediaWriter mw) return;
        _lock.Enter();
        try
        {
            _timelapse = null;
        }
        finally
        {
            _lock.Exit();
        }

        if (mw.SizeBytes > 0)
        {
            mw.Tags = "Timelapse";

            var af = Statics.GenerateAgentFile(_camera, mw);
            // Adding the file and notifying clients run on a task that is not awaited, so the
            // handler does not wait on them.
            Task.Run(async () =>
            {
                await Statics.FileAdd(af).ConfigureAwait(false);
                RTCServer.SendToAll("newEvent", _camera.ObjectName, af.JSONDescription, _camera);
            });

            // Resetting both timestamps lets the next check capture at once and start a new file.
            _timelapseStart = _lastTimelapse = DateTime.MinValue;

            if (_cameraObject.settings.cloudprovider.recordings)
                CloudGateway.Upload(_camera, mw.Filename, "en", out _);

            _camera.DoAlert("timelapsestopped", "", "", "", mw.Filename, null, null, null, null, null);
            if (UploadFTPTimelapseNext)
            {
                UploadFTPTimelapseNext = false;
                _camera.FTP.FtpRecording(mw.Filename);
            }
            if (UploadCloudTimelapseNext)
            {
                UploadCloudTimelapseNext = false;
                CloudGateway.Upload(_camera, mw.Filename);
            }
        }
    }

    public void Dispose() => Close();
}

public class TokenHelper
{
    private readonly Camera _camera;

    public TokenHelper(Camera camera)
    {
        _camera=camera;
    }

    public void DeleteNameToken(string token)
    {
        var l = SavedNameTokenMap.Deserialize(_camera.CameraObject.settings.onvif.presetmap);
        // All entries with this token are removed; when none match, the map is still re-serialized
        // and saved.
        l.RemoveAll(p=>p.Token==token);

        _camera.CameraObject.settings.onvif.presetmap = SavedNameTokenMap.Serialize(l);
        Statics.SaveObjectsSchedule();
    }

    public List<SavedNameTokenMap> GetTokens()
    {
        return SavedNameTokenMap.Deserialize(_camera.CameraObject.settings.onvif.presetmap);
    }

    public SavedNameTokenMap GetNameToken(string token)
    {
        return SavedNameTokenMap.Deserialize(_camera.CameraObject.settings.onvif.presetmap).FirstOrDefault(p => p.Token == token);
    }

    public void SaveNameToken(string name, string token)
    {
        // Names over 47 characters are cut to 47 plus "...", so a stored name is at most 50
        // characters long.
        if (name.Length > 47)
            name = name.Substring(0, 47) + "...";

        var l = SavedNameTokenMap.Deserialize(_camera.CameraObject.settings.onvif.presetmap);
        var a = l.FirstOrDefault(p => p.Token == token);
        if (a == null)
        {
            a = new SavedNameTokenMap {Name = name, Token = token};
            l.Add(a);
        }

        // An existing entry for the token gets the new name and a fresh pose.
        a.Name = name;
        CaptureZoom(a);

        _camera.CameraObject.settings.onvif.presetmap = SavedNameTokenMap.Serialize(l);
        Statics.SaveObjectsSchedule();
    }

    /// <summary>
    /// Captures the camera's current pose into the given preset map entry. The
    /// zoom path (ZFactor/ZPoint) always applies. If the active dewarper is a
    /// VirtualCameraManager, its virtual-views pose is captured alongside it.
    /// </summary>
    private void CaptureZoom(SavedNameTokenMap t)
    {
        t.ZFactor = _camera.ZFactor;
        t.X = _camera.ZPoint.X;
        t.Y = _camera.ZPoint.Y;
        // Cleared first so an entry saved without a virtual camera keeps no older virtual pose.
        t.VirtualViews = null;

        if (!_camera.UsingVirtualCamera) return;
        if (_camera.Transformer.DewarperHelper.Dewarper is VirtualCameraManager vcm)
            t.VirtualViews = vcm.GetPose();
    }

    /// <summary>
    /// One-time migration: reconcile legacy preset entries whose Token and Name
    /// were swapped at write time against the camera's currently-live preset
    /// tokens. Persists the marker immediately, even when the swap is a no-op,
    /// so it doesn't run again.
    /// </summary>
    public void ReconcileTokens(IEnumerable<string> liveTokens)
    {
        if (_camera.CameraObject.settings.onvif.presetmapreconciled) return;
        if (liveTokens == null) return;

        // Null and empty tokens are dropped before comparing.
        var live = new HashSet<string>(liveTokens.Where(t => !string.IsNullOrEmpty(t)));
        if (live.Count == 0) return; // nothing to compare against; try again later

        var l = SavedNameTokenMap.Deserialize(_camera.CameraObject.settings.onvif.presetmap);
        var changed = false;

        foreach (var entry in l)
        {
            // An entry is swapped only when its Token is empty or not live and its Name is a live
            // token. Example: Name "3", Token "Hall", live {"3"} becomes Name "Hall", Token "3".
            if (!string.IsNullOrEmpty(entry.Token) && live.Contains(entry.Token)) continue;
            if (string.IsNullOrEmpty(entry.Name) || !live.Contains(entry.Name)) continue;

            Logger.LogMessage(
                $"ReconcileTokens: swapped preset entry Name '{entry.Name}' <-> Token '{entry.Token}'",
                _camera);

            (entry.Name, entry.Token) = (entry.Token, entry.Name);
            changed = true;
        }

        if (changed)
            _camera.CameraObject.settings.onvif.presetmap = SavedNameTokenMap.Serialize(l);

        // The early returns above leave this flag unset, so the method runs again on a later call
        // with live tokens.
        _camera.CameraObject.settings.onvif.presetmapreconciled = true;
        Statics.SaveObjectsSchedule();
    }

    /// <summary>
    /// Unlike SaveNameToken, an existing entry keeps its name. Image becomes a base64 96x72 live
    /// snapshot, or an empty string when the camera is not connected, replacing any earlier image.
    /// </summary>
    public void SaveNameTokenPhoto(string name, string token)
    {
        var l = SavedNameTokenMap.Deserialize(_camera.CameraObject.settings.onvif.presetmap);
        var a = l.FirstOrDefault(p => p.Token == token);
        if (a == null)
        {
            a = new SavedNameTokenMap {Name = name, Token = token};
            l.Add(a);
        }

        var image = "";
        if (_camera.Connected)
        {
            Imaging.Encoder enc = null;
            try
            {
                enc = EncoderPool.Pool.Get();
                //grab current image from live source
                image = ImageHelpers.GetLiveImage(enc, _camera.ObjectID, new Size(96, 72), -1, true).ToBase64StringPooled();
            }
            finally
            {
                // The encoder is returned in finally even if taking the snapshot throws.
                EncoderPool.Pool.Return(enc);
            }
        }
        a.Image = image;
        CaptureZoom(a);

        _camera.CameraObject.settings.onvif.presetmap = SavedNameTokenMap.Serialize(l);
        Statics.SaveObjectsSchedule();
    }
}

/// <summary>
/// Holds a target path, tags and three event callbacks; Created records the UTC time the request
/// was made.
/// </summary>
public class WriteRequest(
    string path,
    string tags,
    EventHandler openedCallback,
    EventHandler closedCallback,
    EventHandler updateCallback)
{
    public string Path = path;
    public string Tags = tags;
    public EventHandler OpenedCallback = openedCallback;
    public EventHandler ClosedCallback = closedCallback;
    public EventHandler UpdateCallback = updateCallback;
    public DateTime Created = DateTime.UtcNow;
}
