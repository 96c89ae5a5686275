using System;
using System.Drawing;
using System.Threading.Tasks;
using AlmeLio.Compositors;
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.Utilities;

namespace AlmeLio.Server.WebRTC
{
    public static partial class RTCServer
    {
        #region live view

        /// <summary>
        /// Starts a live view of the layout in data (JSON: a layout ident or mode and the objects to
        /// show) on the session, in place of any live view or time machine it had. The size is
        /// kept within what the viewer's H.264 level decodes.
        /// </summary>
        public static async Task<IRtcLivePlayer> AddStream(RTCSession session, string data, int width, int height, string accessMask, bool fillSpace, bool allAudio)
        {
            await RemoveStreams(session).ConfigureAwait(false);
            var size = DecodableSize(session, new Size(width, height));
            var stream = new RtcLiveStream(session, size, data, session.BackgroundColor, fillSpace, allAudio);
            await StartLiveStream(session, stream, null).ConfigureAwait(false);
            Logger.LogDebug("WebRTC: live view " + size.Width + "x" + size.Height + " for session " + session.SessionID + (accessMask == null ? "" : " (groups " + accessMask + ")"));
            return stream;
        }

        /// <summary>Starts a live view of the controls (sound only for microphones) on the session.</summary>
        public static void AddAudioStream(RTCSession session, System.Collections.Generic.List<IAgentControl> ctrls)
        {
            var size = session.ViewportSize.IsEmpty ? new Size(320, 240) : DecodableSize(session, session.ViewportSize);
            var stream = new RtcLiveStream(session, size, ctrls, session.BackgroundColor, false);
            _ = StartLiveStream(session, stream, ctrls.Count > 0 ? ctrls[0] : null);
        }

        internal static async Task StartLiveStream(RTCSession session, RtcLiveStream stream, IAgentControl main)
        {
            var old = session.LiveStream;
            session.LiveStream = stream;
            if (old != null)
                await old.DisposeAsync().ConfigureAwait(false);
            stream.Language = session.Language;
            await stream.Init().ConfigureAwait(false);
            if (main != null)
                stream.SetMainObject(main, -1);
            else
                stream.SelectFirst();
        }

        /// <summary>Stops the session's live view and time machine.</summary>
        public static async Task RemoveStreams(RTCSession session)
        {
            var live = session.LiveStream;
            session.LiveStream = null;
            if (live != null)
                await live.DisposeAsync().ConfigureAwait(false);
            await StopTimeMachine(session).ConfigureAwait(false);
        }

        /// <summary>Advances every live view's layout (interval rotation, cleared tiles); run by the main timer.</summary>
        public static void TickLiveStreams()
        {
            foreach (var session in _sessions.Values)
            {
                try
                {
                    session.LiveStream?.Tick();
                    session.TimeMachine?.Tick();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "TickLiveStreams");
                }
            }
        }

        /// <summary>Has every live view repaint from clear, after device settings that change the drawing.</summary>
        public static void ResetLiveStreamLayouts()
        {
            foreach (var session in _sessions.Values)
            {
                session.LiveStream?.Clear();
                session.TimeMachine?.Clear();
            }
        }

        /// <summary>
        /// Remakes the session's live view (or time machine) at a new size, keeping its layout,
        /// focus and sound source; returns the new layout description, or null when nothing plays.
        /// </summary>
        public static async Task<string> ResizeStream(RTCSession session, Size size)
        {
            size = DecodableSize(session, size);
            var live = session.LiveStream;
            if (live != null)
            {
                var stream = new RtcLiveStream(session, size, live.JsonConfig, session.BackgroundColor, live.FillSpace, live.AllAudio);
                var focus = live.FocusObject;
                var main = live.MainObject;
                int position = live.LastPosition;
                await StartLiveStream(session, stream, null).ConfigureAwait(false);
                if (main != null)
                    stream.SetMainObject(main, position);
                stream.FocusObject = focus;
                return stream.JsonDescription;
            }
            var tm = session.TimeMachine;
            if (tm != null)
            {
                var remade = await AddTimeMachine(session, tm.JsonConfig, size.Width, size.Height, session.AccessMask, tm.FillSpace, tm.CurrentTicks, tm.AllAudio).ConfigureAwait(false);
                return remade?.JsonDescription;
            }
            return null;
        }

