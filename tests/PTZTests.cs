using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.PTZController;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace Tests;

/// <summary>
/// PTZ over a serial port (Pelco-D, on a pseudo-terminal) and PTZ tracking of a camera's motion
/// (VISCA, caught on a local socket).
/// </summary>
[Collection("Statics")]
public class PTZTests
{
    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

    [DllImport("libc")]
    private static extern IntPtr ttyname(int fd);

    [Fact]
    public async Task PelcoWritesItsFramesToTheSerialPort()
    {
        Assert.Equal(0, openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
        using var terminal = new FileStream(new SafeFileHandle(master, true), FileAccess.Read, 1);
        using var port = new SafeFileHandle(slave, true);
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        cam.CameraObject.ptzprovider = (int)PTZ.PTZProvider.Pelco;
        var pelco = cam.CameraObject.settings.pelco;
        (pelco.comport, pelco.parity, pelco.address, pelco.minspeed, pelco.maxspeed) = (Marshal.PtrToStringAnsi(ttyname(slave)), "None", 1, 1, 63);
        try
        {
            await cam.PTZ.Move(PtzCommand.Left, true, 1);
            await cam.PTZ.Move(PtzCommand.Up, true, 0.5f);
            await cam.PTZ.Move(PtzCommand.Stop, true, 1);
            await cam.PTZ.Move(PtzCommand.ZoomIn, true, 1);
            Assert.Equal("1", await cam.PTZ.AddPreset("Door", ""));
            cam.PTZ.Command("Door");
            Assert.True(await cam.PTZ.DeletePreset("Door"));

            var written = new byte[7 * 7];
            for (int n = 0; n < written.Length;)
                n += await terminal.ReadAsync(written.AsMemory(n)).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new byte[]
            {
                0xFF, 0x01, 0x00, 0x04, 0x3F, 0x00, 0x44, // left, full speed
                0xFF, 0x01, 0x00, 0x08, 0x00, 0x20, 0x29, // up, half speed
                0xFF, 0x01, 0x00, 0x00, 0x00, 0x00, 0x01, // stop
                0xFF, 0x01, 0x00, 0x20, 0x00, 0x00, 0x21, // zoom in
                0xFF, 0x01, 0x00, 0x03, 0x00, 0x01, 0x05, // set preset 1
                0xFF, 0x01, 0x00, 0x07, 0x00, 0x01, 0x09, // go to preset 1
                0xFF, 0x01, 0x00, 0x05, 0x00, 0x01, 0x07, // clear preset 1
            }, written);
        }
        finally
        {
            CameraTests.Stop(cam);
        }
    }

    // A box sliding right from the middle and out of the picture, then an empty picture.
    private static Mat BoxLeavingRight(int i)
    {
        var frame = Processing.CreateMat(new Size(320, 240), new Bgr(128, 128, 128));
        Processing.FillRectangle(frame, new Rectangle(140 + i * 8, 90, 40, 60), new Bgr(255, 255, 255));
        return frame;
    }

    [Fact]
    public void TrackingFollowsTheMotionRightThenGoesHome()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var commands = new List<string>();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[64];
            for (int n; (n = await stream.ReadAsync(buffer)) > 0;)
            {
                lock (commands)
                    commands.AddRange(BitConverter.ToString(buffer, 0, n).Split("FF", StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim('-')));
                await stream.WriteAsync(new byte[] { 0x90, 0x41, 0xFF }); // ACK
            }
        });
        var cam = CameraTests.StartCamera(true, oc =>
        {
            oc.settings.substream = CameraTests.VideoFile(BoxLeavingRight, false);
            oc.detector.type = "Tracking";
            oc.detector.movementTimeout = oc.detector.trackingTimeout = 1;
            oc.ptzprovider = (int)PTZ.PTZProvider.VISCA;
            oc.settings.ptzviscaaddress = "127.0.0.1";
            oc.settings.ptzviscaport = ((IPEndPoint)listener.LocalEndpoint).Port;
            oc.settings.onvif.presetmap = "[{\"Token\":\"1\",\"Name\":\"Home\"}]";
            (oc.settings.ptzautotrack, oc.settings.ptzautohome, oc.settings.ptzautohomecommand, oc.settings.ptzautohomedelay) = (true, true, "Home", 1);
        });
        try
        {
            const string right = "81-01-06-01-10-10-02-03", stop = "81-01-06-01-10-10-03-03", home = "81-01-04-3F-02-01";
            Assert.True(CameraTests.WaitFor(() => { lock (commands) return commands.Contains(home); }));
            lock (commands)
            {
                int goneHome = commands.IndexOf(home);
                Assert.Equal(right, commands[0]);
                Assert.Equal(stop, commands[goneHome - 1]);
                Assert.DoesNotContain(commands.Take(goneHome), c => c != right && c != stop);
            }
        }
        finally
        {
            listener.Stop();
            CameraTests.Stop(cam);
        }
    }
}
