using System.Diagnostics;
using System.Linq;

namespace Krill.Rendering
{
    /// <summary>
    /// Tracks and displays frame rate statistics
    /// </summary>
    public class FpsCounter
    {
        private Stopwatch stopwatch = new Stopwatch();
        private System.Collections.Generic.Queue<double> recentFrameTimes = new System.Collections.Generic.Queue<double>();
        private const int SAMPLE_COUNT = 60; // Average over 60 frames

        private double lastTimestamp = 0;
        private double lastFrameTime = 0;
        private double avgFrameTime = 0;
        private double currentFps = 0;
        private double sortTimeMs = 0;

        public double CurrentFps => currentFps;
        public double AverageFrameTime => avgFrameTime;
        public double LastFrameTime => lastFrameTime;
        public double LastSortTime => sortTimeMs;

        public FpsCounter()
        {
            stopwatch.Start();
            // Seeding the timestamp here makes the first recorded frame time span from
            // construction to the first RecordFrame call, not from zero.
            lastTimestamp = stopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Record a frame was rendered and update statistics
        /// </summary>
        public void RecordFrame()
        {
            double now = stopwatch.Elapsed.TotalMilliseconds;
            double frameTime = now - lastTimestamp;
            lastTimestamp = now;

            // Add to recent samples
            recentFrameTimes.Enqueue(frameTime);
            // At most SAMPLE_COUNT samples are kept, so the average covers the latest 60 frames,
            // or fewer until that many have been recorded.
            if (recentFrameTimes.Count > SAMPLE_COUNT)
                recentFrameTimes.Dequeue();

            // Update statistics
            this.lastFrameTime = frameTime;
            this.avgFrameTime = recentFrameTimes.Average();
            // The rate comes from the windowed average, e.g. an average of 20 ms gives 50 FPS; a
            // zero average yields 0 instead of dividing by zero.
            this.currentFps = avgFrameTime > 0 ? 1000.0 / avgFrameTime : 0;
        }

        /// <summary>
        /// Record depth sort time
        /// </summary>
        public void RecordSortTime(double sortTimeMs)
        {
            this.sortTimeMs = sortTimeMs;
        }

        /// <summary>
        /// Reset statistics
        /// </summary>
        public void Reset()
        {
            // lastTimestamp is kept, so the first frame after a reset still measures from the last
            // RecordFrame call.
            recentFrameTimes.Clear();
            lastFrameTime = 0;
            avgFrameTime = 0;
            currentFps = 0;
            sortTimeMs = 0;
        }

        /// <summary>
        /// Get formatted FPS string for display
        /// </summary>
        public string GetDisplayString()
        {
            return $"FPS: {currentFps:F1} | Frame: {lastFrameTime:F2}ms | Sort: {sortTimeMs:F2}ms";
        }

        /// <summary>
        /// Get detailed FPS string
        /// </summary>
        public string GetDetailedString()
        {
            return $"FPS: {currentFps:F1}\n" +
                   $"Last Frame: {lastFrameTime:F2}ms\n" +
                   $"Avg Frame: {avgFrameTime:F2}ms\n" +
                   $"Sort Time: {sortTimeMs:F2}ms";
        }
    }
}
