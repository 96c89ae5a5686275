/*
 * Emails dashboard reports on a daily or weekly schedule, and on demand. A one-minute timer starts
 * a sweep on a background task, and a flag keeps two sweeps from overlapping. Each sweep reads the
 * saved dashboards, works out each one's current period, and skips any dashboard whose period is
 * already recorded as done in the JSON state file. Recipients that failed are held in an in-memory
 * pending map with an attempt count and a retry time, so later attempts go only to those
 * addresses. SendNow shares the Send path, which builds one mail and sends it to each recipient
 * separately.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.Analytics
{
    internal static class AnalyticsReports
    {
        internal const int MaxAttempts = 6;     // then the period is abandoned and the schedule moves on
        internal const double RetryMinutes = 10.0;  // between send attempts for one period

        /// <summary>
        /// Sweeps return at once until five minutes past local midnight.
        /// </summary>
        static readonly TimeSpan NotBefore = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Created lazily under Sync, so repeated Start calls create only one timer.
        /// </summary>
        static System.Threading.Timer _timer;
        // Ticked once a minute, forever - a period that the mail keeps refusing is retried every
        // ten minutes instead of being retried on every tick.
        static readonly object Sync = new object();
        /// <summary>
        /// Keyed by dashboard id. This map is not persisted, so after a restart the attempt counts
        /// are gone and all recipients are tried again.
        /// </summary>
        static readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// <summary>
        /// 0 means idle and 1 means a sweep is running; it is only changed through
        /// Interlocked.Exchange.
        /// </summary>
        static int _busy;   // the same sweep never runs twice at the same time

        /// <summary>
        /// Maps each dashboard id to its last completed run, stored as "every:key".
        /// </summary>
        public static string StatePath { get { return Path.Combine(Statics.AppDataPath, "XML", "analytics-reports-state.json"); } }

        // ========== Scheduling ==========
        public static void Start()
        {
            lock (Sync)
            {
                if (_timer == null)
                {
                    // The due time and the period are both 60000 ms, so the first sweep comes one
                    // minute after Start.
                    _timer = new System.Threading.Timer(OnTimer, null, 60000, 60000);
                }
            }
        }

        static void OnTimer(object a)
        {
            // Exchange returns the previous value. A 1 means a sweep is still running, and this
            // tick is dropped rather than queued.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                return;     // the previous tick is still at it
            }
            // The finally releases _busy whether the sweep succeeds or throws; without it, every
            // later tick would return at the check above.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SendDue(DateTime.Now).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "Analytics email reports");
                }
                finally
                {
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }

        ///<summary>Send whatever the schedule says is due - internal so a test can drive it with
        ///an arbitrary "now" instead of waiting for the clock.</summary>
        internal static async Task SendDue(DateTime nowLocal)
        {
            if (!AnalyticsRunner.Allowed || Statics.ShuttingDown || nowLocal.TimeOfDay < NotBefore)
            {
                return;
            }
            // A missing or non-array "dashboards" entry means there is nothing to send. A parse
            // failure propagates to the catch in OnTimer.
            JsonArray dashboards = AnalyticsReportMail.Child(JsonNode.Parse(AnalyticsDashboards.Load()), "dashboards") as JsonArray;
            if (dashboards == null)
            {
                return;
            }
            // Read once per sweep and shared by all dashboards; each Done rewrites the whole file.
            JsonObject state = ReadState();
            foreach (JsonNode n in dashboards)
            {
                JsonObject dash = n as JsonObject;
                if (dash == null)
                {
                    continue;
                }
                JsonNode email = AnalyticsReportMail.Child(dash, "email");
                string id = AnalyticsReportMail.Text(dash["id"]);
                string every = AnalyticsReportMail.Text(AnalyticsReportMail.Child(email, "every"));
                string to = AnalyticsReportMail.Recipients(AnalyticsReportMail.Text(AnalyticsReportMail.Child(email, "to")));
                if (id == "" || to == "" || (every != "daily" && every != "weekly"))
                {
                    continue;
                }
                (string key, DateTime from, DateTime until) = AnalyticsReportMail.Period(every == "weekly", nowLocal);
                // Combines schedule and period key, e.g. "daily:" plus the key. A stored value
                // equal to this means this period already went out.
                string run = every + ":" + key;
                string done = AnalyticsReportMail.Text(state[id]);
                if (done == run)
                {
                    continue;
                }
                // Any stored value without the current schedule's prefix lands here. The current
                // period is then recorded without sending anything.
                if (!done.StartsWith(every + ":", StringComparison.Ordinal))
                {
                    Done(state, id, run);       // switched between daily and weekly: the old period already went out
                    continue;
                }
                // A pending entry left from an earlier period is ignored, so a new period starts
                // with all recipients and an attempt count of 0.
                Pending owed = _pending.TryGetValue(id, out var o) && o.Run == run ? o : null;
                if (owed != null && nowLocal < owed.NextAt)
                {
                    continue;                   // its retry time has not come round
                }
                string failed;
                try
                {
                    // On a retry, only the recipients that failed last time are sent to.
                    failed = await Send(dash, owed != null ? owed.To : to, from, until).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "Analytics email report for dashboard \"" + AnalyticsReportMail.Text(dash["name"]) + "\"");
                    // An exception counts as every targeted recipient failing.
                    failed = owed != null ? owed.To : to;
                }
                if (failed == "")
                {
                    Done(state, id, run);
                    continue;
                }
                // Example: the first failure gives tried=1 and a retry no sooner than ten minutes
                // later. The sixth failure reaches MaxAttempts, and the period is closed with the
                // failed addresses logged.
                int tried = (owed != null ? owed.Attempts : 0) + 1;
                if (tried >= MaxAttempts)
                {
                    Logger.LogError("Analytics: giving up emailing dashboard \"" + AnalyticsReportMail.Text(dash["name"]) + "\" to " + failed + " after " + tried.ToString(CultureInfo.InvariantCulture) + " attempts");
                    Done(state, id, run);
                    continue;
                }
                // Replaces any earlier entry for this id. The retry fires on the first tick at or
                // after NextAt.
                _pending[id] = new Pending { Run = run, To = failed, Attempts = tried, NextAt = nowLocal.AddMinutes(RetryMinutes) };
            }
        }

        /// <summary>
        /// Records the run, drops any pending retry and persists at once, so a restart does not
        /// send that period again.
        /// </summary>
        static void Done(JsonObject state, string id, string run)
        {
            state[id] = run;
            _pending.Remove(id);
            WriteState(state);
        }

        ///<summary>Send one dashboard's report straight away.</summary>
        ///<param name="to">replacement recipients, empty to use the ones saved with the dashboard</param>
        ///<param name="every">"daily", "weekly" or empty - overrides the saved schedule.</param>
        public static async Task<string> SendNow(string dashboardId, string to, string every)
        {
            // When several dashboards share the id, the last match wins. SendNow never touches the
            // state file or _pending, so a manual send leaves the scheduled run unaffected.
            JsonObject dash = null;
            if (AnalyticsReportMail.Child(JsonNode.Parse(AnalyticsDashboards.Load()), "dashboards") is JsonArray list)
            {
                foreach (JsonNode n in list)
                {
                    if (n is JsonObject o && AnalyticsReportMail.Text(o["id"]) == dashboardId)
                    {
                        dash = o;
                    }
                }
            }
            if (dash == null || string.IsNullOrEmpty(dashboardId))
            {
                return "{\"error\":\"unknown dashboard\"}";
            }
            JsonNode email = AnalyticsReportMail.Child(dash, "email");
            // A non-blank "to" replaces the saved recipients; a blank or whitespace value falls
            // back to them.
            string address = AnalyticsReportMail.Recipients(string.IsNullOrWhiteSpace(to) ? AnalyticsReportMail.Text(AnalyticsReportMail.Child(email, "to")) : to);
            if (address == "")
            {
                return "{\"error\":\"no address\"}";
            }
            // Any value other than "weekly" produces the daily period.
            if (string.IsNullOrEmpty(every))
            {
                every = AnalyticsReportMail.Text(AnalyticsReportMail.Child(email, "every"));
            }
            (_, DateTime from, DateTime until) = AnalyticsReportMail.Period(every == "weekly", DateTime.Now);
            string failed = await Send(dash, address, from, until).ConfigureAwait(false);
            // Serialize escapes the addresses as a JSON string value.
            return failed == "" ? "{\"sent\":true,\"to\":" + JsonSerializer.Serialize(address) + "}" : "{\"error\":\"not sent\",\"to\":" + JsonSerializer.Serialize(failed) + "}";
        }

        /// <summary>
        /// Builds the mail once and sends it to each recipient. It returns the failed addresses
        /// joined with ';', or "" when all were delivered, which is what SendDue tests for.
        /// </summary>
        static async Task<string> Send(JsonObject dash, string to, DateTime from, DateTime until)
        {
            // The report's language is the agent's (the mail has no one logged on until it is
            // clicked), so every string that leaves here is ours rather than some random locale's.
            string lc = Statics.Conf.Language;
            // Uses the application's culture when one is set, otherwise the thread's current
            // culture.
            CultureInfo culture = Statics.Culture ?? CultureInfo.CurrentCulture;
            string translate(string key, string english) { return LocRm.GetString(key, lc, english); }
            long fromMs = LocalMs(from), untilMs = LocalMs(until);
            // The UTC offset in minutes at the start of the period, e.g. 60 for UTC+1.
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(from).TotalMinutes;
            string period = AnalyticsReportMail.PeriodText(from, until, culture);
            JsonObject counters = null;
            // If the counters cannot be parsed, null is passed on to Build.
            try { counters = JsonNode.Parse(AnalyticsCounters.Load()) as JsonObject; } catch { }

            // A report may carry its own period; its text is only given when it differs from
            // the mail's period.
            (long from, long until, string of)? ownPeriod(JsonObject report)
            {
                (DateTime from, DateTime until)? own = AnalyticsReportMail.OwnPeriod(report?["ctx"], until);
                // Returns null when the report has no period of its own.
                if (own == null)
                {
                    return null;
                }
                (DateTime f, DateTime u) = own.Value;
                // The text is empty when the report's period equals the mail's own period.
                return (LocalMs(f), LocalMs(u), f == from && u == until ? "" : AnalyticsReportMail.PeriodText(f, u, culture));
            }

            // The explicit cast gives the local function the delegate type that Build expects.
            AnalyticsReportMail.Result mail = await AnalyticsReportMail.Build(dash, fromMs, untilMs, offset, period, AnalyticsStore.Instance, counters, translate, CameraName, AnalyticsReference.HeatJpeg, AnalyticsReference.PathsJpeg, culture, (Func<JsonObject, (long from, long until, string of)?>)ownPeriod, AnalyticsSales.Instance.Find).ConfigureAwait(false);
            // Flattened once and shared by every recipient's send.
            List<(string Cid, byte[] Jpeg)> pictures = mail.Pictures.Select(p => (p.ContentId, p.Jpeg)).ToList();

            // The address carries ';' between several recipients, and each is sent on its own.
            string subject = translate("analyticsreport.subject", "Analytics report") + ": " + AnalyticsReportMail.Text(dash["name"]) + " - " + period;
            List<string> failed = new List<string>();
            // Empty pieces, e.g. from "a;;b", are dropped.
            foreach (string piece in to.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!await WsWrapper.SendReportAsync(piece, subject, mail.Html, pictures).ConfigureAwait(false))
                {
                    failed.Add(piece);
                }
            }

            // Uses the same split as the sending loop, so every copy of a failed address is left
            // out.
            string delivered = string.Join(";", to.Split(';', StringSplitOptions.RemoveEmptyEntries).Where(a => !failed.Contains(a)));
            if (delivered != "")
            {
                Logger.LogMessage("Analytics: emailed dashboard \"" + AnalyticsReportMail.Text(dash["name"]) + "\" (" + period + ") to " + delivered, null, "Send");
            }
            return string.Join(";", failed);
        }

        /// <summary>
        /// Treats the value as local wall-clock time whatever its Kind. Example: midnight at UTC+2
        /// becomes 22:00 UTC of the previous day, in Unix milliseconds.
        /// </summary>
        static long LocalMs(DateTime localMidnight)
        {
            DateTime d = DateTime.SpecifyKind(localMidnight, DateTimeKind.Unspecified);
            return new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Returns the name of the first camera whose analytics ident matches, or null if none
        /// does. Build uses it to look up camera names.
        /// </summary>
        internal static string CameraName(string ident)
        {
            foreach (ConfigurationData.objectsCamera cam in Statics.Cameras)
            {
                if (cam?.analytics?.ident == ident)
                {
                    return cam.name;
                }
            }
            return null;
        }

        // ========== State ==========
        sealed class Pending
        {
            /// <summary>
            /// Run is the period being retried and To holds the addresses still owed it.
            /// </summary>
            public string Run, To;
            /// <summary>
            /// The number of failed attempts so far, compared against MaxAttempts.
            /// </summary>
            public int Attempts;
            /// <summary>
            /// The earliest sweep time at which the next attempt may happen.
            /// </summary>
            public DateTime NextAt;
        }

        /// <summary>
        /// A missing, unreadable or non-object file gives an empty object. Read errors are logged
        /// rather than thrown.
        /// </summary>
        static JsonObject ReadState()
        {
            try
            {
                string path = StatePath;
                if (File.Exists(path))
                {
                    if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject state)
                    {
                        return state;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Analytics email report state could not be read");
            }
            return new JsonObject();
        }

        /// <summary>
        /// Writes to a temporary file and then moves it over the target, so an interrupted write
        /// leaves the old file whole.
        /// </summary>
        static void WriteState(JsonObject state)
        {
            try
            {
                string path = StatePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, state.ToJsonString(), new UTF8Encoding(false));
                File.Move(tmp, path, true);
            }
            catch (Exception e)
            {
                // A failed save is only logged. The next sweep rereads the file and will not see
                // this run.
                Logger.LogException(e, "Analytics email report state could not be saved");
            }
        }
    }
}
