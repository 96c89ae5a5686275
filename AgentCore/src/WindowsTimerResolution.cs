using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AgentCore;

/// <summary>
/// Raises the Windows system timer resolution for the duration of the process.
/// </summary>
/// <remarks>
/// <para>
/// Windows' default clock-tick granularity is 15.625 ms (64 Hz), so sleeps in the capture
/// pipeline round up to that grid. Raising the resolution to 1 ms restores exact pacing.
/// </para>
///
/// <para>
/// <b>Two halves, and why both are needed:</b>
/// </para>
/// <list type="bullet">
/// <item>
///   <description>
///   <c>timeBeginPeriod(1)</c> requests the higher clock resolution.
///   </description>
/// </item>
/// <item>
///   <description>
///   <c>SetProcessInformation</c> with <c>ProcessPowerThrottling</c> takes control of the
///   ignore-timer-resolution bit and leaves it cleared, so power throttling does not
///   silently ignore the <c>timeBeginPeriod(1)</c> request.
///   </description>
/// </item>
/// </list>
/// </remarks>
public static class WindowsTimerResolution
{
    // Nested-enable refcount keeps timeBeginPeriod/timeEndPeriod balanced.
    private static int _enableCount;
    /// <summary>
    /// Guards only the counter; the native calls run outside the lock.
    /// </summary>
    private static readonly Lock _lock = new();

    /// <summary>
    /// Raises the system timer resolution to 1 ms and keeps power throttling from ignoring
    /// the request.
    /// </summary>
    public static void EnableHighResolution()
    {
        using (_lock.EnterScope())
        {
            // Only the first caller makes the native requests; later callers just increase the
            // count.
            if (_enableCount++ > 0)
                return;
        }

        // Half 1: the clock request itself.
        NativeMethods.TimeBeginPeriod(1);

        // Half 2: control the ignore-timer-resolution bit with no state bits set.
        // Best-effort: failures are ignored.
        try
        {
            // ControlMask names the bit this process decides; StateMask 0 leaves it cleared, so
            // the timer request is honoured.
            var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
            {
                Version = NativeMethods.PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = NativeMethods.PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION,
                StateMask = 0,
            };
            // Return value is not checked; a false result is silently accepted like an exception.
            NativeMethods.SetProcessInformation(
                Process.GetCurrentProcess().Handle,
                NativeMethods.ProcessPowerThrottling,
                ref state,
                (uint)Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Restores the system timer resolution requested via <see cref="EnableHighResolution"/>.
    /// </summary>
    public static void DisableHighResolution()
    {
        using (_lock.EnterScope())
        {
            // An extra Disable without a matching Enable is ignored rather than driving the count
            // negative.
            if (_enableCount == 0)
                return;

            _enableCount--;
            if (_enableCount > 0)
                return;
        }

        // Must pass the same 1 ms value given to TimeBeginPeriod for the request to be released.
        NativeMethods.TimeEndPeriod(1);
    }

    internal static class NativeMethods
    {
        internal const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        internal const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 4;
        internal const int ProcessPowerThrottling = 4;

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        internal static extern uint TimeBeginPeriod(uint ms);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        internal static extern uint TimeEndPeriod(uint ms);

        [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
        internal static extern bool SetProcessInformation(
            nint hProcess,
            int processInformationClass,
            ref PROCESS_POWER_THROTTLING_STATE processInformation,
            uint processInformationSize);

        /// <summary>
        /// Field order and sizes must match the native structure, since its byte size is passed
        /// alongside it.
        /// </summary>
        internal struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }
    }
}
