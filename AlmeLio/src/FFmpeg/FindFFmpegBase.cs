/*
 * Locates and loads the FFmpeg shared libraries for the platform subclasses, and downloads an
 * installer archive when they are missing. A subclass calls Init once with its candidate
 * directories and the library file name. TryLoad then walks those directories in order and stops
 * at the first one that holds that file and where the bindings can be pointed and logging set up.
 * Success sets Found and initialises the helper and the device list. All state is static, so every
 * subclass shares one search list, one Status string and one DownloadPercent, which
 * DownloadFileWithRetriesAsync and the streaming DownloadFileAsync update as they work.
 */
using System;
using System.IO;
using AlmeLio.Enums;
using FFmpeg.AutoGen;
using AlmeLio.Utilities;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlmeLio.FFmpeg
{
    public class FindFFmpegBase
    {
        /// <summary>
        /// Set only by TryLoad on success; nothing here clears it again.
        /// </summary>
        public static bool Found;
        /// <summary>
        /// Text for display, set by the subclasses when loading or installing fails; it may carry
        /// HTML markup.
        /// </summary>
        public static string Error;

        /// <summary>
        /// Used as the version suffix of the libavcodec file name that the subclasses search for.
        /// </summary>
        internal static string Version = "61";
        /// <summary>
        /// Used in search directory names, download names and user messages.
        /// </summary>
        public static string MajVer = "7";
        /// <summary>
        /// HTML steps built by the Linux installer and logged when installing fails.
        /// </summary>
        public static string ManualInstructions = "";
        /// <summary>
        /// Makes Init a one-time call, so the first caller's paths and library name stay for the
        /// life of the process.
        /// </summary>
        private static bool _inited = false;

        internal static List<string> SearchPaths;
        internal static string SearchLibrary;
        /// <summary>
        /// Whole-number progress of the current download, moved in steps of at least 5 so frequent
        /// small reads don't churn it.
        /// </summary>
        public static int DownloadPercent = 0;   
        public static string Status;

        /// <summary>
        /// When a configured FFmpeg directory is set, it is inserted at the front of the caller's
        /// own list, which is changed in place rather than copied, so it is tried before every
        /// built-in location.
        /// </summary>
        internal static void Init(List<string> paths, string library)
        {
            if (_inited)
                return;

            if (!string.IsNullOrEmpty(Statics.Conf.FFMPEG_DIR))
            {
                paths.Insert(0, Statics.Conf.FFMPEG_DIR);
            }
            SearchLibrary = library;
            SearchPaths = paths;
            _inited = true;
        }

        /// <summary>
        /// Null or empty text is dropped, which also skips the null line a redirected process
        /// stream sends when it closes, leaving the last real message in Status.
        /// </summary>
        public static void SetStatus(string status)
        {
            if (string.IsNullOrEmpty(status)) return;
            Status = status;
            Logger.LogSystem(status, "SetStatus");
        }

        /// <summary>
        /// Retries on any exception, counting timeouts (surfaced as TaskCanceledException) the same
        /// as other failures. With the default of 3, three failed attempts end in the
        /// ApplicationException below rather than a false result; with maxRetries 0 it throws
        /// without trying, and false only comes back for a negative count, where the loop never
        /// runs and attempt (0) differs from it.
        /// </summary>
        public static async Task<bool> DownloadFileWithRetriesAsync(string url, string outputPath, int maxRetries = 3)
        {
            Status = "";
            DownloadPercent = 0;
            int attempt = 0;
            while (attempt < maxRetries)
            {
                try
                {
                    SetStatus("Downloading " + url + " to " + outputPath);
                    await DownloadFileAsync(url, outputPath).ConfigureAwait(false);
                    return true; // Successfully downloaded, exit the method
                }
                catch (TaskCanceledException)
                {
                    SetStatus($"Download attempt {attempt + 1} timed out. Retrying...");
                    attempt++;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, "DownloadFileWithRetriesAsync");
                    SetStatus("Error: " + ex.Message + ", Retrying...");
                    attempt++;
                }
            }

            // If download fails after maxRetries, handle accordingly
            if (attempt == maxRetries)
            {
                SetStatus("Install Failed");
                throw new ApplicationException($"Download failed after maximum retries.");
            }
            return false;
        }

        /// <summary>
        /// Streams the response to disk in 8 KiB chunks, reading only the headers first so the body
        /// is not buffered in memory. GetAsync does not throw on an error status, so an error page
        /// is written out and then rejected by the 1 MiB size check at the end.
        /// </summary>
        private static async Task DownloadFileAsync(string url, string outputPath)
        {
            DownloadPercent = 0;
            using (HttpClient httpClient = new HttpClient())
            {
                using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    // Zero when the server sends no Content-Length, and progress then stays at 0
                    // for the whole download.
                    long totalBytes = response.Content.Headers.ContentLength.GetValueOrDefault();
                    using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        using (FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            long totalReadBytes = 0;
                            byte[] buffer = new byte[8192];
                            bool isMoreToRead = true;
                            int lastPercent = 0;
                            do
                            {
                                int readBytes = await contentStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                                if (readBytes == 0)
                                {
                                    isMoreToRead = false;
                                }
                                else
                                {
                                    await fileStream.WriteAsync(buffer, 0, readBytes).ConfigureAwait(false);
                                    totalReadBytes += readBytes;

                                    if (totalBytes > 0)
                                    {
                                        // The multiply runs in long arithmetic before dividing, so
                                        // the result is not truncated to 0 first; for example,
                                        // 52,428,800 of 209,715,200 bytes gives 25.
                                        int perc = (int)((totalReadBytes * 100) / totalBytes);
                                        // Only a jump of 5 points or more is published: with
                                        // lastPercent at 0, 5 is stored, then nothing changes
                                        // until 10.
                                        if (perc > lastPercent + 4)
                                        {
                                            DownloadPercent = perc;
                                            lastPercent = perc;
                                        }
                                    }
                                }
                            } while (isMoreToRead);

                            // Check if file size matches the expected size
                            if (totalReadBytes < 1048576) // If file size is less than 1MB
                            {
                                // Anything under 1 MiB counts as a failed fetch; the retry loop
                                // catches this as an ordinary error and tries again.
                                throw new ApplicationException($"File not found");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relative entries are resolved against the application folder, and only entries starting
        /// with '/' are taken as absolute. A directory qualifies only if it contains SearchLibrary,
        /// and the first one that loads wins, so list order sets priority.
        /// </summary>
        internal static bool TryLoad()
        {
            foreach (var s in SearchPaths)
            {
                var src = s;
                if (!string.IsNullOrEmpty(src))
                {
                    if (!src.StartsWith("/"))
                        src = Path.Combine(Statics.AppPath, src);

                    if (!Directory.Exists(src))
                    {
                        Logger.LogSystem(src + " not found", "TryLoad");
                        continue;
                    }

                    Logger.LogSystem("Checking in " + src, "TryLoad");

                    if(!File.Exists(Path.Combine(src, SearchLibrary)))
                        continue;

                    // Returns at the first success, so later entries are never checked.
                    if (TryLoadBinaries(src))
                    {
                        Logger.LogSystem("Found FFmpeg" + MajVer + " in " + src, "TryLoad");
                        Found = true;
                        FFmpegHelper.Init();
                        FFMPEGParser.LoadDevices();
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TryLoadBinaries(string path)
        {
            try
            {
                // Assigning RootPath only records where the bindings look; the logging setup that
                // follows is the step whose native load can raise the exceptions caught below.
                ffmpeg.RootPath = path;
                Logger.LogSystem("Looking for ffmpeg in " + (string.IsNullOrEmpty(path) ? "system default" : path), "TryLoadBinaries");
                FFmpegHelper.SetFfmpegLogging(Statics.Conf.Logging.LogFFMPEGLevel);
                return true;
            }
            catch (DllNotFoundException)
            {
                Logger.LogSystem("Not in there..", "TryLoadBinaries");
                //  not found
            }
            catch (NotSupportedException)
            {
                Logger.LogSystem("Version not supported..", "TryLoadBinaries");
                //  not found
            }
            return false;
        }
    }
}
