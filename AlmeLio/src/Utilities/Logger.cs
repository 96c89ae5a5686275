using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// The program's log. Every line goes to the console at once and is queued for the log file,
    /// which DumpToDisk appends to (the main timer calls it every 5 minutes, and shutdown once
    /// more). Log files are JSON arrays in AppDataPath, the folder the getlogfilelist command
    /// lists. Lines above LogLevel are dropped; syslog gets a copy when it is enabled.
    /// </summary>
    public static partial class Logger
    {
        /// <summary>
        /// One log line as it is kept in the queue and written to the file.
        /// </summary>
        public sealed class Entry
        {
            public DateTime Time { get; set; }
            public string Level { get; set; }
            public string Source { get; set; }
            public string Message { get; set; }
            public string Caller { get; set; }
        }

        private static readonly ConcurrentQueue<Entry> _pending = new ConcurrentQueue<Entry>();
        private static readonly Lock _consoleLock = new Lock();
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);
        private static readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        // Entries kept while the file cannot be written; the oldest go first past this.
        private const int MaxPending = 20000;

        private static LogLevels _logLevel = LogLevels.Info;

        /// <summary>
        /// The highest level written. A value that is not a LogLevels member throws, so the caller
        /// can fall back (config load falls back to Info).
        /// </summary>
        public static LogLevels LogLevel
        {
            get => _logLevel;
            set
            {
                if (!Enum.IsDefined(value))
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Not a log level");
                _logLevel = value;
            }
        }

        /// <summary>
        /// True when a line of this level passes the level filter.
        /// </summary>
        public static bool IsEnabled(LogLevels level)
        {
            return level != LogLevels.Quiet && _logLevel != LogLevels.Quiet && level <= _logLevel;
        }

        /// <summary>
        /// An exception as an error line (its stack trace too at Debug level). source is the
        /// device or a name; type says where it happened; logToFile false keeps it off the log
        /// file; conf false is passed while the configuration itself loads (nothing here reads it).
        /// </summary>
        public static void LogException(this Exception ex, object source = null, string type = "", bool logToFile = true, bool conf = true)
        {
            if (ex == null)
                return;
            if (ex is AggregateException ae && ae.Flatten().InnerExceptions.Count == 1)
                ex = ae.Flatten().InnerExceptions[0];
            string message = ex.GetType().Name + ": " + ex.Message;
            if (_logLevel == LogLevels.Debug && ex.StackTrace != null)
                message += Environment.NewLine + ex.StackTrace;
            Write(LogLevels.Error, "Exception", source, message, type, logToFile);
        }

        /// <summary>
        /// An error line; with sendToClients the web clients are shown it too (not while the
        /// configuration loads, conf false).
        /// </summary>
        public static void LogError(string message, object source = null, bool sendToClients = false, string caller = "", bool conf = true)
        {
            Write(LogLevels.Error, "Error", source, message, caller, true);
            // Telling the web clients goes through the server, which reads the configuration;
            // while the configuration itself loads (conf false) that is skipped.
            if (sendToClients && conf && Statics.GotConf && !string.IsNullOrEmpty(message))
            {
                try
                {
                    RTCServer.SendToAll("broadcast", message);
                }
                catch
                {
                    // the log line is written; a failed notice is not logged again
                }
            }
        }

        public static void LogError(string message, object source, string caller)
        {
            LogError(message, source, false, caller);
        }

        public static void LogWarning(string message, object source = null, string caller = "")
        {
            Write(LogLevels.Warning, "Warning", source, message, caller, true);
        }

        public static void LogMessage(string message, object source = null, string caller = "")
        {
            Write(LogLevels.Info, "Info", source, message, caller, true);
        }

        public static void LogDebug(string message, object source = null, string caller = "")
        {
            Write(LogLevels.Debug, "Debug", source, message, caller, true);
        }

        /// <summary>
        /// Start-up and system notices: written whatever the level, as command-line commands
        /// answer through them.
        /// </summary>
        public static void LogSystem(string message, string caller = "")
        {
            Queue("System", null, message, caller, true);
            WriteConsole(ConsoleColor.Cyan, "System", null, message, caller);
            SendSyslog(5, null, message);
        }

        /// <summary>
        /// A coloured console line (download progress and the like), into the file too when
        /// logToFile is set.
        /// </summary>
        public static void Log(string source, string message, ConsoleColor color, bool logToFile = false)
        {
            if (_logLevel == LogLevels.Quiet)
                return;
            if (logToFile)
                Queue("Info", source, message, "", true);
            WriteConsole(color, "Info", source, message, "");
        }

        /// <summary>
        /// Messages of the WebRTC stack (Microsoft.Extensions.Logging levels); only those at or
        /// above the configured LogWebRTCLevel are kept.
        /// </summary>
        public static void LogWebRTC(Microsoft.Extensions.Logging.LogLevel level, string message)
        {
            if ((int)level < Statics.Conf.Logging.LogWebRTCLevel || level == Microsoft.Extensions.Logging.LogLevel.None)
                return;
            switch (level)
            {
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    Write(LogLevels.Error, "Error", "WebRTC", message, "", true);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    Write(LogLevels.Warning, "Warning", "WebRTC", message, "", true);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    Write(LogLevels.Info, "Info", "WebRTC", message, "", true);
                    break;
                default:
                    Write(LogLevels.Debug, "Debug", "WebRTC", message, "", true);
                    break;
            }
        }

        /// <summary>
        /// A line of FFmpeg's own log (its level: 16 error, 24 warning, 32 info, higher is more
        /// detail). FFmpeg has filtered by its own level before this.
        /// </summary>
        public static void LogFfmpeg(string log, int level)
        {
            if (string.IsNullOrWhiteSpace(log))
                return;
            log = log.TrimEnd('\r', '\n');
            if (level <= 16)
                Write(LogLevels.Error, "Error", "FFmpeg", log, "", true);
            else if (level <= 24)
                Write(LogLevels.Warning, "Warning", "FFmpeg", log, "", true);
            else if (level <= 32)
                Write(LogLevels.Info, "Info", "FFmpeg", log, "", true);
            else
                Write(LogLevels.Debug, "Debug", "FFmpeg", log, "", true);
        }

        private static void Write(LogLevels level, string label, object source, string message, string caller, bool logToFile)
        {
            if (!IsEnabled(level))
                return;
            string src = SourceName(source);
            if (logToFile)
                Queue(label, src, message, caller, false);
            ConsoleColor color = level switch
            {
                LogLevels.Error => ConsoleColor.Red,
                LogLevels.Warning => ConsoleColor.Yellow,
                LogLevels.Debug => ConsoleColor.DarkGray,
                _ => ConsoleColor.Gray
            };
            WriteConsole(color, label, src, message, caller);
            SendSyslog(level switch { LogLevels.Error => 3, LogLevels.Warning => 4, LogLevels.Info => 6, _ => 7 }, src, message);
        }

        private static string SourceName(object source)
        {
            switch (source)
            {
                case null:
                    return null;
                case IAgentControl ac:
                    try
                    {
                        return ac.ObjectName;
                    }
                    catch
                    {
                        return null;
                    }
                default:
                    return source.ToString();
            }
        }

        private static void Queue(string label, object source, string message, string caller, bool system)
        {
            if (system && _logLevel == LogLevels.Quiet)
                return;
            _pending.Enqueue(new Entry
            {
                Time = DateTime.UtcNow,
                Level = label,
                Source = SourceName(source) ?? "",
                Message = message ?? "",
                Caller = caller ?? ""
            });
            while (_pending.Count > MaxPending && _pending.TryDequeue(out _))
            {
            }
        }

        private static void WriteConsole(ConsoleColor color, string label, string source, string message, string caller)
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(' ');
            sb.Append('[').Append(label).Append("] ");
            if (!string.IsNullOrEmpty(source))
                sb.Append('[').Append(source).Append("] ");
            sb.Append(message);
            if (!string.IsNullOrEmpty(caller))
                sb.Append(" (").Append(caller).Append(')');
            try
            {
                using (_consoleLock.EnterScope())
                {
                    // colours only on a real terminal (see Program.Main)
                    if (Statics.UserInteractive)
                    {
                        Console.ForegroundColor = color;
                        Console.WriteLine(sb.ToString());
                        Console.ResetColor();
                    }
                    else
                    {
                        Console.WriteLine(sb.ToString());
                    }
                }
            }
            catch
            {
                // a closed console loses the line; the file still gets it
            }
        }

        /// <summary>
        /// Appends the queued lines to the current log file of this name
        /// (AppDataPath/name_yyyy-MM-dd_HH-mm-ss.json, a JSON array). A new file is started when
        /// the current one has reached Logging.MaxLogSize KB.
        /// </summary>
        public static async Task DumpToDisk(string name)
        {
            if (_pending.IsEmpty)
                return;
            await _fileLock.WaitAsync().ConfigureAwait(false);
            var batch = new List<Entry>();
            try
            {
                while (_pending.TryDequeue(out Entry e))
                    batch.Add(e);
                if (batch.Count == 0)
                    return;

                string dir = Statics.AppDataPath;
                Directory.CreateDirectory(dir);
                long max = Statics.GotConf ? Math.Max(1, Statics.Conf.Logging.MaxLogSize) * 1024L : 1000 * 1024L;
                if (!_files.TryGetValue(name, out string path) || !File.Exists(path) || new FileInfo(path).Length >= max)
                {
                    path = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".json");
                    _files[name] = path;
                }

                var sb = new StringBuilder();
                for (int i = 0; i < batch.Count; i++)
                {
                    if (i > 0)
                        sb.Append(",\n");
                    sb.Append(JsonSerializer.Serialize(batch[i]));
                }

                using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                {
                    // the file always ends in "]": that is overwritten and written again after the new lines
                    if (fs.Length > 1)
                    {
                        fs.Seek(-1, SeekOrigin.End);
                        sb.Insert(0, ",\n");
                    }
                    else
                    {
                        fs.SetLength(0);
                        sb.Insert(0, "[\n");
                    }
                    sb.Append("\n]");
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    await fs.WriteAsync(bytes).ConfigureAwait(false);
                    fs.SetLength(fs.Position);
                }
            }
            catch (Exception ex)
            {
                // put the lines back for the next try (they keep their order ahead of newer ones only
                // when nothing was logged meanwhile; the times tell)
                foreach (Entry e in batch)
                    _pending.Enqueue(e);
                WriteConsole(ConsoleColor.Red, "Error", "Logger", "Could not write the log file: " + ex.Message, nameof(DumpToDisk));
            }
            finally
            {
                _fileLock.Release();
            }
        }

        #region syslog

        private static UdpClient _syslog;
        private static string _syslogApp = "";
        private static int _syslogFacility;

        /// <summary>
        /// True while lines are sent to the syslog server set by InitializeSyslog.
        /// </summary>
        public static bool IsSyslogEnabled { get; set; }

        /// <summary>
        /// Sends every later line (RFC 5424 over UDP) to server:port with the given facility
        /// number (0-23) and app name.
        /// </summary>
        public static void InitializeSyslog(string server, int port, string facility, string appName)
        {
            IsSyslogEnabled = false;
            if (string.IsNullOrWhiteSpace(server))
            {
                LogError("Syslog server not set", null, false, nameof(InitializeSyslog));
                return;
            }
            try
            {
                if (!int.TryParse(facility, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fac) || fac < 0 || fac > 23)
                    fac = 1;
                var client = new UdpClient();
                client.Connect(server.Trim(), port > 0 ? port : 514);
                var old = Interlocked.Exchange(ref _syslog, client);
                old?.Dispose();
                _syslogFacility = fac;
                _syslogApp = string.IsNullOrWhiteSpace(appName) ? "-" : appName.Trim().Replace(' ', '_');
                IsSyslogEnabled = true;
                LogMessage("Syslog: " + server + ":" + port, null, nameof(InitializeSyslog));
            }
            catch (Exception ex)
            {
                LogException(ex, null, nameof(InitializeSyslog));
            }
        }

        private static void SendSyslog(int severity, string source, string message)
        {
            if (!IsSyslogEnabled)
                return;
            UdpClient client = _syslog;
            if (client == null)
                return;
            try
            {
                string host = Environment.MachineName;
                string msg = string.IsNullOrEmpty(source) ? message : source + ": " + message;
                string line = "<" + (_syslogFacility * 8 + severity).ToString(CultureInfo.InvariantCulture) + ">1 " +
                              DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + " " +
                              host + " " + _syslogApp + " " + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + " - - " + msg;
                byte[] data = Encoding.UTF8.GetBytes(line);
                client.Send(data, data.Length);
            }
            catch
            {
                // syslog is best effort: an unreachable server must not stop the log
            }
        }

        #endregion
    }
}
