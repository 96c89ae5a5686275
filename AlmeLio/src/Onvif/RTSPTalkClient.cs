#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Rtsp;
using Rtsp.Messages;
using Rtsp.Sdp;
using AlmeLio.Enums;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// Represents an RTSP client designed for two-way audio transmission over an ONVIF back channel (Talk functionality).
    /// This client handles the RTSP session setup, authentication, SDP parsing, RTP packet construction,
    /// and management of the back channel audio stream.
    /// </summary>
    public class RTSPTalkClient : IDisposable
    {
        #region Constants
        private const int DefaultRtspPort = 554;
        /// <summary>
        /// Default SSRC value for RTP packets.
        /// </summary>
        private const uint DefaultSsrc = 1293847657;
        #endregion

        #region Fields

        // RTSP Client for the back channel.
        private readonly RtspListener _rtspClient;
        private readonly RtspTcpTransport _tcpSocket;

        // URL and credentials used for the back channel.
        private readonly string _url;
        private readonly string _username;
        private readonly string _password;

        private string _session = string.Empty;
        private string _realm = string.Empty;
        private string _nonce = string.Empty;
        private string? _qop;
        private string? _algorithm;
        private string? _opaque;

        // A lock object to guard _canPlay and other shared states.
        private readonly Lock _lock = new();

        private TalkOption? _talkOption;

        // RTP state variables.
        private ushort _sequenceNumber = 0;
        private uint _rtpTimestamp = 0;
        private bool _sentFirstPacket = false;

        // Có thể reuse byte[] để tránh cấp phát nhiều lần.
        private byte[]? _rtpSendBuffer;

        // Flag to indicate if the back channel is ready to send packets.
        private bool _canPlay = false;

        // Disposal flag.
        private bool _isDisposed = false;

        /// <summary>
        /// Gets or sets a value indicating whether the back channel is ready to play audio.
        /// </summary>
        public bool CanPlay
        {
            get
            {
                using var scope = _lock.EnterScope();
                return _canPlay;
            }
            private set
            {
                using var scope = _lock.EnterScope();
                _canPlay = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the client is ready to send audio (after SETUP and PLAY).
        /// </summary>
        public bool IsReady { get; private set; } = false;

        /// <summary>
        /// Gets the interleaved RTP channel number for the audio back channel.
        /// </summary>
        public int AudioChannel { get; private set; } = 0;

        // Cancellation token source for stopping back channel transmissions.
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        // Keep-alive state (RTSP session survival server-side timeout).
        private Timer? _keepAliveTimer;
        private int _sessionTimeoutSeconds = 60;
        private int _nonceCounter = 1;

        // Pre-built MP4A-LATM StreamMuxConfig bits (only used for the in-band AudioMuxElement mode).
        private byte[]? _latmMuxConfigBits;
        private int _latmMuxConfigBitLength;

        // WWW-Authenticate retry counter, so a server that keeps demanding auth can't loop forever.
        private int _authAttempts = 0;
        private const int MaxAuthAttempts = 5;

        /// <summary>
        /// Encoder of the back channel the camera negotiated (filled in after the SDP/SETUP exchange).
        /// </summary>
        public Enums.ONVIFTalkEncoder Encoder => _talkOption?.Encoder ?? Enums.ONVIFTalkEncoder.None;

        /// <summary>
        /// Sample rate (in Hz) of the negotiated back channel.
        /// </summary>
        public int SampleRate => _talkOption?.SampleRate ?? 8000;

        // Map of RTP encoding names to Onvif encoders
        private static readonly Dictionary<string, ONVIFTalkEncoder> RtpEncodingMap = new()
        {
            { "G711", ONVIFTalkEncoder.G711 },
            { "G726", ONVIFTalkEncoder.G726 },
            { "AAC", ONVIFTalkEncoder.AAC },
            { "PCMU", ONVIFTalkEncoder.PCMU },
            { "PCMA", ONVIFTalkEncoder.PCMA },
            { "MPEG4", ONVIFTalkEncoder.AAC }, // Map MPEG4 to AAC encoder
            { "MP4A", ONVIFTalkEncoder.AAC }   // Map MP4A to AAC encoder
        };

        private EventHandler<string>? _rtspError;
        private string? _constructionError;

        /// <summary>
        /// Event triggered when an RTSP error occurs.
        /// </summary>
        public event EventHandler<string>? RtspError
        {
            add
            {
                _rtspError += value;
                // An error raised by the constructor had no subscriber yet, so it is replayed here.
                if (_constructionError != null)
                    value?.Invoke(this, _constructionError);
            }
            remove => _rtspError -= value;
        }

        /// <summary>
        /// Event triggered when RTP data is received (typically back channel acknowledgments or status).
        /// </summary>
        public event EventHandler<byte[]>? RtpDataReceived;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RTSPTalkClient"/> class.
        /// </summary>
        /// <param name="url">The RTSP URL of the camera.</param>
        /// <param name="username">The username for authentication.</param>
        /// <param name="password">The password for authentication.</param>
        public RTSPTalkClient(string url, string username, string password)
        {
            _url = url;
            _username = username;
            _password = password;

            try
            {
                Uri uri = new Uri(_url);
                // Uri reports -1 for a scheme with no known default, so an rtsp URL without a port
                // falls back to 554.
                int port = uri.Port > 0 ? uri.Port : DefaultRtspPort;

                _tcpSocket = new RtspTcpTransport(uri.Host, port);

                // If the connection fails, the listener is never created and no DESCRIBE is sent;
                // failure is reported only through the log and RtspError.
                if (!_tcpSocket.Connected)
                {
                    _tcpSocket.Dispose();
                    Logger.LogError($"Failed to connect to {uri.Host}:{port}", null!);
                    OnRtspError(_constructionError = "Connection failed.");
                    return;
                }
                else
                {
                    _rtspClient = new RtspListener(_tcpSocket);
                    _rtspClient.MessageReceived += RtspClient_MessageReceived;
                    _rtspClient.DataReceived += DataReceived;
                    // The listener starts before DESCRIBE is sent, so the response cannot arrive
                    // before its handler is attached.
                    _rtspClient.Start();

                    var request = new RtspRequestDescribe { RtspUri = uri };
                    AddCommonHeaders(request);
                    request.AddHeader("Accept: application/sdp");
                    _rtspClient.SendMessage(request);
                    Logger.LogDebug("Sent DESCRIBE request.");
                }
            }
            catch (UriFormatException uriEx)
            {
                Logger.LogException(uriEx, $"Invalid URL format: {Statics.MaskCredentials(_url, _password)}");
                OnRtspError(_constructionError = "Invalid URL format.");
            }
            catch (Exception ex)
            {
                _tcpSocket?.Dispose();
                Logger.LogException(ex, "Exception in RTSPTalkClient constructor.");
                OnRtspError(_constructionError = "Initialization failed.");
            }
        }

        #endregion

        #region Sending RTP Data

        /// <summary>
        /// Sends audio data over the back channel using RTP.
        /// </summary>
        /// <param name="data">The audio data to send.</param>
        /// <param name="count">The number of bytes to send.</param>
        /// <param name="channel">The interleaved channel number.</param>
        /// <returns>True if the data was sent successfully, false otherwise.</returns>
        public bool SendData(byte[] data, int count, int channel)
        {
            // The lock is held for the whole packet build so that sequence number, timestamp and
            // the shared send buffer advance together for concurrent callers. CanPlay takes the
            // same lock again on this thread, which System.Threading.Lock allows.
            using var scope = _lock.EnterScope();
            try
            {
                if (!CanPlay)
                {
                    Logger.LogWarning("Cannot send data: Not ready to play.");
                    return false;
                }

                // _talkOption is set before SETUP, and CanPlay only becomes true after PLAY
                // succeeds, so it is non-null once the CanPlay check has passed.
                bool isAac = _talkOption!.Encoder == ONVIFTalkEncoder.AAC;
                bool isAacLatm = _talkOption.Encoder == ONVIFTalkEncoder.AACLATM;
                // Payload sizes: AAC adds a 4-byte AU-header section, LATM adds length bytes (and
                // possibly in-band config), G.711/G.726 are raw. The packet buffer is sized from
                // this, so it must match what the write branches below emit.
                int payloadLength = isAac ? 4 + count
                                  : isAacLatm ? GetLatmPayloadLength(count)
                                  : count;
                const int RtpHeaderSize = 12;

                int rtpPacketSize = RtpHeaderSize + payloadLength;

                // Reuse buffer nếu có thể
                byte[]? rtpPacket = _rtpSendBuffer;
                // The buffer is reused only when the size matches exactly, so fixed-size frames
                // allocate once. It is not cleared here; every path below overwrites all bytes
                // after the header, except in-band LATM, which clears its own area.
                if (rtpPacket == null || rtpPacket.Length != rtpPacketSize)
                {
                    rtpPacket = new byte[rtpPacketSize];
                    _rtpSendBuffer = rtpPacket;
                }

                int version = 2;
                int padding = 0;
                int extension = 0;
                int csrcCount = 0;
                // G.711 sets the marker on the first packet of a talkspurt; AAC sets it on every packet.
                int marker = (isAac || isAacLatm || !_sentFirstPacket) ? 1 : 0;
                // Only the very first packet of the session counts as the talkspurt start; nothing
                // here resets this flag.
                _sentFirstPacket = true;

                RTPPacketUtil.WriteHeader(rtpPacket, version, padding, extension, csrcCount, marker, _talkOption.PayloadType);
                // The ushort post-increment wraps from 65535 back to 0, which is how RTP sequence
                // numbers are expected to roll over.
                RTPPacketUtil.WriteSequenceNumber(rtpPacket, _sequenceNumber++);
                RTPPacketUtil.WriteTS(rtpPacket, _rtpTimestamp);
                RTPPacketUtil.WriteSSRC(rtpPacket, DefaultSsrc);

                if (isAac)
                {
                    // RFC 3640 AAC-hbr: 16-bit AU-headers length (16 bits), AU header = 13-bit size + 3-bit index.
                    rtpPacket[12] = 0x00;
                    rtpPacket[13] = 0x10;                            // 16 bits of AU headers
                    // The AU size is a 13-bit field split across two bytes. Example: count 300
                    // gives 300>>5 = 9 and (300 & 0x1F)<<3 = 0x60. Counts above 8191 do not fit
                    // the field.
                    rtpPacket[14] = (byte)(count >> 5);              // size[12:5]
                    rtpPacket[15] = (byte)((count & 0x1F) << 3);     // size[4:0], index 0
                    Array.Copy(data, 0, rtpPacket, 16, count);
                }
                else if (isAacLatm)
                {
                    WriteLatmPayload(rtpPacket, data, count);
                }
                else
                {
                    Array.Copy(data, 0, rtpPacket, RtpHeaderSize, count);
                }

                // The timestamp advances after writing, so each packet carries the start time of
                // its own samples. Example: 160 G.711 bytes add 160; 80 G.726 bytes add 160; any
                // AAC frame adds 1024.
                _rtpTimestamp += (uint)GetSamplesForPayload(count);

                _rtspClient.SendData(channel, rtpPacket);
                Logger.LogDebug($"Sent RTP packet: {count} bytes.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error sending RTP data.");
                OnRtspError("Failed to send RTP data.");
                return false;
            }
        }

        /// <summary>
        /// Media samples (per the RTP timestamp clock) one payload of <paramref name="payloadBytes"/> carries.
        /// </summary>
        private int GetSamplesForPayload(int payloadBytes) => _talkOption?.Encoder switch
        {
            ONVIFTalkEncoder.AAC or ONVIFTalkEncoder.AACLATM => 1024, // one AAC frame
            ONVIFTalkEncoder.G726 => payloadBytes * 2,                // ADPCM: 2 samples per byte
            _ => payloadBytes,                                        // G.711: 1 sample per byte
        };

        /// <summary>
        /// Size in bytes of the RTP payload for one <paramref name="count"/>-byte AAC access unit,
        /// including the optional in-band StreamMuxConfig.
        /// </summary>
        private int GetLatmPayloadLength(int count)
        {
            // LATM PayloadLengthInfo is one 0xFF byte per full 255 bytes plus a final byte of
            // 0..254. Example: count 300 gives 2 bytes (0xFF, 45). Count 255 also gives 2 bytes
            // (0xFF, 0x00), so an exact multiple still ends with a zero byte. This must agree with
            // the loops in WriteLatmPayload.
            int lengthBytes = count / 255 + 1; // 0xFF padding bytes + final byte
            if (!_talkOption!.LatmConfigInBand)
                return lengthBytes + count; // MuxConfigPresent=0: frame length + data only

            EnsureLatmMuxConfig();
            // In-band size is the StreamMuxConfig bits plus the length bytes and frame, rounded up
            // to whole bytes. Example: the config EnsureLatmMuxConfig builds is 45 bits, so count
            // 300 gives lengthBytes 2 and (45 + 8*302 + 7)/8 = 308 bytes.
            return (_latmMuxConfigBitLength + 8 * (lengthBytes + count) + 7) / 8;
        }

        /// <summary>
        /// Writes one RFC 3016 AudioMuxElement into the payload area of an RTP packet. When the camera wants
        /// the config in-band (cpresent not "0"), the StreamMuxConfig is emitted before the frame; otherwise the
        /// config was delivered via the SDP fmtp config.
        /// </summary>
        private void WriteLatmPayload(byte[] rtpPacket, byte[] data, int count)
        {
            if (!_talkOption!.LatmConfigInBand)
            {
                // MuxConfigPresent=0, no PtsPresent → the AudioSpecificConfig rode in the SDP fmtp config.
                int pos = 12;
                int remaining = count;
                // Same length encoding that GetLatmPayloadLength sizes: count 300 writes 0xFF then
                // 45, and the frame starts at byte 14.
                while (remaining >= 0xFF) { rtpPacket[pos++] = 0xFF; remaining -= 0xFF; }
                rtpPacket[pos++] = (byte)remaining;
                Array.Copy(data, 0, rtpPacket, pos, count);
                return;
            }

            EnsureLatmMuxConfig();

            // StreamMuxConfig bits, then the length bytes, then the AAC frame.
            Array.Clear(rtpPacket, 12, rtpPacket.Length - 12);
            // The Array.Clear just above is required because WriteBits only ORs 1-bits into place
            // and never clears 0-bits. The reused send buffer still holds the previous packet, so
            // without the clear its bits would leak into this payload.
            int bitPos = 12 * 8;
            for (int i = 0; i < _latmMuxConfigBitLength; i++)
            {
                // Copies the prebuilt config MSB-first, bit by bit, because 45 bits do not end on
                // a byte boundary. Everything after it is written unaligned, which is why the
                // length bytes and frame also go through WriteBits.
                int bit = (_latmMuxConfigBits![i >> 3] >> (7 - (i & 7))) & 1;
                WriteBits(rtpPacket, ref bitPos, bit, 1);
            }
            int remaining2 = count;
            while (remaining2 >= 0xFF) { WriteBits(rtpPacket, ref bitPos, 0xFF, 8); remaining2 -= 0xFF; }
            WriteBits(rtpPacket, ref bitPos, remaining2, 8);
            for (int i = 0; i < count; i++)
                WriteBits(rtpPacket, ref bitPos, data[i], 8);
        }

        /// <summary>
        /// Builds the MP4A-LATM <c>StreamMuxConfig</c> once: AAC-LC, mono, frame length 1024,
        /// with the negotiated sample-rate index.
        /// </summary>
        private void EnsureLatmMuxConfig()
        {
            // Built once per client. The sample rate is fixed by the chosen talk option, so the
            // cached bits stay valid for the whole session.
            if (_latmMuxConfigBits != null)
                return;

            // The index into AacSampleRates is what goes into the 4-bit sampling-frequency field.
            // A rate missing from the table falls back to index 11, the 8000 entry, with no
            // explicit-rate escape.
            int sampleRateIndex = Array.IndexOf(AacSampleRates, _talkOption!.SampleRate);
            if (sampleRateIndex < 0)
                sampleRateIndex = 11; // 8 kHz fallback

            // useSameStreamMux 0, StreamMuxConfig: audioMuxVersion 0, allStreamsSameTimeFraming 1, numSubFrames 0,
            // numProgram 0, numLayer 0, AudioSpecificConfig: AOT AAC-LC (2), sampling frequency, channelConfiguration 1,
            // GASpecificConfig 0, frameLengthType 0, latmBufferFullness 0xFF, otherDataPresent 0, crcCheckPresent 0.
            var bits = new byte[8];
            // Field widths sum to 1+1+1+6+4+3+5+4+4+3+3+8+1+1 = 45 bits, which fits the 8-byte
            // zeroed buffer that WriteBits requires.
            int p = 0;
            WriteBits(bits, ref p, 0, 1);
            WriteBits(bits, ref p, 0, 1);
            WriteBits(bits, ref p, 1, 1);
            WriteBits(bits, ref p, 0, 6);
            WriteBits(bits, ref p, 0, 4);
            WriteBits(bits, ref p, 0, 3);
            WriteBits(bits, ref p, 2, 5); // AudioObjectType: AAC LC
            WriteBits(bits, ref p, sampleRateIndex, 4);
            WriteBits(bits, ref p, 1, 4); // channelConfiguration 1 = mono
            WriteBits(bits, ref p, 0, 3); // ga_specific_config
            WriteBits(bits, ref p, 0, 3); // frameLengthType
            WriteBits(bits, ref p, 0xFF, 8); // latmBufferFullness
            WriteBits(bits, ref p, 0, 1); // otherDataPresent
            WriteBits(bits, ref p, 0, 1); // crcCheckPresent
            _latmMuxConfigBits = bits;
            _latmMuxConfigBitLength = p;
        }
        #endregion

        #region LATM/AAC Helpers

        /// <summary>
        /// Stops the back channel transmission.
        /// </summary>
        public void Stop() => Dispose();
        #endregion

        #region RTP Data Handling

        /// <summary>
        /// Handles received RTP data.
        /// </summary>
        private void DataReceived(object sender, RtspChunkEventArgs e)
        {
            try
            {
                // Ensure the packet meets the minimum RTP header size (12 bytes)
                if (e.Message.Data.Length < 12)
                {
                    Logger.LogWarning("Received RTP packet is too short.");
                    return;
                }

                // Extract RTP Header (12 bytes) based on RFC 3550
                int version = (e.Message.Data[0] >> 6) & 0x03;           // RTP version (2 bits)
                // Packets from other protocol versions are dropped before any header fields are
                // trusted.
                if (version != 2)                                        // Only accept RTP version 2 packets
                {
                    Logger.LogWarning($"Unsupported RTP version: {version}");
                    return;
                }

                // - Extension (X): Indicates if an extension header follows the fixed header
                int extension = (e.Message.Data[0] & 0x10) >> 4;

                // - CSRC Count (CC): Number of CSRC identifiers included in the packet
                int csrcCount = e.Message.Data[0] & 0x0F;

                int payloadType = e.Message.Data[1] & 0x7F;                 // Payload type (7 bits)

                // Calculate the RTP header length
                int rtpHeaderLength = 12 + (4 * csrcCount);

                // If the Extension bit is set, handle the extension header
                if (extension == 1)
                {
                    // Check if there are enough bytes left for the extension header
                    if (e.Message.Data.Length < rtpHeaderLength + 4)
                    {
                        Logger.LogWarning("RTP packet too short for extension header.");
                        return;
                    }

                    // Next 2 bytes after the profile: Extension Header Length (in 32-bit words, not including the 4 bytes of the extension header itself)
                    ushort extensionHeaderLength = (ushort)((e.Message.Data[rtpHeaderLength + 2] << 8) | e.Message.Data[rtpHeaderLength + 3]);

                    // Adjust RTP header length to account for the extension header
                    rtpHeaderLength += 4 + (extensionHeaderLength * 4);

                    // Make sure the packet contains the full extension
                    if (e.Message.Data.Length < rtpHeaderLength)
                    {
                        Logger.LogWarning("RTP packet too short for extension payload.");
                        return;
                    }
                }

                // Ensure that the remaining data is not too short to contain the expected payload
                if (e.Message.Data.Length < rtpHeaderLength)
                {
                    Logger.LogWarning("RTP packet length mismatch.");
                    return;
                }

                // Extract the RTP payload
                byte[] payload = new byte[e.Message.Data.Length - rtpHeaderLength];
                Array.Copy(e.Message.Data, rtpHeaderLength, payload, 0, payload.Length);

                // The option is read once into a local, so the null check and the payload-type
                // compare see the same value.
                var op = _talkOption;
                if (op == null)
                    return;
                // Only packets using the negotiated payload type are raised to subscribers;
                // anything else is logged and dropped.
                if (payloadType == op.PayloadType)
                    OnRtpDataReceived(payload);
                else
                    Logger.LogWarning($"Unexpected RTP payload type: {payloadType}");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error processing RTP packet.");
            }
        }


        /// <summary>
        /// Handles received RTSP messages.
        /// </summary>
        private void RtspClient_MessageReceived(object sender, RtspChunkEventArgs e)
        {
            try
            {
                var response = e.Message as RtspResponse;
                if (response == null)
                {
                    Logger.LogWarning("Received non-response RTSP message.");
                    return;
                }

                Logger.LogDebug($"Received RTSP response: {response.ReturnCode} for {response.OriginalRequest?.Method}");

                // 401 is checked before the request type so that a challenged GET_PARAMETER
                // keep-alive is retried with auth instead of being silently accepted.
                if (response.ReturnCode == 401)
                {
                    HandleAuthentication(response);
                }
                else if (response.OriginalRequest is RtspRequestGetParameter)
                {
                    // GET_PARAMETER is the keep-alive; the reply carries no usable info.
                    _authAttempts = 0;
                }
                else if (response.ReturnCode != 200)
                {
                    _authAttempts = 0;
                    string method = response.OriginalRequest?.Method ?? "request";
                    // A 551, or a failed DESCRIBE or SETUP, means there is no ONVIF audio backchannel to use.
                    bool noTalk = response.ReturnCode == 551
                        || response.OriginalRequest is RtspRequestDescribe or RtspRequestSetup;
                    string hint = noTalk ? " The camera most likely has no ONVIF audio backchannel (no speaker)." : string.Empty;
                    OnRtspError($"RTSP {method} failed with status {response.ReturnCode}.{hint}");
                }
                else if (response.OriginalRequest is RtspRequestDescribe)
                {
                    _authAttempts = 0;
                    ParseSdp(response);
                }
                else if (response.OriginalRequest is RtspRequestSetup)
                {
                    _authAttempts = 0;
                    HandleSetupResponse(response);
                }
                else if (response.OriginalRequest is RtspRequestPlay)
                {
                    _authAttempts = 0;
                    HandlePlayResponse(response);
                }
                else
                {
                    _authAttempts = 0;
                    Logger.LogWarning("Unhandled RTSP response for request: " + response.OriginalRequest?.Method);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception in RtspClient_MessageReceived.");
                OnRtspError("Error processing RTSP message.");
            }
        }

        /// <summary>
        /// Handles RTSP authentication challenges.
        /// </summary>
        private void HandleAuthentication(RtspResponse message)
        {
            try
            {
                if (message.OriginalRequest == null)
                {
                    Logger.LogDebug("No original request to handle authentication.");
                    return;
                }

                // The counter is reset by every non-401 response, so this caps consecutive
                // challenges: the sixth 401 in a row stops the retry loop.
                if (++_authAttempts > MaxAuthAttempts)
                {
                    Logger.LogError($"RTSP authentication failed after {MaxAuthAttempts} attempts; giving up.");
                    OnRtspError("Authentication failed.");
                    return;
                }

                string method = (message.OriginalRequest.Method ?? "").ToUpperInvariant();

                if (message.Headers.ContainsKey("WWW-Authenticate"))
                {
                    var digAuthValue = message.Headers["WWW-Authenticate"];
                    _realm = GrabHeaderVarOptional("realm", digAuthValue) ?? string.Empty;
                    _nonce = GrabHeaderVarOptional("nonce", digAuthValue) ?? string.Empty;

                    // Parse optional Digest parameters
                    string? qopHeader = GrabHeaderVarOptional("qop", digAuthValue);
                    // Only qop "auth" is used. A server offering just "auth-int" leaves _qop null,
                    // and the response is then computed in the legacy form without nc/cnonce.
                    _qop = (qopHeader != null && qopHeader.Split(',').Any(x => x.Trim().Equals("auth", StringComparison.InvariantCultureIgnoreCase))) ? "auth" : null;
                    _algorithm = GrabHeaderVarOptional("algorithm", digAuthValue);
                    _opaque = GrabHeaderVarOptional("opaque", digAuthValue);

                    // A new challenge brings a new nonce, so nc restarts at 00000001 as Digest
                    // requires.
                    ResetNonceCount();
                }

                // Rebuild the challenged request and add the Authorization header to it.
                RtspRequest newRequest;
                // Each retry rebuilds the request rather than resending the old one, so it carries
                // fresh headers and a fresh CSeq. The SETUP and PLAY shapes here must stay
                // identical to SendSetupRequest and HandleSetupResponse.
                switch (method)
                {
                    case "DESCRIBE":
                        newRequest = new RtspRequestDescribe { RtspUri = new Uri(_url) };
                        AddCommonHeaders(newRequest);
                        newRequest.AddHeader("Accept: application/sdp");
                        break;
                    case "SETUP":
                        if (_talkOption == null)
                        {
                            Logger.LogDebug("No talk option for SETUP auth retry.");
                            return;
                        }
                        newRequest = new RtspRequestSetup { RtspUri = new Uri(_talkOption.ControlURL) };
                        AddCommonHeaders(newRequest);
                        // The interleaved channels must match the initial SETUP; the camera may
                        // still assign others in its Transport reply, which HandleSetupResponse
                        // reads.
                        newRequest.AddHeader("Transport: RTP/AVP/TCP;unicast;interleaved=0-1");
                        break;
                    case "PLAY":
                        if (_talkOption == null)
                        {
                            Logger.LogDebug("No talk option for PLAY auth retry.");
                            return;
                        }
                        newRequest = new RtspRequestPlay { RtspUri = new Uri(_talkOption.ControlURL) };
                        AddCommonHeaders(newRequest);
                        newRequest.AddHeader("Range: npt=0.000-");
                        newRequest.Session = _session;
                        break;
                    case "GET_PARAMETER":
                        newRequest = new RtspRequestGetParameter { RtspUri = new Uri(_url) };
                        AddCommonHeaders(newRequest);
                        newRequest.Session = _session;
                        break;
                    default:
                        Logger.LogDebug($"Unsupported RTSP method for authentication: {method}");
                        return;
                }

                // The Digest uri and HA2 use the rebuilt request's URI path; a different URI in
                // the header than on the request line would fail verification.
                var authorizeToken = GenerateAuthorizationHeader(method, newRequest.RtspUri);
                if (authorizeToken != null)
                    newRequest.AddHeader($"Authorization: {authorizeToken}");

                _rtspClient.SendMessage(newRequest);
                Logger.LogDebug($"Sent {method} request with authentication.");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error handling authentication.");
                OnRtspError("Authentication handling failed.");
            }
        }

        private string GetNonceCount()
        {
            // Digest nc is 8 lowercase hex digits: 1 gives "00000001", 26 gives "0000001a".
            return _nonceCounter.ToString("x8");
        }
        private void IncrementNonceCount() => _nonceCounter++;
        private void ResetNonceCount() => _nonceCounter = 1;

        // Generates a random client nonce (cnonce), typically a hex string
        private static string GenerateCnonce()
        {
            var bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            // 16 random bytes become 32 lowercase hex characters with the dashes removed.
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }
        #endregion

        #region SDP Parsing and SETUP Handling

        /// <summary>
        /// Parses the SDP and finds the audio track's control URL.
        /// </summary>
        private void ParseSdp(RtspResponse describeResponse)
        {
            string sdpRaw = null!;
            try
            {
                sdpRaw = Encoding.UTF8.GetString(describeResponse.Data);
                Logger.LogDebug("Received SDP: " + sdpRaw);

                // Parse the raw SDP text with Rtsp.Sdp.SdpFile.Read.
                SdpFile sdp;
                using (var stream = new MemoryStream(describeResponse.Data))
                using (var reader = new StreamReader(stream))
                    sdp = SdpFile.Read(reader);

                // The base for relative control URLs is the DESCRIBE request URI.
                string describeUri = describeResponse.OriginalRequest!.RtspUri.ToString();

                var talkOptions = new List<TalkOption>();
                int audioMediaCount = 0;
                var unsupportedEncoders = new List<string>();

                foreach (var media in sdp.Medias)
                {
                    if (media.MediaType != Media.MediaTypes.audio)
                        continue;

                    audioMediaCount++;

                    // An ONVIF backchannel (audio output to the speaker) is an audio media the
                    // camera declares send-only.
                    bool isBackchannel = media.Attributes.Any(a =>
                        a.Key.Equals("sendonly", StringComparison.InvariantCultureIgnoreCase));
                    if (!isBackchannel)
                    {
                        Logger.LogDebug("Skipping audio track without a=sendonly (camera microphone, not a backchannel).");
                        continue;
                    }

                    var controlAttr = media.Attributes
                        .FirstOrDefault(attr => attr.Key.Equals("control", StringComparison.InvariantCultureIgnoreCase));
                    // An absent control attribute resolves to the DESCRIBE URI itself via
                    // CombineUrls.
                    string controlUrl = CombineUrls(describeUri, controlAttr?.Value ?? string.Empty);

                    // Collect every RTP mapping of the track; maps without an encoding name are skipped below.
                    var rtpMaps = media.Attributes.OfType<AttributeRtpMap>()
                        .ToList();

                    foreach (var rtpMap in rtpMaps)
                    {
                        if (string.IsNullOrEmpty(rtpMap.EncodingName))
                            continue;

                        Logger.LogDebug($"Found RTP Map: {rtpMap.EncodingName}, Payload: {rtpMap.PayloadNumber}, ClockRate: {rtpMap.ClockRate}");
                        string rtpName = rtpMap.EncodingName.ToUpperInvariant();

                        // MP4A-LATM is checked before the split on '-' below, which would
                        // otherwise map its first token "MP4A" to plain AAC with RFC 3640 packing.
                        if (rtpName.StartsWith("MP4A-LATM", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Some cameras offer AAC-LC as MPEG-4 LATM (RFC 3016).
                            TalkOption? latmOption = TryBuildLatmOption(media, rtpMap, controlUrl);
                            if (latmOption != null)
                                talkOptions.Add(latmOption);
                            else
                                unsupportedEncoders.Add(rtpMap.EncodingName);
                            continue;
                        }

                        // Only the part before the first '-' is looked up, so "MPEG4-GENERIC" maps
                        // to AAC and "G726-32" maps to G726.
                        var firstToken = rtpName.Split('-')[0];
                        if (RtpEncodingMap.TryGetValue(firstToken, out var encoder))
                        {
                            int sampleRate = 0;
                            if (int.TryParse(rtpMap.ClockRate, out var cr))
                                sampleRate = cr;
                            // An unparsable or zero clock rate falls back to 8000.
                            if (sampleRate == 0)
                                sampleRate = 8000; // AAC maps legitimately omit the clock rate

                            var talkOption = new TalkOption
                            {
                                CodecName = rtpMap.EncodingName,
                                Encoder = encoder,
                                SampleRate = sampleRate,
                                ControlURL = controlUrl,
                                PayloadType = rtpMap.PayloadNumber
                            };
                            talkOption.SetSampleRate(sampleRate);
                            talkOptions.Add(talkOption);
                        }
                        else
                        {
                            unsupportedEncoders.Add(rtpMap.EncodingName);
                        }
                    }

                    // A back channel with bare static PCMU/PCMA payload types and no rtpmap at all
                    // still tells us how to send, so fall back to the static PTs rather than
                    // declaring the camera talk-less.
                    if (rtpMaps.Count == 0)
                    {
                        // Static payload types 0 and 8 are the only ones treated as usable without
                        // an rtpmap; they are always 8000 Hz.
                        foreach (int payloadType in media.PayloadTypes)
                        {
                            ONVIFTalkEncoder fallback = payloadType switch
                            {
                                0 => ONVIFTalkEncoder.PCMU,
                                8 => ONVIFTalkEncoder.PCMA,
                                _ => ONVIFTalkEncoder.None
                            };
                            if (fallback == ONVIFTalkEncoder.None)
                            {
                                unsupportedEncoders.Add($"static payload type {payloadType}");
                                continue;
                            }
                            Logger.LogDebug($"No rtpmap on backchannel track; using static payload type {payloadType} ({fallback}).");

                            var talkOption = new TalkOption
                            {
                                CodecName = fallback.ToString(),
                                Encoder = fallback,
                                SampleRate = 8000,
                                ControlURL = controlUrl,
                                PayloadType = payloadType
                            };
                            talkOption.SetSampleRate(8000);
                            talkOptions.Add(talkOption);
                        }
                    }
                }

                if (talkOptions.Count == 0)
                {
                    // Error choice: no audio at all, then audio with only unusable codecs, then
                    // audio with no sendonly track. unsupportedEncoders is filled only from
                    // sendonly tracks.
                    if (audioMediaCount == 0)
                        OnRtspError("Camera's SDP contains no audio tracks at all — no ONVIF audio backchannel (no talk support).");
                    else if (unsupportedEncoders.Count > 0)
                        OnRtspError("Camera advertised an audio backchannel, but only with unsupported codecs (" +
                            string.Join(", ", unsupportedEncoders.Distinct()) + "). Supported: G.711 (PCMU/PCMA), G.726, AAC.");
                    else
                        OnRtspError("Camera did not advertise an ONVIF audio backchannel (no a=sendonly audio track in the SDP) — this camera has no talk support / speaker.");
                    return;
                }

                // Prefer a preferred PCMU track, then any preferred track, then any G.711 track,
                // then anything that is not AAC-LATM, then whatever is left.
                var selectedOption =
                    talkOptions.FirstOrDefault(p => p.Encoder == ONVIFTalkEncoder.PCMU && p.Preferred)
                    ?? talkOptions.FirstOrDefault(p => p.Preferred)
                    ?? talkOptions.FirstOrDefault(p => p.Encoder is ONVIFTalkEncoder.G711 or ONVIFTalkEncoder.PCMU or ONVIFTalkEncoder.PCMA)
                    ?? talkOptions.FirstOrDefault(p => p.Encoder != ONVIFTalkEncoder.AACLATM)
                    ?? talkOptions.FirstOrDefault();

                Logger.LogDebug("Using: " + selectedOption!.ToString());
                // SETUP is sent straight from the DESCRIBE handler; the chosen option is stored
                // there before sending, so a 401 on SETUP can be retried.
                SendSetupRequest(selectedOption!);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error parsing SDP." + (string.IsNullOrEmpty(sdpRaw) ? "" : " SDP was: " + sdpRaw));
                OnRtspError("SDP parsing failed.");
            }
        }

        // 13-entry sample-rate table shared by MPEG-4 AudioSpecificConfig and LATM StreamMuxConfig.
        private static readonly int[] AacSampleRates =
            { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        /// <summary>
        /// Builds a talk option for an MP4A-LATM (AAC-LC, RFC 3016) back-channel media. Returns null when the
        /// camera's StreamMuxConfig specifies anything this engine can't emit (not mono AAC-LC, not a single subframe).
        /// </summary>
        private TalkOption? TryBuildLatmOption(Media media, AttributeRtpMap rtpMap, string controlUrl)
        {
            var fmtp = media.Attributes.OfType<AttributeFmtp>()
                .FirstOrDefault(f => f.PayloadNumber == rtpMap.PayloadNumber);
            string? cpresent = fmtp?.GetParameter("cpresent");
            string? config = fmtp?.GetParameter("config");

            // A failed parse leaves sampleRate 0, which then falls back to 8000; a valid fmtp
            // config overrides either.
            int.TryParse(rtpMap.ClockRate, out int sampleRate);
            if (sampleRate == 0)
                sampleRate = 8000; // MP4A maps omit the clock rate (it's in the config)

            // Without a config attribute nothing is validated; the track is accepted as mono
            // AAC-LC at the rtpmap rate.
            if (!string.IsNullOrEmpty(config))
            {
                if (!TryParseLatmConfig(config!, out int cfgRate, out int nChannels))
                {
                    Logger.LogWarning($"MP4A-LATM: can't honor StreamMuxConfig '{config}' (not mono AAC-LC / single subframe) — skipping track.");
                    return null;
                }
                sampleRate = cfgRate;
                if (nChannels != 1)
                {
                    Logger.LogWarning($"MP4A-LATM: camera config specifies {nChannels} channels; only mono is supported — skipping track.");
                    return null;
                }
            }

            var talkOption = new TalkOption
            {
                CodecName = rtpMap.EncodingName,
                Encoder = ONVIFTalkEncoder.AACLATM,
                SampleRate = sampleRate,
                ControlURL = controlUrl,
                PayloadType = rtpMap.PayloadNumber,
                LatmConfigInBand = cpresent != "0"
            };
            talkOption.SetSampleRate(sampleRate);
            return talkOption;
        }

        /// <summary>
        /// Reads the essential fields out of a hex-encoded LATM StreamMuxConfig / AudioSpecificConfig:
        /// the sample rate and channel count, accepting only AAC-LC (AOT 2) with one subframe per frame.
        /// </summary>
        private static bool TryParseLatmConfig(string hex, out int sampleRate, out int channels)
        {
            sampleRate = 0;
            channels = 0;
            try
            {
                byte[] d = Convert.FromHexString(hex.Trim());
                int p = 0;
                int audioMuxVersion = ReadBits(d, ref p, 1);
                int allSameFraming = ReadBits(d, ref p, 1);
                int subFrames = ReadBits(d, ref p, 6);
                int numProgram = ReadBits(d, ref p, 4);
                int numLayer = ReadBits(d, ref p, 3);
                // Only the simplest StreamMuxConfig is accepted: version 0, same framing for all
                // streams, one subframe, one program, one layer. This matches the layout
                // EnsureLatmMuxConfig emits, so an accepted camera config is one this client can
                // reproduce.
                if (audioMuxVersion != 0 || allSameFraming != 1 || subFrames != 0 || numProgram != 0 || numLayer != 0)
                    return false;

                int audioObjectType = ReadBits(d, ref p, 5);
                int rateIndex = ReadBits(d, ref p, 4);
                // Index 15 means an explicit 24-bit rate follows. Indexes 13 and 14 have no table
                // entry and yield 0, which makes the method return false.
                sampleRate = rateIndex == 15 ? ReadBits(d, ref p, 24)
                           : rateIndex < AacSampleRates.Length ? AacSampleRates[rateIndex] : 0;
                channels = ReadBits(d, ref p, 4);
                // channels is returned even when this is false; callers only read it after a true
                // result.
                return audioObjectType == 2 && sampleRate > 0;
            }
            catch
            {
                // ReadBits throws on a short buffer and FromHexString throws on bad hex; both end
                // up as a rejected config here.
                return false; // truncated config
            }
        }

        /// <summary>Reads <paramref name="count"/> bits MSB-first from <paramref name="data"/> at a bit position.</summary>
        private static int ReadBits(byte[] data, ref int bitPos, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int byteIdx = bitPos >> 3;
                if (byteIdx >= data.Length)
                    throw new InvalidDataException("LATM config truncated.");
                value = (value << 1) | ((data[byteIdx] >> (7 - (bitPos & 7))) & 1);
                bitPos++;
            }
            return value;
        }

        /// <summary>Writes the low <paramref name="count"/> bits of <paramref name="value"/> MSB-first into a zero-initialized buffer at a bit position.</summary>
        private static void WriteBits(byte[] buffer, ref int bitPos, int value, int count)
        {
            // value is written from its bit count-1 down to bit 0. Higher bits of value are
            // ignored, so passing 0xFF with count 8 writes exactly one byte.
            for (int i = count - 1; i >= 0; i--)
            {
                if (((value >> i) & 1) != 0)
                    buffer[bitPos >> 3] |= (byte)(1 << (7 - (bitPos & 7)));
                bitPos++;
            }
        }

        /// <summary>
        /// Handles responses to the SETUP request.
        /// </summary>
        private void HandleSetupResponse(RtspResponse setupResponse)
        {
            try
            {
                if (string.IsNullOrEmpty(setupResponse.Session))
                {
                    Logger.LogError("Missing Session header in SETUP response.");
                    OnRtspError("SETUP response missing session.");
                    return;
                }
                _session = setupResponse.Session;
                // The keep-alive interval below is derived from this value, so it must be set
                // before PLAY starts the timer.
                _sessionTimeoutSeconds = setupResponse.Timeout; // Rtsp.Messages exposes the session timeout

                string transportResponse = setupResponse.Headers.FirstOrDefault(h =>
                    h.Key.Equals("Transport", StringComparison.InvariantCultureIgnoreCase)).Value ?? string.Empty;
                if (!string.IsNullOrEmpty(transportResponse))
                {
                    // Parse the interleaved channel number from the Transport header
                    var match = Regex.Match(transportResponse, @"interleaved=(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int channel))
                    {
                        AudioChannel = channel;
                        Logger.LogDebug($"Backchannel RTP interleaved channel: {channel}");
                    }
                }

                // Send PLAY request to start the stream
                var playRequest = new RtspRequestPlay { RtspUri = new Uri(_talkOption!.ControlURL) };
                AddCommonHeaders(playRequest);
                playRequest.AddHeader("Range: npt=0.000-");
                playRequest.Session = _session;
                var authorizeToken = GenerateAuthorizationHeader("PLAY", playRequest.RtspUri);
                if (authorizeToken != null)
                    playRequest.AddHeader($"Authorization: {authorizeToken}");

                _rtspClient.SendMessage(playRequest);
                Logger.LogDebug("Sent PLAY request.");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error handling SETUP response.");
                OnRtspError("SETUP response handling failed.");
            }
        }

        /// <summary>
        /// Handles responses to the PLAY request.
        /// </summary>
        private void HandlePlayResponse(RtspResponse playResponse)
        {
            try
            {
                if (playResponse.ReturnCode == 200)
                {
                    // CanPlay is set before the keep-alive starts, because SendKeepAlive does
                    // nothing while CanPlay is false.
                    CanPlay = true;
                    IsReady = true;
                    StartKeepAlive();
                    Logger.LogMessage("ONVIF Talk over back channel is now active.");
                }
                else
                {
                    Logger.LogError($"Unexpected PLAY response code: {playResponse.ReturnCode}");
                    OnRtspError("Unexpected PLAY response.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error handling PLAY response.");
                OnRtspError("PLAY response handling failed.");
            }
        }

        /// <summary>
        /// Sends RTSP GET_PARAMETER at half the session timeout so the camera doesn't expire the held session mid-talk.
        /// </summary>
        private void StartKeepAlive()
        {
            // Half the timeout keeps one missed keep-alive from expiring the session. Example: 60
            // s gives 30 s; a timeout of 0 or under 10 s is raised to 5 s.
            int interval = Math.Max(5, _sessionTimeoutSeconds / 2);
            // Replaces any earlier timer so a second PLAY success does not leave two timers
            // running.
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = new Timer(_ => SendKeepAlive(), null, TimeSpan.FromSeconds(interval), TimeSpan.FromSeconds(interval));
        }

        private void SendKeepAlive()
        {
            try
            {
                // The timer can fire during or after Dispose; these checks make a late tick a
                // no-op.
                if (_isDisposed || !CanPlay || _rtspClient == null) return;

                var request = new RtspRequestGetParameter { RtspUri = new Uri(_url) };
                AddCommonHeaders(request);
                request.Session = _session;
                var authorizeToken = GenerateAuthorizationHeader("GET_PARAMETER", request.RtspUri);
                if (authorizeToken != null)
                    request.AddHeader($"Authorization: {authorizeToken}");

                _rtspClient.SendMessage(request);
                Logger.LogDebug("Sent RTSP keepalive (GET_PARAMETER).");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error sending RTSP keepalive.");
            }
        }
        #endregion

        #region Common RTSP Headers and Authentication

        /// <summary>
        /// Adds common headers required by some cameras.
        /// </summary>
        private void AddCommonHeaders(RtspRequest request)
        {
            request.AddHeader("User-Agent: AgentDVR");
            // This Require header asks the camera for the ONVIF backchannel on every request.
            // Cameras without one may reject DESCRIBE or SETUP, which the response handler reports
            // as no talk support.
            request.AddHeader("Require: www.onvif.org/ver20/backchannel");
        }

        /// <summary>
        /// Generates the Authorization header for authentication.
        /// Supports Basic and Digest schemes.
        /// </summary>
        private string? GenerateAuthorizationHeader(string method, Uri uri, bool useFullUri = false)
        {
            // A stored nonce means a Digest challenge was seen; before any challenge, Basic is
            // sent preemptively when a username exists. An empty username with no nonce sends no
            // Authorization.
            if (!string.IsNullOrEmpty(_nonce)) // Digest Authentication
            {
                var uriString = useFullUri ? uri.ToString() : uri.PathAndQuery;

                bool isSessAlgorithm = _algorithm != null && _algorithm.EndsWith("-sess", StringComparison.InvariantCultureIgnoreCase);
                bool useAuth = !string.IsNullOrEmpty(_qop);

                // cnonce is needed for legacy qop="auth" and for -sess algorithms
                string? cnonce = (useAuth || isSessAlgorithm) ? GenerateCnonce() : null;

                // HA1 = H(username:realm:password), H(HA1:nonce:cnonce) for -sess
                string ha1 = CalculateHash($"{_username}:{_realm}:{_password}");
                // For -sess algorithms HA1 is bound to this nonce and a new cnonce. The cnonce is
                // generated fresh per request and is the same one placed in the header.
                if (isSessAlgorithm)
                    ha1 = CalculateHash($"{ha1}:{_nonce}:{cnonce}");

                // HA2 = H(method:uri), shared by both response forms.
                string ha2 = CalculateHash($"{method}:{uriString}");
                // Escapes quotes so a username containing one does not end the quoted-string
                // early; realm, nonce and opaque are echoed as received.
                string escapedUsername = _username.Replace("\"", "\\\""); // escape any quotes in the username

                // Prefer qop="auth" (with nc and cnonce)
                if (useAuth)
                {
                    string nc = GetNonceCount();
                    // RFC 2617 qop form: H(HA1:nonce:nc:cnonce:qop:HA2). Example nc for the first
                    // request after a challenge: "00000001".
                    string response = CalculateHash($"{ha1}:{_nonce}:{nc}:{cnonce}:{_qop}:{ha2}");

                    string authHeader =
                        $"Digest username=\"{escapedUsername}\", realm=\"{_realm}\", nonce=\"{_nonce}\", uri=\"{uriString}\", response=\"{response}\", qop={_qop}, nc={nc}, cnonce=\"{cnonce}\"";
                    if (!string.IsNullOrEmpty(_algorithm))
                        authHeader += $", algorithm={_algorithm}";
                    if (!string.IsNullOrEmpty(_opaque))
                        authHeader += $", opaque=\"{_opaque}\"";

                    // nc increases only in the qop form, after the header is built, so every
                    // request on one nonce carries a distinct, increasing count.
                    IncrementNonceCount();
                    return authHeader;
                }

                // Legacy (RFC 2069) response — no nc/cnonce
                {
                    string response = CalculateHash($"{ha1}:{_nonce}:{ha2}");

                    var authHeader =
                        $"Digest username=\"{escapedUsername}\", realm=\"{_realm}\", nonce=\"{_nonce}\", uri=\"{uriString}\", response=\"{response}\"";
                    if (!string.IsNullOrEmpty(_algorithm))
                        authHeader += $", algorithm={_algorithm}";
                    if (!string.IsNullOrEmpty(_opaque))
                        authHeader += $", opaque=\"{_opaque}\"";

                    return authHeader;
                }
            }
            else if (!string.IsNullOrEmpty(_username)) // Basic Authentication
            {
                string basicAuthToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_username}:{_password}"));
                return $"Basic {basicAuthToken}";
            }

            // No authentication credentials available
            return null;
        }

        /// <summary>
        /// Stores the chosen talk option and sends the SETUP request for it.
        /// </summary>
        /// <param name="talkOption">The talk option containing codec info.</param>
        private void SendSetupRequest(TalkOption talkOption)
        {
            _talkOption = talkOption;

            try
            {
                if (string.IsNullOrEmpty(_talkOption.ControlURL))
                {
                    Logger.LogError("Control URL is empty. Cannot send SETUP request.");
                    OnRtspError("Control URL is empty.");
                    return;
                }

                var setupRequest = new RtspRequestSetup { RtspUri = new Uri(_talkOption.ControlURL) };
                AddCommonHeaders(setupRequest);
                setupRequest.AddHeader("Transport: RTP/AVP/TCP;unicast;interleaved=0-1");

                string? authorizeToken = GenerateAuthorizationHeader("SETUP", setupRequest.RtspUri);
                if (authorizeToken != null)
                    setupRequest.AddHeader($"Authorization: {authorizeToken}");

                _rtspClient.SendMessage(setupRequest);
                Logger.LogDebug("Sent SETUP request.");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error sending SETUP request.");
                OnRtspError("SETUP request failed.");
            }
        }

        #endregion

        #region URL Handling

        /// <summary>
        /// Combines the base URL with a control URL as specified in the SDP.
        /// Supports both absolute and relative URLs.
        /// </summary>
        /// <param name="baseUrl">The original base RTSP URL.</param>
        /// <param name="sdpControlUrl">The control URL from the SDP (could be absolute or relative).</param>
        /// <returns>A combined fully-qualified URL.</returns>
        public static string CombineUrls(string baseUrl, string sdpControlUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("Base URL cannot be null or empty.", nameof(baseUrl));

            if (string.IsNullOrWhiteSpace(sdpControlUrl))
            {
                Logger.LogDebug("SDP Control URL is empty. Using base URL.");
                return baseUrl;
            }

            // An absolute control URL replaces the base entirely.
            if (Uri.TryCreate(sdpControlUrl, UriKind.Absolute, out Uri? controlUri))
                return controlUri.ToString();

            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? baseUri))
                throw new UriFormatException("Invalid base URL format: " + baseUrl);

            return baseUrl.TrimEnd('/') + "/" + sdpControlUrl.TrimStart('/');
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Parses a variable from a header string.
        /// </summary>
        private static string GrabHeaderVar(string varName, string header)
        {
            string regEx = varName + "=\"";
            int startPos = header.IndexOf(regEx, StringComparison.InvariantCultureIgnoreCase);
            if (startPos == -1)
                throw new ApplicationException("Header " + varName + " not found.");
            startPos += regEx.Length;
            int endPos = header.IndexOf('"', startPos);
            if (endPos == -1)
                throw new ApplicationException("Header " + varName + " not found.");
            return header.Substring(startPos, endPos - startPos);
        }

        /// <summary>
        /// Parses an optional Digest parameter from a header. Handles quoted and unquoted values (e.g. <c>qop=auth</c>).
        /// Returns null if the parameter is absent.
        /// </summary>
        internal static string? GrabHeaderVarOptional(string varName, string header)
        {
            // Only the first occurrence is checked. If it sits inside a longer token such as
            // "other-qop=", the result is null even when a real "qop=" appears later.
            int startPos = header.IndexOf(varName + "=", StringComparison.InvariantCultureIgnoreCase);
            if (startPos < 0)
                return null;
            // Ensure we matched a whole token (e.g. "qop=" not "other-qop="); look at the preceding character only.
            if (startPos > 0)
            {
                char prev = header[startPos - 1];
                if (char.IsLetterOrDigit(prev) || prev == '-')
                    return null;
            }
            int valueStart = startPos + varName.Length + 1;
            if (valueStart > header.Length)
                return null;

            // A quoted value runs to the next quote, and an unterminated quote returns null. An
            // unquoted value stops at a comma, space or line break.
            if (valueStart < header.Length && header[valueStart] == '"')
            {
                valueStart++; // skip the opening quote
                int endQuote = header.IndexOf('"', valueStart);
                return endQuote < 0 ? null : header.Substring(valueStart, endQuote - valueStart);
            }

            int endPos = valueStart;
            while (endPos < header.Length && header[endPos] != ',' && header[endPos] != ' ' && header[endPos] != '\r' && header[endPos] != '\n')
                endPos++;
            return header.Substring(valueStart, endPos - valueStart);
        }

        /// <summary>
        /// Computes a hash of the input using the hash algorithm the server selected, so the
        /// Digest response is calculated with the same algorithm the server will use to
        /// verify it (MD5 when absent or unknown, SHA-256 for "SHA-256" with or without -sess).
        /// </summary>
        private string CalculateHash(string input)
        {
            byte[] data = Encoding.UTF8.GetBytes(input);
            // Any algorithm value starting with SHA-256 (including SHA-256-sess) hashes with
            // SHA-256; everything else, including absent, uses MD5. Output is lowercase hex, as
            // Digest expects.
            byte[] hash = _algorithm != null && _algorithm.StartsWith("SHA-256", StringComparison.InvariantCultureIgnoreCase)
                ? SHA256.HashData(data)
                : MD5.HashData(data);
            return Convert.ToHexStringLower(hash);
        }

        /// <summary>
        /// Raises the RtspError event.
        /// </summary>
        private void OnRtspError(string error)
        {
            Logger.LogError(error);
            _rtspError?.Invoke(this, error);
        }

        /// <summary>
        /// Raises the RtpDataReceived event.
        /// </summary>
        private void OnRtpDataReceived(byte[] data) => RtpDataReceived?.Invoke(this, data);

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Releases all resources used by the <see cref="RTSPTalkClient"/> instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                try
                {
                    _keepAliveTimer?.Dispose();
                    _keepAliveTimer = null;

                    // Gửi TEARDOWN trước khi dispose client để tránh gọi vào object đã dispose.
                    if (_rtspClient != null)
                    {
                        if (!string.IsNullOrEmpty(_session))
                        {
                            var teardownRequest = new RtspRequestTeardown
                            {
                                RtspUri = new Uri(_url),
                                Session = _session
                            };
                            // Best-effort; give up after 1s.
                            Task.Run(() =>
                            {
                                // Waiting at most one second keeps Dispose from hanging on a dead
                                // connection; a failed or timed-out send is ignored.
                                try { _rtspClient.SendMessage(teardownRequest); }
                                catch { }
                            }).Wait(1000);
                        }

                        _rtspClient.Stop();
                        _rtspClient.Dispose();
                    }

                    _tcpSocket?.Dispose();

                    // Cancellation and socket disposal follow the listener shutdown so its read
                    // loop ends on a closed transport.
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();

                    Logger.LogDebug("RTSPTalkClient disposed.");
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Error during managed disposal.");
                }
            }
            // Set even if cleanup throws, so a second Dispose never retries TEARDOWN on a
            // half-closed client.
            _isDisposed = true;
        }

        ~RTSPTalkClient()
        {
            // The finalizer touches no managed objects; it only marks the instance disposed.
            Dispose(false);
        }
        #endregion
    }
}
