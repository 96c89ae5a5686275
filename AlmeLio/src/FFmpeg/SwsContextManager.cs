using FFmpeg.AutoGen;
using System;
using System.Collections.Concurrent;

namespace AlmeLio.FFmpeg
{
    /// <summary>
    /// Key of a pooled scaler: source and target size and pixel format plus the SWS_* scale flags.
    /// </summary>
    public readonly record struct ConversionParams(
        int SrcWidth, int SrcHeight, AVPixelFormat SrcFormat,
        int DstWidth, int DstHeight, AVPixelFormat DstFormat,
        int scaleMode);

    public sealed class SwsContextManager
    {
        private static readonly Lazy<SwsContextManager> _lazyInstance = new(() => new SwsContextManager());
        public static SwsContextManager Instance => _lazyInstance.Value;

        // Stores unused contexts, grouped by their parameters (Key)
        private readonly ConcurrentDictionary<ConversionParams, ConcurrentBag<nint>> _pools
            = new ConcurrentDictionary<ConversionParams, ConcurrentBag<nint>>();

        private SwsContextManager() { }

        /// <summary>
        /// A rented context belongs to the caller alone until it is given back through Return under
        /// the same key; it is never shared while rented.
        /// </summary>
        public unsafe SwsContext* Rent(ConversionParams key)
        {
            // Search for pool with matching conditions
            if (_pools.TryGetValue(key, out var bag) && bag.TryTake(out var ptr))
            {
                return (SwsContext*)ptr; // Pop the existing one
            }

            // If none in pool, create a new one
            var context = ffmpeg.sws_getContext(
                key.SrcWidth, key.SrcHeight, key.SrcFormat,
                key.DstWidth, key.DstHeight, key.DstFormat,
                key.scaleMode, null, null, null);

            // Thrown before anything is pooled, so a failed creation leaves the pools as they
            // were.
            if (context == null)
                throw new ApplicationException("Could not create SwsContext.");

            return context;
        }

        public unsafe void Return(ConversionParams key, SwsContext* context)
        {
            // Contexts are pooled and never freed here, so each distinct key keeps as many
            // contexts as were ever in use at the same time.
            if (context == null) return;

            // Store the context in the associated parameter bag
            var bag = _pools.GetOrAdd(key, _ => new ConcurrentBag<nint>());
            bag.Add((nint)context);
        }
    }
}
