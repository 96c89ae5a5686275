using System;
using System.Buffers.Binary;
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
                payload[i] = alaw ? LinearToALaw(_packetSamples[i]) : LinearToMuLaw(_packetSamples[i]);
            _pc.SendAudio(SamplesPerPacket, payload);
        }

        /// <summary>ITU-T G.711 A-law of one 16-bit sample.</summary>
        private static byte LinearToALaw(short sample)
        {
            int pcm = sample >> 3; // 13-bit magnitude range
            int mask;
            if (pcm >= 0)
                mask = 0xD5;
            else
            {
                mask = 0x55;
                pcm = -pcm - 1;
            }
            int segment = 0;
            for (int limit = 0x1F; segment < 8 && pcm > limit; limit = (limit << 1) | 1)
                segment++;
            if (segment >= 8)
                return (byte)(0x7F ^ mask);
            int value = segment << 4;
            value |= segment < 2 ? (pcm >> 1) & 0x0F : (pcm >> segment) & 0x0F;
            return (byte)(value ^ mask);
        }

        /// <summary>ITU-T G.711 mu-law of one 16-bit sample.</summary>
        private static byte LinearToMuLaw(short sample)
        {
            const int bias = 0x84;
            int pcm = sample;
            int mask = 0xFF;
            if (pcm < 0)
            {
                pcm = -pcm;
                mask = 0x7F;
            }
            pcm = Math.Min(pcm, 32635) + bias;
            int segment = 0;
            for (int v = pcm >> 7; v > 1 && segment < 7; v >>= 1)
                segment++;
            int value = (segment << 4) | ((pcm >> (segment + 3)) & 0x0F);
            return (byte)(value ^ mask);
        }
    }
}
