using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using static System.Net.Mime.MediaTypeNames;

namespace ConfigurationData
{
    // A face carries a list of FaceTemplate models. Each template may come
    // from a different recognition model and the enrolled Name is oblivious
    // to that - matching just has to compare like with like. Templates
    // without a model tag are treated as ArcFace (FaceTemplate.MadeBy).
    public class Face //A container for models of a person (version1)
    {
        public Face()
        {
            // A new Guid per instance; a loaded face keeps the Ident it was saved with, because
            // the setter overwrites this one.
            Ident = Guid.NewGuid().ToString();

            Name = "";
            Templates = new List<FaceTemplate>();
        }

        public string Name { get; set; }
        public string Ident { get; set; }
        public string Thumbnail { get; set; }
        public List<FaceTemplate> Templates { get; set; }

        /// <summary>
        /// Learn gives each model up to maxTemplates templates of its own, so other models'
        /// templates never push one out.
        /// </summary>
        public void Learn(
            float[] newDetection,
            string modelIdent,
            string base64Thumb = null, // Pass the current thumb if available
            int maxTemplates = 10)
        {
            // Learning compares embeddings, so only other templates from the
            // same model (and embedding dimension) are usable comparisons.
            var comparable = Templates
                .Where(t => t.Embedding != null
                         && t.Embedding.Length == newDetection.Length
                         && t.MadeBy(modelIdent))
                .ToList();

            // CASE 1: Grow 
            if (comparable.Count < maxTemplates)
            {
                // The array is stored, not copied, so a caller changing newDetection later also
                // changes this template.
                Templates.Add(new FaceTemplate { Embedding = newDetection, Model = modelIdent });
            }
            // CASE 2: Evolve 
            else
            {
                // Reached only when the count is at least maxTemplates, so comparable is non-empty
                // if maxTemplates is 1 or more; 0 or less would make First throw.
                var bestMatch = comparable
                    .OrderByDescending(t => Faces.CosineSimilarity(t.Embedding, newDetection))
                    .First();

                float retainFactor = 0.9f;
                float addFactor = 0.1f;
                int len = newDetection.Length;

                // In-place math
                for (int i = 0; i < len; i++)
                {
                    // A 90/10 blend: with old 1.0 and new 0.0 the value becomes 0.9, and
                    // renormalising brings the vector back to unit length for CosineSimilarity.
                    bestMatch.Embedding[i] = (bestMatch.Embedding[i] * retainFactor) + (newDetection[i] * addFactor);
                }

                // Renormalize
                float magnitude = (float)Math.Sqrt(bestMatch.Embedding.Sum(v => v * v));
                if (magnitude > 0)
                {
                    for (int i = 0; i < len; i++) bestMatch.Embedding[i] /= magnitude;
                }
            }

            // Saves every face after each Learn call, whether a template was added or blended.
            AlmeLio.Statics.SaveFaces(true);
        }
    }
}
