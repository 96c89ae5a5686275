/*
 * Scales 16-bit little-endian PCM samples by a percentage gain into a new buffer; at exactly 100
 * it returns the input array itself.
 */
namespace AlmeLio.Sources.Audio;

public static class GainHelper
{
    public static byte[] Gain(this byte[] arr , int gain)
    {
        if (gain == 100)
            return arr;
        else
        {
            byte[] buf = new byte[arr.Length];

            for (int i = 0; i < arr.Length; i = i + 2)
            {
                short x = (short)(arr[i] | (arr[i + 1] << 8));
                // Clamping keeps results within 16 bits, e.g. sample 20000 at gain 200 gives
                // 40000, clamped to 32767.
                int v = Math.Clamp(x * gain / 100, short.MinValue, short.MaxValue);
                buf[i] = unchecked((byte)(v & 0xFF));
                buf[i + 1] = unchecked((byte)(v >> 8));
            }

            return buf;
        }
    }
}
