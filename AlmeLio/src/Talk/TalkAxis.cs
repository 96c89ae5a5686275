/*
 * Sends talk audio to an Axis-style camera by opening a raw TCP connection and writing a
 * hand-built HTTP/1.0 POST header with Basic authorization. The base class then feeds encoded
 * packets into the open stream. Audio is mu-law encoded, and the codec lives from OnStart until
 * OnStopExtra.
 */
using AlmeLio.Sources.Audio.codecs;
using AlmeLio.Utilities;
using NAudio.Wave;
using System;
using System.Net.Sockets;
using System.Text;

namespace AlmeLio.Talk
{
    internal class TalkAxis : HttpStreamTalkBase
    {
        private readonly int _port;
        private readonly string _server;
        private readonly string _username;
        private readonly string _password;
        private MuLawChatCodec _muLawCodec;

        public TalkAxis(string server, int port, string username, string password, ITalkSource audioSource, AlmeLio.Objects.Camera cam) : base(audioSource, cam)
        {
            _server = server;
            _port = port;
            _username = username;
            _password = password;
        }

        protected override int PacketSize => 240;

        protected override int Encode(ReadOnlySpan<byte> pcm, Span<byte> dest)
        {
            _muLawCodec.Encode(pcm, dest);
            // Returns the full destination length as the byte count, regardless of what the codec
            // wrote.
            return dest.Length;
        }

        protected override void OnStart()
        {
            _muLawCodec = new MuLawChatCodec();

            var connectString =
                $"POST /axis-cgi/audio/transmit.cgi HTTP/1.0\r\n" +
                $"Content-Type: audio/basic\r\n" +
                $"Content-Length: 9999999\r\n" +
                $"Connection: Keep-Alive\r\n" +
                $"Cache-Control: no-cache\r\n";

            var authInfo = $"{_username}:{_password}";
            // Basic authorization is the Base64 of "user:password" in ASCII. The blank line that
            // ends the header must follow it before any audio bytes are written.
            connectString += $"Authorization: Basic {Convert.ToBase64String(Encoding.ASCII.GetBytes(authInfo))}\r\n\r\n";

            _client = Connect(_server, _port, 5000);
            _avstream = _client.GetStream();

            var httpRequest = Encoding.ASCII.GetBytes(connectString);
            _avstream.Write(httpRequest, 0, httpRequest.Length);
        }

        protected override void OnStopExtra()
        {
            // Null-conditional so stopping works even if OnStart never created the codec.
            _muLawCodec?.Dispose();
            _muLawCodec = null;
        }
    }
}
