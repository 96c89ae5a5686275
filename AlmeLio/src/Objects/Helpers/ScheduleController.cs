using System.Globalization;
using System.Text.Json;
using AlmeLio.Enums;
using AlmeLio.Utilities;
using ConfigurationData;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// A device's schedule: the entries of the server schedule that name this device, fired at
    /// their minute while the device's schedule is on, replayed after a restart, and kept in step
    /// with sunrise and sunset. Also the sun times and schedule descriptions shared with the server
    /// schedule.
    /// </summary>
    public class ScheduleController
    {
        /// <summary>
        /// Sunrise and sunset used where a location has no coordinates, in minutes after midnight.
        /// </summary>
        private const int DefaultSunrise = 6 * 60, DefaultSunset = 18 * 60;

        private readonly IAgentControl _ctrl;
        private int _lastMinute = -1;
        private int _sunDay = -1;

        public ScheduleController(IAgentControl ctrl)
        {
            _ctrl = ctrl;
        }

        /// <summary>
        /// The server schedule entries that belong to this device.
        /// </summary>
        public List<objectsScheduleEntry> Schedule =>
            Statics.Schedule.Where(s => s.objectid == _ctrl.ObjectID && s.objecttypeid == _ctrl.ObjectTypeID).ToList();

        public bool ActiveEntry(objectsScheduleEntry entry) =>
            entry.active && entry.objectid == _ctrl.ObjectID && entry.objecttypeid == _ctrl.ObjectTypeID;

        /// <summary>
        /// The device's schedule switch, stored in its settings.
        /// </summary>
        public bool ScheduleActive
        {
            get => _ctrl switch
            {
                Camera c => c.CameraObject.settings.schedule,
                Microphone m => m.MicrophoneObject.settings.schedule,
                _ => false
            };
            set
            {
                switch (_ctrl)
                {
                    case Camera c:
                        c.CameraObject.settings.schedule = value;
                        break;
                    case Microphone m:
                        m.MicrophoneObject.settings.schedule = value;
                        break;
                }
                Statics.SaveObjectsSchedule();
            }
        }

        /// <summary>
        /// Forgets the minute last fired and recomputes the sun times, so edited entries apply.
        /// </summary>
        public void ReloadSchedule()
        {
            _lastMinute = -1;
            UpdateSunRiseSchedule();
        }

        /// <summary>
        /// Fills the sunrise and sunset entries of this device with today's minutes.
        /// </summary>
        public void UpdateSunRiseSchedule()
        {
            _sunDay = DateTime.Now.DayOfYear;
            var rows = Schedule.Where(s => s.timetype != 0).ToList();
            if (rows.Count == 0)
                return;
            var (rise, set) = SunTimes(_ctrl.LocationIndex);
            ApplySunTimes(rows, rise, set);
        }

        /// <summary>
        /// Called on each housekeeping tick: fires the active entries due this minute.
        /// </summary>
        public Task CheckSchedule()
        {
            try
            {
                var now = DateTime.Now;
                var minute = now.Hour * 60 + now.Minute;
                // Several ticks can land in one minute; only the first one fires entries.
                if (minute == _lastMinute)
                    return Task.CompletedTask;
                _lastMinute = minute;
                if (!ScheduleActive)
                    return Task.CompletedTask;

                if (now.DayOfYear != _sunDay)
                    UpdateSunRiseSchedule();

                foreach (var en in Schedule.Where(s => s.active && s.time == minute && ServerScheduler.Runs(s, now)))
                    Apply(en, true);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _ctrl, "CheckSchedule", false);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Brings the device to the state its schedule gives it now, from today's entries up to
        /// this minute. False, as no entry switches the device itself on or off.
        /// </summary>
        public Task<bool> ApplySchedule()
        {
            return ApplySchedule(null);
        }

        /// <summary>
        /// As ApplySchedule, but also replays the entries missed since sinceUtc (at most two days
        /// back; actions run only then). Entries apply in time order, so the latest wins.
        /// </summary>
        public Task<bool> ApplySchedule(DateTime? sinceUtc)
        {
            try
            {
                UpdateSunRiseSchedule();
                var now = DateTime.Now;
                var bounded = sinceUtc.HasValue && sinceUtc.Value > DateTime.MinValue &&
                              now.ToUniversalTime() - sinceUtc.Value < ServerScheduler.MaxCatchUp;
                var since = bounded ? sinceUtc.Value.ToLocalTime() : now.Date;

                var due = new List<(DateTime at, objectsScheduleEntry en)>();
                foreach (var en in Schedule.Where(s => s.active))
                {
                    for (var day = since.Date; day <= now.Date; day = day.AddDays(1))
                    {
                        if (!ServerScheduler.Runs(en, day))
                            continue;
                        var at = day.AddMinutes(en.time);
                        if ((bounded ? at > since : at >= since) && at <= now)
                            due.Add((at, en));
                    }
                }

                foreach (var d in due.OrderBy(d => d.at))
                    Apply(d.en, bounded);

                _lastMinute = now.Hour * 60 + now.Minute;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _ctrl, "ApplySchedule", false);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Performs one entry for the device: the server schedule switches its action on or off;
        /// a run entry runs it on the device. runActions is false when only states are being
        /// restored.
        /// </summary>
        private void Apply(objectsScheduleEntry en, bool runActions)
        {
            var preset = Statics.Actions.FirstOrDefault(p => p.ident == en.parameter);
            // An entry whose parameter names no action does nothing.
            if (preset == null)
                return;
            ServerScheduler.Apply(en, false);
            if (runActions && (ScheduleActionTypes)en.typeid is ScheduleActionTypes.RunAction
                    or ScheduleActionTypes.RunSubRoutine or ScheduleActionTypes.RunSubRoutineBlocking)
                AlertProcessor.AlertTask(new List<objectsActionsEntry> { preset }, "", "", "", "", _ctrl, null, null, null, null);
            Statics.SaveObjectsSchedule();
        }

        /// <summary>
        /// Sets the minute of each sun-linked entry: timetype 1 follows sunrise and 2 sunset, moved
        /// by the entry's offset in minutes and kept within the day.
        /// </summary>
        public static void ApplySunTimes(IEnumerable<objectsScheduleEntry> entries, int rise, int set)
        {
            foreach (var en in entries)
            {
                var basis = en.timetype switch
                {
                    1 => rise,
                    2 => set,
                    _ => -1
                };
                if (basis < 0)
                    continue;
                en.time = Math.Clamp(basis + en.offset, 0, 1439);
            }
        }

        /// <summary>
        /// Today's sunrise and sunset at a location, in local minutes after midnight. A location
        /// without coordinates (or -1) gives 06:00 and 18:00.
        /// </summary>
        public static (int, int) SunTimes(int locationIndex)
        {
            if (locationIndex < 0 || locationIndex >= Statics.Locations.Count)
                return (DefaultSunrise, DefaultSunset);
            var parts = (Statics.Locations[locationIndex].latlng ?? "").Split(',');
            if (parts.Length != 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                return (DefaultSunrise, DefaultSunset);

            var today = DateTime.Now.Date;
            var offset = TimeZoneInfo.Local.GetUtcOffset(today.AddHours(12)).TotalMinutes;
            var rise = SunEvent(today, lat, lng, true);
            var set = SunEvent(today, lat, lng, false);
            // Polar day or night has no sunrise or sunset; the defaults stand in for them.
            return (rise.HasValue ? ToLocalMinute(rise.Value + offset) : DefaultSunrise,
                set.HasValue ? ToLocalMinute(set.Value + offset) : DefaultSunset);
        }

        private static int ToLocalMinute(double minutes)
        {
            var m = (int)Math.Round(minutes) % 1440;
            return m < 0 ? m + 1440 : m;
        }

        /// <summary>
        /// Sunrise or sunset in UTC minutes after midnight, by the NOAA solar equations (zenith
        /// 90.833 degrees); null when the sun does not rise or set that day.
        /// </summary>
        private static double? SunEvent(DateTime date, double lat, double lng, bool rise)
        {
            var gamma = 2 * Math.PI / 365 * (date.DayOfYear - 1);
            var eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(gamma) - 0.032077 * Math.Sin(gamma)
                                   - 0.014615 * Math.Cos(2 * gamma) - 0.040849 * Math.Sin(2 * gamma));
            var decl = 0.006918 - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma)
                       - 0.006758 * Math.Cos(2 * gamma) + 0.000907 * Math.Sin(2 * gamma)
                       - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);
            var latRad = lat * Math.PI / 180;
            var cosHa = Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(latRad) * Math.Cos(decl)) - Math.Tan(latRad) * Math.Tan(decl);
            if (cosHa < -1 || cosHa > 1)
                return null;
            var ha = Math.Acos(cosHa) * 180 / Math.PI;
            return 720 - 4 * (lng + (rise ? ha : -ha)) - eqTime;
        }

        /// <summary>
        /// The schedule of every device as a summary for the schedule page.
        /// </summary>
        public static string Describe(string lc)
        {
            return "{\"summary\":" + JsonSerializer.Serialize(Summarizer.GenerateSchedule(lc)) + "}";
        }

        /// <summary>
        /// One entry in words: its days, its time and what it does.
        /// </summary>
        public static string SummariseScheduleEntry(objectsScheduleEntry e, IAgentControl obj, string lc)
        {
            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(string.IsNullOrEmpty(lc) ? "en" : lc);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.InvariantCulture;
            }

            string days;
            if (e.date > DateTime.MinValue)
                days = e.date.ToString("d", culture);
            else
            {
                var d = (e.daysofweek ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s, out var i) && i is >= 0 and <= 6 ? culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)i) : null)
                    .Where(s => s != null).ToList();
                days = d.Count == 7 ? LocRm.GetString("everyday", lc) : string.Join(", ", d);
            }

            var time = e.timetype switch
            {
                1 => LocRm.GetString("sunrise", lc) + (e.offset != 0 ? $" {e.offset:+0;-0}m" : ""),
                2 => LocRm.GetString("sunset", lc) + (e.offset != 0 ? $" {e.offset:+0;-0}m" : ""),
                _ => Statics.FormatTime(e.time)
            };

            var action = LocRm.GetString(((ScheduleActionTypes)e.typeid).ToString(), lc);
            if (!string.IsNullOrEmpty(e.parameter))
            {
                var preset = Statics.Actions.FirstOrDefault(p => p.ident == e.parameter);
                action += ": " + System.Net.WebUtility.HtmlEncode(preset?.name ?? e.parameter);
            }

            var text = $"{days} {time}: {action}";
            return e.active ? text : "<s>" + text + "</s>";
        }
    }
}
