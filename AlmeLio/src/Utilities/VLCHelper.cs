/*
 * Resolves where VLC lives. A configured directory takes precedence over the auto-detected value,
 * and VLC counts as available only when the resolved path exists as a directory or a file.
 */
using System;
using System.IO;
using AlmeLio.Enums;

namespace AlmeLio.Utilities
{
    public static class VLCHelper
    {
        public static bool VLCAvailable
        {
            get
            {
                var d = VLCLocation;
                return !string.IsNullOrEmpty(d) && (Directory.Exists(d) || File.Exists(d));
            }
        }

        public static string VLCLocation
        {
            get
            {
                var d = Statics.Conf.VLCDir;
                if (string.IsNullOrEmpty(d))
                    d = VLCLocationAutoDetect;
                // Empty strings from either source become null, so callers get either null or a
                // non-empty path.
                if (!string.IsNullOrEmpty(d))
                    return d;
                return null;
            }
        }

        public static readonly Version MinVersion = new Version(3, 0, 0);
        public static string VLCLocationAutoDetect = null;
    }
}
