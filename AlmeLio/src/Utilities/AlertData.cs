/*
 * Cuts the part covering a time window out of an evenly spaced series spread over a known total
 * duration. The series is either a comma-separated string or an integer list. Both Extract
 * overloads turn seconds into indices using the ratio of element count to duration.
 */
using System;
using System.Collections.Generic;

namespace AlmeLio.Utilities
{
    class AlertData
    {
        public List<int> video { get; set; }
        public List<int> audio { get; set; }

        /// <summary>
        /// Extract [from, duration] window from string data.
        /// </summary>
        public static string Extract(string data, int durationSeconds, int fromSeconds, int duration)
        {
            // A duration of zero or less returns an empty string, which also keeps the division
            // below from dividing by zero.
            if (string.IsNullOrEmpty(data) || durationSeconds <= 0) return "";

            string[] parts = data.Split(',');
            // With 100 values over 50 seconds there are 2 values per second, so fromSeconds 10 and
            // duration 5 give indices 20 to 30, which is ten values.
            double indicesSum = parts.Length;
            double indicesPerSecond = indicesSum / durationSeconds;

            // Clamping to [0, count] shrinks windows that run past either end. The cast truncates
            // fractional indices.
            int startIdx = (int)Math.Clamp(fromSeconds * indicesPerSecond, 0, indicesSum);
            int endIdx = (int)Math.Clamp((fromSeconds + duration) * indicesPerSecond, 0, indicesSum);

            // Covers windows that are empty, negative or entirely past the end.
            if (endIdx <= startIdx) return "";

            return string.Join(",", parts, startIdx, endIdx - startIdx);
        }

        /// <summary>
        /// Extract [from, duration] window from List data.
        /// </summary>
        public static List<int> Extract(List<int> data, int durationSeconds, int fromSeconds, int duration)
        {
            List<int> result = new List<int>();
            if (data == null || data.Count == 0 || durationSeconds <= 0) return result;

            double indicesSum = data.Count;
            double indicesPerSecond = indicesSum / durationSeconds;

            int startIdx = (int)Math.Clamp(fromSeconds * indicesPerSecond, 0, indicesSum);
            int endIdx = (int)Math.Clamp((fromSeconds + duration) * indicesPerSecond, 0, indicesSum);

            // Adds nothing when endIdx is not greater than startIdx.
            for (int i = startIdx; i < endIdx; i++)
                result.Add(data[i]);

            return result;
        }
    }
}
