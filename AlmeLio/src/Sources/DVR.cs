/*
 * Relays a video stream from a networked recorder to a local named pipe. Start queues Connect on a
 * background task. Connect creates a single-instance pipe server, waits for a client, opens a TCP
 * connection and sends the login bytes for the configured DVRModel. Each login fills a
 * fixed-layout struct or byte array, copies the shortened ASCII user name and password into it,
 * marshals it to bytes and exchanges it over the shared _stream; some logins read and check
 * replies. After login, Connect copies TCP reads into the pipe until the peer closes, the socket
 * drops, or Stop sets _abort and signals _cancelEvent. Each run closes its own event and clears
 * the field, so Start creates a new one before every run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio;
using AlmeLio.Utilities;
using AlmeLio.Enums;

namespace AlmeLio.Sources
{
    public class DVR
    {
        /// <summary>
        /// Login packet for the MobilePort model, marshaled by StructToBytes in field order with no
        /// padding: 4+4+2+2+32+20+2+2 = 68 bytes, the size ConnectViaMobile checks before sending.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct QSeeLoginMobile
        {
            /// <summary>
            /// Set through IPAddress.HostToNetworkOrder in ConnectViaMobile, so it goes out
            /// big-endian; val2 and val5 are left at zero.
            /// </summary>
            public int val1;
            public int val2;
            public Int16 val3;
            public Int16 val4;
            /// <summary>
            /// ByValArray fields are copied inline as exactly SizeConst bytes, so each array is
            /// given that length before marshaling; the user name fills the leading bytes and the
            /// rest stay zero.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] pass;
            public Int16 ch;
            public Int16 val5;
        };

        /// <summary>
        /// Login packet for the MediaPort models: 47 + 8 + 26 + 6 + 420 = 507 bytes, all byte
        /// arrays, so byte order depends only on how ConnectViaMedia fills them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct QSeeLoginMedia
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 47)]
            public byte[] valc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
            public byte[] vals;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 420)]
            public byte[] filler;
        };

        /// <summary>
        /// Also 507 bytes, but with a 24-byte gap between user name and password and a 422-byte
        /// tail, so the password starts at offset 79 instead of 81.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SwannLoginMedia
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 47)]
            public byte[] valc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] vals;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 422)]
            public byte[] filler;
        };

        /// <summary>
        /// 40 + 8 + 24 + 6 + 422 = 500 bytes, sent by ConnectDvr9106; Login routes two models
        /// there, while the DVR9106 model itself sends no login.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Dvr9106
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] vala;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] valb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 422)]
            public byte[] filler;
        };

        /// <summary>
        /// 20 + 32 + 32 + 4 = 88 bytes; user name and password each get 32 bytes, so longer
        /// credentials fit than in the 507-byte layouts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SwannDVR8
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] valc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] filler;
        };

        /// <summary>
        /// 60 + 4 + 28 + 6 + 18 = 116 bytes; only 4 bytes hold the user name, so Shorten cuts
        /// longer names to their first four characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DVR8104MobileLogin
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] vala;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            public byte[] valb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public byte[] filler;
        };

        /// <summary>
        /// 32 + 8 + 28 + 6 + 30 + 8 + 32 = 144 bytes, with a separate 8-byte host field that
        /// ConnectQt504 fills with a fixed ASCII string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct QSee504Login
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] vala;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            public byte[] valb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] valc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] host;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] filler;
        };

        /// <summary>
        /// Same layout as DVR8104MobileLogin except for a 24-byte middle gap, so it is 112 bytes
        /// and the password sits four bytes earlier.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct VisionariLogin
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] vala;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] valb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] pass;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public byte[] filler;
        };

        /// <summary>
        /// 18 + 20 + 20 = 58 bytes, sent by ConnectMEYE after its first request has been answered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct mEye
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public byte[] valc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] user;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] pass;
        };

        /// <summary>
        /// Used as a bit index (1 &lt;&lt; _channel) in several logins and written as a plain
        /// number in others.
        /// </summary>
        private readonly int _channel;
        private readonly string _hostname;
        private readonly DVRModel _model;
        /// <summary>
        /// Copied as ASCII into fixed fields; a null password or user name makes Shorten throw when
        /// Login runs.
        /// </summary>
        private readonly string _password;
        /// <summary>
        /// Name of the single-instance pipe server that Connect creates and writes the stream into.
        /// </summary>
        private readonly string _pipename;
        private readonly int _port;
        private readonly string _username;
        /// <summary>
        /// volatile because Stop sets it on the caller's thread while Connect reads it on the pool
        /// thread running the relay.
        /// </summary>
        private volatile bool _abort;
        /// <summary>
        /// Shared by every login method and the relay loop through ReadBytes and WriteBytes; it
        /// exists only between the TCP connect in Connect and its finally block.
        /// </summary>
        private NetworkStream _stream;
        private TcpClient _tcp;
        /// <summary>
        /// Per-run cancel signal: Connect captures the current instance, closes it when done and
        /// sets the field to null only if it still holds that same instance.
        /// </summary>
        private ManualResetEvent _cancelEvent = new ManualResetEvent(false);
        /// <summary>
        /// Tail of a chain of continuations; each Start appends one Connect, so runs never overlap.
        /// </summary>
        private Task _task;

        /// <summary>
        /// Example: model Qt504 with port omitted gives _port 6036; any nonzero port is kept as
        /// given.
        /// </summary>
        public DVR(string hostname, string pipename, string username, string password, DVRModel model, int channel, int port = 0)
        {
            _hostname = hostname;
            _username = username;
            _password = password;
            _model = model;
            _channel = channel;
            if (port == 0)
                port = DefaultPort(model);
            _port = port;
            _pipename = pipename;
        }

        /// <summary>
        /// False before the TCP connection exists and after Connect clears _tcp;
        /// TcpClient.Connected reflects the socket state as of its last operation.
        /// </summary>
        public bool Running => _tcp != null && _tcp.Connected;

        /// <summary>
        /// Models with no case here, such as MobilePort, fall through to 18600; mEye uses 80,
        /// matching the HTTP-style request its login starts with.
        /// </summary>
        public int DefaultPort(DVRModel model)
        {
            switch (model)
            {
                case DVRModel.MediaPort:
                case DVRModel.MediaPortWithHeader:
                case DVRModel.DVR9106:
                case DVRModel.CnmClassic:
                case DVRModel.SwannMedia:
                case DVRModel.SwannDVR8:
                    return 9000;
                case DVRModel.Qt504:
                    return 6036;
                case DVRModel.DVR8104Mobile:
                    return 8888;
                case DVRModel.Visionari:
                    return 1115;
                case DVRModel.Talos:
                    return 8200;
                case DVRModel.mEye:
                    return 80;
            }
            return 18600;
        }

        /// <summary>
        /// Runs on a pool thread queued by Start. The local copy of _cancelEvent keeps this run
        /// bound to its own event even if Start replaces the field meanwhile.
        /// </summary>
        private void Connect()
        {
            var cancelEvent = _cancelEvent;
            Logger.LogDebug("creating pipe " + _pipename);
            // With at most one server instance, another Connect using the same pipe name cannot
            // create its pipe until this one is disposed.
            using (var p = new NamedPipeServerStream(_pipename, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                try
                {
                    // The check after this wait catches an abort or a signalled event, so no TCP
                    // connection is opened once Stop has run.
                    p.WaitForConnectionEx(cancelEvent);
                    if (_abort || cancelEvent.WaitOne(0))
                        throw new Exception("Aborted DVR connection");
                    // The 5-second ReceiveTimeout bounds every ReadBytes in the logins and the
                    // relay, and a silent recorder makes Read throw. The 1 MB buffer size is also
                    // the largest reply length ConnectViaMobile accepts.
                    _tcp = new TcpClient(_hostname, _port) { NoDelay = true, ReceiveTimeout = 5000, SendTimeout = 2000, ReceiveBufferSize = 1048576 };
                    _stream = _tcp.GetStream();
                    // A failed login throws, so the relay loop is skipped and the pipe is closed
                    // without receiving data.
                    Login();
                    byte[] b;

                    // Each pass forwards whatever one Read returned, up to 2048 bytes, unchanged;
                    // no framing is applied after login.
                    do
                    {
                        // A read that returns zero bytes means the peer closed the connection,
                        // so the relay ends.
                        int i = ReadBytes(2048, out b);
                        if (i > 0)
                            p.Write(b, 0, i);
                        else
                            break;
                    } while (_tcp.Connected && !_abort && !cancelEvent.WaitOne(0));
                }
                catch (Exception ex)
                {
                    // Receive timeouts, failed logins, the abort exception above and a pipe client
                    // that has gone away (making Write throw) all end up here.
                    Logger.LogException(ex);
                    // The stream is disposed here; the TcpClient is closed in finally and its
                    // reference cleared after the pipe is closed.
                    _stream?.Dispose();
                }
                finally
                {
                    Logger.LogDebug("closing pipe " + _pipename);
                    _stream?.Dispose();
                    _tcp?.Close();
                    cancelEvent?.Close();
                    // If Start has already installed a newer event, that one is left in place and
                    // only this run's closed event is dropped.
                    Interlocked.CompareExchange(ref _cancelEvent, null, cancelEvent);
                }
            }
            // Set outside the using block, after the pipe has been disposed; Running is false from
            // here on.
            _tcp = null;
        }

        /// <summary>
        /// Calling Start while a run is active does not start a second relay at once; the new
        /// Connect only begins after the queued one returns.
        /// </summary>
        public void Start()
        {
            // Reset before the continuation is queued, because Connect throws right after the pipe
            // wait if _abort is still set from an earlier Stop.
            _abort = false;
            // Replaces the event that the previous Connect closes and sets to null.
            _cancelEvent = new ManualResetEvent(false);
            // Runs after the previous relay, if any, has released the pipe.
            _task = (_task ?? Task.CompletedTask).ContinueWith(_ =>
            {
                Connect();
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Signals the current run once; repeated calls do nothing until Start clears _abort. The
        /// relay checks between reads, so stopping can wait for a Read that blocks up to the
        /// 5-second receive timeout.
        /// </summary>
        public void Stop()
        {
            if (!_abort)
            {
                _abort = true;
                // Null-conditional because a finished Connect sets the field to null.
                _cancelEvent?.Set();
            }
        }

        /// <summary>
        /// Picks the login exchange for _model; each login writes through _stream, and it returns
        /// normally only when relaying may begin. DVR9106 and models without a case send nothing
        /// and relay at once.
        /// </summary>
        private void Login()
        {
            switch (_model)
            {
                default:
                    return;
                case DVRModel.MobilePort:
                    ConnectViaMobile();
                    break;
                case DVRModel.MediaPort:
                case DVRModel.MediaPortWithHeader:
                    ConnectViaMedia();
                    break;
                case DVRModel.Qt504:
                    ConnectQt504();
                    break;
                case DVRModel.DVR8104Mobile:
                    ConnectDvr8104ViaMobile();
                    break;
                case DVRModel.CnmClassic:
                case DVRModel.Talos:
                    ConnectDvr9106();
                    break;
                case DVRModel.Visionari:
                    ConnectVisionari();
                    break;
                case DVRModel.SwannMedia:
                    ConnectSwannViaMedia();
                    break;
                case DVRModel.SwannDVR8:
                    ConnectSwannDVR8();
                    break;
                case DVRModel.mEye:
                    ConnectMEYE();
                    break;
                case DVRModel.DVR9106:
                    break;
            }
        }

        /// <summary>
        /// Sends the 68-byte packet, then reads a length-prefixed reply whose byte 16 must be 1,
        /// and skips two further blocks before returning.
        /// </summary>
        private void ConnectViaMobile()
        {
            byte[] b;
            // HostToNetworkOrder makes each number big-endian on the wire; for example, channel 2
            // is sent as bytes 00 02.
            var val = new QSeeLoginMobile
            {
                val1 = IPAddress.HostToNetworkOrder(64),
                val3 = IPAddress.HostToNetworkOrder((short)10496),
                val4 = IPAddress.HostToNetworkOrder((short)14336),
                ch = IPAddress.HostToNetworkOrder((short)_channel),
                user = new byte[32],
                pass = new byte[20]
            };
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, val.user.Length)).CopyTo(val.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, val.pass.Length)).CopyTo(val.pass, 0);
            var bytesToRead = StructToBytes(val);
            if (bytesToRead.Length != 68)
                throw new Exception("login packet should be 68 bytes");
            WriteBytes(bytesToRead);
            ReadBytes(4, out b);

            // The 4-byte prefix is big-endian; it must be at least 17 so that b[16] exists, and no
            // more than the 1 MB receive buffer.
            var packetlen = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, 0));
            if (packetlen < 17 || packetlen > _tcp.ReceiveBufferSize)
                throw new Exception("invalid packet length " + packetlen);
            // ReadBytes makes a single Read, so this throws whenever fewer than packetlen bytes
            // arrive in that one call.
            if (ReadBytes(packetlen, out b) != packetlen)
                throw new Exception("expected " + packetlen + " bytes");
            if (b[16] != 1)
                throw new Exception("Login failed");
            if (ReadBytes(4, out b) != 4)
                throw new Exception("expected 4 bytes");
            // Only the last byte of this 4-byte header is used as the length, so the block read
            // next is 0 to 255 bytes.
            packetlen = b[3] & 255;
            if (ReadBytes(packetlen, out b) != packetlen)
                throw new Exception("expected " + packetlen + " bytes");
            // These 27 bytes are read and dropped so the relay starts after them.
            if (ReadBytes(27, out b) != 27)
                throw new Exception("expected 27 bytes");
        }

        /// <summary>
        /// Writes the 507-byte packet and reads no reply; the recorder's first bytes go straight
        /// into the relay.
        /// </summary>
        private void ConnectViaMedia()
        {
            var qSeeLoginMedia = new QSeeLoginMedia
            {
                valc = new byte[47],
                user = new byte[8],
                vals = new byte[26],
                pass = new byte[6],
                filler = new byte[420]
            };
            // For MediaPortWithHeader, seven fixed bytes precede the login packet on the same
            // stream.
            if (_model == DVRModel.MediaPortWithHeader)
                // header
                WriteBytes([0, 1, 2, 3, 4, 5, 6]);
            qSeeLoginMedia.valc[10] = 1;
            // Base value plus channel bitmask, big-endian: channel 2 gives 863 + 4 = 867, stored
            // as bytes 03 63 at offsets 14 and 15. The short cast keeps only the low 16 bits of
            // the sum.
            WriteShort(qSeeLoginMedia.valc, 14, IPAddress.HostToNetworkOrder((short)(863 + (1 << _channel))));
            qSeeLoginMedia.valc[30] = 1;
            qSeeLoginMedia.valc[26] = 104;
            qSeeLoginMedia.valc[34] = 16;
            // The bare mask again at offsets 37–38; channel 0 gives 00 01.
            WriteShort(qSeeLoginMedia.valc, 37, IPAddress.HostToNetworkOrder((short)(1 << _channel)));
            qSeeLoginMedia.valc[42] = 1;
            qSeeLoginMedia.valc[46] = 1;
            // A name shorter than the field leaves trailing zero bytes; one of exactly the field
            // length leaves none.
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, qSeeLoginMedia.user.Length)).CopyTo(qSeeLoginMedia.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, qSeeLoginMedia.pass.Length)).CopyTo(qSeeLoginMedia.pass, 0);
            var bytesToRead = StructToBytes(qSeeLoginMedia);
            WriteBytes(bytesToRead);
        }

        /// <summary>
        /// Three writes: the 144-byte login, answered by a 532-byte reply; an 88-byte request
        /// followed by draining its replies; then the first 60 bytes of the same buffer reworked as
        /// a channel request.
        /// </summary>
        private void ConnectQt504()
        {
            var packet = new byte[88];
            byte[] b;
            var qSee504Login = new QSee504Login
            {
                vala = new byte[32],
                user = new byte[8],
                valb = new byte[28],
                pass = new byte[6],
                valc = new byte[30],
                host = new byte[8],
                filler = new byte[32]
            };
            qSee504Login.vala[0] = 49;
            qSee504Login.vala[1] = 49;
            qSee504Login.vala[2] = 49;
            qSee504Login.vala[3] = 49;
            qSee504Login.vala[4] = 136;
            qSee504Login.vala[8] = 1;
            qSee504Login.vala[9] = 1;
            qSee504Login.vala[12] = 255;
            qSee504Login.vala[13] = 255;
            qSee504Login.vala[14] = 255;
            qSee504Login.vala[15] = 255;
            qSee504Login.vala[16] = 4;
            qSee504Login.vala[20] = 120;
            qSee504Login.vala[24] = 3;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, qSee504Login.user.Length)).CopyTo(qSee504Login.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, qSee504Login.pass.Length)).CopyTo(qSee504Login.pass, 0);
            System.Text.Encoding.ASCII.GetBytes("Agent").CopyTo(qSee504Login.host, 0);
            qSee504Login.filler[22] = 80;
            qSee504Login.filler[23] = 86;
            qSee504Login.filler[24] = 192;
            qSee504Login.filler[25] = 8;
            qSee504Login.filler[28] = 4;
            var bytesToRead = StructToBytes(qSee504Login);
            WriteBytes(bytesToRead);
            // The only reply in this exchange whose length is checked; a short Read throws.
            if (ReadBytes(532, out b) != 532)
                throw new Exception("expected 532 bytes");
            // packet is built in place and reused below, so bytes set here stay in the third write
            // unless they are overwritten.
            packet[0] = 49;
            packet[1] = 49;
            packet[2] = 49;
            packet[3] = 49;
            packet[4] = 80;
            packet[8] = 3;
            packet[9] = 4;
            packet[12] = 240;
            packet[13] = 183;
            packet[14] = 61;
            packet[15] = 8;
            packet[16] = 3;
            packet[20] = 64;
            packet[25] = 248;
            packet[32] = 1;
            packet[33] = 248;
            packet[40] = 2;
            packet[41] = 248;
            packet[48] = 3;
            packet[49] = 248;
            packet[56] = 64;
            packet[57] = 248;
            packet[60] = 151;
            packet[61] = 240;
            packet[64] = 65;
            packet[65] = 248;
            WriteBytes(packet);
            // Waits for the first reply, then drains the replies already received; with a 5 s
            // ReceiveTimeout, a silent socket makes this throw instead.
            while (ReadBytes(532, out b) > 0 && _stream.DataAvailable)
            {
            }

            // Only these bytes and the two masks change; bytes 12–16, 25, 32–33, 40–41, 48–49 and
            // 56–57 carry over from the previous request.
            packet[0] = 49;
            packet[1] = 49;
            packet[2] = 49;
            packet[3] = 49;
            packet[4] = 52;
            packet[8] = 1;
            packet[9] = 2;
            packet[20] = 36;
            // Example: channel 1 writes 00 02 at both offsets 36 and 52.
            WriteShort(packet, 36, IPAddress.HostToNetworkOrder((short)(1 << _channel)));
            WriteShort(packet, 52, IPAddress.HostToNetworkOrder((short)(1 << _channel)));
            // Sends only the first 60 of the 88 bytes.
            WriteBytes(packet, 60);
            // Reads up to 124 bytes to consume the reply; the count is not checked.
            ReadBytes(124, out b);
        }

        /// <summary>
        /// Writes the 116-byte packet and reads nothing back.
        /// </summary>
        private void ConnectDvr8104ViaMobile()
        {
            var dvr8104MobileLogin = new DVR8104MobileLogin
            {
                vala = new byte[60],
                user = new byte[4],
                valb = new byte[28],
                pass = new byte[6],
                filler = new byte[18]
            };
            dvr8104MobileLogin.vala[3] = 112;
            dvr8104MobileLogin.vala[4] = 1;
            dvr8104MobileLogin.vala[8] = 40;
            dvr8104MobileLogin.vala[10] = 4;
            dvr8104MobileLogin.vala[12] = 3;
            dvr8104MobileLogin.vala[14] = 7;
            dvr8104MobileLogin.vala[16] = 72;
            dvr8104MobileLogin.vala[18] = 36;
            dvr8104MobileLogin.vala[20] = 32;
            dvr8104MobileLogin.vala[21] = 32;
            dvr8104MobileLogin.vala[22] = 32;
            dvr8104MobileLogin.vala[23] = 33;
            dvr8104MobileLogin.vala[24] = 32;
            dvr8104MobileLogin.vala[25] = 32;
            dvr8104MobileLogin.vala[26] = 32;
            dvr8104MobileLogin.vala[36] = 77;
            dvr8104MobileLogin.vala[37] = 79;
            dvr8104MobileLogin.vala[38] = 66;
            dvr8104MobileLogin.vala[39] = 73;
            dvr8104MobileLogin.vala[40] = 76;
            dvr8104MobileLogin.vala[41] = 69;
            dvr8104MobileLogin.vala[56] = 41;
            dvr8104MobileLogin.vala[58] = 56;
            dvr8104MobileLogin.valb[0] = 110;
            dvr8104MobileLogin.valb[27] = 110;
            dvr8104MobileLogin.filler[10] = 1;
            // The channel is one raw byte here, not a bitmask; the cast keeps its low 8 bits.
            dvr8104MobileLogin.filler[15] = (byte)_channel;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, dvr8104MobileLogin.user.Length)).CopyTo(dvr8104MobileLogin.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, dvr8104MobileLogin.pass.Length)).CopyTo(dvr8104MobileLogin.pass, 0);
            var bytesToRead = StructToBytes(dvr8104MobileLogin);
            WriteBytes(bytesToRead);
        }

        /// <summary>
        /// Sends the 500-byte packet and consumes the reply with two single Reads of up to 8 and
        /// 520 bytes, whose counts are not checked.
        /// </summary>
        private void ConnectDvr9106()
        {
            var dvRx = new Dvr9106
            {
                vala = new byte[40],
                user = new byte[8],
                valb = new byte[24],
                pass = new byte[6],
                filler = new byte[422]
            };
            dvRx.vala[3] = 1;
            dvRx.vala[7] = 3;
            dvRx.vala[8] = 11;
            dvRx.vala[19] = 104;
            dvRx.vala[23] = 1;
            dvRx.vala[27] = 84;
            // Example: channel 3 gives mask 8, stored as 00 08 at offsets 30–31.
            WriteShort(dvRx.vala, 30, IPAddress.HostToNetworkOrder((short)(1 << _channel)));
            dvRx.vala[35] = 1;
            byte[] buf;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, dvRx.user.Length)).CopyTo(dvRx.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, dvRx.pass.Length)).CopyTo(dvRx.pass, 0);
            var bytesToRead = StructToBytes(dvRx);
            WriteBytes(bytesToRead);
            ReadBytes(8, out buf);
            ReadBytes(520, out buf);
        }

        /// <summary>
        /// Same field values as ConnectDvr8104ViaMobile except bytes 20–26 of vala, and valb is
        /// left all zero; nothing is read back.
        /// </summary>
        private void ConnectVisionari()
        {
            var visionariLogin = new VisionariLogin
            {
                vala = new byte[60],
                user = new byte[4],
                valb = new byte[24],
                pass = new byte[6],
                filler = new byte[18]
            };
            visionariLogin.vala[3] = 112;
            visionariLogin.vala[4] = 1;
            visionariLogin.vala[8] = 40;
            visionariLogin.vala[10] = 4;
            visionariLogin.vala[12] = 3;
            visionariLogin.vala[14] = 7;
            visionariLogin.vala[16] = 72;
            visionariLogin.vala[18] = 36;
            visionariLogin.vala[20] = 48;
            visionariLogin.vala[21] = 48;
            visionariLogin.vala[22] = 48;
            visionariLogin.vala[23] = 49;
            visionariLogin.vala[24] = 48;
            visionariLogin.vala[25] = 48;
            visionariLogin.vala[26] = 48;
            visionariLogin.vala[36] = 77;
            visionariLogin.vala[37] = 79;
            visionariLogin.vala[38] = 66;
            visionariLogin.vala[39] = 73;
            visionariLogin.vala[40] = 76;
            visionariLogin.vala[41] = 69;
            visionariLogin.vala[56] = 41;
            visionariLogin.vala[58] = 56;
            visionariLogin.filler[10] = 1;
            visionariLogin.filler[15] = (byte)_channel;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, visionariLogin.user.Length)).CopyTo(visionariLogin.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, visionariLogin.pass.Length)).CopyTo(visionariLogin.pass, 0);
            var bytesToRead = StructToBytes(visionariLogin);
            WriteBytes(bytesToRead);
        }

        /// <summary>
        /// Writes the 507-byte packet, then makes one Read of up to 8 bytes.
        /// </summary>
        private void ConnectSwannViaMedia()
        {
            byte[] b;
            var swannLoginMedia = new SwannLoginMedia
            {
                valc = new byte[47],
                user = new byte[8],
                vals = new byte[24],
                pass = new byte[6],
                filler = new byte[422]
            };
            swannLoginMedia.valc[10] = 1;
            // Base value plus channel number rather than a mask: channels 0 and 1 both give 804,
            // and channel 3 gives 807.
            if (_channel == 1)
                WriteShort(swannLoginMedia.valc, 14, IPAddress.HostToNetworkOrder((short)(804)));
            else
                WriteShort(swannLoginMedia.valc, 14, IPAddress.HostToNetworkOrder((short)(804 + _channel)));
            swannLoginMedia.valc[26] = 104;
            swannLoginMedia.valc[30] = 1;
            swannLoginMedia.valc[34] = 16;
            // The mask at offsets 37–38 still uses the bit form, e.g. channel 3 gives 00 08.
            WriteShort(swannLoginMedia.valc, 37, IPAddress.HostToNetworkOrder((short)(1 << _channel)));
            swannLoginMedia.valc[42] = 1;
            swannLoginMedia.valc[46] = 1;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, swannLoginMedia.user.Length)).CopyTo(swannLoginMedia.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, swannLoginMedia.pass.Length)).CopyTo(swannLoginMedia.pass, 0);
            var bytesToRead = StructToBytes(swannLoginMedia);
            WriteBytes(bytesToRead);
            ReadBytes(8, out b);
        }

        /// <summary>
        /// Sends the 88-byte login, makes one Read of up to 9686 bytes, then sends the 32-byte
        /// channel request.
        /// </summary>
        private void ConnectSwannDVR8()
        {
            var swannDvr8 = new SwannDVR8
            {
                filler = new byte[4],
                pass = new byte[32],
                user = new byte[32],
                valc = new byte[20]
            };
            var packet = new byte[32];
            byte[] buf = new byte[9686];
            swannDvr8.valc[0] = 240;
            swannDvr8.valc[1] = 222;
            swannDvr8.valc[2] = 188;
            swannDvr8.valc[3] = 10;
            swannDvr8.valc[4] = 1;
            swannDvr8.valc[8] = 68;
            swannDvr8.valc[12] = 255;
            swannDvr8.valc[13] = 255;
            swannDvr8.valc[14] = 255;
            swannDvr8.valc[15] = 255;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, swannDvr8.user.Length)).CopyTo(swannDvr8.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, swannDvr8.pass.Length)).CopyTo(swannDvr8.pass, 0);
            packet[0] = 240;
            packet[1] = 222;
            packet[2] = 188;
            packet[3] = 10;
            packet[4] = 3;
            packet[8] = 12;
            // The same big-endian channel number goes into offsets 11, 19 and 23.
            var ch = IPAddress.HostToNetworkOrder((short)_channel);
            WriteShort(packet, 11, ch);
            WriteShort(packet, 19, ch);
            WriteShort(packet, 23, ch);
            packet[28] = 1;
            var bytesToRead = StructToBytes(swannDvr8);
            WriteBytes(bytesToRead);
            // ReadBytes replaces buf with a new array; only the length of the preallocated one
            // matters.
            ReadBytes(buf.Length, out buf);
            WriteBytes(packet);
        }

        /// <summary>
        /// Returns str when it is shorter than len, otherwise its first len characters; a null str
        /// throws. ASCII gives at most one byte per character, so the result fits the field.
        /// </summary>
        private static string Shorten(string str, int len)
        {
            return str.Length < len ? str : str.Substring(0, len);
        }

        /// <summary>
        /// Sends an HTTP-style GET and reads up to 1024 bytes of reply, then sends the 58-byte
        /// login, a channel query and a stream request, reading up to 54 and 22 bytes in between;
        /// no count is checked.
        /// </summary>
        private void ConnectMEYE()
        {
            var meye = new mEye
            {
                valc = new byte[18],
                user = new byte[20],
                pass = new byte[20]
            };
            byte[] getLogin = new byte[43];
            byte[] getCh = new byte[18];
            byte[] getStream = new byte[26];
            byte[] buf = new byte[1024];
            // The request line is 39 characters, so the four bytes set next sit directly after it
            // and end the header block.
            System.Text.Encoding.ASCII.GetBytes("GET /bubble/live?ch=0&stream=0 HTTP/1.1").CopyTo(getLogin, 0);
            getLogin[39] = 13;
            getLogin[40] = 10;
            getLogin[41] = 13;
            getLogin[42] = 10;
            meye.valc[0] = 170;
            meye.valc[4] = 53;
            meye.valc[13] = 44;
            System.Text.Encoding.ASCII.GetBytes(Shorten(_username, meye.user.Length)).CopyTo(meye.user, 0);
            System.Text.Encoding.ASCII.GetBytes(Shorten(_password, meye.pass.Length)).CopyTo(meye.pass, 0);
            getCh[0] = 170;
            getCh[4] = 13;
            getCh[13] = 4;
            getCh[14] = 1;
            getStream[0] = 170;
            getStream[4] = 21;
            getStream[5] = 10;
            // The channel appears only in getStream, at offsets 9–10; the request line's query is
            // fixed.
            var ch = IPAddress.HostToNetworkOrder((short)_channel);
            WriteShort(getStream, 9, ch);
            getStream[14] = 1;
            getStream[18] = 1;
            WriteBytes(getLogin);
            ReadBytes(buf.Length, out buf);
            var bytesToRead = StructToBytes(meye);
            WriteBytes(bytesToRead);
            ReadBytes(54, out buf);
            WriteBytes(getCh);
            ReadBytes(22, out buf);
            WriteBytes(getStream);
        }

        /// <summary>
        /// Stores the low byte at index and the high byte at index + 1. Called with
        /// HostToNetworkOrder values, this gives big-endian bytes on a little-endian host: 867
        /// (0x0363) becomes 03, 63.
        /// </summary>
        private void WriteShort(byte[] arr, int index, short val)
        {
            arr[index + 1] = (byte)(val >> 8);
            arr[index] = (byte)(val & 255);
        }

        /// <summary>
        /// Copies a boxed struct into unmanaged memory and back into a byte array of Marshal.SizeOf
        /// bytes. Every caller allocates each ByValArray field to its SizeConst first.
        /// </summary>
        private byte[] StructToBytes(object str)
        {
            var strSize = Marshal.SizeOf(str);
            var data = new byte[strSize];
            var data1 = Marshal.AllocHGlobal(strSize);
            Marshal.StructureToPtr(str, data1, true);
            Marshal.Copy(data1, data, 0, strSize);
            Marshal.FreeHGlobal(data1);
            return data;
        }

        /// <summary>
        /// One Read of at most count bytes into a fresh array. It may return fewer, returns 0 once
        /// the peer has closed, and throws when the 5-second receive timeout passes.
        /// </summary>
        private int ReadBytes(int count, out byte[] buf)
        {
            buf = new byte[count];
            return _stream.Read(buf, 0, count);
        }

        /// <summary>
        /// len 0 means the whole array; a nonzero len sends only that many leading bytes, as
        /// ConnectQt504 does with 60.
        /// </summary>
        private void WriteBytes(byte[] bytes, int len = 0)
        {
            if (len == 0)
                len = bytes.Length;
            _stream.Write(bytes, 0, len);
        }

        /// <summary>
        /// Renders each byte as "0x" plus two hex digits with no separator: bytes 01 and AB give
        /// "0x010xAB".
        /// </summary>
        private void DumpBufferIn(byte[] buf)
        {
            var res = "";
            for (var n = 0; n < buf.Length; n++)
                res = res + $"0x{buf[n]:X2}";
            Logger.LogDebug("DVR Receive: " + res);
        }

        /// <summary>
        /// Same format as DumpBufferIn, logged with a send prefix.
        /// </summary>
        private void DumpBufferOut(byte[] buf)
        {
            var res = "";
            for (var n = 0; n < buf.Length; n++)
                res = res + $"0x{buf[n]:X2}";
            Logger.LogDebug("DVR Send: " + res);
        }
    }
}
