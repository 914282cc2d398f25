/*
 * Records pointer strokes as smoothed, timestamped points and turns them into fading line segments
 * for a laser-pointer trail. Callers drive a stroke with StartStroke, AddPoint and EndStroke. Each
 * of these calls first prunes samples older than the trail duration, then RefreshFrame rebuilds
 * the shared Segments list and raises FrameChanged. While any segment is visible, a
 * DispatcherTimer repeats the prune and rebuild every 16 ms. The timer stops itself once the list
 * comes back empty, so an idle trail causes no ticks. A segment's width shrinks both with its age
 * and with its distance from the newest sample of its stroke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace torviria
{
    internal sealed class LaserTrailState : IDisposable
    {
        /// <summary>
        /// Largest drawn width; GetSegmentWidth multiplies it by an eased factor between 0 and 1.
        /// </summary>
        private const double MaximumWidth = 4.0;
        /// <summary>
        /// Number of samples, counted back from a stroke's newest, over which the tail narrows;
        /// segments farther back than this get width zero.
        /// </summary>
        private const int DecayLength = 50;
        /// <summary>
        /// Durations are kept between the minimum and maximum, on a 250 ms grid, by
        /// NormalizeTrailDurationMilliseconds.
        /// </summary>
        internal const int DefaultTrailDurationMilliseconds = 1000;
        internal const int MinimumTrailDurationMilliseconds = 250;
        internal const int MaximumTrailDurationMilliseconds = 3000;
        internal const int TrailDurationStepMilliseconds = 250;
        /// <summary>
        /// Fraction of the way each new point moves from the previous smoothed point toward the raw
        /// input.
        /// </summary>
        private const double SmoothingFactor = 0.6;
        /// <summary>
        /// Created on the constructing thread's dispatcher, so Tick runs there; the lists below are
        /// not locked, and Tick reads and writes them on that thread.
        /// </summary>
        private readonly DispatcherTimer _renderTimer;
        /// <summary>
        /// Strokes that may still draw: finished ones fading out plus the active one.
        /// </summary>
        private readonly List<LaserStroke> _strokes = new List<LaserStroke>();
        /// <summary>
        /// Rebuilt from scratch on every refresh; Segments hands out this same instance, so readers
        /// see its contents change after each FrameChanged.
        /// </summary>
        private readonly List<LaserSegment> _segments = new List<LaserSegment>();
        /// <summary>
        /// Null between EndStroke or Clear and the next StartStroke; AddPoint and EndStroke do
        /// nothing while it is null.
        /// </summary>
        private LaserStroke _activeStroke;
        private int _trailDurationMilliseconds;

        public LaserTrailState(int trailDurationMilliseconds = DefaultTrailDurationMilliseconds)
        {
            _trailDurationMilliseconds = NormalizeTrailDurationMilliseconds(trailDurationMilliseconds);
            // Render priority with a 16 ms interval gives roughly 60 redraws per second; the timer
            // starts stopped, and only RefreshFrame starts it.
            _renderTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _renderTimer.Tick += RenderTimerOnTick;
        }

        public event EventHandler FrameChanged;

        /// <summary>
        /// Returns the live list, not a copy; each refresh replaces its contents and Clear empties
        /// it.
        /// </summary>
        public List<LaserSegment> Segments
        {
            get { return _segments; }
        }

        public int TrailDurationMilliseconds
        {
            get { return _trailDurationMilliseconds; }
        }

        /// <summary>
        /// Clamps to the allowed range, then snaps to the nearest 250 ms step above the minimum,
        /// with halves rounding up. For example, 375 gives 500, and 1130 gives (1130-250)/250 =
        /// 3.52, rounded to 4, so 1250. Out of range, 0 gives 250 and 5000 gives 3000.
        /// </summary>
        public static int NormalizeTrailDurationMilliseconds(int value)
        {
            int clamped = Math.Max(MinimumTrailDurationMilliseconds, Math.Min(MaximumTrailDurationMilliseconds, value));
            int steps = (int)Math.Round((clamped - MinimumTrailDurationMilliseconds) / (double)TrailDurationStepMilliseconds, MidpointRounding.AwayFromZero);
            return MinimumTrailDurationMilliseconds + (steps * TrailDurationStepMilliseconds);
        }

        /// <summary>
        /// Samples are pruned against the new duration at once and the frame is rebuilt, so
        /// shortening the trail removes old points immediately rather than on the next tick.
        /// </summary>
        public void SetTrailDurationMilliseconds(int value)
        {
            int normalized = NormalizeTrailDurationMilliseconds(value);
            if (_trailDurationMilliseconds == normalized)
            {
                return;
            }

            _trailDurationMilliseconds = normalized;
            long now = Stopwatch.GetTimestamp();
            PruneExpiredSamples(now);
            RefreshFrame(now);
        }

        /// <summary>
        /// Any previous active stroke simply becomes a finished one. The new stroke holds one
        /// sample and so no segment, so this refresh leaves the timer stopped unless older strokes
        /// are still visible.
        /// </summary>
        public void StartStroke(int x, int y)
        {
            long now = Stopwatch.GetTimestamp();
            PruneExpiredSamples(now);
            _activeStroke = new LaserStroke(new Point(x, y), now);
            _strokes.Add(_activeStroke);
            RefreshFrame(now);
        }

        /// <summary>
        /// A point whose smoothed position equals the last one is dropped without a refresh.
        /// </summary>
        public void AddPoint(int x, int y)
        {
            if (_activeStroke == null)
            {
                return;
            }

            long now = Stopwatch.GetTimestamp();
            PruneExpiredSamples(now);
            if (!AddPointCore(new Point(x, y), now))
            {
                return;
            }

            // While a visible segment is live the dispatcher timer paces the
            // redraws, so only refresh here when it is not running.
            if (!_renderTimer.IsEnabled)
            {
                RefreshFrame(now);
            }
        }

        /// <summary>
        /// The final point goes through the same smoothing and duplicate check as AddPoint.
        /// </summary>
        public void EndStroke(int x, int y)
        {
            if (_activeStroke == null)
            {
                return;
            }

            long now = Stopwatch.GetTimestamp();
            PruneExpiredSamples(now);
            AddPointCore(new Point(x, y), now);

            // Drop a one-point stroke so it does not linger without a segment.
            if (_activeStroke.Samples.Count < 2)
            {
                _strokes.Remove(_activeStroke);
            }
            _activeStroke = null;

            // The timer keeps running while visible segments remain; otherwise
            // refresh once so the frame is updated.
            if (!_renderTimer.IsEnabled)
            {
                RefreshFrame(now);
            }
        }

        /// <summary>
        /// Drops everything, including any active stroke, so AddPoint is ignored until the next
        /// StartStroke; FrameChanged fires once so listeners redraw an empty trail.
        /// </summary>
        public void Clear()
        {
            _activeStroke = null;
            _strokes.Clear();
            _segments.Clear();
            _renderTimer.Stop();
            FrameChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clear stops the timer and raises FrameChanged one last time before the Tick handler is
        /// detached.
        /// </summary>
        public void Dispose()
        {
            Clear();
            _renderTimer.Tick -= RenderTimerOnTick;
        }

        /// <summary>
        /// Calls to this method are left out of builds without the DEBUG symbol; it throws
        /// InvalidOperationException at the first failed check.
        /// </summary>
        [Conditional("DEBUG")]
        public static void RunDebugSelfCheck()
        {
            if (NormalizeTrailDurationMilliseconds(0) != MinimumTrailDurationMilliseconds ||
                NormalizeTrailDurationMilliseconds(MinimumTrailDurationMilliseconds + 1) != MinimumTrailDurationMilliseconds ||
                NormalizeTrailDurationMilliseconds(MinimumTrailDurationMilliseconds + (TrailDurationStepMilliseconds / 2)) != MinimumTrailDurationMilliseconds + TrailDurationStepMilliseconds ||
                NormalizeTrailDurationMilliseconds(MaximumTrailDurationMilliseconds) != MaximumTrailDurationMilliseconds ||
                NormalizeTrailDurationMilliseconds(MaximumTrailDurationMilliseconds + 1) != MaximumTrailDurationMilliseconds)
            {
                throw new InvalidOperationException("Laser duration normalization self-check failed.");
            }

            // Smoothing (0,0) toward (10,20) by 0.6 must give (6,12).
            Point first = new Point(0, 0);
            Point second = new Point(10, 20);
            Point smoothed = Smooth(first, second);
            if (Math.Abs(smoothed.X - 6.0) > 0.001 || Math.Abs(smoothed.Y - 12.0) > 0.001)
            {
                throw new InvalidOperationException("Laser smoothing self-check failed.");
            }

            // frequency / 2 ticks is half a second. With a 1000 ms trail the time factor is
            // EaseOut(0.5) = 1 - 0.5^4 = 0.9375, and index 59 of 60 gives an index factor of
            // nearly 1, so the width is 4 * 0.9375 = 3.75.
            long frequency = Stopwatch.Frequency;
            long oneSecondAgo = frequency / 2;
            double expectedMidWidth = 3.75;
            double midWidth = GetSegmentWidth(0, oneSecondAgo, 59, 60, DefaultTrailDurationMilliseconds);
            // An age equal to the duration must give zero width at each duration; with 60 samples,
            // index 10 (50 from the end) must be zero and index 11 the first positive one.
            if (Math.Abs(midWidth - expectedMidWidth) > 0.001 ||
                GetSegmentWidth(0, frequency / 4, 59, 60, MinimumTrailDurationMilliseconds) != 0.0 ||
                GetSegmentWidth(0, frequency, 59, 60, DefaultTrailDurationMilliseconds) != 0.0 ||
                GetSegmentWidth(0, frequency * 3, 59, 60, MaximumTrailDurationMilliseconds) != 0.0 ||
                GetSegmentWidth(0, 0, 10, 60, DefaultTrailDurationMilliseconds) != 0.0 ||
                GetSegmentWidth(0, 0, 11, 60, DefaultTrailDurationMilliseconds) <= 0.0 ||
                GetSegmentWidth(0, 0, 0, 60, DefaultTrailDurationMilliseconds) != 0.0)
            {
                throw new InvalidOperationException("Laser decay self-check failed.");
            }

            // One sample must leave the timer stopped, a second point must start it, a live
            // duration change must keep the visible segment, and Clear must stop it.
            LaserTrailState timerTest = new LaserTrailState(DefaultTrailDurationMilliseconds);
            timerTest.StartStroke(0, 0);
            if (timerTest._segments.Count != 0 || timerTest._renderTimer.IsEnabled)
            {
                throw new InvalidOperationException("One-point laser timer self-check failed.");
            }

            timerTest.AddPoint(10, 10);
            if (timerTest._segments.Count != 1 || !timerTest._renderTimer.IsEnabled)
            {
                throw new InvalidOperationException("Visible laser timer self-check failed.");
            }

            timerTest.SetTrailDurationMilliseconds(MinimumTrailDurationMilliseconds);
            if (timerTest.TrailDurationMilliseconds != MinimumTrailDurationMilliseconds ||
                timerTest._segments.Count != 1 ||
                !timerTest._renderTimer.IsEnabled)
            {
                throw new InvalidOperationException("Live laser duration self-check failed.");
            }

            timerTest.Clear();
            if (timerTest._renderTimer.IsEnabled ||
                timerTest._strokes.Count != 0 ||
                timerTest._segments.Count != 0)
            {
                throw new InvalidOperationException("Empty laser timer self-check failed.");
            }

            timerTest.SetTrailDurationMilliseconds(DefaultTrailDurationMilliseconds);
            // BuildSegments alone, without pruning, must drop the stroke stamped at 0 (age 1000
            // ms, width 0) and keep the one half a second younger.
            LaserStroke expiredStroke = new LaserStroke(new Point(0, 0), 0);
            expiredStroke.Add(new Point(1, 1), 0);
            LaserStroke recentStroke = new LaserStroke(new Point(10, 10), oneSecondAgo);
            recentStroke.Add(new Point(11, 11), oneSecondAgo);
            BuildSegments(new List<LaserStroke> { expiredStroke, recentStroke }, timerTest._segments, frequency, timerTest._trailDurationMilliseconds);
            if (timerTest._segments.Count != 1)
            {
                throw new InvalidOperationException("Independent laser stroke expiry self-check failed.");
            }

            timerTest._strokes.Clear();
            timerTest._segments.Clear();
            // An active stroke whose samples are exactly one duration old is emptied by pruning
            // but stays in the list; the refresh must then find no segment and stop the timer.
            timerTest._activeStroke = new LaserStroke(new Point(0, 0), 0);
            timerTest._activeStroke.Add(new Point(1, 1), 0);
            timerTest._strokes.Add(timerTest._activeStroke);
            timerTest._renderTimer.Start();
            timerTest.PruneExpiredSamples(frequency);
            timerTest.RefreshFrame(frequency);
            if (timerTest._segments.Count != 0 || timerTest._renderTimer.IsEnabled)
            {
                throw new InvalidOperationException("Expired active laser timer self-check failed.");
            }

            timerTest.Dispose();
        }

        /// <summary>
        /// Returns false when the point is dropped, which AddPoint uses to skip a needless refresh.
        /// The check compares smoothed positions, so repeated raw coordinates still add samples
        /// while smoothing catches up: from (0,0), raw (10,20) twice yields (6,12), then
        /// (9.6,19.2).
        /// </summary>
        private bool AddPointCore(Point point, long now)
        {
            // LastPoint is used rather than the newest sample because pruning can leave the active
            // stroke with no samples.
            Point smoothed = Smooth(_activeStroke.LastPoint, point);
            // The mouse hook can report the same screen coordinates
            // repeatedly. Without this guard each duplicate adds a point whose
            // traveled distance is zero but whose timestamp is new, which keeps
            // a stopped stroke alive longer than the configured duration.
            if (smoothed == _activeStroke.LastPoint)
            {
                return false;
            }
            _activeStroke.Add(smoothed, now);
            return true;
        }

        /// <summary>
        /// Linear interpolation from previous toward point by SmoothingFactor, so each input moves
        /// the trail only part of the way, which steadies jittery lines at the cost of some lag.
        /// </summary>
        private static Point Smooth(Point previous, Point point)
        {
            return new Point(
                previous.X + ((point.X - previous.X) * SmoothingFactor),
                previous.Y + ((point.Y - previous.Y) * SmoothingFactor));
        }

        /// <summary>
        /// The width is MaximumWidth times the smaller of two eased factors: one for age, one for
        /// position in the stroke. Math.Max(1, …) keeps a zero duration from dividing by zero.
        /// </summary>
        private static double GetSegmentWidth(long timestamp, long now, int currentIndex, int totalLength, int trailDurationMilliseconds)
        {
            // Ticks times 1000 over ticks per second gives elapsed milliseconds, the duration's
            // unit; a timestamp later than now counts as zero age.
            double secondsElapsed = Math.Max(0, now - timestamp) * 1000.0 / Stopwatch.Frequency;
            double timeDecay = Math.Max(0, 1.0 - (secondsElapsed / Math.Max(1, trailDurationMilliseconds)));
            // totalLength - currentIndex counts samples from this one to the stroke's end. The
            // newest gives 1, so (50-1)/50 = 0.98, and 50 or more gives 0, so at most the newest
            // 49 segments of a stroke can draw.
            double normalizedIndex = (DecayLength - Math.Min(DecayLength, totalLength - currentIndex)) / 50.0;
            // Taking the minimum lets whichever fade is further along decide the width.
            double taperedDecay = Math.Min(EaseOut(normalizedIndex), EaseOut(timeDecay));
            return MaximumWidth * taperedDecay;
        }

        /// <summary>
        /// Quartic ease-out on a value clamped to 0..1, 1 - (1 - v)^4: 0 maps to 0, 0.5 to 0.9375
        /// and 1 to 1, so it rises fast early and flattens near 1.
        /// </summary>
        private static double EaseOut(double value)
        {
            double progress = 1.0 - Math.Max(0, Math.Min(1, value));
            double squared = progress * progress;
            return 1.0 - (squared * squared);
        }

        /// <summary>
        /// Each consecutive sample pair within a stroke becomes one segment, sized from the later
        /// sample's timestamp and index. Strokes are never joined to each other. Zero-width pairs
        /// are skipped, so the list holds only drawable pieces and an empty list tells RefreshFrame
        /// to stop the timer.
        /// </summary>
        private static void BuildSegments(List<LaserStroke> strokes, List<LaserSegment> segments, long now, int trailDurationMilliseconds)
        {
            segments.Clear();
            for (int r = 0; r < strokes.Count; r++)
            {
                LaserStroke stroke = strokes[r];
                for (int i = 1; i < stroke.Samples.Count; i++)
                {
                    double width = GetSegmentWidth(stroke.Samples[i].Timestamp, now, i, stroke.Samples.Count, trailDurationMilliseconds);
                    if (width > 0)
                    {
                        // Keep the original sample endpoints so the trail
                        // reaches the last recorded position.
                        segments.Add(new LaserSegment(
                            stroke.Samples[i - 1].Point,
                            stroke.Samples[i].Point,
                            width));
                    }
                }
            }
        }

        /// <summary>
        /// Each tick ages the trail; RefreshFrame stops the timer once nothing is left to draw.
        /// </summary>
        private void RenderTimerOnTick(object sender, EventArgs e)
        {
            long now = Stopwatch.GetTimestamp();
            PruneExpiredSamples(now);
            RefreshFrame(now);
        }

        private void PruneExpiredSamples(long now)
        {
            // Trail duration converted to Stopwatch ticks, never less than one tick.
            long durationTicks = Math.Max(1, (Stopwatch.Frequency * _trailDurationMilliseconds) / 1000);

            // Age every stroke independently. A finished old sample must not
            // survive until a later stroke happens to be pruned first.
            for (int strokeIndex = _strokes.Count - 1; strokeIndex >= 0; strokeIndex--)
            {
                // Walking backwards lets RemoveAt drop a stroke without shifting strokes not yet
                // visited.
                LaserStroke stroke = _strokes[strokeIndex];
                // Samples are appended in time order, so expired ones sit at the front; a sample
                // exactly one duration old counts as expired.
                while (stroke.Samples.Count > 0 && now - stroke.Samples[0].Timestamp >= durationTicks)
                {
                    stroke.Samples.RemoveAt(0);
                }

                // Finished strokes with fewer than two samples can never form a segment and are
                // dropped; the active stroke stays even when empty so later points can still join
                // it.
                if (!ReferenceEquals(stroke, _activeStroke) && stroke.Samples.Count < 2)
                {
                    _strokes.RemoveAt(strokeIndex);
                }
            }
        }

        /// <summary>
        /// Segments are rebuilt first so the timer decision and FrameChanged listeners both see the
        /// current list.
        /// </summary>
        private void RefreshFrame(long now)
        {
            BuildSegments(_strokes, _segments, now, _trailDurationMilliseconds);
            if (_segments.Count == 0)
            {
                _renderTimer.Stop();
            }
            else if (!_renderTimer.IsEnabled)
            {
                _renderTimer.Start();
            }
            FrameChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// One stroke's samples, oldest first, plus the last accepted point, which survives even
        /// when pruning removes every sample.
        /// </summary>
        private sealed class LaserStroke
        {
            public readonly List<LaserSample> Samples = new List<LaserSample>();

            public LaserStroke(Point point, long timestamp)
            {
                LastPoint = point;
                Samples.Add(new LaserSample(point, timestamp));
            }

            public Point LastPoint { get; private set; }

            public void Add(Point point, long timestamp)
            {
                LastPoint = point;
                Samples.Add(new LaserSample(point, timestamp));
            }
        }

        /// <summary>
        /// One accepted point with its raw Stopwatch timestamp in ticks.
        /// </summary>
        private sealed class LaserSample
        {
            public LaserSample(Point point, long timestamp)
            {
                Point = point;
                Timestamp = timestamp;
            }

            public Point Point { get; }
            public long Timestamp { get; }
        }
    }

}
