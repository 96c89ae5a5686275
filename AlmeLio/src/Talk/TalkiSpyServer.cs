/*
 * Streams talk-back audio to a TCP server: OnStart opens the connection and writes a fixed ASCII
 * header, and the base class then passes PCM through Encode, which A-law compresses it.
 */
using System;
using System.Net.Sockets;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio.codecs;

namespace AlmeLio.Talk
{
    class TalkiSpyServer : HttpStreamTalkBase
    {
        private readonly int _port;
        private readonly string _server;
        private const string Hdr = "TALK";

        public TalkiSpyServer(string server, int port, ITalkSource audioSource, Objects.Camera cam) : base(audioSource, cam, null)
        {
            _server = server;
            _port = port;
        }
        protected override int PacketSize => 0;
        protected override bool FlushAfterWrite => true;

        protected override int Encode(ReadOnlySpan<byte> pcm, Span<byte> dest)
        {
            ALawEncoder.ALawEncode(pcm, dest);
            // Reports the whole destination span as written, so the caller must size dest to
            // exactly the encoded output.
            return dest.Length;
        }

        protected override void OnStart()
        {
            _client = Connect(_server, _port, 5000);
            _avstream = _client.GetStream();
            // The header goes out before any audio bytes reach the stream.
            var headerBytes = System.Text.Encoding.ASCII.GetBytes(Hdr);
            _avstream.Write(headerBytes, 0, headerBytes.Length);
        }

    }
}
