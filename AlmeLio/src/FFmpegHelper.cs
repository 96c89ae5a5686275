/*
 * Connects the program to the native FFmpeg libraries through FFmpeg.AutoGen. When FindFFmpegBase
 * has not found FFmpeg, Init runs the platform loader. Once it has, Init registers capture
 * devices, loads static images, and fills EncoderInfo and Statics.HWDecoders with software codecs,
 * hardware device types and hardware encoders recognised by name. SetFfmpegLogging installs one
 * native log callback, AvFormatLogFunc, which formats each line and hands it to Logger, to
 * StreamHealth, and to a per-thread error list opened by BeginErrorCapture and closed by
 * EndErrorCapture. RegisterLogContext and UnregisterLogContext maintain a shared map from native
 * context pointers to agent controls.
 */
using System;
using AlmeLio.FFmpegHelpers;
using AlmeLio.Imaging;
using AlmeLio.Utilities;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using AlmeLio.Objects;
using AlmeLio.Sources.Combined.FFAsync;
using FFmpeg.AutoGen;

namespace AlmeLio
{
    public static class FFmpegHelper
    {
        /// <summary>
        /// Matches the native log callback signature; Cdecl is needed because FFmpeg calls it as a
        /// C function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        unsafe public delegate void AvFormatLogCallback(void* ptr, int level, [MarshalAs(UnmanagedType.LPStr)] string fmt, byte* vl);
        /// <summary>
        /// Keeps the delegate reachable for the life of the process; if only the native side held
        /// its function pointer, the garbage collector could free the delegate and the next native
        /// log call would crash.
        /// </summary>
        static AvFormatLogCallback _avLogCallback = null;
        private static IntPtr _delegatePtr;
        private static av_log_set_callback_callback_func _avlog;
        /// <summary>
        /// Maps a native context pointer to the agent control that owns it; ConcurrentDictionary
        /// lets threads add and remove entries without a lock.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, IAgentControl> _logContexts = new ConcurrentDictionary<IntPtr, IAgentControl>();
        //matches the "[component @ 0xADDR]" log prefix
        private static readonly Regex LogPtrPrefix = new Regex(@" @ (0x)?[0-9A-Fa-f]+\]", RegexOptions.Compiled);
        /// <summary>
        /// Hardware encoders are recognised by substring, so a codec counts if its name contains
        /// any of these anywhere, not only at the end.
        /// </summary>
        private static readonly List<string> hardwareAccelerationExtensions = new List<string>()
        {
        "_nvenc",
        "_nvdec",
        "_vaapi",
        "_qsv",
        "_videotoolbox",
        "_amf",
        "_amfenc",
        "_cuvid",
        "_rkmpp"
        };

        /// <summary>
        /// Null pointers and null controls are ignored; registering the same pointer again replaces
        /// the earlier control.
        /// </summary>
        public static unsafe void RegisterLogContext(void* ptr, IAgentControl control)
        {
            if ((nint)ptr != 0 && control != null)
                _logContexts[(nint)ptr] = control;
        }

        /// <summary>
        /// av_strerror writes the text for the code into a 1024-byte stack buffer, which is copied
        /// into a managed string before the buffer goes out of scope.
        /// </summary>
        public static unsafe string GetErrorMessage(int errorCode)
        {
            byte* buffer = stackalloc byte[1024];
            ffmpeg.av_strerror(errorCode, buffer, 1024);
            return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"Unknown error ({errorCode})";
        }

        public static unsafe void UnregisterLogContext(void* ptr)
        {
            // Removing a pointer that was never registered does nothing.
            if ((nint)ptr != 0)
                _logContexts.TryRemove((nint)ptr, out _);
        }

        // Collects native error log lines on this thread so they can be
        // attached to a failure report.
        [System.ThreadStatic]
        private static List<string> _errorCapture;

        /// <summary>
        /// Starts collecting native error log lines on this thread.
        /// </summary>
        public static void BeginErrorCapture()
        {
            // Replaces any list already open on this thread, discarding lines captured so far.
            _errorCapture = new List<string>();
        }

