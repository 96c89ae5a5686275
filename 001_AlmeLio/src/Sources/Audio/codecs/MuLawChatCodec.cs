using System;
using System.Runtime.InteropServices;
using NAudio.Codecs;
using NAudio.Wave;

namespace AlmeLio.Sources.Audio.codecs;

/// <summary>
/// G.711 mu-law codec for 8 kHz, 16-bit mono PCM: one encoded byte per sample.
/// </summary>
public class MuLawChatCodec : INetworkChatCodec
{
    public string Name => "G.711 mu-law";

    public bool IsAvailable => true;

    public int BitsPerSecond => RecordFormat.SampleRate * 8;

    public WaveFormat RecordFormat { get; } = new WaveFormat(8000, 16, 1);

    /// <summary>
    /// Encodes 16-bit little-endian PCM into dest, which must hold one byte per sample.
    /// </summary>
    public void Encode(ReadOnlySpan<byte> pcm, Span<byte> dest)
    {
        var samples = MemoryMarshal.Cast<byte, short>(pcm);
        if (samples.Length != dest.Length)
            throw new ArgumentException("Output buffer must be half the size of the input buffer.");

        for (var i = 0; i < samples.Length; i++)
            dest[i] = MuLawEncoder.LinearToMuLawSample(samples[i]);
    }

    public byte[] Encode(byte[] data, int offset, int length)
    {
        var encoded = new byte[length / 2];
        Encode(data.AsSpan(offset, encoded.Length * 2), encoded);
        return encoded;
    }

    public byte[] Decode(byte[] data, int offset, int length)
    {
        var decoded = new byte[length * 2];
        var samples = MemoryMarshal.Cast<byte, short>(decoded.AsSpan());
        for (var i = 0; i < length; i++)
            samples[i] = MuLawDecoder.MuLawToLinearSample(data[offset + i]);
        return decoded;
    }

    public void Dispose()
    {
    }
}
