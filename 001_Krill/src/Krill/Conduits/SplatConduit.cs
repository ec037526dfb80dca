using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Mathematics;
using App.Resources;
using Clipping;
using Krill.Commands;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Krill.UI;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using DrawingColor = System.Drawing.Color;

namespace Krill.Conduits;

/// SplatConduit for native splat rendering
public partial class SplatConduit : DisplayConduit
{
    /// <summary>
    /// Number of most recent samples each timing queue keeps, so every average covers at most 240
    /// draws, about four seconds at 60 draws per second.
    /// </summary>
    private const int ConduitPerfWindowSize = 240;
    /// <summary>
    /// ShRest bytes per splat. An object's ShRest array is accepted only when its length equals
    /// splat count × 45, and merged buffers place splat j at byte j × 45.
    /// </summary>
    private const int ShRestStride = 45;
    /// <summary>
    /// Smallest total splat count that TryStartBackgroundMerge packs off the UI thread. Smaller
    /// scenes are merged synchronously inside RefreshMergedData.
    /// </summary>
    private const long BackgroundMergeMinSplats = 10000000L;
    /// <summary>
    /// DateTime ticks are 100 ns, so 10,000,000 ticks is one second, the minimum gap between two
    /// bounding-box probe log lines.
    /// </summary>
    private const long ProbeLogIntervalTicks = 10000000L;
    /// <summary>
    /// Added to Environment.TickCount64 after a failed merge. Until that tick passes, DrawSplats
    /// skips the descriptor drift check, so a failing merge is not marked dirty again on every
    /// frame.
    /// </summary>
    private const long MergeRetryDelayMs = 10000L;
    /// <summary>
    /// World-unit distance within which camera location and target both count as unchanged since
    /// the last frame.
    /// </summary>
    private const double CameraEpsilon = 0.001;
    /// <summary>
    /// Weight of the newest sample in the exponential smoothing of camera speeds. A jump from 0 to
    /// 1000 moves the smoothed value to 200 on the first frame and 360 on the second.
    /// </summary>
    private const float MotionSmoothing = 0.2f;
    /// <summary>
    /// A frame counts toward settling when raw speed ≤ 120 units/s, movement ≤ 2 units and smoothed
    /// angular speed ≤ 2°/s. After two such frames in a row, the smoothed speeds snap to the raw
    /// values.
    /// </summary>
    private const int SettleFramesRequired = 2;
    private const float SettleSpeedMmPerSec = 120f;
    private const double SettleDistanceMm = 2d;
    private const float SettleAngularDegPerSec = 2f;
    /// <summary>
    /// A frame is calm when smoothed speed ≤ 700 and smoothed angular speed ≤ 12°/s. Calm frames
    /// clear the result-hold counter.
    /// </summary>
    private const float CalmSpeedMmPerSec = 700f;
    private const float CalmAngularDegPerSec = 12f;
    /// <summary>
    /// Divisor that turns the byte counters in the background-merge log into GiB.
    /// </summary>
    private const double BytesPerGiB = 1024d * 1024d * 1024d;

    /// <summary>
    /// Directly supplied data from the SetSplatData overloads. Each overload nulls the other field,
    /// so at most one is set. InitializeGpu falls back to them only when no merged data exists on
    /// its first pass.
    /// </summary>
    private float[]? _splatPositions;
    private SplatData[]? _splatDatas;
    /// <summary>
    /// Set on the first InitializeGpu pass even when the hardware check fails, so initialization is
    /// attempted once per conduit.
    /// </summary>
    private bool _gpu_initialized;
    /// <summary>
    /// Set when the OpenGL check fails. DrawSplats then renders through IdleDispatcher with no
    /// GpuRenderer, and RefreshMergedData is no longer reached from InitializeGpu.
    /// </summary>
    private bool _native_render_disabled;
    /// <summary>
    /// Together with _merge_data_dirty, tells RefreshMergedData that a re-merge and upload is due.
    /// Both are cleared after success, failure, or the start of a background merge.
    /// </summary>
    private bool _gpu_needs_update;
    private GpuRenderer? _gpu_renderer;
    /// <summary>
    /// Display box reported to Rhino for bounding-box and zoom-extents calculation. Null when there
    /// is nothing to draw.
    /// </summary>
    private BoundingBox? _cachedBBox;
    /// <summary>
    /// Sort box built from quantization ranges where available. GetSortBoundingBox falls back to
    /// _cachedBBox when this is null.
    /// </summary>
    private BoundingBox? _sortBBox;
    /// <summary>
    /// Cleared whenever merged content is invalidated, a background merge starts, or a background
    /// result is applied.
    /// </summary>
    private SplatData[]? _cached_merged_data;
    /// <summary>
    /// Cleared after every successful upload. While it is false, RefreshMergedData only recomputes
    /// bounding boxes instead of uploading again.
    /// </summary>
    private bool _merged_data_needs_upload;
    /// <summary>
    /// Camera state from the previous frame, read by TryGetDrawFrameDecision to derive linear and
    /// angular speed.
    /// </summary>
    private Point3d _lastCameraLocation;
    private Point3d _lastCameraTarget = Point3d.Unset;
    private bool _hasLastCamera;
    private DateTime _lastCameraTime = DateTime.Now;
    /// <summary>
    /// Frame counters carried between frames. Any non-zero hold, catch-up or residency counter
    /// makes IsCameraUnchanged false, so each one keeps being updated while the camera is still.
    /// </summary>
    private int _settleFrameCount;
    private int _resultHoldFrames;
    private int _catchUpLatchFrames;
    private int _edgeResidencyFrames;
    /// <summary>
    /// Exponentially smoothed linear and angular camera speeds, in units per second and degrees per
    /// second.
    /// </summary>
    private float _smoothedMotionSpeed;
    private float _smoothedAngularSpeed;
    private Vector3d _lastViewDirection = Vector3d.Unset;
    private bool _hasLastViewDirection;

    /// <summary>
    /// CPU times of the most recent pre-draw, composite, overlay and render passes, exposed through
    /// the Last*CpuTimeMs properties.
    /// </summary>
    private double _lastPreDrawObjectsCpuTimeMs;
    private double _lastSplatCompositeCpuTimeMs;
    private double _lastDrawOverlayCpuTimeMs;
    private double _lastRenderSplatsCpuTimeMs;

    /// <summary>
    /// True from the start of a background merge until its result, cancellation or failure is
    /// handled. While it is true, RefreshMergedData does not merge synchronously, and the delta
    /// fast paths refuse.
    /// </summary>
    private bool _background_merge_in_flight;
    /// <summary>
    /// Incremented for each background merge. A result or cancellation is acted on only when its
    /// captured generation still equals this value, so a superseded task cannot overwrite newer
    /// state.
    /// </summary>
    private int _background_merge_generation;
    private CancellationTokenSource? _background_merge_cts;
    /// <summary>
    /// Source stamps captured when the running background merge started. Each draw compares them
    /// with fresh stamps and cancels the task on mismatch.
    /// </summary>
    private List<KrillMergeSourceStamp>? _background_merge_stamps;
    private long _merge_retry_after_tick;
    /// <summary>
    /// Static, so it is shared by every conduit instance. It is updated with compare-exchange so
    /// that at most one caller logs per interval.
    /// </summary>
    private static long s_lastProbeLogTicks;

    /// <summary>
    /// Maps each source id (object id, or proxy id when the object id is empty) to its start index
    /// and splat count in the merged buffer. Cleared whenever merged data is marked dirty.
    /// </summary>
    private readonly Dictionary<Guid, RosterEntry> _roster = new Dictionary<Guid, RosterEntry>();
    /// <summary>
    /// Starts true so that the first draw performs a merge.
    /// </summary>
    private bool _merge_data_dirty = true;
    /// <summary>
    /// Parallel to _desc_source_ids: entry i describes the i-th enabled object in merge order, with
    /// its start index, count and column-major transform.
    /// </summary>
    private List<ObjectDescriptor> _descriptor_merge = new List<ObjectDescriptor>();
    private readonly List<Guid> _desc_source_ids = new List<Guid>();
    /// <summary>
    /// Scratch lists reused by HasDescriptorDrift on every draw so the check does not allocate new
    /// lists each frame.
    /// </summary>
    private readonly List<Guid> _scratch_source_ids = new List<Guid>();
    private readonly List<int> _scratch_source_counts = new List<int>();
    /// <summary>
    /// Leaf-order caches keyed by source id. A cached order is reused only when the splat count,
    /// leaf count and leaf-order version all still match.
    /// </summary>
    private readonly Dictionary<Guid, int[]> _leafOrderCache = new Dictionary<Guid, int[]>();
    /// <summary>
    /// Inverse-order cache. An entry is reused only while its Order is the same array instance that
    /// GetLeafOrder returns.
    /// </summary>
    private readonly Dictionary<Guid, (int[] Order, int[] Inverse)> _inverseOrderCache = new Dictionary<Guid, (int[] Order, int[] Inverse)>();
    private readonly Dictionary<Guid, int> _leafOrderCountCache = new Dictionary<Guid, int>();
    private readonly Dictionary<Guid, int> _leafOrderLeafCountCache = new Dictionary<Guid, int>();
    private readonly Dictionary<Guid, int> _leafOrderVersionCache = new Dictionary<Guid, int>();

    private FpsCounter _fps_counter = new FpsCounter();
    /// <summary>
    /// Capacity is four above the window size, because Sample enqueues before trimming and so
    /// briefly holds 241 items.
    /// </summary>
    private readonly Queue<double> g_preDrawObjectsCpuMs = new Queue<double>(ConduitPerfWindowSize + 4);
    private readonly Queue<double> g_splatCompositeCpuMs = new Queue<double>(ConduitPerfWindowSize + 4);
    private readonly Queue<double> g_drawOverlayCpuMs = new Queue<double>(ConduitPerfWindowSize + 4);
    private readonly Queue<double> g_renderSplatsCpuMs = new Queue<double>(ConduitPerfWindowSize + 4);

    // Neighbouring corners of each bounding-box corner (GetCorners order)
    private static readonly int[][] g_bbox_edge_neighbors = new int[][]
    {
        new int[] { 1, 3, 4 }, new int[] { 0, 2, 5 }, new int[] { 1, 3, 6 }, new int[] { 0, 2, 7 },
        new int[] { 0, 5, 7 }, new int[] { 1, 4, 6 }, new int[] { 2, 5, 7 }, new int[] { 3, 4, 6 }
    };

    /// <summary>
    /// Static handle to a conduit instance. Nothing in this class assigns it.
    /// </summary>
    public static SplatConduit Instance { get; set; }

    // FPS overlay (default off)
    private static bool _show_fps_counter = false;
    /// <summary>
    /// When true, DrawSplats records a frame on every draw and DrawOverlay prints the counter at
    /// the top right.
    /// </summary>
    public static bool ShowFpsCounter
    {
        get => _show_fps_counter;
        set => _show_fps_counter = value;
    }

    // Screen-space diagonal cull threshold in fraction of viewport.
    private static float _screen_space_cull_limit = 0.25f;
    public static float ScreenSpaceCullLimit { get => _screen_space_cull_limit; set => _screen_space_cull_limit = value; }

    // Alpha threshold below which splats are discarded.
    private static float _base_alpha_discard_threshold = 0.015f;
    /// <summary>
    /// The setter stores the value as given. The Min, Max and Default properties below give the
    /// range 0 to 0.25 and the default 0.015.
    /// </summary>
    public static float BaseAlphaDiscardThreshold
    {
        get => _base_alpha_discard_threshold;
        set => _base_alpha_discard_threshold = value;
    }
    public static float BaseAlphaDiscardThresholdMinValue => 0.0f;
    public static float BaseAlphaDiscardThresholdMaxValue => 0.25f;
    public static float BaseAlphaDiscardThresholdDefaultValue => 0.015f;

    // Motion-aware subpixel cull, gated by view-space depth.
    private static bool _use_smoothed_motion_subpixel_culling = true;
    /// <summary>
    /// Default limit of 1.2 px, matching MotionSubPixelCullLimitDefaultPxValue. The depth start
    /// (35000) and blend distance (20000) have no default properties. Their bounds are below.
    /// </summary>
    private static float _motion_subpixel_cull_limit_px = 1.2f;
    private static float _motion_subpixel_cull_depth_start_mm = 35000f;
    private static float _motion_subpixel_cull_depth_blend_mm = 20000f;
    public static bool UseSmoothedMotionSubPixelCulling
    {
        get => _use_smoothed_motion_subpixel_culling;
        set => _use_smoothed_motion_subpixel_culling = value;
    }

    public static float MotionSubPixelCullLimitPx
    {
        get => _motion_subpixel_cull_limit_px;
        set => _motion_subpixel_cull_limit_px = value;
    }

    public static float MotionSubPixelCullDepthStartMm
    {
        get => _motion_subpixel_cull_depth_start_mm;
        set => _motion_subpixel_cull_depth_start_mm = value;
    }

    public static float MotionSubPixelCullDepthBlendDistanceMm
    {
        get => _motion_subpixel_cull_depth_blend_mm;
        set => _motion_subpixel_cull_depth_blend_mm = value;
    }

    /// <summary>
    /// Bounds and defaults for the tuning values above. The setters themselves do not enforce them.
    /// </summary>
    public static float MotionSubPixelCullLimitMinPxValue => 0.5f;
    public static float MotionSubPixelCullLimitMaxPxValue => 2.0f;
    public static float MotionSubPixelCullLimitDefaultPxValue => 1.2f;
    public static float MotionSubPixelCullDepthStartMmMinValue => 1000f;
    public static float MotionSubPixelCullDepthStartMmMaxValue => 200000f;
    public static float MotionSubPixelCullDepthBlendDistanceMmMinValue => 1000f;
    public static float MotionSubPixelCullDepthBlendDistanceMmMaxValue => 200000f;

    /// <summary>
    /// Returns null until SetSplatData has created the renderer.
    /// </summary>
    public GpuRenderer GetGpuRenderer() => _gpu_renderer;
    public FpsCounter GetFpsCounter() => _fps_counter;

    /// <summary>
    /// Values from the latest draw. ResetConduitPerfSnapshot sets them to 0.
    /// </summary>
    public double LastPreDrawObjectsCpuTimeMs => _lastPreDrawObjectsCpuTimeMs;
    public double LastSplatCompositeCpuTimeMs => _lastSplatCompositeCpuTimeMs;
    public double LastDrawOverlayCpuTimeMs => _lastDrawOverlayCpuTimeMs;
    public double LastRenderSplatsCpuTimeMs => _lastRenderSplatsCpuTimeMs;

    public bool IsBackgroundMergeInFlight => _background_merge_in_flight;

