/*
 * Relays talk audio from a WebRTC data channel to a camera's talk target. The constructor wraps a
 * 16-bit mono stream at the client's sample rate and asks TalkHelper for a target. Only when a
 * target exists does it start it and subscribe to the session's binary messages; matching packets
 * are then fed into the stream and duck the downlink audio. Dispose unsubscribes before releasing
 * the target and the stream.
 */
using AlmeLio.Objects;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using NAudio.Wave;
using System;

namespace AlmeLio.Server.WebRTC
{
    public class Talker : IDisposable
    {
        private readonly ITalkTarget? _talkTarget;
        private readonly AudioInStream? _ais;
        private readonly RTCSession _session;
        private readonly string _channelName;
        private bool _disposed;

        public Talker(string channelName, int oid, int sampleRateIn, RTCSession session)
        {
            // The camera may be null here; the later reads of its settings and name use
            // null-conditional access.
            Camera? camera = (Camera?)Statics.GetControl(2, oid);
            _channelName = channelName;
            _session = session;

            WaveFormat format = new WaveFormat(sampleRateIn, 16, 1);
            _ais = new AudioInStream { RecordingFormat = format, PacketSize = 4410 };
            _talkTarget = TalkHelper.GetTalkTarget(camera, _ais);

            // Resolve the configured talk device type for logging / diagnostics.
            string? talkDeviceType = camera?.CameraObject?.settings?.audiomodel;
            if (string.IsNullOrEmpty(talkDeviceType)) talkDeviceType = "None";

            // Without a target the stream is released and the session is never subscribed, so no
            // audio is taken in.
            if (_talkTarget == null)
            {
                Logger.LogMessage($"Talk: no talk target for device {oid} (talk device: {talkDeviceType})", camera);
                _ais.Dispose();
                _ais = null;
            }
            else
            {
                Logger.LogMessage($"Talk: routing audio to device {oid} via {_talkTarget.GetType().Name} " +
                    $"(talk device: {talkDeviceType}, {sampleRateIn}Hz in)", camera);

                string cameraName = camera?.CameraObject?.name ?? "camera";
                // Target errors reach this session as broadcast events prefixed with the camera
                // name.
                _talkTarget.TalkError += (_, msg) =>
                    RTCServer.SendEventToSession(_session, "broadcast", cameraName + ": " + msg, "false");

                // If Start throws, the stream is released and the exception leaves the constructor
                // before any subscription, so nothing stays attached to the session.
                try { _talkTarget.Start(); }
                catch { _ais?.Dispose(); _ais = null; throw; }
                _session.OnBinaryMessage += ProcessBinaryMessage;
            }
        }

        private void ProcessBinaryMessage(string channelName, ReadOnlySpan<byte> data)
        {
            // The session raises this event for every channel's binary data, so packets for other
            // channels are ignored.
            if (_channelName == channelName && _talkTarget != null && _ais != null)
            {
                _ais.AddSamples(data);
                // This is called per packet with the hangover time, so ducking is renewed for as
                // long as packets keep arriving within that window.
                _session?.Connection?.DuckAudioDownlink(TalkDuckHangoverMs);
            }
        }

        /// <summary>Hangover window: long enough to ride through the gap between
        /// PCM packets while talking, short enough that speech resumes promptly.</summary>
        private const int TalkDuckHangoverMs = 250;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                if (_session != null)
                    _session.OnBinaryMessage -= ProcessBinaryMessage;

                _talkTarget?.Dispose();
                _ais?.Dispose();
            }
            _disposed = true;
        }
    }
}
