using System;
using System.Drawing;
using System.Globalization;
using Emgu.CV.Structure;
using SixLabors.Fonts;
using Font = SixLabors.Fonts.Font;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Text overlay measures and colours shared by the overlay renderers (YuvDrawing, timestamps):
    /// fonts, padding, text box sizes, overlay positions, and colours from "r,g,b" settings.
    /// </summary>
    public static class Drawing
    {
        /// <summary>A font by family, size and style (with the fallbacks of FontUtilities); null when none can be loaded.</summary>
        public static Font GetFont(string name, int size, bool bold, bool italic)
        {
            return FontUtilities.GetFont(name, size, bold, italic);
        }

        /// <summary>The overlay font size for a frame width (1/64 of it, 8 to 72).</summary>
        public static int GetFontSizeForImage(int width)
        {
            return Math.Clamp(width / 64, 8, 72);
        }

        /// <summary>The space around overlay text: a quarter of the font size, at least 2.</summary>
        public static int GetTextPadding(Font font)
        {
            return font == null ? 2 : Math.Max(2, (int)Math.Round(font.Size / 4f));
        }

        /// <summary>
        /// The box for lines of text: each line's width and height include the padding (so a line
        /// centred in the box keeps padX/2 at each side); the box is as wide as the widest line
        /// and as tall as all lines.
        /// </summary>
        public static Size MeasureText(string[] lines, Font font, int padX, int padY, out int[] lineWidths, out int[] lineHeights)
        {
            lines ??= Array.Empty<string>();
            lineWidths = new int[lines.Length];
            lineHeights = new int[lines.Length];
            if (font == null)
                return Size.Empty;
            var options = new TextOptions(font);
            int lineHeight = (int)Math.Ceiling(TextMeasurer.MeasureAdvance("Ag", options).Height);
            int w = 0, h = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                int ink = string.IsNullOrEmpty(lines[i]) ? 0 : (int)Math.Ceiling(TextMeasurer.MeasureSize(lines[i], options).Width);
                lineWidths[i] = ink + padX;
                lineHeights[i] = lineHeight + padY;
                w = Math.Max(w, lineWidths[i]);
                h += lineHeights[i];
            }
            return new Size(w, h);
        }

        /// <summary>The size of one line of text without padding.</summary>
        public static Size MeasureText(string text, Font font)
        {
            if (string.IsNullOrEmpty(text) || font == null)
                return Size.Empty;
            var options = new TextOptions(font);
            var ink = TextMeasurer.MeasureSize(text, options);
            var advance = TextMeasurer.MeasureAdvance(text, options);
            return new Size((int)Math.Ceiling(ink.Width), (int)Math.Ceiling(Math.Max(ink.Height, advance.Height)));
        }

        /// <summary>Where an overlay of the given size goes in a frame for a location.</summary>
        public static Point GetOverlayLocation(Size frame, Size overlay, Enums.OverlayLocation location)
        {
            int right = Math.Max(0, frame.Width - overlay.Width);
            int bottom = Math.Max(0, frame.Height - overlay.Height);
            return location switch
            {
                Enums.OverlayLocation.TopRight => new Point(right, 0),
                Enums.OverlayLocation.BottomLeft => new Point(0, bottom),
                Enums.OverlayLocation.BottomRight => new Point(right, bottom),
                Enums.OverlayLocation.TopMiddle => new Point(right / 2, 0),
                Enums.OverlayLocation.BottomMiddle => new Point(right / 2, bottom),
                Enums.OverlayLocation.Middle => new Point(right / 2, bottom / 2),
                _ => new Point(0, 0)
            };
        }

        /// <summary>A colour from "r,g,b" (or "#rrggbb"); opacity in percent sets its alpha.</summary>
        public static Color GetColor(string color, int opacityPercent)
        {
            var c = Statics.FromHtml(color);
            int alpha = (int)Math.Round(Math.Clamp(opacityPercent, 0, 100) * 2.55);
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        /// <summary>The Bgr of an "r,g,b" (or "#rrggbb") colour setting.</summary>
        public static Bgr GetBgr(string color)
        {
            var c = Statics.FromHtml(color);
            return new Bgr(c.B, c.G, c.R);
        }
    }
}
