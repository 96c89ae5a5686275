/*
 * Reads and sets the scheduling priority of the running process. Reading goes through
 * Process.PriorityClass on Windows and whenever UseCrossPlatform is true, and the result is stored
 * as an int in Statics.Conf.Priority. Setting uses PriorityClass on Windows. Elsewhere the class
 * is turned into a nice value and applied by running renice on this process id, with the renice
 * path found through which. The two mapping methods translate between the six priority classes and
 * the nice values -20, -15, -10, 0, 5 and 19.
 */
using AlmeLio.Server.WebRTC;
using System;
using System.Diagnostics;
using System.Globalization;

namespace AlmeLio.Utilities
{
    static class PriorityHelper
    {
        /// <summary>
        /// While this is true, CheckPriority reads the class through Process on every platform
        /// rather than through ps.
        /// </summary>
        private static bool UseCrossPlatform = true;

        public static void CheckPriority()
        {
            if (Statics.IsWindows || UseCrossPlatform)
            {
                try
                {
                    using (Process currentProcess = Process.GetCurrentProcess())
                    {
                        // The enum is stored as its numeric value; a read failure is only logged
                        // and leaves the previous value.
                        Statics.Conf.Priority = (int)currentProcess.PriorityClass;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Get Process Priority failed (" + ex.Message + ")");
                }
            }
            else
            {
                // The niceness read from ps is mapped back to a class before being stored.
                Statics.Conf.Priority = (int)GetPriorityUnix();
            }
        }
        public static bool SetPriority(ProcessPriorityClass level)
        {
            if (Statics.IsWindows)
            {
                try
                {
                    using (var proc = Process.GetCurrentProcess())
                    {
                        // Any failure while setting the class is logged, and false is returned.
                        proc.PriorityClass = level;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("Set Process Priority failed (" + ex.Message + ")");
                }


                return false;
            }
            else
            {
                // PriorityClassToNice throws for values outside the six classes, and that
                // exception is not caught here.
                var niceness = PriorityClassToNice(level);
                return SetPriorityUnix((int)niceness);
            }
        }
        

        /// <summary>
        /// Maps each class to a nice value from -20 (highest) to 19 (lowest); for example,
        /// BelowNormal gives 5.
        /// </summary>
        static  int PriorityClassToNice(ProcessPriorityClass priorityClass)
        {
            switch (priorityClass)
            {
                case ProcessPriorityClass.RealTime:
                    return -20; // Highest priority
                case ProcessPriorityClass.High:
                    return -15;
                case ProcessPriorityClass.AboveNormal:
                    return -10;
                case ProcessPriorityClass.Normal:
                    return 0; // Default priority
                case ProcessPriorityClass.BelowNormal:
                    return 5;
                case ProcessPriorityClass.Idle:
                    return 19; // Lowest priority
                default:
                    throw new ArgumentOutOfRangeException(nameof(priorityClass), priorityClass, null);
            }
        }

        /// <summary>
        /// Only the six exact values are recognised; anything else, such as nice 10 or -5, falls
        /// back to Normal.
        /// </summary>
        private static  ProcessPriorityClass NicenessToPriorityClass(int niceLevel)
        {
            switch (niceLevel)
            {
                case -20:
                    return ProcessPriorityClass.RealTime;
                case -15:
                    return ProcessPriorityClass.High;
                case -10:
                    return ProcessPriorityClass.AboveNormal;
                case 0:
                    return ProcessPriorityClass.Normal;
                case 5:
                    return ProcessPriorityClass.BelowNormal;
                case 19:
                    return ProcessPriorityClass.Idle;
                default:
                    return ProcessPriorityClass.Normal; // Fallback priority
            }
        }
        private static ProcessPriorityClass GetPriorityUnix()
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = "bash";
                    // ps prints only the nice column, without a header, and the trimmed text must
                    // parse as an int.
                    process.StartInfo.Arguments = "-c \"ps -o ni= -p $$\"";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    string result = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    if (int.TryParse(result, out int niceness))
                    {
                        return NicenessToPriorityClass(niceness);
                    }
                    // Thrown inside the try, so unparseable output is logged and Normal returned,
                    // like any other failure.
                    throw new InvalidOperationException("Failed to get niceness.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Get Process Priority failed (" + ex.Message + ")");
            }
            return ProcessPriorityClass.Normal;
        }

        private static bool SetPriorityUnix(int niceValue)
        {
            try
            {
                // Resolve renice via the local PATH instead of assuming /usr/bin
                string renicePath = FindCommandPath("renice");
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = renicePath;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // ArgumentList passes each value as its own argument with no shell quoting;
                    // the call is renice <nice> -p <own pid>.
                    process.StartInfo.ArgumentList.Add(niceValue.ToString(CultureInfo.InvariantCulture));
                    process.StartInfo.ArgumentList.Add("-p");
                    process.StartInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                    process.Start();

                    // Both streams are drained before WaitForExit, and the exit code alone decides
                    // success.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        Logger.LogSystem("Priority changed successfully: " + output);
                        return true;
                    }
                    else
                    {
                        Logger.LogSystem("Failed to change priority. Error: " + error);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached on a non-zero exit or on any exception, including renice not being found;
            // exceptions are dropped without logging.
            return false;
        }

        /// <summary>
        /// Resolves an executable path via the platform default search paths.
        /// </summary>
        private static string FindCommandPath(string commandName)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "which";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.ArgumentList.Add(commandName);
                process.Start();

                string result = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();

                // which prints the resolved path; it is accepted only if non-empty and the file
                // exists, otherwise an exception goes to the caller.
                if (!string.IsNullOrEmpty(result) && System.IO.File.Exists(result))
                {
                    return result;
                }

                throw new InvalidOperationException($"Command {commandName} not found.");
            }
        }
    }
}
