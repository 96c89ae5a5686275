/*
 * Converts A-law bytes to 16-bit signed PCM through a 256-entry table that the static constructor
 * fills once, so each public overload is a plain lookup. The overloads return a short array, or
 * fill an out array with shorts or with little-endian byte pairs.
 */
namespace AlmeLio.Sources.Audio.codecs;

public static class ALawDecoder
{
    private static readonly short[] ALawToPcmMap = new short[256];

    static ALawDecoder()
    {
        for (var i = 0; i < 256; i++)
            ALawToPcmMap[i] = Decode((byte)i);
    }

    private static short Decode(byte alaw)
    {
        // Reverses the XOR with 0xD5 that ALawEncoder applies last; bit 0x80 then marks a negative
        // sample.
        alaw ^= 0xD5;

        var sign = alaw & 0x80;
        var exponent = (alaw & 0x70) >> 4;
        var data = alaw & 0x0F;

        // Worked: 0xFA XORs to 0x2F, giving exponent 2 and data 15; 15 << 4 plus 8 is 248, plus
        // 0x100 is 504, and shifting once gives 1008.
        data <<= 4;
        data += 8;
        if (exponent != 0)
            data += 0x100;
        if (exponent > 1)
            data <<= exponent - 1;

        return (short)(sign == 0 ? data : -data);
    }

    public static short ALawDecode(byte alaw)
    {
        return ALawToPcmMap[alaw];
    }

    public static short[] ALawDecode(byte[] data)
    {
        var length = data.Length;
        var decoded = new short[length];
        for (var i = 0; i < length; i++)
            decoded[i] = ALawToPcmMap[data[i]];

        return decoded;
    }

    public static void ALawDecode(byte[] data, out short[] decoded)
    {
        var length = data.Length;
        decoded = new short[length];
        for (var i = 0; i < length; i++)
            decoded[i] = ALawToPcmMap[data[i]];
    }

    public static void ALawDecode(byte[] data, out byte[] decoded)
    {
        var length = data.Length;
        decoded = new byte[length * 2];
        for (var i = 0; i < length; i++)
        {
            // Low byte first, so each sample is stored little-endian in two output bytes.
            decoded[2 * i] = (byte)(ALawToPcmMap[data[i]] & 0xFF);
            decoded[2 * i + 1] = (byte)(ALawToPcmMap[data[i]] >> 8);
        }
    }

    public static void ALawDecode(byte[] data, int length, out byte[] decoded)
    {
        // Only the first length bytes are decoded; a length above data.Length throws
        // IndexOutOfRangeException.
        var length2 = length;
        decoded = new byte[length2 * 2];
        for (var i = 0; i < length2; i++)
        {
            decoded[2 * i] = (byte)(ALawToPcmMap[data[i]] & 0xFF);
            decoded[2 * i + 1] = (byte)(ALawToPcmMap[data[i]] >> 8);
        }
    }
}
