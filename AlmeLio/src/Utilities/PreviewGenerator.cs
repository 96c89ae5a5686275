/*
 * Builds short animated previews of camera recordings and also samples single frames from them as
 * JPEGs. A preview request finds the recording covering an alert time and derives a cache path. It
 * then returns the cached file or starts one generation per cache path, gated by a two-slot
 * semaphore shared with the frame-sampling entry points. Generation picks segment centers from
 * stored level data or from alert timestamps and turns them into timed frame targets. An FFmpeg
 * decode loop seeks to each target and hands converted YUV420 frames to a sink that either encodes
 * an animation or collects JPEGs. When no target yields a frame, it rewinds and emits about one
 * frame per second.
 */
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.SQL;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using FFmpeg.AutoGen;
using SixLabors.Fonts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    public static partial class PreviewGenerator
    {
        /// <summary>
        /// Subfolder of each camera's folder; GenerateCached writes previews into it and CleanUp
        /// sweeps it.
        /// </summary>
        public const string FolderName = "previews";
        /// <summary>
        /// CleanUp deletes any file in the previews folder whose last write is older than this many
        /// hours.
        /// </summary>
        public const int CacheLifetimeHours = 48;

        /// <summary>
        /// Bounding box for animation output only; JpegSink sizes its frames from the requested
        /// width instead.
        /// </summary>
        private static readonly Size MaxPreviewSize = new Size(480, 360);

        // Segment selection: up to 3 windows of FramesPerSegment frames spread
        // over 4 seconds, centered on level peaks or on alert times.
        private const int MaxSegments = 3;
        /// <summary>
        /// Besides the window width, this is also the gap within which level runs are merged and
        /// the minimum spacing between alert-based segments.
        /// </summary>
        private const double SegmentWindowSeconds = 4.0;
        /// <summary>
        /// Five frames over a 4-second window gives a 1-second step; the middle frame (index 2) is
        /// shown for PeakDelayMs.
        /// </summary>
        private const int FramesPerSegment = 5;
        private const int FrameDelayMs = 200;     // default frame display time
        private const int PeakDelayMs = 600;      // emphasized frame at each segment's peak

        // Fallback when there is no usable alert data: uniform sampling.
        private const int UniformFrameCount = 10;
        /// <summary>
        /// UniformFrameCount also acts as the floor of the level threshold in BuildSegments and as
        /// the frame cap of the sequential fallback in ExtractAndEncode.
        /// </summary>
        private const int UniformDelayMs = 300;

        // Arbitrary frame sampling (video-preview hover): frames are returned
        // individually as JPEGs rather than assembled into one animation, so the
        // caps here bound decode time per request.
        public const int MaxSampleFrames = 16;    // per batch (one batched request)
        /// <summary>
        /// Width bounds for SampleFrames and ExtractFramesAt; JpegSink applies the clamped value to
        /// the longer side of the frame.
        /// </summary>
        private const int MinSampleWidth = 96;
        private const int MaxSampleWidth = 1280;
        /// <summary>
        /// FindRecordingForTime accepts a recording that starts up to this many seconds after the
        /// requested time.
        /// </summary>
        private const int RecordingStartLagSeconds = 60;
        /// <summary>
        /// Above this duration or alert offset, a preview with a known alert offset covers only a
        /// window around the alert.
        /// </summary>
        private const int LongRecordingSeconds = 150;   // ~2m30s
        private const int WindowBeforeAlertSeconds = 45;
        /// <summary>
        /// With the two window bounds, an alert at 300 s gives a preview window of 255..390 s,
        /// later cut to the file's duration.
        /// </summary>
        private const int WindowAfterAlertSeconds = 90;
        /// <summary>
        /// BuildSampleTargets clamps each segment's span to this range, then centers half of it on
        /// each side of the segment.
        /// </summary>
        private const double MinSampleWindowSeconds = 4.0;
        private const double MaxSampleWindowSeconds = 20.0;

        // Preview codec: H.264 MP4 where supported, else WebP, else GIF.
        internal static AVCodecID PreviewCodec => AnimationWriter.H264Supported ? AVCodecID.AV_CODEC_ID_H264 : AnimationWriter.WebPSupported ? AVCodecID.AV_CODEC_ID_WEBP : AVCodecID.AV_CODEC_ID_GIF;
        /// <summary>
        /// Decided by the same two flags as PreviewCodec, so the cache file's extension matches the
        /// codec the writer is opened with.
        /// </summary>
        internal static string PreviewExtension => AnimationWriter.H264Supported ? ".mp4" : AnimationWriter.WebPSupported ? ".webp" : ".gif";

        // Bounds concurrent generations - each is a CPU-bound FFmpeg decode+encode
        // pass.
        private static readonly SemaphoreSlim Throttle = new SemaphoreSlim(2, 2);
        // ConcurrentDictionary.GetOrAdd keeps at most one generation per cache
        // file; later callers share the first one's task.
        private static readonly ConcurrentDictionary<string, Task<string?>> InFlight =
            new ConcurrentDictionary<string, Task<string?>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolves the preview for the recording covering a UTC tick time. It converts the time
        /// into an offset within that file, so an alert 90 s after the file's creation (9e8 ticks)
        /// gives offset 90. It returns null when no recording is found.
        /// </summary>
        public static async Task<string?> GetPreviewPath(Camera cam, long timeTicksUtc)
        {
            // The recording may not be indexed yet while the camera is still
            // recording: retry once after a short delay.
            AgentFile? af = await FindRecordingForTime(cam, timeTicksUtc).ConfigureAwait(false);
            // The retry is made only while the camera is recording; a camera that is idle gets
            // null at once.
            if (af == null && cam.Recording)
            {
                await Task.Delay(2500).ConfigureAwait(false);
                af = await FindRecordingForTime(cam, timeTicksUtc).ConfigureAwait(false);
            }
            if (af == null)
            {
                Logger.LogDebug("Preview: no recording found covering the alert time", cam);
                return null;
            }

            // Offset of the alert within the recording.
            double offset = Math.Max(0, (timeTicksUtc - af.CreatedDateTicksUTC) / 1e7);
            // A time before the file's creation clamps to offset 0, which still counts as a known
            // offset, so long recordings keep their windowed preview.
            return await GetPreviewPathForFile(cam, af, offset).ConfigureAwait(false);
        }

        /// <summary>
        /// The recording file covering a point in time: the latest file at or
        /// before it when it is still being recorded, has no known duration or
        /// covers the time within its duration plus 30 seconds; otherwise the
        /// first file starting within a minute after it.
        /// </summary>
        private static async Task<AgentFile?> FindRecordingForTime(Camera cam, long t)
        {
            // First asks the database for the file at or before the time; that file is then
            // checked to see whether it really reaches the time.
            AgentFile? af = await AgentDatabase.Database.GetAgentFileAtTimeAsync(
                cam.ObjectTypeID, cam.ObjectID, t).ConfigureAwait(false);

            if (af != null)
            {
                // The larger of the two duration fields is used; both zero means the duration is
                // unknown and the file is accepted.
                double dur = Math.Max(af.DurationSeconds, af.DisplayDurationSeconds);
                // Example: a file created at T with a 120 s duration is accepted for T+140 s
                // (limit T+150 s) but not for T+160 s, which falls through to the next query.
                if ((cam.Recording && string.Equals(Path.GetFileName(cam.CurrentRecordingFilename ?? ""), Path.GetFileName(af.Filename ?? ""), StringComparison.OrdinalIgnoreCase)) || dur <= 0 || t <= af.CreatedDateTicksUTC + (long)((dur + 30) * 1e7))
                    return af;
            }

            // Searches from t to t+60 s; a file found this way starts after t, so GetPreviewPath's
            // offset clamps to 0.
            return await AgentDatabase.Database.GetAgentFileAfterTimeAsync(cam.ObjectTypeID,
                cam.ObjectID, t, t + (long)(RecordingStartLagSeconds * 1e7)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a task resolving to the preview path, or to null when nothing can be produced.
        /// An alertOffsetSeconds below zero means no known offset, which gives a whole-file
        /// preview. Invalid names and fresh cache hits return completed tasks without touching the
        /// throttle.
        /// </summary>
        public static Task<string?> GetPreviewPathForFile(Camera cam, AgentFile af, double alertOffsetSeconds = -1)
        {
            string filename = Path.GetFileName(af.Filename ?? "");
            // Requires a dot after the first character of the file name, because the cache name is
            // made by replacing the recording's extension.
            if (string.IsNullOrEmpty(filename) || filename.IndexOf('.') < 1)
                return Task.FromResult<string?>(null);

            // A file the camera is still writing gets a separate ".live" cache name, so a partial
            // preview never stands in for the finished one.
            bool isLive = cam.Recording && string.Equals(Path.GetFileName(cam.CurrentRecordingFilename ?? ""), filename, StringComparison.OrdinalIgnoreCase);
            double duration = Math.Max(af.DurationSeconds, af.DisplayDurationSeconds);

            // For a long recording with a known alert offset the preview is scoped
            // to the window around the alert, so it is cached per alert minute
            // rather than for the whole file.
            bool longRecording = alertOffsetSeconds >= 0 &&
                                 (duration > LongRecordingSeconds || alertOffsetSeconds > LongRecordingSeconds);
            // Example: an offset of 200 s gives the variant "_m3", so all alerts within the same
            // minute of a long recording share one cache file.
            string variant = longRecording ? "_m" + ((int)(alertOffsetSeconds / 60)).ToString() : "";
            // The variant, the live marker and the preview extension together form the replacement
            // extension of the recording's file name inside the previews folder.
            string cachePath = Path.Combine(cam.Folder, PreviewGenerator.FolderName,
                                            Extensions.ReplaceExtension(filename,
                                                variant + (isLive ? ".live" : "") + PreviewGenerator.PreviewExtension));

            if (File.Exists(cachePath))
            {
                // Finished recordings reuse any cached file; live ones reuse it only while it was
                // written less than 60 s ago.
                if (!isLive || (DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath)).TotalSeconds < 60)
                    return Task.FromResult<string?>(cachePath);                 // cached

                // The recording is still being written to and the cached preview
                // is over a minute old - regenerate it.
            }

            // 0 = whole file
            double winFrom = longRecording ? Math.Max(0, alertOffsetSeconds - WindowBeforeAlertSeconds) : 0;
            // winTo of 0 marks "whole file"; GenerateCached later cuts a nonzero winTo down to the
            // known duration.
            double winTo = longRecording ? alertOffsetSeconds + WindowAfterAlertSeconds : 0;
            // Keyed by cache path, compared case-insensitively, so concurrent requests for the
            // same preview await the same task.
            Task<string?> task = InFlight.GetOrAdd(cachePath,
                _ => GenerateCached(cam, af, cachePath, isLive, winFrom, winTo));
            // A generation that finished before it was stored is not kept for later requests.
            if (task.IsCompleted)
                ((ICollection<KeyValuePair<string, Task<string?>>>)InFlight).Remove(
                    new KeyValuePair<string, Task<string?>>(cachePath, task));
            // The task yields the cache path on success and null on any failure, which callers
            // treat as "use the full frame".
            return task;
        }

        /// <summary>
        /// Produces the preview at cachePath, with refresh true for live recordings so an existing
        /// file is overwritten. The outer try guarantees the InFlight entry is removed whatever
        /// happens. The inner finally releases the semaphore only once it has been acquired.
        /// </summary>
        private static async Task<string?> GenerateCached(Camera cam, AgentFile af, string cachePath, bool refresh,
                                                           double winFrom, double winTo)
        {
            try
            {
            // At most two generations and frame samplings run together; further callers wait here
            // asynchronously.
            await Throttle.WaitAsync().ConfigureAwait(false);
            try
            {
                // Another caller may have produced the file while this one waited.
                if (!refresh && File.Exists(cachePath))
                    return cachePath;
                // Surrounding quotes are trimmed before the path is checked on disk.
                string? srcPath = Helper.GetFilePath(cam, af)?.Trim('"');
                if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath))
                {
                    Logger.LogDebug("Preview: recording file missing (" + srcPath + ")", cam);
                    return null;
                }

                double duration = Math.Max(af.DurationSeconds, af.DisplayDurationSeconds);
                // Without a stored duration the file itself is probed; if that also fails,
                // duration stays 0 and only the fallback decode can produce frames.
                if (duration <= 0)
                {
                    FFmpegFileAnalyzer.DurationResult d = FFmpegFileAnalyzer.TryGetDuration(srcPath);
                    if (d.HasValue)
                        duration = d.Seconds;
                }
                // Example: an alert at 300 s in a 330 s file gives winTo 390, cut here to 330.
                if (winTo > 0 && duration > 0)
                    winTo = Math.Min(duration, winTo);

                // Segment centers come first; BuildFrameTargets then expands each into timed,
                // captioned frame targets.
                List<Segment> segments = await BuildSegments(cam, af, duration, winFrom, winTo).ConfigureAwait(false);
                List<FrameTarget> targets = BuildFrameTargets(segments, af, duration, winFrom, winTo);

                // Created on demand because the previews folder may not exist yet for this camera.
                Directory.CreateDirectory(Path.Combine(cam.Folder, PreviewGenerator.FolderName));

                string outPath = cachePath;
                // Write to a temp, then move into place once complete, so a concurrent
                // snapshot request never serves a half-written preview.
                string tmpPath = cachePath + "." + Environment.CurrentManagedThreadId.ToString() + ".tmp";

                // Stays 0 when extraction throws, which leads into the cleanup path below.
                int written = 0;
                try
                {
                    // The decode and encode are synchronous FFmpeg calls, so they run on the
                    // thread pool rather than on the caller's context.
                    written = await Task.Run(() => ExtractAndEncode(srcPath!, targets, tmpPath)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, cam);
                }

                // Both a positive frame count and an existing temp file are required; Extract
                // resets the count to 0 when the sink fails to close.
                if (written > 0 && File.Exists(tmpPath))
                {
                    // overwrite: true lets a regenerated live preview replace the previous one
                    // under the same name.
                    File.Move(tmpPath, outPath, overwrite: true);
                    FileOperations.SetFilePermissions(outPath);

                    // The recording is finished: its earlier .live preview is stale.
                    if (!refresh)
                    {
                        try
                        {
                            // The live counterpart's name is made from this cache file's name with
                            // ".live" placed before the preview extension, matching the name
                            // GetPreviewPathForFile used while recording.
                            string stale = Path.Combine(Path.GetDirectoryName(cachePath)!,
                                Extensions.ReplaceExtension(Path.GetFileName(cachePath), ".live" + PreviewGenerator.PreviewExtension));
                            if (File.Exists(stale))
                                File.Delete(stale);
                        }
                        catch { }
                    }

                    Logger.LogDebug($"Preview: generated {Path.GetFileName(outPath)} ({written} frames)", cam);
                    return outPath;
                }

                // Failure path: the partial temp file is removed, and a delete error is ignored
                // because the result is already null.
                Logger.LogDebug("Preview: no frames extracted from " + Path.GetFileName(srcPath), cam);
                try
                {
                    if (File.Exists(tmpPath))
                        File.Delete(tmpPath);
                }
                catch { }
                return null;
            }
            finally
            {
                // Released in the inner finally so a throw after WaitAsync cannot leak a slot.
                Throttle.Release();
            }
            }
            catch (Exception ex)
            {
                // The caller falls back to the full frame.
                Logger.LogException(ex, cam);
                // Returning null from here resolves every caller sharing this InFlight task.
                return null;
            }
            finally
            {
                // Later requests start a fresh generation once this one is done.
                InFlight.TryRemove(cachePath, out _);
            }
        }

        /// <summary>
        /// A single frame sampled from a recording: its offset, the motion level
        /// there and the frame as a JPEG.
        /// </summary>
        public sealed class SampledFrame
        {
            /// <summary>
            /// For targeted frames, the decoded frame's time relative to the stream's first frame;
            /// for fallback frames, its index divided by the frame rate.
            /// </summary>
            public double Seconds;
            /// <summary>
            /// Level value at this offset clamped to 0..100, or 0 when there is no usable level
            /// data.
            /// </summary>
            public int Motion;
            public byte[]? Jpeg;
        }

        /// <summary>
        /// Result of SampleFrames; Selection stays "none" unless frames were produced, and then
        /// reads "alerts", "motion" or "uniform".
        /// </summary>
        public sealed class FrameSampleResult
        {
            /// <summary>
            /// The duration used for sampling, which may come from probing the file; 0 when it is
            /// unknown.
            /// </summary>
            public double Duration;
            public string Selection = "none";
            public List<SampledFrame> Frames = new List<SampledFrame>();
        }

        /// <summary>
        /// Frames sampled the way the preview is built - spread across the
        /// recording's alert-driven segments, or uniformly when there are none -
        /// but returned individually as JPEGs rather than assembled into an
        /// animation, each with the motion level at its offset.
        /// </summary>
        public static async Task<FrameSampleResult> SampleFrames(Camera cam, AgentFile af, int count, int width)
        {
            FrameSampleResult result = new FrameSampleResult();
            // Example: a request for 40 frames at width 50 becomes 16 frames at width 96.
            count = Math.Clamp(count, 1, MaxSampleFrames);
            width = Math.Clamp(width, MinSampleWidth, MaxSampleWidth);

            string? srcPath = Helper.GetFilePath(cam, af)?.Trim('"');
            if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath))
            {
                Logger.LogDebug("SampleFrames: recording file missing (" + srcPath + ")", cam);
                return result;
            }

            // Shares the throttle with preview generation, but results are neither cached nor
            // de-duplicated across callers.
            await Throttle.WaitAsync().ConfigureAwait(false);
            try
            {
                double duration = Math.Max(af.DurationSeconds, af.DisplayDurationSeconds);
                if (duration <= 0)
                {
                    FFmpegFileAnalyzer.DurationResult d = FFmpegFileAnalyzer.TryGetDuration(srcPath);
                    if (d.HasValue)
                        duration = d.Seconds;
                }

                result.Duration = duration;
                // A zero window, so segments are taken from the whole recording.
                List<Segment> segments = await BuildSegments(cam, af, duration, 0, 0).ConfigureAwait(false);
                List<FrameTarget> targets = BuildSampleTargets(segments, duration, count);
                // Segments without a label come from level peaks and labeled ones from alerts, so
                // the first segment decides the label.
                string selectionLabel = segments.Count == 0 ? "uniform"
                    : segments[0].Label == null ? "motion" : "alerts";

                JpegSink sink = new JpegSink(width);
                // count doubles as the fallback frame cap, so a failed targeted pass still returns
                // up to count frames.
                int produced = await Task.Run(
                    () => Extract(srcPath!, targets, sink, count)).ConfigureAwait(false);
                if (produced == 0)
                    return result;

                // When the fallback pass ran, the frames follow the decoder rather than the
                // segments, so the result is reported as "uniform".
                result.Selection = sink.Frames.Count > 0 && targets.Count > 0 && sink.TargetedFrames
                    ? selectionLabel : "uniform";

                List<int>? levels = ParseLevels(af.GetAlertData());
                foreach ((double seconds, byte[] jpeg) in sink.Frames)
                {
                    int motion = 0;
                    if (levels != null && duration > 0)
                    {
                        // Maps the frame time onto the level array, for example 30 s of 120 s with
                        // 200 levels gives index 50; the inner clamp covers times past the
                        // duration.
                        int idx = (int)(seconds / duration * levels.Count);
                        motion = Math.Clamp(levels[Math.Clamp(idx, 0, levels.Count - 1)], 0, 100);
                    }
                    result.Frames.Add(new SampledFrame { Seconds = seconds, Motion = motion, Jpeg = jpeg });
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, cam);
                return result;
            }
            finally
            {
                Throttle.Release();
            }
        }

        /// <summary>
        /// Decodes a single frame at or after each requested offset (seconds into
        /// the recording) and returns them as JPEGs. Offsets are clamped at 0,
        /// sorted, capped at MaxSampleFrames and de-duplicated to ~50 ms.
        /// </summary>
        public static async Task<List<SampledFrame>> ExtractFramesAt(Camera cam, AgentFile af,
            IReadOnlyList<double> offsets, int width)
        {
            // An empty list is returned for no offsets, a missing file or an extraction error.
            List<SampledFrame> result = new List<SampledFrame>();
            if (offsets == null || offsets.Count == 0)
                return result;

            width = Math.Clamp(width, MinSampleWidth, MaxSampleWidth);
            string? srcPath = Helper.GetFilePath(cam, af)?.Trim('"');
            if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath))
            {
                Logger.LogDebug("ExtractFramesAt: recording file missing (" + srcPath + ")", cam);
                return result;
            }

            var targets = new List<FrameTarget>();
            double last = -1;
            // Example: offsets [-3, 5, 5.02, 2] become targets 0, 2 and 5. Because Take runs
            // before the 50 ms de-duplication, fewer than MaxSampleFrames targets can remain.
            foreach (double off in offsets.Select(o => Math.Max(0, o)).OrderBy(o => o).Take(MaxSampleFrames))
            {
                if (off <= last + 0.05) continue;
                targets.Add(new FrameTarget(off, 0, null));
                last = off;
            }

            await Throttle.WaitAsync().ConfigureAwait(false);
            try
            {
                var sink = new JpegSink(width);
                // A fallback cap of 1 means that when no target decodes, only the first frame from
                // the start is returned.
                await Task.Run(() => Extract(srcPath!, targets, sink, fallbackFrames: 1)).ConfigureAwait(false);
                foreach ((double s, byte[] j) in sink.Frames)
                    result.Add(new SampledFrame { Seconds = s, Motion = 0, Jpeg = j });
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, cam);
                return result;
            }
            finally
            {
                Throttle.Release();
            }
        }

        /// <summary>
        /// Spreads count frame targets over the given segments, or uniformly over the recording
        /// when there are none. The result is sorted and at least 50 ms apart. It returns an empty
        /// list when there are no segments and no known duration.
        /// </summary>
        private static List<FrameTarget> BuildSampleTargets(List<Segment> segments, double duration, int count)
        {
            List<FrameTarget> targets = new List<FrameTarget>();

            if (segments.Count > 0)
            {
                // With more segments than frames, only the first count segments are used, each
                // then getting a single frame.
                List<Segment> chosen = segments.Count > count
                    ? segments.Take(count).ToList()
                    : segments;
                int perSegment = Math.Max(1, count / chosen.Count);
                // Example: 7 frames over 3 segments gives 2 each plus 1 extra for the first
                // segment, so 3, 2 and 2.
                int extra = Math.Max(0, count - perSegment * chosen.Count);
                // Example: a 60 s file with 3 segments gives 60 × 0.5 / 3 = 10 s, inside the 4..20
                // clamp, so half is 5 s; an unknown duration gives half = 2 s.
                double half = (duration > 0
                    ? Math.Clamp(duration * 0.5 / chosen.Count, MinSampleWindowSeconds, MaxSampleWindowSeconds)
                    : MinSampleWindowSeconds) / 2.0;
                // Keeps targets 0.2 s before the end, so a seek near the end still finds a
                // decodable frame; an unknown duration leaves them uncapped.
                double cap = duration > 0 ? Math.Max(0, duration - 0.2) : double.MaxValue;
                for (int si = 0; si < chosen.Count; si++)
                {
                    int n = perSegment + (si < extra ? 1 : 0);
                    // A single-frame segment samples its center, kept within 0..cap.
                    double at = Math.Max(0, Math.Min(chosen[si].Center, cap));
                    if (n == 1)
                    {
                        targets.Add(new FrameTarget(at, 0, null));
                        continue;
                    }

                    double from = at - half, to = at + half;
                    // Shifts the window into range. Example: center 1 s with half 5 s gives -4..6,
                    // moved to 0..10 and then capped.
                    if (from < 0)
                    {
                        to = Math.Min(cap, to - from);
                        from = 0;
                    }
                    if (to > cap)
                    {
                        from = Math.Max(0, from - (to - cap));
                        to = cap;
                    }
                    // A window that collapses, as in a very short file, falls back to the center
                    // alone.
                    if (to <= from)
                    {
                        targets.Add(new FrameTarget(at, 0, null));
                        continue;
                    }
                    // Evenly spaced, with both window ends included, because the divisor is n - 1.
                    double step = (to - from) / (n - 1);
                    for (int i = 0; i < n; i++)
                        targets.Add(new FrameTarget(from + step * i, 0, null));
                }
            }
            else if (duration > 0)
            {
                // No segments - spread over the recording's 2%..95% band.
                double start = duration * 0.02;
                // Example: a 100 s file with 4 frames yields targets at 2, 33, 64 and 95 s.
                double end = duration * 0.95;
                if (count == 1)
                {
                    // A single uniform frame is taken from the middle, since the step formula
                    // would divide by zero.
                    targets.Add(new FrameTarget(duration * 0.5, 0, null));
                }
                else
                {
                    double step = (end - start) / (count - 1);
                    for (int i = 0; i < count; i++)
                        targets.Add(new FrameTarget(start + step * i, 0, null));
                }
            }

            // Windows of neighbouring segments may overlap, so targets are sorted before
            // near-duplicates are dropped.
            List<FrameTarget> deduped = new List<FrameTarget>();
            double last = -1.0;
            foreach (FrameTarget t in targets.OrderBy(t => t.Seconds))
            {
                if (t.Seconds <= last + 0.05)
                    continue;
                deduped.Add(t);
                last = t.Seconds;
            }
            return deduped;
        }

        /// <summary>
        /// Drops cached previews older than the cache lifetime.
        /// </summary>
        public static void CleanUp()
        {
            // Cutoff is the current UTC time minus CacheLifetimeHours; files written before it are
            // deleted.
            DateTime expired = DateTime.UtcNow.AddHours(-CacheLifetimeHours);
            // Works on a copy of the control list so the sweep is not affected by controls added
            // or removed meanwhile.
            List<IAgentControl> controls = Statics.Controls.ToList();
            foreach (IAgentControl obj in controls)
            {
                Camera? cam = obj as Camera;
                if (cam == null)
                    continue;

                try
                {
                    string folder = Path.Combine(cam.Folder, PreviewGenerator.FolderName);
                    if (!Directory.Exists(folder))
                        continue;

                    foreach (FileInfo fi in new DirectoryInfo(folder).GetFiles())
                    {
                        // Applies to every file in the folder, including leftover temp files; a
                        // file that cannot be deleted is skipped and retried on the next sweep.
                        if (fi.LastWriteTimeUtc < expired)
                        {
                            try
                            {
                                fi.Delete();
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error in one camera's folder is logged and the sweep continues with the
                    // next camera.
                    Logger.LogException(ex);
                }
            }
        }
        /// <summary>
        /// A point of interest in a recording; the label, when present, is appended to the frame
        /// captions and marks the segment as alert-based.
        /// </summary>
        private readonly struct Segment
        {
            public readonly double Center;   // seconds from the start of the recording
            public readonly string? Label;   // alert text (alert-based segments only)

            public Segment(double center, string? label)
            {
                Center = center;
                Label = label;
            }
        }

        /// <summary>
        /// Finds the recording segments worth previewing: runs of the stored
        /// level data at or above the trigger level, runs close together merged
        /// into one, reduced to the peak of each run; the strongest runs are kept
        /// in time order. Without usable levels, falls back to the alert times
        /// recorded for the camera during the recording.
        /// </summary>
        private static async Task<List<Segment>> BuildSegments(Camera cam, AgentFile af, double duration,
                                                                double winFrom, double winTo)
        {
            // Returns an empty list for an unknown duration; callers then sample uniformly or use
            // the fallback decode.
            List<Segment> segments = new List<Segment>();
            if (duration <= 0)
                return segments;

            // Level data is one value per sample spread evenly over the recording's duration;
            // ParseLevels returns null for data with no usable peaks.
            List<int>? levels = ParseLevels(af.GetAlertData());
            if (levels != null && levels.Count > 1)
            {
                // The trigger level rounded, but never below 10; for example 4 becomes 10 and 35.6
                // becomes 36.
                int threshold = Math.Max(UniformFrameCount, (int)Math.Round(af.TriggerLevel));

                // For long recordings only the window around the alert is scanned.
                double scale = levels.Count / duration;
                int windowLo = 0, windowHi = levels.Count;
                if (winTo > 0)
                {
                    // Converts the window to sample indices: at scale 5, 255..330 s becomes
                    // 1275..1650, clamped to the array.
                    windowLo = Math.Clamp((int)(winFrom * scale), 0, levels.Count);
                    windowHi = Math.Clamp((int)Math.Ceiling(winTo * scale), 0, levels.Count);
                }

                List<(int start, int end, int peak, int peakLevel)> runs =
                    new List<(int, int, int, int)>();
                int i = windowLo;
                // Each run records its first and last index (inclusive), the index of its first
                // highest value and that value.
                while (i < windowHi)
                {
                    if (levels[i] >= threshold)
                    {
                        int start = i, peak = i, peakLevel = levels[i];
                        while (i < windowHi && levels[i] >= threshold)
                        {
                            if (levels[i] > peakLevel)
                            {
                                peakLevel = levels[i];
                                peak = i;
                            }
                            i++;
                        }
                        runs.Add((start, i - 1, peak, peakLevel));
                    }
                    else
                        i++;
                }

                // Runs closer than a segment window apart are treated as one event.
                int framesPerGap = Math.Max(1, (int)(SegmentWindowSeconds * scale));
                List<(int start, int end, int peak, int peakLevel)> merged = new List<(int, int, int, int)>();
                foreach ((int start, int end, int peak, int peakLevel) in runs)
                {
                    // The gap is measured from the previous run's end; the merged run keeps the
                    // higher peak, and on a tie the later one.
                    if (merged.Count > 0 && start - merged[merged.Count - 1].end <= framesPerGap)
                    {
                        (int prevStart, int _, int prevPeak, int prevLevel) = merged[merged.Count - 1];
                        merged[merged.Count - 1] = (prevStart, end,
                            peakLevel >= prevLevel ? peak : prevPeak, Math.Max(peakLevel, prevLevel));
                    }
                    else
                        merged.Add((start, end, peak, peakLevel));
                }

                // Keeps the three highest peaks (ties broken by longer runs), then restores time
                // order for the segment list.
                foreach ((int _, int _, int peak, int _) in merged
                    .OrderByDescending(r => r.peakLevel)
                    .ThenByDescending(r => r.end - r.start)
                    .Take(MaxSegments).OrderBy(r => r.peak))
                {
                    // Sample index back to seconds, for example index 250 at scale 5 is 125 s.
                    segments.Add(new Segment(peak / scale, null));
                }
            }

            // No usable level peaks: center the segments on the alerts raised
            // during the recording.
            if (segments.Count == 0)
            {
                try
                {
                    // Only alerts between the file's creation and creation plus duration are
                    // considered.
                    long start = af.CreatedDateTicksUTC, end = start + (long)(duration * 1e7);
                    IReadOnlyList<AgentAlert> alerts = await AgentDatabase.Database
                        .GetAlertsForObjectAsync(cam.ObjectTypeID, cam.ObjectID).ConfigureAwait(false);
                    List<(double offset, string text)> hits = new List<(double, string)>();
                    foreach (AgentAlert a in alerts)
                    {
                        // Alerts with the reason "filtered" never become segments.
                        if (a.Reason == "filtered")
                            continue;
                        // TimeStamp is parsed as a tick count; alerts whose timestamp is not
                        // numeric are skipped.
                        if (!long.TryParse(a.TimeStamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t))
                            continue;
                        if (t < start || t > end)
                            continue;
                        double off = (t - start) / 1e7;
                        // With winTo of 0 only the lower bound applies, and whole-file calls pass
                        // winFrom 0.
                        if (off < winFrom || (winTo > 0 && off > winTo))
                            continue;

                        string text = (a.Message ?? "").Trim();
                        if (!string.IsNullOrEmpty(a.Tags))
                            text += (text == "" ? "" : " ") + "(" + a.Tags + ")";
                        hits.Add((off, text));
                    }

                    // Sorted so the spacing check below compares against the previous kept alert.
                    hits.Sort((a, b) => a.offset.CompareTo(b.offset));
                    foreach ((double off, string text) in hits)
                    {
                        // Example: alerts at 10, 12, 15 and 30 s keep 10, 15 and 30, since 12 is
                        // under 4 s after 10.
                        if (segments.Count > 0 && off - segments[segments.Count - 1].Center < SegmentWindowSeconds)
                            continue;          // one frame run per event, however much follows
                        segments.Add(new Segment(off, text));
                        if (segments.Count == MaxSegments)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and whatever segments were already added are returned.
                    Logger.LogException(ex, cam);
                }
            }

            return segments;
        }

        /// <summary>
        /// Accepts either a JSON object with video and audio level lists or comma-separated
        /// integers. It returns null for empty, malformed or near-zero data.
        /// </summary>
        private static List<int>? ParseLevels(string? alertData)
        {
            if (string.IsNullOrEmpty(alertData))
                return null;

            try
            {
                // JSON data holds separate video and audio tracks; the video track
                // is used when it has data.
                List<int>? levels = alertData.StartsWith("{")
                    ? (Json.Deserialize<MotionDataModel>(alertData)?.video?.Count > 0
                        ? Json.Deserialize<MotionDataModel>(alertData)?.video
                        : Json.Deserialize<MotionDataModel>(alertData)?.audio)
                    : alertData.Split(',').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToList();
                // Near-zero data has no usable peaks - treat it as unusable.
                if (levels == null || levels.Count == 0 || levels.Max() < 5)
                    return null;

                return levels;
            }
            catch
            {
                // Any parse error, such as a non-numeric entry, counts as no level data.
                return null;
            }
        }

        /// <summary>
        /// One frame to extract: its offset, how long it is shown in the animation, and the caption
        /// drawn onto it.
        /// </summary>
        private readonly struct FrameTarget
        {
            public readonly double Seconds;
            public readonly int DelayMs;                 // animation frame display time
            public readonly string? Caption;             // overlay for this frame

            public FrameTarget(double seconds, int delayMs, string? caption)
            {
                Seconds = seconds;
                DelayMs = delayMs;
                Caption = caption;
            }
        }

        /// <summary>
        /// Turns segments into captioned animation targets, 5 frames per segment, or 10 evenly
        /// spaced frames over the window or file when there are no segments. It returns an empty
        /// list when neither a duration nor a window is known.
        /// </summary>
        private static List<FrameTarget> BuildFrameTargets(List<Segment> segments, AgentFile af, double duration,
                                                            double winFrom, double winTo)
        {
            List<FrameTarget> targets = new List<FrameTarget>();
            // Captions show wall-clock time, so the file's UTC creation time is converted to local
            // time once.
            DateTime startLocal = new DateTime(af.CreatedDateTicksUTC, DateTimeKind.Utc).ToLocalTime();

            string CaptionAt(double seconds, string? label)
            {
                // "T" is the culture's long time pattern; a label is appended after two spaces.
                string ts = startLocal.AddSeconds(seconds).ToString("T", CultureInfo.CurrentCulture);
                return string.IsNullOrEmpty(label) ? ts : ts + "  " + label;
            }

            if (segments.Count > 0)
            {
                double half = SegmentWindowSeconds / 2.0;
                foreach (Segment seg in segments)
                {
                    // A segment near the start is compressed rather than shifted: center 1 s gives
                    // 0..3 s, step 0.75 s.
                    double from = Math.Max(0, seg.Center - half);
                    double to = seg.Center + half;
                    // Keep the targets inside the recording.
                    if (duration > 0)
                        to = Math.Min(Math.Max(0, duration - 0.2), to);
                    // A segment whose window collapses, such as a center beyond the end, is
                    // skipped entirely.
                    if (to <= from)
                        continue;
                    double step = (to - from) / (FramesPerSegment - 1);
                    for (int i = 0; i < FramesPerSegment; i++)
                    {
                        double at = from + step * i;
                        // Index 2 of 5 is the middle frame, which stays on screen three times as
                        // long.
                        int delay = i == FramesPerSegment / 2 ? PeakDelayMs : FrameDelayMs;
                        targets.Add(new FrameTarget(at, delay, CaptionAt(at, seg.Label)));
                    }
                }
            }
            else if (duration > 0 || winTo > 0)
            {
                double start, end;
                if (winTo > 0)
                {
                    start = winFrom;                          // window already clamped to duration
                    end = winTo;
                }
                else
                {
                    start = duration * 0.02;
                    end = duration * 0.95;
                }
                // Example: the window 255..330 s gives a step of 75 / 9 ≈ 8.3 s; a 100 s whole
                // file gives 2..95 s with steps of about 10.3 s.
                double step = (end - start) / Math.Max(1, UniformFrameCount - 1);
                for (int i = 0; i < UniformFrameCount; i++)
                {
                    double at = start + step * i;
                    targets.Add(new FrameTarget(at, UniformDelayMs, CaptionAt(at, null)));
                }
            }

            // Guarantee strictly increasing timestamps across all segments.
            List<FrameTarget> deduped = new List<FrameTarget>();
            double last = -1.0;
            foreach (FrameTarget t in targets)
            {
                if (t.Seconds <= last + 0.05)
                    continue;
                deduped.Add(t);
                last = t.Seconds;
            }

            return deduped;
        }

        /// <summary>
        /// Decodes the target frames and encodes them into the preview animation
        /// at outPath. Returns the number of frames written.
        /// </summary>
        private static int ExtractAndEncode(string srcPath, List<FrameTarget> targets, string outPath)
        {
            // Up to 10 frames are written by the sequential fallback when no target can be
            // decoded.
            return Extract(srcPath, targets, new AnimationSink(outPath), UniformFrameCount);
        }

        /// <summary>
        /// Extract calls OutputSize, then Open, then Write per frame, BeginFallback before any
        /// fallback frames, and Close once if Open was reached; a false Close discards the frame
        /// count.
        /// </summary>
        private interface IFrameSink
        {
            Size OutputSize(int srcW, int srcH);
            void Open(string srcPath, Size outSize);
            void Write(Mat yuv420, FrameTarget target, double seconds);
            void BeginFallback();
            bool Close();
        }

        /// <summary>
        /// Encodes the frames into one animation file through AnimationWriter, with each frame's
        /// caption drawn in first.
        /// </summary>
        private sealed class AnimationSink : IFrameSink
        {
            private readonly string _outPath;
            private AnimationWriter? _writer;

            public AnimationSink(string outPath) => _outPath = outPath;

            /// <summary>
            /// Fits the source size into the 480x360 bounding box.
            /// </summary>
            public Size OutputSize(int srcW, int srcH) => Statics.Streaming.FitSize(new Size(srcW, srcH), MaxPreviewSize, true);

            public void Open(string srcPath, Size outSize)
            {
                // The writer is named after the source file and opened with the codec matching the
                // cache extension.
                _writer = new AnimationWriter(Path.GetFileName(srcPath));
                _writer.Open(_outPath, outSize.Width, outSize.Height, PreviewGenerator.PreviewCodec);
            }

            public void Write(Mat yuv420, FrameTarget target, double seconds)
            {
                Caption(yuv420, target.Caption);
                // The target's delay sets how long this frame is shown in the animation.
                _writer.WriteFrame(yuv420, target.DelayMs);
            }

            public void BeginFallback() { }

            /// <summary>
            /// Returns false when nothing was opened. Otherwise it waits up to 10 s for the writer
            /// to signal completion and reports whether the writer failed.
            /// </summary>
            public bool Close()
            {
                if (_writer == null)
                    return false;
                try
                {
                    _writer.Close();
                    _writer.RecordingClosed.WaitOne(10000);
                    bool ok = !_writer.Failed;
                    _writer.Free();
                    return ok;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Collects each frame as a JPEG with its time instead of writing a file; Open and Close do
        /// nothing.
        /// </summary>
        private sealed class JpegSink : IFrameSink
        {
            private readonly int _maxSide;
            /// <summary>
            /// Frames in decode order, paired with the decoded time rather than the requested
            /// target time.
            /// </summary>
            public readonly List<(double Seconds, byte[] Jpeg)> Frames = new List<(double, byte[])>();

            // False once the fallback pass ran - the frames are then not aligned
            // to the requested targets.
            public bool TargetedFrames { get; private set; } = true;

            public JpegSink(int maxSide) => _maxSide = maxSide;

            public Size OutputSize(int srcW, int srcH)
            {
                // Never upscales. Example: 1920x1080 with a limit of 500 gives 500x281.25, and
                // clearing the low bit makes it 500x280, as even sizes suit YUV420 chroma.
                double scale = Math.Min(1.0, (double)_maxSide / Math.Max(srcW, srcH));
                int w = Math.Max(2, (int)Math.Round(srcW * scale) & ~1);
                int h = Math.Max(2, (int)Math.Round(srcH * scale) & ~1);
                return new Size(w, h);
            }

            public void Open(string srcPath, Size outSize) { }

            public void Write(Mat yuv420, FrameTarget target, double seconds)
            {
                // Frames that encode to nothing are dropped, so Frames can hold fewer entries than
                // were written.
                byte[] jpeg = Imaging.Encoder.EncodeStatic(yuv420);
                if (jpeg != null && jpeg.Length > 0)
                    Frames.Add((seconds, jpeg));
            }

            public void BeginFallback() => TargetedFrames = false;

            public bool Close() => true;
        }

        /// <summary>
        /// Opens the file, picks the best video stream and decoder, sizes and opens the sink, then
        /// decodes. It tries the targeted path first and falls back to sequential decoding if that
        /// writes nothing. It returns the number of frames handed to the sink and frees every
        /// FFmpeg object in its finally block.
        /// </summary>
        private static unsafe int Extract(string srcPath, List<FrameTarget> targets, IFrameSink sink, int fallbackFrames)
        {
            AVFormatContext* fmt = null;
            AVCodecContext* dec = null;
            SwsContext* sws = null;
            AVFrame* frame = null;
            AVPacket* pkt = null;
            bool sinkOpen = false;
            Mat outMat = null;
            int written = 0;

            try
            {
                if (ffmpeg.avformat_open_input(&fmt, srcPath, null, null) < 0)
                {
                    Logger.LogDebug("Preview: could not open " + srcPath);
                    return 0;
                }
                if (ffmpeg.avformat_find_stream_info(fmt, null) < 0)
                {
                    Logger.LogDebug("Preview: no stream info in " + srcPath);
                    return 0;
                }

                AVCodec* codec = null;
                // Also returns the decoder for the chosen stream; no video stream or no decoder
                // ends extraction with 0.
                int vidIdx = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
                if (vidIdx < 0 || codec == null)
                {
                    Logger.LogDebug("Preview: no decodable video stream in " + srcPath);
                    return 0;
                }
                AVStream* st = fmt->streams[vidIdx];

                dec = ffmpeg.avcodec_alloc_context3(codec);
                if (dec == null)
                    return 0;
                if (ffmpeg.avcodec_parameters_to_context(dec, st->codecpar) < 0)
                    return 0;
                // Two decoding threads per extraction, on top of the two-slot throttle.
                dec->thread_count = 2;
                if (ffmpeg.avcodec_open2(dec, codec, null) < 0)
                {
                    Logger.LogDebug("Preview: decoder open failed for " + srcPath);
                    return 0;
                }

                // Dimensions come from the opened decoder; zero or negative means there is nothing
                // to size the output by.
                int srcW = dec->width, srcH = dec->height;
                if (srcW <= 0 || srcH <= 0)
                {
                    Logger.LogDebug("Preview: no frame dimensions in " + srcPath);
                    return 0;
                }

                Size outSize = sink.OutputSize(srcW, srcH);
                sink.Open(srcPath, outSize);
                // From here on the finally block must close the sink.
                sinkOpen = true;

                // YUV420 holder for the converted frames (Y plane followed by the
                // chroma planes).
                outMat = new Mat(outSize.Height * 3 / 2, outSize.Width, DepthType.Cv8U, 1);

                frame = ffmpeg.av_frame_alloc();
                pkt = ffmpeg.av_packet_alloc();
                // Seconds per timestamp unit of the video stream.
                double tb = ffmpeg.av_q2d(st->time_base);
                long basePts = 0;
                bool decodeMode = false;

                // The first call uses base 0 and target MinValue, so it accepts the first decoded
                // frame and its pts becomes the base for all target times.
                if (targets.Count > 0)
                {
                    // Targeted: the first decoded frame gives the base timestamp;
                    // each target then gets the first frame at or after it.
                    if (DecodeToTarget(fmt, dec, pkt, frame, vidIdx, tb, 0, double.MinValue, out double baseFrameSeconds, out basePts))
                        decodeMode = true;
                    ffmpeg.av_frame_unref(frame);
                }

                // When no first frame decodes, targeted mode is skipped and only the fallback
                // runs.
                if (decodeMode)
                {
                    double prevFrameSeconds = 0;
                    bool seekFailed = false;
                    foreach (FrameTarget target in targets)
                    {
                        // Seek when the target lies behind the last frame or more
                        // than ten seconds ahead of it.
                        if (!seekFailed && (target.Seconds < prevFrameSeconds || target.Seconds - prevFrameSeconds > 10))
                        {
                            // Example: time base 1/90000, target 30 s and base 1000 give 1000 +
                            // 2,700,000; the backward flag lands on a keyframe at or before it.
                            long ts = basePts + (long)(target.Seconds / tb);
                            if (ffmpeg.av_seek_frame(fmt, vidIdx, ts, (int)ffmpeg.AVSEEK_FLAG_BACKWARD) < 0)
                                seekFailed = true;              // no seeking: decode forward from here on
                            else
                                ffmpeg.avcodec_flush_buffers(dec);
                        }

                        // A target that cannot be reached ends the targeted pass; later targets
                        // are not tried.
                        if (!DecodeToTarget(fmt, dec, pkt, frame, vidIdx, tb, basePts, target.Seconds,
                                            out double seconds, out long framePts))
                            break;

                        prevFrameSeconds = seconds;
                        // Conversion into outMat happens through ConvertFrame, and a conversion
                        // failure also ends the pass.
                        if (!ConvertFrame(&sws, frame, outMat, outSize))
                            break;

                        sink.Write(outMat, target, seconds);
                        written++;
                        ffmpeg.av_frame_unref(frame);
                    }
                }

                // Runs only when the targeted pass produced no frames, including when there were
                // no targets.
                if (written == 0)
                {
                    // Fallback: rewind and decode forward from the start, emitting
                    // every stride-th frame.
                    long dataStart = st->start_time != ffmpeg.AV_NOPTS_VALUE ? st->start_time : 0;
                    // First tries a byte seek to offset 0, then a timestamp seek to the stream's
                    // start time; the decoder is flushed only after a successful seek.
                    if (ffmpeg.av_seek_frame(fmt, vidIdx, 0, (int)(ffmpeg.AVSEEK_FLAG_BACKWARD | ffmpeg.AVSEEK_FLAG_BYTE)) >= 0 ||
                        ffmpeg.av_seek_frame(fmt, vidIdx, dataStart, (int)ffmpeg.AVSEEK_FLAG_BACKWARD) >= 0)
                    {
                        ffmpeg.avcodec_flush_buffers(dec);
                    }

                    sink.BeginFallback();
                    // Writes every stride-th frame until fallbackFrames are reached or the stream
                    // ends.
                    written = SequentialEncode(fmt, dec, pkt, frame, vidIdx, sink, outMat, outSize, st, &sws,
                                                fallbackFrames);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                // A failed close means there is no usable output.
                if (sinkOpen && !sink.Close())
                    written = 0;
                outMat?.Dispose();
                if (sws != null)
                    ffmpeg.sws_freeContext(sws);
                if (frame != null)
                {
                    AVFrame* f = frame;
                    ffmpeg.av_frame_free(&f);
                }
                if (pkt != null)
                {
                    AVPacket* p = pkt;
                    ffmpeg.av_packet_free(&p);
                }
                if (dec != null)
                {
                    AVCodecContext* d = dec;
                    ffmpeg.avcodec_free_context(&d);
                }
                if (fmt != null)
                {
                    AVFormatContext* f = fmt;
                    ffmpeg.avformat_close_input(&f);
                }
            }

            // 0 = nothing usable; callers fall back to the full snapshot.
            return written;
        }

        /// <summary>
        /// Decodes from the current position until a frame at or after
        /// targetSeconds (relative to basePts). On true the frame is left in
        /// <paramref name="frame"/>; the caller must av_frame_unref it after
        /// consuming it.
        /// </summary>
        private static unsafe bool DecodeToTarget(AVFormatContext* fmt, AVCodecContext* dec, AVPacket* pkt,
                                                   AVFrame* frame, int vidIdx, double tb, long basePts,
                                                   double targetSeconds, out double frameSeconds, out long framePts)
        {
            frameSeconds = 0;
            framePts = 0;
            // Each loop iteration reads at most one packet, including skipped non-video packets,
            // so the search ends after 5000 iterations.
            int budget = 5000;              // hostile-container backstop
            bool flushed = false;
            while (budget-- > 0)
            {
                if (!flushed)
                {
                    // A read error or end of file switches to flush mode; the decoder then returns
                    // any frames it still holds.
                    int rr = ffmpeg.av_read_frame(fmt, pkt);
                    if (rr < 0)
                    {
                        flushed = true;     // EOF: flush the decoder for its buffered tail
                        ffmpeg.avcodec_send_packet(dec, null);
                    }
                    else
                    {
                        if (pkt->stream_index != vidIdx)
                        {
                            ffmpeg.av_packet_unref(pkt);
                            continue;
                        }

                        int sr = ffmpeg.avcodec_send_packet(dec, pkt);
                        ffmpeg.av_packet_unref(pkt);
                        // Only hard send errors abort; EAGAIN means the decoder has frames waiting
                        // to be received first.
                        if (sr < 0 && sr != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                            return false;
                    }
                }

                int fr;
                // Drains every frame the decoder has ready before reading another packet.
                while ((fr = ffmpeg.avcodec_receive_frame(dec, frame)) != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    if (fr < 0)
                        return false;

                    // Prefers the best-effort timestamp and falls back to pts.
                    long pts = frame->best_effort_timestamp;
                    if (pts == ffmpeg.AV_NOPTS_VALUE)
                        pts = frame->pts;
                    if (pts == ffmpeg.AV_NOPTS_VALUE)
                    {
                        ffmpeg.av_frame_unref(frame);      // can't place an unstamped frame on the target timeline
                        return false;
                    }

                    double seconds = (pts - basePts) * tb;
                    // 10 ms tolerance: a target of 2.0 s accepts a frame at 1.995 s.
                    if (seconds >= targetSeconds - 0.01)
                    {
                        frameSeconds = seconds;
                        framePts = pts;
                        return true;
                    }

                    ffmpeg.av_frame_unref(frame);
                }

                // In flush mode a fully drained decoder means no frame reaches the target.
                if (flushed)
                    return false;                          // stream ended before the target
            }

            return false;
        }

        /// <summary>
        /// Decodes the stream from the current position, converting every
        /// stride-th decoded frame (about one per second at the stream's average
        /// rate) until maxFrames are written.
        /// </summary>
        private static unsafe int SequentialEncode(AVFormatContext* fmt, AVCodecContext* dec, AVPacket* pkt,
                                                    AVFrame* frame, int vidIdx, IFrameSink sink,
                                                    Mat outMat, Size outSize, AVStream* st, SwsContext** sws,
                                                    int maxFrames)
        {
            // An unknown rate, or one above 240 fps, is replaced by 25 fps.
            double fps = ffmpeg.av_q2d(st->avg_frame_rate);
            if (fps <= 0 || fps > 240)                            // unknown or implausible rate
                fps = 25.0;

            // Example: 29.97 fps rounds to a stride of 30, so frames 0, 30, 60 and so on are
            // written, about one per second.
            int stride = Math.Max(1, (int)Math.Round(fps));

            int written = 0;
            int decoded = 0;
            int budget = 5000;
            bool flushed = false;

            while (written < maxFrames && budget-- > 0)
            {
                if (!flushed)
                {
                    int rr = ffmpeg.av_read_frame(fmt, pkt);
                    if (rr < 0)
                    {
                        flushed = true;
                        ffmpeg.avcodec_send_packet(dec, null);
                    }
                    else
                    {
                        if (pkt->stream_index != vidIdx)
                        {
                            ffmpeg.av_packet_unref(pkt);
                            continue;
                        }

                        int sr = ffmpeg.avcodec_send_packet(dec, pkt);
                        ffmpeg.av_packet_unref(pkt);
                        if (sr < 0 && sr != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                            break;
                    }
                }

                bool fatal = false;
                int fr;
                while (written < maxFrames && (fr = ffmpeg.avcodec_receive_frame(dec, frame)) != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    if (fr < 0)
                    {
                        fatal = true;
                        break;
                    }

                    // The counter advances for every decoded frame, including ones that are
                    // skipped or fail to convert.
                    if (decoded++ % stride == 0 && ConvertFrame(sws, frame, outMat, outSize))
                    {
                        // Times are counted from where decoding started, not read from timestamps:
                        // at 30 fps frames 0, 30 and 60 give 0, 1 and 2 s.
                        double nominalSeconds = (decoded - 1) / fps;
                        sink.Write(outMat, new FrameTarget(nominalSeconds, UniformDelayMs, null), nominalSeconds);
                        written++;
                    }

                    ffmpeg.av_frame_unref(frame);
                }

                // Stops once the decoder has been drained after end of file, or on a receive
                // error.
                if (fatal || (flushed && written > 0) || flushed)
                    break;
            }

            return written;
        }

        /// <summary>
        /// Draws the caption into the YUV frame at the bottom middle; empty captions and drawing
        /// errors leave the frame unchanged, and it is still written.
        /// </summary>
        private static unsafe void Caption(Mat target, string? caption)
        {
            if (string.IsNullOrEmpty(caption))
                return;

            try
            {
                YuvDrawing.DrawText(target, new[] { caption }, Enums.OverlayLocation.BottomMiddle);
            }
            catch { }
        }
    }
}
