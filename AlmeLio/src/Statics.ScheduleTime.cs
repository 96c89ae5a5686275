namespace AlmeLio
{
    public static partial class Statics
    {
        /// <summary>A schedule time (minutes after midnight) for display, as FormatTime shows a time of day.</summary>
        public static string FormatTime(int minutes)
        {
            return FormatTime(DateTime.Today.AddMinutes(minutes));
        }
    }
}
