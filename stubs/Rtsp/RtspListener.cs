// Stand-in for the SharpRTSP package (namespace Rtsp; not served here): an RTSP 1.0 client connection
// over TCP: sends requests and interleaved RTP data, reads responses and interleaved data on a thread.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Rtsp.Messages;

namespace Rtsp
{
    public class RtspTcpTransport : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();

        /// <summary>Connects at once; Connected tells whether that worked.</summary>
        public RtspTcpTransport(string host, int port)
        {
            try
            {
                _client.Connect(host, port);
            }
            catch (SocketException)
            {
            }
        }

        public bool Connected => _client.Connected;

        public Stream GetStream() => _client.GetStream();

        public void Close() => _client.Close();

        public void Dispose() => _client.Dispose();
    }

    public class RtspChunkEventArgs : EventArgs
    {
        public RtspChunkEventArgs(RtspChunk message)
        {
            Message = message;
        }

        public RtspChunk Message { get; }
    }

    public class RtspListener : IDisposable
    {
        private readonly RtspTcpTransport _transport;
        private readonly Stream _stream;
        private readonly object _writeLock = new object();
        private readonly Dictionary<int, RtspRequest> _sent = new();
        private int _cseq;
        private Thread _thread;
        private volatile bool _stopping;

        public RtspListener(RtspTcpTransport transport)
        {
            _transport = transport;
            _stream = transport.GetStream();
        }

        /// <summary>RTSP messages: responses (with their OriginalRequest) and requests from the server.</summary>
        public event EventHandler<RtspChunkEventArgs> MessageReceived;

        /// <summary>Interleaved data (RtspData).</summary>
        public event EventHandler<RtspChunkEventArgs> DataReceived;

        public void Start()
        {
            _stopping = false;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "RTSP listener" };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            _transport.Close();
        }

        /// <summary>Sends a request with the next CSeq; false when the connection is gone.</summary>
        public bool SendMessage(RtspMessage message)
        {
            if (message is not RtspRequest request)
                return false;
            var uri = request.RtspUri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped);
            var sb = new StringBuilder();
            lock (_writeLock)
            {
                request.CSeq = ++_cseq;
                lock (_sent)
                    _sent[request.CSeq] = request;
                sb.Append(request.Method).Append(' ').Append(uri).Append(" RTSP/1.0\r\n");
                foreach (var h in request.Headers)
                    sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                if (request.Data.Length > 0)
                    sb.Append("Content-Length: ").Append(request.Data.Length).Append("\r\n");
                sb.Append("\r\n");
                try
                {
                    var head = Encoding.UTF8.GetBytes(sb.ToString());
                    _stream.Write(head, 0, head.Length);
                    if (request.Data.Length > 0)
                        _stream.Write(request.Data, 0, request.Data.Length);
                    _stream.Flush();
                    return true;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>Sends one interleaved frame on the channel: '$', channel, 16-bit length, data.</summary>
        public void SendData(int channel, byte[] frame)
        {
            var packet = new byte[4 + frame.Length];
            packet[0] = (byte)'$';
            packet[1] = (byte)channel;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)frame.Length);
            frame.CopyTo(packet, 4);
            lock (_writeLock)
            {
                _stream.Write(packet, 0, packet.Length);
                _stream.Flush();
            }
        }

        private void ReadLoop()
        {
            try
            {
                var input = new BufferedStream(_stream);
                while (!_stopping)
                {
                    int first = input.ReadByte();
                    if (first < 0)
                        return;
                    if (first == '$')
                    {
                        var head = new byte[3];
                        input.ReadExactly(head);
                        var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(1))];
                        input.ReadExactly(data);
                        DataReceived?.Invoke(this, new RtspChunkEventArgs(new RtspData { Data = data }));
                        continue;
                    }
                    if (first == '\r' || first == '\n')
                        continue;

                    var message = ReadMessage(input, (char)first + ReadLine(input));
                    if (message != null)
                        MessageReceived?.Invoke(this, new RtspChunkEventArgs(message));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is EndOfStreamException)
            {
                // The connection closed (Stop, or the server hung up).
            }
        }

        private RtspMessage ReadMessage(Stream input, string startLine)
        {
            RtspMessage message;
            var parts = startLine.Split(' ', 3);
            if (startLine.StartsWith("RTSP/", StringComparison.Ordinal))
            {
                int.TryParse(parts.Length > 1 ? parts[1] : "", out int code);
                message = new RtspResponse { ReturnCode = code };
            }
            else
            {
                message = new RtspRequest(parts[0]);
                if (parts.Length > 1 && Uri.TryCreate(parts[1], UriKind.Absolute, out var u))
                    ((RtspRequest)message).RtspUri = u;
            }

            string line;
            while ((line = ReadLine(input)).Length > 0)
                message.AddHeader(line);

            if (message.Headers.TryGetValue("Content-Length", out var len) && int.TryParse(len, out int n) && n > 0)
            {
                var body = new byte[n];
                input.ReadExactly(body);
                message.Data = body;
            }

            if (message is RtspResponse response)
            {
                lock (_sent)
                {
                    if (_sent.Remove(response.CSeq, out var request))
                        response.OriginalRequest = request;
                }
            }
            return message;
        }

        private static string ReadLine(Stream input)
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = input.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                if (b == '\n')
                    break;
                if (b != '\r')
                    bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public void Dispose()
        {
            Stop();
            _transport.Dispose();
        }
    }
}
