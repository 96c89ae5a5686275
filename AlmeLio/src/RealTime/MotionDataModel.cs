/*
 * Holds two integer lists, video and audio, as settable properties.
 */
using System.Collections.Generic;

namespace AlmeLio.RealTime
{
    public class MotionDataModel
    {
        public List<int> video { get; set; }
        public List<int> audio { get; set; }
    }
}
