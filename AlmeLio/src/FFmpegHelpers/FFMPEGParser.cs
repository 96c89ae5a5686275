/*
 * Wraps the ffmpeg command-line tool. It locates the executable for the current platform, hands
 * device and option discovery to per-platform parsers, and builds argument strings for snapshots,
 * conversion, thumbnails and clip cutting, which it runs through CMD.GetOutput. ffmpegFilename is
 * resolved on every call and, outside Windows, makes the binary it finds executable the first
 * time. File paths are wrapped in double quotes, with any inner quotes escaped.
 */
using System;
using System.IO;
using AlmeLio.DataConverter;
using AlmeLio.Dewarp;
using AlmeLio.FFmpeg;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Emgu.CV;
using FFmpeg.AutoGen;

namespace AlmeLio.FFmpegHelpers
{
    public static class FFMPEGParser
    {
        private static bool _ffmpegExecEnsured;

        public static void LoadDevices()
        {
            // The load is skipped while another is flagged as running, or when a resolved path
            // names a missing file; the bare name "ffmpeg" names no file to check, so it is let
            // through.
            if (Statics.LoadingDevices || (ffmpegFilename != "ffmpeg" && !File.Exists(ffmpegFilename)))
                return;

            Statics.LoadingDevices = true;

            try
            {
                if (Statics.IsLinux)
                    FFMPEGParserLinux.LoadDevices();

                if (Statics.IsOSX)
                    FFMPEGParserOSX.LoadDevices();
                if(Statics.IsWindows)
                    FFMPEGParserWindows.LoadDevices();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // The flag is cleared after the catch, so a failing platform parser still releases it.
            Statics.LoadingDevices = false;
        }

        public static void LoadVideoOptions(DeviceList.DeviceConfig cfg)
        {
            try
            {
                if(Statics.IsWindows)
                    FFMPEGParserWindows.GetVideoOptions(cfg);

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void LoadAudioOptions(DeviceList.DeviceConfig cfg)
        {
            try
            {
                if (Statics.IsWindows)
                    FFMPEGParserWindows.GetAudioOptions(cfg);
          
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Ensures the ffmpeg binary is executable (Linux/macOS only), once per
        /// process. Returns the path for convenience.
        /// </summary>
        private static string EnsureExecutable(string path)
        {
            if (!_ffmpegExecEnsured && !Statics.IsWindows)
            {
                // The flag is set before the permission change is tried, so a failure is logged
                // once and not retried.
                _ffmpegExecEnsured = true;
                try
                {
                    FilePermissions.Set(Path.GetDirectoryName(path), Path.GetFileName(path),
                        Enums.FilePermissionsType.Execute);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "ffmpeg chmod");
                }
            }
            return path;
        }

        private static string EscapeArg(string value)
        {
            // Only double quotes are escaped, each with a backslash; null comes back as null.
            return value?.Replace("\"", "\\\"");
        }

        public static string ffmpegFilename
        {
            get
            {
                string fn;
                if (Statics.IsWindows)
                {
                    var root = ffmpeg.RootPath;
                    fn = Path.Combine(root ?? Statics.DllPath, "ffmpeg.exe");
                    // Looks in ffmpeg.RootPath, or the DLL folder when RootPath is null, and
                    // otherwise falls back to the DLL folder.
                    return File.Exists(fn) ? fn : Path.Combine(Statics.DllPath, "ffmpeg.exe");
                }
                fn = Path.Combine(ffmpeg.RootPath, "ffmpeg");
                if (File.Exists(fn))
                    return EnsureExecutable(fn);
                // Tries the sibling bin folder, so /usr/lib/ffmpeg becomes /usr/bin/ffmpeg; every
                // "/lib" in the path is replaced.
                fn = fn.Replace("/lib", "/bin");
                if (File.Exists(fn))
                    return EnsureExecutable(fn);
                if (File.Exists("/usr/bin/ffmpeg"))
                    return "/usr/bin/ffmpeg";
                return "ffmpeg";
            }
        }
        
        public static void SnapshotVideo(string filename)
        {
            // Writes one 320x240 frame to grab.jpg in the working directory, overwriting any
            // existing file.
            CMD.GetOutput(ffmpegFilename, "-i \"" + EscapeArg(filename) + "\" -nostdin -vframes 1 -vf scale=320x240 -y grab.jpg");
        }

        public static void ConvertVideo(string filename, string outfile, string codec = "copy")
        {
            CMD.GetOutput(ffmpegFilename,
                $"-fflags +genpts -i \"{EscapeArg(filename)}\" -codec {codec} \"{EscapeArg(outfile)}\"");
        }

        public static void ThumbnailVideo(string filename, int width, string outfile)
        {
            // select=eq(n\,0) keeps only frame 0, scale={width}:-1 keeps the aspect ratio, and
            // -update 1 writes a single image; permissions are set only if the file appeared.
            CMD.GetOutput(ffmpegFilename,
                $"-i \"{EscapeArg(filename)}\" -vf \"select=eq(n\\,0),scale={width}:-1\" -q:v 3 -frames:v 1 -update 1 -y \"{EscapeArg(outfile)}\"");
            if (File.Exists(outfile))
                FileOperations.SetFilePermissions(outfile);
        }

        public static void Convert(string infile, string outfile)
        {
            CMD.GetOutput(ffmpegFilename, $"-i \"{EscapeArg(infile)}\" \"{EscapeArg(outfile)}\"");
        }

        public static async System.Threading.Tasks.Task<string> CutVideo(string dir, string filename, long fromSec, long durationSec)
        {
            string newfilename, encoder;
            bool reencode;

            // Matroska clips are cut by stream copy, and any other extension is re-encoded.
            reencode = !filename.EndsWith(".mkv");
            var ffmpegFile = ffmpegFilename;
            // An explicit -c:v encoder is added only for a binary that is not /usr/bin/ffmpeg or
            // the bare name (or any binary on Windows), and only when an encoder name is known;
            // otherwise ffmpeg uses its own default.
            var external = Statics.IsWindows || (ffmpegFile != "/usr/bin/ffmpeg" && ffmpegFile != "ffmpeg");
            encoder = FindFFmpegBase.SoftwareH264Encoder;
            encoder = (reencode && external && encoder != "") ? " -c:v " + encoder : "";

            int p = filename.LastIndexOf(".");
            newfilename = filename.Substring(0, p) + "_cut" + filename.Substring(p);
            p = 0;
            string s = newfilename;

            // dir is joined directly, so it must end with a separator; names go clip.mp4,
            // clip_cut.mp4, then clip_cut0.mp4, clip_cut1.mp4 until one is free.
            while (File.Exists(dir + newfilename))
            {
                newfilename = s.Replace("_cut.", $"_cut{p}.");
                p++;
            }

            try
            {
                if (CMD.GetOutput(ffmpegFile, "-ss " + fromSec + " -i \"" +
                                              EscapeArg(dir + filename)
                                              + "\" -t " + durationSec +
                                              (reencode
                                                  ? encoder                                                                              
                                                  : " -c copy -avoid_negative_ts make_zero") + " -y -nostdin \"" 
                                              + EscapeArg(dir + newfilename) + "\"") == null) {
                    Logger.LogError("Please check ffmpeg is installed");
                    return "";
                }


                await System.Threading.Tasks.Task.Delay(500).ConfigureAwait(false);
                RTCServer.SendToAll("broadcast", LocRm.GetString("fileeditcomplete"));
                // Only the new file name is returned, without dir; an empty string means failure.
                return newfilename;
            }
            catch (Exception ex) { Logger.LogException(ex); }
            return "";
        }

    }
}
