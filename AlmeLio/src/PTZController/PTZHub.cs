using AlmeLio.Objects;
using AlmeLio.Utilities;
using ConfigurationData;
using System;
using System.Globalization;
using System.Linq;

namespace AlmeLio.PTZController
{
    /// <summary>
    /// Runs the PTZ schedules and patrols of all cameras, one pass per second of local time, from
    /// the main timer.
    /// </summary>
    public static class PTZHub
    {
        // Seconds a late timer pass still catches up on.
        private const int MaxCatchUpSeconds = 10;
        private static long _lastSecond = -1;

        /// <summary>
        /// Runs each second since the last call (at most the last ten) on every enabled camera
        /// whose PTZ schedule or patrol is active.
        /// </summary>
        public static void Tick()
        {
            try
            {
                long second = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
                long from = Math.Max(_lastSecond + 1, second - MaxCatchUpSeconds + 1);
                _lastSecond = second;
                var cameras = Statics.Controls.OfType<Camera>()
                    .Where(c => c.IsEnabled && (c.CameraObject.ptzschedule?.active == true || c.CameraObject.ptzpatrol?.active == true))
                    .ToList();
                for (long s = from; s <= second; s++)
                {
                    var at = new DateTime(s * TimeSpan.TicksPerSecond, DateTimeKind.Local);
                    foreach (var camera in cameras)
                        camera.PTZ.RunSchedule(at);
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed so the main timer keeps ticking.
                Logger.LogException(ex, null, "PTZHub");
            }
        }

        /// <summary>
        /// True when <paramref name="entry"/> runs at <paramref name="timestamp"/> (to the second):
        /// at its time of day on one of its days of the week (0 = Sunday), and then every
        /// <c>repeat</c> seconds for <c>count</c> more runs, which may go on past midnight.
        /// </summary>
        public static bool CheckRunPTZEntry(objectsCameraPtzscheduleEntry entry, DateTime timestamp)
        {
            if (entry == null || !entry.active)
                return false;
            var days = (entry.daysofweek ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            long span = (long)Math.Max(0, entry.repeat) * Math.Max(0, entry.count);
            var timeOfDay = TimeSpan.FromSeconds(Math.Floor(entry.time.TimeOfDay.TotalSeconds));
            var at = new DateTime(timestamp.Ticks - timestamp.Ticks % TimeSpan.TicksPerSecond, timestamp.Kind);

            // The run started today or, when its repeats reach past midnight, on an earlier day.
            for (int daysBack = 0; daysBack <= span / 86400 + 1; daysBack++)
            {
                var start = at.Date.AddDays(-daysBack) + timeOfDay;
                if (!days.Contains(((int)start.DayOfWeek).ToString(CultureInfo.InvariantCulture)))
                    continue;
                long elapsed = (long)(at - start).TotalSeconds;
                if (elapsed < 0 || elapsed > span)
                    continue;
                if (elapsed == 0 || (entry.repeat > 0 && elapsed % entry.repeat == 0))
                    return true;
            }
            return false;
        }
    }
}
