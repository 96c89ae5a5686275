/*
 * Turns a Stopwatch timestamp into an approximate UTC DateTime by working out how many seconds ago
 * it was taken and subtracting that from the current UTC time.
 */
using System;
using System.Diagnostics;

namespace AlmeLio.Utilities
{
    public static class TimeConverter
    {
        public static DateTime ToDateTime(long timestamp)
        {
            // Check https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.stopwatch.gettimestamp?view=net-9.0
            // on how to calculate the diff from seconds to UTC
            long currentTimestamp = Stopwatch.GetTimestamp();
            // Ticks divided by Stopwatch.Frequency give seconds, so 20,000,000 ticks at 10,000,000
            // per second is 2 seconds; a timestamp later than now gives a negative span and a
            // future time.
            double diffInSeconds = (double)(currentTimestamp - timestamp) / Stopwatch.Frequency;
            DateTime utcNow = DateTime.UtcNow;
            DateTime dateTime = utcNow.AddSeconds(-diffInSeconds);
            return dateTime;
        }
    }
}
