using System;
using System.Drawing;

namespace AlmeLio.Analyzers
{
    /// <summary>
    /// A trip wire: its two ends given in percent of the picture, held in pixels of the motion
    /// frame, with the crossing counts on each side.
    /// </summary>
    public class Line2D
    {
        private readonly Point _start;
        private readonly Point _end;

        public string Name;
        public int LeftTripCount;
        public int RightTripCount;
        public DateTime LastTripped = DateTime.MinValue;

        /// <summary>The start of the wire in motion frame pixels.</summary>
        public Point InitialPoint { get; private set; }

        /// <summary>The end of the wire in motion frame pixels.</summary>
        public Point TerminalPoint { get; private set; }

        public Line2D(Size frameSize, Point startPercent, Point endPercent)
        {
            _start = startPercent;
            _end = endPercent;
            Update(frameSize);
        }

        /// <summary>Places the ends in a motion frame of this size.</summary>
        public void Update(Size frameSize)
        {
            InitialPoint = Scale(_start, frameSize);
            TerminalPoint = Scale(_end, frameSize);
        }

        /// <summary>
        /// Which side of the wire the point is on: 1 right (the side the normal (-dy, dx) of the
        /// wire's direction points to, where its arrow is drawn), -1 left, 0 on the wire.
        /// </summary>
        public int Side(Point p)
        {
            long dx = TerminalPoint.X - InitialPoint.X;
            long dy = TerminalPoint.Y - InitialPoint.Y;
            return Math.Sign((dx * (p.Y - InitialPoint.Y)) - (dy * (p.X - InitialPoint.X)));
        }

        private static Point Scale(Point percent, Size frameSize) =>
            new Point(percent.X * frameSize.Width / 100, percent.Y * frameSize.Height / 100);
    }
}
