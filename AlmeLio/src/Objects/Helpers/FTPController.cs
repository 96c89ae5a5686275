using System.Globalization;
using AlmeLio.Imaging;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// A device's FTP uploads, through one uploader that keeps its connection: recordings,
    /// photos and the live picture, each to the server its settings name.
    /// </summary>
    public class FTPController
    {
        private readonly IAgentControl _ctrl;
        private readonly AsynchronousFtpUpLoader _uploader = new();
        private int _queued;

        /// <summary>
        /// A controller without a device, used to test a server.
        /// </summary>
        public FTPController()
        {
        }

        public FTPController(IAgentControl ctrl)
        {
            _ctrl = ctrl;
        }

        private static ConfigurationData.configurationServer Server(string ident) =>
            Statics.Conf.FTPServers?.FirstOrDefault(p => p.ident == ident);

        /// <summary>
        /// Uploads a test file to the server with this ident and returns "OK" or the error.
        /// </summary>
        public async Task<string> Test(string ident)
        {
            var server = Server(ident);
            if (server == null)
                return "FTP server not found";
            return await _uploader.Test(server).ConfigureAwait(false);
        }

        public void Close()
        {
            _uploader.Close();
        }

        /// <summary>
        /// Sends a finished recording to the device's recordings server in the background.
        /// </summary>
        public void FtpRecording(string filename)
        {
            var server = Server(_ctrl.FTPRecordingIdent);
            if (server == null)
            {
                Logger.LogError("FTP server for recordings not found", _ctrl, false, "FtpRecording");
                return;
            }
            Upload(server, RemoteName(RecordingFilenamePattern, filename), null, filename);
        }

        /// <summary>
        /// Sends a recording now and reports the result text; ok is true when it was sent.
        /// </summary>
        public string FtpRecording(string filename, string lc, out bool ok)
        {
            return SendNow(Server(_ctrl.FTPRecordingIdent), RemoteName(RecordingFilenamePattern, filename), filename, lc, out ok);
        }

        /// <summary>
        /// Sends a photo now to the camera's FTP server, into the photo FTP path when one is set.
        /// </summary>
        public string FtpPhoto(string filename, string lc, out bool ok)
        {
            var cam = _ctrl as Camera;
            var folder = cam?.CameraObject.savelocal.ftppath ?? "";
            var remote = string.IsNullOrEmpty(folder) ? Path.GetFileName(filename) : folder.TrimEnd('/') + "/" + Path.GetFileName(filename);
            return SendNow(Server(cam?.CameraObject.ftp.ident), remote, filename, lc, out ok);
        }

        /// <summary>
        /// Sends the current picture as the FTP live image: from the photo URL when asked, with the
        /// FTP text over it, named by the FTP file name and counter, and kept locally too when the
        /// FTP settings say so.
        /// </summary>
        public void FtpLiveFrame()
        {
            if (_ctrl is not Camera cam)
                return;
            var ftp = cam.CameraObject.ftp;
            var server = Server(ftp.ident);
            if (server == null)
            {
                Logger.LogError("FTP server not found", _ctrl, false, "FtpLiveFrame");
                return;
            }

            Mat frame = null;
            try
            {
                frame = cam.GetHighResFrame(ftp.usephotourl).GetAwaiter().GetResult();
                if (frame == null || frame.IsEmpty)
                    return;

                var jpeg = EncodeFrame(frame, ftp.quality, ftp.text);
                Upload(server, RemoteName(ftp.filename, null), jpeg, "");

                if (ftp.savelocal)
                {
                    var folder = cam.GrabsFolder;
                    Directory.CreateDirectory(folder);
                    var name = string.Format(CultureInfo.InvariantCulture, ftp.localfilename, DateTime.Now);
                    var path = folder + Path.GetFileName(name);
                    File.WriteAllBytes(path, jpeg);
                    FileOperations.SetFilePermissions(path);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _ctrl, "FtpLiveFrame", false);
            }
            finally
            {
                frame?.Dispose();
            }
        }

        private static byte[] EncodeFrame(Mat frame, int quality, string text)
        {
            Imaging.Encoder encoder = null;
            try
            {
                encoder = EncoderPool.Pool.Get();
                return encoder.ResizeSingleImageToSpan(frame, frame.RealSize(), quality, string.IsNullOrEmpty(text) ? null : text).ToArray();
            }
            finally
            {
                EncoderPool.Pool.Return(encoder);
            }
        }

        private string RecordingFilenamePattern => _ctrl switch
        {
            Camera c => c.CameraObject.recorder.ftpfilename,
            Microphone m => m.MicrophoneObject.recorder.ftpfilename,
            _ => ""
        };

        /// <summary>
        /// The remote name from a pattern: {C} is the device's rolling counter and {0} the local
        /// time. An empty pattern keeps the local file's name.
        /// </summary>
        private string RemoteName(string pattern, string localFile)
        {
            if (string.IsNullOrEmpty(pattern))
                return Path.GetFileName(localFile ?? "");
            var name = pattern.Replace("{C}", NextCounter().ToString(CultureInfo.InvariantCulture));
            try
            {
                name = string.Format(CultureInfo.InvariantCulture, name, DateTime.Now);
            }
            catch (FormatException)
            {
                // a pattern with stray braces is used as it is
            }
            if (localFile != null && !Path.HasExtension(name))
                name += Path.GetExtension(localFile);
            return name;
        }

        /// <summary>
        /// The camera's FTP counter runs from 0 to countermax - 1 and starts again; with
        /// invertcounter it runs down instead.
        /// </summary>
        private int NextCounter()
        {
            if (_ctrl is not Camera cam)
                return 0;
            var ftp = cam.CameraObject.ftp;
            var max = Math.Max(1, ftp.countermax);
            var c = ftp.ftpcounter % max;
            ftp.ftpcounter = (c + 1) % max;
            return ftp.invertcounter ? max - 1 - c : c;
        }

        /// <summary>
        /// Background upload; at most maxqueue of them wait at a time, further ones are dropped.
        /// </summary>
        private void Upload(ConfigurationData.configurationServer server, string remote, byte[] content, string sourcePath)
        {
            if (Interlocked.Increment(ref _queued) > Math.Max(1, server.maxqueue))
            {
                Interlocked.Decrement(ref _queued);
                Logger.LogWarning("FTP queue full, upload skipped: " + remote, _ctrl);
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    await _uploader.Send(server, remote, content, sourcePath).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref _queued);
                }
            });
        }

        private string SendNow(ConfigurationData.configurationServer server, string remote, string sourcePath, string lc, out bool ok)
        {
            ok = false;
            lc ??= Statics.Conf.Language;
            if (server == null)
                return LocRm.GetString("ftpnotconfigured", lc);
            ok = _uploader.Send(server, remote, null, sourcePath).GetAwaiter().GetResult();
            return ok ? LocRm.GetString("ok", lc) : LocRm.GetString("failed", lc);
        }
    }
}
