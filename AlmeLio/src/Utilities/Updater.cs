/*
 * Downloads, verifies and stages an agent update, then shuts the process down so the staged script
 * can install it. Update sets an Interlocked flag so only one run proceeds at a time. It asks the
 * website for the zip URL and adds a mirror URL built from the zip's file name. It then downloads
 * with progress logging, fetches and checks a detached signature, and extracts agent-update.sh
 * with execute permission. Clients are told when the upgrade starts, aborts or needs a reload. An
 * exception anywhere sends the abort message instead of shutting down.
 */
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
	public static class Updater
	{
        static string _filepath;
        static int _updating; // 0 = idle, 1 = update in progress (Interlocked)

        private const bool EnforceUpdateSignature = true;
        private const long MinUpdateBytes = 1_000_000; // smallest plausible agent zip

		/// <summary>
		/// The method is async void, so callers can't await it; errors show up only in the log and
		/// in the upgradeAborted message.
		/// </summary>
		public static async void Update(bool betaTrack)
		{
			// Skip if another Update is already in flight.
			if (Interlocked.CompareExchange(ref _updating, 1, 0) != 0)
			{
				return;
			}
			// The reset makes the first progress report differ from the last one, so even 0% gets
			// logged.
			_lastpc = -1;
			try
			{
				RTCServer.SendToAll("upgradeStarted");
				var url = await WsWrapper.DownloadLocationAgent(betaTrack);
				if (string.IsNullOrEmpty(url))
				{
					throw new Exception("Could not contact website for download location");
				}
				// A trailing separator lets the zip path, the extracted script path and
				// UnzipUpdater all build their paths by plain concatenation on _filepath.
				_filepath = Statics.AppPath;
				if (!_filepath.EndsWith(Statics.DS))
				{
					_filepath += Statics.DS;
				}
				var fn = _filepath + "AgentDVR.zip";

				// Authoritative URL first, then a mirror fallback derived from it.
				var urls = new List<string> { url };
				var mirror = GetMirrorUrl(url);
				if (!string.IsNullOrEmpty(mirror))
				{
					urls.Add(mirror);
				}

				await ResilientDownloader.DownloadFileAsync(
					urls, fn,
					1,
					16384,
					MinUpdateBytes,
					(attempt, u) => Logger.LogMessage("Downloading " + u + " to " + fn, null, "Update"),
					OnDownloadProgress,
					CancellationToken.None);

				// This call throws when the signature is missing or doesn't match. That skips
				// extraction and shutdown and lands in the catch below.
				await VerifyUpdateSignatureAsync(urls, fn);

				Logger.LogMessage("Installing", null, "Update");
				UnzipUpdater();
				RTCServer.SendToAll("upgradeReload");
				// Shutdown comes last, after the script is extracted and clients have been told to
				// reload.
				Threads.ShutDown(ShutdownReason.InstallUpdate);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex.Message, null);
				RTCServer.SendToAll("upgradeAborted");
			}
			finally
			{
				// The flag is cleared in finally, so a failed run still lets a later Update start.
				Interlocked.Exchange(ref _updating, 0);
			}
		}

		public static void Restart()
		{
			Threads.ShutDown(ShutdownReason.Restart);
		}

        private const string MirrorRepoBase = "https://github.com/brimerio/agent-install-scripts/releases/download/";

        internal static string GetMirrorUrl(string url)
        {
            try
            {
                var file = Path.GetFileName(new Uri(url).AbsolutePath); // Agent_<OS>_<version>.zip
                if (!file.StartsWith("Agent_", StringComparison.OrdinalIgnoreCase) ||
                    !file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                var parts = file.Substring(0, file.Length - 4).Split('_'); // Agent, <OS>, <version>
                if (parts.Length < 3) return null;
                var version = string.Join(".", parts, 2, parts.Length - 2);
                return MirrorRepoBase + "v" + version + "/" + file;
            }
            catch
            {
                return null;
            }
        }

        static int _lastpc;
        /// <summary>
        /// Progress is logged only when the percentage changes, so repeated reports of the same
        /// value print once.
        /// </summary>
        private static void OnDownloadProgress(int percent)
        {
            if (percent != _lastpc)
            {
                _lastpc = percent;
                Logger.Log("Downloader", $"Downloaded: {percent}%", ConsoleColor.Green, true);
            }
        }

        // Download update.sig from the same place as the zip and verify before anything
        // is installed. A missing or failing signature stops the install.
        private static async Task VerifyUpdateSignatureAsync(IReadOnlyList<string> zipUrls, string target)
        {
            var sigUrls = new List<string>();
            // ".sig" is appended to each zip URL, which keeps the primary-then-mirror order used
            // for the zip.
            foreach (var u in zipUrls) sigUrls.Add(u + ".sig");
            var sigPath = target + ".sig";
            byte[] sig = null;
            try
            {
                await ResilientDownloader.DownloadFileAsync(
                    sigUrls, sigPath,
                    1,
                    0,
                    1, // a valid sig is never zero bytes
                    (n, u) => Logger.LogMessage("Downloading signature " + u, null, "VerifyUpdateSignatureAsync"),
                    null,
                    CancellationToken.None);
                sig = File.ReadAllBytes(sigPath);
            }
            catch (Exception ex)
            {
                // A download failure is only logged here. sig stays null, so the check below
                // throws.
                Logger.LogWarning("Could not download update signature: " + ex.Message, null, "Unknown");
            }
            finally
            {
                // The signature file is removed whether or not it downloaded, and a failed delete
                // is ignored.
                try { if (File.Exists(sigPath)) File.Delete(sigPath); } catch { }
            }
            if (sig != null && SignatureVerifier.VerifyFile(target, sig))
            {
                Logger.LogMessage("Update signature verified", null, "VerifyUpdateSignatureAsync");
                return;
            }
            throw new Exception("Update signature check failed - update not installed");
        }

        private static void UnzipUpdater()
        {
            using (var archive = ZipFile.OpenRead(_filepath + "AgentDVR.zip"))
            {
                ZipArchiveEntry entry = null;
                // An entry whose full path is exactly agent-update.sh wins and ends the search.
                // Otherwise the first entry with that file name in any folder is kept:
                // x/agent-update.sh followed by agent-update.sh picks the second, while
                // x/agent-update.sh followed by y/agent-update.sh picks the first.
                foreach (var a in archive.Entries)
                {
                    if (a.FullName == "agent-update.sh")
                    {
                        entry = a;
                        break;
                    }
                    if (entry == null)
                        if (a.Name == "agent-update.sh")
                            entry = a;
                }
                // If no entry matches, nothing is extracted and no error is raised.
                if (entry != null)
                {
                    entry.ExtractToFile(_filepath + "agent-update.sh", true);
                    FilePermissions.Set(Statics.AppPath, "agent-update.sh", FilePermissionsType.Execute);
                }
            }
        }
	}
}