    /// <summary>
    /// Per-frame result of TryGetDrawFrameDecision. That method passes the interaction state as
    /// navigating and the result-hold flag as cameraChanging, so IsCameraChanging means "hold the
    /// previous result".
    /// </summary>
    internal readonly struct DrawFrameDecision
    {
        private readonly bool _navigating;
        private readonly bool _cameraChanging;
        private readonly bool _catchUp;
        private readonly bool _edgeResidency;
        private readonly bool _cullingSuppressed;

        public DrawFrameDecision(
            bool navigating,
            bool cameraChanging,
            bool catchUp,
            bool edgeResidency,
            bool cullingSuppressed = false)
        {
            _navigating = navigating;
            _cameraChanging = cameraChanging;
            _catchUp = catchUp;
            _edgeResidency = edgeResidency;
            _cullingSuppressed = cullingSuppressed;
        }

        public bool IsNavigating => _navigating;
        public bool IsCameraChanging => _cameraChanging;
        public bool UseCatchUp => _catchUp;
        public bool HasEdgeResidency => _edgeResidency;
        public bool IsCullingSuppressed => _cullingSuppressed;

        /// <summary>
        /// All flags false. TryGetDrawFrameDecision returns this when the camera is unchanged or
        /// when no decision can be made.
        /// </summary>
        public static DrawFrameDecision Empty
            => new DrawFrameDecision(false, false, false, false, false);
    }

    /// <summary>
    /// Averages over the rolling timing windows. Each window fills independently, so the per-window
    /// sample counts show how many draws back each average.
    /// </summary>
    public readonly struct ConduitPerfSnapshot
    {
        public readonly int WindowSize;
        public readonly int PreDrawSampleCount;
        public readonly int SplatCompositeSampleCount;
        public readonly int DrawOverlaySampleCount;
        public readonly int RenderSplatsSampleCount;
        public readonly double AveragePreDrawObjectsCpuMs;
        public readonly double AverageSplatCompositeCpuMs;
        public readonly double AverageDrawOverlayCpuMs;
        public readonly double AverageRenderSplatsCpuMs;

        public ConduitPerfSnapshot(
            int windowSize,
            int preDrawSampleCount,
            int splatCompositeSampleCount,
            int drawOverlaySampleCount,
            int renderSplatsSampleCount,
            double averagePreDrawObjectsCpuMs,
            double averageSplatCompositeCpuMs,
            double averageDrawOverlayCpuMs,
            double averageRenderSplatsCpuMs)
        {
            WindowSize = windowSize;
            PreDrawSampleCount = preDrawSampleCount;
            SplatCompositeSampleCount = splatCompositeSampleCount;
            DrawOverlaySampleCount = drawOverlaySampleCount;
            RenderSplatsSampleCount = renderSplatsSampleCount;
            AveragePreDrawObjectsCpuMs = averagePreDrawObjectsCpuMs;
            AverageSplatCompositeCpuMs = averageSplatCompositeCpuMs;
            AverageDrawOverlayCpuMs = averageDrawOverlayCpuMs;
            AverageRenderSplatsCpuMs = averageRenderSplatsCpuMs;
        }
    }

    /// <summary>
    /// A window with no samples reports an average of 0.
    /// </summary>
    public ConduitPerfSnapshot GetConduitPerfSnapshot()
        => new ConduitPerfSnapshot(
            ConduitPerfWindowSize,
            g_preDrawObjectsCpuMs.Count,
            g_splatCompositeCpuMs.Count,
            g_drawOverlayCpuMs.Count,
            g_renderSplatsCpuMs.Count,
            Average(g_preDrawObjectsCpuMs),
            Average(g_splatCompositeCpuMs),
            Average(g_drawOverlayCpuMs),
            Average(g_renderSplatsCpuMs));

    /// <summary>
    /// Clears every timing window and last value, so a new measurement run starts from empty
    /// averages.
    /// </summary>
    public void ResetConduitPerfSnapshot()
    {
        g_preDrawObjectsCpuMs.Clear();
        g_splatCompositeCpuMs.Clear();
        g_drawOverlayCpuMs.Clear();
        g_renderSplatsCpuMs.Clear();
        _lastPreDrawObjectsCpuTimeMs = 0;
        _lastSplatCompositeCpuTimeMs = 0;
        _lastDrawOverlayCpuTimeMs = 0;
        _lastRenderSplatsCpuTimeMs = 0;
    }

    /// <summary>
    /// NaN, infinite and negative timings are stored as 0 so they cannot corrupt the average. The
    /// oldest samples are dropped once the queue exceeds 240.
    /// </summary>
    private static void Sample(Queue<double> samples, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            value = 0;
        samples.Enqueue(value);
        while (samples.Count > ConduitPerfWindowSize)
            samples.Dequeue();
    }

    /// <summary>
    /// Sums the whole queue on each call. An empty queue gives 0 instead of dividing by zero.
    /// </summary>
    private static double Average(Queue<double> samples)
        => samples.Count == 0 ? 0 : samples.Sum() / samples.Count;

    /// Set splat data for rendering (positions only)
    public void SetSplatData(float[] positions)
    {
        // Only InitializeGpu's first pass reads these positions. It expands each x, y, z triple
        // into a default splat.
        _splatPositions = positions;
        _splatDatas = null;
    }

    /// Set splat data for rendering (full 14 floats per splat)
    public void SetSplatData(SplatData[] splats, int leafCount = -1)
    {
        // Replaces the direct data and marks the merge dirty. That clears the roster and
        // recomputes _cachedBBox from the enabled objects before the box below is computed.
        _splatDatas = splats;
        _splatPositions = null;
        MarkMergedDataDirty();

        // Requests a GPU update only once the renderer is initialized. Before that, the first
        // InitializeGpu pass uploads everything.
        if (_gpu_initialized && _gpu_renderer != null && splats != null && splats.Length > 0)
            _gpu_needs_update = true;

        // Cache bounding box
        int storedLeaves = leafCount < 0 || leafCount > (splats?.Length ?? 0)
            ? (splats?.Length ?? 0)
            : leafCount;
        // A negative leafCount, or one larger than the array, means the whole array. For example,
        // 1000 splats with leafCount 800 scans only the first 800. When storedLeaves > 0 the array
        // is non-empty, so splats[0] exists.
        if (splats != null && storedLeaves > 0)
        {
            // Starting from the first splat rather than infinities keeps the box finite whenever
            // at least one splat is scanned.
            double minX = splats[0].PositionX, maxX = splats[0].PositionX;
            double minY = splats[0].PositionY, maxY = splats[0].PositionY;
            double minZ = splats[0].PositionZ, maxZ = splats[0].PositionZ;
            
            double maxExtent = 0.0; // Max 3D scale (spherical radius)
            for (int i = 0; i < storedLeaves; i++)
            {
                minX = Math.Min(minX, splats[i].PositionX);
                maxX = Math.Max(maxX, splats[i].PositionX);
                minY = Math.Min(minY, splats[i].PositionY);
                maxY = Math.Max(maxY, splats[i].PositionY);
                minZ = Math.Min(minZ, splats[i].PositionZ);
                maxZ = Math.Max(maxZ, splats[i].PositionZ);
                
                // Scales are stored as logarithms. Exp gives the world size, for example a ScaleX
                // of −2 gives about 0.135.
                double sx = Math.Exp(splats[i].ScaleX);
                double sy = Math.Exp(splats[i].ScaleY);
                double sz = Math.Exp(splats[i].ScaleZ);
                double maxScale = Math.Max(Math.Max(sx, sy), sz);
                maxExtent = Math.Max(maxExtent, maxScale);
            }

            // Pad by max splat radius * 3.0 standard deviations (Gaussian tail radius ~3 sigma covers 99.7%)
            double pad = maxExtent * 3.0; // 3-sigma safety limit in world units
            // Every side grows by three times the largest scale. A largest scale of 0.5 adds 1.5
            // to each side.
            minX -= pad; maxX += pad;
            minY -= pad; maxY += pad;
            minZ -= pad; maxZ += pad;

            // Overwrites the box that MarkMergedDataDirty just derived from the enabled objects.
            // When no splats are scanned, that derived box stays.
            _cachedBBox = new BoundingBox(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ));
        }
        
