/*
 * Scales decoded FFmpeg frames into one unmanaged YUV buffer wrapped by a reusable OpenCV Mat, and
 * builds an FFmpeg filter graph from a configured filter string. InitSize picks the output size
 * from the playback fit size or the camera resize settings, then rebuilds the scaler, buffer and
 * Mat. It also prepares the filter string, which InitializeFilterGraph reads; the graph is rebuilt
 * only when the frame arguments or that string change. On Windows, any drawtext filter without its
 * own fontfile option gets a system font path added. Dispose frees the native resources once,
 * under a lock.
 */
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using FFmpeg.AutoGen;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using static AlmeLio.Utilities.Defaults;

namespace AlmeLio.Sources.Combined.FFAsync;

public partial class FrameProcessor : IDisposable
{
    // FFmpeg
    private unsafe SwsContext* _swsContext;
    private int _dstStride = 0;
    private string _videoFilterString;

    // Tracks last source frame shape
    private AVPixelFormat _lastSrcFormat = AVPixelFormat.AV_PIX_FMT_NONE;
    private bool _lastSrcFullRange;
    /// <summary>
    /// Plane pointers and line sizes that av_image_fill_arrays points into _convertedFrameBuffer,
    /// so every plane lives in that one allocation.
    /// </summary>
    internal byte_ptrArray4 dstData;
    internal int_array4 dstLinesize;
    private IntPtr _convertedFrameBuffer;
    /// <summary>
    /// Byte count passed to GC.AddMemoryPressure, kept so the same amount is removed when the
    /// buffer is freed.
    /// </summary>
    private long _convertedFrameBufferSize;
    private AVPixelFormat _targetFormat = AVPixelFormat.AV_PIX_FMT_NONE;

    private unsafe AVFrame* _filterFrame;
    private unsafe AVFrame* _filteredFrame;
    internal unsafe AVFilterGraph* _filterGraph;
    internal unsafe AVFilterContext* _sourceFilter;
    internal unsafe AVFilterContext* _sinkFilter;
    internal unsafe AVFilterInOut* _sinkInput;
    internal unsafe AVFilterInOut* _sourceOutput;
    private Size _finalSize;
    private Size _srcSize; // size of source for use with InitSize on timestamp change
    private string _currentInputArguments;
    private string _currentFilterString;

    // OpenCV
    private Mat _reusableMat;

    private MediaSource _source;
    private int _scaleMode; // for use with IPP library (sws_scale), 0 = NONE, 1 = INTER_NEAREST, 2 = INTER_CUBIC
    /// <summary>
    /// An alignment of 1 lets av_image_fill_arrays pack rows without padding, so the stride the Mat
    /// gets matches the filled layout.
    /// </summary>
    public static int DSTAlign = 1; // dstLinesize alignment for FFMPEG output
    private StreamConfiguration _config;
    private TransformsProcessor _transformsProcessor;
    private TimestampProcessor _timestampProcessor;

    private bool _isDisposed;
    /// <summary>
    /// Guards _isDisposed so concurrent Dispose calls release the native handles only once.
    /// </summary>
    private readonly Lock _disposeLock = new();

    /// <summary>
    /// AVCOL_RANGE_JPEG is FFmpeg's full 0-255 range, as opposed to limited broadcast range.
    /// </summary>
    private static unsafe bool IsFullRange(AVFrame* frame) =>
        frame->color_range == AVColorRange.AVCOL_RANGE_JPEG;

