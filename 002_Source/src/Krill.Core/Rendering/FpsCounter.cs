using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Krill.Data;

namespace Krill.Rendering;

/// <summary>
/// Tracks frame rate and performance metrics for the viewer
/// </summary>
public class FpsCounter
{
    private Stopwatch stopwatch = new Stopwatch();
    private Queue<double> frameTimes = new Queue<double>();
    private const int FRAME_SAMPLE_COUNT = 60; // Average over last 60 frames
    private double lastFrameTimeMs = 0;
    private double averageFrameTimeMs = 0;
    private double currentFps = 0;
    private double lastFrameTimestampMs = 0;
    private double lastSortTimeMs = 0;

    public double CurrentFps => currentFps;
    public double AverageFrameTime => averageFrameTimeMs;
    public double LastFrameTime => lastFrameTimeMs;
    public double LastSortTime => lastSortTimeMs;

    public FpsCounter()
    {
        stopwatch.Start();
        // Seeds the timestamp so the first RecordFrame measures from construction.
        lastFrameTimestampMs = stopwatch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Mark the end of a frame and update metrics. Call this AFTER rendering is complete.
    /// </summary>
    public void RecordFrame()
    {
        double now = stopwatch.Elapsed.TotalMilliseconds;
        double frameTimeMs = now - lastFrameTimestampMs;
        lastFrameTimestampMs = now;

        // Keeps a rolling window of at most 60 samples; the queue is never empty when averaged
        // because the enqueue comes first.
        frameTimes.Enqueue(frameTimeMs);
        if (frameTimes.Count > FRAME_SAMPLE_COUNT)
            frameTimes.Dequeue();

        lastFrameTimeMs = frameTimeMs;
        averageFrameTimeMs = frameTimes.Average();
        // FPS comes from the windowed average, not the last frame: an average of 16.67 ms gives
        // about 60 FPS.
        currentFps = averageFrameTimeMs > 0 ? 1000.0 / averageFrameTimeMs : 0;
    }

    /// <summary>
    /// Record the time spent sorting splats this frame
    /// </summary>
    public void RecordSortTime(double sortTimeMs)
    {
        // Stored as given; this class does not time the sort itself.
        lastSortTimeMs = sortTimeMs;
    }

    /// <summary>
    /// Reset FPS counter
    /// </summary>
    public void Reset()
    {
        // The timestamp is left as is, so the first frame after a reset spans back to the previous
        // RecordFrame call.
        frameTimes.Clear();
        lastFrameTimeMs = 0;
        averageFrameTimeMs = 0;
        currentFps = 0;
        lastSortTimeMs = 0;
    }

    /// <summary>
    /// Formatted FPS display string
    /// </summary>
    public string GetDisplayString()
    {
        return $"FPS: {currentFps:F1} | Frame: {lastFrameTimeMs:F2}ms | Sort: {lastSortTimeMs:F2}ms";
    }

    /// <summary>
    /// Detailed performance information
    /// </summary>
    public string GetDetailedString()
    {
        return $"FPS: {currentFps:F1} | Frame: {lastFrameTimeMs:F2}ms (Avg: {averageFrameTimeMs:F2}ms) | Sort: {lastSortTimeMs:F2}ms";
    }
}