        /// <summary>Shows one control over the whole live view; null goes back to the layout.</summary>
        public static void FocusStream(RTCSession session, IAgentControl io)
        {
            if (session.LiveStream != null)
                session.LiveStream.FocusObject = io;
            if (session.TimeMachine != null)
                session.TimeMachine.FocusObject = io;
        }

        /// <summary>Makes io the live view's main object (the one whose sound plays), at layout position pos.</summary>
        public static void FocusAudio(RTCSession session, IAgentControl io, int pos)
        {
            session.LiveStream?.SetMainObject(io, pos);
        }

        /// <summary>Sound of all the view's sources mixed (true) or of its main object only.</summary>
        public static void ToggleAllAudioMode(RTCSession session, bool all)
        {
            session.LiveStream?.ToggleAudioMode(all);
        }

        public static void PlayPauseLive(RTCSession session, bool playing)
        {
            var live = session.LiveStream;
            if (live == null)
                return;
            if (playing)
                live.Play();
            else
                live.Pause();
        }

        /// <summary>
        /// Pans a zoomed camera in the live view by the viewer's drag (x, y); a camera of virtual
        /// views pans the view under the pointer (xpc, ypc) instead.
        /// </summary>
        public static void DigitalNavLive(RTCSession session, Camera cam, double x, double y, double xpc, double ypc, bool shift)
        {
            if (cam.UsingVirtualCamera)
            {
                cam.Transformer?.DewarperHelper?.Dewarper?.DigitalNav(x, y, xpc, ypc, shift);
                return;
            }
            session.LiveStream?.DigitalNavExact(cam, x, y);
        }

        /// <summary>
        /// The size shrunk, keeping its shape, to the largest frame the viewer's H.264 level
        /// decodes; unchanged when the viewer gave no level.
        /// </summary>
        private static Size DecodableSize(RTCSession session, Size size)
        {
            int maxMacroBlocks = session.Connection.MaxMacroBlocks;
            return maxMacroBlocks > 0 ? CompositorBase.CalculateMaxSizeWithAspectRatio(size, maxMacroBlocks) : size;
        }

        #endregion

        #region recorded file

        /// <summary>Plays a recording of io on the session, from offset ms, in place of any file playing.</summary>
        public static async Task AddFileStream(RTCSession session, IAgentControl io, SQL.AgentFile file, double playRate, Size size, int offset)
        {
            await StopFilePlayer(session).ConfigureAwait(false);
            var player = new RtcFilePlayer(session, io, file, DecodableSize(session, size), offset);
            session.FilePlayer = player;
            player.SetPlaybackRate(playRate);
            player.Start();
        }

        public static async Task StopFilePlayer(RTCSession session)
        {
            var player = session.FilePlayer;
            session.FilePlayer = null;
            if (player != null)
                await player.StopAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }

        public static void ResizeFileStream(RTCSession session, Size size)
        {
            var player = session.FilePlayer;
            if (player == null)
                return;
            size = DecodableSize(session, size);
            player.ViewSize = size;
            player.FitSize = size;
        }

        /// <summary>Plays or pauses the recording or time machine of the session.</summary>
        public static void PlayPause(RTCSession session, bool playing)
        {
            var player = session.FilePlayer;
            if (player != null)
            {
                if (playing)
                    player.Play();
                else
                    player.Pause();
            }
            session.TimeMachine?.SetPaused(!playing);
        }

        /// <summary>Goes to second seconds of the playing recording.</summary>
        public static void SeekFileStream(RTCSession session, int seconds)
        {
            session.FilePlayer?.Seek(seconds);
        }

        public static void SetPlaybackSpeed(RTCSession session, double rate)
        {
            session.FilePlayer?.SetPlaybackRate(rate);
        }

        /// <summary>Steps the recording one frame forward (1) or back (-1).</summary>
        public static void MoveFrame(RTCSession session, int direction)
        {
            var player = session.FilePlayer;
            if (player == null)
                return;
            if (direction > 0)
                player.StepForward();
            else
                player.StepBackward();
        }

        public static void DigitalZoomFileStream(RTCSession session, Camera cam, double x, double y, double z)
        {
            session.FilePlayer?.DigitalZoom(cam, x, y, z);
        }

        public static void DigitalNavFileStream(RTCSession session, Camera cam, double x, double y)
        {
            session.FilePlayer?.DigitalNav(cam, x, y);
        }

        #endregion
    }
}
