/*
 * Converts 16-bit PCM samples to A-law bytes through a 65536-entry table indexed by a sample's low
 * 16 bits, which the static constructor builds once from Encode. The overloads take single ints or
 * shorts, int and short arrays, spans, and raw byte buffers whose sample pairs are read low byte
 * first.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeLio.Sources.Audio.codecs;

public class ALawEncoder
{
    public const int Max = 32767;
    private static readonly byte[] PcmToALawMap = new byte[65536];

    static ALawEncoder()
    {
        // v & 0xFFFF maps -32768..-1 to 32768..65535, so each short value gets exactly one slot.
        for (var v = (int)short.MinValue; v <= Max; v++)
            PcmToALawMap[v & 0xFFFF] = Encode(v);
    }

    private static byte Encode(int pcm)
    {
        // sign becomes 0x80 for negative inputs; -32768 negates to 32768 and is then clamped to
        // Max.
        var sign = (pcm & 0x8000) >> 8;
        if (sign != 0)
            pcm = -pcm;

        if (pcm > Max)
            pcm = Max;

        var exponent = 7;

        // Counts down from 7 until it finds the highest set bit among masks 0x4000..0x100, e.g.
        // 1000 stops at mask 0x200 with exponent 2.
        for (var expMask = 0x4000; (pcm & expMask) == 0 && exponent > 0; exponent--, expMask >>= 1)
        {
        }

        // For 1000, (1000 >> 5) & 0x0F = 15, giving 0x2F, which becomes 0xFA after the XOR with
        // 0xD5; the decoder maps that back to 1008.
        var mantissa = (pcm >> (exponent == 0 ? 4 : exponent + 3)) & 0x0f;
        var alaw = (byte)(sign | (exponent << 4) | mantissa);

        return (byte)(alaw ^ 0xD5);
    }

    public static byte ALawEncode(int pcm)
    {
        // Only the low 16 bits of an int are used, so values outside the short range wrap rather
        // than clamp.
        return PcmToALawMap[pcm & 0xFFFF];
    }

    public static byte ALawEncode(short pcm)
    {
        return PcmToALawMap[pcm & 0xFFFF];
    }

    public static byte[] ALawEncode(int[] data)
    {
        var length = data.Length;
        var encoded = new byte[length];
        for (var i = 0; i < length; i++)
            encoded[i] = ALawEncode(data[i]);

        return encoded;
    }

    public static void ALawEncode(ReadOnlySpan<byte> pcmData, Span<byte> alawOutput)
    {
        // Cast reads shorts in the machine's byte order and drops an odd trailing byte; the output
        // must hold exactly one byte per sample.
        var span = MemoryMarshal.Cast<byte, short>(pcmData);
        if (span.Length != alawOutput.Length)
            throw new ArgumentException("Output buffer must be half the size of the input buffer.");

        for (var i = 0; i < span.Length; i++)
            alawOutput[i] = ALawEncode(span[i]);
    }

    public static byte[] ALawEncode(short[] data)
    {
        var length = data.Length;
        var encoded = new byte[length];
        for (var i = 0; i < length; i++)
            encoded[i] = ALawEncode(data[i]);

        return encoded;
    }

    public static byte[] ALawEncode(byte[] data)
    {
        var length = data.Length / 2;
        var encoded = new byte[length];
        for (var i = 0; i < length; i++)
            encoded[i] = ALawEncode((data[2 * i + 1] << 8) | data[2 * i]);
        return encoded;
    }

    public static void ALawEncode(byte[] data, byte[] target)
    {
        var length = data.Length / 2;
        for (var i = 0; i < length; i++)
            target[i] = ALawEncode((data[2 * i + 1] << 8) | data[2 * i]);
    }

    public static void ALawEncode(byte[] data, int length, byte[] target)
    {
        // length counts input bytes and is halved to give the number of samples.
        length /= 2;
        for (var i = 0; i < length; i++)
            target[i] = ALawEncode((data[2 * i + 1] << 8) | data[2 * i]);
    }
}
