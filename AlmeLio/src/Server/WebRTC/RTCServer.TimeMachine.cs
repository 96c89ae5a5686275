using System;
using System.Drawing;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Server.WebRTC
{
    public static partial class RTCServer
    {
        /// <summary>
        /// Starts replaying the recordings of the layout in data from ticks on the session, in place
        /// of its live view or time machine; null when it can't start.
        /// </summary>
        public static async Task<RtcTimeMachine> AddTimeMachine(RTCSession session, string data, int width, int height, string accessMask, bool fillSpace, long ticks, bool allAudio)
        {
            await RemoveStreams(session).ConfigureAwait(false);
            var size = DecodableSize(session, new Size(width, height));
            var tm = new RtcTimeMachine(session, size, data, session.BackgroundColor, fillSpace, allAudio);
            session.TimeMachine = tm;
            try
            {
                tm.Language = session.Language;
                await tm.StartAt(ticks).ConfigureAwait(false);
                return tm;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AddTimeMachine");
                await StopTimeMachine(session).ConfigureAwait(false);
                return null;
            }
        }

        private static async Task StopTimeMachine(RTCSession session)
        {
            var tm = session.TimeMachine;
            session.TimeMachine = null;
            if (tm != null)
                await tm.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>Moves the session's time machine to ticks; null when none plays.</summary>
        public static RtcTimeMachine ScrubTimeMachine(RTCSession session, long ticks)
        {
            return session.TimeMachine?.Scrub(ticks);
        }

        public static void SetTimeMachinePlaybackSpeed(RTCSession session, double rate)
        {
            if (session.TimeMachine != null)
                session.TimeMachine.Rate = rate;
        }

        /// <summary>
        /// Zooms the camera's picture in the time machine by z (negative zooms out) about the point
        /// at x, y (fractions of the picture) on the first zoom in.
        /// </summary>
        public static void DigitalZoomTimeMachine(RTCSession session, Camera cam, double x, double y, double z)
        {
            var config = session.TimeMachine?.ConfigOf(cam);
            if (config == null)
                return;
            var frameSize = FrameSize(session.TimeMachine, cam);
            if (config.ZFactor == 1 && z > 0)
                config.ZPoint = new Point(Convert.ToInt32(x * frameSize.Width), Convert.ToInt32(y * frameSize.Height));
            config.ZFactor = Math.Min(Math.Max(1, config.ZFactor + z), Statics.ZFactorMax);
            if (config.ZFactor == 1)
                config.ZPoint = new Point(frameSize.Width / 2, frameSize.Height / 2);
            session.TimeMachine.Clear();
        }

        /// <summary>Pans the zoomed camera picture in the time machine by x, y (fractions of the visible part).</summary>
        public static void DigitalNavTimeMachine(RTCSession session, Camera cam, double x, double y)
        {
            var config = session.TimeMachine?.ConfigOf(cam);
            if (config == null || config.ZFactor <= 1)
                return;
            var frameSize = FrameSize(session.TimeMachine, cam);
            var p = config.ZPoint;
            config.ZPoint = new Point(
                Math.Clamp(p.X + Convert.ToInt32(x * frameSize.Width / config.ZFactor), 0, frameSize.Width),
                Math.Clamp(p.Y + Convert.ToInt32(y * frameSize.Height / config.ZFactor), 0, frameSize.Height));
        }

        /// <summary>
        /// Saves a photo of the camera's playing picture (time machine or recording); false when
        /// nothing of the camera plays.
        /// </summary>
        public static bool PhotoPlayback(RTCSession session, Camera cam, bool isTimeMachine)
        {
            if (cam == null)
                return false;
            if (!isTimeMachine)
            {
                if (session.FilePlayer == null)
                    return false;
                session.FilePlayer.SaveFrame();
                return true;
            }
            using var frame = session.TimeMachine?.LastFrame(cam);
            if (frame == null)
                return false;
            cam.SaveFrame(frame, "playback", cam.CameraObject.savelocal.ftp);
            return true;
        }

        /// <summary>The recording of the camera at the time machine's position, as the events list describes it; null when none.</summary>
        public static string GetTimeMachineEvent(RTCSession session, Camera cam)
        {
            var tm = session.TimeMachine;
            if (tm == null || cam == null)
                return null;
            var file = AgentDatabase.Database.GetAgentFileAtTimeAsync(cam.ObjectTypeID, cam.ObjectID, tm.CurrentTicks).GetAwaiter().GetResult();
            if (file == null)
                return null;
            return file.JSONDescription ?? AgentFile.Describe(file);
        }

        private static Size FrameSize(RtcTimeMachine tm, Camera cam)
        {
            var size = tm.FrameSizeOf(cam);
            return size.IsEmpty ? new Size(cam.Width, cam.Height) : size;
        }
    }
}
