using System;
using System.Collections.Generic;

using Emgu.CV;

using AlmeLio.Enums;
using AlmeLio.YUVTools;



namespace AlmeLio.AI
{
    /// <summary>
    /// A reference-counted, pool-backed decoded frame shared by the AI modules.
    /// When the last reference is released the Mat goes back to
    /// <see cref="MatPool"/> for reuse.
    /// </summary>
    public sealed class SharedAIFrame
    {
        private Mat _frame;
        private int _refs;

        /// <summary>
        /// Counter identifying this frame.
        /// </summary>
        public long FrameId { get; }

        /// <summary>
        /// The shared Mat. Valid only while at least one reference is held.
        /// </summary>
        public Mat Frame => _frame;

        /// <summary>
        /// Per-resize-mode JPEG cache. The buffers are plain <c>byte[]</c> (heap, not pooled)
        /// so they stay valid independently of the Mat's pool lifetime.
        /// </summary>
        private readonly System.Threading.Lock _jpegLock = new();
        private readonly List<(ResizeMode Mode, byte[] Buffer)> _jpegs = new();

        internal SharedAIFrame(Mat pooledFrame, long frameId)
        {
            _frame   = pooledFrame;
            FrameId  = frameId;
            _refs    = 1; // the creator's own reference
        }

        /// <summary>Adds one reference. Paired with <see cref="Release"/>.</summary>
        internal SharedAIFrame AddRef()
        {
            System.Threading.Interlocked.Increment(ref _refs);
            return this;
        }

        /// <summary>
        /// Drops one reference. When the last reference is released, the Mat goes back
        /// to <see cref="MatPool"/>.
        /// </summary>
        public void Release()
        {
            // Only the call whose decrement reaches exactly zero returns the Mat. The creator's
            // reference and each AddRef need one Release apiece.
            if (System.Threading.Interlocked.Decrement(ref _refs) != 0) return;
            // Exchange clears the field atomically, so Frame reads null once the Mat is back in
            // the pool, and the Mat is handed back only once.
            MatPool.Return(System.Threading.Interlocked.Exchange(ref _frame, null));
        }

        /// <summary>
        /// True if a JPEG for <paramref name="mode"/> has already been cached on this frame.
        /// </summary>
        public bool TryGetJpeg(ResizeMode mode, out ArraySegment<byte> jpeg)
        {
            using (_jpegLock.EnterScope())
            {
                // The segment wraps the cached array itself, so all callers share one buffer.
                foreach (var entry in _jpegs)
                    if (entry.Mode == mode) { jpeg = new ArraySegment<byte>(entry.Buffer); return true; }
            }
            jpeg = default;
            return false;
        }

        /// <summary>
        /// Caches a JPEG buffer for this frame under <paramref name="mode"/>. The data
        /// is copied into a heap buffer so it survives the original buffer being reused.
        /// </summary>
        public void StoreJpeg(ResizeMode mode, ArraySegment<byte> src)
        {
            // A null or empty segment caches nothing, leaving the mode free for a later store.
            if (src.Array == null || src.Count == 0) return;
            // The copy is made before taking the lock to keep the lock short. It is dropped if the
            // mode is already cached or four modes are held.
            var copy = new byte[src.Count];
            Buffer.BlockCopy(src.Array, src.Offset, copy, 0, src.Count);
            using (_jpegLock.EnterScope())
            {
                foreach (var entry in _jpegs)
                    if (entry.Mode == mode) return; // already cached — first writer wins
                // Bounded cache of at most four modes.
                if (_jpegs.Count < 4)
                    _jpegs.Add((mode, copy));
            }
        }
    }
}