    /// <summary>
    /// Can be called again for a new size or format: it frees the previous scaler and buffer before
    /// allocating new ones. isFullRange is true if either the normalized pixel format or the
    /// frame's own colour range says full range.
    /// </summary>
    private unsafe void InitSize(Size srcSize,
        AVPixelFormat format, bool frameFullRange, out bool isFullRange)
    {
        // A zero dimension would give an empty scaler and buffer, so it is rejected here.
        if (srcSize.Width == 0 || srcSize.Height == 0)
            throw new ApplicationException("Size is empty");

        _srcSize = srcSize;

        var targetSize = Size.Empty;
        if (_config.IsPlayback)
        {
            // In playback, the first source size is stored back into the configuration, so later
            // calls reuse it as the fixed fit size.
            if (_config.FitSize == Size.Empty)
                targetSize = _config.FitSize = srcSize;
            else
                targetSize = _config.FitSize;
        }
        else if (_config.Camera?.CameraObject?.settings?.resize == true && !_config.IsHDSource)
        {
            // Camera resizing applies only when resize is enabled and the source is not flagged as
            // HD.
            targetSize = Helper.CalcResizeSize(true, srcSize, new Size(
                (int)_config.Camera.CameraObject.settings.resizewidth,
                (int)_config.Camera.CameraObject.settings.resizeheight));
        }
        // With no resize rule, output stays at source size, e.g. 1280x720 in gives 1280x720 out.
        if (targetSize.IsEmpty)
            targetSize = srcSize;

        // Example: 1920x1080 to 1280x720 is downscaling and gives mode 2; equal or larger targets
        // give mode 1.
        var isDownscaling = targetSize.Width < srcSize.Width || targetSize.Height < srcSize.Height;
        _scaleMode = isDownscaling ? 2 : 1;

        // work out crop
        _finalSize = Statics.Streaming.FitSize(srcSize, targetSize, true);
        // Stored for InitializeFilterGraph, which compares it with the string the current graph
        // was built from.
        _videoFilterString = PrepareVideoFilterString(_config.Camera?.CameraObject?.settings?.ffmpegfilter);


        if (_swsContext != null)
        {
            ffmpeg.sws_freeContext(_swsContext);
            _swsContext = null;
        }

        // Drops the old buffer and its memory pressure before a buffer sized for _finalSize is
        // allocated.
        FreeConvertedFrameBuffer();

        // prepare resampler
        var localFormat = format.NormalizePixelFormat(out isFullRange);
        isFullRange = isFullRange || frameFullRange;
        _swsContext = Imaging.Decoder.CreateScaler(_srcSize.Width, _srcSize.Height, localFormat, isFullRange, _finalSize.Width, _finalSize.Height, AVPixelFormat.AV_PIX_FMT_YUV420P, false, _scaleMode);


        //  get buffer size
        var frameSize = ffmpeg.av_image_get_buffer_size(_targetFormat, _finalSize.Width, _finalSize.Height, DSTAlign);
        if (frameSize <= 0)
            throw new ApplicationException("Couldn't get frame buffer size");

        // alloc ffmpeg memory
        _convertedFrameBuffer = Marshal.AllocHGlobal(frameSize);
        // Tells the GC about the unmanaged allocation so collection pressure reflects it;
        // FreeConvertedFrameBuffer removes the same amount.
        _convertedFrameBufferSize = frameSize;
        GC.AddMemoryPressure(_convertedFrameBufferSize);

        // fill arrays
        var ret = ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize,
            (byte*)_convertedFrameBuffer, _targetFormat, _finalSize.Width, _finalSize.Height, DSTAlign);
        // On failure the new buffer is freed at once, so no allocation or memory pressure is left
        // behind before the throw.
        if (ret < 0)
        {
            FreeConvertedFrameBuffer();

            throw new ApplicationException($"Couldn't fill sws arrays ({ret})");
        }

        _dstStride = dstLinesize[0];

