using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Utilities;
using AlmeLio.ZeroConf;
using System.Diagnostics;

namespace AgentCore.Code;

/// <summary>
/// Starts the recorder once the host runs: the install step, the library's callbacks, the start-up
/// of every part (Threads.StartUp) and the network advert; signals when shutdown has finished.
/// </summary>
internal static class Initialize
{
    public static event Action OnInitialized;

    /// <summary>
    /// Set once the recorder's shutdown has completed; the host stops when it is set.
    /// </summary>
    public static readonly ManualResetEvent ShutDownComplete = new(false);

    public static async Task Go()
    {
        Setup.EnsureInstall(false);

        Callbacks.Shutdown += (_, e) =>
        {
            // A restart, an update or a plugin install needs a new process once this one ends.
            if (e.Reason is ShutdownReason.Restart or ShutdownReason.InstallUpdate or ShutdownReason.InstallPlugins)
                Relaunch();
            ShutDownComplete.Set();
        };

        // ImageHelpers calls it without a null check; a headless server has no desktop to grab,
        // so no image is set and the caller gets null.
        Callbacks.RequestDesktop = (_, _) => { };

        await Threads.StartUp(false).ConfigureAwait(false);
        ZCSVC.Init();
        OnInitialized?.Invoke();
    }

    private static void Relaunch()
    {
        try
        {
            // Under a service manager a failing exit code makes it start the service again;
            // from a console a new process takes over.
            if (!Statics.UserInteractive)
            {
                Environment.ExitCode = 1;
                return;
            }
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, null, "Relaunch");
        }
    }
}
