/*
 * Resolves a camera's timestamp overlay settings into one immutable value, taking them wholesale
 * from the global configuration or from the camera's own settings. Callers then ask FontSizeFor
 * for the size to draw at a given image width, and use RenderKey to look up a prepared style; that
 * key is built from the colors, outline, background flag and font-size fields but not from
 * Formatter, Location or Opacity.
 */
namespace AlmeLio
{
    public static partial class Statics
    {
        /// <summary>
        /// How to draw the timestamp overlay for a camera. Honors the per-camera
        /// global-vs-local choice so callers don't have to repeat the two-sided ternaries.
        /// </summary>
        public readonly struct TimestampStyle
        {
            public readonly string Formatter;
            public readonly string ForeColor;
            public readonly string BackColor;
            public readonly string OutlineColor;
            public readonly int Location;
            public readonly int FontSize;
            public readonly int OutlineSize;
            public readonly int Opacity;
            public readonly bool FontSizeAuto;
            public readonly bool ShowBack;

            public TimestampStyle(ConfigurationData.objectsCamera cam)
            {
                // The flag picks the source for all ten fields together, with no per-field
                // fallback, so a camera using its own settings never inherits any global value.
                if (cam.settings.timestampuseglobal)
                {
                    var conf = Statics.Conf;
                    Formatter = conf.TimestampFormatter;
                    Location = conf.TimestampLocation;
                    FontSize = conf.TimestampFontSize;
                    FontSizeAuto = conf.TimestampFontSizeAuto;
                    ForeColor = conf.TimestampForeColor;
                    BackColor = conf.TimestampBackColor;
                    OutlineColor = conf.TimestampOutlineColor;
                    OutlineSize = conf.TimestampOutlineSize;
                    ShowBack = conf.TimestampShowBack;
                    Opacity = conf.TimestampOpacity;
                }
                else
                {
                    var s = cam.settings;
                    Formatter = s.timestampformatter;
                    Location = s.timestamplocation;
                    FontSize = s.timestampfontsize;
                    FontSizeAuto = s.timestampfontsizeauto;
                    ForeColor = s.timestampforecolor;
                    BackColor = s.timestampbackcolor;
                    OutlineColor = s.timestampoutlinecolor;
                    OutlineSize = s.timestampoutlinesize;
                    ShowBack = s.timestampshowback;
                    Opacity = s.timestampopacity;
                }
            }

            /// <summary>
            /// With auto sizing on, the stored FontSize is ignored and the size is computed from
            /// the drawn image's width, so one style can yield different sizes for different frame
            /// widths.
            /// </summary>
            public int FontSizeFor(int width) => FontSizeAuto
                ? Utilities.Drawing.GetFontSizeForImage(width)
                : FontSize;

            /// <summary>Cache key for the prepared overlay style.</summary>
            public string RenderKey => $"{ForeColor}|{BackColor}|{OutlineColor}|{OutlineSize}|{ShowBack}|{FontSize}|{FontSizeAuto}";
        }
    }
}
