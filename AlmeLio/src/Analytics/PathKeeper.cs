using System.Collections.Generic;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// The path an object took across the picture, as x,y byte pairs: each coordinate 0 to 255 as
    /// a fraction of the picture's width or height. A point in the same place as the last is not
    /// kept, and once the path is full every second point is dropped, so a long stay keeps its
    /// whole course at a coarser step.
    /// </summary>
    internal sealed class PathKeeper
    {
        private const int MaxPoints = 128;

        private readonly List<(byte X, byte Y)> _points = new List<(byte X, byte Y)>();
        private int _step = 1;
        private int _skipped;

        public void Add(int x, int y, int frameWidth, int frameHeight)
        {
            if (frameWidth <= 0 || frameHeight <= 0) return;
            var p = (Scale(x, frameWidth), Scale(y, frameHeight));
            if (_points.Count > 0 && _points[^1] == p) return;
            // After thinning, only every _step-th new point is kept.
            if (_points.Count > 0 && ++_skipped < _step) return;
            _skipped = 0;
            _points.Add(p);
            if (_points.Count >= MaxPoints)
            {
                for (int i = _points.Count - 2; i > 0; i -= 2) _points.RemoveAt(i);
                _step *= 2;
            }
        }

        /// <summary>The path as x,y byte pairs; null when it has fewer than two points.</summary>
        public byte[] Encode()
        {
            if (_points.Count < 2) return null;
            var bytes = new byte[_points.Count * 2];
            for (int i = 0; i < _points.Count; i++)
            {
                bytes[i * 2] = _points[i].X;
                bytes[i * 2 + 1] = _points[i].Y;
            }
            return bytes;
        }

        private static byte Scale(int v, int size) => (byte)System.Math.Clamp(v * 256L / size, 0, 255);
    }
}
