/*
 * Keeps up to ten reusable 8-bit unsigned Emgu CV matrices per (rows, cols, channels) shape so
 * callers can avoid reallocating image buffers. Rent takes a pooled matrix of the requested shape
 * when one exists and otherwise allocates a fresh one. Return queues a matrix for reuse or
 * disposes it once its shape's queue is full. Clear disposes every pooled matrix and drops all
 * queues.
 */
using System;
using System.Collections.Concurrent;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace AlmeLio.YUVTools
{
    /// <summary>
    /// Mat pool keyed by dimensions and channel count.
    /// </summary>
    public static class MatPool
    {
        private const int MaxPoolSizePerDimension = 10;

        private static readonly ConcurrentDictionary<(int rows, int cols, int channels), ConcurrentQueue<Mat>> _pools = new();

        /// <summary>
        /// Both overloads build the key in the same (cols, rows, channels) order, so a matrix
        /// returned by shape matches a later rent of that shape.
        /// </summary>
        private static (int, int, int) GetKey(int rows, int cols, int channels) => (cols, rows, channels);
        private static (int, int, int) GetKey(Mat mat) => (mat.Cols, mat.Rows, mat.NumberOfChannels);

        public static Mat Rent(int rows, int cols, int numChannels = 1)
        {
            var key = GetKey(rows, cols, numChannels);
            if (_pools.TryGetValue(key, out var queue))
            {
                if (queue.TryDequeue(out var result))
                {
                    return result;
                }
            }
            // Only a miss allocates, and a shape's queue is created on first Return, not here.
            return new Mat(rows, cols, DepthType.Cv8U, numChannels);
        }

        public static void Return(Mat mat)
        {
            // Null matrices and matrices with no data buffer are ignored rather than pooled.
            if (mat == null || mat.DataPointer == IntPtr.Zero)
            {
                return;
            }
            var key = GetKey(mat);
            var queue = _pools.GetOrAdd(key, _ => new ConcurrentQueue<Mat>());
            // Above ten pooled matrices per shape, extra returns are disposed rather than kept.
            if (queue.Count < MaxPoolSizePerDimension)
            {
                queue.Enqueue(mat);
            }
            else
            {
                mat.Dispose();
            }
        }

        public static void Clear()
        {
            // Only matrices currently sitting in queues are disposed, and rented ones stay valid.
            foreach (ConcurrentQueue<Mat> queue in _pools.Values)
            {
                while (queue.TryDequeue(out var mat)) mat.Dispose();
            }

            _pools.Clear();
        }
    }
}
