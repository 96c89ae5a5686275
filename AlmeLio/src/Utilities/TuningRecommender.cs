using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AlmeLio.Objects;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Picks a default tuning level from the host's hardware.
    /// </summary>
    public static class TuningRecommender
    {
        /// <summary>
        /// The values are not ordered by strength. Balanced (2) is numerically above Capacity (1),
        /// so compare by name rather than size.
        /// </summary>
        public const int Performance = 0;
        public const int Capacity = 1;
        public const int Balanced = 2;

        public static int Recommend()
        {
            try
            {
                int cores = Environment.ProcessorCount;
                long totalRam;
                try
                {
                    using var sys = new SystemMetrics();
                    totalRam = sys.GetTotalMemoryBytes();
                }
                catch
                {
                    // This fallback can be lower than physical RAM when the process runs under a
                    // memory limit.
                    totalRam = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                }
                double ramGB = totalRam / (1024.0 * 1024 * 1024);

                Architecture arch = RuntimeInformation.ProcessArchitecture;
                bool isArm = arch is Architecture.Arm or Architecture.Arm64;
                bool appleSilicon = Statics.IsOSX && isArm;

                // A Raspberry Pi (or similar small ARM SBC) gets Capacity. Apple Silicon is ARM but
                // not a low-power SBC, so it is not caught here.
                if (!appleSilicon && IsLowPowerSbc(isArm, cores, ramGB))
                {
                    Log("Capacity", "low-power SBC / Raspberry Pi", cores, ramGB);
                    return Capacity;
                }

                bool hasGpu = HasDiscreteGpu();

                // The highest possible score is 7. Eight cores and 16 GB give 4, which is
                // Performance even without a GPU. Four cores and 8 GB give 2, which is Balanced.
                int score = 0;
                if (cores >= 8) score += 2; else if (cores >= 4) score += 1;
                if (ramGB >= 16) score += 2; else if (ramGB >= 8) score += 1;
                if (hasGpu) score += 2;
                if (appleSilicon) score += 1;    // Apple Silicon gets a bump

                int level = score >= 4 ? Performance : score >= 2 ? Balanced : Capacity;
                Log(level == Performance ? "Performance" : level == Balanced ? "Balanced" : "Capacity",
                    $"score {score} (gpu={hasGpu}, apple={appleSilicon})", cores, ramGB);
                return level;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "Recommend");
                return Balanced; // a safe middle ground when detection fails
            }
        }

        /// <summary>True if any detected GPU is a discrete card (NVIDIA / dedicated-VRAM AMD/Intel).</summary>
        public static bool HasDiscreteGpu()
        {
            try
            {
                // A failure during detection counts as having no discrete GPU.
                return GpuDetector.Detect().Any(IsDiscrete);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A Pi-class single-board computer: a device-tree model string that names one, or
        /// a small ARM core count with little RAM.</summary>
        private static bool IsLowPowerSbc(bool isArm, int cores, double ramGB)
        {
            if (Statics.IsLinux)
            {
                // Missing or unreadable files yield an empty string, and the check falls back to
                // the core and RAM heuristic.
                string model = ReadFirstExisting("/proc/device-tree/model",
                                                 "/sys/firmware/devicetree/base/model").ToLowerInvariant();
                if (model.Contains("raspberry pi") || model.Contains("odroid") ||
                    model.Contains("orange pi") || model.Contains("rock pi") ||
                    model.Contains("jetson nano"))
                    return true;
            }
            // No model string but clearly tiny: ARM, few cores, low RAM.
            return isArm && cores <= 4 && ramGB < 4;
        }

        private static bool IsDiscrete(GpuDevice g)
        {
            if (g.Vendor == "NVIDIA") return true;
            // AMD/Intel integrated can share system RAM and not advertise it, so only count
            // them when the reported memory is big enough to be a discrete part.
            if ((g.Vendor == "AMD" || g.Vendor == "Intel") && g.TotalMemoryBytes >= 3L * 1024 * 1024 * 1024)
                return true;
            return false;
        }

        private static string ReadFirstExisting(params string[] paths)
        {
            foreach (string p in paths)
            {
                try
                {
                    // Device-tree strings end in a NUL byte, which is removed before matching.
                    if (File.Exists(p)) return File.ReadAllText(p).Replace("\0", "").Trim();
                }
                catch { }
            }
            return "";
        }

        private static void Log(string level, string reason, int cores, double ramGB)
            => Logger.LogMessage($"Tuning recommends level {level} ({reason}): {cores} cores, {ramGB:F1} GB RAM", null);
    }
}
