using AlmeLio.AI.ONNX;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class FaceTemplate
    {
        // Identity of the embedding model that produced this vector. Empty on
        // templates written before multi-model support existed - treated as
        // legacy ArcFace (see MadeBy) so old saves still match under ArcFace.
        public string Model { get; set; } = "";

        [JsonIgnore]
        [XmlIgnore]
        public float[] Embedding { get; set; }

        /// <summary>
        /// True when this template was produced by the given embedding model.
        /// Legacy templates (no Model tag) belong to the ArcFace era.
        /// </summary>
        public bool MadeBy(string modelIdent)
        {
            if (!string.IsNullOrEmpty(Model))
                return Model == modelIdent;
            // Untagged templates count as made by a model only when ModelDefinition.IsLegacy says
            // that model is the legacy one.
            return ModelDefinition.IsLegacy(modelIdent);
        }

        public List<float> weights
        {
            get
            {
                return Embedding?.ToList() ?? new List<float>();
            }
            set
            {
                Embedding = value?.ToArray() ?? new float[0];
            }
        }
    }
}
