/*
 * Object detection reply: shared status fields plus FoundObject entries. NanoDetDecoder fills
 * label, confidence and the four integer corners; zones, flags, feedback, frame size and emb_id
 * keep their defaults unless set elsewhere.
 */
using System.Collections.Generic;

namespace AlmeLio.AI.Models
{
    public class ObjectResponse : BaseResponse
    {
        public FoundObject[] predictions { get; set; }
        public class FoundObject
        {
            public string label { get; set; }
            public float confidence { get; set; }
            public int y_min { get; set; }
            public int x_min { get; set; }
            public int y_max { get; set; }
            public int x_max { get; set; }
            public List<int> zones { get; set; }
            /// <summary>
            /// ignored, is_static, vetoed and not_moving default to false, and feedback to 0.
            /// </summary>
            public bool ignored { get; set; } = false;//If the object found is in the ignored zone
            public bool is_static { get; set; } = false;
            public int feedback { get; set; } = 0;
            /// <summary>
            /// Frame width and height are separate from the box corners and are not set by the
            /// decoder.
            /// </summary>
            public int frame_w { get; set; }
            public int frame_h { get; set; }
            public string emb_id { get; set; }
            public bool vetoed { get; set; }
            public bool not_moving { get; set; }
        }
    }
}
