using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.AI;
using AlmeLio.Objects;
using AlmeLio.SignalR;
using AlmeLio.Utilities;
using ConfigurationData;
using Emgu.CV;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Runs the actions (objects actions list) of device events: which actions apply to an event
    /// on a device, and running their tasks in order (messages, web calls, MQTT, recording,
    /// switching devices, profiles, arming, waiting, logging). Template tokens in the task
    /// parameters are filled in by Merge.
    /// </summary>
    public static class AlertProcessor
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The tokens a task message may hold, for the action editor.</summary>
        public const string TaskTagsList = "{NAME} {TAGS} {MSG} {AI} {EVENT} {TIME} {DATE} {SERVER} {ID} {TYPE} {LOCATION} {GROUP} {FILENAME} {RECORDED} {PLUGIN}";

        /// <summary>True for an action that belongs to no single device (a scope or system rule).</summary>
        public static bool IsDeviceless(objectsActionsEntry a)
        {
            return a != null && a.objectid == 0 && a.objecttypeid == 0;
        }

        /// <summary>
        /// True when a scope ("all", "group:name", "location:name") covers the device; "system"
        /// and an empty scope cover none.
        /// </summary>
        public static bool ScopeCovers(string scope, IAgentControl c)
        {
            if (c == null || string.IsNullOrEmpty(scope) || scope == "system")
                return false;
            if (scope == "all")
                return true;
            if (scope.StartsWith("group:", StringComparison.Ordinal))
            {
                string g = scope.Substring(6).Trim();
                return (c.AccessGroups ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Contains(g, StringComparer.OrdinalIgnoreCase);
            }
            if (scope.StartsWith("location:", StringComparison.Ordinal))
            {
                string l = scope.Substring(9).Trim();
                var locs = Statics.Locations;
                return c.LocationIndex > -1 && c.LocationIndex < locs.Count && string.Equals(locs[c.LocationIndex].name, l, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>True when the action is the device's own, or a scope action covering it.</summary>
        public static bool AppliesTo(objectsActionsEntry a, IAgentControl c)
        {
            if (a == null || c == null)
                return false;
            if (IsDeviceless(a))
                return ScopeCovers(a.scope, c);
            return a.objecttypeid == c.ObjectTypeID && a.objectid == c.ObjectID;
        }

        /// <summary>True while the action may run: switched on, not expired, not past its run limit.</summary>
        private static bool Live(objectsActionsEntry a)
        {
            if (!a.active)
                return false;
            if (a.expires > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > a.expires)
                return false;
            if (a.maxruns > 0 && a.runcount >= a.maxruns)
                return false;
            return true;
        }

        /// <summary>The actions to run for an event on a device (AI-gated ones excluded: see GatedActions).</summary>
        public static List<objectsActionsEntry> ActionList(string mode, IAgentControl io)
        {
            if (string.IsNullOrEmpty(mode) || io == null)
                return new List<objectsActionsEntry>();
            return Statics.Actions.ToList()
                .Where(a => !a.gated && string.Equals(a.mode, mode, StringComparison.OrdinalIgnoreCase) && Live(a) && AppliesTo(a, io))
                .ToList();
        }

        /// <summary>The AI-gated actions of a rule that apply to the device.</summary>
        public static List<objectsActionsEntry> GatedActions(string rule, IAgentControl io)
        {
            return Statics.Actions.ToList()
                .Where(a => a.gated && string.Equals(a.rule, rule, StringComparison.Ordinal) && Live(a) && AppliesTo(a, io))
                .ToList();
        }

        /// <summary>Runs an action that has no device: a system action once, a scope action on every device it covers.</summary>
        public static void RunDeviceless(objectsActionsEntry a)
        {
            if (a == null)
                return;
            if (string.IsNullOrEmpty(a.scope) || a.scope == "system")
            {
                AlertTask(new List<objectsActionsEntry> { a }, a.mode ?? "", "", "", "", null);
                return;
            }
            foreach (var c in Statics.Controls.ToList().Where(c => ScopeCovers(a.scope, c)))
                AlertTask(new List<objectsActionsEntry> { a }, a.mode ?? "", "", "", "", c);
        }

        private static readonly Dictionary<string, DateTime> LastRun = new Dictionary<string, DateTime>();

        /// <summary>
        /// Runs the tasks of the actions in the background, each action's tasks in order. An
        /// action with a repeat timeout (seconds) is skipped while it ran more recently than that
        /// on the device, unless force is set.
        /// </summary>
        public static void AlertTask(List<objectsActionsEntry> actions, string reason, string msg, string tags, string aijson, IAgentControl io,
            IAgentControl source = null, string filename = "", List<AlertTag> alertTags = null, int? alertId = null, bool force = false,
            string trackedZones = null, Mat processedFrame = null)
        {
            if (actions == null || actions.Count == 0)
                return;
            var run = new List<objectsActionsEntry>();
            lock (LastRun)
            {
                foreach (var a in actions)
                {
                    string key = a.ident + "|" + (io == null ? "" : io.ObjectTypeID + ":" + io.ObjectID);
                    if (!force && a.repeattimeout > 0 && LastRun.TryGetValue(key, out var last) && (DateTime.UtcNow - last).TotalSeconds < a.repeattimeout)
                        continue;
                    LastRun[key] = DateTime.UtcNow;
                    if (a.maxruns > 0)
                    {
                        a.runcount++;
                        Statics.SaveObjectsSchedule();
                    }
                    run.Add(a);
                }
            }
            if (run.Count == 0)
                return;
            // the alert's picture for the tasks that send one (email, push, web call)
            byte[] jpeg = null;
            if (processedFrame != null && !processedFrame.IsEmpty)
            {
                try
                {
                    jpeg = Imaging.Encoder.EncodeStatic(processedFrame);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, io, nameof(AlertTask));
                }
            }
            string tagText = tags;
            if (string.IsNullOrEmpty(tagText) && alertTags != null && alertTags.Count > 0)
                tagText = string.Join(",", alertTags.Select(t => t.ToString()).Distinct());

            _ = Task.Run(async () =>
            {
                foreach (var a in run)
                {
                    foreach (var e in a.actionEntries ?? new List<objectsActionsEntryEntry>())
                    {
                        try
                        {
                            await RunEntry(e, reason, msg, tagText, aijson, io, filename, jpeg).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, io, "Action " + e.type);
                        }
                    }
                }
            });
        }

        private static IAgentControl Target(string param, IAgentControl io)
        {
            if (string.IsNullOrEmpty(param) || param == "-1,-1")
                return io;
            return Helper.GetControlFromArray(param.Split(','), io);
        }

        private static bool IsTrue(string v) => v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

        private static async Task RunEntry(objectsActionsEntryEntry e, string reason, string msg, string tags, string aijson, IAgentControl io, string filename, byte[] jpeg)
        {
            string M(string template, bool urlEncode = false) => Merge(template, io, msg, tags, urlEncode, aijson, filename, "", "", reason);
            switch ((e.type ?? "").ToUpperInvariant())
            {
                case "E":
                case "EMP4":
                    {
                        string subject = string.IsNullOrEmpty(e.param3) ? Statics.Conf.MailAlertSubject : e.param3;
                        string body = string.IsNullOrEmpty(e.param4) ? Statics.Conf.MailAlertBody : e.param4;
                        if (!Statics.Conf.UseSMTP)
                        {
                            Logger.LogWarning("Email action skipped: SMTP is not configured", io, nameof(AlertTask));
                            break;
                        }
                        var attach = new List<byte[]>();
                        var names = new List<string>();
                        int.TryParse(e.param2, out int images);
                        if (images > 0 && jpeg != null)
                        {
                            attach.Add(jpeg);
                            names.Add("alert.jpg");
                        }
                        if (!Mailer.Send(Statics.Conf.SMTPSSL, e.param1, M(subject), M(body), attach, names, out string error))
                            Logger.LogError("Email to " + e.param1 + " failed: " + error, io, false, nameof(AlertTask));
                        break;
                    }
                case "PM":
                    if (io != null && CommsFlow.SendPushEvents)
                        await CommsFlow.SendEvent(reason, io, jpeg != null && IsTrue(e.param2) ? Convert.ToBase64String(jpeg) : "", "", M(e.param1), "Alert", true).ConfigureAwait(false);
                    else
                        Logger.LogWarning("Push notification skipped: no account connection", io, nameof(AlertTask));
                    break;
                case "URL":
                    await CallUrl(e, M, jpeg, io).ConfigureAwait(false);
                    break;
                case "MQTT":
                    MQTT.MQTTGateway.Send(M(e.param1), M(e.param2), IsTrue(e.param3));
                    break;
                case "LOG":
                    Logger.LogMessage(M(e.param1), io, nameof(AlertTask));
                    break;
                case "D":
                    if (int.TryParse(e.param1, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) && seconds > 0)
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(seconds, 900))).ConfigureAwait(false);
                    break;
                case "ARM":
                    Statics.Armed = true;
                    break;
                case "DISARM":
                    Statics.Armed = false;
                    break;
                case "SWP":
                    if (int.TryParse(e.param1, NumberStyles.Integer, CultureInfo.InvariantCulture, out int profile))
                        Statics.ApplyProfile(profile);
                    break;
                case "S":
                    {
                        string file = Path.Combine(Statics.AppDataPath, "sounds", Path.GetFileName(e.param1 ?? ""));
                        Callbacks.PlaySound?.Invoke(io, new Callbacks.MessageEventArgs(file));
                        break;
                    }
                case "EXE":
                    RunCommandFile(e.param1, M(e.param2), IsTrue(e.param3), io);
                    break;
                default:
                    RunDeviceTask(e, M, io, tags, reason);
                    break;
            }
        }

        private static void RunDeviceTask(objectsActionsEntryEntry e, Func<string, bool, string> m, IAgentControl io, string tags, string reason)
        {
            string type = (e.type ?? "").ToUpperInvariant();
            var t = Target(type == "T" ? e.param2 : e.param1, io);
            if (t == null)
            {
                Logger.LogWarning("Action " + type + ": no device", io, nameof(AlertTask));
                return;
            }
            switch (type)
            {
                case "TRGR":
                    int.TryParse(e.param2, out int secs);
                    t.TriggerRecording(secs, tags);
                    break;
                case "STARTR":
                    t.RecordSwitch(true, tags);
                    break;
                case "STOPR":
                    t.RecordSwitch(false);
                    break;
                case "TA":
                    _ = t.DoAlert("alert", tags, "", "", "", io);
                    break;
                case "T":
                    t.SetTags(m(e.param1, false));
                    break;
                case "SOO":
                    t.Enable();
                    break;
                case "SOF":
                    t.Disable();
                    break;
                case "EAL":
                    t.Alerts = true;
                    break;
                case "DAL":
                    t.Alerts = false;
                    break;
                case "EDT":
                    t.Detect = true;
                    break;
                case "DDT":
                    t.Detect = false;
                    break;
                case "TP" when t is Camera photoCam:
                    photoCam.SaveFrame(tags, false);
                    break;
                case "TOBJECT" when t is Camera objCam:
                    objCam.TriggerObject();
                    break;
                case "TFACE" when t is Camera faceCam:
                    faceCam.TriggerFace();
                    break;
                case "TLPR" when t is Camera lprCam:
                    lprCam.TriggerLPR();
                    break;
                case "TASKAI" when t is Camera aiCam:
                    aiCam.AskAI();
                    break;
                default:
                    if (!t.RunTask(type))
                        Logger.LogWarning("Action " + type + " is not available on this server", t, nameof(AlertTask));
                    break;
            }
        }

        private static async Task CallUrl(objectsActionsEntryEntry e, Func<string, bool, string> m, byte[] jpeg, IAgentControl io)
        {
            string url = m(e.param1, true);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                Logger.LogError("Action URL is not valid: " + url, io, false, nameof(AlertTask));
                return;
            }
            string method = string.IsNullOrWhiteSpace(e.param4) ? "GET" : e.param4.Trim().ToUpperInvariant();
            using var req = new HttpRequestMessage(new HttpMethod(method), uri);
            if (!string.IsNullOrEmpty(e.param3))
                req.Headers.TryAddWithoutValidation("Authorization", e.param3);
            foreach (var line in (e.param6 ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                int c = line.IndexOf(':');
                if (c > 0)
                    req.Headers.TryAddWithoutValidation(line.Substring(0, c).Trim(), line.Substring(c + 1).Trim());
            }
            int.TryParse(e.param2, out int images);
            if (images > 0 && jpeg != null && method != "GET")
            {
                var form = new MultipartFormDataContent();
                if (!string.IsNullOrEmpty(e.param5))
                    form.Add(new StringContent(m(e.param5, false)), "body");
                form.Add(new ByteArrayContent(jpeg), "image", "image.jpg");
                req.Content = form;
            }
            else if (!string.IsNullOrEmpty(e.param5) && method != "GET")
            {
                req.Content = new StringContent(m(e.param5, false), Encoding.UTF8, e.param5.TrimStart().StartsWith('{') ? "application/json" : "text/plain");
            }
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                Logger.LogWarning($"Action URL {uri.Host} answered {(int)resp.StatusCode}", io, nameof(AlertTask));
        }

        private static void RunCommandFile(string file, string args, bool noWindow, IAgentControl io)
        {
            string name = Path.GetFileName(file ?? "");
            string path = Path.Combine(Statics.AppDataPath, "Commands", name);
            if (name.Length == 0 || !File.Exists(path))
            {
                Logger.LogError("Command file not found: " + name, io, false, nameof(AlertTask));
                return;
            }
            var psi = new ProcessStartInfo(path, args ?? "") { UseShellExecute = false, CreateNoWindow = noWindow, WorkingDirectory = Path.GetDirectoryName(path) };
            using (Process.Start(psi))
            {
            }
        }

        /// <summary>
        /// Fills the tokens of a message template for an event on a device ({NAME}, {TAGS},
        /// {MSG}, {AI}, {EVENT}, {TIME}, {DATE}, {SERVER}, {ID}, {TYPE}, {LOCATION}, {GROUP},
        /// {FILENAME}, {RECORDED}, {PLUGIN}); values are URL-encoded for a URL template.
        /// </summary>
        public static string Merge(string template, IAgentControl io, string msg, string tags, bool urlEncode, string aijson, string filename,
            string recorded, string plugin, string eventType)
        {
            if (string.IsNullOrEmpty(template))
                return template ?? "";
            string E(string v) => urlEncode ? WebUtility.UrlEncode(v ?? "") : v ?? "";
            var now = DateTime.Now;
            var culture = Statics.Culture ?? CultureInfo.InvariantCulture;
            string location = "";
            if (io != null && io.LocationIndex > -1 && io.LocationIndex < Statics.Locations.Count)
                location = Statics.Locations[io.LocationIndex].name;
            var sb = new StringBuilder(template);
            sb.Replace("{NAME}", E(io?.ObjectName))
              .Replace("{TAGS}", E(tags))
              .Replace("{MSG}", E(msg))
              .Replace("{AI}", E(AIText(aijson)))
              .Replace("{EVENT}", E(eventType))
              .Replace("{TIME}", E(now.ToString("T", culture)))
              .Replace("{DATE}", E(now.ToString("d", culture)))
              .Replace("{SERVER}", E(Statics.Conf.MachineName))
              .Replace("{ID}", E(io?.ObjectID.ToString(CultureInfo.InvariantCulture)))
              .Replace("{TYPE}", E(io?.DeviceType))
              .Replace("{LOCATION}", E(location))
              .Replace("{GROUP}", E(io?.AlertGroup))
              .Replace("{FILENAME}", E(Path.GetFileName(filename ?? "")))
              .Replace("{RECORDED}", E(recorded))
              .Replace("{PLUGIN}", E(plugin));
            return sb.ToString();
        }

        /// <summary>The readable text of an AI reply (its description or text field, else the reply as it is).</summary>
        private static string AIText(string aijson)
        {
            if (string.IsNullOrWhiteSpace(aijson))
                return "";
            try
            {
                var o = Json.Parse(aijson) as System.Text.Json.Nodes.JsonObject;
                foreach (string k in new[] { "description", "text", "message", "result" })
                {
                    var v = o?[k];
                    if (v != null && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        return v.ToString();
                }
            }
            catch (System.Text.Json.JsonException)
            {
                return aijson;
            }
            return "";
        }
    }
}
