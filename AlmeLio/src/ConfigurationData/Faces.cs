using AlmeLio.AI.ONNX;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace ConfigurationData
{
    /// <summary>
    /// The enrolled people; each Face holds several templates, one for each detection it learned
    /// from.
    /// </summary>
    public class Faces
    {
        public List<Face> faces { get; set; } = new List<Face>();

        public Face GetFace(string ident)
        {
            // Returns null when no face has this ident; the first match wins if idents repeat.
            return faces.FirstOrDefault(p => p.Ident == ident);
        }

        // Match a probe embedding against every face template made by the given
        // embedding model. Only comparable (same-dimension, same-model) templates
        // are scored; the thresholds come from ModelDefinition so the cutoff
        // matches the cosine distribution of the active model.
        public (Face face, float score) FindBestMatch(float[] probeEmbedding, string modelIdent)
        {
            (float threshold, float lo, float hi) t = ModelDefinition.FaceMatchThresholds(modelIdent);

            // Only a score above zero can win, so probes with zero or negative similarity to every
            // template find no face.
            Face bestFace = null;
            float bestRawScore = 0f;

            foreach (var face in faces)
            {
                foreach (var template in face.Templates)
                {
                    if (template.Embedding == null || template.Embedding.Length != probeEmbedding.Length) continue;
                    if (!template.MadeBy(modelIdent)) continue; // never compare across embedding spaces

                    float rawScore = CosineSimilarity(probeEmbedding, template.Embedding);
                    if (rawScore > bestRawScore)
                    {
                        bestRawScore = rawScore;
                        bestFace = face;
                    }
                }
            }

            // The threshold gates the raw score; lo and hi only scale the reported confidence, so
            // with lo above threshold a match can be returned with score 0.
            if (bestRawScore > t.threshold)
            {
                float normalizedScore = GetNormalizedScore(bestRawScore, t.lo, t.hi);
                return (bestFace, normalizedScore);
            }

            // No match gives (null, 0), which callers must treat as unknown.
            return (null, 0f);
        }

        /// <summary>
        /// Converts the raw cosine similarity into a 0-to-1 "Confidence" for the UI/Logs.
        /// </summary>
        private float GetNormalizedScore(float rawSimilarity, float minThreshold, float maxThreshold)
        {
            // Linear map from lo to hi: with lo 0.3 and hi 0.7, a raw score of 0.5 gives 0.5 and
            // 0.62 gives 0.8, rounded to two places.
            if (rawSimilarity < minThreshold) return 0f;
            if (rawSimilarity >= maxThreshold) return 1f;

            float normalized = (rawSimilarity - minThreshold) / (maxThreshold - minThreshold);

            return (float)Math.Round(normalized, 2);
        }

        /// <summary>
        /// Both arrays must be the same length, since B is indexed by A's length, and of unit
        /// length for the dot product to be the cosine.
        /// </summary>
        public static float CosineSimilarity(float[] A, float[] B)
        {
            float dotProduct = 0;
            int i = 0;
            int vectorSize = Vector<float>.Count;

            // 1. SIMD Acceleration
            for (; i <= A.Length - vectorSize; i += vectorSize)
            {
                Vector<float> vecA = new Vector<float>(A, i);
                Vector<float> vecB = new Vector<float>(B, i);
                dotProduct += Vector.Dot(vecA, vecB);
            }

            // 2. Process the tail
            for (; i < A.Length; i++)
            {
                dotProduct += A[i] * B[i];
            }

            // NOTE: No normalization here!
            // We assume both A and B are normalized (ArcFace output is always unit length).
            // Therefore, Dot Product == Cosine Similarity.
            return dotProduct;
        }

    }
}
