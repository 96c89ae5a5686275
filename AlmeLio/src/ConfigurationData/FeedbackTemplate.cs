using AlmeLio.AI.ONNX;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace ConfigurationData
{
    // compare FeedbackTemplates only when both the label and the recognition
    // model match - feedback learned under one model does not transfer to another
    public class FeedbackTemplate
    {
        [JsonIgnore]
        [XmlIgnore]
        public float[] Embedding { get; set; }

        /// <summary>
        /// A missing vector is written as an empty list, and null read back gives an empty array,
        /// not null.
        /// </summary>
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
