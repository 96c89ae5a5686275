using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.SignalR;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        #region command results

        /// <summary>
        /// What a command handler gives back. A default (or parameterless) result is unhandled, so
        /// the dispatcher goes on to the next handler. SaveObjects asks the dispatcher to save the
        /// objects, ObjectsChanged to tell the clients that the object list changed.
        /// </summary>
        public readonly struct CommandResult
        {
            public bool Handled { get; }
            public string Response { get; }
            public bool SaveObjects { get; }
            public bool ObjectsChanged { get; }

            private CommandResult(string response, bool saveObjects, bool objectsChanged)
            {
                Handled = true;
                Response = response;
                SaveObjects = saveObjects;
                ObjectsChanged = objectsChanged;
            }

            public static CommandResult Unhandled => default;

            public static CommandResult Ok(string response, bool saveObjects, bool objectsChanged = false) => new CommandResult(response, saveObjects, objectsChanged);
        }

        private delegate Task<CommandResult> LoadHandler(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io);
        private delegate Task<CommandResult> SaveHandler(string command, JsonNode d, int oid, int ot, string lc, RTCSession session, IAgentControl io);

        // Handlers that read the command's query values; tried in this order.
        private static readonly LoadHandler[] LoadHandlers =
        {
            LoadStreaming, LoadPTZ, LoadAssistantRules, LoadStorage, LoadUsers,
            LoadActions, LoadDevices, LoadMedia, LoadServer, LoadLive, LoadSchedules, LoadAnalytics, LoadDiscovery
        };

        // Handlers that take the posted JSON; tried before the load handlers when the data parses.
        private static readonly SaveHandler[] SaveHandlers =
        {
            (c, d, oid, ot, lc, s, io) => Task.FromResult(SaveAnalytics(c, d, oid, ot, lc, s, io)),
            SaveRecording,
            (c, d, oid, ot, lc, s, io) => Task.FromResult(SaveStorage(c, d, oid, ot, lc, s, io)),
            (c, d, oid, ot, lc, s, io) => Task.FromResult(SaveUsers(c, d, oid, ot, lc, s, io)),
            SaveAI, SaveDevice, SaveUtility, SaveConfig
        };

        /// <summary>
        /// Runs one API command: the web server's command.jpg, the relay and the MCP client call
        /// it. The command goes to the save handlers when data is a JSON object, then to the load
        /// handlers, and last to the device commands of Statics.DoCommand. Returns the JSON reply.
        /// </summary>
        public static async Task<string> LoadJson(int oid, int ot, string lc, string cmd, string fullcmd, string data, RTCSession session = null)
        {
            string command = (cmd ?? "").Trim().ToLowerInvariant();
            lc = string.IsNullOrEmpty(lc) ? "en" : lc;
            fullcmd ??= "";
            data ??= "";
            IAgentControl io = Statics.GetControl(ot, oid);
            CommandResult r = default;
            try
            {
                if (command == "loadobjects")
                    return GetObjectsListJson();

                // Posted forms and settings are JSON objects; other data goes to the load handlers.
                if (GetJsonObject(data) is JsonObject d)
                {
                    foreach (var h in SaveHandlers)
                    {
                        r = await h(command, d, oid, ot, lc, session, io).ConfigureAwait(false);
                        if (r.Handled) break;
                    }
                }
                if (!r.Handled)
                {
                    foreach (var h in LoadHandlers)
                    {
                        r = await h(command, oid, ot, lc, fullcmd, data, session, io).ConfigureAwait(false);
                        if (r.Handled) break;
                    }
                }
                if (!r.Handled)
                {
                    var req = Statics.QueryTable.Parse(fullcmd);
                    var (res, _) = await Statics.DoCommand(command, (ObjectType)ot, oid.ToString(CultureInfo.InvariantCulture), req).ConfigureAwait(false);
                    return res;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, io, "LoadJson");
                return FormatResponse(ResponseErrorTemplate, ex.Message);
            }

            if (r.SaveObjects)
                Statics.SaveObjects(true);
            if (r.ObjectsChanged)
            {
                Statics.SetObjectsUpdated();
                CommsFlow.UpdateObjects();
            }
            return r.Response ?? ok;
        }

        #endregion

        #region templates and limits

        // One option of a select list, already in its final text: {0} text, {1} value (both JSON).
        internal static readonly string optionTemplate = "{{\"text\":{0},\"value\":{1},\"noTranslate\":true}},";
        // As optionTemplate, with a text the form translates.
        internal static readonly string optionTemplateTranslate = "{{\"text\":{0},\"value\":{1}}},";
        // {0} plain text, {1} number value, {2} the text again as its id.
        internal static readonly string optionTemplate1 = "{{\"text\":\"{0}\",\"value\":{1},\"id\":\"{2}\",\"noTranslate\":true}},";
        // {0} value, {1} the entry's id, {2} text to show (all JSON).
        internal static readonly string optionTemplateInfo = "{{\"text\":{2},\"value\":{0},\"type\":\"info\",\"data\":{1},\"noTranslate\":true}},";

        internal static readonly string ResponseErrorTemplate = "{{\"error\":{0}}}";
        internal static readonly string ResponseMessageTemplate = "{{\"message\":{0}}}";
        internal static readonly string commandError = "{{\"success\":false,\"error\":{0}}}";
        internal static readonly string commandStatus = "{{\"status\":{0}}}";
        internal static readonly string ok = "{\"status\":\"ok\"}";
        internal static readonly string close = "{\"actionResult\":\"close\"}";

        // Banners Statics.MergeBanner puts into a form; {0} is the message.
        internal static readonly string WarningBanner = "<div class=\"alert alert-warning mb-0\">{0}</div>";
        internal static readonly string FailedBanner = "<div class=\"alert alert-danger mb-0\">{0}</div>";

        // DateTime ticks of 1970-01-01, for epoch milliseconds.
        internal const long JsEpochTicks = 621355968000000000L;
        internal const int FilesLimit = 500;
        internal const int SnapshotsLimit = 500;
        internal const int PerFileOpLimit = 100;
        internal const int AssistantMaxWindowDays = 31;
        internal const long MaxResourceUploadBytes = 500L * 1024 * 1024;
        internal const long MaxConfigZipEntryBytes = 100L * 1024 * 1024;
        internal const long MaxConfigZipExtractedBytes = 500L * 1024 * 1024;
        // Tag given to the recording cut out of another.
        internal const string Cutting = "cut";
        // Recording tags that name what started a recording rather than what is in it.
        internal static readonly HashSet<string> TriggerTags = new(StringComparer.OrdinalIgnoreCase) { "alert", "trigger", "manual", "motion" };

        #endregion

        #region state

        private static HashSet<string> _ndiStreaming = new(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Threading.Lock _knownLock = new();
        private static readonly System.Timers.Timer _hookDebounce = CreateHookDebounce();
        private static readonly System.Timers.Timer _usbDebounce = CreateUsbDebounce();
        private static System.IO.FileSystemWatcher _devWatcher;
        private static CM_NOTIFY_CALLBACK _cmCallback;
        private static IntPtr _cmNotifyHandle;
        private static int _notifying;
        private static int _addingDiscovered;
        // Words in the names of software cameras ("dummy video device" is the loopback module's default name).
        private static readonly string[] _virtualDeviceNameHints = { "virtual", "dummy video device" };
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _loggedVirtualDevices = new();

        private static readonly object _grabLock = new();
        private static readonly Dictionary<int, GrabIndex> _grabIndexes = new();
        private static List<GrabEntry> _grabMerged;
        private static string _grabMergedKey;
        private static DateTime _grabMergedAt;
        private static readonly object _areaCacheLock = new();
        private static readonly List<(string Key, string Ticks, HashSet<long> Set, DateTime Stamp)> _areaCache = new();

        internal static Utilities.Discovery.NetworkScanner _scanner;

        /// <summary>
        /// The devices the running network scan has found; the scan's handler copies it into
        /// Statics.NetworkDeviceList when it finishes.
        /// </summary>
        public static List<ConfigurationData.device> ScanResults { get; set; } = new();

        #endregion

        #region request values and responses

        /// <summary>
        /// A response from a template with one JSON text slot. With lc the key is translated,
        /// without it the key is the text; token, when given, is replaced by value in the text.
        /// </summary>
        internal static string FormatResponse(string template, string key, string lc = null, string token = null, string value = null)
        {
            string text = lc != null ? LocRm.GetString(key, lc) : key;
            if (token != null)
                text = (text ?? "").Replace(token, value ?? "");
            return string.Format(template, JsonSerializer.Serialize(text ?? ""));
        }

        /// <summary>The posted data as JSON, or null when it is empty or not JSON.</summary>
        internal static JsonNode GetJsonObject(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return null;
            try
            {
                return JsonNode.Parse(data, null, FormOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        internal static int GetInt(string fullcmd, string name, int def)
        {
            return int.TryParse(Statics.GetVar(fullcmd, name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
        }

        internal static double GetDouble(string fullcmd, string name, double def)
        {
            return double.TryParse(Statics.GetVar(fullcmd, name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;
        }

        /// <summary>
        /// Decodes a base64 upload (a data: URI prefix is skipped). Throws when it is missing, not
        /// base64 or larger than max bytes; what names the upload in the message.
        /// </summary>
        internal static byte[] DecodeBase64Upload(string b64, long max, string what)
        {
            if (string.IsNullOrEmpty(b64))
                throw new InvalidOperationException(what + " is missing.");
            int comma = b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? b64.IndexOf(',') : -1;
            if (comma >= 0)
                b64 = b64.Substring(comma + 1);
            // Three bytes for every four characters, checked before decoding.
            if ((long)b64.Length / 4 * 3 > max + 3)
                throw new InvalidOperationException(what + " is too large.");
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(what + " is not valid base64.");
            }
            if (bytes.LongLength > max)
                throw new InvalidOperationException(what + " is too large.");
            return bytes;
        }

        #endregion
    }
}
