using System;
using System.Drawing;
using AlmeLio.RealTime;
using Emgu.CV.Structure;

namespace AlmeLio.Server.WebRTC
{
    /// <summary>
    /// One viewer connected over WebRTC: who it is, what it may see, the view it asked for and the
    /// streams and talk channel it has open.
    /// </summary>
    public class RTCSession
    {
        public delegate void BinaryMessageEventHandler(string channel, ReadOnlySpan<byte> data);

        private Talker? _talker;
        private string _talkChannel = "";
        private int _talkOid = -1;
        private int _talkSampleRate;
        private readonly object _talkLock = new object();

        public RTCSession(Guid sessionID, RTC.RTCConnection connection)
        {
            SessionID = sessionID;
            Connection = connection;
            Connection.OnBinaryMessage += (channel, data) => OnBinaryMessage?.Invoke(channel, data);
        }

        public Guid SessionID { get; }

        public RTC.RTCConnection Connection { get; }

        /// <summary>
        /// Comma list of the access groups the viewer may see; null for an admin, who sees all.
        /// </summary>
        public string? AccessMask { get; set; }

        public string Username { get; set; } = "";

        public string Language { get; set; } = "en";

        public Size ViewportSize { get; set; }

        public Bgr BackgroundColor { get; set; } = new Bgr(20, 20, 20);

        /// <summary>True when the viewer is on this machine's network.</summary>
        public bool isLocal { get; set; }

        /// <summary>When the session last sent or was given something to do, for picking the active admin.</summary>
        internal DateTime LastActivity = DateTime.UtcNow;

        /// <summary>Binary data-channel messages from the viewer (talk audio).</summary>
        public event BinaryMessageEventHandler? OnBinaryMessage;

        // the streams the viewer has open; RTCServer starts and stops them
        internal RtcLiveStream? LiveStream;
        internal RtcFilePlayer? FilePlayer;
        internal RtcTimeMachine? TimeMachine;

        /// <summary>
        /// Routes the viewer's audio on channel (16-bit mono PCM at sampleRate) to the talk target
        /// of camera oid, ending any talk already open on this session.
        /// </summary>
        public void StartTalk(string channel, int oid, int sampleRate)
        {
            lock (_talkLock)
            {
                _talker?.Dispose();
                _talker = null;
                _talkChannel = channel;
                _talkOid = oid;
                _talkSampleRate = sampleRate;
                _talker = new Talker(channel, oid, sampleRate, this);
            }
        }

        public void StopTalk()
        {
            lock (_talkLock)
            {
                _talker?.Dispose();
                _talker = null;
                _talkOid = -1;
            }
        }

        /// <summary>
        /// Moves an open talk to camera oid, so talking follows the camera the viewer selected;
        /// nothing happens when no talk is open or it already goes there.
        /// </summary>
        public void RetargetTalk(int oid)
        {
            lock (_talkLock)
            {
                if (_talker == null || _talkOid == oid)
                    return;
                StartTalk(_talkChannel, oid, _talkSampleRate);
            }
        }
    }
}
