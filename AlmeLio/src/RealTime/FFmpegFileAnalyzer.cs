/*
 * Handles a finished recording: for cameras it writes a small and a large JPEG thumbnail, reads
 * the media duration through FFmpeg, stores the file record and announces it to connected clients.
 * Duration is read from the container first, then from the best video stream.
 */
using AlmeLio.FFmpegHelpers;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace AlmeLio.RealTime
{
    public static class FFmpegFileAnalyzer
    {
        /// <summary>
        /// Seconds of 0 or less counts as no value, so default(DurationResult) means "unknown".
        /// </summary>
        public readonly struct DurationResult
        {
            public double Seconds { get; }
            public bool HasValue => Seconds > 0;

            public DurationResult(double seconds)
            {
                Seconds = seconds;
            }
        }
        public static async Task<bool> Analyze(IAgentControl ctrl, AgentFile af)
        {
            // Path.GetFileName drops any directory part of the stored name, so the file is always
            // looked up in the control's own folder.
            FileInfo fi = new FileInfo(Path.Combine(ctrl.Folder, Path.GetFileName(af.Filename)));

            if (ctrl is Camera)
            {
                string thumbName = ctrl.Folder + "thumbs" + Statics.DS + fi.Name.ReplaceExtension(".jpg");
                FFMPEGParser.ThumbnailVideo(fi.FullName, 96, thumbName);
                thumbName = ctrl.Folder + "thumbs" + Statics.DS + fi.Name.ReplaceExtension("_large.jpg");
                FFMPEGParser.ThumbnailVideo(fi.FullName, 320, thumbName);
            }

            var d = TryGetDuration(fi.FullName);
            // A missing duration is only logged. The record is still saved, with a duration of 0.
            if (!d.HasValue)
            {
                Logger.LogError("Could not get duration of file: " + fi.FullName);
            }
            // The cast truncates, so 12.8 seconds is stored as 12.
            af.DisplayDurationSeconds = af.DurationSeconds = (int)d.Seconds;

            await Statics.FileAdd(af).ConfigureAwait(false);
            RTCServer.SendToAll("insertEvent", ctrl.ObjectName, af.JSONDescription, ctrl);
            return true;
        }

        public static unsafe DurationResult TryGetDuration(string path)
        {
            AVFormatContext* fmt = null;
            try
            {
                if (ffmpeg.avformat_open_input(&fmt, path, null, null) < 0)
                {
                    return default;
                }
                if (ffmpeg.avformat_find_stream_info(fmt, null) < 0)
                {
                    return default;
                }

                // Fast path: container-level duration in AV_TIME_BASE units (microseconds).
                if (fmt->duration > 0 && fmt->duration != ffmpeg.AV_NOPTS_VALUE)
                {
                    // Container duration is in AV_TIME_BASE units of microseconds, so 12500000
                    // gives 12.5 seconds.
                    return new DurationResult(fmt->duration / (double)ffmpeg.AV_TIME_BASE);
                }

                // Fallback: best video stream in its own time_base.
                int vi = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
                // Stream duration is in the stream's own time base, so 900000 ticks at 1/90000
                // gives 10 seconds. Audio-only files fall through to the default.
                if (vi >= 0)
                {
                    AVStream* vs = fmt->streams[vi];
                    if (vs->duration > 0 && vs->duration != ffmpeg.AV_NOPTS_VALUE)
                    {
                        return new DurationResult(vs->duration * ffmpeg.av_q2d(vs->time_base));
                    }
                }

                return default;
            }
            finally
            {
                // Closing in finally releases the context on every return path, including the
                // early failures.
                if (fmt != null) ffmpeg.avformat_close_input(&fmt);
            }
        }
    }
}
