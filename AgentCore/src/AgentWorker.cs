using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Utilities;
using Microsoft.Extensions.Hosting;

namespace AgentCore;

/// <summary>
/// Hosted service that bridges the host lifetime and the recorder's own startup and shutdown paths,
/// in both directions.
/// </summary>
internal sealed class AgentWorker : IHostedService
{
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Static so the flag set by the shutdown callback is seen by whichever instance handles
    /// StopAsync; 0 means no shutdown yet, 1 means one has begun.
    /// </summary>
    private static int _shutdownInitiated;

    public AgentWorker(IHostApplicationLifetime lifetime)
    {
        _lifetime = lifetime;

        // When Main requests shutdown (tray Exit, unrecoverable error),
        // suppress StopAsync's redundant ShutDown() call.
        AlmeLio.Callbacks.Shutdown += (_, _) =>
            Interlocked.Exchange(ref _shutdownInitiated, 1);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Stops the host once shutdown has completed.
        Task.Run(() =>
        {
            // Blocks a pool thread until the recorder signals completion; the host is only stopped
            // afterwards, so StopAsync then finds the flag already set.
            Code.Initialize.ShutDownComplete.WaitOne();
            _lifetime.StopApplication();
        });

        // Initialization runs in the background; failures are logged.
        Code.Initialize.Go().ContinueWith(t => Logger.LogException(t.Exception, null, "StartAsync"), TaskContinuationOptions.OnlyOnFaulted);
        // Returns at once so host startup is not held up by initialization.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on every host stop, including ones triggered by StopApplication after the recorder's
    /// own shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // If the host is going down for any reason other than our clean
        // shutdown path (Ctrl+C via SIGTERM, service stop, etc.), the
        // encode process didn't necessarily crash — it just wasn't given
        // time to finish. Disarm the safe-mode sentinel so it doesn't
        // count against hardware encoding on next start.
        Code.HwEncodeSafeMode.MarkHealthy();

        // If Main already requested shutdown (StopAsync was triggered by
        // StopApplication), ShutDown() is already in progress — calling it
        // again would fire Callbacks.ShutDown twice, causing duplicate log
        // messages and potentially running cleanup code twice.
        if (Interlocked.Exchange(ref _shutdownInitiated, 1) == 0)
        {
            // A throw here is logged rather than propagated, so the timer resolution below is
            // still restored.
            try
            {
                Threads.ShutDown(ShutdownReason.ServiceStop);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "StopAsync");
            }
        }

        // Balances an EnableHighResolution call; the refcount makes an unmatched call harmless.
        WindowsTimerResolution.DisableHighResolution();
        return Task.CompletedTask;
    }
}
