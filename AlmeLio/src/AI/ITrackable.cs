/*
 * Describes a trackable item: a read-only bounding box, plus settable identity, unknown flag and
 * tracked confidence.
 */
using System.Drawing;

namespace AlmeLio.AI
{
    public interface ITrackable
    {
        public Rectangle BoundingBox { get; }
        public string Identity { get; set; }
        public bool IsUnknown { get; set; }

        public float TrackedConfidence { get; set; }
    }
}
