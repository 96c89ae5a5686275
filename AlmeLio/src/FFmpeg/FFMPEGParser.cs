using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;

namespace AlmeLio.FFmpeg
{
    /// <summary>
    /// Parses camera output from ffmpeg.
    /// </summary>
    /// <tocexclude />
	public static class FFMPEGParser
	{
        private static string ffmpegExe = "";

        /// <summary>
        /// Loads device information.
        /// </summary>
        public static void LoadDevices()
        {
            // Skips the scan if one is already running or the resolved ffmpeg path does not exist.
            // The bare "ffmpeg" PATH fallback is not checked on disk, as it is resolved from the PATH.
            if (Statics.LoadingDevices || (ffmpegFilename != "ffmpeg" && File.Exists(ffmpegFilename) == false))
                return;

            Statics.LoadingDevices = true;
            try
            {
                if (Statics.IsLinux)
                {
                    FFMPEGParserLinux.LoadDevices(false);
                }
                if (Statics.IsOSX)
                {
                    FFMPEGParserOSX.LoadDevices(false);
                }
                if (Statics.IsWindows)
                {
                    FFMPEGParserWindows.LoadDevices(false);
                }


            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // This runs after the catch, so the flag is cleared even when a platform loader
            // throws.
            Statics.LoadingDevices = false;
        }

        /// <summary>
        /// Loads device information for the specified device.
        /// </summary>
        public static void LoadVideoOptions(Utilities.DeviceList.DeviceConfig cfg)
        {
            try
            {
                if (Statics.IsWindows)
                {
                    FFMPEGParserWindows.GetVideoOptions(cfg, false);
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

        }

        /// <summary>
        /// Loads device information for the audio options of the specified device.
        /// </summary>
        public static void LoadAudioOptions(Utilities.DeviceList.DeviceConfig cfg)
        {
            try
            {
                if (Statics.IsWindows)
                {
                    FFMPEGParserWindows.GetAudioOptions(cfg, false);
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

        }

        /// <summary>
        /// Gets the path to the ffmpeg executable file.
        /// </summary>
        /// <remarks>
        /// On Windows this is ffmpeg.exe in the application folder. Elsewhere the executable is looked for
        /// beside the ffmpeg libraries, then in the matching bin folder; if neither exists, "ffmpeg" is used
        /// so that it is resolved from the PATH.
        /// </remarks>
        /// <returns>
        /// The ffmpeg executable file path. The value is resolved once and then cached.
        /// </returns>
        public static string ffmpegFilename
        {
            get
            {
                // The first resolved path is cached for the life of the process; an ffmpeg
                // installed later is not picked up.
                if (ffmpegExe != "")
                    return ffmpegExe;

                if (Statics.IsWindows)
                {
                    ffmpegExe = Path.Combine(Statics.DllPath, "ffmpeg.exe");
                }
                else
                {
                    var fname = Path.Combine(ffmpeg.RootPath, "ffmpeg");
                    if (File.Exists(fname))
                    {
                        ffmpegExe = fname;
                    }
                    else
                    {
                        // Replaces every "/lib" in the path, for example /usr/lib/ffmpeg becoming
                        // /usr/bin/ffmpeg.
                        fname = fname.Replace("/lib", "/bin");
                        if (File.Exists(fname))
                        {
                            ffmpegExe = fname;
                        }
                        else
                        {
                            ffmpegExe = "ffmpeg"; // hope it is in the PATH
                        }
                        
                    }
                }
                    return ffmpegExe;
            }
        }

        /// <summary>
        /// Creates a snapshot thumbnail of the specified filename.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <tocexclude />
        public static void SnapshotVideo(string filename)
        {
            // The snapshot is written to grab.jpg in the current working directory and overwritten
            // each call (-y); -nostdin stops ffmpeg waiting on console input.
            CMD.GetOutput(ffmpegFilename, $"-i {QuoteArgument(filename)} -nostdin -vframes 1 -vf scale=320x240 -y grab.jpg");
        }

        /// <summary>
        /// Quotes a value so that the command line parser passes it to ffmpeg as one argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            // Runs of backslashes are held back until the next character is known. Before a quote
            // they are doubled and one more is added to escape the quote; before anything else
            // they pass through unchanged. For a"b the result is "a\"b".
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: a path
            // ending in \ becomes "...\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Converts the video file at filename into outfile. Options are strings, such as "copy".
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="outfile">The outfile.</param>
        /// <param name="codec">The codec.</param>
        /// <remarks>
        /// codec is an input. For example: -codec h265_nvenc
        /// codec 'copy' will try to replace existing encoding without re-encoding.
        /// </remarks>
        /// <tocexclude />
		public static void ConvertVideo(string filename, string outfile,string codec = "copy")
        {
            // +genpts has ffmpeg generate missing timestamps, which stream copy needs when the
            // source has none.
            CMD.GetOutput(ffmpegFilename, $"-fflags +genpts -i {QuoteArgument(filename)} -codec {QuoteArgument(codec)} {QuoteArgument(outfile)}");
        }

        /// <summary>
        /// Cuts the video file specified at filename, from fromSec for durationSec of seconds.
        /// </summary>
        /// <param name="dir">The directory holding the file.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="fromSec">From sec.</param>
        /// <param name="durationSec">The duration sec.</param>
        /// <tocexclude />
		public static async Task<string> CutVideo(string dir, string filename, long fromSec, long durationSec)
        {
            // The name is the reverse of its value: it is true when the file is NOT .mkv. Stream
            // copy with make_zero is therefore used only for .mkv files, and every other file is
            // re-encoded.
            bool mkv = filename.EndsWith(".mkv") == false;
            var i = filename.LastIndexOf(".");
            // The file name must contain a '.'; without one, LastIndexOf returns -1 and Substring
            // throws before the try block. "clip.mp4" becomes "clip_cut.mp4".
            var newfilename1 = filename.Substring(0, i) + "_cut" + filename.Substring(i);
            i = 0;
            var newfilename = newfilename1;
            while (File.Exists(dir + newfilename1))
            {
                // Retries with "clip_cut0.mp4", "clip_cut1.mp4" and so on until the name is free.
                // dir is joined by plain concatenation, so it must end with a separator.
                newfilename1 = newfilename.Replace("_cut.", $"_cut{i}.");
                i++;
            }
            try
            {
                // -ss before -i seeks the input, so the cut starts at fromSec. -y overwrites the
                // output, although the loop above already picked an unused name.
                var res = CMD.GetOutput(ffmpegFilename, $"-ss {fromSec} -i {QuoteArgument(dir + filename)} -t {durationSec}{(mkv ? "" : " -c copy -avoid_negative_ts make_zero")} -y -nostdin {QuoteArgument(dir + newfilename1)}");
                // Null output is taken to mean ffmpeg could not be run; on that path no broadcast
                // is sent and "" is returned.
                if (res == null)
                {
                    Logger.LogError("Please check ffmpeg is installed");
                    return "";
                }
                await Task.Delay(500).ConfigureAwait(false);
                // Every connected viewer is told the edit finished, including viewers who did not
                // ask for the cut.
                RTCServer.SendToAll("broadcast", LocRm.GetString("fileeditcomplete"), null);
                return newfilename1;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return "";
        }
    }
}