        _reusableMat?.Dispose();
        // One 8-bit channel with Height*3/2 rows holds a YUV 4:2:0 image: the full-size Y plane
        // followed by the two quarter-size chroma planes. E.g. 640x480 gives a 720x640 Mat. The
        // Mat wraps _convertedFrameBuffer without owning it.
        _reusableMat = new Mat(_finalSize.Height * 3 / 2, _finalSize.Width, DepthType.Cv8U, 1, _convertedFrameBuffer, _dstStride);
        // Records the source format and range this setup was built for.
        _lastSrcFormat = format;
        _lastSrcFullRange = frameFullRange;
        _config.SizeInited = true;
    }

    /// <summary>
    /// Safe to call repeatedly: both fields are reset, so neither the free nor the pressure removal
    /// happens twice.
    /// </summary>
    private void FreeConvertedFrameBuffer()
    {
        if (_convertedFrameBuffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_convertedFrameBuffer);
            _convertedFrameBuffer = IntPtr.Zero;
        }

        if (_convertedFrameBufferSize > 0)
        {
            GC.RemoveMemoryPressure(_convertedFrameBufferSize);
            _convertedFrameBufferSize = 0;
        }
    }

    /// <summary>
    /// Builds buffer -&gt; parsed filters -&gt; buffersink. New frame arguments clear
    /// _currentFilterString, which forces a rebuild; otherwise the graph is rebuilt only when
    /// _videoFilterString has changed.
    /// </summary>
    internal unsafe void InitializeFilterGraph(AVFrame* frame)
    {
        var inputArguments = ComputeFrameFilterArguments(frame);

        if (string.IsNullOrWhiteSpace(_currentInputArguments) == true ||
            inputArguments.Equals(_currentInputArguments) == false)
        {
            _currentFilterString = null;
            _currentInputArguments = inputArguments;
        }

        if (_currentFilterString == _videoFilterString) return;

        DestroyFiltergraph();

        _filterGraph = ffmpeg.avfilter_graph_alloc();
        _currentFilterString = _videoFilterString;

        try
        {
            int ret = 0;

            AVFilterContext* sourceFilter = null;
            AVFilterContext* sinkFilter = null;

            // The "buffer" source takes the frame description from ComputeFrameFilterArguments, so
            // its arguments must match the frames later pushed in.
            ret = ffmpeg.avfilter_graph_create_filter(
                &sourceFilter,
                ffmpeg.avfilter_get_by_name("buffer"),
                "in",
                _currentInputArguments,
                null,
                _filterGraph);

            if (ret != 0)
                throw new ApplicationException($"{nameof(ffmpeg.avfilter_graph_create_filter)} (buffer) failed. Error {ret}: {ret}");

            ret = ffmpeg.avfilter_graph_create_filter(
                &sinkFilter,
                ffmpeg.avfilter_get_by_name("buffersink"),
                "out",
                null,
                null,
                _filterGraph);

            if (ret != 0)
                throw new ApplicationException($"{nameof(ffmpeg.avfilter_graph_create_filter)} (buffersink) failed. Error {ret}");

            _sourceFilter = sourceFilter;
            _sinkFilter = sinkFilter;

            // Counts the buffer and buffersink contexts, so the loop below can tell which filters
            // avfilter_graph_parse added.
            var oldFilterCount = _filterGraph->nb_filters;

            // The in/out lists link the parsed chain's open ends to the source ("in") and sink
            // ("out") contexts.
            _sourceOutput = ffmpeg.avfilter_inout_alloc();
            _sourceOutput->name = ffmpeg.av_strdup("in");
            _sourceOutput->filter_ctx = _sourceFilter;
            _sourceOutput->pad_idx = 0;
            _sourceOutput->next = null;

            _sinkInput = ffmpeg.avfilter_inout_alloc();
            _sinkInput->name = ffmpeg.av_strdup("out");
            _sinkInput->filter_ctx = _sinkFilter;
            _sinkInput->pad_idx = 0;
            _sinkInput->next = null;

            ret = ffmpeg.avfilter_graph_parse(_filterGraph, _videoFilterString, _sinkInput, _sourceOutput, null);

            if (ret != 0)
                throw new ApplicationException($"{nameof(ffmpeg.avfilter_graph_parse)} failed. Error {ret}");

            // Swaps slot i with slot i+oldFilterCount for each parsed filter. E.g. [in,out,a,b,c]
            // becomes [a,out,in,b,c], then [a,b,in,out,c], then [a,b,c,out,in], so parsed filters
            // come first, in order.
            for (int i = 0; i < _filterGraph->nb_filters - oldFilterCount; i++)
            {
                var currentFilter = (AVFilterContext*)*(_filterGraph->filters + i);
                var otherFilter = (AVFilterContext*)*(_filterGraph->filters + i + oldFilterCount);

                _filterGraph->filters[i] = otherFilter;
                *(_filterGraph->filters + i + oldFilterCount) = currentFilter;
            }

            // Configuration negotiates formats and links across the whole graph; errors in the
            // filter string usually surface here or at parse.
            ret = ffmpeg.avfilter_graph_config(_filterGraph, null);

            if (ret != 0)
                throw new ApplicationException($"{nameof(ffmpeg.avfilter_graph_config)} failed. Error {ret}");
        }
        catch (Exception ex)
        {
            // Destroys the partially built graph so no half-configured graph stays referenced. The
            // new exception carries only the original message.
            DestroyFiltergraph();

            throw new ApplicationException(ex.Message);
        }
    }

    /// <summary>
    /// Null becomes empty and the result is trimmed. Off Windows, or with an empty string, no font
    /// path is added.
    /// </summary>
    private static string PrepareVideoFilterString(string filterString)
    {
        filterString = (filterString ?? "").Trim();
        if (Statics.IsWindows == false || string.IsNullOrWhiteSpace(filterString))
            return filterString;

        // Without a font found, the string passes through unchanged and only a warning is logged.
        var fontFile = GetWindowsDrawTextFontFile();
        if (string.IsNullOrWhiteSpace(fontFile))
        {
            Logger.LogWarning("Could not find a Windows font file for FFmpeg drawtext.");
            return filterString;
        }

        // FFmpeg also needs an escaping pass for path separators. Lavfi's string
        // parser already consumes one escape level, so double escaping is intentional.
        return InjectDrawTextFontFile(filterString, EscapeFilterPath(fontFile));
    }

    /// <summary>
    /// Uses the Fonts special folder, or %WINDIR%\Fonts when that is empty, and returns the first
    /// file that exists in list order, or null.
    /// </summary>
    private static string GetWindowsDrawTextFontFile()
    {
        var fontDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (string.IsNullOrWhiteSpace(fontDir))
        {
            var windir = Environment.GetEnvironmentVariable("WINDIR");
            if (string.IsNullOrWhiteSpace(windir) == false)
                fontDir = Path.Combine(windir, "Fonts");
        }
        if (string.IsNullOrWhiteSpace(fontDir))
            return null;

        foreach (var file in new[] { "arial.ttf", "segoeui.ttf", "tahoma.ttf", "calibri.ttf" })
        {
            var path = Path.Combine(fontDir, file);
            if (File.Exists(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Example: C:\Windows\Fonts\arial.ttf becomes C:/Windows/Fonts/arial.ttf, then
    /// C\\:/Windows/Fonts/arial.ttf. Paths without a drive letter get every colon escaped instead.
    /// </summary>
    private static string EscapeFilterPath(string path)
    {
        var escaped = path.Replace('\\', '/');
        if (escaped.Length > 1 && escaped[1] == ':')
            return escaped[0] + "\\\\:" + escaped.Substring(2);

        return escaped.Replace(":", "\\\\:");
    }

    /// <summary>
    /// Splits the graph string at commas and semicolons outside quotes and escapes, rewrites each
    /// segment, and keeps the separators. E.g. "scale=640:-1,drawtext=text=hi" becomes
    /// "scale=640:-1,drawtext=fontfile=F:text=hi".
    /// </summary>
    private static string InjectDrawTextFontFile(string filterString, string escapedFontFile)
    {
        var result = new System.Text.StringBuilder(filterString.Length + escapedFontFile.Length);
        var segmentStart = 0;
        var quote = '\0';
        var escaped = false;

        for (var i = 0; i < filterString.Length; i++)
        {
            var c = filterString[i];
            // A backslash hides the next character, so an escaped quote or comma neither toggles
            // quoting nor splits.
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (c == '\\')
            {
                escaped = true;
                continue;
            }

            if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
                continue;
            }

            if (c == '\'' || c == '"')
            {
                quote = c;
                continue;
            }

            if (c == ',' || c == ';')
            {
                AppendDrawTextSegment(result, filterString.Substring(segmentStart, i - segmentStart), escapedFontFile);
                result.Append(c);
                segmentStart = i + 1;
            }
        }

        // The text after the last separator, or the whole string if there is none, is handled
        // here.
        AppendDrawTextSegment(result, filterString.Substring(segmentStart), escapedFontFile);
        return result.ToString();
    }

    /// <summary>
    /// Leaves segments that are not drawtext, or that already set fontfile, unchanged. Otherwise
    /// fontfile is added as the first option, or as "=fontfile=..." when no options follow the
    /// name.
    /// </summary>
    private static void AppendDrawTextSegment(System.Text.StringBuilder result, string segment, string escapedFontFile)
    {
        var filterStart = FindDrawTextFilterNameStart(segment);
        if (filterStart < 0)
        {
            result.Append(segment);
            return;
        }

        var insertAt = filterStart + "drawtext".Length;
        // Skips an instance suffix such as drawtext@top, so insertion happens after the full
        // instance name.
        if (insertAt < segment.Length && segment[insertAt] == '@')
        {
            insertAt++;
            while (insertAt < segment.Length && !IsDrawTextNameTerminator(segment[insertAt]))
                insertAt++;
        }

        var optionSeparator = insertAt;
        while (optionSeparator < segment.Length && char.IsWhiteSpace(segment[optionSeparator]))
            optionSeparator++;

        if (optionSeparator < segment.Length && segment[optionSeparator] == '=')
        {
            if (HasDrawTextOption(segment, optionSeparator + 1, "fontfile") == true)
            {
                result.Append(segment);
                return;
            }

            // Example: "drawtext=text=hi" becomes "drawtext=fontfile=F:text=hi"; the trailing
            // colon separates it from the existing options.
            result.Append(segment.Insert(optionSeparator + 1, "fontfile=" + escapedFontFile + ":"));
            return;
        }

        // A bare name, e.g. "[v]drawtext[out]", becomes "[v]drawtext=fontfile=F[out]".
        result.Append(segment.Insert(insertAt, "=fontfile=" + escapedFontFile));
    }

    /// <summary>
    /// Skips leading whitespace and [label] input pads, then matches "drawtext" in any case.
    /// Returns -1 for an unclosed label or a longer name such as "drawtextx".
    /// </summary>
    private static int FindDrawTextFilterNameStart(string segment)
    {
        var i = 0;
        while (i < segment.Length && char.IsWhiteSpace(segment[i]))
            i++;

        while (i < segment.Length && segment[i] == '[')
        {
            var close = segment.IndexOf(']', i + 1);
            if (close < 0)
                return -1;

            i = close + 1;
            while (i < segment.Length && char.IsWhiteSpace(segment[i]))
                i++;
        }

        const string name = "drawtext";
        if (i + name.Length > segment.Length)
            return -1;
        if (segment.Substring(i, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase) == false)
            return -1;

        var after = i + name.Length;
        if (after < segment.Length && IsDrawTextNameTerminator(segment[after]) == false && segment[after] != '@')
            return -1;

        return i;
    }

    /// <summary>
    /// Characters that can end a filter name: the option separator, an output pad label, or
    /// whitespace.
    /// </summary>
    private static bool IsDrawTextNameTerminator(char c) =>
        c == '=' || c == '[' || char.IsWhiteSpace(c);

    /// <summary>
    /// Walks the option list from optionStart, splitting tokens at unquoted, unescaped colons. It
    /// stops at the end of the segment or at an unquoted '[' that starts output pad labels.
    /// </summary>
    private static bool HasDrawTextOption(string segment, int optionStart, string optionName)
    {
        var tokenStart = optionStart;
        var quote = '\0';
        var escaped = false;

        for (var i = optionStart; i <= segment.Length; i++)
        {
            var isEnd = i == segment.Length;
            var c = isEnd ? '\0' : segment[i];

            if (isEnd == false)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    continue;
                }

                if (c == '\'' || c == '"')
                {
                    quote = c;
                    continue;
                }

                if (c == '[')
                    isEnd = true;
            }

            // The final token, before the end or the '[', is checked too; only then does the
            // search stop with false.
            if (isEnd || c == ':')
            {
                if (TokenIsOption(segment, tokenStart, i, optionName))
                    return true;
                if (isEnd)
                    return false;
                tokenStart = i + 1;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches the name case-insensitively after leading whitespace, and requires '=' after
    /// optional whitespace, so "fontfilex=1" or a bare "fontfile" does not count.
    /// </summary>
    private static bool TokenIsOption(string segment, int start, int end, string optionName)
    {
        while (start < end && char.IsWhiteSpace(segment[start]))
            start++;

        var after = start + optionName.Length;
        if (after > end ||
            segment.Substring(start, optionName.Length).Equals(optionName, StringComparison.OrdinalIgnoreCase) == false)
        {
            return false;
        }

        while (after < end && char.IsWhiteSpace(segment[after]))
            after++;
        return after < end && segment[after] == '=';
    }

    public unsafe void Dispose()
    {
        using (_disposeLock.EnterScope())
        {
            if (_isDisposed) return;

            // The Mat is released before the buffer it points into is freed.
            if (_reusableMat != null)
            {
                _reusableMat.Dispose();
                _reusableMat = null;
            }

            if (_swsContext != null)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }
            FreeConvertedFrameBuffer();

            // av_frame_free takes a pointer to the pointer, so a local copy is passed and the
            // field is cleared separately.
            if (_filterFrame != null)
            {
                var frame = _filterFrame;
                ffmpeg.av_frame_free(&frame);
                _filterFrame = null;
            }

            if (_filteredFrame != null)
            {
                var frame = _filteredFrame;
                ffmpeg.av_frame_free(&frame);
                _filteredFrame = null;
            }

            _transformsProcessor?.Dispose();
            DestroyFiltergraph();
            _isDisposed = true;
        }
        // Runs outside the lock; it only stops finalization and touches no native state.
        GC.SuppressFinalize(this);
    }
}
