/*
 * Fetches a plugin archive over HTTPS from one fixed host, checks its detached signature, and
 * unpacks it into the plugin's own folder under Plugins. Progress is reported to connected clients
 * as RTCServer status messages. Download claims a process-wide flag so only one install runs at a
 * time, downloads into a temporary file, and calls VerifySignatureAsync; only after that does it
 * replace the plugin folder and hand the archive to Install. The static _filepath and _pluginName
 * fields carry the target folder and name from Download into VerifySignatureAsync and Install, so
 * the flag must be held for the whole sequence.
 */
using AlmeLio.Server.WebRTC;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Carries the archive URL and the plugin name into Download.
    /// </summary>
    public class PluginDownloaderStateObject
    {
        public string HttpPath;
        public string PluginName;

        public PluginDownloaderStateObject(string path, string name)
        {
            HttpPath = path;
            PluginName = name;
        }
    }
    public static class PluginDownloader
    {
        private const string TrustedHost = "files.selvirel.com";
        private const long MinPluginBytes = 1024;
        private static string _filepath;
        private static string _pluginName;
        /// <summary>
        /// 0 when idle and 1 while a Download is in progress; it is changed only through
        /// Interlocked so two concurrent callers can't both claim it.
        /// </summary>
        private static int _installing;

        public static async Task Download(PluginDownloaderStateObject state)
        {
            // Atomically swaps 0 for 1; a non-zero return means another install holds the flag, so
            // this call ends silently with no status message.
            if (Interlocked.CompareExchange(ref _installing, 1, 0) != 0)
            {
                return;
            }
            string path = state.HttpPath;
            _pluginName = state.PluginName;
            string staging = null;
            try
            {
                // A rejected URL throws before anything is downloaded; the catch below reports the
                // message and finally releases the flag.
                if (!IsTrustedSource(path))
                {
                    throw new Exception($"Plugin download refused - {_pluginName} is not hosted on {TrustedHost}: {path}");
                }
                RTCServer.SendToAll("statusUpdate", "Downloading " + _pluginName);
                // Used only for the log line; for a URL ending in /plugins/Foo.zip this slice
                // gives Foo.zip.
                string filename = path[(path.LastIndexOf('/') + 1)..];
                Logger.LogMessage("Downloading: " + filename);
                string appPathNonDebug = Statics.AppPathNonDebug;
                if (appPathNonDebug == null)
                {
                    // Returning here still runs finally, which clears the flag; staging is still
                    // null, so nothing is deleted.
                    return;
                }
                // The folder under Plugins that this resolves to becomes the install folder that
                // Install extracts into.
                _filepath = ArchiveHelpers.GetSafePath(Path.Combine(appPathNonDebug,"Plugins"), _pluginName);
                // download to a temp file first - the live install is only touched once
                // the archive has been fully downloaded and verified
                staging = Path.Combine(Path.GetTempPath(), "agentdvr-plugin-" + Guid.NewGuid().ToString("N") + ".zip");
                // Resets the progress de-duplication so the first percentage of this download is
                // always logged.
                _lastpc = -1;
                await ResilientDownloader.DownloadFileAsync(new[] { path }, staging, 1, 16384, MinPluginBytes, null, OnDownloadProgress).ConfigureAwait(false);
                // Throws on a missing or bad signature, so the existing plugin folder below is
                // never touched for an unverified archive.
                await VerifySignatureAsync(path, staging).ConfigureAwait(false);
                if (Directory.Exists(_filepath))
                {
                    try
                    {
                        // The recursive delete removes the previous install so files from an older
                        // version don't stay next to the new ones.
                        Directory.Delete(_filepath, true);
                    }
                    catch
                    {
                        // Failure is only logged and the install continues; Install's existence
                        // check may then find leftover files and take the restart path.
                        Logger.LogError("Couldn't clear out folder " + _filepath + " - delete this manually and retry if the plugin fails to load.");
                    }
                }
                Directory.CreateDirectory(_filepath);
                string zipPath = Path.Combine(_filepath, "plugin.zip");
                // Moves the verified archive into the plugin folder as plugin.zip, overwriting any
                // earlier copy.
                File.Move(staging, zipPath, true);
                // Clearing staging stops finally from deleting the file that now lives at zipPath.
                staging = null;
                Install(zipPath);
            }
            catch (Exception ex)
            {
                // Every failure in the sequence, including the host refusal and signature errors,
                // ends here and is both logged and broadcast as a status update.
                Logger.LogError(ex.Message);
                RTCServer.SendToAll("statusUpdate", ex.Message);
            }
            finally
            {
                if (staging != null)
                {
                    // A staging path is still set here only when the sequence stopped before the
                    // move; delete errors are ignored so the flag below is always released.
                    try { if (File.Exists(staging)) { File.Delete(staging); } } catch { }
                }
                Interlocked.Exchange(ref _installing, 0);
            }
            
        }

        /// <summary>
        /// True only for an absolute https URL whose host equals TrustedHost, ignoring case; http
        /// on that host, or https on any other host, returns false.
        /// </summary>
        private static bool IsTrustedSource(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals(TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        // fail-closed verification against the detached .sig published next to the zip
        private static async Task VerifySignatureAsync(string zipUrl, string zipPath)
        {
            // The signature goes next to the temporary archive and is deleted in finally whether
            // or not its download succeeded.
            string sigPath = zipPath + ".sig";
            byte[] sig = null;
            try
            {
                await ResilientDownloader.DownloadFileAsync(new[] { zipUrl + ".sig" }, sigPath, 1, 0, 1).ConfigureAwait(false);
                sig = File.ReadAllBytes(sigPath);
            }
            catch (Exception ex)
            {
                // A failed signature download is only a warning here; sig stays null, and the
                // check below then refuses the install.
                Logger.LogWarning("Could not download plugin signature: " + ex.Message);
            }
            finally
            {
                try { if (File.Exists(sigPath)) { File.Delete(sigPath); } } catch { }
            }
            // A null sig and a failed verification are treated alike: both throw, and Download's
            // catch reports the message.
            if (sig == null || !SignatureVerifier.VerifyFile(zipPath, sig))
            {
                throw new Exception("Plugin signature check failed for " + _pluginName + " - not installing it");
            }
            Logger.LogMessage("Plugin signature verified");
        }
        private static int _lastpc = -1;
        /// <summary>
        /// Logs only when the percentage changes, so reports of 5, 5, 6 produce two log lines.
        /// </summary>
        private static void OnDownloadProgress(int percent)
        {
            if(percent!=_lastpc)
            {
                _lastpc = percent;
                Logger.Log("Downloader", $"Downloaded: {percent}%", ConsoleColor.Green);
            }
        }

        /// <summary>
        /// Extracts each entry of zipPath into _filepath, then either reloads the plugin list or,
        /// if extraction was blocked, stores the plugin name in Statics.InstallPluginName and shuts
        /// down so the install finishes on restart.
        /// </summary>
        private static void Install(string zipPath)
        {
            Logger.LogMessage("Plugin Downloaded - Unzipping");
            RTCServer.SendToAll("statusUpdate", "Unzipping " + _pluginName);
            try
            {
                bool locked = false;
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        try
                        {
                            var fi = new FileInfo(ArchiveHelpers.GetSafePath(_filepath, entry.FullName));
                            // An entry whose target file already exists marks the install as
                            // blocked and stops extraction at that entry.
                            if (fi.Exists)
                            {
                                locked = true;
                                break;
                            }
                            ArchiveHelpers.ExtractToDirectory(entry, _filepath, true); // Overwrites the file if it exists
                        }
                        catch (IOException ioEx)
                        {
                            // An IOException while writing an entry is treated the same way as an
                            // existing file.
                            Logger.LogException(ioEx);
                            // File is locked - Assume we are already updating
                            locked= true;
                            break;
                        }
                        catch
                        {
                            // Other errors go to the outer catch, which logs and broadcasts them
                            // and leaves the archive in place.
                            throw;
                        }
                    }
                }
                try
                {
                    // When blocked, the archive is left inside the plugin folder.
                    if (!locked)
                        File.Delete(zipPath);
                }
                catch (Exception e6)
                {
                    Logger.LogException(e6);
                    RTCServer.SendToAll("statusUpdate", e6.Message);
                }
                if (locked)
                {
                    Logger.LogSystem("Restarting Agent to complete plugin install");
                    Statics.InstallPluginName = _pluginName;
                    RTCServer.SendToAll("statusUpdate", "Restarting.. Please wait");
                    RTCServer.SendToAll("upgradeReload", "");
                    // The shutdown carries the InstallPlugins reason, with InstallPluginName set
                    // above.
                    Threads.ShutDown(Enums.ShutdownReason.InstallPlugins);
                }
                else
                {
                    RTCServer.SendToAll("statusUpdate", "Installed " + _pluginName);
                    // Rescans the Plugins folder so the new plugin appears in the list.
                    PluginHelper.LoadPlugins();
                    Logger.LogSystem("Plugin Installed");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                RTCServer.SendToAll("statusUpdate", ex.Message);
            }
        }
    }
}