        /// <returns>
        /// The captured lines joined with "; ", or an empty string.
        /// </returns>
        public static string EndErrorCapture()
        {
            // Reads and clears the list, so a second call without a new BeginErrorCapture returns
            // an empty string. Lines logged on other threads never appear, because the field is
            // per-thread.
            var captured = _errorCapture;
            _errorCapture = null;
            return captured != null && captured.Count > 0
                ? string.Join("; ", captured)
                : "";
        }

        public static string EndErrorCaptureSuffix()
        {
            var captured = EndErrorCapture();
            // Adds a leading space and parentheses for appending to a message, e.g. "a; b" becomes
            // " (a; b)"; nothing is added when nothing was captured.
            return captured == "" ? "" : " (" + captured + ")";
        }

        unsafe public static void AvFormatLogFunc(void* ptr, int level, [MarshalAs(UnmanagedType.LPStr)] string fmt, byte* vl)
        {
            // FFmpeg levels become less severe as the number rises, so emit is true for the
            // current threshold and anything more severe.
            var emit = level <= ffmpeg.av_log_get_level();
            var isHealth = StreamHealth.TryMatch(ptr, fmt, out var lg);
            // Only lines at error level or worse are collected, and only when this thread has
            // opened a capture.
            var capture = level <= ffmpeg.AV_LOG_ERROR ? _errorCapture : null;

            // Skips the native formatting when no consumer wants the line.
            if (!emit && !isHealth && capture == null)
                return;

            // av_log_format_line cuts off lines longer than this buffer.
            var lineSize = 1024;
            var lineBuffer = stackalloc byte[lineSize];
            // Passed as av_log_format_line's print-prefix flag; starting at 1 asks for the
            // "[component @ 0x...]" prefix, which the capture step later shortens.
            var refused = 1;
            ffmpeg.av_log_format_line(ptr, level, fmt, vl, lineBuffer, lineSize, &refused);
            var log = Marshal.PtrToStringAnsi((IntPtr)lineBuffer);

            // StreamHealth receives the formatted line even when the level is below the logging
            // threshold.
            if (isHealth)
                StreamHealth.Apply(in lg, log);

            if (emit && !string.IsNullOrEmpty(log))
                Logger.LogFfmpeg(log, level);

            // At most five lines are kept per capture, trimmed, with blank lines skipped; e.g.
            // "[h264 @ 0x55d0] error" is stored as "[h264] error".
            if (capture != null && capture.Count < 5 && !string.IsNullOrWhiteSpace(log))
                //strip the run-specific per-handle prefix
                capture.Add(LogPtrPrefix.Replace(log.Trim(), "]"));
        }

        public static unsafe void SetFfmpegLogging(int loglevel)
        {
            // The level is applied on every call, but the callback is installed only on the first
            // call, since _avLogCallback is non-null afterwards.
            ffmpeg.av_log_set_level(loglevel);

            if (_avLogCallback == null)
            {
                _avLogCallback = AvFormatLogFunc;
                _delegatePtr = Marshal.GetFunctionPointerForDelegate<AvFormatLogCallback>(_avLogCallback);
                _avlog = new av_log_set_callback_callback_func { Pointer = _delegatePtr };
                ffmpeg.av_log_set_callback(_avlog);
            }
        }

