/*
 * Runs the agent's startup sequence, its roughly once-a-second housekeeping loop, and a bounded
 * shutdown. StartUp initialises logging, media libraries, the database and TURN settings
 * (configuration overridden by environment variables). It then loads objects and servers and
 * starts last a 900 ms timer, whose handler runs periodic jobs and throttles the slower ones with
 * per-job UTC timestamps. The handler stops the timer on entry and restarts it on exit, so ticks
 * never overlap. ShutDown detaches the handler, blocks on DoShutDown and cancels the shared token,
 * while a watchdog thread forces process exit if that takes over 60 seconds.
 */
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace AlmeLio
{
    /// <summary>
    /// Helps with Threading
    /// </summary>
    public static class Threads
    {
        #region Variables
        /// <summary>
        /// Elapsed runs on a thread-pool thread; the handler stops and restarts the timer itself,
        /// so the next tick is counted from the end of the previous one.
        /// </summary>
        private static readonly System.Timers.Timer TmrMain = new System.Timers.Timer();
        /// <summary>
        /// These stamps start at now, so statistics, log saves and IP checks first run one full
        /// interval after startup.
        /// </summary>
        private static DateTime _lastStat = DateTime.UtcNow;
        private static DateTime _lastLogSave = DateTime.UtcNow;
        /// <summary>
        /// MinValue makes the first tick after startup run an ONVIF scan at once.
        /// </summary>
        private static DateTime _lastOnvifScan = DateTime.MinValue;
        private static DateTime _lastIPCheck = DateTime.UtcNow;
        public static bool AutoConnect = false;
        #endregion
        #region Main


        private static void TmrMainElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps a slow tick from being re-entered by the next Elapsed; the
            // restart at the end runs even if a job below throws, because the try catches
            // everything.
            TmrMain.Stop();
            try
            {
                RTCServer.TickLiveStreams();
                AlmeLio.ZeroConf.ZCSVC.Ping();
                Statics.UpdateProfile();

                StorageMonitor.Instance.Check();

                // usage stats, at most once every 10 seconds
                if (_lastStat < DateTime.UtcNow.AddSeconds(-10))
                {
                    _lastStat = DateTime.UtcNow;
                    Callbacks.GenerateUsageStats?.Invoke(null, EventArgs.Empty);
                }


                // ONVIF scan of the network, at most once every 15 seconds (120s when a DVR control is present)
                bool dvrPresent = false;
                // Any failure while reading Controls is ignored and treated as no DVR present.
                try { dvrPresent = Statics.Controls.Any(p => p.ObjectTypeID == (int)Enums.ObjectType.DVR); } catch { }
                // With a DVR present, scans run at most every 120 s and a full sweep is due after
                // 30 minutes; without one the figures are 15 s and 1 minute.
                int onvifInterval = dvrPresent ? 120 : 15;
                if (Statics.Conf.ONVIFDiscovery && _lastOnvifScan < DateTime.UtcNow.AddSeconds(-onvifInterval))
                {
                    // The stamp is taken when a scan is launched, not when it ends, so the
                    // interval is measured between launches.
                    _lastOnvifScan = DateTime.UtcNow;
                    bool fullSweep = Onvif.Discovery.FullSweepDue(TimeSpan.FromMinutes(dvrPresent ? 30 : 1));
                    // The scan runs off the timer thread and nothing awaits it, so its exceptions
                    // are logged inside the task.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Onvif.Discovery.Discover(5, false, fullSweep).ConfigureAwait(false);
                            // NDI streaming and new-device notices are refreshed only after
                            // discovery has finished.
                            JsonProcessor.RefreshNdiStreaming();
                            JsonProcessor.NotifyNewDevices();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, null, "TmrMainElapsed");
                        }
                    });
                }


                Statics.SaveObjectsCheck();


                // time-based assistant rules
                AlmeLio.Objects.Helpers.AssistantRules.Sweep();
                AlmeLio.Objects.Helpers.AssistantRules.TickIntervals();
                AlmeLio.Objects.Helpers.AssistantRules.TickQuiet();

                AlmeLio.Objects.Helpers.ServerScheduler.Tick();
                AlmeLio.PTZController.PTZHub.Tick();

                // arming countdown
                if (Statics.ArmTarget > DateTime.MinValue)
                {
                    // Convert.ToInt32 rounds to the nearest whole second, so 4.6 s left is sent as
                    // 5.
                    int sec = Convert.ToInt32((Statics.ArmTarget - DateTime.UtcNow).TotalSeconds);
                    if (sec > 0)
                    {
                        RTCServer.SendToAll("arming", sec.ToString(), null);
                    }
                    else
                    {
                        // Once the countdown reaches zero or passes it, resetting to MinValue
                        // stops further "arming" messages.
                        Statics.ArmTarget = DateTime.MinValue;
                    }
                }


                // auto save log
                if (_lastLogSave < DateTime.UtcNow.AddSeconds(-300))
                {
                    // The log is written to disk at most every 300 s (5 minutes).
                    _lastLogSave = DateTime.UtcNow;
                    Logger.DumpToDisk("log");
                }


                Statics.ArmTargetConfig.ProcessArmTargets();
                Enums.TURNServerState mode = (Enums.TURNServerState)Statics.Conf.TurnServerState;
                // The public IP is rechecked only when no TURN address is configured and the TURN
                // server is Automatic or Enabled. This happens at most every 900 s, first 15
                // minutes after startup.
                if (string.IsNullOrEmpty(Statics.Conf.TurnServerAddress) && (mode == Enums.TURNServerState.Automatic || mode == Enums.TURNServerState.Enabled))
                {
                    if (_lastIPCheck < DateTime.UtcNow.AddSeconds(-900))
                    {
                        _lastIPCheck = DateTime.UtcNow;
                        // restart off the timer thread; a failure is retried on a later check
                        Task.Run(async () =>
                        {
                            try
                            {
                                await RTCServer.RestartTurnServer().ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError($"Failed to update TURN Server IP: {ex.Message}", null, false, "TmrMainElapsed");
                            }
                        });
                    }
                }



                // Saves requested elsewhere by setting these flags are carried out here on the
                // timer thread.
                if (Statics.SaveConfigRequested)
                {
                    Statics.SaveConfig(request: false);
                }

                if (Statics.SaveFacesRequested)
                {
                    Statics.SaveFaces(request: false);
                }

                if (Statics.SaveFeedbackRequested)
                {
                    Statics.SaveFeedback(request: false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "TmrMainElapsed");
            }


            // This sits outside the try, so the update notice still goes out after a failed job;
            // the flag is cleared before sending.
            if (Statics.SendObjectsUpdatedNotification)
            {
                Statics.SendObjectsUpdatedNotification = false;
                RTCServer.SendToAll("objectsUpdated", "", "", null);
            }
            TmrMain.Start();
        }

        /// <summary>
        /// Holds the task returned by HousekeepingService; it is null when no instance exists.
        /// </summary>
        private static Task _housekeepingTask;

        /// <summary>
        /// Starts up the agent service - Core functionality needed by all consumers
        /// </summary>
        public static async Task StartUp(bool waitForConnection)
        {
            Statics.ServerRoot = Statics.AppDataPath + "WebServerRoot" + Statics.DS;

            // SustainedLowLatency asks the runtime to avoid blocking full collections while the
            // process runs.
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;

            // load AI assemblies if they exist
            if (Statics.CanUsePlugins)
            {
                PluginHelper.LoadPlugins();
            }

            Statics.SOAPAuth = false;

            var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
            {
                // The factory passes everything from Trace up, and the handler below drops
                // messages unless the WebRTCLogger setting is on.
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            });

            LoggerService.OnLogMessage += (logLevel, message) =>
            {
                if (Statics.Conf.WebRTCLogger) { Logger.LogWebRTC(logLevel, message); }
            };

            LoggerService.Set(loggerFactory);
            // SIPSorcery gets the same factory, so its messages also reach OnLogMessage.
            SIPSorcery.LogFactory.Set(loggerFactory);

            Logger.LogSystem("Computer Name: " + Environment.MachineName, "StartUp");

            Logger.LogSystem("Init FFmpeg", "StartUp");
            FFmpegHelper.Init();
            GpuDetector.Detect();

            Logger.LogSystem("Init Languages", "StartUp");

            LocRm.Init();


            ConfigurationData.configurationLogging loggingSettings = Statics.Conf.Logging;

            if (loggingSettings.SyslogEnabled)
            {
                Logger.InitializeSyslog(loggingSettings.SyslogServer, loggingSettings.SyslogPort, loggingSettings.SyslogFacility, loggingSettings.SyslogAppName);
            };

            Statics.P2P = false;
            NDI.Helper.Init();
            JsonProcessor.StartDeviceDiscoveryHooks();


            Logger.LogSystem("Init SDL", "StartUp");
            try
            {
                // SDL_Init returns 0 on success; a nonzero result, or a throw such as from a
                // missing native library, leaves SDLInited false and startup carries on.
                int sdlInit = SDL2.SDL.SDL_Init(SDL2.SDL.SDL_INIT_AUDIO);
                if (sdlInit == 0)
                {
                    Statics.SDLInited = true;
                }
                else
                {
                    Logger.LogMessage("SDL audio init failed - local talk playback disabled");
                }
            }
            catch
            {
                Logger.LogMessage("SDL not available (SDL not available on all platforms - local talk playback disabled)");
            }

            // The XML folder must exist before the database file inside it can be created.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Statics.AppDataPath, "XML"));
            SQL.AgentDatabase.Init();
            SQL.AgentDatabase.Database = await SQL.AgentDatabase.CreateAsync(System.IO.Path.Combine(Statics.AppDataPath, "XML", "fileDB.db3"));

            // Levels other than info, error, warn and debug are logged as plain messages.
            RTC.RTCConnection.Logger += new RTC.RTCConnection.LogEventHandler((level, message) =>
            {
                switch (level)
                {
                    case "info":
                        Logger.LogMessage(message);
                        break;
                    case "error":
                        Logger.LogError(message);
                        break;
                    case "warn":
                        Logger.LogWarning(message, null, "Unknown");
                        break;
                    case "debug":
                        Logger.LogDebug(message);
                        break;
                    default:
                        Logger.LogMessage(message);
                        break;
                }
            });

            // read env. TURN_IPADDRESS 
            string env = Environment.GetEnvironmentVariable("TURN_IPADDRESS");
            // Environment values override the configuration only when they parse. A non-IP
            // TURN_IPADDRESS or a TURN_PORT of "abc" is ignored silently and the configured value
            // stays.
            if (env != null)
            {
                // check it's actually IP Address
                if (System.Net.IPAddress.TryParse(env, out _))
                {
                    Statics.Conf.TurnServerAddress = env;
                }
            }

            env = Environment.GetEnvironmentVariable("TURN_PORT");
            if (env != null)
            {
                if (int.TryParse(env, out int port))
                {
                    Statics.Conf.TurnServerPort = port;
                }
            }

            env = Environment.GetEnvironmentVariable("TURN_MINPORT");
            if (env != null)
            {
                if (int.TryParse(env, out int port))
                {
                    Statics.Conf.TurnServerMinPort = port;
                }
            }

            env = Environment.GetEnvironmentVariable("TURN_MAXPORT");
            if (env != null)
            {
                if (int.TryParse(env, out int port))
                {
                    Statics.Conf.TurnServerMaxPort = port;
                }
            }

            // This runs after the environment overrides, so the TURN server starts with them.
            RTCServer.InitialiseTURNServer(await Statics.GetTURNServerIP().ConfigureAwait(false));
            AlmeLio.MQTT.MQTTGateway.Init();
            // create tmp directory's if none exist

            try
            {
                Enums.Platforms platform = AlmeLio.Statics.Platform;
                // The folder is created only on Ubuntu and Raspberry; a failure is logged and
                // startup continues.
                if (platform == Enums.Platforms.Ubuntu || platform == Enums.Platforms.Raspberry)
                {
                    if (!System.IO.Directory.Exists("/tmp/opencv"))
                    {
                        System.IO.Directory.CreateDirectory("/tmp/opencv");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "StartUp", false);
            }

            // The license text output is discarded.
            Statics.GetLicense("en", out _);


            // The configured priority is stored as an int and cast straight to
            // ProcessPriorityClass.
            PriorityHelper.SetPriority((System.Diagnostics.ProcessPriorityClass)Statics.Conf.Priority);
            PriorityHelper.CheckPriority();

            // Objects are loaded before the server, RTMP streams, storage monitor and timer start,
            // so those start with the loaded objects in place.
            await Statics.LoadObjects().ConfigureAwait(false);

            Statics.InitServer();
            await Statics.InitRTMPStreams().ConfigureAwait(false);
            StorageMonitor.Instance.Init();
            // Analytics counters, alerts and e-mailed reports start with the program, so alerts can
            // fire from the first event and reports go out without the analytics pages being opened.
            Analytics.AnalyticsCounters.Start(Analytics.AnalyticsStore.Instance.Enqueue);
            Analytics.AnalyticsAlerts.Start();
            Analytics.AnalyticsReports.Start();
            Logger.LogSystem("LogLevel: " + Logger.LogLevel.ToString(), "StartUp");

            SignalR.CommsFlow.Init();

            // The timer is wired up only after the initialisation above, so its first tick runs
            // with everything started.
            TmrMain.Elapsed += TmrMainElapsed;
            TmrMain.Interval = 900;  // a little under 1 second so we're in sync

            TmrMain.Start();

            // initial network scan at startup
            if (Statics.Conf.ONVIFDiscovery)
            {
                // This one-off network scan at startup is separate from the timer's periodic ONVIF
                // discovery.
                System.Threading.Tasks.Task.Run(() => Utilities.Discovery.NetworkScanner.Run());
            }

            // The housekeeping task runs with the shared token that StopHousekeeping cancels.
            _housekeepingTask = Utilities.HousekeepingService.Instance?.ExecuteAsync(_ctsMain.Token);
        }
        #endregion

        /// <summary>
        /// Returns false when the cards file is missing, true when it contains '[', and true if
        /// reading it throws.
        /// </summary>
        private static bool LinuxHasSoundCard()
        {
            try
            {
                if (!System.IO.File.Exists("/proc/asound/cards")) { return false; }
                return System.IO.File.ReadAllText("/proc/asound/cards").Contains('[');
            }
            catch { return true; }
        }

        /// <summary>
        /// StopHousekeeping swaps this to null, so it is cancelled and disposed at most once.
        /// </summary>
        private static CancellationTokenSource _ctsMain = new CancellationTokenSource();
        private static bool _shutdown = false;
        /// <summary>
        /// ShutDown sets this when it finishes, and the watchdog waits on it.
        /// </summary>
        private static readonly ManualResetEventSlim _shutdownDone = new ManualResetEventSlim(false);

        public static void ShutDown(Enums.ShutdownReason reason)
        {
            // Repeated calls return here, so the watchdog and teardown start only on the first
            // call.
            if (_shutdown) { return; }
            _shutdown = true;

            // Watchdog runs on its own thread, fires only if the bounded shutdown below doesn't complete in time
            StartShutdownWatchdog(reason);

            // A tick already in progress still finishes; later Elapsed events have no handler and
            // so never restart the timer.
            TmrMain.Elapsed -= TmrMainElapsed; // stop housekeeping racing the teardown below

            try
            {
                // This blocks until DoShutDown completes; GetResult rethrows its exception, and
                // the catch then fires the shutdown callback directly.
                Statics.DoShutDown(reason).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ShutDown");
                Statics.FireShutdownCallback(reason);
            }
            finally
            {
                // In the finally block, background work is cancelled and the watchdog is released
                // even when DoShutDown fails.
                StopHousekeeping();
                _shutdownDone.Set(); // watchdog sees normal completion
            }
        }

        /// <summary>
        /// Stop the timer loop and cancel any background work. Idempotent - safe to call before StartUp (pre-discovery shutdown)
        /// </summary>
        internal static void StopHousekeeping()
        {
            // Interlocked.Exchange hands the source to one caller only; every later caller gets
            // null and returns, so Cancel and Dispose run once.
            CancellationTokenSource cts = Interlocked.Exchange(ref _ctsMain, null);
            if (cts == null) { return; }
            // An exception from Cancel is logged, and Dispose still runs.
            try { cts.Cancel(); } catch (Exception ex) { Logger.LogException(ex, "StopHousekeeping"); }
            cts.Dispose();
        }

        /// <summary>
        /// Off-thread watchdog for graceful shutdown. If ShutDown hasn't completed in 60s the watchdog fires the shutdown callback
        /// and FailFasts the process. Runs on its own Thread (not Task) so it can fire while every thread pool worker is stuck.
        /// </summary>
        private static void StartShutdownWatchdog(Enums.ShutdownReason reason)
        {
            var t = new Thread(() =>
            {
                // Wait returns true when ShutDown signals within 60 s, and the thread then exits
                // quietly.
                if (_shutdownDone.Wait(TimeSpan.FromSeconds(60)))  // completed in time, nothing to do
                {
                    return;
                }

                Logger.LogError($"Shutdown stalled for 60s ({reason}) - forcing process exit", null, false, nameof(StartShutdownWatchdog));

                // Isolated best-effort call, then FailFast proceeds regardless.
                var relaunch = new Thread(() => Statics.FireShutdownCallback(reason)) { IsBackground = true, Name = "ShutdownRelaunch" };
                relaunch.Start();
                relaunch.Join(TimeSpan.FromSeconds(15));

                try { Logger.DumpToDisk("log").Wait(3000); } catch { }  // last-chance log flush

                // FailFast ends the process at once without running finally blocks or finalizers.
                Environment.FailFast("Agent shutdown stalled; forced exit so the service can restart");
            }) { IsBackground = true, Name = "ShutdownWatchdog" };
            t.Start();
        }
    }
}
