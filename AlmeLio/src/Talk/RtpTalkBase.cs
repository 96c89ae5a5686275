/*
 * Turns captured audio into a G.711 RTP stream sent over UDP. A derived backend may call
 * OpenRtpSocket early to learn the local port, then call StartRtp with the destination and payload
 * type; StartRtp opens the socket itself if needed and starts a pacer. OnAudioAvailable encodes
 * each resampled chunk, cuts it into 160-byte frames and queues them on the pacer, which calls
 * SendRtpFrame to fill the reused RTP header and send. OnStop stops the pacer, runs the derived
 * hook and then closes the socket and codec.
 */
using AlmeLio.Objects;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Audio.codecs;
using NAudio.Wave;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Logger = AlmeLio.Utilities.Logger;

namespace AlmeLio.Talk
{
    /// <summary>
    /// Shared machinery for RTP-based talk backends: resample incoming audio
    /// to 8 kHz mono, encode to G.711, cut it into 20 ms frames, and send them
    /// as RTP packets from a stable ephemeral port.
    /// </summary>
    internal abstract class RtpTalkBase : TalkBase
    {
        /// <summary>
        /// Static RTP payload type numbers for G.711 mu-law (0) and A-law (8), the two formats
        /// SipUserAgent offers.
        /// </summary>
        public const int PayloadTypePCMU = 0;
        public const int PayloadTypePCMA = 8;

        /// <summary>20 ms of 8 kHz mono = one G.711 frame.</summary>
        protected const int SamplesPerPacket = 160;

        private UdpClient _udp;
        private IPEndPoint _target;
        /// <summary>
        /// Set only after the pacer exists; OnAudioAvailable drops audio while it is false.
        /// </summary>
        private volatile bool _rtpReady;

        /// <summary>
        /// SSRC, sequence number and timestamp start random per instance and advance only in
        /// SendRtpFrame; in default unchecked arithmetic the sequence wraps from 65535 to 0 and the
        /// timestamp wraps at 2^32.
        /// </summary>
        private readonly uint _ssrc;
        private ushort _sequenceNumber;
        private uint _rtpTimestamp;
        /// <summary>
        /// Drives the RTP marker bit: only the first packet sent by this instance carries it.
        /// </summary>
        private bool _sentFirstPacket;

        private MuLawChatCodec _muLawCodec;
        /// <summary>
        /// Grows to the largest chunk seen and holds one G.711 byte per 16-bit input sample.
        /// </summary>
        private byte[] _encodeBuffer = Array.Empty<byte>();
        /// <summary>
        /// Encoded bytes not yet cut into frames; _frameDataLen counts the valid bytes at its start
        /// and is below 160 after each completed call.
        /// </summary>
        private byte[] _frameBuffer = new byte[1600];
        private int _frameDataLen;
        /// <summary>
        /// One reusable packet: a 12-byte RTP header plus one 160-byte payload, 172 bytes in all.
        /// </summary>
        private readonly byte[] _rtpPacket = new byte[12 + SamplesPerPacket];

        private PacedFrameSender _pacer;

        /// <summary>RTP payload type currently being sent.</summary>
        protected int PayloadType { get; private set; } = PayloadTypePCMU;

        /// <summary>
        /// The base receives 8 kHz 16-bit mono as the wave format for this backend.
        /// </summary>
        protected RtpTalkBase(ITalkSource audioSource, Camera cam)
            : base(audioSource, cam, new WaveFormat(8000, 16, 1))
        {
            // The SSRC comes from the cryptographic generator; the starting sequence number (0 to
            // 65534) and timestamp come from Random.Shared.
            Span<byte> ssrcBytes = stackalloc byte[4];
            RandomNumberGenerator.Fill(ssrcBytes);
            _ssrc = BitConverter.ToUInt32(ssrcBytes);
            _sequenceNumber = (ushort)Random.Shared.Next(ushort.MaxValue);
            _rtpTimestamp = (uint)Random.Shared.Next();
        }

