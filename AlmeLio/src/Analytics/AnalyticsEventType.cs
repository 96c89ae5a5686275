namespace AlmeLio.Analytics
{
    /// <summary>
    /// Kinds of events produced by analytics; the member order fixes their numeric values, so
    /// reordering changes stored or sent numbers.
    /// </summary>
    public enum AnalyticsEventType
    {
        ZoneCount,

        /// <summary>
        /// A tracked object has crossed a line
        /// </summary>
        LineCrossed,

        /// <summary>
        /// A tracked object has appeared
        /// </summary>
        ObjectAppeared,

        /// <summary>
        /// An existing object has moved away
        /// </summary>
        ObjectDisappeared,

        /// <summary>
        /// A track object has arrived in zone
        /// </summary>
        ZoneJoined,

        /// <summary>
        /// A tracked object has exited a zone
        /// </summary>
        ZoneLeft,

        /// <summary>
        /// The values from Heat onward are measurements or counts rather than single object
        /// transitions.
        /// </summary>
        Heat,

        CameraCount,

        CounterCount,

        Speed,

        ZoneQueue,
    }
}
