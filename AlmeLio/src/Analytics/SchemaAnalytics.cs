using SQLite;

namespace AlmeLio.Analytics
{
    // ---- Camera-side analytics schema (v7.6) -----------------------------
    // One aggregated, queryable history per camera: per-object visits,
    // zone dwell, line crossings, and hourly count/dwell/queue totals.
    // No faces, no appearance embeddings, no vehicle plates.

    /// <summary>
    /// A named count/dwell source, the dimension every query groups by.
    /// A camera, and each distinct zone / line seen on it;
    /// kind says which. The first/last stamps bound the data-age view.
    /// </summary>
    [Table("Source")]
    public class AnalyticsSourceRow
    {
        /// <summary>
        /// These are the values stored in Kind; a camera source is the parent that zone and line
        /// sources refer to by CameraSourceId.
        /// </summary>
        public const int Camera = 0;
        public const int Zone = 1;
        public const int Line = 2;

        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public string CameraIdent { get; set; }
        /// <summary>
        /// Holds Camera, Zone or Line from the constants above.
        /// </summary>
        public int Kind { get; set; }
        public string SourceKey { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string CameraName { get; set; }
        public long FirstUtc { get; set; }
        public long LastUtc { get; set; }
    }

    /// <summary>One object's walk through the camera frame.</summary>
    [Table("ObjectVisit")]
    public class ObjectVisitRow
    {
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        /// <summary>
        /// Indexed for per-camera queries; ZoneVisit and LineCrossing index their own zone or line
        /// id instead.
        /// </summary>
        [Indexed] public int CameraSourceId { get; set; }
        public long ObjectId { get; set; }
        public string Label { get; set; }
        [Indexed] public long StartUtc { get; set; }
        public long EndUtc { get; set; }
        /// <summary>Track path. Null = not stored.</summary>
        public byte[] Path { get; set; }
    }

    /// <summary>One object's visit to one zone; between-zone trips carry the from-zone.</summary>
    [Table("ZoneVisit")]
    public class ZoneVisitRow
    {
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        [Indexed] public int ZoneSourceId { get; set; }
        public int CameraSourceId { get; set; }
        /// <summary>0 for a plain entry; otherwise the zone the object moved here from.</summary>
        public int FromZoneSourceId { get; set; }
        public long ObjectId { get; set; }
        public string Label { get; set; }
        [Indexed] public long EnterUtc { get; set; }
        /// <summary>Dwell seconds.</summary>
        public double Seconds { get; set; }
    }

    /// <summary>One directional crossing of a counting line, including tailgating hits.</summary>
    [Table("LineCrossing")]
    public class LineCrossingRow
    {
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        [Indexed] public int LineSourceId { get; set; }
        public int CameraSourceId { get; set; }
        public long ObjectId { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// True means the crossing headed right, which maps to LineRight in HourTotal; false maps
        /// to LineLeft.
        /// </summary>
        public bool Right { get; set; }
        /// <summary>
        /// A tailgating hit is still stored as a crossing row, with this flag set.
        /// </summary>
        public bool Tailgating { get; set; }
        [Indexed] public long TimeUtc { get; set; }
    }

    /// <summary>One query-ready total per source per UTC hour per metric.</summary>
    [Table("HourTotal")]
    public class HourTotalRow
    {
        public const int Objects = 0;
        public const int ObjectSeconds = 1;
        public const int ZoneEntries = 2;   // Zone sources only
        public const int ZoneSeconds = 3;   // Zone sources only
        public const int ZoneMaxCount = 4;
        public const int LineLeft = 5;   // crossings heading left
        public const int LineRight = 6;  // crossings heading right
        public const int LineTailgating = 7;
        public const int ObjectsMaxCount = 8;
        public const int ZoneQueueMax = 9;
        /// <summary>
        /// This must equal the highest metric id above, so adding a metric means raising it.
        /// </summary>
        public const int LastMetric = 9;
        /// <summary>
        /// This has the value 5, the same as LineLeft.
        /// </summary>
        public const int QueueSeconds = 5;

        /// <summary>
        /// Only the three peak-count metrics are maxima; every other metric is a per-hour total.
        /// </summary>
        public static bool IsMax(int metric) => metric==ZoneMaxCount || metric==ObjectsMaxCount || metric==ZoneQueueMax;

        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        public int SourceId { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// The hour start is kept as a number, so all rows for one hour share one exact value.
        /// </summary>
        public long Hour { get; set; }   // UTC hour start
        /// <summary>
        /// Holds one of the metric constants, from 0 through LastMetric.
        /// </summary>
        public int Metric { get; set; }
        public double Value { get; set; }
    }

    /// <summary>One line-trap crossing speed (v7.7).</summary>
    [Table("SpeedSample")]
    public class SpeedSampleRow
    {
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        [Indexed] public string TrapId { get; set; }
        [Indexed] public long TimeUtc { get; set; }
        public string Label { get; set; }
        public double Speed { get; set; }
        public bool Forward { get; set; }
    }

    /// <summary>One line counter's peak-hold bucket (v7.7).</summary>
    [Table("CounterBucket")]
    public class CounterBucketRow
    {
        /// <summary>
        /// 300_000 ms is 5 minutes, so one hour spans 12 buckets.
        /// </summary>
        public const long BucketMs = 300_000L; // 5 min
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        public string CounterId { get; set; }
        /// <summary>
        /// The bucket is expressed in units of BucketMs.
        /// </summary>
        public long Bucket { get; set; }
        public int Peak { get; set; }
        public int Value { get; set; }
    }

    /// <summary>One camera's collapsed positional heat grid for one UTC hour (v7.7.3).</summary>
    [Table("HeatHour")]
    public class HeatHourRow
    {
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        public int CameraSourceId { get; set; }
        public string Label { get; set; }
        public long Hour { get; set; }
        /// <summary>
        /// Holds the collapsed grid for this camera, label and hour.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
