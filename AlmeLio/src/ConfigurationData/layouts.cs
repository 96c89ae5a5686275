/*
 * Saved screen layouts, each a named, user-owned list of rectangles with per-rectangle display
 * settings.
 */
using System.Collections.Generic;

namespace ConfigurationData
{
    public class layouts
    {
        public List<layoutsLayout> layout { get; set; }
    }
    public class layoutsLayout
    {
        public layoutsLayout()
        {
            // main starts at -1, outside any valid list index; rectangles is null until assigned.
            main = -1;
            userident = "";
            name = "";
            ident = "";
        }

        public List<layoutsLayoutRectangle> rectangles { get; set; }
        public string name { get; set; }
        public int main { get; set; }
        public string ident { get; set; }
        public string userident { get; set; }
    }
    public class layoutsLayoutRectangle
    {
        public layoutsLayoutRectangle()
        {
            // New rectangles start in "interval" mode with interval 4 and optimiseAR 1.778, with
            // skipOffline and showDefaultDevice off; index is left at 0.
            mode = "interval";
            interval = 4;
            optimiseAR = 1.778;
            skipOffline = false;
            showDefaultDevice = false;
            coordinates = "";
        }

        public int index { get; set; }
        public string mode { get; set; }
        public string coordinates { get; set; }
        public int interval { get; set; }
        public double optimiseAR { get; set; }
        public bool skipOffline { get; set; }
        public bool showDefaultDevice { get; set; }
    }
}
