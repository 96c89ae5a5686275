/*
 * Double-buffers frames between a producer and consumers. UpdateFrame copies into the back Mat and
 * swaps it to the front under a lock, TakeLatest hands the front Mat to one consumer by exchanging
 * it with the caller's Mat, and TryGetLastFrame resizes the front into a destination without
 * consuming it.
 */
using Emgu.CV;

namespace AlmeLio.Objects.Helpers
{
    public class RealTimeFrameCache : IDisposable
    {
        private Mat _frontBuffer;
        private Mat _backBuffer;
        private long _version;
        public long Version => Volatile.Read(ref _version);
        private readonly System.Threading.Lock _lock = new();
        /// <summary>
        /// Starts true, so TakeLatest returns false before the first update and again once a
        /// published frame has been taken.
        /// </summary>
        private bool _frontConsumed = true;

        public RealTimeFrameCache()
        {
            _frontBuffer = new Mat();
            _backBuffer = new Mat();
        }

        public void UpdateFrame(Mat newFrameSource)
        {
            // The pixel copy runs before the lock is taken, so readers are not blocked while it
            // runs.
            newFrameSource.CopyTo(_backBuffer);

            using (_lock.EnterScope())
            {
                (_backBuffer, _frontBuffer) = (_frontBuffer, _backBuffer); // swap
                _frontConsumed = false;
                Interlocked.Increment(ref _version);
            }
        }

        public bool TakeLatest(ref Mat holder)
        {
            ArgumentNullException.ThrowIfNull(holder);

            using (_lock.EnterScope())
            {
                if (_frontConsumed || _frontBuffer.IsEmpty)
                {
                    return false;
                }

                (holder, _frontBuffer) = (_frontBuffer, holder); // swap
                _frontConsumed = true;
                return true;
            }
        }

        public bool TryGetLastFrame(Mat destination, Enums.ResizeMode resizeMode = Enums.ResizeMode.Native)
        {
            ArgumentNullException.ThrowIfNull(destination);

            using (_lock.EnterScope())
            {
                if (!_frontBuffer.IsEmpty)
                {
                    YUVTools.Processing.Resize(_frontBuffer, destination, resizeMode);
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            _frontBuffer?.Dispose();
            _backBuffer?.Dispose();
        }
    }
}
