/*
 * Starts the agent process. Main fixes the working directory, then records the version, culture,
 * platform, container flag and console state in shared statics. It then either runs a one-shot
 * command-line action, or builds a generic host that runs AgentWorker under a Windows service,
 * systemd or a plain console. Configuration-changing commands are wrapped by BeginConfigEdit and
 * EndConfigEdit, which stop and restart the Windows service around the edit. On Windows, extra
 * startup checks run before the host is built. In an interactive console, closing the window stops
 * the host and waits for shutdown to finish.
 */
using AgentCore.Code;
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace AgentCore
{
    public partial class Program
    {
        private static readonly Guid UninstallGuid = new("4A7354B1-4648-4C3D-B4B8-DD1B1E85B6E5");
        /// <summary>
        /// Kept in a static field so the delegate handed to native SetConsoleCtrlHandler stays
        /// reachable and is not garbage-collected while the console can still call it.
        /// </summary>
        private static NativeMethods.HandlerRoutine _consoleCtrlHandler;

        private static async Task<int> Main(string[] args)
        {
            // Installed first so failures in any of the later startup steps reach the global
            // handlers.
            AlmeLio.Statics.SetupGlobalExceptionHandlers();

            // Relative paths then resolve against the application folder regardless of which
            // directory the process was launched from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            AlmeLio.Statics.ProductVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Set system culture name
            AlmeLio.Statics.SystemCultureName = System.Globalization.CultureInfo.CurrentCulture?.Name ?? "";

            // The user's culture name is saved before this point. Every new thread then defaults
            // to the invariant culture, so number and date text parses the same on any locale,
            // e.g. "1.5" rather than "1,5".
            var forceInvariant = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = forceInvariant;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = forceInvariant;

            DetectPlatform();

            // Read the Dockerfile's DOTNET_RUNNING_IN_CONTAINER=true value.
            AlmeLio.Statics.IsDocker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

            // Only touch the console background when stdout is a real terminal. Under a
            // console-less service (Linux systemd, macOS launchd) the .NET runtime auto-creates a
            // console for the process; calling Console.BackgroundColor in that state tries to talk
            // to terminfo and aborts with “Cannot find terminfo database. Please install the ncurses
            // package."

            AlmeLio.Statics.UserInteractive = !Console.IsOutputRedirected;
            // Setting the colour can still throw on some terminals, so any failure is ignored and
            // startup continues.
            if (AlmeLio.Statics.UserInteractive)
            {
                try
                {
                    Console.BackgroundColor = ConsoleColor.Black;
                }
                catch { }
            }

            // Any argument turns the run into a command whose exit code is returned; the host is
            // never built in that case.
            if (args.Length > 0)
                return ProcessCommandLine(args);

            if (OperatingSystem.IsWindows())
                WindowsPreStart();

            // When BeginAttempt returns false, the GPU and LibVA flags are cleared so this run
            // avoids hardware encoding. ScheduleHealthyMark is called in both cases.
            if (!HwEncodeSafeMode.BeginAttempt())
            {
                AlmeLio.Statics.GPUAvailable = false;
                AlmeLio.Statics.LibVAAvailable = false;
            }
            HwEncodeSafeMode.ScheduleHealthyMark();

            // Subscribed before the host runs so the handler is attached by the time
            // initialization raises the event.
            Initialize.OnInitialized += () =>
            {
                Logger.LogSystem("Running at " + AlmeLio.Statics.LocalServerAddress, "Main");
            };

            // AddWindowsService and AddSystemd only take effect when the process is actually
            // running under that service manager; otherwise the host runs as a normal console app.
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddHostedService<AgentWorker>();
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "Agent";
            });
            builder.Services.AddSystemd();

            using (var host = builder.Build())
            {
                // The close hook is only useful when a real Windows console window exists.
                if (OperatingSystem.IsWindows() && AlmeLio.Statics.UserInteractive)
                    HookConsoleClose(host.Services.GetRequiredService<IHostApplicationLifetime>());

                // Completes only when the host stops; the host is then disposed and 0 returned.
                await host.RunAsync().ConfigureAwait(false);
            }

            return 0;
        }

        private static void DetectPlatform()
        {
            // Combines OS, bitness and Arm detection. For example, a 64-bit Arm Linux process maps
            // to LinuxARM64, while any 32-bit Linux process maps to LinuxARM. On macOS bitness is
            // ignored, and any other OS leaves Platform unchanged.
            bool isArm = RuntimeInformation.ProcessArchitecture is Architecture.Arm or Architecture.Arm64;
            bool is64Bit = Environment.Is64BitProcess;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                AlmeLio.Statics.Platform = is64Bit ? AlmeLio.Enums.Platforms.Windows64 : AlmeLio.Enums.Platforms.Windows32;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                AlmeLio.Statics.Platform = is64Bit
                    ? (isArm ? AlmeLio.Enums.Platforms.LinuxARM64 : AlmeLio.Enums.Platforms.Linux64)
                    : AlmeLio.Enums.Platforms.LinuxARM;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                AlmeLio.Statics.Platform = isArm ? AlmeLio.Enums.Platforms.OSXARM64 : AlmeLio.Enums.Platforms.OSX64;
            }
        }

        [SupportedOSPlatform("windows")]
        private static void WindowsPreStart()
        {
            // The event log source is only needed when running without a console. Creating it may
            // need elevated rights, so failures are swallowed.
            if (!AlmeLio.Statics.UserInteractive)
            {
                try
                {
                    if (!System.Diagnostics.EventLog.SourceExists("Agent"))
                        System.Diagnostics.EventLog.CreateEventSource("Agent", "Log");
                }
                catch { }
            }

            try
            {
                // Opened read-only. A missing key or missing Version value only logs an error;
                // startup continues either way.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\WindowsFeatures\WindowsMediaVersion", false))
                {
                    if (key == null || key.GetValue("Version") == null)
                    {
                        Logger.LogError("Missing Media Pack - Agent may not start. Install a media pack and restart your computer: https://support.microsoft.com/en-us/help/3145500/media-feature-pack-list-for-windows-n-editions", (IAgentControl)null, false, "WindowsPreStart");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, (IAgentControl)null, "WindowsPreStart", false);
            }

            // Runs after the media check, and before the timer resolution and sleep prevention are
            // applied.
            SyncUninstallDisplayVersion();
            WindowsTimerResolution.EnableHighResolution();

            // Prevent sleep while we’re alive (ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED).
            NativeMethods.SetThreadExecutionState(0x80000041u);
        }

        [SupportedOSPlatform("windows")]
        private static void HookConsoleClose(IHostApplicationLifetime lifetime)
        {
            _consoleCtrlHandler = (ctrl) =>
            {
                // Close, logoff and shutdown request a host stop, then block up to 15 seconds for
                // ShutDownComplete before returning true to mark the event handled. Other control
                // events return false and pass to the next handler.
                if (ctrl is NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT
                         or NativeMethods.CtrlTypes.CTRL_LOGOFF_EVENT
                         or NativeMethods.CtrlTypes.CTRL_SHUTDOWN_EVENT)
                {
                    lifetime.StopApplication();
                    Initialize.ShutDownComplete.WaitOne(15000);
                    return true;
                }
                return false;
            };
            NativeMethods.SetConsoleCtrlHandler(_consoleCtrlHandler, true);
        }

        private static int ProcessCommandLine(string[] args)
        {
            bool windows = OperatingSystem.IsWindows();
            bool running = false;

            for (int i = 0; i < args.Length; i++)
            {
                // Matching is case-insensitive. Each recognised command returns immediately, so
                // only the first one takes effect; unknown arguments are skipped and the method
                // returns 0.
                string arg = args[i].ToLowerInvariant();
                switch (arg)
                {
                    case "openbrowser":
                        OpenHelper.Open(AlmeLio.Statics.LocalServerAddress);
                        return 0;

                    case "show-id":
                        Logger.LogSystem("Unique ID: " + AlmeLio.Statics.Conf.UniqueID, "ProcessCommandLine");
                        return 0;

                    case "reset":
                        if (!BeginConfigEdit(windows, running)) return 1;
                        AlmeLio.Setup.EnsureInstall(true);
                        Logger.LogSystem("Settings reset", "ProcessCommandLine");
                        EndConfigEdit(windows);
                        return 0;

                    case "reset-account":
                        if (!BeginConfigEdit(windows, running)) return 1;
                        AlmeLio.Statics.Conf.UserIdent = "";
                        AlmeLio.Statics.Conf.LocalUsername = AlmeLio.Statics.Conf.LocalPassword = "";
                        AlmeLio.Statics.Conf.APIPassword = false;
                        AlmeLio.Statics.SaveConfig(false);
                        Logger.LogSystem("account settings reset", "ProcessCommandLine");
                        EndConfigEdit(windows);
                        return 0;

                    case "reset-local-login":
                        if (!BeginConfigEdit(windows, running)) return 1;
                        AlmeLio.Statics.ResetLogins();
                        Logger.LogSystem("Local login reset", "ProcessCommandLine");
                        EndConfigEdit(windows);
                        return 0;

                    case "license":
                        // The value is the following argument. It is trimmed of whitespace and
                        // then quotes, so "\"ABC\" " becomes ABC, saved, then used to fetch the
                        // license and create a default account; the out flag is not checked.
                        if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]))
                        {
                            Logger.LogError("Missing license value.", null, false, "ProcessCommandLine");
                            return 1;
                        }
                        if (!BeginConfigEdit(windows, running)) return 1;
                        AlmeLio.Statics.Conf.License = args[i + 1].Trim().Trim('"');
                        AlmeLio.Statics.SaveConfig(false);
                        bool licenseFlag = false;
                        AlmeLio.Statics.GetLicense("en", out licenseFlag);
                        AlmeLio.Statics.CreateDefaultAccount();
                        EndConfigEdit(windows);
                        return 0;

                    case "install-service":
                        if (!windows)
                        {
                            Logger.LogError("install-service is Windows-only. Use systemd (Linux) or launchd (macOS).", null, false, "ProcessCommandLine");
                            return 1;
                        }
                        return InstallServiceWindows();

                    case "uninstall-service":
                        if (!windows)
                        {
                            Logger.LogError("uninstall-service is Windows-only. Use systemd (Linux) or launchd (macOS).", null, false, "ProcessCommandLine");
                            return 1;
                        }
                        return UninstallServiceWindows();
                }
            }
            return 0;
        }

        private static bool BeginConfigEdit(bool windows, bool running)
        {
            // On Windows the service is stopped and the edit always proceeds. Elsewhere, when
            // running is true, stop instructions are logged and false makes the caller exit with
            // 1.
            if (windows)
            {
                ServiceHelper.StopService();
                return true;
            }
            if (running)
            {
                Logger.LogSystem("Stop Agent first: sudo systemctl stop AgentDVR.service (linux) OR MAC: " +
                                 "launchctl bootout gui/$(id -u) ~/Library/LaunchAgents/com.talrania.agent.dvr.plist " +
                                 "(older system-service installs: sudo launchctl bootout system /Library/LaunchDaemons/com.talrania.agent.dvr.plist)", "BeginConfigEdit");
                return false;
            }
            return true;
        }

        private static void EndConfigEdit(bool windows)
        {
            // Only Windows restarts the service; other platforms leave restarting to the user.
            if (windows)
                ServiceHelper.StartService();
        }

        [SupportedOSPlatform("windows")]
        private static int InstallServiceWindows()
        {
            // Service registration needs administrator rights, so non-admin runs log a hint and
            // return 1.
            if (!IsAdministrator())
            {
                Logger.LogSystem("To do this please run as an administrator", "InstallServiceWindows");
                return 1;
            }

            // Stopping and uninstalling first lets a reinstall replace an existing registration.
            // The new one points at Agent.exe under AppPath and is started straight away.
            ServiceHelper.StopService();
            ServiceHelper.Uninstall();
            ServiceHelper.Install(AlmeLio.Statics.AppPath + "Agent.exe");
            ServiceHelper.StartService();

            Logger.LogSystem("Installed and started service.", "InstallServiceWindows");
            return 0;
        }

        [SupportedOSPlatform("windows")]
        private static bool IsAdministrator()
        {
            // The identity is disposed once the role check has been made.
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }
    }
}
