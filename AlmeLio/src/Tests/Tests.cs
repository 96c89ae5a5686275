/*
 * Builds a fixed set of PTZ schedule entries, each paired with a timestamp and an expected
 * outcome, and runs each one through PTZHub.CheckRunPTZEntry. The expected and actual results are
 * printed to the console with PASS or FAIL. RunTests is the entry point and calls TestPTZSchedule,
 * which uses GetNextDateForDay to anchor every entry time and timestamp to an upcoming weekday so
 * the weekday checks line up with real calendar dates. Nothing is asserted or thrown: a mismatch
 * only prints FAIL and the run goes on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.PTZController;
using AlmeLio.Sources.Video;
using ConfigurationData;

namespace AlmeLio.Tests
{
    public class Tests
    {
   
        /// <summary>
        /// One scenario: the schedule entry, the moment it is checked at, and the value
        /// CheckRunPTZEntry is expected to return for that pair.
        /// </summary>
        public class TestCase
        {
            public objectsCameraPtzscheduleEntry Entry { get; set; }
            public DateTime TimeStamp { get; set; }
            public bool ExpectedResult { get; set; }

            /// <summary>
            /// Reads Entry's fields directly, so a TestCase whose Entry is null throws here when
            /// printed.
            /// </summary>
            public string Description => $"TimeStamp: {TimeStamp}, Entry Time: {Entry.time}, Repeat: {Entry.repeat}s, Count: {Entry.count}, Days: {Entry.daysofweek}";
        }

        public static void RunTests()
        {
            Console.WriteLine("Running tests...");
            TestPTZSchedule();
            Console.WriteLine("Tests complete.");
        }

        /// <summary>
        /// Steps forward from the current local time one day at a time until the weekday matches,
        /// then returns that day at midnight. Today counts if it already matches, so the result
        /// always falls within the next seven days. Because the start point is today, two different
        /// weekdays passed in may come out in either calendar order.
        /// </summary>
        public static DateTime GetNextDateForDay(DayOfWeek day)
        {
            DateTime now = DateTime.Now;
            while (now.DayOfWeek != day)
            {
                now = now.AddDays(1);
            }
            return now.Date;
        }


        private static void TestPTZSchedule()
        {


            // Day lists use DayOfWeek values cast to int, where Sunday is 0, so "1,2,3,4,5" leaves
            // out the Sunday timestamp of case 3. The other cases test the span of repeat times
            // count seconds. Case 1 is 2 minutes into a 60 s × 5 = 5 minute span. Case 4 sits
            // exactly at the end of a 300 s × 3 = 15 minute span and expects true, while case 5,
            // one minute later, expects false. Case 6 is an hour past a 5 minute span. Case 7,
            // with zero repeat and count, checks the exact start time.
            var testCases = new List<TestCase>();

            // --- Test Case 1 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = "1,2,3,4,5",
                    time = GetNextDateForDay(DayOfWeek.Monday).AddHours(9),
                    repeat = 60, // every 60 seconds
                    count = 5
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Monday).AddHours(9).AddMinutes(2),
                ExpectedResult = true // within window
            });

            // --- Test Case 2 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = "5,6",
                    time = GetNextDateForDay(DayOfWeek.Friday).AddHours(23),
                    repeat = 600, // every 10 minutes
                    count = 8
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Saturday).AddHours(0).AddMinutes(10),
                ExpectedResult = true // rolled past midnight, duration valid
            });

            // --- Test Case 3 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = "1,2,3,4,5",
                    time = GetNextDateForDay(DayOfWeek.Monday).AddHours(14),
                    repeat = 30, // every 30 seconds
                    count = 4
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Sunday).AddHours(14).AddMinutes(1), // wrong day
                ExpectedResult = false
            });


            // --- Test Case 4 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = ((int)GetNextDateForDay(DayOfWeek.Tuesday).DayOfWeek).ToString(),
                    time = GetNextDateForDay(DayOfWeek.Tuesday).AddHours(10),
                    repeat = 300, // every 5 minutes
                    count = 3
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Tuesday).AddHours(10).AddMinutes(15), // after full cycle
                ExpectedResult = true
            });

                   // --- Test Case 5 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = ((int)GetNextDateForDay(DayOfWeek.Tuesday).DayOfWeek).ToString(),
                    time = GetNextDateForDay(DayOfWeek.Tuesday).AddHours(10),
                    repeat = 300, // every 5 minutes
                    count = 3
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Tuesday).AddHours(10).AddMinutes(16), // after full cycle
                ExpectedResult = false
            });

            // --- Test Case 6 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = ((int)GetNextDateForDay(DayOfWeek.Wednesday).DayOfWeek).ToString(),
                    time = GetNextDateForDay(DayOfWeek.Wednesday).AddHours(8),
                    repeat = 60, // every 60 seconds
                    count = 5
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Wednesday).AddHours(9), // 1h later
                ExpectedResult = false
            });

            // --- Test Case 7 ---
            testCases.Add(new TestCase
            {
                Entry = new ConfigurationData.objectsCameraPtzscheduleEntry
                {
                    active = true,
                    daysofweek = ((int)GetNextDateForDay(DayOfWeek.Thursday).DayOfWeek).ToString(),
                    time = GetNextDateForDay(DayOfWeek.Thursday).AddHours(12).AddMinutes(30),
                    repeat = 0,
                    count = 0
                },
                TimeStamp = GetNextDateForDay(DayOfWeek.Thursday).AddHours(12).AddMinutes(30),
                ExpectedResult = true
            });

            foreach (var tc in testCases)
            {
                // Each case is checked on its own; the result is only compared and printed, never
                // collected, so later cases still run after a mismatch.
                bool result = PTZHub.CheckRunPTZEntry(tc.Entry, tc.TimeStamp);
                Console.WriteLine("Test Case: " + tc.Description);
                Console.WriteLine($"Expected: {tc.ExpectedResult}, Actual: {result}");
                Console.WriteLine("Result: " + (result == tc.ExpectedResult ? "PASS" : "FAIL"));
                Console.WriteLine(new string('-', 50));
            }
        }
    }
}
