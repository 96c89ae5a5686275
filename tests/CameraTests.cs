using System.Drawing;
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.FFmpegHelpers;
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using ConfigurationData;
using Emgu.CV;
using Emgu.CV.Structure;
using FFmpeg.AutoGen;
using Xunit;

namespace Tests;

/// <summary>
/// A camera reading a local video file, started the way the program starts its cameras, with
/// its own source, frame path, detector and writers, its media in a folder of its own.
/// </summary>
[Collection("Statics")]
public class CameraTests
{
    // A four-second H.264 video at 25 fps, written with the program's own writer: a white square
    // sliding to and fro over a grey picture, or standing still. The writer's rate of 5 gives a
    // keyframe every ten frames, so a packet the live reader drops costs a moment, not the file.
    internal static string VideoFile(bool moving)
    {
        var path = Path.Combine(Path.GetTempPath(), $"camtest-{Guid.NewGuid():N}.mkv");
        var writer = new MediaWriter("Generic", "CameraTests");
        writer.Open(path, 320, 240, AVCodecID.AV_CODEC_ID_H264, 5, AVCodecID.AV_CODEC_ID_NONE, 8);
        for (int i = 0; i < 100; i++)
        {
            using var frame = Processing.CreateMat(new Size(320, 240), new Bgr(128, 128, 128));
            int x = moving ? Math.Abs(i * 8 % 400 - 200) : 100;
            Processing.FillRectangle(frame, new Rectangle(x, 60, 120, 120), new Bgr(255, 255, 255));
            writer.WriteFrame(frame, 0, i * System.Diagnostics.Stopwatch.Frequency / 25);
        }
        writer.Close();
        return path;
    }

    internal static Camera StartCamera(bool moving, Action<objectsCamera> setup = null)
    {
        var media = new configurationDirectory
        {
            ID = Statics.Conf.MediaDirectories.Max(d => d.ID) + 1,
            Entry = Path.Combine(Path.GetTempPath(), $"camtest-{Guid.NewGuid():N}") + Path.DirectorySeparatorChar
        };
        Statics.Conf.MediaDirectories.Add(media);

        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        var oc = cam.CameraObject;
        oc.settings.directoryIndex = media.ID;
        oc.settings.substream = VideoFile(moving);
        oc.settings.loopfile = true;
        oc.detector.type = "Simple";
        oc.detector.enabled = true;
        setup?.Invoke(oc);
        cam.Enable();
        return cam;
    }

    // Waits with the devices' housekeeping ticking, as the program's housekeeping service does.
    internal static bool WaitFor(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (done())
                return true;
            HousekeepingService.Instance.TickAllAsync(CancellationToken.None).Wait();
            Thread.Sleep(100);
        }
        return done();
    }

    internal static void Stop(Camera cam)
    {
        cam.Disable();
        WaitFor(() => !cam.IsEnabled, 10);
        Statics.Controls.Remove(cam);
        cam.Dispose();
    }

    [Fact]
    public void DeliversFramesFromAVideoFile()
    {
        var cam = StartCamera(true);
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 10));
            using var frame = new Mat();
            Assert.True(cam.GetLastFrame(frame));
            Assert.Equal(new Size(320, 240), frame.RealSize());
            Assert.Equal((320, 240), (cam.Width, cam.Height));
        }
        finally
        {
            Stop(cam);
        }
    }

    [Fact]
    public void DetectsMotionAndRaisesItsAlert()
    {
        var cam = StartCamera(true, oc =>
        {
            oc.alerts.active = true;
            oc.alerts.mode = "detected";
        });
        try
        {
            Assert.True(WaitFor(() => cam.AlertCount > 0));
            Assert.True(cam.AnalyzerLevel > 0);
        }
        finally
        {
            Stop(cam);
        }
    }

    // The same camera on a picture that does not change: the detector settles and no alert is
    // raised.
    [Fact]
    public void StillPictureRaisesNoAlert()
    {
        var cam = StartCamera(false, oc =>
        {
            oc.alerts.active = true;
            oc.alerts.mode = "detected";
        });
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 10));
            var until = DateTime.UtcNow.AddSeconds(4);
            WaitFor(() => DateTime.UtcNow > until);
            Assert.Equal(0, cam.AlertCount);
        }
        finally
        {
            Stop(cam);
        }
    }

    [Fact]
    public void RecordsAClipOfTheMotion()
    {
        var cam = StartCamera(true, oc =>
        {
            oc.detector.recordmode = (int)RecordMode.Detect;
            oc.recorder.minrecordtime = 1;
            oc.recorder.maxrecordtime = 3;
            oc.recorder.inactiverecord = 1;
        });
        try
        {
            Assert.True(WaitFor(() => cam.Recording));
            Assert.True(WaitFor(() => !cam.Recording && Directory.Exists(cam.Folder) &&
                                      Directory.GetFiles(cam.Folder, "*" + cam.FileExtension).Any(f => new FileInfo(f).Length > 1000)));
        }
        finally
        {
            Stop(cam);
        }
    }

    [Fact]
    public void SavesASnapshotToItsFolder()
    {
        var cam = StartCamera(true);
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 0));
            var path = cam.SaveFrame("manual", false);
            Assert.StartsWith(cam.Folder + "grabs", path);
            Assert.True(new FileInfo(path).Length > 0);
        }
        finally
        {
            Stop(cam);
        }
    }
}