        // Create GPU renderer if needed
        if (_gpu_renderer == null)
        {
            // The renderer is created here and initialized later, on the first InitializeGpu pass
            // inside a draw where the GL context exists.
            _gpu_renderer = new GpuRenderer();
        }
    }

    /// <summary>
    /// Adds nothing when there is no valid box, so an empty scene does not affect Rhino's scene
    /// bounds.
    /// </summary>
    protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
    {
        if (_cachedBBox.HasValue && _cachedBBox.Value.IsValid)
        {
            e.IncludeBoundingBox(_cachedBBox.Value);
        }
    }

    /// <summary>
    /// Zoom extents uses the same padded box as the general bounding-box calculation.
    /// </summary>
    protected override void CalculateBoundingBoxZoomExtents(Rhino.Display.CalculateBoundingBoxEventArgs e)
    {
        if (_cachedBBox.HasValue && _cachedBBox.Value.IsValid)
        {
            e.IncludeBoundingBox(_cachedBBox.Value);
        }
    }

    /// <summary>
    /// The elapsed time is recorded in finally, so a sample is taken even if the block throws.
    /// </summary>
    protected override void PreDrawObjects(DrawEventArgs e)
    {
        var timer = Stopwatch.StartNew();
        try
        {
        }
        finally
        {
            timer.Stop();
            _lastPreDrawObjectsCpuTimeMs = timer.Elapsed.TotalMilliseconds;
            Sample(g_preDrawObjectsCpuMs, _lastPreDrawObjectsCpuTimeMs);
        }
    } // END PreDrawObjects

    /// <summary>
    /// Hides Krill proxy geometry so that only the splats represent it. The exception is a proxy
    /// whose user string names a file with a display optimization in flight, which stays visible.
    /// </summary>
    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        base.PreDrawObject(e);
        if (e?.RhinoObject is null) return;

        // Hide proxy geometry, except while its display optimization is in flight
        if (ProxyFileStatusHelper.IsKrillProxy(e.RhinoObject))
        {
            if (SogSidecarStore.AnyDisplayOptimizationInFlight)
            {
                // An empty or missing user string falls through to the hide below.
                string? fp = e.RhinoObject.Attributes.GetUserString(StringTable.GetString57());
                if (!string.IsNullOrEmpty(fp) &&
                    SogSidecarStore.IsDisplayOptimizationInFlight(fp))
                {
                    return;
                }
            }

            e.DrawObject = false;
        }
    }

    /// <summary>
    /// Declared with new, so code that sets Enabled through a DisplayConduit reference reaches
    /// base.Enabled and skips these subscriptions. Setting the current value returns early, so
    /// handlers are never added twice.
    /// </summary>
    public new bool Enabled
    {
        get { return base.Enabled; }
        set {
            if (base.Enabled == value) return;
            base.Enabled = value;
            if (value)
            {
                // Splats are drawn before transparent objects.
                DisplayPipeline.PreDrawTransparentObjects += DrawSplats;
                // PostDrawObjects: blit the cached frame after objects.
                DisplayPipeline.PostDrawObjects += OnPostDrawObjects;
                // Used only to tell IdleDispatcher which viewport is about to draw.
                DisplayPipeline.CalculateBoundingBox += OnCalculateBoundingBox;
                return;
            }

            // Disabling unsubscribes all three pipeline events and releases every cached frame.
            DisplayPipeline.PreDrawTransparentObjects -= DrawSplats;
            DisplayPipeline.PostDrawObjects -= OnPostDrawObjects;
            DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
            FrameCache.ReleaseAll();
        }
    }

    /// <summary>
    /// Per-draw order: cache the frame, initialize the GPU on first use, refresh the merge, push
    /// transforms and cutters, then render. The finally block records the composite time even on
    /// early returns.
    /// </summary>
    private void DrawSplats(object? sender, DrawEventArgs e)
    {
        if (e?.Viewport == null) return;
        var timer = Stopwatch.StartNew();
        double renderSplatsMs = 0;
        try
        {
            // Record frame for smooth FPS display
            if (ShowFpsCounter) _fps_counter.RecordFrame();

            // With no visible splat objects, the dispatcher scene is dropped and no GPU work is
            // done, not even first-time initialization.
            if (GetEnabledObjects(e.RhinoDoc ?? RhinoDoc.ActiveDoc).Count == 0)
            {
                IdleDispatcher.DropScene();
                return;
            }

            FrameCache.RenderFrameToCache(e);
            InitializeGpu(e);

            // Hardware fallback: IdleDispatcher renders without a GpuRenderer.
            if (_native_render_disabled)
            {
                IdleDispatcher.RenderViewport(e, (GpuRenderer?)null);
                IdleDispatcher.AfterDraw(e);
                return;
            }

            // Drift is checked only when nothing is already pending and the retry delay has
            // passed. Drift means the recorded merge order or counts no longer match the current
            // objects.
            if (_gpu_renderer != null && IdleDispatcher.IsEngineReady())
            {
                RhinoDoc doc = e.RhinoDoc ?? RhinoDoc.ActiveDoc;
                if (!_merge_data_dirty && !_gpu_needs_update &&
                    Environment.TickCount64 >= _merge_retry_after_tick &&
                    HasDescriptorDrift(doc))
                {
                    KrillLogger.Info(StringTable.Wm());
                    MarkMergedDataDirty();
                }

                // InitializeGpu already refreshed once this frame, so this second call mostly
                // handles drift marked just above. When no flags are set it returns at once.
                RefreshMergedData(doc);

                // Transforms are pushed every frame, so moved objects update without a re-merge.
                List<ObjectDescriptor> descriptors = GetObjectDescriptors(doc);
                if (descriptors != null && descriptors.Count > 0)
                    _gpu_renderer.UpdateTransforms(descriptors);
                // Cutters receive only visible objects that hold splat data.
                _gpu_renderer.UpdateCutters(doc, GetEnabledObjects(doc, true));
            }

            IdleDispatcher.RenderViewport(e, _gpu_renderer);
            if (IdleDispatcher.LastFrameRendered())
            {
                IdleDispatcher.AfterDraw(e);
                return;
            }
            IdleDispatcher.AfterDraw(e);
        }
        finally
        {
            timer.Stop();
            _lastSplatCompositeCpuTimeMs = timer.Elapsed.TotalMilliseconds;
            _lastRenderSplatsCpuTimeMs = renderSplatsMs;
            Sample(g_splatCompositeCpuMs, _lastSplatCompositeCpuTimeMs);
            Sample(g_renderSplatsCpuMs, _lastRenderSplatsCpuTimeMs);
        }
    } // END DrawSplats

    // PostDrawObjects: blit the cached splat frame
    private void OnPostDrawObjects(object? sender, DrawEventArgs e)
    {
        // Copies the frame cached in DrawSplats into the viewport after objects are drawn.
        if (e?.Viewport == null) return;
        FrameCache.BlitCachedFrame(e);
    }

    /// <summary>
    /// The pipeline computes bounding boxes per viewport before drawing, so this is where the
    /// active viewport id is recorded.
    /// </summary>
    private void OnCalculateBoundingBox(object? sender, CalculateBoundingBoxEventArgs e)
    {
        RhinoViewport? vp = e?.Display?.Viewport;
        if (vp == null) return;
        IdleDispatcher.SetActiveViewport(vp.Id);
    }

    // Muted wireframe of volume objects while a block definition is being edited
    private void DrawBlockEditVolumes(DrawEventArgs e)
    {
        // Draws only while a block definition is being edited and the panel is in edit mode. Any
        // exception is swallowed so the overlay cannot break the draw.
        try
        {
            if (e?.Display == null) return;
            RhinoDoc? doc = e.RhinoDoc ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;

            KrillBlockEditState? editState = KrillPlugin.GetEditState(doc);
            bool inBlockEdit = editState != null && editState.InEdit && editState.EditingDefId != Guid.Empty;
            bool editMode = KrillPanel.IsEditMode;
            if (!inBlockEdit || !editMode) return;

            foreach (RhinoObject obj in doc.Objects)
            {
                // Selects live objects with a non-empty volume user string whose scope kind
                // differs, ignoring case, from the excluded kind read from the string table.
                if (obj != null && !obj.IsDeleted && obj.Attributes != null &&
                    !string.IsNullOrEmpty(obj.Attributes.GetUserString(StringTable.GetText501())) &&
                    !string.Equals(KrillUserStringKeys.ReadVolumeScopeKind(obj), StringTable.GetText512(), StringComparison.OrdinalIgnoreCase))
                {
                    DrawMutedVolumeWires(e.Display, obj);
                }
            }
        }
        catch { }
    }

    // Draws the wireframe of a volume object in a muted version of its display color.
    private static void DrawMutedVolumeWires(Rhino.Display.DisplayPipeline display, RhinoObject obj)
    {
        // The helper receives a cyan default. Only the alpha is changed, to 96, so the hue matches
        // the object's own color.
        DrawingColor col = CutterVisibilityHelper.GetVolumeDisplayColor(obj, DrawingColor.FromArgb(200, 0, 200, 220));
        DrawingColor muted = DrawingColor.FromArgb(96, col.R, col.G, col.B);

        try
        {
            // Meshes are drawn directly. Breps are meshed on every overlay pass with the
            // document's cutter meshing parameters. Extrusions are converted to a Brep first, and
            // a failed conversion draws nothing.
            if (obj.Geometry is Mesh mesh)
            {
                display.DrawMeshWires(mesh, muted);
            }
            else if (obj.Geometry is Brep brep)
            {
                Mesh[]? meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, Krill.Data.CutterMeshingParametersHelper.Create(display.Viewport?.ParentView?.Document));
                if (meshes != null)
                {
                    foreach (Mesh m in meshes)
                    {
                        if (m != null)
                            display.DrawMeshWires(m, muted);
                    }
                }
            }
            else if (obj.Geometry is Extrusion ext)
            {
                Brep? brepObj = null;
                try { brepObj = ext.ToBrep(); } catch { brepObj = null; }
                if (brepObj == null) return;
                Mesh[]? meshes = Rhino.Geometry.Mesh.CreateFromBrep(brepObj, Krill.Data.CutterMeshingParametersHelper.Create(display.Viewport?.ParentView?.Document));
                if (meshes != null)
                {
                    foreach (Mesh m in meshes)
                    {
                        if (m != null)
                            display.DrawMeshWires(m, muted);
                    }
                }
            }
        }
        catch { }
    }


    // DrawOverlay: FPS text, optimization status, block-edit volumes and selection brackets
    protected override void DrawOverlay(DrawEventArgs e)
    {
        // Overlay order is FPS text, optimization status, block-edit volumes, then selection
        // brackets. The time is sampled in finally.
        var timer = Stopwatch.StartNew();
        try
        {
            if (ShowFpsCounter)
            {
                string fpsText = _fps_counter.GetDisplayString();
                int w = e.Display.Viewport.Size.Width;
                // Width is estimated at 8 px per character. A 10-character string is placed at x =
                // width − 90, 10 px from the top.
                int textWidth = fpsText.Length * 8;
                var pos = new Point2d(w - textWidth - 10, 10);
                e.Display.Draw2dText(fpsText, DrawingColor.Yellow, pos, false, 14);
            }

            DrawDisplayOptimizationStatus(e);
            DrawBlockEditVolumes(e);
            DrawSelectionBrackets(e);
        }
        finally
        {
            timer.Stop();
            _lastDrawOverlayCpuTimeMs = timer.Elapsed.TotalMilliseconds;
            Sample(g_drawOverlayCpuMs, _lastDrawOverlayCpuTimeMs);
        }
    }

    // Status text at the bottom of the viewport while a display optimization is in flight
    private void DrawDisplayOptimizationStatus(DrawEventArgs e)
    {
        // A cheap global flag avoids scanning objects on every overlay pass when nothing is
        // optimizing.
        if (!SogSidecarStore.AnyDisplayOptimizationInFlight)
            return;

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return;

        string? optimizingName = null;
        KrillDisplayOptimizationPhase phase = KrillDisplayOptimizationPhase.None;
        int inFlightCount = 0;
        // Counts every live object with an optimization phase, but takes the name and phase from
        // the first one found.
        foreach (var s in SplatObjectManager.ForDoc(doc).GetAllObjects())
        {
            if (s == null || s.IsDeleted)
                continue;

            KrillDisplayOptimizationPhase testPhase = SogSidecarStore.GetDisplayOptimizationPhase(s.FilePath);
            if (testPhase == KrillDisplayOptimizationPhase.None)
                continue;

            inFlightCount++;
            if (optimizingName != null)
                continue;

            phase = testPhase;
            // Falls back to the file name without extension when the display name is blank.
            optimizingName = !string.IsNullOrWhiteSpace(s.DisplayName)
                ? s.DisplayName
                : Path.GetFileNameWithoutExtension(s.FilePath);
        }

        if (inFlightCount <= 0 || optimizingName == null)
            return;

        // The activation phases choose different message and subtitle strings from the other
        // phases.
        bool isActivation = phase == KrillDisplayOptimizationPhase.Activating
            || phase == KrillDisplayOptimizationPhase.AwaitingFirstPresent;

        // With three objects in flight, the extra text reports the two besides the named one.
        string extra = inFlightCount > 1
            ? $"{StringTable.WN()}{inFlightCount - 1}{StringTable.Wn()}"
            : string.Empty;
        string message;
        if (!isActivation)
        {
            message = $"{StringTable.WO()}{optimizingName}{StringTable.Wo()}{extra}{StringTable.WP()}";
        }
        else
        {
            message = $"{StringTable.Wp()}{optimizingName}{StringTable.qP()}{extra}{StringTable.WQ()}";
        }

        string sub = isActivation ? StringTable.WR() : StringTable.Wq();

        System.Drawing.Size vp = e.Display.Viewport.Size;
        // Centering assumes 8 px per character at size 14 and 7 px at size 12. Math.Max(8, …)
        // stops long text starting off the left edge. The two lines sit 58 and 34 px above the
        // bottom.
        double x = (vp.Width - message.Length * 8) / 2.0;
        double subX = (vp.Width - sub.Length * 7) / 2.0;

        var pos = new Rhino.Geometry.Point2d(Math.Max(8, x), vp.Height - 58);
        var subPos = new Rhino.Geometry.Point2d(Math.Max(8, subX), vp.Height - 34);
        e.Display.Draw2dText(message, DrawingColor.White, pos, false, 14);
        e.Display.Draw2dText(sub, DrawingColor.White, subPos, false, 12);
    }

    // Corner brackets around selected splat proxies, containers and splat block instances
    private void DrawSelectionBrackets(DrawEventArgs e)
    {
        // Bracket targets depend on mode. Selected splat block instances are handled in both
        // modes. In edit mode, selected splat proxies get cyan brackets. Outside it, selected
        // containers get white ones.
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return;
        // A lazy query, enumerated only in edit mode.
        IEnumerable<SplatObject> allSplats = SplatObjectManager.ForDoc(doc).GetAllObjects().Where(s => !s.IsDeleted);
        var selectedObjs = doc.Objects.GetSelectedObjects(false, false).ToList();
        HashSet<Guid> selectedProxyIds = new HashSet<Guid>(selectedObjs.Select(o => o.Id));

        DrawInstanceBrackets(e.Display, selectedObjs);

        if (KrillPanel.IsEditMode)
        {
            foreach (var splat in allSplats)
            {
                if (splat.ProxyObjectId == Guid.Empty) continue;
                if (!selectedProxyIds.Contains(splat.ProxyObjectId)) continue;
                Point3d[]? corners = null;
                // With a non-identity model transform, the eight corners of the original box are
                // transformed one by one, which keeps an oriented box. Otherwise the axis-aligned
                // current box is used.
                if (splat.OriginalBoundingBox.HasValue && splat.OriginalBoundingBox.Value.IsValid && !splat.ModelTransform.IsIdentity)
                {
                    corners = splat.OriginalBoundingBox.Value.GetCorners();
                    for (int i = 0; i < corners.Length; i++) corners[i].Transform(splat.ModelTransform);
                }
                else if (splat.BoundingBox.HasValue && splat.BoundingBox.Value.IsValid)
                    corners = splat.BoundingBox.Value.GetCorners();

                if (corners != null && corners.Length == 8)
                    DrawCornerBrackets(e.Display, corners, DrawingColor.Cyan, 3.0);
            }
        }
        else
        {
            // Outside edit mode, only containers whose geometry is an eight-point cloud are
            // bracketed. Its points are used as corners in GetCorners order.
            foreach (var objId in selectedProxyIds)
            {
                var physicalProxy = doc.Objects.FindId(objId);
                if (physicalProxy != null && ProxyFileStatusHelper.IsKrillContainer(physicalProxy))
                {
                    if (physicalProxy.Geometry is Rhino.Geometry.PointCloud pc && pc.Count == 8)
                    {
                        Point3d[] corners = new Point3d[8];
                        for (int i = 0; i < 8; i++) corners[i] = pc[i].Location;
                        DrawCornerBrackets(e.Display, corners, DrawingColor.White, 3.0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Brackets each selected instance whose definition carries the splat user string. The box is
    /// the union of the members' definition-space boxes, with its corners transformed by the
    /// instance transform.
    /// </summary>
    private void DrawInstanceBrackets(DisplayPipeline display, IReadOnlyList<RhinoObject> objects)
    {
        if (display == null || objects == null || objects.Count == 0)
            return;

        for (int i = 0; i < objects.Count; i++)
        {
            if (objects[i] is not InstanceObject iref || iref.IsDeleted)
                continue;

            InstanceDefinition? def = iref.InstanceDefinition;
            if (def == null || def.IsDeleted)
                continue;
            if (string.IsNullOrEmpty(((InstanceDefinitionGeometry)def).GetUserString(StringTable.GetString49())))
                continue;

            // Empty is invalid until a valid box is unioned in. If no member yields a box, the
            // instance is skipped.
            BoundingBox local = BoundingBox.Empty;
            try
            {
                RhinoObject[] members = def.GetObjects();
                if (members != null)
                {
                    for (int m = 0; m < members.Length; m++)
                    {
                        if (members[m] is null || members[m]!.IsDeleted || members[m]!.Geometry == null)
                            continue;

                        try { local.Union(members[m]!.Geometry!.GetBoundingBox(true)); }
                        catch { }
                    }
                }
            }
            catch { }

            if (!local.IsValid)
                continue;

            var corners = local.GetCorners();
            if (corners == null || corners.Length != 8)
                continue;

            var xform = iref.InstanceXform;
            for (int c = 0; c < 8; c++)
                corners[c].Transform(xform);

            DrawCornerBrackets(display, corners, DrawingColor.White, 3.0);
        }
    }

    /// <summary>
    /// Draws three short stubs at each corner, 24 lines in all, pointing along the edges to that
    /// corner's neighbours.
    /// </summary>
    private void DrawCornerBrackets(DisplayPipeline display, Point3d[] corners, DrawingColor color, double stubWorldUnits)
    {
        if (corners.Length != 8) return;

        // Corners 0 and 6 are opposite in GetCorners order, so this is the space diagonal. With a
        // diagonal of 200 the stub is max(3, 10) = 10 world units.
        double cubeEdgeLength = corners[0].DistanceTo(corners[6]);
        double stub = Math.Max(stubWorldUnits, cubeEdgeLength * 0.05);

        for (int i = 0; i < 8; i++)
        {
            Point3d cur = corners[i];
            foreach (int adj in g_bbox_edge_neighbors[i])
            {
                Vector3d dir = corners[adj] - cur;
                double len = dir.Length;
                // Coincident corners of a flat or degenerate box give no direction and are
                // skipped.
                if (len < 1e-12) continue;
                dir *= stub / len;
                display.DrawLine(new Line(cur, cur + dir), color, thickness: 1);
            }
        }
    }

    /// <summary>
    /// Every merge-related method builds its per-object arrays from this list, so all of them
    /// depend on it returning visible objects in the same manager order each time. With
    /// requireSplatData, objects without splats are dropped.
    /// </summary>
    private static List<SplatObject> GetEnabledObjects(RhinoDoc? doc, bool requireSplatData = false)
    {
        RhinoDoc? test = doc;
        if (test == null)
            test = RhinoDoc.ActiveDoc;

        IEnumerable<SplatObject> query = SplatObjectManager.ForDoc(test).GetAllObjects()
            .Where(s => ObjectVisibility.IsSplatVisible(test, s));

        if (requireSplatData)
            query = query.Where(s => s.SplatData != null && s.SplatData.Length > 0);

        return query.ToList();
    }

    /// Initialize GPU and upload splat data
    private void InitializeGpu(DrawEventArgs e)
    {
        // Runs once. Later calls only refresh the merge.
        if (!_gpu_initialized)
        {
            // OpenGL version must be checked with the GL context active
            string error_message;
            // The version check needs the GL context, which is current only during a draw, so it
            // happens here and not in the constructor.
            if (!HardwareChecker.CheckOpenGLVersionInContext(out error_message))
            {
                _gpu_initialized = true; // Mark as done to stop trying
                _native_render_disabled = true; // Disable native render due to hardware limitation
                HardwareChecker.ShowHardwareErrorDialog(error_message);
                KrillLogger.Warn(StringTable.Wr());
                return;
            }

            _gpu_initialized = true;
            _native_render_disabled = false;

            // Upload priority: merged data of all enabled objects, then direct splat data, then positions only
            SplatData[]? mergedSplatData = GetMergedSplatData(e.RhinoDoc);
            // Uploads ShRest bytes, a pack plan and a hidden bitmap together with the merged data.
            // BuildPackPlan returns null unless the descriptors cover exactly
            // mergedSplatData.Length splats.
            if (_gpu_renderer != null && mergedSplatData != null && mergedSplatData.Length > 0)
            {
                try
                {
                    _gpu_renderer.Initialize();
                    _gpu_renderer.UploadSplatData(mergedSplatData, GetPackedShRest(e.RhinoDoc), BuildPackPlan(e.RhinoDoc, mergedSplatData.Length), GetMergedHiddenBitmap(e.RhinoDoc));
                    _merged_data_needs_upload = false;
                    UpdateBoundingBoxFromMergedData(mergedSplatData);

                    KrillLogger.Info($"{StringTable.WS()}{mergedSplatData.Length}{StringTable.Ws()}{SplatObjectManager.ForDoc(e.RhinoDoc).EnabledCount}{StringTable.WT()}");
                }
                catch (System.Exception ex)
                {
                    KrillLogger.Warn(StringTable.Wt() + ex.Message);
                    KrillLogger.Warn(StringTable.WU());
                }
            }
            else if (_gpu_renderer != null && _splatDatas != null && _splatDatas.Length > 0)
            {
                try
                {
                    _gpu_renderer.Initialize();
                    _gpu_renderer.UploadSplatData(_splatDatas);
                    KrillLogger.Info($"{StringTable.WS()}{_splatDatas.Length}{StringTable.Wu()}");
                }
                catch (System.Exception ex)
                {
                    KrillLogger.Warn(StringTable.Wt() + ex.Message);
                    KrillLogger.Warn(StringTable.WU());
                }
            }
            else if (_gpu_renderer != null && _splatPositions != null && _splatPositions.Length > 0)
            {
                // Convert positions-only to SplatData[] with defaults
                int count = _splatPositions.Length / 3;
                // Integer division drops a trailing partial triple, so 10 floats give 3 splats.
                SplatData[] splats = new SplatData[count];
                for (int i = 0; i < count; i++)
                {
                    int j = i * 3;
                    // Default splats: log-scale 0 (unit size), identity rotation, opaque white.
                    splats[i] = SplatData.Create(
                        _splatPositions[j], _splatPositions[j + 1], _splatPositions[j+2],  // position
                        0f, 0f, 0f,                             // scale (1,1,1) in log-space
                        1f, 0f, 0f, 0f,                        // rotation (identity quaternion)
                        1f, 1f, 1f, 1f                          // RGBA (white, full alpha)
                    );
                }
                try
                {
                    _gpu_renderer.Initialize();
                    _gpu_renderer.UploadSplatData(splats);
                    KrillLogger.Info($"{StringTable.WS()}{splats.Length}{StringTable.WV()}");
                }
                catch (System.Exception ex)
                {
                    KrillLogger.Warn(StringTable.Wt() + ex.Message);
                    KrillLogger.Warn(StringTable.WU());
                }
            }
        }

        // If native render was disabled due to hardware limitation, skip all rendering
        if (_native_render_disabled)
        {
            return;
        }

        // Runs on every call while native rendering works, so InitializeGpu doubles as the
        // per-frame merge refresh.
        RefreshMergedData(e.RhinoDoc);
    }

    /// Re-merges and uploads when the merged data is dirty; large scenes merge in the background.
    private void RefreshMergedData(RhinoDoc doc)
    {
        // While a background merge runs, the only work is a staleness check. If the sources
        // changed since the merge started, the task is cancelled, and its cancel handler marks the
        // merge dirty again.
        if (_background_merge_in_flight)
        {
            if (_background_merge_stamps != null)
            {
                CancellationTokenSource? cts = _background_merge_cts;
                if (cts != null && !cts.IsCancellationRequested &&
                    !KrillMergeFreshness.Matches(_background_merge_stamps, BuildSourceStamps(doc)))
                {
                    cts.Cancel();
                }
            }
            return;
        }

        // Nothing is pending, so there is nothing to upload.
        if (!_gpu_needs_update && !_merge_data_dirty)
            return;
        if (_gpu_renderer == null || !_gpu_initialized)
            return;

        // A started background merge takes over. The flags were cleared when it started.
        if (TryStartBackgroundMerge(doc))
            return;

        try
        {
            // Synchronous path: a non-empty roster afterwards means there is at least one
            // renderable object.
            SplatData[]? data = GetMergedSplatData(doc);
            if (_roster.Count > 0)
            {
                bool wasDirty = _merge_data_dirty;
                // Uploads only when the merge produced new data. Otherwise the existing buffer
                // stays and only the boxes follow the current transforms.
                if (_merged_data_needs_upload && data != null)
                {
                    byte[]? shRestArr = GetPackedShRest(doc);
                    PerObjectPackPlan? packPlan = BuildPackPlan(doc, data.Length);
                    bool[]? hiddenArr = GetMergedHiddenBitmap(doc);
                    try
                    {
                        _gpu_renderer.UploadSplatData(data, shRestArr, packPlan, hiddenArr);
                    }
                    catch
                    {
                        // One retry after re-initializing the renderer. A second failure reaches
                        // the outer catch.
                        _gpu_renderer.Initialize();
                        _gpu_renderer.UploadSplatData(data, shRestArr, packPlan, hiddenArr);
                        KrillLogger.Info(StringTable.Wv());
                    }
                    _merged_data_needs_upload = false;
                    UpdateBoundingBoxFromMergedData(data);
                }
                else
                {
                    UpdateBoundingBoxFromTransforms();
                }
                _gpu_needs_update = false;
                _merge_data_dirty = false;
                if (wasDirty && data != null)
                    KrillLogger.Info($"{StringTable.WW()}{data.Length}{StringTable.Ww()}");
            }
            else
            {
                // No renderable objects: the GPU buffer is emptied and all cached boxes and direct
                // data are dropped.
                _gpu_renderer.UploadSplatData(new SplatData[0]);
                _cachedBBox = null;
                _gpu_needs_update = false;
                _merge_data_dirty = false;
                _splatDatas = null;
                _splatPositions = null;
            }
        }
        catch (System.Exception ex)
        {
            // The flags are cleared anyway so the merge is not retried on every frame. The retry
            // tick delays the drift check that could mark it dirty again.
            KrillLogger.Warn(StringTable.WX() + ex.Message);
            _gpu_needs_update = false;
            _merge_data_dirty = false;
            _merge_retry_after_tick = Environment.TickCount64 + MergeRetryDelayMs;
        }
    }

    /// Starts a background pack of all enabled objects when the scene is large and the
    /// current roster does not already match. Returns true when a merge was started.
    private bool TryStartBackgroundMerge(RhinoDoc doc)
    {
        // Returns true only when a task was started, and RefreshMergedData then returns. Returning
        // false sends the caller down the synchronous path.
        if (_gpu_renderer == null)
            return false;

        List<SplatObject> objects = GetEnabledObjects(doc, true);
        if (objects.Count == 0)
            return false;

        // If the roster already resolves every current object with the same splat count, no
        // background merge is needed.
        if (_roster.Count > 0)
        {
            var roster = new List<(Guid, int)>(objects.Count);
            bool complete = true;
            foreach (SplatObject obj in objects)
            {
                Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
                if (sourceId == Guid.Empty || obj.SplatData == null)
                {
                    complete = false;
                    break;
                }
                roster.Add((sourceId, obj.SplatData.Length));
            }
            if (complete)
            {
                // Sized at least 1 so the matcher always gets a non-empty buffer.
                int[] indices = new int[Math.Max(roster.Count, 1)];
                if (RenderableRosterMatcher.TryResolveIndices(_roster, roster, indices))
                    return false;
            }
        }

        long total = 0;
        foreach (SplatObject obj in objects)
            total += obj.SplatData?.Length ?? 0;
        // Totals below ten million stay synchronous. Totals above int.MaxValue cannot be indexed
        // by the packer's int offsets.
        if (total < BackgroundMergeMinSplats || total > int.MaxValue)
            return false;

        int count = objects.Count;
        Guid[] objectIds = new Guid[count];
        SplatData[][] splatData = new SplatData[count][];
        int[][] splatOrder = new int[count][];
        float[][] transformMatrices = new float[count][];
        SplatQuantRange[] quantRanges = new SplatQuantRange[count];
        PerObjectPacketPlan[] packetPlans = new PerObjectPacketPlan[count];
        byte[][] shRestData = new byte[count][];
        bool hasShRest = false;
        bool[][] hiddenBitmaps = new bool[count][];
        var sourceStamps = new List<KrillMergeSourceStamp>(count);

        // Everything the task needs is read from Rhino objects here on the UI thread. The task
        // itself touches only these arrays.
        for (int i = 0; i < count; i++)
        {
            SplatObject obj = objects[i];
            objectIds[i] = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
            splatData[i] = obj.SplatData;
            quantRanges[i] = obj.GetQuantRange();
            packetPlans[i] = BuildPacketPlan(obj, splatData[i].Length);
            // An object not shown by any instance gets an all-true bitmap, so its splats keep
            // their slots but are all hidden.
            hiddenBitmaps[i] = IsShownByAnInstance(doc, obj) ? KrillSplatIndexService.TryGetHiddenBitmap(obj) : Enumerable.Repeat(true, splatData[i].Length).ToArray();

            Transform transform = obj.ModelTransform;
            if (doc != null && obj.ProxyObjectId != Guid.Empty)
            {
                RhinoObject? proxy = doc.Objects.FindId(obj.ProxyObjectId);
                // A live dynamic transform, such as during a drag, is applied after the model
                // transform.
                if (proxy != null && proxy.GetDynamicTransform(out Transform dynamicTransform))
                    transform = dynamicTransform * transform;
            }
            transformMatrices[i] = ToColumnMajor(transform);
            splatOrder[i] = GetLeafOrder(obj);

            // ShRest is included only when streaming is on and the byte length matches count × 45.
            if (KrillShStream.StreamEnabled && obj.ShRest != null && obj.ShRest.Length == splatData[i].Length * (long)ShRestStride)
            {
                shRestData[i] = obj.ShRest;
                hasShRest = true;
            }

            // Each stamp records id, array, count and leaf-order version. These are what the
            // freshness checks compare.
            sourceStamps.Add(new KrillMergeSourceStamp(objectIds[i], splatData[i], splatData[i].Length, obj.LeafOrderVersion));
        }

        // State is set before the task starts. The cleared flags stop RefreshMergedData from
        // starting a second merge, and the new generation marks which result counts.
        _background_merge_in_flight = true;
        int generation = ++_background_merge_generation;
        // Each merge gets its own cancellation source. The previous one is disposed here.
        _background_merge_cts?.Dispose();
        _background_merge_cts = new CancellationTokenSource();
        CancellationToken cancellationToken = _background_merge_cts.Token;
        _background_merge_stamps = sourceStamps;
        _gpu_needs_update = false;
        _merge_data_dirty = false;
        _cached_merged_data = null;
        int totalSplatCount = (int)total;

        KrillLogger.Info($"{StringTable.Wx()}{total.ToString(StringTable.GetString319())}{StringTable.WY()}{count}{StringTable.Wy()}" + StringTable.WZ());

        // Only the current generation resets the flags, so a cancelled stale task cannot disturb a
        // newer merge. The redraw lets the next draw start a fresh merge.
        void OnMergeCancelled()
        {
            if (generation == _background_merge_generation)
            {
                _background_merge_in_flight = false;
                _merge_data_dirty = true;
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Resets regardless of generation and sets the retry delay. _merge_data_dirty stays false,
        // so a new merge waits for drift detection or another Mark call.
        void OnMergeFailed()
        {
            _background_merge_in_flight = false;
            _merge_retry_after_tick = Environment.TickCount64 + MergeRetryDelayMs;
        }

        Task.Run(() =>
        {
            try
            {
                long frequency = Stopwatch.Frequency;
                long start = Stopwatch.GetTimestamp();
                int gen0 = GC.CollectionCount(0);
                int gen1 = GC.CollectionCount(1);
                int gen2 = GC.CollectionCount(2);

                // Packs every object into the shared caches in object order. leafIndices receives
                // each object's start offset in the packed buffer and is later passed as
                // objectOffsets.
                SplatBatchPacker.PackObjects(splatData, splatOrder, totalSplatCount,
                    out float[] positionsCache, out float[] secondaryCache, out float[] tertiaryCache, out float[] quaternaryCache,
                    out PackedSplatData[] packedSplats, out int[] leafIndices,
                    quantRanges, cancellationToken, packetPlans, hiddenBitmaps);
                // ShRest bytes are laid out with the same offsets and per-object order as the
                // packed splats.
                byte[]? mergedShRest = hasShRest
                    ? MergeShRest(splatData, splatOrder, shRestData, leafIndices, totalSplatCount, cancellationToken)
                    : null;

                // Timestamp ticks are converted to ms. For example, 5,000,000 ticks at a frequency
                // of 10 MHz is 500 ms.
                double mergeMilliseconds = (Stopwatch.GetTimestamp() - start) * 1000d / frequency;

                // Memory and GC counts are diagnostics for the log line only. They do not affect
                // the merge.
                GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();
                double managedGb = GC.GetTotalMemory(false) / BytesPerGiB;
                double workingSetGb = Environment.WorkingSet / BytesPerGiB;
                double memoryLoadGb = memoryInfo.MemoryLoadBytes / BytesPerGiB;
                double availableGb = memoryInfo.TotalAvailableMemoryBytes / BytesPerGiB;

                KrillLogger.Info(
                    $"{StringTable.Yy()}{totalSplatCount.ToString(StringTable.GetString319())}{StringTable.YZ()}" +
                    $"{StringTable.Yz()}{mergeMilliseconds.ToString(StringTable.GetString321())}{StringTable.yA()}" +
                    $"{StringTable.ya()}{managedGb.ToString(StringTable.GetString302())}{StringTable.yB()}{workingSetGb.ToString(StringTable.GetString302())}{StringTable.yb()}" +
                    $"{StringTable.yC()}{memoryLoadGb.ToString(StringTable.GetString302())}{StringTable.GetText548()}{availableGb.ToString(StringTable.GetString302())}{StringTable.yb()}" +
                    $"{StringTable.yc()}{GC.CollectionCount(0) - gen0}{StringTable.yD()}{GC.CollectionCount(1) - gen1}{StringTable.yd()}{GC.CollectionCount(2) - gen2}{StringTable.GetString9()}");

                // Results are applied on the UI thread, where Rhino objects and the GPU renderer
                // may be used.
                RhinoApp.InvokeOnUiThread(new Action(() => ApplyBackgroundMerge(
                    generation, sourceStamps, objectIds, transformMatrices, leafIndices, packedSplats,
                    positionsCache, secondaryCache, tertiaryCache, quaternaryCache, mergeMilliseconds, mergedShRest)));
            }
            catch (OperationCanceledException)
            {
                KrillLogger.Info(StringTable.yE());
                try
                {
                    RhinoApp.InvokeOnUiThread(new Action(OnMergeCancelled));
                }
                catch
                {
                    // If posting to the UI thread fails, the flags are reset from this thread
                    // directly.
                    _background_merge_in_flight = false;
                    _merge_data_dirty = true;
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"{StringTable.ye()}{ex.Message}{StringTable.yF()}{MergeRetryDelayMs / 1000}{StringTable.yf()}");
                try
                {
                    RhinoApp.InvokeOnUiThread(new Action(OnMergeFailed));
                }
                catch
                {
                    _background_merge_in_flight = false;
                    _merge_retry_after_tick = Environment.TickCount64 + MergeRetryDelayMs;
                }
            }
        });
        return true;
    }

    /// Applies a finished background merge on the UI thread if its sources are still current.
    private void ApplyBackgroundMerge(int generation, List<KrillMergeSourceStamp> sourceStamps, Guid[] objectIds, float[][] transformMatrices, int[] objectOffsets, PackedSplatData[] packedSplats, float[] positionsCache, float[] secondaryCache, float[] tertiaryCache, float[] quaternaryCache, double mergeMilliseconds, byte[]? mergedShRest = null)
    {
        // A result from an older generation is discarded without touching any state.
        if (generation != _background_merge_generation)
            return;

        // In-flight is cleared before the freshness check, so a stale result leads to a fresh
        // merge on the next draw through the dirty flag.
        _background_merge_in_flight = false;
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        List<SplatObject> objects = GetEnabledObjects(doc, true);
        var currentStamps = new List<KrillMergeSourceStamp>(objects.Count);
        foreach (SplatObject obj in objects)
        {
            Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
            currentStamps.Add(new KrillMergeSourceStamp(sourceId, obj.SplatData, obj.SplatData?.Length ?? 0, obj.LeafOrderVersion));
        }

        // If objects were added, removed or changed while packing, the packed buffer is not
        // uploaded.
        if (!KrillMergeFreshness.Matches(sourceStamps, currentStamps))
        {
            KrillLogger.Info(StringTable.Wz());
            _merge_data_dirty = true;
            doc?.Views.Redraw();
            return;
        }

        if (_gpu_renderer == null || !_gpu_initialized)
        {
            _merge_data_dirty = true;
            return;
        }

        // Rebuilds the descriptor lists and roster in current enabled order, using the packer's
        // offsets. This relies on the stamp match above so that objects[i] is the source packed as
        // objectIds[i].
        _cached_merged_data = null;
        _descriptor_merge.Clear();
        _desc_source_ids.Clear();
        _roster.Clear();
        for (int i = 0; i < objects.Count; i++)
        {
            SplatObject obj = objects[i];
            Transform transform = obj.ModelTransform;
            if (doc != null && obj.ProxyObjectId != Guid.Empty)
            {
                RhinoObject? proxy = doc.Objects.FindId(obj.ProxyObjectId);
                if (proxy != null && proxy.GetDynamicTransform(out Transform dynamicTransform))
                    transform = dynamicTransform * transform;
            }
            int count = obj.SplatData.Length;
            _descriptor_merge.Add(new ObjectDescriptor(objectOffsets[i], count, ToColumnMajor(transform)));
            _desc_source_ids.Add(objectIds[i]);
            _roster[objectIds[i]] = new RosterEntry(objectOffsets[i], count);
        }
        PublishAppearanceSlots(objects);

        try
        {
            // Uploads the buffers the task packed. On failure the renderer is re-initialized and
            // the upload tried once more.
            _gpu_renderer.UploadSplatDataPrePacked(packedSplats, packedSplats.Length, positionsCache, secondaryCache, tertiaryCache, quaternaryCache, mergedShRest);
        }
        catch
        {
            _gpu_renderer.Initialize();
            _gpu_renderer.UploadSplatDataPrePacked(packedSplats, packedSplats.Length, positionsCache, secondaryCache, tertiaryCache, quaternaryCache, mergedShRest);
            KrillLogger.Info(StringTable.wA());
        }

        _merged_data_needs_upload = false;
        // The flags are cleared only after a successful upload. An exception from the retry leaves
        // them untouched.
        UpdateBoundingBoxFromTransforms();
        _gpu_needs_update = false;
        _merge_data_dirty = false;

        KrillLogger.Info($"{StringTable.wa()}{packedSplats.Length.ToString(StringTable.GetString319())}{StringTable.WY()}{objects.Count}{StringTable.wB()}{StringTable.wb()}{mergeMilliseconds.ToString(StringTable.GetString321())}{StringTable.wC()}");
        doc?.Views.Redraw();
    }

    /// <summary>
    /// Same stamp shape as in TryStartBackgroundMerge, so the two lists can be compared entry by
    /// entry.
    /// </summary>
    private List<KrillMergeSourceStamp> BuildSourceStamps(RhinoDoc doc)
    {
        List<SplatObject> objects = GetEnabledObjects(doc, true);
        var stamps = new List<KrillMergeSourceStamp>(objects.Count);
        foreach (SplatObject obj in objects)
        {
            Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
            stamps.Add(new KrillMergeSourceStamp(sourceId, obj.SplatData, obj.SplatData?.Length ?? 0, obj.LeafOrderVersion));
        }
        return stamps;
    }

    /// <summary>
    /// Compares current ids and counts with the recorded descriptors. With no descriptors it
    /// reports no drift, because there is nothing to compare.
    /// </summary>
    private bool HasDescriptorDrift(RhinoDoc doc)
    {
        if (_desc_source_ids.Count == 0)
            return false;

        List<SplatObject> objects = GetEnabledObjects(doc, true);
        _scratch_source_ids.Clear();
        _scratch_source_counts.Clear();
        for (int i = 0; i < objects.Count; i++)
        {
            SplatObject obj = objects[i];
            _scratch_source_ids.Add(obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId);
            _scratch_source_counts.Add(obj.SplatData?.Length ?? 0);
        }
        return !RenderStateValidator.MatchesDescriptors(_desc_source_ids, _descriptor_merge, _scratch_source_ids, _scratch_source_counts);
    }

    /// <summary>
    /// Clearing the roster stops TryStartBackgroundMerge from treating the old layout as current.
    /// The bounding boxes are recomputed at once so zoom extents follows the change before the next
    /// draw.
    /// </summary>
    public void MarkMergedDataDirty()
    {
        _roster.Clear();
        _merge_data_dirty = true;
        _gpu_needs_update = true;
        UpdateBoundingBoxFromTransforms();
    }

    /// <summary>
    /// The renderer's scene generation is advanced before the merge is marked dirty.
    /// </summary>
    public void MarkNativeVisibilityDirty()
    {
        _gpu_renderer?.AdvanceSceneGeneration();
        MarkMergedDataDirty();
    }

    /// <summary>
    /// Also drops the cached merged array. Unlike MarkMergedDataDirty, it does not recompute the
    /// bounding boxes.
    /// </summary>
    public void InvalidateMergedContentForShToggle()
    {
        _roster.Clear();
        _cached_merged_data = null;
        _merge_data_dirty = true;
        _gpu_needs_update = true;
    }

    /// <summary>
    /// A mask edit invalidates merged content in the same way as a ShRest toggle.
    /// </summary>
    public void InvalidateMergedContentForMaskEdit()
    {
        InvalidateMergedContentForShToggle();
    }

    /// <summary>
    /// Merges and uploads synchronously instead of waiting for a draw. Setting dirty first means
    /// the next draw still re-merges when the GPU is not ready.
    /// </summary>
    public void ClearCachedDataAndUpdateGpu(RhinoDoc doc)
    {
        _merge_data_dirty = true;
        if (!_gpu_initialized || _native_render_disabled || _gpu_renderer == null)
            return;

        try
        {
            SplatData[]? data = GetMergedSplatData(doc);
            if (_roster.Count > 0)
            {
                if (_merged_data_needs_upload && data != null)
                {
                    _gpu_renderer.UploadSplatData(data, GetPackedShRest(doc), BuildPackPlan(doc, data.Length), GetMergedHiddenBitmap(doc));
                    _merged_data_needs_upload = false;
                }
                _merge_data_dirty = false;
                List<ObjectDescriptor> descriptors = GetObjectDescriptors(doc);
                if (descriptors != null && descriptors.Count > 0)
                    _gpu_renderer.UpdateTransforms(descriptors);
                UpdateBoundingBoxFromTransforms();
            }
            else
            {
                // No renderable objects: the buffer, descriptors, transforms and boxes are all
                // emptied.
                _gpu_renderer.UploadSplatData(new SplatData[0]);
                _descriptor_merge.Clear();
                _desc_source_ids.Clear();
                _cachedBBox = null;
                _merge_data_dirty = false;
                _gpu_renderer.UpdateTransforms(new List<ObjectDescriptor>());
                _splatDatas = null;
                _splatPositions = null;
            }
            // Redraws so the viewport shows the new upload at once.
            doc.Views.Redraw();
        }
        catch (System.Exception ex)
        {
            KrillLogger.Warn(StringTable.wE() + ex.Message);
        }
    }

    /// Recomputes the display and sort bounding boxes from the enabled objects, placing
    /// block-defined splats at every visible instance.
    public void UpdateBoundingBoxFromTransforms()
    {
        // Always reads RhinoDoc.ActiveDoc. With no document or no enabled objects, both boxes
        // become null.
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            _cachedBBox = null;
            _sortBBox = null;
            return;
        }

        List<SplatObject> objects = GetEnabledObjects(doc);
        if (objects.Count == 0)
        {
            _cachedBBox = null;
            _sortBBox = null;
            return;
        }

        KrillBlockEditState? editState = KrillPlugin.GetEditState(doc);
        bool inEdit = editState != null && editState.InEdit;
        Guid editingIRefId = inEdit ? editState!.EditingIRefId : Guid.Empty;

        BoundingBox box = default;
        bool hasBox = false;
        BoundingBox sortBox = default;
        bool hasSortBox = false;

        foreach (SplatObject splat in objects)
        {
            bool usedInstances = false;
            bool hasReferences = false;

            // A block-defined splat is boxed once per shown instance, using the instance transform
            // composed with the transform inside the definition.
            if (splat.DefId != Guid.Empty && splat.OriginalBoundingBox.HasValue)
            {
                BoundingBox original = splat.OriginalBoundingBox.Value;
                InstanceDefinition? def = doc.InstanceDefinitions.FindId(splat.DefId);
                if (def != null)
                {
                    InstanceObject[]? references = null;
                    // A throw from GetReferences is treated as having no reference list.
                    try { references = def.GetReferences(0); } catch { references = null; }

                    if (references != null)
                    {
                        hasReferences = true;
                        for (int r = 0; r < references.Length; r++)
                        {
                            InstanceObject instance = references[r];
                            if (instance == null || instance.IsDeleted)
                                continue;

                            // Instances that IsInstanceShown rejects for the reference being
                            // edited add nothing.
                            if (!IsInstanceShown(doc, instance, editingIRefId))
                                continue;

                            Transform xform = instance.InstanceXform * splat.InDefTransform;
                            BoundingBox placed = original;
                            placed.Transform(xform);
                            if (!placed.IsValid)
                                continue;

                            if (hasBox) box.Union(placed);
                            else { box = placed; hasBox = true; }
                            usedInstances = true;

                            // The sort box prefers the quantization range box and places it with
                            // the same transform as the display box.
                            BoundingBox placedSort = GetQuantBoundingBox(splat) ?? original;
                            placedSort.Transform(xform);
                            if (placedSort.IsValid)
                            {
                                if (hasSortBox) sortBox.Union(placedSort);
                                else { sortBox = placedSort; hasSortBox = true; }
                            }
                        }
                    }
                }
            }

            // The object's own box is used only when the definition yielded no reference list. If
            // references exist but none is shown, the object adds nothing to either box.
            if (!usedInstances && !hasReferences && splat.BoundingBox.HasValue)
            {
                BoundingBox own = splat.BoundingBox.Value;
                // An invalid own box skips the rest of the loop body, including the probe log.
                if (!own.IsValid)
                    continue;

                if (hasBox) box.Union(own);
                else { box = own; hasBox = true; }

                if (hasSortBox) sortBox.Union(own);
                else { sortBox = own; hasSortBox = true; }
            }

            if (KrillPrecisionProbes.SortDepthLog)
                LogBoundingBoxProbe(splat, usedInstances, hasReferences);
        }

        _cachedBBox = hasBox ? box : null;
        // When no sort box was built, the display box is used instead.
        _sortBBox = hasSortBox ? sortBox : _cachedBBox;
    }

    // Rate-limited to one line per second
    private static void LogBoundingBoxProbe(SplatObject splat, bool usedInstances, bool hasReferences)
    {
        // Only the caller whose compare-exchange succeeds logs. Any call within one second of the
        // last log returns at once.
        long now = DateTime.UtcNow.Ticks;
        long last = Interlocked.Read(ref s_lastProbeLogTicks);
        if (now - last < ProbeLogIntervalTicks || Interlocked.CompareExchange(ref s_lastProbeLogTicks, now, last) != last)
            return;

        string source = usedInstances ? StringTable.wf() : hasReferences ? StringTable.wF() : StringTable.we();
        BoundingBox? quantBox = GetQuantBoundingBox(splat);
        double originalDiagonal = splat.OriginalBoundingBox is BoundingBox original && original.IsValid
            ? original.Diagonal.Length
            : -1d;
        double quantDiagonal = quantBox is BoundingBox quant && quant.IsValid
            ? quant.Diagonal.Length
            : -1d;

        KrillLogger.Info($"{StringTable.wG()}{splat.DisplayName}{StringTable.wg()}{source}{StringTable.wH()}{(quantBox.HasValue ? StringTable.CachedString880() : StringTable.ni())}{StringTable.GetString153()}{StringTable.wh()}{originalDiagonal.ToString(StringTable.GetString321())}{StringTable.wI()}{quantDiagonal.ToString(StringTable.GetString321())}");
    }

    /// <summary>
    /// Builds a box from the quantization range's PosMin and PosMax. A missing range, or an invalid
    /// box such as one with min above max, gives null.
    /// </summary>
    private static BoundingBox? GetQuantBoundingBox(SplatObject splat)
    {
        SplatQuantRange? range = splat.GetQuantRange();
        if (range == null)
            return null;

        var box = new BoundingBox(
            new Point3d(range.PosMin[0], range.PosMin[1], range.PosMin[2]),
            new Point3d(range.PosMax[0], range.PosMax[1], range.PosMax[2]));
        if (!box.IsValid)
            return null;
        return box;
    }

    /// <summary>
    /// Both boxes are derived through UpdateBoundingBoxFromTransforms from the enabled objects'
    /// stored boxes.
    /// </summary>
    private void UpdateBoundingBoxFromMergedData(SplatData[] mergedData)
    {
        UpdateBoundingBoxFromTransforms();
    }

    public BoundingBox? GetBoundingBox()
    {
        return _cachedBBox;
    }

    /// <summary>
    /// Falls back to the display box when no separate sort box exists.
    /// </summary>
    public BoundingBox? GetSortBoundingBox()
    {
        BoundingBox? sortBox = _sortBBox;
        if (!sortBox.HasValue)
            return _cachedBBox;
        return sortBox;
    }

    /// <summary>
    /// Any pending hold, catch-up or residency counter forces a full evaluation, so counters keep
    /// changing even while the camera is still.
    /// </summary>
    private bool IsCameraUnchanged(Point3d cameraLocation, Point3d cameraTarget, bool interacting)
    {
        return !interacting
            && _resultHoldFrames == 0
            && _catchUpLatchFrames == 0
            && _edgeResidencyFrames == 0
            && _hasLastCamera
            && cameraLocation.DistanceTo(_lastCameraLocation) <= CameraEpsilon
            && cameraTarget.DistanceTo(_lastCameraTarget) <= CameraEpsilon;
    }

    /// <summary>
    /// The time is stored too, so the next frame measures speed against this frame.
    /// </summary>
    private void RememberCamera(Point3d cameraLocation, Point3d cameraTarget, DateTime time)
    {
        _lastCameraLocation = cameraLocation;
        _lastCameraTarget = cameraTarget;
        _hasLastCamera = true;
        _lastCameraTime = time;
    }

    /// <summary>
    /// In edit mode culling is never suppressed. Otherwise any visible object with cutters and
    /// splat data suppresses it.
    /// </summary>
    private static bool IsCutterCullingSuppressed(RhinoDoc doc)
    {
        if (KrillPanel.IsEditMode)
            return false;

        foreach (SplatObject splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
        {
            if (splat != null && splat.Cutters != null && splat.Cutters.Count != 0 &&
                splat.SplatData != null && splat.SplatData.Length != 0 &&
                ObjectVisibility.IsSplatVisible(doc, splat))
            {
                return true;
            }
        }
        return false;
    }

    /// Tracks camera motion between frames and decides whether the frame is navigating,
    /// held, catching up after a stop, or keeping edge residency.
    internal bool TryGetDrawFrameDecision(DrawEventArgs e, GpuRenderer renderer, out DrawFrameDecision decision)
    {
        // Returns false only when there is no viewport or no renderer. Otherwise the decision is
        // set, and it is Empty for an unchanged camera.
        decision = DrawFrameDecision.Empty;
        if (e?.Display?.Viewport == null || renderer == null)
            return false;

        RhinoViewport viewport = e.Display.Viewport;
        Point3d cameraLocation = viewport.CameraLocation;
        Point3d cameraTarget = viewport.CameraTarget;
        DateTime now = DateTime.Now;

        RhinoView? view = null;
        // A throw from ParentView is treated as no view, which means not interacting.
        try { view = viewport.ParentView; } catch { view = null; }
        bool inDynamicViewChange = view?.InDynamicViewChange ?? false;
        bool mouseCaptured = view?.MouseCaptured(true) ?? false;
        bool interacting = inDynamicViewChange | mouseCaptured;

        // An unchanged camera still refreshes the stored time, so the next elapsed interval is
        // measured from this frame.
        if (IsCameraUnchanged(cameraLocation, cameraTarget, interacting))
        {
            RememberCamera(cameraLocation, cameraTarget, now);
            return true;
        }

        double elapsedSeconds = (now - _lastCameraTime).TotalSeconds;
        double moved = 0d;
        float speed = 0f;
        float angularSpeed = 0f;
        // Speeds are measured only for intervals between 1 ms and 0.5 s. A gap of 2 s after a
        // pause counts as zero motion rather than a spike.
        if (elapsedSeconds > 0.001 && elapsedSeconds < 0.5)
        {
            moved = cameraLocation.DistanceTo(_lastCameraLocation);
            // Moving 30 units in 0.016 s gives 1875 units/s.
            speed = (float)(moved / elapsedSeconds);
            Vector3d direction = cameraTarget - cameraLocation;
            if (direction.IsValid && direction.Length > 1e-06)
            {
                direction.Unitize();
                if (_hasLastViewDirection && _lastViewDirection.IsValid && _lastViewDirection.Length > 1e-06)
                {
                    // A 0.5° turn in 0.02 s gives 25°/s. NaN or infinite angles leave the angular
                    // speed at 0.
                    double angle = Vector3d.VectorAngle(_lastViewDirection, direction);
                    if (!double.IsNaN(angle) && !double.IsInfinity(angle))
                        angularSpeed = (float)(RhinoMath.ToDegrees(angle) / Math.Max(0.0001, elapsedSeconds));
                }
                // The direction is stored only when it is valid, so a degenerate target keeps the
                // previous direction.
                _lastViewDirection = direction;
                _hasLastViewDirection = true;
            }
        }

        _smoothedMotionSpeed += (speed - _smoothedMotionSpeed) * MotionSmoothing;
        _smoothedAngularSpeed += (angularSpeed - _smoothedAngularSpeed) * MotionSmoothing;
        float smoothedSpeed = _smoothedMotionSpeed;
        float smoothedAngularSpeed = _smoothedAngularSpeed;

        // Settling uses raw speed and movement but smoothed angular speed. Any miss resets the
        // count.
        if (speed <= SettleSpeedMmPerSec && moved <= SettleDistanceMm && smoothedAngularSpeed <= SettleAngularDegPerSec)
            _settleFrameCount++;
        else
            _settleFrameCount = 0;

        // After two settled frames, the smoothed speeds jump to the raw values, so smoothing lag
        // cannot keep the view in a moving state.
        if (_settleFrameCount >= SettleFramesRequired)
        {
            _smoothedMotionSpeed = speed;
            _smoothedAngularSpeed = angularSpeed;
            smoothedSpeed = _smoothedMotionSpeed;
            smoothedAngularSpeed = _smoothedAngularSpeed;
        }

        CullingPolicy policy = CullingPolicyProfiles.BuildFramePolicy(1);
        // && binds tighter than ||. A frame is calm if it is below both calm thresholds when
        // smoothed, or if raw speed and smoothed angular speed are below the settle thresholds.
        bool calm = smoothedSpeed <= CalmSpeedMmPerSec && smoothedAngularSpeed <= CalmAngularDegPerSec
            || speed <= SettleSpeedMmPerSec && smoothedAngularSpeed <= SettleAngularDegPerSec;
        // Stopped uses only raw values, including raw angular speed.
        bool stopped = speed <= SettleSpeedMmPerSec && moved <= SettleDistanceMm && angularSpeed <= SettleAngularDegPerSec;
        // Catch-up needs a pending latch, a stopped camera and no dynamic view change, and it
        // requires the policy to enable it.
        bool catchUp = (policy.Macro.UseNavigationForceCatchUpOnStop && _catchUpLatchFrames > 0) & stopped && !inDynamicViewChange;

        // Calm frames clear the hold counter. A catch-up frame also consumes the latch.
        if (calm)
        {
            _resultHoldFrames = 0;
            if (catchUp)
                _catchUpLatchFrames = 0;
        }

        bool hold = false;
        // Hold applies while interacting, not calm and fast enough. With a hold maximum of 3,
        // three frames hold, the fourth resets the counter and starts edge residency, and the next
        // qualifying frame holds again.
        if ((policy.Macro.UseNavigationResultHold && !calm &&
             (smoothedSpeed >= policy.Macro.NavigationResultHoldMinMotionSpeedMmPerSec ||
              smoothedAngularSpeed >= policy.Macro.NavigationResultHoldMinAngularSpeedDegPerSec)) & interacting)
        {
            _catchUpLatchFrames = Math.Max(_catchUpLatchFrames, Math.Max(0, policy.Macro.NavigationStopCatchUpLatchFrames));
            int maxHoldFrames = Math.Max(0, policy.Macro.NavigationResultHoldMaxFrames);
            if (maxHoldFrames > 0 && _resultHoldFrames < maxHoldFrames)
            {
                hold = true;
                _resultHoldFrames++;
            }
            else
            {
                _resultHoldFrames = 0;
                _edgeResidencyFrames = Math.Max(_edgeResidencyFrames, Math.Max(0, policy.Macro.NavigationEdgeResidencyFrames));
            }
        }
        else
        {
            // Slow interaction keeps the catch-up latch topped up. Without interaction, the latch
            // counts down by one each frame unless this frame is catching up.
            _resultHoldFrames = 0;
            if (interacting)
                _catchUpLatchFrames = Math.Max(_catchUpLatchFrames, Math.Max(0, policy.Macro.NavigationStopCatchUpLatchFrames));
            else if (!catchUp && _catchUpLatchFrames > 0)
                _catchUpLatchFrames--;
        }

        // A catch-up frame also extends edge residency.
        if (catchUp)
            _edgeResidencyFrames = Math.Max(_edgeResidencyFrames, Math.Max(0, policy.Macro.NavigationEdgeResidencyFrames));

        // Residency for this frame is decided before the counter is refilled by interaction or
        // decremented, so the last counted frame still reports residency.
        bool edgeResidency = interacting || _edgeResidencyFrames > 0;
        if (interacting)
            _edgeResidencyFrames = Math.Max(_edgeResidencyFrames, Math.Max(0, policy.Macro.NavigationEdgeResidencyFrames));
        else if (_edgeResidencyFrames > 0)
            _edgeResidencyFrames--;

        bool cullingSuppressed = false;
        RhinoDoc? doc = e.RhinoDoc ?? RhinoDoc.ActiveDoc;
        if (doc != null)
            cullingSuppressed = IsCutterCullingSuppressed(doc);

        // Cutter suppression overrides every navigation mode and zeros all counters.
        if (cullingSuppressed)
        {
            hold = false;
            catchUp = false;
            edgeResidency = false;
            _resultHoldFrames = 0;
            _catchUpLatchFrames = 0;
            _edgeResidencyFrames = 0;
        }

        RememberCamera(cameraLocation, cameraTarget, now);
        decision = new DrawFrameDecision(interacting, hold, catchUp, edgeResidency, cullingSuppressed);
        return true;
    }

    /// <summary>
    /// Writes the matrix column by column: M00, M10, M20, M30 first. The translation M03, M13, M23
    /// lands at indices 12 to 14.
    /// </summary>
    private static float[] ToColumnMajor(Transform t)
    {
        return new float[]
        {
            (float)t.M00, (float)t.M10, (float)t.M20, (float)t.M30,
            (float)t.M01, (float)t.M11, (float)t.M21, (float)t.M31,
            (float)t.M02, (float)t.M12, (float)t.M22, (float)t.M32,
            (float)t.M03, (float)t.M13, (float)t.M23, (float)t.M33
        };
    }

    /// <summary>
    /// Needs parallel descriptor and id lists of equal length whose counts sum to totalCount. For
    /// example, 1000 + 500 against 1600 merged logs a warning and returns null. Objects are looked
    /// up by id, then by proxy id.
    /// </summary>
    private PerObjectPackPlan? BuildPackPlan(RhinoDoc? doc, int totalCount)
    {
        int count = _descriptor_merge.Count;
        if (count == 0 || _desc_source_ids.Count != count)
            return null;

        if (doc == null)
            doc = RhinoDoc.ActiveDoc;
        SplatObjectManager? manager = doc != null ? SplatObjectManager.ForDoc(doc) : null;

        int[] offsets = new int[count];
        int[] counts = new int[count];
        SplatQuantRange[] ranges = new SplatQuantRange[count];
        PerObjectPacketPlan[] packetPlans = new PerObjectPacketPlan[count];
        long covered = 0L;
        for (int i = 0; i < count; i++)
        {
            ObjectDescriptor descriptor = _descriptor_merge[i];
            offsets[i] = descriptor.StartIndex;
            counts[i] = descriptor.Count;
            covered += descriptor.Count;
            Guid sourceId = _desc_source_ids[i];
            SplatObject? obj = manager?.GetObject(sourceId);
            if (obj == null)
                obj = manager?.GetObjectByProxyId(sourceId);
            ranges[i] = obj?.GetQuantRange();
            packetPlans[i] = BuildPacketPlan(obj, descriptor.Count);
        }

        if (covered != totalCount)
        {
            KrillLogger.Warn($"{StringTable.wi()}{covered}{StringTable.wJ()}{totalCount}{StringTable.GetString153()}" + StringTable.wj());
            return null;
        }

        return new PerObjectPackPlan { Offsets = offsets, Counts = counts, Ranges = ranges, PacketPlans = packetPlans };
    }

    /// <summary>
    /// A plan is built only when the eligible packet ranges tile all count splats exactly.
    /// </summary>
    private static PerObjectPacketPlan? BuildPacketPlan(SplatObject? obj, int count)
    {
        KrillPacketRangeSet? ranges = obj?.GetEligiblePacketRanges();
        if (ranges == null || !ranges.TilesExactly(count))
            return null;
        return new PerObjectPacketPlan { LocalStarts = ranges.Starts, Counts = ranges.Counts, Ranges = ranges.Ranges };
    }

    /// <summary>
    /// Lays each object's ShRest bytes at its packed offset × 45. When a non-identity order is
    /// given, destination slot j takes source splat order[j]. Cancellation is checked once per
    /// object.
    /// </summary>
    private static byte[]? MergeShRest(SplatData[][] splatData, int[][] splatOrder, byte[][] shRestData, int[] objectOffsets, int totalSplatCount, CancellationToken cancellationToken)
    {
        long byteCount = totalSplatCount * (long)ShRestStride;
        if (byteCount > int.MaxValue)
        {
            KrillLogger.Info($"{StringTable.wO()}{totalSplatCount.ToString(StringTable.GetString319())}{StringTable.wo()}");
            return null;
        }

        byte[] merged = new byte[(int)byteCount];
        // Slots of objects without ShRest keep KrillShStream.ZeroByte.
        Array.Fill(merged, KrillShStream.ZeroByte);
        for (int i = 0; i < splatData.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SplatData[] data = splatData[i];
            byte[]? shRest = i < shRestData.Length ? shRestData[i] : null;
            if (data == null || data.Length == 0 || shRest == null)
                continue;

            int count = data.Length;
            // Fits in an int because the total byte count was checked against int.MaxValue above.
            int destOffset = objectOffsets[i] * ShRestStride;
            int[]? order = splatOrder != null && i < splatOrder.Length ? splatOrder[i] : null;
            if (order != null && order.Length == count && !SplatCopier.IsIdentityOrder(order))
            {
                for (int j = 0; j < count; j++)
                    Buffer.BlockCopy(shRest, order[j] * ShRestStride, merged, destOffset + j * ShRestStride, ShRestStride);
            }
            else
            {
                Buffer.BlockCopy(shRest, 0, merged, destOffset, count * ShRestStride);
            }
        }
        return merged;
    }

    /// <summary>
    /// Synchronous counterpart of MergeShRest. Offsets are a running sum over GetEnabledObjects
    /// order, which must match the merge layout. Returns null when streaming is off or no object
    /// has a matching ShRest array.
    /// </summary>
    private byte[]? GetPackedShRest(RhinoDoc? doc = null)
    {
        if (!KrillShStream.StreamEnabled)
            return null;

        List<SplatObject> objects = GetEnabledObjects(doc, true);
        int total = 0;
        bool anyShRest = false;
        foreach (SplatObject obj in objects)
        {
            if (obj.SplatData == null || obj.SplatData.Length == 0)
                continue;
            total += obj.SplatData.Length;
            if (obj.ShRest != null && obj.ShRest.Length == obj.SplatData.Length * (long)ShRestStride)
                anyShRest = true;
        }
        if (total == 0 || !anyShRest)
            return null;

        long byteCount = total * (long)ShRestStride;
        if (byteCount > int.MaxValue)
        {
            KrillLogger.Info($"{StringTable.wP()}{total.ToString(StringTable.GetString319())}{StringTable.wo()}");
            return null;
        }

        byte[] packed = new byte[(int)byteCount];
        Array.Fill(packed, KrillShStream.ZeroByte);
        int offset = 0;
        foreach (SplatObject obj in objects)
        {
            if (obj.SplatData == null || obj.SplatData.Length == 0)
                continue;

            int count = obj.SplatData.Length;
            int destOffset = offset * ShRestStride;
            byte[]? shRest = obj.ShRest;
            if (shRest != null && shRest.Length == count * (long)ShRestStride)
            {
                // Destination slot i takes source splat order[i], the same mapping used for the
                // splats.
                int[]? order = GetLeafOrder(obj);
                if (order != null && order.Length == count)
                {
                    for (int i = 0; i < count; i++)
                        Array.Copy(shRest, order[i] * ShRestStride, packed, destOffset + i * ShRestStride, ShRestStride);
                }
                else
                {
                    Array.Copy(shRest, 0, packed, destOffset, count * ShRestStride);
                }
            }
            offset += count;
        }
        return packed;
    }

    /// <summary>
    /// Returns null when no splat is hidden, so the upload can skip the bitmap. Objects not shown
    /// by an instance are fully hidden. Others copy their bitmap in upload order: merged[offset +
    /// i] = hidden[order[i]].
    /// </summary>
    private bool[]? GetMergedHiddenBitmap(RhinoDoc? doc = null)
    {
        List<SplatObject> objects = GetEnabledObjects(doc, true);
        int total = 0;
        bool anyHidden = false;
        foreach (SplatObject obj in objects)
        {
            if (obj.SplatData == null || obj.SplatData.Length == 0)
                continue;
            total += obj.SplatData.Length;
            if (KrillSplatIndexService.TryGetHiddenBitmap(obj) != null || !IsShownByAnInstance(doc, obj))
                anyHidden = true;
        }
        if (total == 0 || !anyHidden)
            return null;

        // Objects that share source data take the union bitmap, so each copy hides what any of
        // them hides.
        Dictionary<SplatObject, bool[]>? shared = BuildSharedHiddenBitmaps(objects);
        bool[] merged = new bool[total];
        int offset = 0;
        foreach (SplatObject obj in objects)
        {
            if (obj.SplatData == null || obj.SplatData.Length == 0)
                continue;

            int count = obj.SplatData.Length;
            bool[]? hidden = null;
            if (shared != null && shared.TryGetValue(obj, out bool[]? sharedHidden))
                hidden = sharedHidden;
            if (hidden == null)
                hidden = KrillSplatIndexService.TryGetHiddenBitmap(obj);

            if (!IsShownByAnInstance(doc, obj))
            {
                Array.Fill(merged, true, offset, count);
            }
            else if (hidden != null && hidden.Length == count)
            {
                int[]? order = GetLeafOrder(obj);
                if (order != null && order.Length == count)
                {
                    for (int i = 0; i < count; i++)
                        merged[offset + i] = hidden[order[i]];
                }
                else
                {
                    Array.Copy(hidden, 0, merged, offset, count);
                }
            }
            offset += count;
        }
        return merged;
    }

    /// Objects that share the same source data share one hidden bitmap (union of their own).
    private static Dictionary<SplatObject, bool[]>? BuildSharedHiddenBitmaps(List<SplatObject> objects)
    {
        // Groups objects by cache key. If A hides leaf 3 and B hides leaf 5, both receive {3, 5},
        // including group members with no bitmap of their own. A group with mismatched counts or
        // lengths is left out.
        if (objects.Count < 2)
            return null;

        Dictionary<string, List<SplatObject>>? groups = null;
        foreach (SplatObject obj in objects)
        {
            string? key = SceneAssetBuilder.BuildCacheKey(obj);
            if (key == null)
                continue;
            if (groups == null)
                groups = new Dictionary<string, List<SplatObject>>(StringComparer.Ordinal);
            if (!groups.TryGetValue(key, out List<SplatObject>? group))
                groups[key] = group = new List<SplatObject>(2);
            group.Add(obj);
        }
        if (groups == null)
            return null;

        Dictionary<SplatObject, bool[]>? result = null;
        foreach (List<SplatObject> group in groups.Values)
        {
            if (group.Count < 2)
                continue;

            // Every member's count is compared with the first member's, so mixed counts fail the
            // group.
            int count = group[0].SplatData.Length;
            bool[]? merged = null;
            bool consistent = true;
            foreach (SplatObject obj in group)
            {
                if (obj.SplatData.Length != count)
                {
                    consistent = false;
                    break;
                }
                bool[]? hidden = KrillSplatIndexService.TryGetHiddenBitmap(obj);
                if (hidden == null)
                    continue;
                if (hidden.Length != count)
                {
                    consistent = false;
                    break;
                }
                if (merged == null)
                    merged = new bool[count];
                for (int i = 0; i < count; i++)
                    merged[i] |= hidden[i];
            }

            if (consistent && merged != null)
            {
                if (result == null)
                    result = new Dictionary<SplatObject, bool[]>();
                foreach (SplatObject obj in group)
                    result[obj] = merged;
            }
        }
        return result;
    }

    /// <summary>
    /// Applies a hide or unhide delta to GPU flags, then queues it to the engine. False means the
    /// caller must take the full invalidation path. Refusals with a reason are logged.
    /// </summary>
    public bool TryApplyMaskDeltaFast(RhinoDoc doc, SplatObject target, IReadOnlyCollection<uint> changedSourceIndices, bool hide)
    {
        if (!TryBuildDeltaIndices(doc, target, changedSourceIndices, hide, true,
                out uint[] gpuIndices, out int gpuCount, out uint[] engineIndices, out int engineCount, out string? refuseReason))
        {
            if (refuseReason == null)
                return false;
            return LogAndReturnFalse(refuseReason);
        }

        if (_gpu_renderer == null || !_gpu_renderer.ApplySplatVisibilityFlags(gpuIndices, gpuCount))
            return LogAndReturnFalse(StringTable.wp());

        if (!IdleDispatcher.AreValidSplatIndices(engineIndices, engineCount))
            return LogAndReturnFalse(StringTable.wQ());

        return IdleDispatcher.QueueHiddenDelta(engineIndices, engineCount) || LogAndReturnFalse(StringTable.wq());
    }

    /// <summary>
    /// Selection changes go only to the engine queue, not to GPU flags. Refusals are logged only at
    /// debug level.
    /// </summary>
    public bool TryApplySelectionDeltaFast(RhinoDoc doc, SplatObject target, IReadOnlyCollection<uint> sourceIndices, bool select)
    {
        if (!TryBuildDeltaIndices(doc, target, sourceIndices, select, false,
                out uint[] gpuIndices, out int gpuCount, out uint[] engineIndices, out int engineCount, out string? refuseReason))
        {
            if (refuseReason != null && KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(StringTable.wR() + refuseReason + StringTable.GetString330());
            return false;
        }

        return IdleDispatcher.QueueSelectionDelta(engineIndices, engineCount);
    }

    /// <summary>
    /// Refuses while any merge is pending or running, because offsets would be stale. It then
    /// checks that the recorded descriptors match the current objects by id and count before
    /// trusting their start indices.
    /// </summary>
    private bool TryBuildDeltaIndices(RhinoDoc doc, SplatObject target, IReadOnlyCollection<uint> sourceIndices, bool flagValue, bool isMask, out uint[] gpuIndices, out int gpuCount, out uint[] engineIndices, out int engineCount, out string? refuseReason)
    {
        gpuIndices = Array.Empty<uint>();
        gpuCount = 0;
        engineIndices = Array.Empty<uint>();
        engineCount = 0;
        refuseReason = null;
        if (target == null || sourceIndices == null || sourceIndices.Count == 0)
            return false;

        if (_background_merge_in_flight || _gpu_needs_update || _merge_data_dirty)
        {
            refuseReason = $"{StringTable.wr()}{_background_merge_in_flight}{StringTable.wS()}{_gpu_needs_update}{StringTable.ws()}{_merge_data_dirty}";
            return false;
        }

        KrillSplatDefIndex? defIndex = KrillSplatIndexService.TryGetDefIndex(target);
        if (defIndex == null || !defIndex.HasStableIdentity)
        {
            refuseReason = defIndex == null ? StringTable.wt() : StringTable.wT();
            return false;
        }

        List<SplatObject> objects = GetEnabledObjects(doc, true);
        int count = objects.Count;
        if (_desc_source_ids.Count != count || _descriptor_merge.Count != count)
        {
            refuseReason = $"{StringTable.wU()}{_desc_source_ids.Count}{StringTable.lV()}{_descriptor_merge.Count}{StringTable.wu()}{count}{StringTable.GetString73()}";
            return false;
        }

        long[] offsets = new long[count];
        int targetSlot = -1;
        for (int i = 0; i < count; i++)
        {
            SplatObject obj = objects[i];
            Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
            if (_desc_source_ids[i] != sourceId)
            {
                refuseReason = $"{StringTable.wV()}{i}";
                return false;
            }
            if (_descriptor_merge[i].Count != obj.SplatData.Length)
            {
                refuseReason = $"{StringTable.wv()}{_descriptor_merge[i].Count}{StringTable.wW()}{obj.SplatData.Length}{StringTable.ww()}{i}";
                return false;
            }
            offsets[i] = _descriptor_merge[i].StartIndex;
            // The target is matched by reference or by Id, and the first match wins.
            if (targetSlot < 0 && (ReferenceEquals(obj, target) || obj.Id == target.Id))
                targetSlot = i;
        }

        if (targetSlot < 0)
        {
            refuseReason = StringTable.wX();
            return false;
        }

        return TryBuildDeltaIndexArrays(objects, offsets, targetSlot, defIndex, doc, sourceIndices, flagValue, isMask,
            ref gpuIndices, ref gpuCount, ref engineIndices, ref engineCount, out refuseReason);
    }

    /// <summary>
    /// Converts source indices into GPU slot indices for every object sharing the target's data,
    /// and into engine indices for the matching engine asset source. Any layout mismatch between
    /// the conduit and the engine refuses the delta.
    /// </summary>
    private bool TryBuildDeltaIndexArrays(List<SplatObject> objects, long[] offsets, int targetSlot, KrillSplatDefIndex defIndex, RhinoDoc doc, IReadOnlyCollection<uint> sourceIndices, bool flagValue, bool isMask, ref uint[] gpuIndices, ref int gpuCount, ref uint[] engineIndices, ref int engineCount, out string? refuseReason)
    {
        refuseReason = null;
        int objectCount = objects.Count;
        SplatObject target = objects[targetSlot];
        int leafCount = target.SplatData.Length;

        // The visible-object count without the splat-data filter must equal the filtered count, so
        // no visible object lacks data.
        if (GetEnabledObjects(doc).Count != objectCount)
        {
            refuseReason = StringTable.wx();
            return false;
        }

        var engine = IdleDispatcher.ExecutionView();
        if (engine == null)
        {
            refuseReason = StringTable.wY();
            return false;
        }

        if (engine.ObjectSplatStarts.Length != objectCount)
        {
            refuseReason = $"{StringTable.wy()}{engine.ObjectSplatStarts.Length}{StringTable.wZ()}{objectCount}";
            return false;
        }

        // Every engine object start and count must equal the conduit's descriptor values.
        for (int i = 0; i < objectCount; i++)
        {
            if (engine.ObjectSplatStarts[i] != offsets[i] || engine.ObjectSplatCounts[i] != objects[i].SplatData.Length)
            {
                refuseReason = $"{StringTable.wz()}{i}{StringTable.GetString153()}{StringTable.XA()}{engine.ObjectSplatStarts[i]}{StringTable.Xa()}{engine.ObjectSplatCounts[i]}{StringTable.GetString142()}{StringTable.XB()}{offsets[i]}{StringTable.Xa()}{objects[i].SplatData.Length}{StringTable.GetString73()}";
                return false;
            }
        }

        // Objects that share the target's source data receive the same delta
        string? cacheKey = SceneAssetBuilder.BuildCacheKey(target);
        // Slots whose cache key equals the target's share source data and receive the same delta.
        // Without a key, only the target is updated.
        var slots = new List<int>(2);
        if (cacheKey != null)
        {
            for (int i = 0; i < objectCount; i++)
            {
                if (i == targetSlot)
                {
                    slots.Add(i);
                    continue;
                }
                string? otherKey = SceneAssetBuilder.BuildCacheKey(objects[i]);
                if (otherKey != null && string.Equals(otherKey, cacheKey, StringComparison.Ordinal))
                    slots.Add(i);
            }
        }
        else
        {
            slots.Add(targetSlot);
        }

        int engineObjectCount = engine.AssetSourceLeafObbSorted.Length;
        long engineStart;
        int engineSlot;
        // With no asset sources, the engine uses the merged layout directly, so only the target
        // slot is updated and its merged offset is the engine start.
        if (engineObjectCount == 0)
        {
            if (engine.PackedSplatsAreSortedByLeafObb)
            {
                refuseReason = StringTable.Xb();
                return false;
            }
            engineStart = offsets[targetSlot];
            engineSlot = targetSlot;
            slots.Clear();
            slots.Add(targetSlot);
        }
        else
        {
            if (!engine.PackedSplatsAreSortedByLeafObb)
            {
                refuseReason = StringTable.XC();
                return false;
            }

            int[] engineIndexForSlot = new int[slots.Count];
            int targetMatch = -1;
            int matchCount = 0;
            int lastMatch = -1;
            int chosenEngineIndex;
            // Maps each slot to the first engine asset source whose legacy index equals it. The
            // target's own match is preferred. Otherwise exactly one matched slot is required.
            for (int s = 0; s < slots.Count; s++)
            {
                engineIndexForSlot[s] = -1;
                for (int k = 0; k < engineObjectCount; k++)
                {
                    if (engine.AssetSourceLegacyObjectIndex[k] == slots[s])
                    {
                        engineIndexForSlot[s] = k;
                        matchCount++;
                        lastMatch = s;
                        if (slots[s] == targetSlot)
                            targetMatch = s;
                        break;
                    }
                }
            }

            if (targetMatch >= 0)
            {
                chosenEngineIndex = engineIndexForSlot[targetMatch];
                engineSlot = targetSlot;
            }
            else if (matchCount == 1)
            {
                chosenEngineIndex = engineIndexForSlot[lastMatch];
                engineSlot = slots[lastMatch];
            }
            else
            {
                refuseReason = matchCount == 0 ? StringTable.Xc() : StringTable.XD();
                return false;
            }

            // Slots mapped to a different engine source are dropped. Slots with no engine source
            // are kept.
            for (int s = slots.Count - 1; s >= 0; s--)
            {
                if (engineIndexForSlot[s] >= 0 && engineIndexForSlot[s] != chosenEngineIndex)
                    slots.RemoveAt(s);
            }

            // The engine source must hold exactly the target's leaf count.
            if (engine.AssetSourceSplatCount[chosenEngineIndex] != leafCount)
            {
                refuseReason = $"{StringTable.Xd()}{engine.AssetSourceSplatCount[chosenEngineIndex]}{StringTable.XE()}{leafCount}";
                return false;
            }

            engineStart = engine.AssetSourceLeafObbSorted[chosenEngineIndex];
            // The target's splats must fit inside the engine's leaf-sorted span.
            if (engineStart + leafCount > engine.LeafObbSplatsSpanCount)
            {
                refuseReason = $"{StringTable.Xe()}{engineStart}{StringTable.XF()}{leafCount}{StringTable.Xf()}{engine.LeafObbSplatsSpanCount}";
                return false;
            }
        }

        if (objects[engineSlot].SplatData.Length != leafCount)
        {
            refuseReason = StringTable.XG();
            return false;
        }

        int groupCount = slots.Count;
        int[]?[] inverseOrders = new int[groupCount][];
        int engineGroupIndex = -1;
        for (int g = 0; g < groupCount; g++)
        {
            SplatObject obj = objects[slots[g]];
            if (obj.SplatData.Length != leafCount)
            {
                refuseReason = $"{StringTable.Xg()}{slots[g]}{StringTable.XH()}";
                return false;
            }
            int[]? order = GetLeafOrder(obj);
            inverseOrders[g] = order != null ? GetInverseOrder(obj, order) : null;
            if (slots[g] == engineSlot)
                engineGroupIndex = g;
        }

        if (engineGroupIndex < 0)
        {
            refuseReason = StringTable.Xh();
            return false;
        }

        // Unhiding must keep splats that a sibling sharing the data still hides
        List<bool[]>? siblingHidden = null;
        // When unhiding, a leaf still hidden by a sibling sharing the data keeps its hidden flag.
        if (isMask && !flagValue && groupCount > 1)
        {
            siblingHidden = new List<bool[]>(groupCount - 1);
            for (int g = 0; g < groupCount; g++)
            {
                if (slots[g] == targetSlot)
                    continue;
                bool[]? hidden = KrillSplatIndexService.TryGetHiddenBitmap(objects[slots[g]]);
                if (hidden == null)
                    continue;
                if (hidden.Length != leafCount)
                {
                    refuseReason = $"{StringTable.XI()}{hidden.Length}{StringTable.Xi()}{leafCount}";
                    return false;
                }
                siblingHidden.Add(hidden);
            }
        }

        int indexCount = sourceIndices.Count;
        engineIndices = new uint[indexCount];
        // checked throws OverflowException instead of wrapping when indexCount × groupCount
        // exceeds the int range.
        gpuIndices = new uint[checked(indexCount * groupCount)];
        int[]? engineInverse = inverseOrders[engineGroupIndex];
        foreach (uint sourceIndex in sourceIndices)
        {
            if (!defIndex.TryGetArrayIndex(sourceIndex, out int leaf))
            {
                refuseReason = $"{StringTable.XJ()}{sourceIndex}{StringTable.GetString73()}";
                return false;
            }
            if (leaf < 0 || leaf >= leafCount)
            {
                refuseReason = $"{StringTable.Xj()}{leaf}{StringTable.XK()}{leafCount}{StringTable.GetString73()}";
                return false;
            }

            bool flagged = flagValue;
            if (!flagged && siblingHidden != null)
            {
                foreach (bool[] hidden in siblingHidden)
                {
                    if (hidden[leaf])
                    {
                        flagged = true;
                        break;
                    }
                }
            }

            uint flagBit = flagged ? 0x80000000u : 0u;
            // The inverse order maps a leaf to its upload position. With order [2, 0, 1] the
            // inverse is [1, 2, 0], so leaf 0 at engineStart 100 gives index 101.
            long engineIndex = engineStart + (engineInverse != null ? engineInverse[leaf] : leaf);
            if (engineIndex < 0L || engineIndex > int.MaxValue || engineIndex >= engine.LeafObbSplatsSpanCount)
            {
                refuseReason = StringTable.Xk();
                return false;
            }
            // The top bit carries the flag, and the range check keeps indices at or below
            // int.MaxValue so that bit is free. Hiding index 101 gives 0x80000065.
            engineIndices[engineCount++] = (uint)engineIndex | flagBit;

            for (int g = 0; g < groupCount; g++)
            {
                int[]? inverse = inverseOrders[g];
                // Each group member gets its own merged offset plus its own inverse-order
                // position.
                long gpuIndex = offsets[slots[g]] + (inverse != null ? inverse[leaf] : leaf);
                if (gpuIndex < 0L || gpuIndex > int.MaxValue)
                {
                    refuseReason = StringTable.XL();
                    return false;
                }
                gpuIndices[gpuCount++] = (uint)gpuIndex | flagBit;
            }
        }
        return true;
    }

    /// <summary>
    /// A cache hit requires the same order array instance. GetLeafOrder returns its cached array
    /// while that is valid, so inverse hits follow leaf-order validity.
    /// </summary>
    private int[] GetInverseOrder(SplatObject obj, int[] order)
    {
        Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
        if (sourceId != Guid.Empty && _inverseOrderCache.TryGetValue(sourceId, out var cached) && cached.Order == order)
            return cached.Inverse;

        int[] inverse = new int[order.Length];
        for (int i = 0; i < order.Length; i++)
            inverse[order[i]] = i;

        if (sourceId != Guid.Empty)
            _inverseOrderCache[sourceId] = (order, inverse);
        return inverse;
    }

    /// Upload order of an object's splats: stored order, or Morton order over its leaves.
    private int[]? GetLeafOrder(SplatObject obj)
    {
        // Zero or one splat needs no order, and callers treat null as identity.
        if (obj.SplatData == null || obj.SplatData.Length <= 1)
            return null;

        int count = obj.SplatData.Length;
        int leafCount = obj.EffectiveLeafCount;
        bool storedOrder = obj.LeavesInStoredOrder;
        int version = obj.LeafOrderVersion;
        Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
        // Without an id, nothing can be cached, so the order is rebuilt on every call.
        if (sourceId == Guid.Empty)
            return storedOrder ? BuildIdentityOrder(count) : BuildMortonOrder(obj.SplatData, leafCount);

        // All four cache entries must agree with the object's current count, leaf count and
        // version.
        if (_leafOrderCache.TryGetValue(sourceId, out int[]? cached) &&
            _leafOrderCountCache.TryGetValue(sourceId, out int cachedCount) &&
            _leafOrderLeafCountCache.TryGetValue(sourceId, out int cachedLeafCount) &&
            _leafOrderVersionCache.TryGetValue(sourceId, out int cachedVersion) &&
            cached != null && cachedCount == count && cachedLeafCount == leafCount &&
            cachedVersion == version && cached.Length == count)
        {
            return cached;
        }

        int[] order = storedOrder ? BuildIdentityOrder(count) : BuildMortonOrder(obj.SplatData, leafCount);
        _leafOrderCache[sourceId] = order;
        _leafOrderCountCache[sourceId] = count;
        _leafOrderLeafCountCache[sourceId] = leafCount;
        _leafOrderVersionCache[sourceId] = version;
        return order;
    }

    private static int[] BuildIdentityOrder(int count)
    {
        int[] order = new int[count];
        for (int i = 0; i < count; i++)
            order[i] = i;
        return order;
    }

    /// <summary>
    /// Sorts only the first leafCount splats by a 30-bit Morton code over their own bounds. Later
    /// splats keep their places: 10 splats with leafCount 6 leave indices 6 to 9 unchanged.
    /// </summary>
    private static int[] BuildMortonOrder(SplatData[] splats, int leafCount)
    {
        int count = splats.Length;
        int[] order = new int[count];
        if (count <= 1)
        {
            if (count == 1)
                order[0] = 0;
            return order;
        }

        int leaves = leafCount >= 0 && leafCount <= count ? leafCount : count;
        for (int i = leaves; i < count; i++)
            order[i] = i;
        if (leaves <= 1)
        {
            if (leaves == 1)
                order[0] = 0;
            return order;
        }

        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        for (int i = 0; i < leaves; i++)
        {
            ref SplatData s = ref splats[i];
            if (s.PositionX < minX) minX = s.PositionX;
            if (s.PositionY < minY) minY = s.PositionY;
            if (s.PositionZ < minZ) minZ = s.PositionZ;
            if (s.PositionX > maxX) maxX = s.PositionX;
            if (s.PositionY > maxY) maxY = s.PositionY;
            if (s.PositionZ > maxZ) maxZ = s.PositionZ;
        }

        // A 1e-6 floor avoids dividing by zero on a flat axis, where every splat quantizes to 0.
        float rangeX = Math.Max(maxX - minX, 1e-06f);
        float rangeY = Math.Max(maxY - minY, 1e-06f);
        float rangeZ = Math.Max(maxZ - minZ, 1e-06f);
        ulong[] keys = new ulong[leaves];
        for (int i = 0; i < leaves; i++)
        {
            ref SplatData s = ref splats[i];
            // A coordinate at 25% of the range gives 0.25 × 1023 = 255.75, truncated to 255.
            int qx = (int)Math.Clamp((s.PositionX - minX) / rangeX * 1023f, 0f, 1023f);
            int qy = (int)Math.Clamp((s.PositionY - minY) / rangeY * 1023f, 0f, 1023f);
            int qz = (int)Math.Clamp((s.PositionZ - minZ) / rangeZ * 1023f, 0f, 1023f);
            uint code = MortonCode((uint)qx, (uint)qy, (uint)qz);
            // The code goes in the high 32 bits and the index in the low bits, so equal codes sort
            // by index and the result is deterministic.
            keys[i] = (ulong)code << 32 | (uint)i;
            order[i] = i;
        }
        // Sorting the keys rearranges order in step, giving each upload slot its source index.
        Array.Sort(keys, order, 0, leaves);
        return order;
    }

    /// <summary>
    /// Interleaves x into bit 0, y into bit 1 and z into bit 2 of each triple. x = 1, y = 1, z = 0
    /// gives 0b011 = 3.
    /// </summary>
    private static uint MortonCode(uint x, uint y, uint z)
    {
        return SpreadBits(x) | SpreadBits(y) << 1 | SpreadBits(z) << 2;
    }

    // Spreads the low 10 bits so that two zero bits separate each of them
    private static uint SpreadBits(uint v)
    {
        // Keeps 10 bits and moves bit k to bit 3k. For example, 0b11 becomes 0b1001 = 9.
        v &= 0x3FFu;
        v = (v | v << 16) & 0x030000FFu;
        v = (v | v << 8) & 0x0300F00Fu;
        v = (v | v << 4) & 0x030C30C3u;
        v = (v | v << 2) & 0x09249249u;
        return v;
    }

    /// <summary>
    /// Triggers a merge when needed, then rewrites each descriptor's transform from the live
    /// objects by index. Returns the internal list itself, not a copy.
    /// </summary>
    public List<ObjectDescriptor> GetObjectDescriptors(RhinoDoc? doc = null)
    {
        if (_merge_data_dirty || (_cached_merged_data == null && _descriptor_merge.Count == 0))
        {
            GetMergedSplatData(doc);
        }

        // Refresh descriptor transforms from the live objects, in merge order
        if (doc != null)
        {
            // Index i of the enabled list is assumed to be merge slot i. A roster miss or count
            // change marks the merge dirty and stops, leaving the remaining descriptors with their
            // old transforms.
            List<SplatObject> objects = GetEnabledObjects(doc, true);
            for (int i = 0; i < objects.Count && i < _descriptor_merge.Count; i++)
            {
                SplatObject obj = objects[i];
                if (obj.SplatData == null || obj.SplatData.Length == 0)
                    continue;

                Guid sourceId = obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId;
                if (!_roster.TryGetValue(sourceId, out RosterEntry entry) || entry.SplatCount != obj.SplatData.Length)
                {
                    MarkMergedDataDirty();
                    break;
                }

                Transform transform = obj.ModelTransform;
                if (obj.ProxyObjectId != Guid.Empty)
                {
                    RhinoObject? proxy = doc.Objects.FindId(obj.ProxyObjectId);
                    if (proxy != null && proxy.GetDynamicTransform(out Transform dynamicTransform))
                        transform = dynamicTransform * transform;
                }
                // The start index comes from the roster entry, so a reordering in the enabled list
                // cannot shift offsets.
                _descriptor_merge[i] = new ObjectDescriptor(entry.Index, obj.SplatData.Length, ToColumnMajor(transform));
            }
        }

        return _descriptor_merge;
    }

    /// <summary>The Krill instance (or, for a proxy at the document root, the proxy) of descriptor <paramref name="index"/>.</summary>
    internal Guid GetDescriptorObjectId(RhinoDoc? doc, int index)
    {
        // The unsigned cast also rejects negative indices: −1 becomes 4294967295.
        if (doc == null || (uint)index >= (uint)_desc_source_ids.Count)
            return Guid.Empty;
        SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
        SplatObject? obj = manager.GetObject(_desc_source_ids[index]) ?? manager.GetObjectByProxyId(_desc_source_ids[index]);
        // The instance reference id is preferred. The proxy id is used when there is none.
        return obj == null ? Guid.Empty : obj.IRefObjectId != Guid.Empty ? obj.IRefObjectId : obj.ProxyObjectId;
    }

    /// <summary>
    /// Logs the refusal reason and returns false, so refusal branches can return it in a single
    /// expression.
    /// </summary>
    internal static bool LogAndReturnFalse(string reason)
    {
        KrillLogger.Info(StringTable.Xl() + reason + StringTable.XM());
        return false;
    }
}
