using System;
using System.Runtime.InteropServices;
using NAudio.Codecs;

namespace AlmeLio.Sources.Audio.codecs;

/// <summary>
/// G.711 mu-law encoder for 16-bit PCM: one encoded byte per sample.
/// </summary>
public class MuLawChatCodec : IDisposable
{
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

    public void Dispose()
    {
    }
}
