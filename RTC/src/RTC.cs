/*
 * Runs a TURN relay as a child process built from stored ports, a shared secret and a public
 * address, and forwards its output lines through one event. Start first kills every running
 * process with the turnserver name, then, under a lock, launches the platform-specific executable
 * with the current settings and reads its stdout and stderr asynchronously. Restart replaces the
 * settings and calls Start only when something differs, while Stop and Dispose reuse the same
 * kill-by-name step. A small struct also carries encoder frame size, rate and codec.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace RTC
{
    public class TurnServerManager : IDisposable
    {
        private Process? turnProcess;
        private int udpPort, tcpPort;
        private int relayMinPort, relayMaxPort;
        private string staticAuthSecret;
        private string appBase;
        private string ipaddress;
        /// <summary>
        /// Held by Start and Restart so that settings updates and process launch do not interleave;
        /// Restart calls Start while holding it, which works because C# locks are reentrant.
        /// </summary>
        private readonly object processLock = new();
        /// <summary>
        /// Used both to kill running relays by name and, indirectly, to match the executable names
        /// built in GetTurnServerExecutablePath.
        /// </summary>
        private static string processName = "turnserver";
        public event EventHandler<string> OnTurnServerOutput;
        public TurnServerManager(string appBase, string ipAddress,  int udpPort, int tcpPort, int relayMinPort, int relayMaxPort, string staticAuthSecret)
        {
            this.udpPort = udpPort;
            this.tcpPort = tcpPort;
            this.relayMinPort = relayMinPort;
            this.relayMaxPort = relayMaxPort;
            this.staticAuthSecret = staticAuthSecret;
            this.appBase = appBase;
            this.ipaddress = ipAddress;
            // Ensures the relay is killed when the host process exits, even without Dispose.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
        }

        public void Start()
        {
            try
            {
                // A failure here is only reported, so a launch is still attempted.
                TerminatePreviousProcess();
            }
            catch (Exception ex)            {
                OnTurnServerOutput?.Invoke(this, ex.Message);
            }
            lock (processLock)
            {
                
                // Computed outside the inner try, so an unsupported OS exception reaches the
                // caller of Start.
                var turnServerPath = GetTurnServerExecutablePath();
                var arguments = BuildArguments(staticAuthSecret);
                // Builds the same argument list with the secret replaced by asterisks, so the
                // logged command line never shows it.
                var loggedArguments = string.Join(" ", BuildArguments("***"));
                OnTurnServerOutput?.Invoke(this, $"Calling {turnServerPath} with {loggedArguments}");
                turnProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = turnServerPath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    },
                    EnableRaisingEvents = true
                };
                foreach (var argument in arguments)
                {
                    // ArgumentList passes each value as its own argument, so values containing
                    // spaces need no quoting.
                    turnProcess.StartInfo.ArgumentList.Add(argument);
                }

                turnProcess.Exited += (sender, e) =>
                {
                    OnTurnServerOutput?.Invoke(this, "Exited");
                };

                turnProcess.OutputDataReceived += (sender, args) =>
                {
                    // A null Data marks the end of the stream; empty lines are dropped too.
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        OnTurnServerOutput?.Invoke(this, args.Data);
                    }
                };

                turnProcess.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        OnTurnServerOutput?.Invoke(this, args.Data);
                    }
                };

                try
                {
                    turnProcess.Start();
                    // Asynchronous reading can only begin after Start, otherwise the call throws.
                    turnProcess.BeginOutputReadLine();
                    turnProcess.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    OnTurnServerOutput?.Invoke(this, $"Error starting TURN server: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Kills every process on the machine with this name, not only the one this instance
        /// launched.
        /// </summary>
        public static void TerminatePreviousProcess()
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(5000); // Attendre jusqu'à 5 secondes pour que le processus se termine
                    }
                }
                catch
                {
                    // Ignorer les exceptions, par exemple si le processus a déjà été terminé
                }
            }
        }
        public void Stop()
        {
            TerminatePreviousProcess();

        }
        public bool Restart(string newipaddress, int newUdpPort, int newTcpPort, int newRelayMinPort, int newRelayMaxPort, string newStaticAuthSecret)
        {
            // Returns false without touching the running relay when no setting changed.
            if (udpPort == newUdpPort && tcpPort == newTcpPort && relayMinPort == newRelayMinPort && relayMaxPort == newRelayMaxPort && ipaddress== newipaddress && string.Equals(staticAuthSecret, newStaticAuthSecret, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            lock (processLock)
            {
                udpPort = newUdpPort;
                tcpPort = newTcpPort;
                relayMinPort = newRelayMinPort;
                relayMaxPort = newRelayMaxPort;
                staticAuthSecret = newStaticAuthSecret;
                ipaddress = newipaddress;
                Start();
                return true;
            }
        }
        /// <summary>
        /// Produces pairs of flag and value; for example, udpPort 3478 yields "--udp-port", "3478".
        /// Null secret or address becomes an empty string.
        /// </summary>
        private string[] BuildArguments(string secret)
        {
            return new[]
            {
                "--udp-port", udpPort.ToString(),
                "--tcp-port", tcpPort.ToString(),
                "--relay-min-port", relayMinPort.ToString(),
                "--relay-max-port", relayMaxPort.ToString(),
                "--static-auth-secret", secret ?? string.Empty,
                "--public-ip", ipaddress ?? string.Empty
            };
        }

        /// <summary>
        /// For example, appBase "/opt/app" on Linux gives "/opt/app/TURN/turnserver"; Windows adds
        /// the .exe suffix.
        /// </summary>
        private string GetTurnServerExecutablePath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows
                return Path.Combine(appBase, "TURN", "turnserver.exe");
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Linux / macOS
                return Path.Combine(appBase, "TURN", "turnserver");
            }
            throw new PlatformNotSupportedException("Unsupported operating system.");
        }

        public void Dispose()
        {
            Stop();
            GC.SuppressFinalize(this);
        }
    }
   
    /// <summary>
    /// Value type describing an encoder's output frame size, frame rate and codec.
    /// </summary>
    public struct VideoEncoderStatistics
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int FPS { get; set; }
        public SIPSorceryMedia.Abstractions.VideoCodecsEnum Codec { get; set; }

        public VideoEncoderStatistics(int width, int height, int fps, SIPSorceryMedia.Abstractions.VideoCodecsEnum codec)
        {
            Width = width;
            Height = height;
            FPS = fps;
            Codec = codec;
        }
    }
}
