/*
 * The SQLite row for recorded agent files, plus two narrower row classes that hold subsets of its
 * columns. AgentFile builds a compact JSON description of itself from a fixed format template with
 * short keys, and UpdateDescription stores it in JSONDescription. Alert data is read from a
 * gzipped blob when one exists, otherwise from a plain string column.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AlmeLio.Utilities;
using SQLite;

namespace AlmeLio.SQL
{
    /// <summary>
    /// A subset of AgentFile's columns with the same property names, leaving out filename, alert
    /// data and descriptive text.
    /// </summary>
    public class AgentFileSpanRow
    {
        public int ObjectId { get; set; }
        public int ObjectTypeId { get; set; }
        public long CreatedDateTicksUTC { get; set; }
        public int DurationSeconds { get; set; }
        public int DisplayDurationSeconds { get; set; }
        public bool IsTimelapse { get; set; }
        public bool Watched { get; set; }
        public bool ContainsAlert { get; set; }
        public bool ContainsAIAlert { get; set; }
        public bool Locked { get; set; }
        public bool Archived { get; set; }
        public string Tags { get; set; }
        public double MaxAlarm { get; set; }
    }

    /// <summary>
    /// Unlike the span row, this adds filename and archive location but drops Watched, Locked and
    /// MaxAlarm.
    /// </summary>
    public class AgentFileWindowRow
    {
        public int ObjectId { get; set; }
        public int ObjectTypeId { get; set; }
        public string Filename { get; set; }
        public long CreatedDateTicksUTC { get; set; }
        public int DurationSeconds { get; set; }
        public int DisplayDurationSeconds { get; set; }
        public bool IsTimelapse { get; set; }
        public bool ContainsAlert { get; set; }
        public bool ContainsAIAlert { get; set; }
        public bool Archived { get; set; }
        public string ArchiveLocation { get; set; }
        public string Tags { get; set; }

        /// <summary>
        /// A timelapse with a positive display duration counts its display length; anything else
        /// takes the larger duration. For example, a timelapse with d=3600 and dd=60 gives 60, a
        /// non-timelapse with d=30 and dd=45 gives 45, and a timelapse with dd=0 and d=30 gives 30.
        /// </summary>
        public double CoverageSeconds =>
            IsTimelapse && DisplayDurationSeconds > 0
                ? DisplayDurationSeconds
                : Math.Max(DurationSeconds, DisplayDurationSeconds);
    }

    public class AgentFile
    {
        /// <summary>
        /// Doubled braces become literal braces under string.Format, and placeholders 0 to 14 fill
        /// the short keys in order. Values go in as they are, so string fields must already be
        /// JSON-encoded with quotes, while numbers and 0/1 flags go in unquoted.
        /// </summary>
        private static readonly string Template =
            "{{\"ot\":{0},\"oid\":{1},\"c\":{2},\"ma\":{3},\"d\":{4},\"dd\":{5},\"fn\":{6},\"sb\":{7},\"tl\":{8},\"tg\":{9},\"w\":{10},\"ca\":{11},\"ai\":{12},\"l\":{13},\"ar\":{14}}}";

        [PrimaryKey]
        [AutoIncrement]
        public int ID { get; set; }
        public string Filename { get; set; }
        public int DurationSeconds { get; set; }
        public int DisplayDurationSeconds { get; set; }
        public string Name { get; set; }
        public long CreatedDateTicksUTC { get; set; }
        public int ObjectTypeId { get; set; }
        public int ObjectId { get; set; }
        public double MaxAlarm { get; set; }
        public bool IsTimelapse { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerLevelMax { get; set; }
        public string AlertData { get; set; }
        public byte[] AlertDataBlob { get; set; }

        public string GetAlertData()
        {
            // When the blob is present it wins and is decompressed; the string column is read only
            // when the blob is null.
            return AlertDataBlob == null ? AlertData : Helper.Gunzip(AlertDataBlob);
        }

        public long SizeBytes { get; set; }
        public string MediaContains { get; set; }
        public string Tags { get; set; }
        public string TagJSON { get; set; }
        public bool Watched { get; set; }
        public bool ContainsAlert { get; set; }
        public bool ContainsAIAlert { get; set; }
        public bool Locked { get; set; }
        public string JSONDescription { get; set; }

        public string ArchiveLocation { get; set; }
        public bool Archived { get; set; }
        public string MotionMap { get; set; }

        public void UpdateDescription()
        {
            // Must be called again after any described field changes, because the stored
            // description is not refreshed otherwise.
            JSONDescription = Describe(this);
        }

        /// <summary>
        /// Saves this row as Statics.FileAdd does, description included.
        /// </summary>
        public Task<int> Save()
        {
            return Statics.FileAdd(this);
        }

        public static string Describe(AgentFile f)
        {
            var json = Template;

            // Created ticks go in as a quoted JSON string, while size stays a bare number. The
            // "{0:0}" format with invariant culture rounds MaxAlarm to a whole number with no
            // group separators, so 72.6 becomes 73. A null Filename or Tags is written as JSON
            // null.
            return string.Format(json,
                f.ObjectTypeId,
                f.ObjectId,
                JsonSerializer.Serialize(String.Format(CultureInfo.InvariantCulture,
                    "{0:0}", f.CreatedDateTicksUTC)), // c
                String.Format(CultureInfo.InvariantCulture, "{0:0}", f.MaxAlarm), // ma
                f.DurationSeconds, // d
                f.DisplayDurationSeconds,
                JsonSerializer.Serialize(f.Filename), // fn
                String.Format(CultureInfo.InvariantCulture, "{0:0}", f.SizeBytes), // sb
                f.IsTimelapse ? "1" : "0", // tl
                JsonSerializer.Serialize(f.Tags),
                f.Watched ? "1" : "0",
                f.ContainsAlert ? "1" : "0",
                f.ContainsAIAlert ? "1" : "0",
                f.Locked ? "1" : "0",
                f.Archived ? "1" : "0"
            );
        }
    }
}
