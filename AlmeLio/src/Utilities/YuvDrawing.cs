/*
 * Draws text labels into planar YUV frames, where the Mat holds a full-size Y plane followed by
 * half-size U and V planes. The public DrawText variants take the font from the camera settings or
 * the config default, measure the text with padding, round the size up to even numbers and choose
 * a rectangle: above a point, centred on it, beside an anchor, or at an overlay location.
 * DrawTextCore then fills the background, renders each line into a coverage mask and passes it to
 * BlendMask, which writes luma and chroma. DrawTextAt takes the same mask path but paints no
 * background.
 */
using System;
using System.Drawing;
using ConfigurationData;
using Emgu.CV.Structure;
using Emgu.CV;
using SixLabors.Fonts;
using Font = SixLabors.Fonts.Font;
using U = AlmeLio.YUVTools.Processing;
using AlmeLio.YUVTools;

namespace AlmeLio.Utilities
{
    public class YuvDrawing
    {

        public static void DrawText(Mat target, Point p, string txt, objectsCameraSettings settings)
        {
            Font font = Drawing.GetFont(settings.fontfamily, settings.timestampfontsize, false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size size = Drawing.MeasureText([txt], font, padding, padding, out var lineWidths, out var lineHeights);
            // Odd sizes are rounded up to even, so 37 becomes 38, because each chroma sample
            // covers a 2x2 pixel block.
            if (size.Width % 2 != 0) size.Width++;
            if (size.Height % 2 != 0) size.Height++;
            // Moves the label up by its own height, so p marks its bottom-left corner; with p.Y 10
            // and a height of 24 the result clamps to 0.
            p.Y = Math.Max(0, p.Y - size.Height);
            DrawTextCore(target, new Rectangle(p, size), [txt],
                Drawing.GetBgr(settings.timestampbackcolor), Drawing.GetBgr(settings.timestampforecolor),
                font, size, lineWidths, lineHeights, padding);
        }

        /// <summary>
        /// Same as the overload above, but the caller picks the colours instead of the camera's
        /// timestamp colours.
        /// </summary>
        public static void DrawText(Mat target, Point p, string txt, objectsCameraSettings settings, Bgr backColor, Bgr labelColor)
        {
            Font font = Drawing.GetFont(settings.fontfamily, settings.timestampfontsize, false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size size = Drawing.MeasureText([txt], font, padding, padding, out var lineWidths, out var lineHeights);
            if (size.Width % 2 != 0) size.Width++;
            if (size.Height % 2 != 0) size.Height++;
            p.Y = Math.Max(0, p.Y - size.Height);
            DrawTextCore(target, new Rectangle(p, size), [txt],
                backColor, labelColor, font, size, lineWidths, lineHeights, padding);
        }

        /// <summary>
        /// Draws text centered at the specified point
        /// </summary>
        public static void DrawTextCentered(Mat target, Point centre, string txt, objectsCameraSettings settings)
        {
            // Empty text returns before any font lookup or measuring.
            if (string.IsNullOrEmpty(txt)) return;
            Font font = Drawing.GetFont(settings.fontfamily, settings.timestampfontsize, false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size size = Drawing.MeasureText([txt], font, padding, padding, out var lineWidths, out var lineHeights);
            if (size.Width % 2 != 0) size.Width++;
            if (size.Height % 2 != 0) size.Height++;
            // Centre (100,50) with a 40x20 label gives a rectangle starting at (80,40).
            var rect = new Rectangle(centre.X - size.Width / 2, centre.Y - size.Height / 2, size.Width, size.Height);
            DrawTextCore(target, rect, [txt],
                Drawing.GetBgr(settings.timestampbackcolor), Drawing.GetBgr(settings.timestampforecolor),
                font, size, lineWidths, lineHeights, padding);
        }

        /// <summary>
        /// Draws text positioned beside an anchor point in a direction given by the (nx, ny) unit vector.
        /// The label's offset from anchor scales with its rendered size (measure-first, not fixed px)
        /// so it never drifts away at high resolution.
        /// </summary>
        public static void DrawTextBeside(Mat target, Point anchor, double nx, double ny, int gap, string txt, objectsCameraSettings settings, bool keepInFrame = false)
        {
            if (string.IsNullOrEmpty(txt)) return;
            Font font = Drawing.GetFont(settings.fontfamily, settings.timestampfontsize, false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size size = Drawing.MeasureText([txt], font, padding, padding, out var lineWidths, out var lineHeights);
            if (size.Width % 2 != 0) size.Width++;
            if (size.Height % 2 != 0) size.Height++;
            // Projected extent of the label rect along the outward direction (bounding-half-diagonal).
            double reach = (Math.Abs(size.Width * nx) + Math.Abs(size.Height * ny)) / 2 + gap;
            // With nx 1, ny 0, a 60x20 label and gap 5, reach is 35, so the label centre sits 35
            // px right of the anchor and its left edge exactly 5 px away.
            Point pos = new Point(Convert.ToInt32(anchor.X + nx * reach), Convert.ToInt32(anchor.Y + ny * reach));
            var rect = new Rectangle(pos.X - size.Width / 2, pos.Y - size.Height / 2, size.Width, size.Height);
            if (keepInFrame)
            {
                Size frame = U.RealSize(target);
                // If the label is wider than the frame, Min gives a negative value and Max pulls
                // it back to 0, so the overflow spills off the right edge.
                rect.X = Math.Max(0, Math.Min(rect.X, frame.Width - rect.Width));
                rect.Y = Math.Max(0, Math.Min(rect.Y, frame.Height - rect.Height));
            }
            DrawTextCore(target, rect, [txt],
                Drawing.GetBgr(settings.timestampbackcolor), Drawing.GetBgr(settings.timestampforecolor),
                font, size, lineWidths, lineHeights, padding);
        }

        /// <summary>
        /// Uses the camera's font size but ignores any position and places the text in the middle
        /// of the frame.
        /// </summary>
        public static void DrawText(Mat target, string txt, objectsCameraSettings settings, Bgr color, Bgr label)
        {
            Font font = Drawing.GetFont(settings.fontfamily, settings.timestampfontsize, false, false);
            if (font == null) { return; }
            DrawText(target, [txt], Enums.OverlayLocation.Middle, color, label, font);
        }

        public static void DrawText(Mat target, string txt, objectsCameraSettings settings)
        {
            // The font size comes from the image width, not from timestampfontsize, so the label
            // scales with resolution.
            Font font = Drawing.GetFont(settings.fontfamily, Drawing.GetFontSizeForImage(target.Width), false, false);
            if (font == null) { return; }
            DrawText(target, [txt], Enums.OverlayLocation.Middle,
                Drawing.GetBgr(settings.timestampbackcolor),
                Drawing.GetBgr(settings.timestampforecolor), font);
        }

        /// <summary>
        /// Will draw text with a filled background at the given overlay location.
        /// </summary>
        /// <param name="target">Mat</param>
        /// <param name="text">String containing text to draw</param>
        public static void DrawText(Mat target, string[] text, Enums.OverlayLocation loc = Enums.OverlayLocation.BottomMiddle,
            Bgr? backColor = null, Bgr? foreColor = null, Font font = null)
        {
            // When no colours are passed, the text is white on dark grey.
            Bgr back = backColor ?? new Bgr(20, 20, 20);
            Bgr fore = foreColor ?? new Bgr(255, 255, 255);
            Size size = U.RealSize(target);
            // When no font is passed, the config default font is sized to the frame width.
            if (font == null) font = Drawing.GetFont(Statics.Conf.DefaultFont, Drawing.GetFontSizeForImage(target.Width), false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size txtSize = Drawing.MeasureText(text, font, padding, padding, out var lineWidths, out var lineHeights);
            Point p = Drawing.GetOverlayLocation(size, txtSize, loc);
            DrawTextCore(target, new Rectangle(p, txtSize), text, back, fore, font, txtSize, lineWidths, lineHeights, padding);
        }

        /// <summary>
        /// Will draw text with a filled background at the given overlay location. Text will be constrained to subrectangle
        /// </summary>
        /// <param name="target">Mat</param>
        /// <param name="text">String containing text to draw</param>
        public static void DrawText(Mat target, Rectangle subRect, string[] text, Enums.OverlayLocation loc = Enums.OverlayLocation.BottomMiddle,
            Bgr? backColor = null, Bgr? foreColor = null, Font font = null)
        {
            Bgr back = backColor ?? new Bgr(20, 20, 20);
            Bgr fore = foreColor ?? new Bgr(255, 255, 255);
            // The font is sized to the sub-rectangle's width rather than the whole frame.
            if (font == null) font = Drawing.GetFont(Statics.Conf.DefaultFont, Drawing.GetFontSizeForImage(subRect.Width), false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size txtSize = Drawing.MeasureText(text, font, padding, padding, out var lineWidths, out var lineHeights);
            Point pLocal = Drawing.GetOverlayLocation(subRect.Size, txtSize, loc);
            // GetOverlayLocation works relative to subRect, so its result is shifted by subRect's
            // origin into frame coordinates.
            var rec = new Rectangle(subRect.X + pLocal.X, subRect.Y + pLocal.Y, txtSize.Width, txtSize.Height);
            DrawTextCore(target, rec, text, back, fore, font, txtSize, lineWidths, lineHeights, padding);
        }

        /// <summary>
        /// The caller fixes the rectangle; DrawTextCore centres the text inside it, and text larger
        /// than rec is cut off.
        /// </summary>
        public static void DrawText(Mat target, Rectangle rec, string[] txt, Bgr backColor, Bgr foreColor, Font font = null)
        {
            if (font == null) font = Drawing.GetFont(Statics.Conf.DefaultFont, Drawing.GetFontSizeForImage(rec.Width), false, false);
            if (font == null) return;
            int padding = Drawing.GetTextPadding(font);
            Size size = Drawing.MeasureText(txt, font, padding, padding, out var lineWidths, out var lineHeights);
            DrawTextCore(target, rec, txt, backColor, foreColor, font, size, lineWidths, lineHeights, padding);
        }

        private static void DrawTextCore(Mat target, Rectangle rec, string[] txt,
            Bgr backColor, Bgr foreColor, Font font, Size txtSize, int[] lineWidths, int[] lineHeights, int padding)
        {
            // Sizes are made even again because this overload's callers pass the unrounded
            // measurement.
            if (txtSize.Width % 2 != 0) { txtSize.Width++; }
            if (txtSize.Height % 2 != 0) { txtSize.Height++; }
            // Clipping to rec means an oversized label loses its outer edges; a zero-size result
            // draws nothing, not even the background.
            txtSize.Width = Math.Min(txtSize.Width, rec.Width);
            txtSize.Height = Math.Min(txtSize.Height, rec.Height);
            if (txtSize.Width <= 0 || txtSize.Height <= 0) { return; }

            // The background covers all of rec, even when rec is larger than the text.
            U.FillRectangle(target, rec, backColor);

            // Holds one coverage byte per pixel, in rows txtSize.Width long, starting at zero so
            // uncovered pixels leave the frame unchanged.
            var mask = new byte[txtSize.Width * txtSize.Height];
            int yCursor = 0;
            for (int i = 0; i < txt.Length; i++)
            {
                if (!string.IsNullOrEmpty(txt[i]))
                {
                    // Centres each line on its own; lineWidths and lineHeights are indexed per
                    // line, so they must be as long as txt.
                    float x = (txtSize.Width - lineWidths[i]) / 2f;
                    TextRasterizer.Render(mask, txtSize.Width, txtSize.Height, txt[i], font, x + padding / 2, yCursor + padding / 2);
                }
                // Empty or null lines still move the cursor down, so blank lines keep their
                // vertical space.
                yCursor += lineHeights[i];
            }

            // Centres the mask inside rec, which matters when the caller's rectangle is larger
            // than the text.
            var textRec = new Rectangle(
                rec.X + (rec.Width - txtSize.Width) / 2,
                rec.Y + (rec.Height - txtSize.Height) / 2,
                txtSize.Width, txtSize.Height);

            BlendMask(target, mask, textRec, foreColor);
        }

        /// <summary>
        /// Draws text with its bounding box's top-left at point p.
        /// </summary>
        public static void DrawTextAt(Mat target, Point p, string txt, Font font, Bgr foreColor)
        {
            if (string.IsNullOrEmpty(txt) || font == null) { return; }
            // This measurement adds no padding, so the mask is exactly the size of the text.
            Size size = Drawing.MeasureText(txt, font);
            if (size.Width <= 0 || size.Height <= 0) { return; }
            var mask = new byte[size.Width * size.Height];
            TextRasterizer.Render(mask, size.Width, size.Height, txt, font, 0f, 0f);
            BlendMask(target, mask, new Rectangle(p, size), foreColor);
        }

        /// <summary>
        /// Blends <paramref name="foreColor"/> into the YUV target through a coverage mask.
        /// Chroma is only updated where the covered region also owns a full even 2x2 chroma block,
        /// so adjacent fields cannot overwrite the same subsampled sample.
        /// </summary>
        private static unsafe void BlendMask(Mat target, byte[] mask, Rectangle rect, Bgr foreColor)
        {
            U.BgrToYuv(foreColor, out byte yc, out byte uc, out byte vc);

            int target_step = target.Step;
            int target_width = target.Width;
            // The Y plane is two thirds of the buffer's rows; a 1080-line frame is stored in 1620
            // rows.
            int target_height = target.Rows * 2 / 3;
            int mask_width = rect.Width;

            // Clips the label to the visible image so that no write lands outside the Y plane.
            Rectangle paintable = Rectangle.Intersect(rect, new Rectangle(0, 0, target_width, target_height));
            // Left and top are rounded up to even values and right and bottom down; X 3 and Right
            // 10 give columns 4 to 9, so column 3 is not painted even in luma.
            int left = (paintable.X + 1) & ~1;
            int top = (paintable.Y + 1) & ~1;
            int right = paintable.Right & ~1;
            int bottom = paintable.Bottom & ~1;
            int width = right - left;
            int height = bottom - top;
            if (width <= 0 || height <= 0) { return; }

            // The clipped region may start inside the mask, so these offsets skip the mask columns
            // and rows that were cut off.
            int maskX = left - rect.X;
            int maskY = top - rect.Y;
            byte* yp = (byte*)target.DataPointer;
            // The U plane starts right after the Y plane; each chroma plane has a stride of step/2
            // and height/2 rows, so V follows U.
            byte* up = yp + target_step * target_height;
            byte* vp = up + target_step / 2 * target_height / 2;

            for (int row = 0; row < height; row++)
            {
                int y = top + row;
                byte* py = yp + y * target_step + left;
                // Two luma rows share one chroma row, so luma row 7 reads chroma row 3.
                int chromaOffset = (y / 2) * (target_step / 2);
                byte* pu = up + chromaOffset + (left / 2);
                byte* pv = vp + chromaOffset + (left / 2);
                int maskOffset = (maskY + row) * mask_width + maskX;

                for (int x = 0; x < width; x++)
                {
                    byte coverage = mask[maskOffset + x];
                    // A coverage of 0 leaves both luma and chroma untouched.
                    if (coverage == 0) { continue; }
                    if (coverage == byte.MaxValue)
                    {
                        py[x] = yc;
                        // Since left and top are even, x and row being even means the pixel is the
                        // top-left of its 2x2 block, so each chroma sample is written once, using
                        // that pixel's coverage.
                        if ((x & 1) == 0 && (row & 1) == 0)
                        {
                            pu[x >> 1] = uc;
                            pv[x >> 1] = vc;
                        }
                    }
                    else
                    {
                        int inverse = byte.MaxValue - coverage;
                        // Blends with a shift by 8; coverage 128 of luma 255 over 0 gives 127.
                        py[x] = (byte)((yc * coverage + py[x] * inverse) >> 8);
                        if ((x & 1) == 0 && (row & 1) == 0)
                        {
                            int ci = x >> 1;
                            // U and V are blended with the same coverage weight as luma, so partly
                            // covered edges shift colour as well as brightness.
                            pu[ci] = (byte)((uc * coverage + pu[ci] * inverse) >> 8);
                            pv[ci] = (byte)((vc * coverage + pv[ci] * inverse) >> 8);
                        }
                    }
                }
            }
        }
    }
}
