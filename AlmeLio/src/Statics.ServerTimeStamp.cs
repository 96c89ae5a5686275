using System;

namespace AlmeLio
{
    public static partial class Statics
    {
        /// <summary>
        /// When this server process started (Unix milliseconds); the status carries it, so a client
        /// that sees it change knows the server has restarted.
        /// </summary>
        public static long ServerTimeStamp { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
