using ConfigurationData;
using AlmeLio.Enums;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Runs the server schedule (time-of-day triggers and actions) from the
    /// debug loop. Deviceless: only entries whose objecttypeid/objectid are 0
    /// fire here. Missed deviceless entries are replayed by <see cref="CatchUp"/>
    /// after a restart.
    /// </summary>
    public static class ServerScheduler
    {
        private static int _lastMinute = -1;
        private static int _sunDay = -1;
        internal static readonly TimeSpan MaxCatchUp = TimeSpan.FromDays(2);

        /// <summary>
        /// The deviceless schedule entries: objecttypeid=0 (none) and objectid=0.
        /// An entry added with its own owner id never runs here.
        /// </summary>
        private static IEnumerable<objectsScheduleEntry> Rows()
        {
            return Statics.Schedule
                .Where(s => s.objectid == 0 && s.objecttypeid == 0 && s.active)
                .ToList();
        }

        internal static bool Runs(objectsScheduleEntry en, DateTime day)
        {
            // A set date makes a one-off entry that ignores daysofweek.
            if (en.date > DateTime.MinValue)
                return en.date.DayOfYear == day.DayOfYear && en.date.Year == day.Year;
            // daysofweek is a comma list of DayOfWeek numbers, 0 = Sunday; null or empty never
            // matches.
            var days = (en.daysofweek ?? "").Split(',');
            return days.Contains(((int)day.DayOfWeek).ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Called once per debug-loop tick; fires entries due this minute.</summary>
        public static void Tick()
        {
            try
            {
                var now = DateTime.Now;
                int minute = now.Hour * 60 + now.Minute;
                // Several loop ticks can land in one minute; only the first one fires entries.
                if (minute == _lastMinute)
                    return;
                _lastMinute = minute;

                // Sun times are recomputed once per day, before entries are matched, so sun-linked
                // times reflect today.
                if (now.DayOfYear != _sunDay)
                    UpdateSunTimes();

                foreach (var en in Rows())
                {
                    // timetype 1/2 entries carry the sun-day minute the UI saved,
                    // which goes stale; time was re-stamped by UpdateSunTimes above.
                    if (en.time == minute && Runs(en, now))
                        Apply(en, runActions: true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the debug loop keeps ticking.
                Logger.LogException(ex, "ServerScheduler");
            }
        }

        /// <summary>
        /// Replays deviceless entries missed while the server was down, bounded by
        /// the last heartbeat and by <see cref="MaxCatchUp"/>.
        /// </summary>
        public static void CatchUp(DateTime? sinceUtc)
        {
            try
            {
                var now = DateTime.Now;
                UpdateSunTimes();

                var rows = Rows().ToList();
                if (rows.Count == 0)
                    return;

                bool bounded = sinceUtc.HasValue
                    && sinceUtc.Value > DateTime.MinValue
                    && now.ToUniversalTime() - sinceUtc.Value < MaxCatchUp;
                // With no usable heartbeat, or one older than MaxCatchUp, only today's entries
                // from midnight up to now are replayed.
                var since = bounded ? sinceUtc.Value.ToLocalTime() : now.Date;

                var fired = new List<(DateTime at, objectsScheduleEntry en)>();
                for (var day = since.Date; day <= now.Date; day = day.AddDays(1))
                {
                    foreach (var en in rows)
                    {
                        // Runs only compares dates; the wall-clock check below decides which
                        // past-day entries still fall in the window.
                        if (!Runs(en, day))
                            continue;
                        // time is minutes after midnight, e.g. 390 gives 06:30.
                        var at = day.AddMinutes(en.time);
                        // A bounded replay excludes the heartbeat minute itself, which already
                        // fired before the outage; an unbounded one starts at midnight and
                        // includes it.
                        if ((bounded ? at > since : at >= since) && at <= now)
                            fired.Add((at, en));
                    }
                }

                // Chronological order makes a later enable or disable of the same action win, e.g.
                // disable at 08:00 then enable at 09:00 leaves it active.
                foreach (var d in fired.OrderBy(d => d.at))
                    Apply(d.en, runActions: bounded); // windows only, never a stale pile-up

                if (fired.Count > 0)
                    Logger.LogMessage(
                        $"Server schedule catch-up: {fired.Count} entr{(fired.Count == 1 ? "y" : "ies")}"
                            + (bounded ? $" since {since:g}" : " (windows only)"),
                        null, "CatchUp");

                // Claim the current minute so the schedule's first tick cannot re-fire a
                // boundary the replay just covered.
                _lastMinute = now.Hour * 60 + now.Minute;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ServerScheduler");
            }
        }

        /// <summary>
        /// Computes sunrise/sunset for today and fills the sun-linked
        /// (timetype 1/2) server entries with concrete minutes.
        /// </summary>
        public static void UpdateSunTimes()
        {
            try
            {
                _sunDay = DateTime.Now.DayOfYear;

                // One computation per location, not per entry.
                var groups = Statics.Schedule
                    .Where(s => s.objectid == 0 && s.objecttypeid == 0 && s.timetype != 0)
                    .ToList()
                    .GroupBy(LocationFor);
                foreach (var group in groups)
                {
                    var (rise, set) = ScheduleController.SunTimes(group.Key);
                    ScheduleController.ApplySunTimes(group, rise, set);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ServerScheduler");
            }
        }

        /// <summary>
        /// A schedule row's location: its server action's scope when that names
        /// one, otherwise the first location that has coordinates.
        /// </summary>
        public static int LocationFor(objectsScheduleEntry row) =>
            LocationFor(Statics.Actions.FirstOrDefault(p => p.ident == row.parameter)?.scope);

        /// <summary>
        /// Same rule, from a scope directly.
        /// </summary>
        public static int LocationFor(string scope)
        {
            if (!string.IsNullOrEmpty(scope) &&
                scope.StartsWith("location:", StringComparison.OrdinalIgnoreCase))
            {
                // 9 is the length of "location:", so "location: Yard" yields "Yard".
                var name = scope.Substring(9).Trim();
                int named = Statics.Locations.FindIndex(l =>
                    string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase));
                if (named >= 0)
                    return named;
            }
            // First location that has coordinates.
            return Statics.Locations.FindIndex(l => (l.latlng ?? "").Split(',').Length == 2);
        }

        /// <summary>
        /// Performs an entry's action when it fires: profile on/off, or runs
        /// its server action. Device-bound behaviour stays with each UI.
        /// </summary>
        internal static void Apply(objectsScheduleEntry en, bool runActions)
        {
            var preset = Statics.Actions.FirstOrDefault(p => p.ident == en.parameter);
            // An entry whose parameter names no action does nothing.
            if (preset == null)
                return;

            switch ((ScheduleActionTypes)en.typeid)
            {
                case ScheduleActionTypes.EnableAction:
                    preset.active = true;
                    // Enabling a per-window action resets its run count so the new window starts
                    // fresh.
                    if (preset.perwindow)
                        preset.runcount = 0;
                    break;
                case ScheduleActionTypes.DisableAction:
                    preset.active = false;
                    break;
                case ScheduleActionTypes.RunAction:
                    // False during an unbounded catch-up, when only state changes are applied.
                    if (runActions)
                        AlertProcessor.RunDeviceless(preset);
                    break;
            }
        }
    }
}
