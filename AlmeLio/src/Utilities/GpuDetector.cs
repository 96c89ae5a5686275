/*
 * Enumerates graphics adapters by running nvidia-smi, lspci, a PowerShell CIM query or
 * system_profiler, and on Linux by reading sysfs, then maps what they report into GpuDevice
 * records. Detect is the entry point: it serves a list cached for 10 seconds, otherwise runs the
 * NVIDIA query first and then a single OS-specific pass that receives the NVIDIA results so it can
 * skip duplicates. Every external command goes through RunProcess, which yields an empty string on
 * failure or timeout, so each parser treats empty output as no devices. Adapter names matching a
 * substring list of virtual or remote displays are dropped.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AlmeLio.Utilities;

/// <summary>
/// GPU device information reported by <see cref="GpuDetector"/>.
/// </summary>
public class GpuDevice
{
    public string Name { get; set; } = "Unknown";
    public string Vendor { get; set; } = "";
    public double UsagePercent { get; set; }
    /// <summary>
    /// Byte counts; sources that report MiB or GB are scaled to bytes, and a value that cannot be
    /// read stays 0.
    /// </summary>
    public long TotalMemoryBytes { get; set; }
    public long UsedMemoryBytes { get; set; }
    /// <summary>
    /// Left at 0 when no temperature source was read.
    /// </summary>
    public double TemperatureCelsius { get; set; }
    public string DriverVersion { get; set; } = "";
}

/// <summary>
/// Detects GPU devices across Linux, Windows, and macOS.
/// Results are cached with a TTL to balance freshness vs. process spawn cost.
/// </summary>
public static class GpuDetector
{
    /// <summary>
    /// Last detection result; null until Detect first completes, and handed to every caller within
    /// the TTL as the same list instance.
    /// </summary>
    private static List<GpuDevice>? _cached;
    private static DateTime _cachedUtc = DateTime.MinValue;
    private static readonly Lock _cacheLock = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns a list of detected GPU devices, including usage percentage.
    /// Returns an empty list if no recognizable GPU is found or detection fails.
    /// </summary>
    public static List<GpuDevice> Detect()
    {
        // The lock covers only the cache read and write, not detection itself, so two callers that
        // miss at the same time each run detection and the later store wins.
        lock (_cacheLock)
        {
            if (_cached != null && DateTime.UtcNow - _cachedUtc < CacheTtl)
                return _cached;
        }

        var devices = new List<GpuDevice>();
        // An NVIDIA failure is swallowed without logging so the platform pass below still runs.
        try
        {
            // 1. Try NVIDIA via nvidia-smi first (covers NVIDIA on all platforms)
            devices.AddRange(DetectNvidia());
        }
        catch
        {
        }

        // Only the first matching OS branch runs; on any other OS the result holds just the NVIDIA
        // devices.
        try
        {
            // 2. Platform-specific detection
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                devices.AddRange(DetectLinuxSysFs(devices));
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                devices.AddRange(DetectWindows(devices));
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                devices.AddRange(DetectMacOS(devices));
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }

        lock (_cacheLock)
        {
            _cached = devices;
            _cachedUtc = DateTime.UtcNow;
        }
        return devices;
    }

    // ── NVIDIA ───────────────────────────────────────────────────────────

    private static List<GpuDevice> DetectNvidia()
    {
        var results = new List<GpuDevice>();
        // Each argument is passed separately; noheader and nounits make every output line a bare
        // CSV row in the query's field order.
        var output = RunProcess("nvidia-smi", "--query-gpu=name,utilization.gpu,memory.total,memory.used,temperature.gpu,driver_version", "--format=csv,noheader,nounits");
        if (string.IsNullOrEmpty(output))
            return results;

        // Each line is one GPU, e.g. "GeForce X, 35, 8192, 1024, 55, 550.1" gives usage 35, total
        // memory 8192 * 1024 * 1024 = 8589934592 bytes and driver "550.1".
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(',').Select(p => p.Trim()).ToArray();
            // Shorter lines are skipped; any numeric field that fails to parse leaves its property
            // at 0.
            if (parts.Length < 6) continue;

            var device = new GpuDevice { Vendor = "NVIDIA", Name = parts[0] };

            // utilization.gpu (0-100%)
            if (double.TryParse(parts[1], CultureInfo.InvariantCulture, out var util))
                device.UsagePercent = util;

            // memory.total (MB)
            if (double.TryParse(parts[2], CultureInfo.InvariantCulture, out var memTotal))
                device.TotalMemoryBytes = (long)(memTotal * 1024 * 1024);

            // memory.used (MB)
            if (double.TryParse(parts[3], CultureInfo.InvariantCulture, out var memUsed))
                device.UsedMemoryBytes = (long)(memUsed * 1024 * 1024);

            // temperature
            if (double.TryParse(parts[4], CultureInfo.InvariantCulture, out var temp))
                device.TemperatureCelsius = temp;

            device.DriverVersion = parts[5];
            results.Add(device);
        }
        return results;
    }

    // ── Linux (sysfs) ────────────────────────────────────────────────────

    private static List<GpuDevice> DetectLinuxSysFs(List<GpuDevice> existing)
    {
        var results = new List<GpuDevice>();
        const string drmPath = "/sys/class/drm";
        if (!Directory.Exists(drmPath)) return results;

        // Find card N (not renderD which is a duplicate render node, not a GPU)
        var cardDirs = Directory.GetDirectories(drmPath)
            .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^card\d+$"))
            .OrderBy(d => d);

        foreach (var cardDir in cardDirs)
        {
            var deviceDir = Path.Combine(cardDir, "device");
            if (!Directory.Exists(deviceDir)) continue;

            // The label file may be absent, giving an empty name that is filled in below.
            var name = ReadFileOrDefault(Path.Combine(deviceDir, "label"), "").Trim();
            var vendorId = ReadFileOrDefault(Path.Combine(deviceDir, "vendor"), "").Trim();
            var vendor = ReadVendorFromId(vendorId);

            // Skip if we already got this from nvidia-smi
            if (vendor == "NVIDIA" && existing.Count > 0) continue;

            if (string.IsNullOrEmpty(name))
                name = DetectLinuxGpuName(deviceDir, vendor);

            if (IsVirtualDevice(name)) continue;

            // Falls back to "{vendor} GPU" if the name is still empty.
            var device = new GpuDevice { Name = string.IsNullOrEmpty(name) ? $"{vendor} GPU" : name, Vendor = vendor };

            if (vendor == "AMD")
            {
                // AMD: gpu_busy_percent, mem_info_vram_total, mem_info_vram_used, temp
                if (double.TryParse(ReadFileOrDefault(Path.Combine(deviceDir, "gpu_busy_percent"), "").Trim(), CultureInfo.InvariantCulture, out var busy))
                    device.UsagePercent = busy;
                // These AMD files already hold byte counts, so no scaling is applied.
                if (long.TryParse(ReadFileOrDefault(Path.Combine(deviceDir, "mem_info_vram_total"), "").Trim(), out var vramTotal))
                    device.TotalMemoryBytes = vramTotal;
                if (long.TryParse(ReadFileOrDefault(Path.Combine(deviceDir, "mem_info_vram_used"), "").Trim(), out var vramUsed))
                    device.UsedMemoryBytes = vramUsed;

                // Try hwmon for AMD temperature
                var hwmonDir = FindHwmonDir(deviceDir);
                // temp1_input is in millidegrees, e.g. 45000 becomes 45.0; only the first hwmon
                // directory is read.
                if (hwmonDir != null && double.TryParse(ReadFileOrDefault(Path.Combine(hwmonDir, "temp1_input"), "").Trim(), CultureInfo.InvariantCulture, out var temp))
                    device.TemperatureCelsius = temp / 1000.0;
            }
            else if (vendor == "Intel")
            {
                // Intel: run intel_gpu_top; its output is not used
                RunProcess("intel_gpu_top", "-s 100", "-L");
            }

            results.Add(device);
        }

        return results;
    }

    /// <summary>
    /// An empty name counts as virtual, so such devices are dropped.
    /// </summary>
    private static bool IsVirtualDevice(string name)
    {
        if (string.IsNullOrEmpty(name))
            return true;
        // Case-insensitive substring match, e.g. "Microsoft Basic Display Adapter" matches
        // "microsoft basic display".
        return VirtualDeviceFilters.Any(f => name.Contains(f, StringComparison.OrdinalIgnoreCase));
    }

    // ── Windows ──────────────────────────────────────────────────────────

    private static List<GpuDevice> DetectWindows(List<GpuDevice> existing)
    {
        var results = new List<GpuDevice>();
        // The command string is one argument; ConvertTo-Csv prints a header row, then one quoted
        // row per adapter with Name, AdapterRAM, DriverVersion and VideoProcessor in that order.
        var output = RunProcess("powershell", "-NoProfile", "-Command", "Get-CimInstance Win32_VideoController | Select-Object Name,AdapterRAM,DriverVersion,VideoProcessor | ConvertTo-Csv -NoTypeInformation");
        if (string.IsNullOrEmpty(output))
            return results;

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1); // skip header
        foreach (var line in lines)
        {
            var fields = ParseCsvLine(line);
            if (fields.Length < 3) continue;
            var name = fields[0].Trim('"');
            // When existing has any entry, every name containing "NVIDIA" is skipped; with an
            // empty existing list this test skips nothing.
            if (IsVirtualDevice(name) || existing.Any(e => name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))) continue;

            var device = new GpuDevice { Name = name, DriverVersion = fields.Length > 2 ? fields[2].Trim('"') : "" };
            // AdapterRAM is a byte count; an empty or non-numeric value leaves 0.
            if (fields.Length > 1 && long.TryParse(fields[1].Trim('"'), out var vram))
                device.TotalMemoryBytes = vram;

            // Determine vendor
            device.Vendor = name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD" :
                           name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" : "Unknown";

            results.Add(device);
        }
        return results;
    }

    // ── macOS ────────────────────────────────────────────────────────────

    private static List<GpuDevice> DetectMacOS(List<GpuDevice> existing)
    {
        var results = new List<GpuDevice>();
        var output = RunProcess("system_profiler", "SPDisplaysDataType");
        if (string.IsNullOrEmpty(output))
            return results;

        // Tracks the most recent device so following VRAM lines attach to it.
        GpuDevice? current = null;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            // Each "Chipset Model:" or "Chip:" line starts a new device; the name is the text
            // after the last colon, and the vendor checks below are case-sensitive.
            if (line.Contains("Chipset Model:") || line.Contains("Chip:"))
            {
                current = new GpuDevice();
                current.Name = line.Split(':').Last().Trim();
                current.Vendor = current.Name.Contains("Apple") ? "Apple" :
                                 current.Name.Contains("AMD") ? "AMD" :
                                 current.Name.Contains("Intel") ? "Intel" : "Unknown";
                results.Add(current);
            }
            if (current is not null && line.Contains("VRAM") && line.Contains(":"))
            {
                // E.g. "VRAM (Total): 8 GB" matches 8 and GB, giving 8 * 1073741824 = 8589934592
                // bytes.
                var vramMatch = Regex.Match(line, @"(\d+)\s*(MB|GB)");
                if (vramMatch.Success && long.TryParse(vramMatch.Groups[1].Value, out var vram))
                {
                    var scale = vramMatch.Groups[2].Value == "GB" ? 1024L * 1024 * 1024 : 1024L * 1024;
                    current.TotalMemoryBytes = vram * scale;
                }
            }
        }
        return results;
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static string RunProcess(string fileName, params string[] args)
    {
        // Any exception, such as a missing executable, ends in an empty string.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each entry as one argument without shell parsing, so values
            // containing spaces arrive intact.
            foreach (var a in args)
                psi.ArgumentList.Add(a);

            using var process = Process.Start(psi);
            if (process == null) return "";
            // Both streams are drained asynchronously before waiting, so a child that fills a pipe
            // buffer cannot stall while nothing reads it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // After 5 seconds the whole process tree is killed; the untimed wait that follows lets
            // the stream reads finish before the result is taken.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(true); } catch { }
            }
            process.WaitForExit();
            // Standard error is drained but discarded.
            try { stderrTask.GetAwaiter().GetResult(); } catch { }
            return stdoutTask.GetAwaiter().GetResult();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A missing or unreadable file yields the default; sysfs values end in a newline, which is why
    /// callers trim them.
    /// </summary>
    private static string ReadFileOrDefault(string path, string defaultValue)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : defaultValue; }
        catch { return defaultValue; }
    }

    /// <summary>
    /// Exact string match on the trimmed sysfs vendor ID.
    /// </summary>
    private static string ReadVendorFromId(string vendorId) => vendorId switch
    {
        "0x10de" => "NVIDIA",
        "0x1002" => "AMD",
        "0x8086" => "Intel",
        _ => "Unknown",
    };

    /// <summary>
    /// Lowercase substrings compared case-insensitively anywhere in the name, so short entries such
    /// as "rdp" match inside longer words too.
    /// </summary>
    private static readonly string[] VirtualDeviceFilters =
    [
        "virtual desktop", "virtual monitor", "virtual display", "indirect display",
        "parsec virtual", "sunshine", "ivdd", "usbmmidd", "idd sample",
        "microsoft basic display", "microsoft remote display", "rdp", "citrix",
        "vmware svga", "virtualbox graphics", "hyper-v video", "qxl", "red hat virtio",
    ];

    /// <summary>
    /// The sysfs device entry resolves to the PCI device directory, whose last segment is the bus
    /// address passed to lspci -s; if it resolves to nothing, the generic name is returned.
    /// </summary>
    private static string DetectLinuxGpuName(string deviceDir, string vendor)
    {
        // Try to infer the name via lspci
        var devicePath = new DirectoryInfo(deviceDir).ResolveLinkTarget(true)?.FullName ?? "";
        var pciAddr = Path.GetFileName(devicePath);
        if (!string.IsNullOrEmpty(pciAddr))
        {
            var output = RunProcess("lspci", "-s", pciAddr);
            if (!string.IsNullOrEmpty(output))
            {
                // In a line like "03:00.0 VGA compatible controller: Some Name" the colons in the
                // address have no whitespace after them, so the capture is "Some Name".
                var match = Regex.Match(output, @":\s+(.+)$", RegexOptions.Multiline);
                if (match.Success) return match.Groups[1].Value.Trim();
            }
        }
        return $"{vendor} GPU";
    }

    private static string? FindHwmonDir(string deviceDir)
    {
        var hwmonBase = Path.Combine(deviceDir, "hwmon");
        if (!Directory.Exists(hwmonBase)) return null;
        // Takes the first subdirectory in listing order, or null if there is none.
        return Directory.GetDirectories(hwmonBase).FirstOrDefault();
    }

    /// <summary>
    /// Splits on commas outside quotes and keeps the quote characters in each field, so "\"A,
    /// B\",\"4\"" gives "\"A, B\"" and "\"4\"", which callers then trim.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var current = new System.Text.StringBuilder();
        foreach (var c in line)
        {
            if (c == '"') { inQuotes = !inQuotes; current.Append(c); continue; }
            if (c == ',' && !inQuotes) { result.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        // The final field is added after the loop, so a line without commas yields one field.
        result.Add(current.ToString());
        return result.ToArray();
    }
}
