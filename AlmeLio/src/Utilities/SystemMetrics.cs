using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Reads the host's resource figures for the summary page and the tuning recommendation:
    /// CPU use (two samples of /proc/stat on Linux, the process's CPU time elsewhere), memory and
    /// the system drive.
    /// </summary>
    public sealed class SystemMetrics : IDisposable
    {
        private static readonly TimeSpan SampleTime = TimeSpan.FromMilliseconds(250);

        public async Task<SystemSnapshot> GetSnapshotAsync()
        {
            double cpu = await CpuUsageAsync().ConfigureAwait(false);
            long total = GetTotalMemoryBytes();
            long available = GetAvailableMemoryBytes(total);
            return new SystemSnapshot
            {
                Timestamp = DateTimeOffset.UtcNow,
                CpuUsagePercent = cpu,
                TotalMemoryBytes = total,
                AvailableMemoryBytes = available,
                UsedMemoryBytes = Math.Max(0, total - available),
                PrimaryDrive = PrimaryDrive(),
                IsContainer = Statics.IsDocker || File.Exists("/.dockerenv")
            };
        }

        /// <summary>The machine's memory (the container's limit when that is lower).</summary>
        public long GetTotalMemoryBytes()
        {
            long total = MemInfo("MemTotal");
            long gc = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (total <= 0)
                return gc;
            return gc > 0 ? Math.Min(total, gc) : total;
        }

        private static long GetAvailableMemoryBytes(long total)
        {
            long available = MemInfo("MemAvailable");
            if (available > 0)
                return Math.Min(available, total);
            var info = GC.GetGCMemoryInfo();
            return Math.Max(0, total - info.MemoryLoadBytes);
        }

        // a /proc/meminfo value in bytes; 0 when not on Linux
        private static long MemInfo(string key)
        {
            try
            {
                if (!File.Exists("/proc/meminfo"))
                    return 0;
                foreach (string line in File.ReadLines("/proc/meminfo"))
                {
                    if (!line.StartsWith(key + ":", StringComparison.Ordinal))
                        continue;
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return long.Parse(parts[1], CultureInfo.InvariantCulture) * 1024;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is UnauthorizedAccessException)
            {
                // fall back to the runtime's view
            }
            return 0;
        }

        private static async Task<double> CpuUsageAsync()
        {
            if (File.Exists("/proc/stat"))
            {
                var a = ReadProcStat();
                await Task.Delay(SampleTime).ConfigureAwait(false);
                var b = ReadProcStat();
                long total = b.total - a.total, idle = b.idle - a.idle;
                return total > 0 ? Math.Round(100.0 * (total - idle) / total, 1) : 0;
            }
            var p = System.Diagnostics.Process.GetCurrentProcess();
            var t0 = p.TotalProcessorTime;
            var w0 = DateTime.UtcNow;
            await Task.Delay(SampleTime).ConfigureAwait(false);
            p.Refresh();
            double used = (p.TotalProcessorTime - t0).TotalMilliseconds;
            double wall = (DateTime.UtcNow - w0).TotalMilliseconds * Environment.ProcessorCount;
            return wall > 0 ? Math.Round(Math.Min(100, 100 * used / wall), 1) : 0;
        }

        private static (long total, long idle) ReadProcStat()
        {
            string cpu = File.ReadLines("/proc/stat").First(l => l.StartsWith("cpu ", StringComparison.Ordinal));
            var v = cpu.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(s => long.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            long idle = v[3] + (v.Length > 4 ? v[4] : 0);
            return (v.Sum(), idle);
        }

        private static DriveStorageInfo PrimaryDrive()
        {
            try
            {
                var d = new DriveInfo(Statics.IsWindows ? "C:\\" : "/");
                return new DriveStorageInfo { DriveName = d.Name, TotalBytes = d.TotalSize, UsedBytes = d.TotalSize - d.AvailableFreeSpace };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return new DriveStorageInfo();
            }
        }

        public void Dispose()
        {
        }
    }
}
