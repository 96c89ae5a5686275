/*
 * Downloads a yamnet ONNX model into the app data folder under Models/ONNX and reports progress to
 * every WebRTC client as statusUpdate messages. Download returns at once and runs the work on the
 * thread pool. A static flag turns away a new request while one is in progress, and an installed
 * file is never fetched again. FileBytes reads the model once after install and keeps the bytes in
 * memory.
 */
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AlmeLio.AI.Audio
{
    class FileInstaller
    {
        static Uri YAMNETURL = new Uri("https://downloads.example/plugins/listen/onnx/yamnet.onnx?raw=True");
        /// <summary>
        /// Set before the download begins and cleared on both success and failure, so a later
        /// Download call can retry after an error.
        /// </summary>
        private static bool _downloading = false;
        public FileInstaller()
        {

        }
		/// <summary>
		/// Installed, DownloadYamNet and FileBytes all use this one path, built from
		/// Statics.AppDataPath with Statics.DS between the parts.
		/// </summary>
		private static string ModelPath => Statics.AppDataPath+"Models"+Statics.DS+"ONNX"+Statics.DS+"yamnet.onnx";
        public static bool Installed => File.Exists(ModelPath);
        static byte[] _fileBytes = null;
        public static void Download()
        {
            Task.Run(() => DownloadYamNet());
        }
        private static async Task DownloadYamNet()
        {
            if (_downloading)
            {
                RTCServer.SendToAll("statusUpdate", "Still Downloading...");
                return;
            }

            if (Installed)
            {
                RTCServer.SendToAll("statusUpdate", "Already Installed");
                Logger.LogError($"YamNet already installed. Delete {Statics.AppDataPath}yamnet.onnx to reinstall");
                return;
            }

            _downloading = true;
            try
            {
                using (var wc = new FileDownloader())
                {
                    await wc.DownloadFileAsync(YAMNETURL, ModelPath).ConfigureAwait(false);
                    _downloading = false;
                    RTCServer.SendToAll("statusUpdate", "Download Complete");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                _downloading = false;
                RTCServer.SendToAll("statusUpdate", "Download Failed");
            }
        }

        public static byte[] FileBytes
        {
            get
            {
                // Once loaded, the bytes are kept for the life of the process, and deleting the
                // file does not clear them. A null result is not cached, so a call made after a
                // later install reads the file.
                if(_fileBytes != null)
                {
                    return _fileBytes;
                }
                if (Installed)
                {
                    _fileBytes= File.ReadAllBytes(ModelPath);
                    return _fileBytes;
                }
                return null;
            }
        }
    }
}
