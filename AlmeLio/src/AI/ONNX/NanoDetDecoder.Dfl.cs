using System;

namespace AlmeLio.AI.ONNX
{
    public partial class NanoDetDecoder
    {
        /// <summary>
        /// Distribution focal loss decoding of one side's bins: the softmax of the bins gives a
        /// probability per distance 0, 1, 2, ..., and the distance is their expected value, in
        /// stride units.
        /// </summary>
        private static float DflDecode(ReadOnlySpan<float> bins)
        {
            float max = float.MinValue;
            for (int i = 0; i < bins.Length; i++)
            {
                if (bins[i] > max) max = bins[i];
            }

            float sum = 0f;
            float weighted = 0f;
            for (int i = 0; i < bins.Length; i++)
            {
                // Shifted by the largest bin so the exponent cannot overflow.
                float e = MathF.Exp(bins[i] - max);
                sum += e;
                weighted += e * i;
            }

            return sum > 0f ? weighted / sum : 0f;
        }
    }
}
