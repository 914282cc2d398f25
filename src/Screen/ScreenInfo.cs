using System.Collections.Generic;
using System.Linq;

namespace torviria.Screen
{
    /// <summary>
    /// One monitor's bounds in device pixels, which the per-monitor DPI awareness in app.manifest
    /// makes Windows report.
    /// </summary>
    internal sealed class ScreenInfo
    {
        public ScreenInfo(int boundX, int boundY, int boundWidth, int boundHeight)
        {
            BoundX = boundX;
            BoundY = boundY;
            BoundWidth = boundWidth;
            BoundHeight = boundHeight;
        }

        public int BoundX { get; }
        public int BoundY { get; }
        public int BoundWidth { get; }
        public int BoundHeight { get; }

        public static List<ScreenInfo> All()
        {
            return System.Windows.Forms.Screen.AllScreens
                .Select(screen => new ScreenInfo(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height))
                .ToList();
        }
    }
}
