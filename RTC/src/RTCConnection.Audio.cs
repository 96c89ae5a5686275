using System;
using System.Buffers.Binary;
using NAudio.Codecs;
using SIPSorceryMedia.Abstractions;

namespace RTC
{
    public partial class RTCConnection
    {
        // G.711 runs at 8 kHz; each packet carries 20 ms.
        private const int G711Rate = 8000;
        private const int SamplesPerPacket = 160;

        // Gain of the viewer's sound while it is ducked (about -12 dB).
        private const float DuckGain = 0.25f;

        private readonly object _audioLock = new object();
        private readonly int _audioSampleRate;
        private readonly int _audioChannels;
        private readonly short[] _packetSamples = new short[SamplesPerPacket];
        private int _packetFill;
        private double _resamplePosition;
        private int _audioFormat = -1;
        private long _duckUntil;

        /// <summary>
        /// Sends sound to the viewer: 16-bit little-endian PCM at the connection's sample rate and
        /// channel count. It is mixed to mono, resampled to 8 kHz and sent as G.711 in 20 ms
        /// packets; while ducked it is sent quieter.
        /// </summary>
        public void AddAudioSamples(ReadOnlySpan<byte> samples)
        {
            if (_closed == 1 || _audioFormat < 0)
                return;

            int frameBytes = 2 * _audioChannels;
            int frames = samples.Length / frameBytes;
            double step = (double)_audioSampleRate / G711Rate;
            lock (_audioLock)
            {
                float gain = Environment.TickCount64 < _duckUntil ? DuckGain : 1f;
                // Nearest-sample resampling: the position runs through the input at the ratio of
                // the two rates and carries over to the next call.
                for (; _resamplePosition < frames; _resamplePosition += step)
                {
                    int frame = (int)_resamplePosition;
                    int sum = 0;
                    for (int c = 0; c < _audioChannels; c++)
                        sum += BinaryPrimitives.ReadInt16LittleEndian(samples.Slice(frame * frameBytes + 2 * c, 2));
                    _packetSamples[_packetFill++] = (short)Math.Clamp(sum / _audioChannels * gain, short.MinValue, short.MaxValue);
                    if (_packetFill == SamplesPerPacket)
                    {
                        SendAudioPacket();
                        _packetFill = 0;
                    }
                }
                _resamplePosition -= frames;
            }
        }

        /// <summary>
        /// Lowers the viewer's sound for the next ms milliseconds, so a viewer who is talking does
        /// not hear the camera's sound of their own voice; each call renews the window.
        /// </summary>
        public void DuckAudioDownlink(int ms)
        {
            _duckUntil = Environment.TickCount64 + Math.Max(0, ms);
        }

        private void SendAudioPacket()
        {
            var payload = new byte[SamplesPerPacket];
            bool alaw = _audioFormat == (int)SDPWellKnownMediaFormatsEnum.PCMA;
            for (int i = 0; i < SamplesPerPacket; i++)
                payload[i] = alaw ? ALawEncoder.LinearToALawSample(_packetSamples[i]) : MuLawEncoder.LinearToMuLawSample(_packetSamples[i]);
            _pc.SendAudio(SamplesPerPacket, payload);
        }
    }
}
