using AlmeLio.AI.Models;
using AlmeLio.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.AI
{
    /// <summary>
    /// Helper methods for Double Take face recognition integration.
    /// </summary>
    public sealed class DoubleTakeHelpers
    {
        /// <summary>
        /// Normalize confidence scores.
        /// - Scores > 1 but <= 100 are assumed to be 0-100 scale and converted to 0-1.
        /// - Scores > 100 are clamped to 1.
        /// - Scores <= 0 are assumed to be null/none and return 0.
        /// - Otherwise returns as-is (0-1 scale).
        /// </summary>
        private static float NormalizeConfidence(float? c)
        {
            if (c == null || c <= 0f) return 0f;
            var v = c.Value;
            if (v <= 1f) return v;
            if (v <= 100f) return v / 100f;
            return 1f;
        }

        /// <summary>
        /// Convert a Double Take match response to FaceResponse format.
        /// </summary>
        public static FaceResponse ConvertMatchToFaceResponse(DtMatch m)
        {
            var dtFaces = new List<FaceResponse.Face>();
            if (m?.response != null)
            {
                foreach (var d in m.response)
                {
                    if (d?.results != null)
                    {
                        foreach (var r in d.results)
                        {
                            if (r?.box != null)
                            {
                                var x0 = r.box?.left ?? 0;
                                var y0 = r.box?.top  ?? 0;
                                var x1 = x0 + (r.box?.width  ?? 0);
                                var y1 = y0 + (r.box?.height ?? 0);
                                dtFaces.Add(new FaceResponse.Face
                                {
                                    userid     = string.IsNullOrWhiteSpace(r.name) ? "unknown" : r.name,
                                    confidence = NormalizeConfidence(r.confidence),
                                    x_min      = x0,
                                    y_min      = y0,
                                    x_max      = x1,
                                    y_max      = y1,
                                    zones      = null,
                                    ignored    = false,
                                    unknown    = false
                                });
                            }
                        }
                    }
                }
            }
            return new FaceResponse
            {
                success     = true,
                predictions = dtFaces.ToArray()
            };
        }

        // DTOs for Double Take responses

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
            public string type { get; set; }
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
            public string detector { get; set; }
            public DtResult[] results { get; set; }
            public string filename { get; set; }
        }

        public sealed class DtResult
        {
            public string name { get; set; }
            public float? confidence { get; set; }
            public bool? match { get; set; }
            public DtBox box { get; set; }
        }

        public sealed class DtBox
        {
            public int? top { get; set; }
            public int? left { get; set; }
            public int? width { get; set; }
            public int? height { get; set; }
        }

        /// <summary>
        /// Poll the Double Take API to fetch the newest manual match result.
        /// </summary>
        public static async Task<DtMatch> PollForNewestManualMatchAsync(HttpClient cl, DateTime t0Utc, CancellationToken ct = default)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < deadline)
            {
                using (StringContent emptyJson = new StringContent("{}", System.Text.Encoding.UTF8, "application/json"))
                {
                // Filter to "manual" matches created no earlier than ~2s before the upload, newest first.
                using (HttpResponseMessage resp = await cl.PostAsync(
                    Extensions.CombineURL(Statics.Conf.DoubleTake.URL, "/api/match?page=1"),
                    emptyJson,
                    ct).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
#if DEBUG
                    Logger.LogDebug($"[DoubleTake] match list HTTP {(int)resp.StatusCode} US={resp.IsSuccessStatusCode}", true);
#endif
                    if (resp.IsSuccessStatusCode)
                    {
                        DtMatchList list = JsonConvert.DeserializeObject<DtMatchList>(text);
                        DtMatch newest = list?.matches?
                            .Where(x => x != null && string.Equals(x.type, "manual", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(x => x.createdAt)
                            .FirstOrDefault(x => x.createdAt >= t0Utc.AddSeconds(-2));
                        if (newest != null)
                            return newest;
                    }
                }
                }
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
            return null;
        }
    }
}
