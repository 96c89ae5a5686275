/*
 * Keeps per-camera, per-label banks of positive and negative feedback embeddings and answers
 * whether a new detection should be vetoed. Every public method takes the _sync lock, and the
 * first four find their set through GetSetInternal, which lowercases and trims the label so
 * "Person " and "person" share one set. Learn creates sets and restarts one whose model differs.
 * ShouldVeto and Forget only look sets up and ignore those stored under another model. The per-set
 * math lives in FeedbackSet.
 */
using AlmeLio.AI.ONNX;
using System.Collections.Generic;
using System.Linq;

namespace ConfigurationData
{
    public class DetectionFeedback
    {
        public List<FeedbackSet> sets { get; set; } = new List<FeedbackSet>();

        /// <summary>
        /// Held by every public method below, so lookups, lazy creation, resets and in-place
        /// template merges on shared sets don't interleave across threads.
        /// </summary>
        private readonly System.Threading.Lock _sync = new System.Threading.Lock();

        /// <summary>
        /// With create false it only looks the set up and returns null when absent. With create
        /// true it adds a missing set tagged with modelIdent, or empties an existing one whose
        /// model differs.
        /// </summary>
        private FeedbackSet GetSetInternal(int cameraId, string label, string modelIdent, bool create)
        {
            label = (label ?? "").ToLowerInvariant().Trim();
            // The model is ignored here and checked separately; FirstOrDefault means only the
            // first set with a given camera and label is ever used.
            var set = sets.FirstOrDefault(p => p.CameraId == cameraId && p.Label == label);
            if (set == null)
            {
                if (!create) return null;
                set = new FeedbackSet { CameraId = cameraId, Label = label, Model = modelIdent };
                sets.Add(set);
                return set;
            }

            // a camera can change its detection model, in which case the stored
            // embeddings are an incomparable space - start that set over
            if (create && !set.ModelMatches(modelIdent))
            {
                set.Positives.Clear();
                set.Negatives.Clear();
                set.Model = modelIdent;
            }

            return set;
        }

        public (bool vetoed, float similarity) ShouldVeto(float[] probe, int cameraId, string label, string modelIdent)
        {
            // A null probe is never vetoed, and the lock is not taken.
            if (probe == null) return (false, 0);

            lock (_sync)
            {
                var set = GetSetInternal(cameraId, label, modelIdent, false);
                if (set == null) return (false, 0);
                if (!set.ModelMatches(modelIdent)) return (false, 0); // stored under another model, meaningless here
                return set.Veto(probe);
            }
        }

        public void Learn(int cameraId, string label, string modelIdent, float[] embedding, bool positive)
        {
            lock (_sync)
            {
                var set = GetSetInternal(cameraId, label, modelIdent, true);
                // A set with no model tag passes ModelMatches and is not reset, so it adopts the
                // caller's model here.
                if (string.IsNullOrEmpty(set.Model)) set.Model = modelIdent;
                set.Learn(embedding, positive);
            }
        }

        public bool Forget(int cameraId, string label, string modelIdent, float[] embedding, bool positive)
        {
            lock (_sync)
            {
                var set = GetSetInternal(cameraId, label, modelIdent, false);
                if (set == null || !set.ModelMatches(modelIdent)) return false;
                return set.Forget(embedding, positive);
            }
        }

        public bool HasFeedback(int cameraId)
        {
            lock (_sync)
            {
                // Counts only sets holding at least one example, regardless of label or model.
                return sets.Any(p => p.CameraId == cameraId && (p.Positives.Count > 0 || p.Negatives.Count > 0));
            }
        }

        public int Clear(int cameraId, string label = "")
        {
            label = (label ?? "").ToLowerInvariant().Trim();
            lock (_sync)
            {
                // cameraId -1 matches every camera and an empty label matches every label. For
                // example, Clear(-1) empties everything and Clear(3, " Dog") removes only camera
                // 3's "dog" set. Returns the number of sets removed.
                return sets.RemoveAll(p => (cameraId == -1 || p.CameraId == cameraId) && (label == "" || p.Label == label));
            }
        }

        public void CopyCamera(int sourceCameraId, int destCameraId)
        {
            // Without this return, the removal below would delete the source's own sets and leave
            // nothing to copy.
            if (sourceCameraId == destCameraId) return;
            lock (_sync)
            {
                sets.RemoveAll(p => p.CameraId == destCameraId);
                // ToList snapshots the source sets, since adding to sets while enumerating the
                // live query would throw.
                foreach (var src in sets.Where(p => p.CameraId == sourceCameraId).ToList())
                {
                    // Embeddings are copied with ToArray, so in-place merges on one camera never
                    // change the other's vectors; null embeddings stay null.
                    sets.Add(new FeedbackSet
                    {
                        CameraId = destCameraId,
                        Label = src.Label,
                        Model = src.Model,
                        Positives = src.Positives.Select(t => new FeedbackTemplate { Embedding = t.Embedding?.ToArray() }).ToList(),
                        Negatives = src.Negatives.Select(t => new FeedbackTemplate { Embedding = t.Embedding?.ToArray() }).ToList()
                    });
                }
            }
        }
    }
}
