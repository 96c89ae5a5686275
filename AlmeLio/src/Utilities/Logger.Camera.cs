namespace AlmeLio.Utilities
{
    public static partial class Logger
    {
        /// <summary>Logs an exception with no source, as the timelapse writers do in their catch blocks.</summary>
        public static void LogException(this Exception ex)
        {
            LogException(ex, null);
        }
    }
}
