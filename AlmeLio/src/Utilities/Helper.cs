using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.AI;
using AlmeLio.Analyzers;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.SQL;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Shared helpers: embedded resources, task and thread state, sizes and zoom geometry, alert
    /// zones and groups, media paths and file names, compression and hashing.
    /// </summary>
    public static partial class Helper
    {
        #region resources

        private static readonly Assembly ResourceAssembly = typeof(Helper).Assembly;

        /// <summary>
        /// The manifest name of an embedded resource, given as its full name or as a path
        /// ("api/editftp.json", ".images.x.jpg"); null when there is none.
        /// </summary>
        private static string ResourceName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string n = name.Replace('/', '.').Replace('\\', '.');
            foreach (string r in ResourceAssembly.GetManifestResourceNames())
            {
                if (r == n || r.EndsWith(n.StartsWith('.') ? n : "." + n, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }

        /// <summary>The text of an embedded resource; null when there is none.</summary>
        public static string GetResourceText(string name)
        {
            string r = ResourceName(name);
            if (r == null)
                return null;
            using var s = ResourceAssembly.GetManifestResourceStream(r);
            if (s == null)
                return null;
            using var sr = new StreamReader(s, Encoding.UTF8);
            return sr.ReadToEnd();
        }

        /// <summary>The bytes of an embedded resource; null when there is none.</summary>
        public static byte[] GetResourceBytes(string name)
        {
            string r = ResourceName(name);
            if (r == null)
                return null;
            using var s = ResourceAssembly.GetManifestResourceStream(r);
            if (s == null)
                return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>The full names of the embedded resources whose name holds the text.</summary>
        public static List<string> FindResources(string contains)
        {
            return ResourceAssembly.GetManifestResourceNames().Where(r => r.Contains(contains, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        #endregion

        #region tasks and threads

        public static bool TaskRunning(Task task)
        {
            return task != null && !task.IsCompleted;
        }

        public static bool ThreadRunning(Thread thread)
        {
            return thread != null && thread.IsAlive;
        }

        /// <summary>True for the errors a web client causes by going away mid-response.</summary>
        public static bool IsClientDisconnect(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is OperationCanceledException || e is ObjectDisposedException)
                    return true;
                if (e is SocketException se && (se.SocketErrorCode == SocketError.ConnectionReset || se.SocketErrorCode == SocketError.ConnectionAborted || se.SocketErrorCode == SocketError.Shutdown))
                    return true;
                if (e is IOException && e.InnerException == null && e.Message.Contains("reset", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (e.GetType().Name == "ConnectionResetException")
                    return true;
            }
            return false;
        }

        #endregion

        #region sizes and zoom

        /// <summary>The size with both sides rounded down to even numbers (encoders need them).</summary>
        public static Size MakeEven(int width, int height)
        {
            return new Size(width - (width & 1), height - (height & 1));
        }

        public static bool IsEmpty(Size size)
        {
            return size.Width <= 0 || size.Height <= 0;
        }

        /// <summary>
        /// The size to resize a frame of src to for a configured target: with keepAspect the
        /// target width is kept and the height follows the source aspect ratio; always even. A
        /// target without a width or height leaves the size as it is.
        /// </summary>
        public static Size CalcResizeSize(bool keepAspect, Size src, Size target)
        {
            if (IsEmpty(src) || target.Width <= 0 || (target.Height <= 0 && !keepAspect))
                return src;
            if (!keepAspect)
                return MakeEven(target.Width, target.Height);
            int h = (int)Math.Round(src.Height * (double)target.Width / src.Width);
            return MakeEven(target.Width, Math.Max(2, h));
        }

        /// <summary>
        /// What a zoomed view shows: the composite, where the picture is drawn in it
        /// (Destination), the part of the frame drawn (Source) and the frame size.
        /// </summary>
        public sealed class ZoomGeometry
        {
            public ZoomGeometry(Size composite, Rectangle destination, Rectangle source, Size frame)
            {
                Composite = composite;
                Destination = destination;
                Source = source;
                Frame = frame;
            }

            public Size Composite { get; }
            public Rectangle Destination { get; }
            public Rectangle Source { get; }
            public Size Frame { get; }
        }

        /// <summary>
        /// The part of a frame a zoom factor shows around a point, with the aspect ratio of the
        /// destination, kept inside the frame.
        /// </summary>
        public static Rectangle ProjectZoom(Rectangle destination, Size frameSize, double zFactor, Point zPoint)
        {
            if (IsEmpty(frameSize) || zFactor <= 1)
                return new Rectangle(Point.Empty, frameSize);
            double w = frameSize.Width / zFactor;
            double h = frameSize.Height / zFactor;
            if (destination.Width > 0 && destination.Height > 0)
            {
                // match the destination's shape so the zoomed picture is not stretched
                double aspect = (double)destination.Width / destination.Height;
                if (w / h > aspect)
                    w = h * aspect;
                else
                    h = w / aspect;
            }
            int iw = Math.Max(2, (int)Math.Round(w));
            int ih = Math.Max(2, (int)Math.Round(h));
            int x = Math.Clamp(zPoint.X - iw / 2, 0, Math.Max(0, frameSize.Width - iw));
            int y = Math.Clamp(zPoint.Y - ih / 2, 0, Math.Max(0, frameSize.Height - ih));
            return new Rectangle(x, y, Math.Min(iw, frameSize.Width), Math.Min(ih, frameSize.Height));
        }

        /// <summary>
        /// How far (in frame pixels) the zoom point moves for a pan given as fractions of the
        /// composite: the composite distance is scaled from the drawn area to the part of the
        /// frame it shows.
        /// </summary>
        public static Point ZoomPanDelta(ZoomGeometry geometry, double xOffset, double yOffset)
        {
            if (geometry == null || geometry.Destination.Width <= 0 || geometry.Destination.Height <= 0)
                return Point.Empty;
            double dx = xOffset * geometry.Composite.Width * geometry.Source.Width / geometry.Destination.Width;
            double dy = yOffset * geometry.Composite.Height * geometry.Source.Height / geometry.Destination.Height;
            return new Point((int)Math.Round(dx), (int)Math.Round(dy));
        }

        #endregion

        #region alert zones and groups

        /// <summary>
        /// True when the rectangle lies in an alert zone of the camera's detector zone map (any
        /// place when there is no map); the zones hit go into the tag.
        /// </summary>
        public static bool CheckAlertZones(Rectangle rect, ConfigurationData.objectsCamera cam, Size frameSize, ref AlertTag tag, int checkCorners)
        {
            var zones = AnalyzerBase.FindAlertZones(rect, cam.detector.zonemap, frameSize, checkCorners, cam.detector.zonematch);
            tag ??= new AlertTag("");
            tag.Zones = zones;
            return zones.Count > 0;
        }

        /// <summary>
        /// The rectangles (in a frame of the given size) of the cells a zone map marks, one per
        /// run of marked cells down a column of the 64x48 grid (stored column-major).
        /// </summary>
        public static Rectangle[] ImageZones(string zoneMap, Size frameSize)
        {
            var list = new List<Rectangle>();
            if (string.IsNullOrEmpty(zoneMap) || IsEmpty(frameSize))
                return list.ToArray();
            const int cols = 64, rows = 48;
            double cw = frameSize.Width / (double)cols, ch = frameSize.Height / (double)rows;
            for (int x = 0; x < cols; x++)
            {
                int start = -1;
                for (int y = 0; y <= rows; y++)
                {
                    int i = x * rows + y;
                    bool on = y < rows && i < zoneMap.Length && zoneMap[i] != '0';
                    if (on && start < 0)
                        start = y;
                    else if (!on && start >= 0)
                    {
                        int left = (int)Math.Floor(x * cw), top = (int)Math.Floor(start * ch);
                        int right = (int)Math.Ceiling((x + 1) * cw), bottom = (int)Math.Ceiling(y * ch);
                        list.Add(new Rectangle(left, top, Math.Min(right, frameSize.Width) - left, Math.Min(bottom, frameSize.Height) - top));
                        start = -1;
                    }
                }
            }
            return list.ToArray();
        }

        private static ConfigurationData.objectsAlertGroupsEntry AlertGroup(int index)
        {
            var groups = Statics.AlertGroups;
            return index > -1 && index < groups.Count ? groups[index] : null;
        }

        /// <summary>True when the device's alert group (if any) allows an alert now (its minimum interval has passed).</summary>
        public static bool GroupAlertCheck(int groupIndex)
        {
            var g = AlertGroup(groupIndex);
            return g == null || (DateTime.UtcNow - g.lastAlert).TotalSeconds >= g.minimumInterval;
        }

        /// <summary>Like GroupAlertCheck, and when allowed the group's last alert becomes now.</summary>
        public static bool GroupAlert(int groupIndex)
        {
            var g = AlertGroup(groupIndex);
            if (g == null)
                return true;
            lock (g)
            {
                if ((DateTime.UtcNow - g.lastAlert).TotalSeconds < g.minimumInterval)
                    return false;
                g.lastAlert = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>Tells every device of the alert group that the group detected something.</summary>
        public static void GroupSetDetected(int groupIndex)
        {
            if (AlertGroup(groupIndex) == null)
                return;
            foreach (var c in Statics.Controls.ToList())
            {
                if (c.AlertGroupIndex == groupIndex)
                    c.GroupSetDetected();
            }
        }

        #endregion

        #region media paths and files

        /// <summary>The folder (ending in a separator) of the media directory with this ID; the first one when unknown.</summary>
        public static string GetMediaDirectory(int directoryIndex)
        {
            var dirs = Statics.Conf.MediaDirectories;
            var d = dirs.FirstOrDefault(p => p.ID == directoryIndex) ?? dirs.First();
            string e = d.Entry ?? "";
            return e.EndsWith(Statics.DS, StringComparison.Ordinal) || e.EndsWith('/') ? e : e + Statics.DS;
        }

        /// <summary>The media folder of a device (object type 2 camera, 1 microphone).</summary>
        public static string GetMediaDirectory(int objectTypeId, int objectId)
        {
            int index = 0;
            if (objectTypeId == 2)
                index = Statics.Cameras.FirstOrDefault(p => p.id == objectId)?.settings.directoryIndex ?? 0;
            else if (objectTypeId == 1)
                index = Statics.Microphones.FirstOrDefault(p => p.id == objectId)?.settings.directoryIndex ?? 0;
            return GetMediaDirectory(index);
        }

        /// <summary>The full path of a recording: its archive location when archived, else the device folder.</summary>
        public static string GetFilePath(IAgentControl io, AgentFile file)
        {
            if (file.Archived && !string.IsNullOrEmpty(file.ArchiveLocation))
                return file.ArchiveLocation;
            return Path.Combine(io.Folder, Path.GetFileName(file.Filename));
        }

        /// <summary>The full path of a recording given by name; its archive location when the database has it archived.</summary>
        public static async Task<string> GetFilePath(IAgentControl io, string filename)
        {
            string name = Path.GetFileName(filename ?? "");
            string local = Path.Combine(io.Folder, name);
            if (File.Exists(local))
                return local;
            try
            {
                var af = await AgentDatabase.Database.GetArchiveFileAsync(local).ConfigureAwait(false);
                if (af != null && af.Archived && !string.IsNullOrEmpty(af.ArchiveLocation))
                    return af.ArchiveLocation;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, io, nameof(GetFilePath));
            }
            return local;
        }

        /// <summary>
        /// A new recording's full path in the device folder: the file name pattern formatted with
        /// the time ({0:...}) and the device name ({NAME}), made safe and unique, plus the extension.
        /// </summary>
        public static string GenerateFilename(IAgentControl io, string pattern, string extension, DateTime time)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                pattern = "{0:yyyy-MM-dd_HH-mm-ss_fff}";
            string name;
            try
            {
                name = string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern.Replace("{NAME}", io.ObjectName ?? ""), time);
            }
            catch (FormatException)
            {
                name = time.ToString("yyyy-MM-dd_HH-mm-ss_fff", System.Globalization.CultureInfo.InvariantCulture);
            }
            foreach (char c in Statics.InvalidFileNameChars)
                name = name.Replace(c, '_');
            if (!string.IsNullOrEmpty(extension) && !extension.StartsWith('.'))
                extension = "." + extension;
            string folder = io.Folder;
            string path = Path.Combine(folder, name + extension);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(folder, name + "_" + i + extension);
            return path;
        }

        /// <summary>True when the media directory has an archive location set.</summary>
        public static bool CanArchive(ConfigurationData.configurationDirectory dir)
        {
            return dir != null && !string.IsNullOrWhiteSpace(dir.ArchiveDirectoryNew);
        }

        /// <summary>True when candidate is basePath or a folder below it.</summary>
        public static bool IsSameOrSubPath(string basePath, string candidate)
        {
            if (string.IsNullOrWhiteSpace(basePath) || string.IsNullOrWhiteSpace(candidate))
                return false;
            try
            {
                string b = Path.GetFullPath(basePath).TrimEnd('/', '\\');
                string c = Path.GetFullPath(candidate).TrimEnd('/', '\\');
                var cmp = Statics.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                return string.Equals(b, c, cmp) || c.StartsWith(b + Path.DirectorySeparatorChar, cmp) || c.StartsWith(b + "/", cmp);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True for an absolute path without characters a path may not hold.</summary>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            try
            {
                return Path.IsPathRooted(path) && Path.GetFullPath(path).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Moves a folder's content into another folder (merging), then removes the old folder.</summary>
        public static void MoveDirectory(string source, string target)
        {
            if (!Directory.Exists(source))
                return;
            Directory.CreateDirectory(target);
            foreach (string f in Directory.GetFiles(source))
                File.Move(f, Path.Combine(target, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(source))
                MoveDirectory(d, Path.Combine(target, Path.GetFileName(d)));
            Directory.Delete(source, false);
        }

        /// <summary>Copies a folder with everything below it, overwriting.</summary>
        public static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string f in Directory.GetFiles(source))
                File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(source))
                CopyFolder(d, Path.Combine(target, Path.GetFileName(d)));
        }

        /// <summary>Reads a file another process may still be writing, trying for about two seconds.</summary>
        public static async Task<byte[]> ReadBytesWithRetry(FileInfo file)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await File.ReadAllBytesAsync(file.FullName).ConfigureAwait(false);
                }
                catch (IOException) when (attempt < 10 && File.Exists(file.FullName))
                {
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
        }

        #endregion

        #region text, time, data

        /// <summary>A number with at least two digits ("05").</summary>
        public static string ZeroPad(int value)
        {
            return value.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Milliseconds since 1970 (UTC) of a time, as JavaScript counts them.</summary>
        public static long UnixTicks(DateTime time)
        {
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        /// <summary>The .NET ticks (UTC) of a JavaScript time in milliseconds.</summary>
        public static long NetTicks(long unixMilliseconds)
        {
            return DateTime.UnixEpoch.Ticks + unixMilliseconds * TimeSpan.TicksPerMillisecond;
        }

        public static byte[] Gzip(string text)
        {
            return Statics.CompressBytes(text);
        }

        public static string Gunzip(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";
            using var input = new MemoryStream(data);
            using var gz = new GZipStream(input, CompressionMode.Decompress);
            using var sr = new StreamReader(gz, Encoding.UTF8);
            return sr.ReadToEnd();
        }

        /// <summary>The MD5 of the UTF-8 text as lower-case hex (HTTP digest authentication).</summary>
        public static string CalculateMd5Hash(string input)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(input ?? "")));
        }

        /// <summary>The value of name="value" (or name=value) in an authentication header's parameters; null when missing.</summary>
        public static string GrabHeaderVar(string name, string header)
        {
            return string.IsNullOrEmpty(header) ? null : AlmeLio.Onvif.RTSPTalkClient.GrabHeaderVarOptional(name, header);
        }

        /// <summary>
        /// Motion levels as the comma list that the alert data's JSON arrays and their readers
        /// (PreviewGenerator, the cut command) hold.
        /// </summary>
        public static string CompressMotionData(int[] data)
        {
            if (data == null || data.Length == 0)
                return "";
            return string.Join(",", data);
        }

        /// <summary>
        /// Where in a recording (0-1) the motion first reaches the trigger level, from its alert
        /// data (JSON with video levels, or a comma list); 0 when it never does.
        /// </summary>
        public static double FirstMotionPercent(string alertData, int triggerLevel)
        {
            if (string.IsNullOrWhiteSpace(alertData))
                return 0;
            List<int> levels = null;
            try
            {
                if (alertData.TrimStart().StartsWith('{'))
                    levels = JsonSerializer.Deserialize<AlertData>(alertData)?.video;
                else
                    levels = alertData.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s.Split(':')[0], out int v) ? v : 0).ToList();
            }
            catch (JsonException)
            {
                return 0;
            }
            if (levels == null || levels.Count == 0)
                return 0;
            int idx = levels.FindIndex(l => l >= triggerLevel && l > 0);
            return idx < 0 ? 0 : (double)idx / levels.Count;
        }

        /// <summary>
        /// Fills the display bins from an FFT result on a logarithmic frequency scale (low
        /// frequencies get more bins), as decibels scaled to 0-1.
        /// </summary>
        public static void FillFftBinsLog(NAudio.Dsp.Complex[] result, FFTResult[] bins)
        {
            if (result == null || bins == null || bins.Length == 0 || result.Length < 2)
                return;
            int half = result.Length / 2;
            double maxLog = Math.Log(half);
            for (int b = 0; b < bins.Length; b++)
            {
                int from = (int)Math.Exp(maxLog * b / bins.Length);
                int to = Math.Max(from + 1, (int)Math.Exp(maxLog * (b + 1) / bins.Length));
                double peak = 0;
                for (int i = from; i < to && i < half; i++)
                {
                    double mag = Math.Sqrt(result[i].X * result[i].X + result[i].Y * result[i].Y);
                    if (mag > peak)
                        peak = mag;
                }
                double db = 20 * Math.Log10(peak + 1e-9);
                float level = (float)Math.Clamp((db + 90) / 90, 0, 1);
                bins[b].Adjust(level);
            }
        }

        /// <summary>Scales 16-bit PCM samples in place; gain 10 is unchanged (tenths).</summary>
        public static void ApplyGain(Span<byte> pcm16, int gain)
        {
            float factor = gain / 10f;
            for (int i = 0; i + 1 < pcm16.Length; i += 2)
            {
                int s = (short)(pcm16[i] | (pcm16[i + 1] << 8));
                s = Math.Clamp((int)(s * factor), short.MinValue, short.MaxValue);
                pcm16[i] = (byte)(s & 0xFF);
                pcm16[i + 1] = (byte)((s >> 8) & 0xFF);
            }
        }

        /// <summary>FFmpeg's rtsp_transport value for the older numeric RTSP mode setting.</summary>
        public static string RTSPMode(int mode)
        {
            return mode switch
            {
                0 => "udp",
                2 => "udp_multicast",
                3 => "http",
                _ => "tcp"
            };
        }

        #endregion

        #region device status

        /// <summary>
        /// The lines shown in place of a device's picture (its name and why there is none);
        /// isError tells that the device is in an error state.
        /// </summary>
        public static string[] GetStatus(IAgentControl ctrl, out bool isError)
        {
            isError = false;
            if (ctrl == null)
                return new[] { "" };
            string state;
            if (!ctrl.IsEnabled)
                state = LocRm.GetString("offline", Statics.Conf.Language, "Offline");
            else if (ctrl.ErrorState)
            {
                isError = true;
                state = LocRm.GetString("connecting", Statics.Conf.Language, "Reconnecting");
            }
            else if (!ctrl.Connected)
                state = LocRm.GetString("connecting", Statics.Conf.Language, "Connecting");
            else
                state = "";
            return new[] { ctrl.ObjectName ?? "", state };
        }

        /// <summary>The device a "type,id" pair names; "-1,-1" (or anything unknown) is the given device.</summary>
        public static IAgentControl GetControlFromArray(string[] parts, IAgentControl current)
        {
            if (parts == null || parts.Length < 2)
                return current;
            if (!int.TryParse(parts[0].Trim(), out int ot) || !int.TryParse(parts[1].Trim(), out int oid) || ot < 0 || oid < 0)
                return current;
            return Statics.GetControl(ot, oid) ?? current;
        }

        #endregion
    }
}
