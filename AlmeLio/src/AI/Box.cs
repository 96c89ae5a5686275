/*
 * Holds an integer rectangle whose four edges are serialized under the lowercase JSON names xmin,
 * ymin, xmax and ymax.
 */
using System.Runtime.Serialization;

namespace AlmeLio.AI
{
    [DataContract]
    public class Box
    {
        [DataMember(Name = "xmin")]
        public int Xmin { get; set; }

        [DataMember(Name = "ymin")]
        public int Ymin { get; set; }

        [DataMember(Name = "ymax")]
        public int Ymax { get; set; }

        [DataMember(Name = "xmax")]
        public int Xmax { get; set; }
    }
}
