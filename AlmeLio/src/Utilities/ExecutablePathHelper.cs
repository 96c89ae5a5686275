using System.IO;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Resolves the chmod tool to an absolute path where one of the usual locations exists,
    /// falling back to the bare name.
    /// </summary>
    internal static class ExecutablePathHelper
    {
        /// <summary>
        /// Checked in order, and the first existing path wins.
        /// </summary>
        private static readonly string[] ChmodCandidates = { "/bin/chmod", "/usr/bin/chmod", "/usr/local/bin/chmod", "/sbin/chmod" };

        /// <summary>
        /// Null until first read. After that the result is cached, including the bare-name
        /// fallback, and never re-probed.
        /// </summary>
        private static string _chmodPath;

        public static string ChmodPath
        {
            get
            {
                if (_chmodPath != null) { return _chmodPath; }
                foreach (string candidate in ChmodCandidates)
                {
                    if (File.Exists(candidate)) { return _chmodPath = candidate; }
                }
                return _chmodPath = "chmod"; // last resort: bare name, PATH-resolved
            }
        }
    }
}
