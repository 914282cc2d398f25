/*
 * Shows a laser-pointer trail on one screen through a borderless, transparent, topmost window that
 * never takes focus and by default lets clicks pass through. When the shared LaserTrailState
 * raises FrameChanged, the window asks its LaserTrailSurface whether any segment touches this
 * screen. If none does, it drops to zero opacity. Otherwise it shows itself, sizes itself to the
 * screen bounds and requests a redraw. The surface maps each segment from screen coordinates into
 * the window's device-independent space using the stored DPI scale, and draws it with a cached pen
 * chosen by width. The window keeps the surface's DPI in step whenever it is measured or changes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using torviria.Screen;
using torviria.Util;

namespace torviria
{
    /// <summary>
    /// Each instance is tied to one ScreenInfo and draws only the parts of the trail that cross
    /// that screen's bounds.
    /// </summary>
    internal sealed class LaserOverlayWindow : Window
    {
        private readonly ScreenInfo _screen;
        private readonly LaserTrailState _trail;
        private readonly LaserTrailSurface _surface;
        /// <summary>
        /// Ratio of physical pixels to device-independent units; it stays 1,1 until the window has
        /// a handle and its real DPI is read.
        /// </summary>
        private DpiScale _dpi = new DpiScale(1, 1);
        /// <summary>
        /// Set while an opacity reveal is queued on the dispatcher, so frames arriving before it
        /// runs do not queue more.
        /// </summary>
        private bool _revealPending;
        /// <summary>
        /// When true the window stops being click-through and takes pointer input itself; false by
        /// default.
        /// </summary>
        private bool _pointerInputShieldEnabled;

        public LaserOverlayWindow(ScreenInfo screen, LaserTrailState trail)
        {
            _screen = screen;
            _trail = trail;
            _surface = new LaserTrailSurface(screen, trail) { ClipToBounds = true };
            // Removed again in OnClosed, so the trail state stops calling into, and holding, a
            // closed window.
            _trail.FrameChanged += TrailOnFrameChanged;

            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Content = _surface;
            Focusable = false;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = false;
            ShowInTaskbar = false;
            Topmost = true;
            // Starts fully transparent; TrailOnFrameChanged raises opacity only once a segment is
            // visible on this screen.
            Opacity = 0;
            WindowStyle = WindowStyle.None;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs once the native handle exists, which extended styles need. WS_EX_TRANSPARENT is
            // part of the base set, then ApplyPointerInputShieldStyle reapplies it to match the
            // current shield flag.
            WindowUtil.SetWindowStyles(this, WindowUtil.ExtendedWindowStyles.WS_EX_TRANSPARENT |
                                             WindowUtil.ExtendedWindowStyles.WS_EX_TOOLWINDOW |
                                             WindowUtil.ExtendedWindowStyles.WS_EX_NOACTIVATE);
            ApplyPointerInputShieldStyle();
            // Reads the real DPI and moves the window onto the screen bounds before it is first
            // shown.
            UpdateDpiAndBounds();
        }

        protected override void OnDpiChanged(DpiScale oldDpiScaleInfo, DpiScale newDpiScaleInfo)
        {
            base.OnDpiChanged(oldDpiScaleInfo, newDpiScaleInfo);
            _dpi = newDpiScaleInfo;
            // The surface gets the new scale before bounds are reapplied and before the next
            // render, so points are not mapped with the old scale.
            _surface.SetDpi(_dpi);
            ApplyBounds();
        }

        protected override void OnClosed(EventArgs e)
        {
            _trail.FrameChanged -= TrailOnFrameChanged;
            _pointerInputShieldEnabled = false;
            base.OnClosed(e);
        }

        internal void SetPointerInputShieldEnabled(bool enabled)
        {
            // Skips the native style call when the flag is unchanged.
            if (_pointerInputShieldEnabled == enabled)
            {
                return;
            }

            _pointerInputShieldEnabled = enabled;
            ApplyPointerInputShieldStyle();
        }

        /// <summary>
        /// Runs only in builds that define DEBUG; checks that a disabled shield means click-through
        /// and an enabled one does not.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void RunDebugSelfCheck()
        {
            if (!ShouldUseClickThrough(pointerInputShieldEnabled: false) || ShouldUseClickThrough(pointerInputShieldEnabled: true))
            {
                throw new InvalidOperationException("Laser input-shield state self-check failed.");
            }
        }

        /// <summary>
        /// Click-through (WS_EX_TRANSPARENT set) is the inverse of the shield: with the shield on,
        /// the window catches pointer input instead of the windows below.
        /// </summary>
        private static bool ShouldUseClickThrough(bool pointerInputShieldEnabled)
        {
            return !pointerInputShieldEnabled;
        }

        private void ApplyPointerInputShieldStyle()
        {
            // The last argument says whether the flag should be on: shield off keeps
            // WS_EX_TRANSPARENT, shield on clears it.
            WindowUtil.SetWindowStyle(
                this,
                WindowUtil.ExtendedWindowStyles.WS_EX_TRANSPARENT,
                ShouldUseClickThrough(_pointerInputShieldEnabled));
        }

        private void TrailOnFrameChanged(object sender, EventArgs e)
        {
            // With no segment on this screen the window stays shown but fully transparent, and a
            // redraw clears the old trail; clearing _revealPending lets a later frame queue a
            // fresh reveal.
            if (!_surface.HasVisibleSegment())
            {
                _revealPending = false;
                Opacity = 0;
                _surface.InvalidateVisual();
                return;
            }

            if (!IsVisible)
            {
                // On the first visible frame the window is shown, measured for DPI and bounds, and
                // pushed topmost without being activated.
                Show();
                UpdateDpiAndBounds();
                WindowUtil.SetTopmostNoActivate(this);
            }

            _surface.InvalidateVisual();
            // Opacity is raised later at Background priority, which WPF runs after render work, so
            // the invalidated surface is drawn before the window becomes opaque. The callback
            // checks again because the trail may have left this screen or the window may no longer
            // be visible.
            if (Opacity == 0 && !_revealPending)
            {
                _revealPending = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _revealPending = false;
                    if (IsVisible && _surface.HasVisibleSegment())
                    {
                        Opacity = 1;
                    }
                }));
            }
        }

        private void UpdateDpiAndBounds()
        {
            // Needs the window to have a presentation source, so it is called only from
            // OnSourceInitialized or right after Show.
            _dpi = VisualTreeHelper.GetDpi(this);
            _surface.SetDpi(_dpi);
            ApplyBounds();
        }

        private void ApplyBounds()
        {
            // Covers the screen's full bounds, the same rectangle segments are tested against.
            WindowUtil.SetWindowBounds(this, _screen.BoundX, _screen.BoundY, _screen.BoundWidth, _screen.BoundHeight);
        }
    }

    /// <summary>
    /// Draws the trail segments that cross one screen, mapped into the owning window's local
    /// device-independent space.
    /// </summary>
    internal sealed class LaserTrailSurface : FrameworkElement
    {
        /// <summary>
        /// Largest pen thickness in device-independent units; wider segments are drawn at this
        /// width.
        /// </summary>
        private const double MaximumWidth = 4.0;
        /// <summary>
        /// Number of width steps in the pen cache; each step is MaximumWidth / PenSteps = 0.0625
        /// wide.
        /// </summary>
        private const int PenSteps = 64;

        private readonly ScreenInfo _screen;
        private readonly LaserTrailState _trail;
        /// <summary>
        /// Set by the owning window; used both to map points and to pad the test rectangle by the
        /// stroke's half-width in pixels.
        /// </summary>
        private DpiScale _dpi = new DpiScale(1, 1);

        public LaserTrailSurface(ScreenInfo screen, LaserTrailState trail)
        {
            _screen = screen;
            _trail = trail;
            // Never takes hit tests, so the surface itself never catches pointer input.
            IsHitTestVisible = false;
        }

        public void SetDpi(DpiScale dpi)
        {
            _dpi = dpi;
        }

        /// <summary>
        /// True if any segment, widened by its stroke, crosses this screen's bounds; an empty trail
        /// gives false. The window uses this to decide between revealing and hiding.
        /// </summary>
        public bool HasVisibleSegment()
        {
            var segments = _trail.Segments;
            for (int i = 0; i < segments.Count; i++)
            {
                LaserSegment segment = segments[i];
                if (SegmentIntersectsBounds(
                    segment.Start,
                    segment.End,
                    segment.Width,
                    _screen.BoundX,
                    _screen.BoundY,
                    _screen.BoundX + _screen.BoundWidth,
                    _screen.BoundY + _screen.BoundHeight,
                    _dpi.DpiScaleX,
                    _dpi.DpiScaleY))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var segments = _trail.Segments;
            for (int i = 0; i < segments.Count; i++)
            {
                LaserSegment segment = segments[i];
                // Uses the same test as HasVisibleSegment, so what is drawn matches what keeps the
                // window visible.
                if (!SegmentIntersectsBounds(
                    segment.Start,
                    segment.End,
                    segment.Width,
                    _screen.BoundX,
                    _screen.BoundY,
                    _screen.BoundX + _screen.BoundWidth,
                    _screen.BoundY + _screen.BoundHeight,
                    _dpi.DpiScaleX,
                    _dpi.DpiScaleY))
                {
                    continue;
                }

                drawingContext.DrawLine(
                    GetPen(segment.Width),
                    ToLocalPoint(segment.Start),
                    ToLocalPoint(segment.End));
            }
        }

        [Conditional("DEBUG")]
        internal static void RunDebugSelfCheck()
        {
            // The cache holds one slot per step plus index 0, which stays null because GetPen
            // never returns it; every pen must be frozen and no thicker than MaximumWidth.
            if (TrailPens.Length != 65 || TrailPens[0] != null)
            {
                throw new InvalidOperationException("Laser pen cache size self-check failed.");
            }
            for (int i = 1; i < TrailPens.Length; i++)
            {
                if (!TrailPens[i].IsFrozen ||
                    TrailPens[i].Thickness > MaximumWidth)
                {
                    throw new InvalidOperationException("Laser pen cache self-check failed.");
                }
            }

            // Cases: a diagonal inside the screen; a segment crossing the right edge; the same
            // segment against the screen to the right at 1.25 scale, reached because the padded
            // left edge is 1917.5; one fully right of the screen; one crossing into a screen at
            // negative X; a vertical line at X = -2, still reached because padding moves the edge
            // to -3.
            if (!SegmentIntersectsBounds(new Point(10, 10), new Point(100, 100), 4, 0, 0, 1920, 1080, 1, 1) ||
                !SegmentIntersectsBounds(new Point(1910, 100), new Point(1930, 100), 4, 0, 0, 1920, 1080, 1, 1) ||
                !SegmentIntersectsBounds(new Point(1910, 100), new Point(1930, 100), 4, 1920, 0, 3840, 1080, 1.25, 1.25) ||
                SegmentIntersectsBounds(new Point(2000, 100), new Point(2100, 100), 4, 0, 0, 1920, 1080, 1, 1) ||
                !SegmentIntersectsBounds(new Point(-10, 100), new Point(10, 100), 4, -1920, 0, 0, 1080, 1.5, 1.5) ||
                !SegmentIntersectsBounds(new Point(-2, 100), new Point(-2, 200), 4, 0, 0, 1920, 1080, 1.5, 1.5))
            {
                throw new InvalidOperationException("Laser monitor intersection self-check failed.");
            }
        }

        private Point ToLocalPoint(Point point)
        {
            // For example, X = 2045 on a screen at BoundX 1920 with scale 1.25 becomes (2045 -
            // 1920) / 1.25 = 100.
            return new Point(
                (point.X - _screen.BoundX) / _dpi.DpiScaleX,
                (point.Y - _screen.BoundY) / _dpi.DpiScaleY);
        }

        private static Pen GetPen(double width)
        {
            // Clamps width to 0..MaximumWidth and rounds up to the next step. Width 1.03 gives
            // 1.03 / 4 * 64 = 16.48, step 17, thickness 1.0625. Width 0 gives step 0, which
            // Math.Max lifts to 1 (0.0625). Width 10 is clamped to step 64 (4.0).
            int widthStep = (int)Math.Ceiling((Math.Max(0, Math.Min(MaximumWidth, width)) / MaximumWidth) * PenSteps);
            return TrailPens[Math.Max(1, widthStep)];
        }

        /// <summary>
        /// Builds one pen for each step from 1 to PenSteps, all sharing one frozen brush; frozen
        /// pens can be reused on every render without change tracking.
        /// </summary>
        private static Pen[] CreateTrailPens()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0xFF, 0x2D, 0x2D));
            brush.Freeze();
            var pens = new Pen[PenSteps + 1];
            for (int i = 1; i <= PenSteps; i++)
            {
                // Round caps and joins cover the points where one segment ends and the next
                // begins.
                var pen = new Pen(brush, MaximumWidth * i / PenSteps)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round,
                };
                pen.Freeze();
                pens[i] = pen;
            }
            return pens;
        }

        private static bool SegmentIntersectsBounds(
            Point start,
            Point end,
            double width,
            double left,
            double top,
            double right,
            double bottom,
            double dpiX,
            double dpiY)
        {
            // Grows the rectangle by half the stroke width, scaled to pixels, so a line just
            // outside an edge whose stroke reaches inside still counts.
            double halfWidth = width / 2;
            left -= halfWidth * dpiX;
            right += halfWidth * dpiX;
            top -= halfWidth * dpiY;
            bottom += halfWidth * dpiY;

            // Clips start + t * (end - start), t in 0..1, against the four edges in turn; minimum
            // and maximum bound the part of t still inside, and any edge that empties that range
            // ends the test. Example: (1910,100) to (1930,100) against left 1917.5 gives direction
            // -20 and distance -7.5, so t from 0.375 onward is inside and the test passes.
            double minimum = 0;
            double maximum = 1;
            double x = end.X - start.X;
            double y = end.Y - start.Y;
            return ClipLine(-x, start.X - left, ref minimum, ref maximum) &&
                   ClipLine(x, right - start.X, ref minimum, ref maximum) &&
                   ClipLine(-y, start.Y - top, ref minimum, ref maximum) &&
                   ClipLine(y, bottom - start.Y, ref minimum, ref maximum);
        }

        /// <summary>
        /// Handles one edge. Zero direction means the line is parallel to it, so the line is inside
        /// only if the start lies on the inner side. A negative direction enters at t = distance /
        /// direction and raises minimum; a positive one leaves there and lowers maximum. Each
        /// rejects when the crossing falls outside the range kept so far, so minimum never passes
        /// maximum.
        /// </summary>
        private static bool ClipLine(double direction, double distance, ref double minimum, ref double maximum)
        {
            if (direction == 0)
            {
                return distance >= 0;
            }

            double intersection = distance / direction;
            if (direction < 0)
            {
                if (intersection > maximum)
                {
                    return false;
                }
                minimum = Math.Max(minimum, intersection);
            }
            else
            {
                if (intersection < minimum)
                {
                    return false;
                }
                maximum = Math.Min(maximum, intersection);
            }
            return true;
        }

        /// <summary>
        /// Shared by every surface; built once when the type is first initialised.
        /// </summary>
        private static readonly Pen[] TrailPens = CreateTrailPens();
    }
}
