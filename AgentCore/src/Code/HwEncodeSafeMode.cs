using AlmeLio;
using AlmeLio.Utilities;

namespace AgentCore.Code;

// Detects repeated crashed starts while hardware encoding is in use. A sentinel file
// holding the count of attempts is written before the encode pipeline starts; if it is
// still present on the next start, the previous run never reached a healthy state.
// Once the crash threshold is reached, hardware encoding stays disabled until the
// sentinel is deleted.
internal static class HwEncodeSafeMode
{
    /// <summary>
    /// False when software mode was chosen, so MarkHealthy leaves the sentinel, and with it the
    /// disable, in place.
    /// </summary>
    private static bool _attemptedHardware;

    private static string? SentinelPath
    {
        get
        {
            try { return Path.Combine(Statics.AppPath, "hwencode.attempt"); }
            catch { return null; }
        }
    }

    // Returns true if hardware encoding should be attempted this run.
    public static bool BeginAttempt()
    {
        var path = SentinelPath;
        // With no usable path the count cannot be kept, so hardware is always attempted.
        if (path == null)
        {
            _attemptedHardware = true;
            return true;
        }
        // A missing, unreadable or non-numeric file counts as 0 crashes.
        int crashes = 0;
        try
        {
            if (File.Exists(path))
                int.TryParse((File.ReadAllText(path) ?? "").Trim(), out crashes);
        }
        catch { }
        // Example: contents "3" means three starts in a row never cleared the sentinel, so this
        // one runs in software.
        if (crashes >= 3)
        {
            _attemptedHardware = false;
            Logger.LogWarning(
                $"Hardware encode disabled after {crashes} consecutive crashed starts — running in SOFTWARE mode. " +
                $"Fix the GPU driver, then delete '{path}' to re-enable hardware encoding.");
            return false;
        }
        // Written before encoding starts, so a crash leaves the higher count behind; a write
        // failure just loses that count.
        try { File.WriteAllText(path, (crashes + 1).ToString()); } catch { }
        _attemptedHardware = true;
        return true;
    }

    // Clears the sentinel 60 seconds after it is scheduled.
    public static void ScheduleHealthyMark()
    {
        Task.Run(async () =>
        {
            // Fire-and-forget: surviving 60 s is taken as healthy, and nothing cancels the mark if
            // a crash follows.
            try { await Task.Delay(TimeSpan.FromSeconds(60)).ConfigureAwait(false); }
            catch { }
            MarkHealthy();
        });
    }

    public static void MarkHealthy()
    {
        if (!_attemptedHardware)
            return;
        try
        {
            var path = SentinelPath;
            if (path != null && File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
