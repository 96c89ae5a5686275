using System;
using System.Globalization;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// One analytics observation. The producer fills in what it knows (the tracker the object,
    /// zone and line; the zone counter the counts; the counters their counter id) and the runner
    /// stamps the camera's identity before it goes to the sink.
    /// </summary>
    public sealed class AnalyticsEvent
    {
        public AnalyticsEventType Type;
        public DateTime TimeUtc;

        /// <summary>When a line was actually crossed, between the two sightings either side of it.</summary>
        public DateTime CrossedUtc;

        public long ObjectId;

        /// <summary>The small per-day number shown beside the object.</summary>
        public int DisplayId;

        public string Label;

        public string ZoneMapId;
        public int Zone;
        public int FromZone;
        public string ZoneKey;
        public string FromZoneKey;

        public string LineKey;

        /// <summary>The zone's or line's name at the time of the event.</summary>
        public string SourceName;

        /// <summary>The line's number, from 1.</summary>
        public int Wire;

        /// <summary>Crossed towards the right of the line (the way its arrow points).</summary>
        public bool Right;

        public bool Tailgating;

        /// <summary>How long the object was seen, or stayed in the zone.</summary>
        public double Seconds;

        /// <summary>Metres a second.</summary>
        public double Speed;

        public int Count;

        /// <summary>The counter or speed measurement the event belongs to.</summary>
        public string CounterId;

        /// <summary>The path the object took, see <see cref="PathKeeper"/>.</summary>
        public byte[] Path;

        /// <summary>The UTC hour (Unix hours) a heat grid covers.</summary>
        public long HeatHour;

        public float[] HeatGrid;

        public int CameraId;
        public string CameraIdent;
        public string CameraName;

        public override string ToString()
        {
            var inv = CultureInfo.InvariantCulture;
            var s = Type + " " + (Label ?? "");
            if (ObjectId != 0) s += " #" + DisplayId.ToString(inv) + " (" + ObjectId.ToString(inv) + ")";
            switch (Type)
            {
                case AnalyticsEventType.LineCrossed:
                    s += " line " + Wire.ToString(inv) + (Right ? " right" : " left") + (Tailgating ? " tailgating" : "");
                    break;
                case AnalyticsEventType.ZoneJoined:
                case AnalyticsEventType.ZoneLeft:
                case AnalyticsEventType.ObjectDisappeared:
                    s += " zone " + Zone.ToString(inv) + " from " + FromZone.ToString(inv) + " " + Seconds.ToString("0.0", inv) + "s";
                    break;
                case AnalyticsEventType.ZoneCount:
                case AnalyticsEventType.ZoneQueue:
                    s += " zone " + Zone.ToString(inv) + " count " + Count.ToString(inv);
                    break;
                case AnalyticsEventType.CameraCount:
                case AnalyticsEventType.CounterCount:
                    s += " count " + Count.ToString(inv) + (CounterId != null ? " counter " + CounterId : "");
                    break;
                case AnalyticsEventType.Speed:
                    s += " speed " + Speed.ToString("0.00", inv) + " trap " + CounterId;
                    break;
                case AnalyticsEventType.Heat:
                    s += " hour " + HeatHour.ToString(inv);
                    break;
            }
            return s + (CameraName != null ? " on " + CameraName : "");
        }
    }
}
