using System.Collections.Generic;

namespace AlmeLio.Analytics
{
    public sealed partial class AnalyticsStore
    {
        /// <summary>
        /// One series: a source, label and metric with its points in time order.
        /// </summary>
        public sealed class Series
        {
            public int SourceId;
            public string Label;
            public int Metric;
            public List<KeyValuePair<long, double>> Points = new List<KeyValuePair<long, double>>();
        }

        /// <summary>
        /// One row of the flow map: how many visits to the To zone came from the From zone. The
        /// identifiers are source ids.
        /// </summary>
        public sealed class Flow
        {
            public int FromSourceId { get; set; }
            public int ToSourceId { get; set; }
            public int Count { get; set; }
        }

        /// <summary>The counts in the seven dwell bands.</summary>
        public sealed class DwellBands
        {
            public int B0 { get; set; }
            public int B1 { get; set; }
            public int B2 { get; set; }
            public int B3 { get; set; }
            public int B4 { get; set; }
            public int B5 { get; set; }
            public int B6 { get; set; }
            public int[] ToArray() => new[] {B0, B1, B2, B3, B4, B5, B6};
        }

        /// <summary>
        /// One zone's visits by how long they lasted.
        /// </summary>
        public sealed class ZoneDwell
        {
            public int SourceId;
            /// How many visits the bands, the average and the median are over.
            public int Visits;
            public double Average;
            public double Median;
            public int[] Counts = new int[DwellEdges.Length + 1];
        }

        /// <summary>The counts in the seven dwell bands, the number of visits and their mean stay.</summary>
        public sealed class ZoneDwellRow
        {
            public int B0 { get; set; }
            public int B1 { get; set; }
            public int B2 { get; set; }
            public int B3 { get; set; }
            public int B4 { get; set; }
            public int B5 { get; set; }
            public int B6 { get; set; }
            public int N { get; set; }
            public double Mean { get; set; }
            public int[] ToArray() => new[] {B0, B1, B2, B3, B4, B5, B6};
        }
    }
}
