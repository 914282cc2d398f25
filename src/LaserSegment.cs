/*
 * An immutable piece of the laser trail: two endpoints and the width to draw the line between
 * them.
 */
using System.Windows;

namespace torviria
{
    internal struct LaserSegment
    {
        public LaserSegment(Point start, Point end, double width)
        {
            Start = start;
            End = end;
            Width = width;
        }

        public Point Start { get; }
        public Point End { get; }
        public double Width { get; }
    }
}
