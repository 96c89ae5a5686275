using System;
using System.Drawing;

namespace AlmeLio.Analyzers
{
    /// <summary>
    /// A trip wire from its initial to its terminal point, configured in percent of the frame and
    /// held in pixels of the motion frame, with the crossings counted on each side.
    /// </summary>
    public class Line2D
    {
        private readonly Point _initialPercent;
        private readonly Point _terminalPercent;

        /// <param name="frame">The motion frame the points are placed in.</param>
        /// <param name="initial">The start of the wire, in percent of the frame.</param>
        /// <param name="terminal">The end of the wire, in percent of the frame.</param>
        public Line2D(Size frame, Point initial, Point terminal)
        {
            _initialPercent = initial;
            _terminalPercent = terminal;
            Update(frame);
        }

        public Point InitialPoint { get; private set; }

        public Point TerminalPoint { get; private set; }

        /// <summary>The label drawn beside the wire; null draws none.</summary>
        public string Name { get; set; }

        public int LeftTripCount { get; set; }

        public int RightTripCount { get; set; }

        public DateTime LastTripped { get; set; } = DateTime.MinValue;

        /// <summary>Places the wire in a motion frame of another size.</summary>
        public void Update(Size frame)
        {
            InitialPoint = new Point(_initialPercent.X * frame.Width / 100, _initialPercent.Y * frame.Height / 100);
            TerminalPoint = new Point(_terminalPercent.X * frame.Width / 100, _terminalPercent.Y * frame.Height / 100);
        }

        /// <summary>
        /// The side of the wire a point is on, looking from the initial to the terminal point in
        /// frame coordinates (y down): 1 right, -1 left, 0 on the line.
        /// </summary>
        public int Side(Point p)
        {
            long cross = (long)(TerminalPoint.X - InitialPoint.X) * (p.Y - InitialPoint.Y)
                         - (long)(TerminalPoint.Y - InitialPoint.Y) * (p.X - InitialPoint.X);
            return Math.Sign(cross);
        }
    }
}
