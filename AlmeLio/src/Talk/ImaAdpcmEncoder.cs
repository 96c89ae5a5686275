using System;
using System.Buffers.Binary;

namespace AlmeLio.Talk;

/// <summary>
/// IMA (DVI) ADPCM encoder for mono 16-bit PCM in the block layout TalkReolink's talk stream
/// uses: a 4-byte header (first sample as little-endian int16, step index, zero) followed by
/// 4-bit codes, two per byte, low nibble first. The step index carries over from block to block.
/// </summary>
internal class ImaAdpcmEncoder
{
    private static readonly int[] IndexTable =
    {
        -1, -1, -1, -1, 2, 4, 6, 8,
        -1, -1, -1, -1, 2, 4, 6, 8
    };

    private static readonly int[] StepTable =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
        19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
        50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
        130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
        337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
        2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
        5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
        15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
    };

    private int _index;

    /// <summary>
    /// Samples one block carries for the given number of data bytes: two per byte plus the
    /// header sample, e.g. 512 data bytes hold 1025 samples.
    /// </summary>
    public static int SamplesPerBlock(int dataBytes) => dataBytes * 2 + 1;

    /// <summary>
    /// Encodes SamplesPerBlock(block.Length - 4) samples into block (header plus data bytes).
    /// </summary>
    public void EncodeBlock(ReadOnlySpan<short> samples, Span<byte> block)
    {
        int dataBytes = block.Length - 4;
        if (samples.Length < SamplesPerBlock(dataBytes))
            throw new ArgumentException("Not enough samples for the block.");

        int predictor = samples[0];
        BinaryPrimitives.WriteInt16LittleEndian(block, samples[0]);
        block[2] = (byte)_index;
        block[3] = 0;

        for (int i = 0; i < dataBytes; i++)
        {
            int low = EncodeSample(samples[1 + 2 * i], ref predictor);
            int high = EncodeSample(samples[2 + 2 * i], ref predictor);
            block[4 + i] = (byte)(low | (high << 4));
        }
    }

    private int EncodeSample(int sample, ref int predictor)
    {
        int step = StepTable[_index];
        int diff = sample - predictor;
        int code = 0;
        if (diff < 0)
        {
            code = 8;
            diff = -diff;
        }

        // The quantised difference is rebuilt the way the decoder does it, so encoder and decoder
        // predictors stay in step.
        int delta = step >> 3;
        if (diff >= step)
        {
            code |= 4;
            diff -= step;
            delta += step;
        }
        step >>= 1;
        if (diff >= step)
        {
            code |= 2;
            diff -= step;
            delta += step;
        }
        step >>= 1;
        if (diff >= step)
        {
            code |= 1;
            delta += step;
        }

        predictor += (code & 8) != 0 ? -delta : delta;
        predictor = Math.Clamp(predictor, short.MinValue, short.MaxValue);
        _index = Math.Clamp(_index + IndexTable[code], 0, StepTable.Length - 1);
        return code;
    }
}
