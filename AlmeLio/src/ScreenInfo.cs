/*
 * Describes one display by device name, turning its left, top, right and bottom edges into a size
 * and bounds; e.g. edges 0, 0, 1920, 1080 give 1920×1080.
 */
using System.Drawing;
using Emgu.CV;


namespace AlmeLio
{
    public class ScreenInfo
    {
        public string DeviceName;
        public Size Size;
        public Rectangle Bounds;
        public ScreenInfo(string deviceName, int left, int top, int right, int bottom)
        {
            DeviceName = deviceName;
            Size = new Size(right - left, bottom - top);
            Bounds = new Rectangle(left, top, Size.Width, Size.Height);
        }
    }
}
