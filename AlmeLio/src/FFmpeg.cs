/*
 * Sets FFmpeg's log level and, on the first call only, routes FFmpeg's log output to a managed
 * callback. The delegate, its native function pointer and the wrapper are kept in static fields so
 * the garbage collector cannot free the delegate while native code still holds its pointer. The
 * class also keeps a list of codec-name suffixes for hardware acceleration, and
 * CodecExtensionMatcher checks whether a codec name contains one of them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace AlmeLio
{
    public static partial class FFmpeg
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public unsafe delegate void AvFormatLogCallback(void* ptr, int level, string fmt, byte* vl);

        private static IntPtr _delegatePtr;
        private static av_log_set_callback_callback_func _avlog;

        public static unsafe void SetFfmpegLogging(int loglevel)
        {
            ffmpeg.av_log_set_level(loglevel);

            // The level is applied on every call, but the callback is registered once; later calls
            // find _avLogCallback set and skip this block.
            if (_avLogCallback == null)
            {
                _avLogCallback = AvFormatLogFunc;
                _delegatePtr = Marshal.GetFunctionPointerForDelegate(_avLogCallback);
                _avlog = new av_log_set_callback_callback_func { Pointer = _delegatePtr };
                ffmpeg.av_log_set_callback(_avlog);
            }
        }

        public static int MinFFmpegVersion = 6;

        private static AvFormatLogCallback _avLogCallback = null;
        private static readonly List<string> hardwareAccelerationExtensions = new List<string> { "_nvenc", "_nvdec", "_vaapi", "_qsv", "_videotoolbox", "_amf", "_amfenc", "_cuvid", };

        private sealed class CodecExtensionMatcher
        {
            public string codecName;

            internal bool Matches(string extension)
            {
                // A plain substring test, so "h264_nvenc" matches "_nvenc" wherever the suffix
                // appears in the name.
                return this.codecName.Contains(extension);
            }
        }
    }
}
