/*
 * Holds preset Emgu CV Bgr colours, converted once from System.Drawing named colours through
 * Extensions.ToBgr when the class is first used.
 */
using Emgu.CV.Structure;
using Emgu.CV;
using System.Drawing;

namespace AlmeLio
{
    public static class Colors
    {
        public static Bgr Orange = Extensions.ToBgr(Color.Orange);
        public static Bgr Red = Extensions.ToBgr(Color.Red);
        public static Bgr Blue = Extensions.ToBgr(Color.Blue);
        public static Bgr Green = Extensions.ToBgr(Color.Green);
        public static Bgr Yellow = Extensions.ToBgr(Color.Yellow);
        public static Bgr Black = Extensions.ToBgr(Color.Black);
        public static Bgr White = Extensions.ToBgr(Color.White);
    }
}
