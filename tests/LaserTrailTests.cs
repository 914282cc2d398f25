using System;
using System.Windows.Threading;
using Xunit;

namespace torviria.Tests
{
    public class LaserTrailTests
    {
        [Fact]
        public void StrokeDrawsSegmentsThatFadeAfterTheDuration()
        {
            using var trail = new LaserTrailState(LaserTrailState.MinimumTrailDurationMilliseconds);
            int frames = 0;
            trail.FrameChanged += (sender, e) => frames++;

            trail.StartStroke(0, 0);
            trail.AddPoint(40, 10);
            trail.AddPoint(80, 30);
            trail.EndStroke(120, 60);
            Assert.NotEmpty(trail.Segments);
            Assert.True(frames > 0);

            // The render timer ticks on this thread's dispatcher; let it run past the duration.
            var frame = new DispatcherFrame();
            var stop = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            stop.Tick += (sender, e) =>
            {
                stop.Stop();
                frame.Continue = false;
            };
            stop.Start();
            Dispatcher.PushFrame(frame);

            Assert.Empty(trail.Segments);
        }

        [Fact]
        public void OnePointStrokeLeavesNoSegment()
        {
            using var trail = new LaserTrailState();

            trail.StartStroke(5, 5);
            trail.EndStroke(5, 5);

            Assert.Empty(trail.Segments);
        }

        [Fact]
        public void DurationIsNormalizedToItsSteps()
        {
            using var trail = new LaserTrailState();

            trail.SetTrailDurationMilliseconds(375);
            Assert.Equal(500, trail.TrailDurationMilliseconds);
            trail.SetTrailDurationMilliseconds(5000);
            Assert.Equal(3000, trail.TrailDurationMilliseconds);
        }

        [Fact]
        public void TrailPassesItsSelfCheck()
        {
            LaserTrailState.RunDebugSelfCheck();
        }
    }
}
