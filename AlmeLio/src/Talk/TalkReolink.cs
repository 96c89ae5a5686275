/*
 * Sends microphone audio to a camera over a binary TCP message protocol. OnStart connects, runs a
 * two-step login that also settles the payload cipher (none, XOR or AES-128-CFB), then reads the
 * camera's talk parameters and confirms a talk configuration, all as blocking request/reply
 * exchanges through SendFrame, WaitFor and ReadFrame. After that, captured PCM is resampled, cut
 * into fixed-size blocks, encoded as IMA ADPCM, wrapped in a small media header and handed to a
 * pacer that sends each frame under one shared message number. Meanwhile a background thread reads
 * incoming frames and answers keep-alives. All writes share one lock, and OnStop sends a talk
 * reset before closing the socket.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;

namespace AlmeLio.Talk
{
    /// <summary>
    /// Two-way audio for Reolink cameras ("Talk" over the BC/Baichuan
    /// TCP transport, default port 9000). Credentials are assumed to be the same
    /// ones used for viewing (host/username/password from the camera config).
    /// </summary>
    internal class TalkReolink : TalkBase
    {
        /// <summary>
        /// Used when the caller passes a port of zero or less.
        /// </summary>
        private const int DefaultPort = 9000;
        /// <summary>
        /// Both magic values are accepted at the start of a received header; only Magic is ever
        /// written.
        /// </summary>
        private const uint Magic = 0x0ABCDEF0;
        private const uint MagicRev = 0x0FEDCBA0;
        private const uint MsgLogin = 1;
        private const uint MsgTalkAbility = 10;
        private const uint MsgTalkReset = 11;
        private const uint MsgKeepAlive = 234;
        private const uint MsgTalkConfig = 201;
        private const uint MsgTalk = 202;
        /// <summary>
        /// The class field decides the header size: ClassModern (and zero) headers carry four extra
        /// bytes holding the extension length, 24 bytes in all instead of 20; ClassLegacy is used
        /// only for the first login message.
        /// </summary>
        private const ushort ClassLegacy = 0x6514;
        private const ushort ClassModern = 0x6414;
        private const string XmlDecl = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly Objects.Camera _cam;
        private TcpClient _client;
        private NetworkStream _stream;
        private CryptoMode _crypto;
        private byte[] _aesKey;
        /// <summary>
        /// Request message numbers; each request takes the current value and post-increments it,
        /// and replies are matched on it. Being a ushort, it wraps to 0 after 65535.
        /// </summary>
        private ushort _msgNum;
        /// <summary>
        /// Taken once in OnStart; every talk media frame of the session is sent with this same
        /// number.
        /// </summary>
        private ushort _talkMsgNum;
        /// <summary>
        /// Echoed back into TalkConfig only when TalkAbility supplied it.
        /// </summary>
        private string _priority;
        private ImaAdpcmEncoder _adpcm;
        /// <summary>
        /// Count of valid PCM bytes at the front of _pcmBuffer that have not yet been encoded.
        /// </summary>
        private int _pcmLen;
        private PacedFrameSender _pacer;
        /// <summary>
        /// Set only once the pacer is running. While false, audio callbacks are dropped and
        /// drain-thread errors are not reported, which keeps teardown from looking like a lost
        /// connection.
        /// </summary>
        private volatile bool _ready;
        private volatile bool _drainRunning;
        /// <summary>
        /// Serialises whole frames onto the stream, because talk frames, keep-alive replies from
        /// the drain thread and teardown messages can be written from different threads.
        /// </summary>
        private readonly Lock _writeLock = new Lock();
        /// <summary>
        /// These defaults stay in use when the TalkAbility reply is empty, or when a field is
        /// missing or invalid.
        /// </summary>
        private int _sampleRate = 16000;
        private int _blockDataBytes = 512;
        private int _samplesPerBlock = 1025;
        private string _duplex = "FDX";
        private string _audioStreamMode = "followVideoStream";
        private byte[] _pcmBuffer = new byte[8192];

        /// <summary>
        /// A port of zero or less falls back to DefaultPort. A blank username becomes "admin"
        /// (otherwise it is trimmed), and a null password becomes empty.
        /// </summary>
        public TalkReolink(string host, int port, string username, string password,
                           ITalkSource audioSource, Objects.Camera cam)
            : base(audioSource, cam, null)
        {
            _host = host;
            _port = port > 0 ? port : DefaultPort;
            _username = string.IsNullOrWhiteSpace(username) ? "admin" : username.Trim();
            _password = password ?? "";
            _cam = cam;
        }

        protected override void OnStart()
        {
            // Order matters: login fixes the cipher and key that every later payload uses, and the
            // talk config sets the sample rate and block size that the encoder and pacer below
            // depend on.
            Connect();
            Login();
            NegotiateTalkConfig();

            // The target format is 16-bit mono at the negotiated rate; a converter is built only
            // when the source records in a different format.
            _waveFormat = new NAudio.Wave.WaveFormat(_sampleRate, 16, 1);
            _converter?.Dispose();
            _converter = _audioSource.RecordingFormat.Equals(_waveFormat)
                ? null
                : new WaveFormatConverter(_audioSource.RecordingFormat, _waveFormat, _cam);

            _adpcm = new ImaAdpcmEncoder();
            _talkMsgNum = _msgNum++;
            // Real block time for the camera's adpcm audio block.
            int blockMs = Math.Max(1, (int)Math.Round(_samplesPerBlock * 1000.0 / _sampleRate));
            _pacer = new PacedFrameSender(SendTalkFrame, blockMs,
                Math.Max(2, 500 / blockMs), // keep at most ~500 ms of audio queued
                ex =>
                {
                    // A send failure inside the pacer logs, reports the error to listeners and
                    // tears the session down.
                    Logger.LogException(ex, "Reolink talk: send failed.");
                    RaiseTalkError("Lost the connection to the Reolink camera during talk.");
                    Dispose();
                });
            _pacer.Start();
            // _ready is set only after the pacer exists, so OnAudioAvailable never enqueues before
            // sending can start.
            _ready = true;

            // Zero means no receive timeout. The drain thread can then block in Read while the
            // camera is silent, whereas the 10 second setup timeout would throw and end the
            // session.
            _client.ReceiveTimeout = 0;
            _drainRunning = true;
            // From here on the drain thread is the only reader of the stream, so WaitFor must not
            // be called while it runs.
            new Thread(DrainLoop) { IsBackground = true, Name = "ReolinkTalkDrain" }.Start();

            Logger.LogMessage(
                $"Reolink talk connected to {_host}:{_port} (adpcm/{_sampleRate}, {_blockDataBytes + 4}-byte blocks, {blockMs}ms/block).");
        }

        #region Connection and login

        private void Connect()
        {
            _client = new TcpClient();
            try
            {
                // Wait returns false if no connection is made within 5 seconds, and a refused
                // connection surfaces as an exception from Wait. In both cases the catch disposes
                // the half-open client and rethrows.
                if (!_client.ConnectAsync(_host, _port).Wait(5000))
                    throw new TimeoutException($"Reolink talk: connection to {_host}:{_port} timed out.");
            }
            catch
            {
                _client.Dispose();
                _client = null;
                throw;
            }
            // These 10 second limits bound each blocking read and write during login and
            // negotiation.
            _client.ReceiveTimeout = 10000;
            _client.SendTimeout = 10000;
            _stream = _client.GetStream();
        }

        private void Login()
        {
            // The first message uses the 20-byte legacy header with response code 0xDC12 and no
            // body; its reply carries the nonce and the camera's encryption choice.
            const ushort cls = ClassLegacy;
            ushort num = _msgNum++;
            SendFrame(MsgLogin, num, cls, 0xDC12, null, null, null);
            var r1 = WaitFor(MsgLogin, num, "login (encryption negotiation)");
            // The reply's high byte must be 0xDD and its low byte is the encryption type; for
            // example, code 0xDD12 gives type 0x12, which selects AES below.
            if ((r1.ResponseCode >> 8) != 0xDD)
                throw new ApplicationException(
                    $"Reolink talk: unexpected login negotiation response 0x{r1.ResponseCode:x4} — firmware may be too old for the modern login flow.");

            int encType = r1.ResponseCode & 0xff;
            // The negotiation reply is XOR-decoded for any nonzero type, including the AES types,
            // because the AES key is derived from the nonce inside this very payload.
            byte[] payload = encType == 0 ? r1.Payload : BcXor(r1.Payload);
            var xml = ParseXml(payload, "login negotiation");
            string nonce = xml.Descendants("nonce").FirstOrDefault()?.Value;
            if (nonce == null)
                throw new ApplicationException("Reolink talk: camera did not return a login nonce.");

            switch (encType)
            {
                case 0:
                    _crypto = CryptoMode.None;
                    break;
                case 1:
                    _crypto = CryptoMode.BcXor;
                    break;
                case 2:
                case 0x12:
                    _crypto = CryptoMode.Aes;
                    // The key is the first 16 upper-case hex characters of MD5(nonce + "-" +
                    // password), taken as ASCII bytes, which gives the 16 bytes AES-128 needs.
                    _aesKey = Encoding.ASCII.GetBytes(Convert.ToHexString(
                        MD5.HashData(Encoding.UTF8.GetBytes(nonce + "-" + _password))).Substring(0, 16));
                    break;
                default:
                    throw new ApplicationException(
                        $"Reolink talk: camera requested unsupported encryption mode 0x{encType:x2}.");
            }

            // Username and password travel only as truncated MD5 hashes salted with the nonce. The
            // body passes through Encrypt as a login message, so in AES mode it is XOR-encoded
            // instead.
            string body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                          "<body><LoginUser version=\"1.1\"><userName>" + Md5Trunc31(_username + nonce) +
                          "</userName><password>" + Md5Trunc31(_password + nonce) +
                          "</password><userVer>1</userVer></LoginUser>" +
                          "<LoginNet version=\"1.1\"><type>LAN</type><udpPort>0</udpPort></LoginNet></body>";
            // The second message reuses the first message's number and switches to the 24-byte
            // header.
            SendFrame(MsgLogin, num, ClassModern, 0x0000, null, body, null);
            var r2 = WaitFor(MsgLogin, num, "login");
            if (r2.ResponseCode != 0xC8)
                throw new ApplicationException("Reolink talk: login rejected (code " + r2.ResponseCode +
                    "). Check the camera username/password (the same credentials used for streaming; username is usually 'admin').");

            Logger.LogDebug($"Reolink talk: logged in to {_host} ({_crypto} encryption).");
        }

        private void NegotiateTalkConfig()
        {
            // An empty TalkAbility reply keeps the default audio parameters.
            ushort num = _msgNum++;
            SendFrame(MsgTalkAbility, num, ClassModern, 0x0000, ExtensionXml(false), null, null);
            var r3 = WaitFor(MsgTalkAbility, num, "TalkAbility");
            if (r3.Payload.Length > 0)
            {
                // The reply is decoded with the session cipher chosen at login.
                var doc = ParseXml(Decrypt(r3.Payload), "TalkAbility");
                var audioConfig = doc.Descendants("audioConfig").FirstOrDefault();
                if (audioConfig == null)
                    throw new ApplicationException("Reolink talk: this camera reports no talk support (no audioConfig in TalkAbility).");
                string audioType = audioConfig.Element("audioType")?.Value ?? "";
                if (!audioType.Equals("adpcm", StringComparison.OrdinalIgnoreCase))
                    throw new ApplicationException($"Reolink talk: camera wants unsupported talk audio type '{audioType}' (only adpcm is supported).");

                _priority = audioConfig.Element("priority")?.Value;
                if (int.TryParse(audioConfig.Element("sampleRate")?.Value, out int sr) && sr > 0)
                    _sampleRate = sr;
                // lengthPerEncoder is accepted only if it is at least 16 and a multiple of 4, and
                // it is halved into ADPCM data bytes per block; for example, 1024 gives 512. Any
                // other value keeps the previous size.
                if (int.TryParse(audioConfig.Element("lengthPerEncoder")?.Value, out int lpe) &&
                    lpe >= 16 && lpe % 4 == 0)
                    _blockDataBytes = lpe / 2;
                // Samples per block are derived from the data size, so this runs even when
                // lengthPerEncoder was rejected.
                _samplesPerBlock = ImaAdpcmEncoder.SamplesPerBlock(_blockDataBytes);
                _duplex = doc.Descendants("duplex").FirstOrDefault()?.Value ?? _duplex;
                _audioStreamMode = doc.Descendants("audioStreamMode").FirstOrDefault()?.Value ?? _audioStreamMode;
            }
            else
            {
                Logger.LogDebug("Reolink talk: empty TalkAbility reply; using adpcm/16000 defaults.");
            }

            // Echoes the negotiated values back; lengthPerEncoder is written as _blockDataBytes *
            // 2, so it equals the value the camera offered.
            string talkConfig = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><body><TalkConfig version=\"1.1\">" +
                "<channelId>0</channelId><duplex>" + _duplex + "</duplex><audioStreamMode>" + _audioStreamMode + "</audioStreamMode>" +
                "<audioConfig>" +
                (_priority != null ? "<priority>" + _priority + "</priority>" : "") +
                "<audioType>adpcm</audioType>" +
                $"<sampleRate>{_sampleRate}</sampleRate>" +
                "<samplePrecision>16</samplePrecision>" +
                $"<lengthPerEncoder>{_blockDataBytes * 2}</lengthPerEncoder>" +
                "<soundTrack>mono</soundTrack></audioConfig></TalkConfig></body>";
            num = _msgNum++;
            SendFrame(MsgTalkConfig, num, ClassModern, 0x0000, ExtensionXml(false), talkConfig, null);
            var r5 = WaitFor(MsgTalkConfig, num, "TalkConfig");
            if (r5.ResponseCode == 422)
            {
                // A previous session was left open — reset once and try again.
                SendTalkReset(true);
                // Only one retry is made; a second failure falls through to the code check below.
                num = _msgNum++;
                SendFrame(MsgTalkConfig, num, ClassModern, 0x0000, ExtensionXml(false), talkConfig, null);
                r5 = WaitFor(MsgTalkConfig, num, "TalkConfig (retry)");
            }
            // Any code other than 200 after the optional retry aborts OnStart with an exception.
            if (r5.ResponseCode != 200)
                throw new ApplicationException($"Reolink talk: camera rejected the talk config (code {r5.ResponseCode}).");
        }

        #endregion

        #region Audio path (capture thread) and send/drain threads

        protected override void OnAudioAvailable(DataAvailableEventArgs e)
        {
            try
            {
                lock (_lock)
                {
                    // Audio that arrives before OnStart finishes, or after OnStop clears _ready,
                    // is dropped.
                    if (!_ready || _pacer == null)
                        return;
                    ReadOnlySpan<byte> pcm = ResampleAudio(e);
                    if (pcm.IsEmpty)
                        return;
                    // New PCM is appended behind the unencoded bytes kept from earlier callbacks.
                    EnsureBufferCapacity(ref _pcmBuffer, _pcmLen, pcm.Length);
                    pcm.CopyTo(_pcmBuffer.AsSpan(_pcmLen));
                    _pcmLen += pcm.Length;

                    int blockBytes = _samplesPerBlock * 2; // PCM bytes per ADPCM block
                    int consumed = 0;
                    // Only whole blocks are cut off and queued. For example, with 2050-byte blocks
                    // and 5000 bytes held, two blocks are sent and 900 bytes remain.
                    while (_pcmLen - consumed >= blockBytes)
                    {
                        // Views the block's bytes as 16-bit samples without copying them.
                        var blockSamples = MemoryMarshal.Cast<byte, short>(
                            _pcmBuffer.AsSpan(consumed, blockBytes));
                        _pacer?.Enqueue(BuildBcMediaAdpcm(blockSamples));
                        consumed += blockBytes;
                    }
                    if (consumed > 0)
                    {
                        // The leftover is moved to the start of the buffer so the next callback
                        // appends directly behind it.
                        int leftover = _pcmLen - consumed;
                        if (leftover > 0)
                            _pcmBuffer.AsSpan(consumed, leftover).CopyTo(_pcmBuffer.AsSpan());
                        _pcmLen = leftover;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any encode failure ends the whole session.
                Logger.LogException(ex, "Reolink talk: encode failed.");
                Dispose();
            }
        }

        private byte[] BuildBcMediaAdpcm(ReadOnlySpan<short> samples)
        {
            // A block is 4 header bytes plus the data bytes, and the frame is padded to a multiple
            // of 8. With 512 data bytes: block 516, pad 4, frame 12 + 516 + 4 = 532 bytes; both
            // length fields hold 520 and the field at offset 10 holds 256.
            int blockSize = _blockDataBytes + 4;
            int pad = (8 - blockSize % 8) % 8;
            var frame = new byte[12 + blockSize + pad];
            BinaryPrimitives.WriteUInt32LittleEndian(frame, 0x62773130); // "01wb"
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), (ushort)(blockSize + 4));
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), (ushort)(blockSize + 4));
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(8), 0x100);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(10), (ushort)(_blockDataBytes / 2));
            // The encoder fills exactly blockSize bytes after the 12-byte media header; the pad
            // bytes stay zero.
            _adpcm.EncodeBlock(samples, frame.AsSpan(12, blockSize));
            return frame;
        }

        private void SendTalkFrame(byte[] bcMediaPayload)
        {
            // Media bytes go out as a binary payload, which SendFrame never encrypts, together
            // with the binaryData extension.
            SendFrame(MsgTalk, _talkMsgNum, ClassModern, 0x0000, ExtensionXml(true), null, bcMediaPayload);
        }

        /// <summary>
        /// Reads frames until stopped, answering keep-alives and discarding everything else.
        /// Closing the stream in OnStop makes the blocked read throw; because _ready is already
        /// false by then, that exit stays silent, while a failure during talk reports an error and
        /// disposes.
        /// </summary>
        private void DrainLoop()
        {
            try
            {
                while (_drainRunning && _stream != null)
                {
                    var frame = ReadFrame();
                    if (frame.MsgId == MsgKeepAlive)
                        ReplyKeepAlive(frame);
                }
            }
            catch (Exception e)
            {
                if (_ready)
                {
                    Logger.LogDebug("Reolink talk: connection closed: " + e.Message);
                    RaiseTalkError("The Reolink camera closed the talk connection.");
                    Dispose();
                }
            }
        }

        #endregion

        #region Teardown

        protected override void OnStop()
        {
            // Cleared first so that new audio and drain-thread errors are ignored during teardown.
            _ready = false;
            // The pacer is disposed before the reset is sent, so no talk frame follows the reset.
            _pacer?.Dispose();
            _pacer = null;
            try
            {
                if (_stream != null && _client is { Connected: true })
                    SendTalkReset(false); // best effort — no reply expected during teardown
            }
            catch { /* best effort */ }
            // Closing the stream after _drainRunning is cleared unblocks the drain thread's
            // pending read.
            _drainRunning = false;
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
            _stream = null;
            _client = null;
            _adpcm = null;
            // Dropping the buffered PCM keeps a later start from encoding stale samples.
            _pcmLen = 0;
            Logger.LogMessage("Reolink talk stopped.");
        }

        /// <summary>
        /// Waiting is only valid before the drain thread starts; after that, the reply would be
        /// consumed by the drain thread instead.
        /// </summary>
        private void SendTalkReset(bool waitForReply = true)
        {
            ushort num = _msgNum++;
            SendFrame(MsgTalkReset, num, ClassModern, 0x0000, ExtensionXml(false), null, null);
            if (waitForReply)
                WaitFor(MsgTalkReset, num, "TalkReset");
        }

        #endregion

        #region Framing

        /// <summary>
        /// Builds one complete frame and writes it with a single call. Extension and XML payloads
        /// are encrypted, a binary payload is sent as is, and an XML payload wins when both are
        /// given. The length at offset 8 covers extension plus body; the 24-byte form adds the
        /// extension length at offset 20 so the receiver can split the two.
        /// </summary>
        private void SendFrame(uint msgId, ushort msgNum, ushort cls, ushort responseCode,
                               string extXml, string payloadXml, byte[] binaryPayload)
        {
            bool isLoginMsg = msgId == MsgLogin;
            byte[] ext = extXml != null ? Encrypt(Encoding.UTF8.GetBytes(extXml), isLoginMsg) : Array.Empty<byte>();
            byte[] body = payloadXml != null
                ? Encrypt(Encoding.UTF8.GetBytes(payloadXml), isLoginMsg)
                : (binaryPayload ?? Array.Empty<byte>());
            // Class zero is handled like ClassModern, matching ReadFrame.
            bool modern = cls == ClassModern || cls == 0x0000;
            int headerSize = modern ? 24 : 20;
            var frame = new byte[headerSize + ext.Length + body.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frame, Magic);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), msgId);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), (uint)(ext.Length + body.Length));
            frame[12] = 0; // enc_offset
            frame[13] = 0; // byte 13 (0 on send, ignored on receive)
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(14), msgNum);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(16), responseCode);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(18), cls);
            if (modern)
                BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(20), (uint)ext.Length);
            ext.CopyTo(frame, headerSize);
            body.CopyTo(frame, headerSize + ext.Length);

            lock (_writeLock)
            {
                // The field is read once inside the lock; after teardown clears it, sends fail
                // with IOException.
                var stream = _stream ?? throw new IOException("Reolink talk: connection is closed.");
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Reads the 20-byte fixed header, then the 4-byte extension length only for ClassModern or
        /// class zero, then the body. Header bytes 12 and 13 are not used.
        /// </summary>
        private BcFrame ReadFrame()
        {
            Span<byte> header = stackalloc byte[20];
            ReadExactly(header);
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
            if (magic != Magic && magic != MagicRev)
                throw new InvalidDataException($"Reolink talk: lost protocol sync (magic 0x{magic:x8}).");
            uint msgId = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4));
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8));
            ushort msgNum = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(14));
            ushort respCode = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(16));
            ushort cls = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(18));
            uint extLen = 0;
            if (cls == ClassModern || cls == 0x0000)
            {
                Span<byte> ext4 = stackalloc byte[4];
                ReadExactly(ext4);
                extLen = BinaryPrimitives.ReadUInt32LittleEndian(ext4);
            }
            // Lengths above 16 MiB are refused before any allocation, and the extension length may
            // not exceed the body length; either failure throws and ends the caller's read.
            if (len > 16 * 1024 * 1024)
                throw new InvalidDataException($"Reolink talk: implausible message size {len}.");
            if (extLen > len)
                throw new InvalidDataException("Reolink talk: extension offset beyond message body.");
            var data = new byte[len];
            ReadExactly(data);
            // The body is split at extLen into extension and payload; neither part is decrypted
            // here.
            return new BcFrame(msgId, msgNum, respCode, cls, data.AsSpan(0, (int)extLen).ToArray(),
                data.AsSpan((int)extLen).ToArray());
        }

        /// <summary>
        /// Reads at most 64 frames looking for the given id and number. Keep-alives met on the way
        /// are answered, and any other frame is logged and dropped.
        /// </summary>
        private BcFrame WaitFor(uint msgId, ushort msgNum, string what)
        {
            for (int i = 0; i < 64; i++)
            {
                var frame = ReadFrame();
                if (frame.MsgId == msgId && frame.MsgNum == msgNum)
                    return frame;
                if (frame.MsgId == MsgKeepAlive)
                    ReplyKeepAlive(frame);
                else
                    Logger.LogDebug($"Reolink talk: ignoring message {frame.MsgId} (num {frame.MsgNum}) while waiting for {what}.");
            }
            // Running through 64 unrelated frames counts as no reply, even if frames were still
            // arriving.
            throw new ApplicationException("Reolink talk: no reply to " + what + ".");
        }

        private void ReplyKeepAlive(BcFrame frame)
        {
            // The reply echoes the request's message number with response code 200 and no body.
            SendFrame(MsgKeepAlive, frame.MsgNum, ClassModern, 200, null, null, null);
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked for. A read of zero bytes,
        /// or a stream already cleared, is reported as the camera closing the connection.
        /// </summary>
        private void ReadExactly(Span<byte> buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream?.Read(buffer.Slice(read)) ?? 0;
                if (n <= 0)
                    throw new EndOfStreamException("Reolink talk: connection closed by camera.");
                read += n;
            }
        }

        /// <summary>
        /// The binaryData element is added only for talk media frames.
        /// </summary>
        private static string ExtensionXml(bool binaryData) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Extension version=\"1.1\">" +
            (binaryData ? "<binaryData>1</binaryData>" : "") + "<channelId>0</channelId></Extension>";

        /// <summary>
        /// Decodes the bytes as UTF-8 and rewraps any parse error as InvalidDataException that
        /// names the message.
        /// </summary>
        private static XDocument ParseXml(byte[] data, string what)
        {
            try
            {
                return XDocument.Parse(Encoding.UTF8.GetString(data));
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"Reolink talk: unparseable {what} XML from camera ({ex.Message}).");
            }
        }

        /// <summary>
        /// Keeps 31 of the 32 upper-case hex characters of the MD5 digest.
        /// </summary>
        private static string Md5Trunc31(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).Substring(0, 31);
        }

        #endregion

        #region Encryption (BC encryption modes: none / XOR / AES-128-CFB)

        // Placeholder: set to the BC XOR key.
        private static readonly byte[] BcXorKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Shared by every AES call; AesCfb clones it, so the array itself is never changed.
        /// </summary>
        private static readonly byte[] AesIv = Encoding.ASCII.GetBytes("0123456789abcdef");

        /// <summary>
        /// Login messages in AES mode are XOR-encoded instead. Decrypt has no such exception.
        /// </summary>
        private byte[] Encrypt(byte[] data, bool isLoginMsg)
        {
            var mode = isLoginMsg && _crypto == CryptoMode.Aes ? CryptoMode.BcXor : _crypto;
            return mode switch
            {
                CryptoMode.None => data,
                CryptoMode.BcXor => BcXor(data),
                _ => AesCfb(data, encrypt: true)
            };
        }

        private byte[] Decrypt(byte[] data)
        {
            return _crypto switch
            {
                CryptoMode.None => data,
                CryptoMode.BcXor => BcXor(data),
                _ => AesCfb(data, encrypt: false)
            };
        }

        /// <summary>
        /// With the default offset of 0, the key index is i % 8 and the extra XOR with the offset
        /// byte is zero. Because XOR is its own inverse, the same call both encodes and decodes.
        /// </summary>
        private static byte[] BcXor(byte[] data, uint offset = 0)
        {
            var result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                result[i] = (byte)(data[i] ^ BcXorKey[(offset + (uint)i) % 8] ^ (byte)offset);
            return result;
        }

        // CFB with 16-byte segments; the 16-byte IV is the fixed "0123456789abcdef"
        // (consumed unmodified as the segment feedback).
        private byte[] AesCfb(byte[] data, bool encrypt)
        {
            // ECB without padding is used only to encrypt the feedback block into keystream, which
            // builds CFB by hand; the same encryptor therefore serves for decryption too.
            using var aes = Aes.Create();
            aes.Key = _aesKey;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var enc = aes.CreateEncryptor();

            var result = new byte[data.Length];
            var feedback = (byte[])AesIv.Clone();
            var keystream = new byte[16];
            for (int i = 0; i < data.Length; i += 16)
            {
                enc.TransformBlock(feedback, 0, 16, keystream, 0);
                int take = Math.Min(16, data.Length - i);
                for (int j = 0; j < take; j++)
                    result[i + j] = (byte)(data[i + j] ^ keystream[j]);
                // The feedback is the last full ciphertext block: the output when encrypting, the
                // input when decrypting. A short final block needs no feedback because it ends the
                // loop.
                if (take == 16)
                    Array.Copy(encrypt ? result : data, i, feedback, 0, 16);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// One received frame, with its extension and payload still in wire form.
        /// </summary>
        private readonly record struct BcFrame(uint MsgId, ushort MsgNum, ushort ResponseCode, ushort Class,
                                               byte[] Extension, byte[] Payload);

        /// <summary>
        /// Chosen from the login negotiation type: 0 gives None, 1 gives BcXor, and 2 or 0x12 give
        /// Aes.
        /// </summary>
        private enum CryptoMode
        {
            None,
            BcXor,
            Aes
        }
    }
}
