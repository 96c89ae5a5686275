using AlmeLio.AI.Models;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.AI.FaceRecognizers
{
    public sealed class DoubleTakeHelpers
    {
        // Treat negative confidence as 0f before normalizing to 0..1 scaling.
        // Accepts 0..1 (use as-is), 0..100 (divide by 100), clamps to [0,1].
        // Handles accidental negatives (e.g., -1) by clamping to 0.
        static float NormalizeConfidence(float? c)
        {
            // Null, zero and negative values all map to 0. For example, -1 gives 0.
            if (c == null || c <= 0f) return 0f;
            var v = c.Value;
            if (v <= 1f) return v;        // already 0..1
            // Values above 1 and up to 100 are read as percentages, so 85 becomes 0.85. Note that
            // exactly 1 stays 1, not 0.01.
            if (v <= 100f) return v / 100f; // assume percentage
            // Anything above 100 is capped at 1.
            return 1f;                     // cap
        }

        // Convert an existing match response into your normalized FaceResponse.
        // DT puts detection results under: m.response[].results[].{name, box, confidence, match}.
        // Every result that has a box, from every detector, is mapped with box to x_min..y_max.
        // Name is used directly as 'userid' (DT enrolls by name).
        public static FaceResponse ConvertMatchToFaceResponse(DtMatch m)
        {
            // A null match or a null response gives an empty successful result rather than null.
            return BuildFaceResponse(m?.response);
        }

        public sealed class DtMatchList
        {
            public int total { get; set; }
            public int limit { get; set; }
            public DtMatch[] matches { get; set; }
        }

        public sealed class DtMatch
        {
            public int id { get; set; }
            public string camera { get; set; }
            public string type { get; set; }      // virtual, bulk, import, manual
            public DtFile file { get; set; }
            public DtDetectorResponse[] response { get; set; }
            public DateTime createdAt { get; set; }
        }

        public sealed class DtFile
        {
            public string filename { get; set; }
            public int width { get; set; }
            public int height { get; set; }
        }

        public sealed class DtDetectorResponse
        {
            public string detector { get; set; }  // e.g., "Face"
            public DtResult[] results { get; set; }
            public string filename { get; set; }
        }

        public sealed class DtResult
        {
            public string name { get; set; }           // person name you enrolled in DT
            public float? confidence { get; set; }     // 0..1 or 0..100 depending on DT version
            public bool? match { get; set; }           // server-side match flag
            public DtBox box { get; set; }             // pixel coords
        }

        public sealed class DtBox
        {
            public int? top { get; set; }
            public int? left { get; set; }
            public int? width { get; set; }
            public int? height { get; set; }
        }

        public static async Task<DtMatch> PollForNewestManualMatchAsync(
            HttpClient cl, string endpoint, DateTime t0Utc, string apiToken = null, CancellationToken ct = default)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            var url = DoubleTakeFaceRecognizer.BuildUrl(endpoint, $"/api/match?page=1", apiToken);

            // The service gets polled for about five seconds at most; if nothing qualifies in that
            // time the method returns null. Cancellation via ct ends the wait early with an
            // exception.
            while (DateTime.UtcNow < deadline)
            {
                using var req = new StringContent("{}", Encoding.UTF8, "application/json");
                using var resp = await cl.PostAsync(url, req, ct).ConfigureAwait(false);
                // The body is read before the status check. A non-success reply is not an error,
                // it just waits 200 ms and tries again.
                var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                {
                    var list = Json.Deserialize<DtMatchList>(s);
                    var newest = list?.matches?
                        .Where(m => m != null && string.Equals(m.type, "manual", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(m => m.createdAt)
                        .FirstOrDefault(m => m.createdAt >= t0Utc.AddSeconds(-2)); // clock/EXIF cushion
                    if (newest != null) return newest;
                }

                // A 200 ms pause between polls gives roughly 25 requests within the five-second
                // window.
                await Task.Delay(200, ct).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Flattens every detector's results into one prediction list. A null or empty input still
        /// yields success = true with an empty array.
        /// </summary>
        private static FaceResponse BuildFaceResponse(DtDetectorResponse[] detectors)
        {
            var faces = new List<FaceResponse.Face>();

            if (detectors != null)
            {
                foreach (var d in detectors)
                {
                    if (d?.results == null) continue;
                    foreach (var r in d.results)
                    {
                        // Results without a box are dropped, so a name-only result never reaches
                        // the predictions.
                        if (r?.box == null) continue; // skip unboxed results
                        faces.Add(new FaceResponse.Face
                        {
                            userid = string.IsNullOrWhiteSpace(r.name) ? "unknown" : r.name,
                            confidence = NormalizeConfidence(r.confidence),
                            x_min = r.box.left ?? 0,
                            y_min = r.box.top ?? 0,
                            x_max = (r.box.left ?? 0) + (r.box.width ?? 0),
                            y_max = (r.box.top ?? 0) + (r.box.height ?? 0),
                            zones = null,
                            ignored = false,
                            unknown = false                 // DT "unknown" is represented by no name/match
                        });
                    }
                }
            }

            return new FaceResponse
            {
                success = true,
                predictions = faces.ToArray()
            };
        }
    }
}
