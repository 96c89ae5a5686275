/*
 * macOS loader: looks for libavcodec in package-manager Cellar folders. It first rewrites each
 * existing Cellar folder to the lib directory of its version subfolder matching MajVer. When
 * nothing loads, it leaves install commands in Error as HTML and flags that an install is needed;
 * unlike Linux, it does not install anything itself.
 */
using System;
using System.IO;
using AlmeLio.Utilities;

namespace AlmeLio.FFmpeg
{
    internal class OSX : FindFFmpegBase
    {
        public static bool Load()
        {
            Init(["/opt/homebrew/Cellar/ffmpeg@" + MajVer + "/", "/opt/homebrew/Cellar/ffmpeg/", "/usr/local/Cellar/ffmpeg/", "/usr/local/Cellar/ffmpeg@" + MajVer + "/", "/usr/local/homebrew/Cellar/ffmpeg/"], "libavcodec." + Version+".dylib");
            ScanDirs();
            if (TryLoad()) return true;

            Error = "FFmpeg not found. Install FFmpeg v" + MajVer + " using homebrew:<br/>" +

                    "<div class=\"p-2\">/bin/bash -c \"$(curl -fsSL https://raw.githubusercontent.com/Homebrew/install/HEAD/install.sh)\"</div>" +
                    "<div class=\"p-2\">brew install ffmpeg@" + MajVer + "</div>";
            Statics.NeededFFmpegInstall = true;
            Logger.LogSystem("Need FFmpeg" + MajVer, "Load");
            return false;
        }

        private static void ScanDirs()
        {
            var s = SearchPaths;
            for (int i = 0; i < s.Count; i++)
            {
                if (Directory.Exists(s[i]))
                {
                    var dir = s[i];
                    // Entries must end in '/', since the version folder is appended by plain
                    // concatenation: with subfolder 7.1, /usr/local/Cellar/ffmpeg/ becomes
                    // /usr/local/Cellar/ffmpeg/7.1/lib/. If several subfolders match, the last one
                    // listed wins.
                    var subs = new DirectoryInfo(dir).GetDirectories();
                    foreach (var sub in subs)
                    {
                        if (sub.Name.StartsWith(MajVer))
                        {
                            s[i] = dir + sub.Name + "/lib/";
                        }
                    }
                }
            }
        }
    }
}
