using System;
using System.Collections.Concurrent;

namespace AlmeLio.YUVTools
{
    /// <summary>
    /// Source column/row indices and bilinear weights (in 1/256 units) for one target size and
    /// scale.
    /// </summary>
    public sealed class PrecomputedIndices
    {
        public int[] XIndices;
        public int[] XWeights;
        public int[] YIndices;
        public int[] YWeights;
    }

    /// <summary>
    /// Cache of coordinate tables keyed by target width, height and scale, shared by the resizers
    /// so a layout drawn every frame builds its tables once.
    /// </summary>
    public class PrecomputedIndicesCache
    {
        /// <summary>
        /// Beyond this many entries the cache is cleared, so sizes that come and go cannot grow it
        /// without bound.
        /// </summary>
        private const int MaxEntries = 256;

        private readonly ConcurrentDictionary<(int width, float scaleX, int height, float scaleY), PrecomputedIndices> _cache = new();

        public PrecomputedIndices GetOrAddIndices(int width, float scaleX, int height, float scaleY)
        {
            var key = (width, scaleX, height, scaleY);
            if (_cache.TryGetValue(key, out var info))
                return info;

            if (_cache.Count >= MaxEntries)
                _cache.Clear();

            return _cache.GetOrAdd(key, k => new PrecomputedIndices
            {
                XIndices = Indices(k.width, k.scaleX, out var xWeights),
                XWeights = xWeights,
                YIndices = Indices(k.height, k.scaleY, out var yWeights),
                YWeights = yWeights
            });
        }

        private static int[] Indices(int count, float scale, out int[] weights)
        {
            count = Math.Max(0, count);
            var indices = new int[count];
            weights = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Example: scale 2.5 maps output 3 to source 7.5, index 7 and weight 128.
                float pos = i * scale;
                int index = (int)pos;
                indices[i] = index;
                weights[i] = Math.Clamp((int)((pos - index) * 256f), 0, 255);
            }
            return indices;
        }
    }
}