        /// <summary>
        /// Opens the send socket before the call is placed so its port can be
        /// advertised in a SIP offer. Returns the local port.
        /// </summary>
        protected int OpenRtpSocket()
        {
            // Port 0 lets the OS pick a free port. Re-opening closes the previous socket, so a
            // port returned by an earlier call stops being valid.
            using (_lock.EnterScope())
            {
                _udp?.Dispose();
                _udp = new UdpClient(0);
                return ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Starts RTP streaming toward the negotiated destination.
        /// </summary>
        protected void StartRtp(IPEndPoint target, int payloadType,
            int multicastTtl = 16)
        {
            using (_lock.EnterScope())
            {
                if (IsDisposed) return;
                // Opens the socket here if the backend did not open one before signalling.
                if (_udp == null) OpenRtpSocket();

                _target = target;
                PayloadType = payloadType;

                // Multicast destinations get a TTL clamped into 1..255, so 0 becomes 1 and 300
                // becomes 255.
                if (IsMulticast(target.Address))
                {
                    _udp.Client.SetSocketOption(SocketOptionLevel.IP,
                        SocketOptionName.MulticastTimeToLive,
                        Math.Clamp(multicastTtl, 1, 255));
                }

                // Both timing arguments are 160 / 8 = 20, matching the 20 ms frame length. A send
                // failure logs, reports a talk error and disposes this backend.
                _pacer = new PacedFrameSender(SendRtpFrame,
                    SamplesPerPacket / 8, SamplesPerPacket / 8,
                    ex =>
                    {
                        Logger.LogException(ex, "RTP talk: send failed.");
                        RaiseTalkError("Lost the connection to the speaker during talk.");
                        Dispose();
                    });
                _pacer.Start();
                // Set last, so OnAudioAvailable queues frames only once the pacer is running.
                _rtpReady = true;
            }

            Logger.LogMessage(
                $"RTP talk streaming to {target} ({(payloadType == PayloadTypePCMA ? "PCMA" : "PCMU")}/8000, 20ms frames)",
                null, "StartRtp");
        }

        protected static bool IsMulticast(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetwork
                   && (address.GetAddressBytes()[0] & 0xF0) == 0xE0;
        }

        protected override void OnAudioAvailable(DataAvailableEventArgs e)
        {
            try
            {
                using (_lock.EnterScope())
                {
                    // Audio arriving before StartRtp or after OnStop is discarded, not buffered.
                    if (!_rtpReady || _pacer == null) return;

                    ReadOnlySpan<byte> pcm8k = ResampleAudio(e);
                    if (pcm8k.IsEmpty) return;

                    // Halving the byte count ignores an odd trailing byte, and G.711 yields
                    // exactly one byte per sample.
                    int sampleCount = pcm8k.Length / 2; // mono 16-bit
                    if (sampleCount <= 0) return;

                    if (_encodeBuffer.Length < sampleCount)
                        Array.Resize(ref _encodeBuffer, sampleCount);

                    Span<byte> encoded = _encodeBuffer.AsSpan(0, sampleCount);
                    // The encoder follows the negotiated payload type; the mu-law codec is created
                    // lazily and reused.
                    if (PayloadType == PayloadTypePCMA)
                    {
                        ALawEncoder.ALawEncode(pcm8k, encoded);
                    }
                    else
                    {
                        _muLawCodec ??= new MuLawChatCodec();
                        _muLawCodec.Encode(pcm8k, encoded);
                    }

                    // Example: 80 bytes carried over plus 400 new makes 480, which yields three
                    // 160-byte frames and leaves 0; with 100 new instead, 180 yields one frame and
                    // 20 bytes move to the front.
                    EnsureBufferCapacity(ref _frameBuffer, _frameDataLen, sampleCount);
                    encoded.CopyTo(_frameBuffer.AsSpan(_frameDataLen));
                    _frameDataLen += sampleCount;

                    int offset = 0;
                    while (offset + SamplesPerPacket <= _frameDataLen)
                    {
                        // Each frame is copied to its own array because _frameBuffer is shifted
                        // and overwritten on later calls while queued frames wait for the pacer.
                        _pacer?.Enqueue(
                            _frameBuffer.AsSpan(offset, SamplesPerPacket)
                                .ToArray());
                        offset += SamplesPerPacket;
                    }

                    // Compaction moves the incomplete remainder to offset 0, so the next chunk
                    // appends after it.
                    if (offset > 0)
                    {
                        int leftover = _frameDataLen - offset;
                        if (leftover > 0)
                            _frameBuffer.AsSpan(offset, leftover).CopyTo(_frameBuffer.AsSpan());
                        _frameDataLen = leftover;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, from resampling to queuing, stops the whole backend.
                Logger.LogException(ex, "RTP talk send failed.");
                Dispose();
            }
        }

        /// <summary>
        /// Called by the pacer with one 160-byte frame; the shared packet array is rebuilt on each
        /// call, so sends must not overlap. 0x80 is RTP version 2 with no padding, extension or
        /// CSRC entries.
        /// </summary>
        private void SendRtpFrame(byte[] payload)
        {
            var packet = _rtpPacket;
            packet[0] = 0x80;
            packet[1] = (byte)(((_sentFirstPacket ? 0 : 0x80) |
                                (PayloadType & 0x7F)));
            // Marker bit on the first packet flags the start of talk.
            _sentFirstPacket = true;
            // Sequence, timestamp and SSRC are written big-endian, as RTP requires.
            packet[2] = (byte)(_sequenceNumber >> 8);
            packet[3] = (byte)_sequenceNumber;
            _sequenceNumber++;
            packet[4] = (byte)(_rtpTimestamp >> 24);
            packet[5] = (byte)(_rtpTimestamp >> 16);
            packet[6] = (byte)(_rtpTimestamp >> 8);
            packet[7] = (byte)_rtpTimestamp;
            packet[8] = (byte)(_ssrc >> 24);
            packet[9] = (byte)(_ssrc >> 16);
            packet[10] = (byte)(_ssrc >> 8);
            packet[11] = (byte)_ssrc;
            payload.CopyTo(packet.AsSpan(12));
            _rtpTimestamp += (uint)payload.Length; // one tick per 8 kHz sample

            // The whole 172-byte buffer goes to the negotiated target; a socket exception
            // propagates to the pacer that called this method.
            _udp.Send(packet, packet.Length, _target);
        }

        protected override void OnStop()
        {
            // The flag is cleared first so incoming audio stops queuing. The pacer stops before
            // the socket it sends through is closed, and OnStopExtra runs between the two.
            _rtpReady = false;
            _pacer?.Dispose();
            _pacer = null;
            OnStopExtra();
            _udp?.Dispose();
            _udp = null;
            _muLawCodec?.Dispose();
            _muLawCodec = null;
            // Any partial frame left in the buffer is dropped.
            _frameDataLen = 0;
        }

        /// <summary>Hook for derived backends.</summary>
        protected virtual void OnStopExtra()
        {
        }
    }
}
