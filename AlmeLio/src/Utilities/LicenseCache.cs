/*
 * Records and verifies the time of a successful license check as an encrypted UTC tick count in a
 * hidden file. Set writes the current time, Check accepts it for under 48 hours, and Reset deletes
 * it; errors are swallowed, so any failure reads as no valid cache.
 */
using System;
using System.Globalization;
using System.IO;

namespace AlmeLio.Utilities
{
    internal static class LicenseCache
    {
        private static readonly TimeSpan Grace = TimeSpan.FromHours(48);
        private static readonly TimeSpan FutureSkew = TimeSpan.FromHours(1);

        private static string FileName => "check.txt";

        private static string FilePath => Path.Combine(Statics.AppDataPath, FileName);

        private static string TempPath => Path.Combine(Statics.AppDataPath, FileName + ".tmp");

        /// <summary>
        /// Binds the file to this machine name and configured unique ID, so a file from another
        /// machine or ID fails decryption and Check returns false.
        /// </summary>
        private static string Key()
        {
            var uid = Statics.Conf.UniqueID ?? "";
            var mac = Environment.MachineName ?? "";
            return mac + "|" + uid;
        }

        public static void Reset()
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch { }
        }

        public static void Set()
        {
            try
            {
                Directory.CreateDirectory(Statics.AppDataPath);
                var plaintext = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                var encrypted = EncDec.EncryptAuthenticated(plaintext, Key());
                // Writing a temp file and then moving it keeps a half-written file from appearing
                // at FilePath.
                File.WriteAllText(TempPath, encrypted);
                File.Move(TempPath, FilePath, overwrite: true);
                try { File.SetAttributes(FilePath, FileAttributes.Hidden); } catch { }
            }
            catch
            {
                try { if (File.Exists(TempPath)) File.Delete(TempPath); } catch { }
            }
        }

        public static bool Check()
        {
            try
            {
                if (!File.Exists(FilePath)) return false;
                var raw = File.ReadAllText(FilePath);
                var ticksStr = EncDec.DecryptAuthenticated(raw, Key());
                if (!long.TryParse(ticksStr, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out var ticks))
                    return false;
                var stored = new DateTime(ticks, DateTimeKind.Utc);
                var now = DateTime.UtcNow;
                // Rejects stored times over an hour ahead; a time 30 minutes ahead gives a
                // negative age and passes.
                if (stored > now + FutureSkew) return false;
                return (now - stored) < Grace;
            }
            catch
            {
                return false;
            }
        }
    }
}
