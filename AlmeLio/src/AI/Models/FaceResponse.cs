/*
 * Face reply: each Face carries pixel box corners, a user id, confidence, zone flags and landmark
 * points. It exposes them through ITrackable by aliasing properties, so writes made through the
 * interface change the serialized fields.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;

namespace AlmeLio.AI.Models
{
    public class FaceResponse : BaseResponse
    {
        public Face[] predictions { get; set; }

        /// <summary>
        /// BoundingBox turns corners into x, y, width, height: x_min 10 and x_max 50 give width 40.
        /// </summary>
        public class Face : ITrackable
        {
            public string userid { get; set; }
            
            public float confidence { get; set; }
            public int y_min { get; set; }
            public int x_min { get; set; }
            public int y_max { get; set; }
            public int x_max { get; set; }
            public List<int> zones { get; set; }
            public bool ignored { get; set; } = false;//If the object found is in the ignored zone
            public bool unknown { get; set; } = false;
            /// <summary>
            /// Landmark points are read and written with a custom converter for PointF arrays.
            /// </summary>
            [JsonConverter(typeof(AlmeLio.Utilities.Json.PointFArrayConverter))]
            public PointF[] Landmarks { get; set; }

            // ITrackable Implementation
            public Rectangle BoundingBox => new Rectangle(x_min, y_min, x_max - x_min, y_max - y_min);
            /// <summary>
            /// Identity, IsUnknown and TrackedConfidence read and write userid, unknown and
            /// confidence directly.
            /// </summary>
            public string Identity { get => userid; set => userid = value; }
            public bool IsUnknown { get => unknown; set => unknown = value; }
            public float TrackedConfidence { get => confidence; set => confidence = value; }
        }

        }
    }
