using System;
using System.Drawing;

namespace AlmeLio.Analytics;

internal sealed partial class ObjectTracker
{
    /// <summary>
    /// How well a detection continues a track; 0 when it cannot.
    ///
    /// Only the same class continues a track. The geometry term is the overlap with where the
    /// track is predicted to be, plus closeness of the centres measured in box sizes, so a fast
    /// mover whose boxes no longer overlap between runs is still followed; a box more than one
    /// box size away is not the same object. Appearance adds its weighted similarity on top
    /// (zero when either side has no descriptor).
    /// </summary>
    private double Score(Track t, Rectangle predicted, Detection d)
    {
        if (!string.Equals(t.Label, d.Label, StringComparison.Ordinal))
        {
            return 0;
        }

        var a = Centre(predicted);
        var b = Centre(d.Rect);
        var size = Math.Max(1d, (predicted.Width + predicted.Height + d.Rect.Width + d.Rect.Height) / 4d);
        var distance = Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y))) / size;
        var overlap = IoU(predicted, d.Rect);
        if (overlap <= 0 && distance >= 1)
        {
            return 0;
        }

        return overlap + Math.Max(0, 1 - distance) + (AppearanceWeight * AppearanceDescriptor.Similarity(t.Appearance, d.Appearance));
    }
}
