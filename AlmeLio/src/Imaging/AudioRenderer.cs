using System.Drawing;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;

namespace AlmeLio.Imaging;

/// <summary>
/// Draws a microphone's sound onto a YUV420P picture: level bars, or with display mode 1 the
/// spectrum, in the microphone's colours (the limit colour above its trigger level).
/// </summary>
internal static class AudioRenderer
{
    /// <summary>
    /// The live view of a microphone; a display mode of -1 takes the microphone's own.
    /// </summary>
    public static void VisualizeLive(Mat target, Microphone mic, Rectangle rect, int displayMode)
    {
        var settings = mic.MicrophoneObject.settings;
        if (displayMode < 0)
            displayMode = settings.displaymode;
        var fore = Drawing.GetBgr(settings.audioforecolor);
        var limit = Drawing.GetBgr(settings.audiolimitcolor);
        if (displayMode == 1)
            DrawSpectrumAnalyserImageYUV(target, mic.Fft, rect, 50, 100, fore, limit, true);
        else
            DrawLevels(target, mic.Levels, rect, fore, limit, (float)(mic.TriggerLevel / 100));
    }

    /// <summary>
    /// A recording being played: the spectrum in display mode 1, otherwise the level history.
    /// </summary>
    public static void VisualizeFile(Mat target, Microphone mic, Rectangle rect, AudioFileVisualizer visualizer)
    {
        var settings = mic.MicrophoneObject.settings;
        var fore = Drawing.GetBgr(settings.audioforecolor);
        var limit = Drawing.GetBgr(settings.audiolimitcolor);
        if (settings.displaymode == 1)
        {
            DrawSpectrumAnalyserImageYUV(target, visualizer.FFT, rect, 50, 100, fore, limit, true);
            return;
        }

        float trigger = (float)(mic.TriggerLevel / 100);
        var history = visualizer.HistoryBuffer;
        int width = Math.Max(1, rect.Width / history.Capacity);
        for (int i = 0; i < history.Capacity; i++)
        {
            float level = Math.Clamp(history.GetOrdered(i), 0, 1);
            int h = (int)(rect.Height * level);
            if (h <= 0)
                continue;
            var bar = new Rectangle(rect.X + i * width, rect.Bottom - h, width, h);
            Processing.FillRectangle(target, Rectangle.Intersect(bar, rect), level > trigger && trigger > 0 ? limit : fore);
        }
    }

    /// <summary>
    /// One bar a spectrum bin, gapPercent of each slot left empty and the tallest bar
    /// heightPercent of the area; with showPeaks the slowly falling peak is marked in peakColor.
    /// </summary>
    public static void DrawSpectrumAnalyserImageYUV(Mat target, FFTResult[] fft, Rectangle rect, int gapPercent, int heightPercent,
        Bgr color, Bgr peakColor, bool showPeaks)
    {
        if (fft == null || fft.Length == 0 || rect.Width <= 0 || rect.Height <= 0)
            return;
        double slot = rect.Width / (double)fft.Length;
        int barWidth = Math.Max(1, (int)(slot * (100 - Math.Clamp(gapPercent, 0, 90)) / 100));
        int maxHeight = rect.Height * Math.Clamp(heightPercent, 1, 100) / 100;
        for (int i = 0; i < fft.Length; i++)
        {
            int x = rect.X + (int)(i * slot);
            int h = (int)(maxHeight * Math.Clamp(fft[i].Pow, 0, 1));
            if (h > 0)
                Processing.FillRectangle(target, Rectangle.Intersect(new Rectangle(x, rect.Bottom - h, barWidth, h), rect), color);
            if (showPeaks)
            {
                int peak = rect.Bottom - (int)(maxHeight * Math.Clamp(fft[i].Lim, 0, 1));
                Processing.FillRectangle(target, Rectangle.Intersect(new Rectangle(x, Math.Max(rect.Y, peak - 2), barWidth, 2), rect), peakColor);
            }
        }
    }

    /// <summary>
    /// A horizontal bar a channel; the part past the trigger level is drawn in the limit colour.
    /// </summary>
    private static void DrawLevels(Mat target, float[] levels, Rectangle rect, Bgr fore, Bgr limit, float trigger)
    {
        if (levels == null || levels.Length == 0)
            return;
        int barHeight = Math.Max(1, rect.Height / levels.Length);
        for (int c = 0; c < levels.Length; c++)
        {
            float level = Math.Clamp(levels[c], 0, 1);
            int y = rect.Y + c * barHeight;
            int w = (int)(rect.Width * level);
            int split = trigger > 0 ? (int)(rect.Width * trigger) : w;
            if (w > 0)
                Processing.FillRectangle(target, new Rectangle(rect.X, y, Math.Min(w, split), barHeight - 1), fore);
            if (w > split)
                Processing.FillRectangle(target, new Rectangle(rect.X + split, y, w - split, barHeight - 1), limit);
        }
    }
}
