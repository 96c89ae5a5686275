/*
 * Holds one camera and label's positive and negative example embeddings and decides vetoes from
 * them. Veto compares the probe's best match among negatives with its best match among positives.
 * Learn blends a near-duplicate into its closest template, appends a distinct example, or folds it
 * in once the list is full. Forget removes a near-exact match. All comparisons use
 * Faces.CosineSimilarity, a plain dot product, so merged vectors are rescaled to unit length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfigurationData
{
    public class FeedbackSet
    {
        public const int MinNegativesForVeto = 3;       // negatives needed before any veto happens
        public const float VetoSimilarity = 0.6f;       // probe must be this close to a negative...
        public const float VetoMargin = 0.1f;           // ...and this much closer to negatives than positives
        public const int MaxTemplates = 20;             // per list (positive / negative)
        public const float DuplicateSimilarity = 0.95f; // above this the example adds nothing

        public int CameraId { get; set; }
        public string Label { get; set; }
        public string Model { get; set; }
        public List<FeedbackTemplate> Positives { get; set; } = new List<FeedbackTemplate>();
        public List<FeedbackTemplate> Negatives { get; set; } = new List<FeedbackTemplate>();

        /// <summary>
        /// A set with no model tag matches any model.
        /// </summary>
        public bool ModelMatches(string modelIdent)
        {
            return string.IsNullOrEmpty(Model) || Model == modelIdent;
        }

        public (bool vetoed, float similarity) Veto(float[] probe)
        {
            // Fewer than three negatives never veto, and the similarity is then reported as 0.
            if (Negatives.Count < MinNegativesForVeto) return (false, 0);

            // Example: neg 0.75 and pos 0.60 differ by 0.15, so the probe is vetoed; with pos 0.70
            // the gap is only 0.05 and it is not. With no positives pos is 0, so any neg above 0.6
            // vetoes. The neg value is returned either way.
            float neg = BestSimilarity(Negatives, probe);
            float pos = BestSimilarity(Positives, probe);

            if (neg > VetoSimilarity && neg - pos > VetoMargin)
                return (true, neg);

            return (false, neg);
        }

        /// <summary>
        /// Starts at 0, so an empty list, or one whose similarities are all negative or skipped,
        /// yields 0. Templates with a null or different-length embedding are skipped.
        /// </summary>
        private static float BestSimilarity(List<FeedbackTemplate> templates, float[] probe)
        {
            float best = 0;
            foreach (var t in templates)
            {
                if (t.Embedding == null || t.Embedding.Length != probe.Length) continue;
                float s = Faces.CosineSimilarity(probe, t.Embedding);
                if (s > best) best = s;
            }
            return best;
        }

        public void Learn(float[] embedding, bool positive)
        {
            // Null or empty embeddings are ignored, leaving both lists unchanged.
            if (embedding == null || embedding.Length == 0) return;
            var list = positive ? Positives : Negatives;

            // compare like with like - stored embeddings are unit length, so the
            // dot product is the cosine similarity Faces.CosineSimilarity uses
            var nearest = list.Where(t => t.Embedding != null && t.Embedding.Length == embedding.Length)
                              .OrderByDescending(t => Faces.CosineSimilarity(t.Embedding, embedding))
                              .FirstOrDefault();

            // already basically known - blend it in rather than adding a copy
            // (same 90/10 evolve-and-renormalise as Face.Learn)
            if (nearest != null && Faces.CosineSimilarity(nearest.Embedding, embedding) > DuplicateSimilarity)
            {
                MergeInto(nearest, embedding);
                return;
            }

            // Below MaxTemplates (20), an example that is not a near-duplicate is appended as its
            // own template.
            if (list.Count < MaxTemplates)
            {
                list.Add(new FeedbackTemplate { Embedding = embedding });
                return;
            }

            // full - fold it into the closest existing template
            if (nearest == null) return;
            // Reached only when the list is full and a same-length template exists; a full list
            // with none has already dropped the example.
            MergeInto(nearest, embedding);
        }

        /// <summary>
        /// Blends 90% old with 10% new, then rescales to unit length, summing the magnitude in
        /// double. Example: [1,0] merged with [0,1] becomes [0.9,0.1], magnitude about 0.906,
        /// giving about [0.994,0.110].
        /// </summary>
        private static void MergeInto(FeedbackTemplate target, float[] embedding)
        {
            for (int i = 0; i < embedding.Length; i++)
                target.Embedding[i] = (target.Embedding[i] * 0.9f) + (embedding[i] * 0.1f);

            double mag = 0;
            for (int i = 0; i < target.Embedding.Length; i++) mag += target.Embedding[i] * target.Embedding[i];
            float magnitude = (float)Math.Sqrt(mag);
            if (magnitude > 0)
                for (int i = 0; i < target.Embedding.Length; i++) target.Embedding[i] /= magnitude;
        }

        /// <summary>
        /// Removes at most one template, the closest, and only when its similarity exceeds 0.99.
        /// Returns whether anything was removed, and false for null, empty or unmatched input.
        /// </summary>
        public bool Forget(float[] embedding, bool positive)
        {
            if (embedding == null || embedding.Length == 0) return false;
            var list = positive ? Positives : Negatives;

            FeedbackTemplate match = null;
            float best = 0;
            foreach (var t in list)
            {
                if (t.Embedding == null || t.Embedding.Length != embedding.Length) continue;
                float s = Faces.CosineSimilarity(embedding, t.Embedding);
                if (s > best) { best = s; match = t; }
            }

            if (match != null && best > 0.99f)
            {
                list.Remove(match);
                return true;
            }
            return false;
        }
    }
}