        public static unsafe void Init()
        {
            // Only the platform loader runs in this branch; device registration and codec
            // discovery happen only when Init is called while FindFFmpegBase.Found is true.
            if (!FindFFmpegBase.Found)
            {
                if (Statics.IsWindows)
                {
                   FFmpegHelpers.Windows.Load();
                }
                if (Statics.IsOSX)
                {
                   OSX.Load();
                }
                if (Statics.IsLinux)
                {
                   Linux.Load();
                }
            }
            else
            {
                Logger.LogSystem("ffmpeg path: " + ffmpeg.RootPath, "Init");
                Logger.LogSystem("Initializing devices", "Init");
                // A failure here is logged and Init goes on with the remaining steps.
                try
                {
                    //some drivers may require elevated privilages
                    ffmpeg.avdevice_register_all();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex,null,"Init");
                }

                Logger.LogSystem("Preloading Images", "Init");
                ImageHelpers.LoadStaticImages();
                
                // Cleared first so that repeated Init calls don't add the five names twice.
                Statics.EncoderPlatforms.Clear();
                Statics.EncoderPlatforms.AddRange(new string[] { "Raw Live", "Raw Record", "Encode", "Motion Adaptive Encode", "Action Adaptive Encode" });

                // initial codecs (software only)
                if (FindFFmpegBase.SoftwareH264Encoder != "")
                {
                    EncoderInfo.AddCodec("H264",AVCodecID.AV_CODEC_ID_H264, "");
                }

                if (FindFFmpegBase.SoftwareHEVCEncoder != "")
                {
                    EncoderInfo.AddCodec("H265", AVCodecID.AV_CODEC_ID_HEVC,"");
                }

                    EncoderInfo.AddCodec("VP8", AVCodecID.AV_CODEC_ID_VP8, "");
                    EncoderInfo.AddCodec("VP9", AVCodecID.AV_CODEC_ID_VP9, "");
                    EncoderInfo.AddCodec("AV1", AVCodecID.AV_CODEC_ID_AV1, "");


                AVHWDeviceType hwDevice;

                //VAAPI requires libva 2.21.0 or later.
                //Block VAAPI when the installed libva is too old.
                if (Statics.IsLinux && !Statics.IsDocker && !FFMPEGParserLinux.HasVaMapBuffer2())
                {
                    Logger.LogError("Libva is out of date (requires 2.21.0+) - VAAPI GPU Accel unavailable.");
                    Statics.LibVAAvailable = false;
                }

                try
                {
                    hwDevice = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
                    // av_hwdevice_iterate_types returns the type after the one passed in, starting
                    // from NONE and returning NONE again after the last type, which ends the loop.
                    while ((hwDevice = ffmpeg.av_hwdevice_iterate_types(hwDevice)) != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                    {
                        string hwdevice = ffmpeg.av_hwdevice_get_type_name(hwDevice);
                        Logger.LogMessage(hwdevice);
                        if (hwdevice.Contains("vaapi") && !Statics.LibVAAvailable)
                        {
                            Logger.LogWarning("blocked");
                        }
                        else
                        {
                            Statics.HWDecoders.Add(hwdevice, hwDevice);
                        }
                    }
                }
                catch
                {
                    // Any exception during enumeration marks the GPU unavailable; device types
                    // added before the failure stay in HWDecoders.
                    Statics.GPUAvailable = false;
                    Logger.LogSystem("hardware decode not supported on this platform", "ffmpeg");
                }

                //video4linux2 memory-to-memory decode on ARM boards is not listed
                //as a hardware device type, so probe for a usable decoder.
                if (Statics.IsLinux && !Statics.HWDecoders.ContainsKey("v4l2m2m")
                    && (RuntimeInformation.ProcessArchitecture == global::System.Runtime.InteropServices.Architecture.Arm
                        || RuntimeInformation.ProcessArchitecture == global::System.Runtime.InteropServices.Architecture.Arm64)
                    && HasV4L2M2MDecodeDevice())
                {
                    // Added under its name with device type NONE, since it is not one of the
                    // enumerated hardware types.
                    Statics.HWDecoders.Add("v4l2m2m", AVHWDeviceType.AV_HWDEVICE_TYPE_NONE);
                }

                //codecs
                Logger.LogMessage("Finding Hardware Encoders");
                void* iterator = null;
                AVCodec* codec;
                try
                {
                    // av_codec_iterate advances the opaque iterator and returns null after the
                    // last codec; only encoders with a real codec id go further.
                    while ((codec = ffmpeg.av_codec_iterate(&iterator)) != null)
                    {
                        if (codec->id != AVCodecID.AV_CODEC_ID_NONE && ffmpeg.av_codec_is_encoder(codec) != 0) // Check if codec is valid
                        {
                            string codecName = Marshal.PtrToStringAnsi((IntPtr)codec->name);
                            AVMediaType mediaType = codec->type;
                            int capabilities = codec->capabilities;

                            if (hardwareAccelerationExtensions.Exists(extension => codecName.Contains(extension)))
                            {
                                Logger.LogMessage($"Codec: {codecName}, Type: {(mediaType == AVMediaType.AVMEDIA_TYPE_VIDEO ? "Video" : mediaType == AVMediaType.AVMEDIA_TYPE_AUDIO ? "Audio" : "Other")}, Capabilities: {capabilities}");
                                if (codecName.Contains("vaapi") && !Statics.LibVAAvailable)
                                {
                                    Logger.LogWarning("blocked");
                                }
                                else {
                                    // Names must split on '_' into exactly two parts: "hevc_vaapi"
                                    // registers as H265 and "h264_vaapi" as H264. Names with a
                                    // second underscore are skipped, and prefixes outside the
                                    // switch add nothing.
                                    var codec_parts = codecName.Split('_');
                                    if (codec_parts.Length == 2)
                                    {
                                        switch (codec_parts[0].ToUpper())
                                        {
                                            case "H264":
                                                EncoderInfo.AddCodec("H264", AVCodecID.AV_CODEC_ID_H264, codecName);
                                                break;
                                            case "H265":
                                            case "HEVC":
                                                EncoderInfo.AddCodec("H265", AVCodecID.AV_CODEC_ID_HEVC, codecName);
                                                break;
                                            case "VP8":
                                                EncoderInfo.AddCodec("VP8", AVCodecID.AV_CODEC_ID_VP8, codecName);
                                                break;
                                            case "VP9":
                                                EncoderInfo.AddCodec("VP9", AVCodecID.AV_CODEC_ID_VP9, codecName);
                                                break;
                                            case "AV1":
                                                EncoderInfo.AddCodec("AV1", AVCodecID.AV_CODEC_ID_AV1, codecName);
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // An exception stops the scan; encoders found before it stay registered.
                    Logger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// True when a video4linux2 memory-to-memory decoder can actually be opened,
        /// i.e. ffmpeg is linked against v4l2 userspace and a /dev/videoN decode
        /// device is reachable (container --device, or the host's video group GID).
        /// </summary>
        private static unsafe bool HasV4L2M2MDecodeDevice()
        {
            try
            {
                // A build without this decoder returns null, which means no v4l2 decode support at
                // all.
                AVCodec* codec = ffmpeg.avcodec_find_decoder_by_name("h264_v4l2m2m");
                if ((nint)codec == 0)
                {
                    Logger.LogMessage("V4L2 M2M probe: this FFmpeg build has no h264_v4l2m2m decoder.", null, "HasV4L2M2MDecodeDevice");
                    return false;
                }

                AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
                if ((nint)ctx == 0)
                    return false;

                // The decoder is opened with a fixed frame size only to test whether a device
                // accepts it.
                ctx->width = 1280;
                ctx->height = 720;
                int opened = ffmpeg.avcodec_open2(ctx, codec, null);
                // The context is freed before the result is checked, so the probe leaves nothing
                // allocated whether or not the open worked.
                ffmpeg.avcodec_free_context(&ctx);

                if (opened < 0)
                    Logger.LogMessage($"V4L2 M2M probe: no usable decode device ({GetErrorMessage(opened)}). If this board has one, map it into the container (--device /dev/videoN) and add the host's 'video' group GID (group_add).", null, "HasV4L2M2MDecodeDevice");
                else
                    Logger.LogMessage("V4L2 M2M decode hardware detected", null, "HasV4L2M2MDecodeDevice");
                return opened >= 0;
            }
            catch (Exception ex)
            {
                // Any exception from the native calls is logged and treated as no device.
                Logger.LogException(ex, "V4L2 M2M probe");
                return false;
            }
        }
    }
}
