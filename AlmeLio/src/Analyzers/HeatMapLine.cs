/*
 * Holds a path of points with its own random colour and draws it onto a frame as consecutive line
 * segments, using a width that OverlayStyle derives from the frame.
 */
using System;
using System.Collections.Generic;
using AlmeLio.Objects;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;

namespace AlmeLio.Analyzers
{
    public class HeatMapLine
    {
        public List<Point> Points;
        public Bgr Color;
        private readonly Random R = new Random();

        public HeatMapLine()
        {
            // Next's upper bound is exclusive, so each channel falls in 0–254.
            Color = new Bgr(R.Next(0, 255), R.Next(0, 255), R.Next(0, 255));
            Points = new List<Point>();
        }

        public void Draw(Mat f)
        {
            if (Points.Count > 1)
            {
                int lineWidth = OverlayStyle.LineWidth(f);
                // N points give N-1 segments; three points draw 0→1 and 1→2.
                for (int x = 0; x < Points.Count - 1; x++)
                {
                    OverlayStyle.DrawLine(f, Points[x], Points[x + 1], Color, lineWidth);
                }
            }
        }
    }
}
