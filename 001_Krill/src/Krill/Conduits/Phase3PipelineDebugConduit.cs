/*
 * Draws a per-viewport statistics overlay in Rhino viewports after objects are drawn. On each
 * PostDrawObjects call it reuses the cached ViewportStats for that viewport unless the stats are
 * at least a tenth of a second old. When they are, RunDiagnostics builds a view frustum, renders
 * the scene through the shared SceneRenderer once or twice, and packs the plan counters into a new
 * ViewportStats. The frustum comes from the display pipeline's OpenGL matrices, or from matrices
 * rebuilt from the viewport camera when those are unavailable. The stats dictionary, the renderer
 * and the error-logging state are shared by all viewports and cleared by Reset.
 */
using System.Diagnostics;
using System.Drawing;
using App.Resources;
using Clipping;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Krill.Conduits;

/// <summary>
/// Debug overlay that runs the scene renderer once per viewport per debounce
/// interval and draws the resulting pipeline statistics as screen text.
/// Failures are logged only when the error message changes, so the debug
/// console stays readable while the conduit is enabled.
/// </summary>
public sealed class Phase3PipelineDebugConduit : DisplayConduit, IDisposable
{
    /// <summary>
    /// Created once at type initialization and reached through Instance, so every viewport that
    /// uses it shares one renderer and one stats cache.
    /// </summary>
    private static readonly Phase3PipelineDebugConduit _instance = new();

    /// <summary>
    /// A tenth of a second in Stopwatch ticks: with a Frequency of 10,000,000 ticks per second this
    /// is 1,000,000 ticks, so each viewport's stats are recomputed at most about ten times a second
    /// however often it redraws.
    /// </summary>
    private static readonly long DebounceInterval = Stopwatch.Frequency / 10;

    /// <summary>
    /// Screen-pixel placement of the overlay: the header sits at (20, 160) and each body line is
    /// LineHeight pixels below the previous one.
    /// </summary>
    private const int TextX = 20;
    private const int TextY = 160;
    private const int LineHeight = 18;

    private readonly SceneRenderer _pipeline = new();
    /// <summary>
    /// Keyed by viewport Id so each viewport keeps its own cached stats and debounce timestamp;
    /// entries are removed only by Reset.
    /// </summary>
    private readonly Dictionary<Guid, ViewportStats> _diagnosticsByViewport = new();

    /// <summary>
    /// Message of the last logged pipeline failure, used to suppress repeated log entries; null
    /// after a successful run or a Reset.
    /// </summary>
    private string? _lastPipelineError;
    /// <summary>
    /// Set the first time either matrix falls back to the camera-derived path; Reset does not clear
    /// it, so the fallback warning is logged at most once per instance.
    /// </summary>
    private bool _frustumUnavailableLogged;

    /// <summary>
    /// When false, RunDiagnostics renders only once and reports the VolumeEditTint result in place
    /// of a NormalDiscard pass.
    /// </summary>
    public bool EnableVolumeCulling { get; set; } = true;

    /// <summary>
    /// Singleton accessor.
    /// </summary>
    public static Phase3PipelineDebugConduit Instance => _instance;

    /// <summary>
    /// Hides DisplayConduit.Enabled with new, so the reset on disable happens only when the
    /// property is set through a Phase3PipelineDebugConduit reference, not through a base-class
    /// reference.
    /// </summary>
    public new bool Enabled
    {
        get => base.Enabled;
        set
        {
            base.Enabled = value;
            if (!value)
            {
                // Dropping the cache on disable means that re-enabling starts with fresh stats
                // instead of numbers from the last time the overlay was on.
                Reset();
            }
        }
    }

    /// <summary>
    /// Clears cached per-viewport diagnostics, resets the renderer, and
    /// resets rate-limited logging state.
    /// </summary>
    public void Reset()
    {
        _diagnosticsByViewport.Clear();
        _lastPipelineError = null;
        _pipeline.Reset();
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Skip drawing when the conduit is off or the event has no display viewport to draw into.
        if (!Enabled || e?.Display?.Viewport == null)
        {
            return;
        }

        // Falls back to the active document when the event carries none.
        var doc = e.RhinoDoc ?? RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var viewport = e.Display.Viewport;
        var viewportId = viewport.Id;
        var timestamp = Stopwatch.GetTimestamp();

        // Recompute when the viewport has no cached stats yet or its cached stats are at least
        // DebounceInterval ticks old; otherwise the cached text is redrawn unchanged. Error stats
        // are cached the same way, so a failure is retried at most once per interval.
        if (!_diagnosticsByViewport.TryGetValue(viewportId, out var diagnostics) ||
            timestamp - diagnostics.GetTimestamp() >= DebounceInterval)
        {
            diagnostics = RunDiagnostics(doc, e.Display, viewport, timestamp);
            _diagnosticsByViewport[viewportId] = diagnostics;
        }

        DrawDiagnostics(e.Display, diagnostics);
    }

    /// <summary>
    /// Clears cached state and releases the renderer.
    /// </summary>
    public void Dispose()
    {
        // Reset also calls _pipeline.Reset, so the renderer is reset before it is disposed.
        Reset();
        _pipeline.Dispose();
    }

    private ViewportStats RunDiagnostics(
        RhinoDoc doc,
        DisplayPipeline displayPipeline,
        RhinoViewport viewport,
        long timestamp)
    {
        // A missing frustum yields error stats without logging or touching _lastPipelineError;
        // only exceptions thrown while rendering go through the rate-limited log below.
        if (!TryBuildFrustum(displayPipeline, out var frustum))
        {
            return ViewportStats.CreateErrorStats(
                viewport.Id,
                viewport.Name,
                timestamp,
                "Camera frustum unavailable");
        }

        // Start timestamp for the timing, so the elapsed milliseconds cover projection setup and
        // both render passes but not frustum building.
        var sw = Stopwatch.GetTimestamp();
        try
        {
            var projection = KrillCameraProjection.FromViewport(
                viewport,
                viewport.Size.Height);

            // The first pass always uses VolumeEditTint; its plan supplies the active-volume count
            // recorded in the stats.
            var volumeEditTint = _pipeline.Render(
                doc,
                in frustum,
                viewport.Id,
                KrillVolumeEvaluationMode.VolumeEditTint,
                projection,
                0,
                false,
                0ul);
            var volumeEditCounters = volumeEditTint.Plan.GetDiagnostics();
            var activeVolumeCount = volumeEditCounters.ActiveVolumeCount;

            // The second pass uses NormalDiscard with the same frustum and projection. With
            // culling disabled the tint result is reused, so both counter sets come from a single
            // render.
            var normalCull = EnableVolumeCulling
                ? _pipeline.Render(
                    doc,
                    in frustum,
                    viewport.Id,
                    KrillVolumeEvaluationMode.NormalDiscard,
                    projection,
                    0,
                    false,
                    0ul)
                : volumeEditTint;

            var elapsed = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            // Clearing the last error on success means a later failure with the same message as an
            // earlier one is logged again.
            _lastPipelineError = null;

            var normalCounters = normalCull.Plan.GetDiagnostics();
            // Arguments are passed positionally into CreateStats, so their order must match its
            // parameter list.
            return ViewportStats.CreateStats(
                viewport.Id,
                viewport.Name,
                timestamp,
                normalCounters.TotalCandidateCount,
                normalCounters.CandidatesInsideVolumeCount,
                normalCounters.ArchivedCount,
                normalCounters.DiscardedCount,
                normalCounters.UnresolvableCount,
                activeVolumeCount,
                normalCounters.ActiveVolumeCount,
                CountActiveVolumeKind(normalCull.RuntimeSnapshot),
                CountActiveSolidVolumes(normalCull.RuntimeSnapshot),
                normalCull.GetViewportIndex(),
                EnableVolumeCulling,
                elapsed);
        }
        catch (Exception ex)
        {
            // Ordinal comparison against the previous message: a failure that repeats every 100 ms
            // is logged once, and a different message is logged once and becomes the new baseline.
            if (!string.Equals(_lastPipelineError, ex.Message, StringComparison.Ordinal))
            {
                KrillLogger.Error("Phase 3 pipeline diagnostics failed: " + ex.Message);
                _lastPipelineError = ex.Message;
            }

            // The exception message becomes the overlay's error line, so the failure stays visible
            // even when its log entry was suppressed.
            return ViewportStats.CreateErrorStats(
                viewport.Id,
                viewport.Name,
                timestamp,
                ex.Message);
        }
    }

    /// <summary>
    /// Both matrices must be available. If either the pipeline or the camera-derived fallback
    /// yields null, the frustum is left at default and the caller reports an error.
    /// </summary>
    private bool TryBuildFrustum(DisplayPipeline displayPipeline, out FrustumCuller.Frustum frustum)
    {
        var worldToCamera = GetWorldToCameraMatrix(displayPipeline);
        var cameraToClip = GetCameraToClipMatrix(displayPipeline);

        if (worldToCamera is null || cameraToClip is null)
        {
            frustum = default;
            return false;
        }

        frustum = FrustumCuller.BuildFrustumFromMatrices(worldToCamera, cameraToClip);
        return true;
    }

    private float[]? GetWorldToCameraMatrix(DisplayPipeline displayPipeline)
    {
        try
        {
            // Accepted only as a 16-element array; a wrong length or any exception falls through
            // to the camera-derived matrix.
            var matrix = displayPipeline.GetOpenGLWorldToCamera(false);
            if (matrix is { Length: 16 })
            {
                return matrix;
            }
        }
        catch
        {
            // Fall through to the matrix derived from the viewport camera.
        }

        // Both getters share one warning flag, so whichever matrix falls back first logs the
        // warning and later fallbacks stay silent.
        LogFrustumFallbackOnce();
        return TryBuildWorldToCameraMatrix(displayPipeline.Viewport);
    }

    private float[]? GetCameraToClipMatrix(DisplayPipeline displayPipeline)
    {
        try
        {
            var matrix = displayPipeline.GetOpenGLCameraToClip();
            if (matrix is { Length: 16 })
            {
                return matrix;
            }
        }
        catch
        {
            // Fall through to the matrix derived from the viewport frustum.
        }

        LogFrustumFallbackOnce();
        return TryBuildCameraToClipMatrix(displayPipeline.Viewport);
    }

    private void LogFrustumFallbackOnce()
    {
        if (_frustumUnavailableLogged)
        {
            return;
        }

        KrillLogger.Warn(
            "Phase 3 pipeline diagnostics: DisplayPipeline OpenGL matrices unavailable; using viewport reflection fallback.");
        _frustumUnavailableLogged = true;
    }

    /// <summary>
    /// Rebuilds a look-at view matrix in OpenGL column-major order. The first three columns hold
    /// the x, y and z components of right, camera up and negated forward, and the last column is
    /// the translation: the negated dot product of each basis axis with the eye position.
    /// </summary>
    private static float[]? TryBuildWorldToCameraMatrix(RhinoViewport viewport)
    {
        try
        {
            var eye = viewport.CameraLocation;
            var target = viewport.CameraTarget;
            var up = viewport.CameraUp;

            var forward = target - eye;
            // Unitize fails on a zero-length vector, so an eye equal to the target yields null.
            if (!forward.Unitize())
            {
                return null;
            }

            // Right is zero when the up vector is parallel to the view direction, which also
            // yields null.
            var right = Vector3d.CrossProduct(forward, up);
            if (!right.Unitize())
            {
                return null;
            }

            // Recomputes up so that the three axes are mutually perpendicular even when CameraUp
            // is not exactly perpendicular to forward.
            var cameraUp = Vector3d.CrossProduct(right, forward);
            if (!cameraUp.Unitize())
            {
                return null;
            }

            // The translation z is forward·eye without a minus sign because the third basis row is
            // negated forward.
            return new[]
            {
                (float)right.X, (float)cameraUp.X, (float)-forward.X, 0f,
                (float)right.Y, (float)cameraUp.Y, (float)-forward.Y, 0f,
                (float)right.Z, (float)cameraUp.Z, (float)-forward.Z, 0f,
                (float)-Vector3d.Multiply(right, new Vector3d(eye)),
                (float)-Vector3d.Multiply(cameraUp, new Vector3d(eye)),
                (float)Vector3d.Multiply(forward, new Vector3d(eye)),
                1f,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a projection matrix from the viewport's frustum bounds in the same column-major
    /// layout: parallel views get an orthographic matrix and all other views a perspective one.
    /// </summary>
    private static float[]? TryBuildCameraToClipMatrix(RhinoViewport viewport)
    {
        try
        {
            if (!viewport.GetFrustum(
                    out var left,
                    out var right,
                    out var bottom,
                    out var top,
                    out var near,
                    out var far))
            {
                return null;
            }

            if (viewport.IsParallelProjection)
            {
                // Reciprocal extents; for example, bounds of -1 to 1 give rml = 0.5, so the x
                // scale is 2 × 0.5 = 1 and the x offset is 0.
                var rml = 1.0 / (right - left);
                var tmb = 1.0 / (top - bottom);
                var fmn = 1.0 / (far - near);

                return new[]
                {
                    (float)(2.0 * rml), 0f, 0f, 0f,
                    0f, (float)(2.0 * tmb), 0f, 0f,
                    0f, 0f, (float)(-2.0 * fmn), 0f,
                    (float)(-(right + left) * rml),
                    (float)(-(top + bottom) * tmb),
                    (float)(-(far + near) * fmn),
                    1f,
                };
            }

            // Perspective terms: x and y scale by 2·near over the extent, the off-centre shift
            // sits in the third column, and the -1 in that column makes clip w equal the negated
            // camera-space z.
            var n2 = 2.0 * near;
            var rmI = 1.0 / (right - left);
            var tmI = 1.0 / (top - bottom);
            var fmI = 1.0 / (far - near);

            return new[]
            {
                (float)(n2 * rmI), 0f, 0f, 0f,
                0f, (float)(n2 * tmI), 0f, 0f,
                (float)((right + left) * rmI),
                (float)((top + bottom) * tmI),
                (float)(-(far + near) * fmI), -1f,
                0f, 0f, (float)(-(2.0 * far * near) * fmI), 0f,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts the snapshot volumes whose ShapeKind is Plane; the result fills the plane-volume slot
    /// of the stats.
    /// </summary>
    private static int CountActiveVolumeKind(KrillRuntimeSnapshot snapshot)
    {
        var count = 0;
        var volumes = snapshot.Volumes.AsReadOnlySpan();

        for (var i = 0; i < volumes.Length; i++)
        {
            if (volumes[i].ShapeKind == KrillVolumeShapeKind.Plane)
            {
                count++;
            }
        }

        return count;
    }

    private static int CountActiveSolidVolumes(KrillRuntimeSnapshot snapshot)
    {
        // Returns the snapshot volume count with no filtering.
        return snapshot.Volumes.Count;
    }

    private static void DrawDiagnostics(
        DisplayPipeline displayPipeline,
        ViewportStats diagnostics)
    {
        var origin = new Point2d(TextX, TextY);
        // Error stats switch both header and body to OrangeRed so a failure stands out from the
        // normal cyan and white.
        var headerColor = diagnostics.GetIsError() ? Color.OrangeRed : Color.Cyan;
        var textColor = diagnostics.GetIsError() ? Color.OrangeRed : Color.White;

        displayPipeline.Draw2dText(
            "Krill Phase 3 pipeline  [" + diagnostics.GetViewportName() + "]",
            headerColor,
            origin,
            false,
            16);

        // Body lines start one LineHeight below the header, so with the constants above they are
        // drawn at y = 178, 196, 214 and so on.
        const int firstBodyLineY = TextY + LineHeight;
        var lineY = firstBodyLineY;
        foreach (var line in diagnostics.GetLines())
        {
            displayPipeline.Draw2dText(
                line,
                textColor,
                new Point2d(TextX, lineY),
                false,
                14);
            lineY += LineHeight;
        }
    }

    /// <summary>
    /// One viewport's results, read-only from outside. It can be built only through CreateStats or
    /// CreateErrorStats, and its timestamp drives the debounce in PostDrawObjects.
    /// </summary>
    private sealed class ViewportStats
    {
        private Guid _viewportId;
        private string _viewportName = "Unknown";
        private long _timestamp;
        private bool _isError;
        private string _errorMessage = string.Empty;
        private uint _totalVolumes;
        private uint _culledVolumes;
        private uint _visibleVolumes;
        private uint _triangleCount;
        private uint _vertexCount;
        private uint _instanceCount;
        private uint _batchCount;
        private int _selectedVolumeCount;
        private int _planeVolumeCount;
        private int _activeVolumeCount;
        private double _frameMilliseconds;
        private bool _cullingEnabled;

        private ViewportStats()
        {
        }

        public Guid GetViewportId() => _viewportId;

        public string GetViewportName() => _viewportName;

        public long GetTimestamp() => _timestamp;

        public bool GetIsError() => _isError;

        public string GetErrorMessage() => _errorMessage;

        public uint GetTotalVolumes() => _totalVolumes;

        public uint GetCulledVolumes() => _culledVolumes;

        public uint GetVisibleVolumes() => _visibleVolumes;

        public uint GetTriangleCount() => _triangleCount;

        public uint GetVertexCount() => _vertexCount;

        public uint GetInstanceCount() => _instanceCount;

        public uint GetBatchCount() => _batchCount;

        public int GetSelectedVolumeCount() => _selectedVolumeCount;

        public int GetPlaneVolumeCount() => _planeVolumeCount;

        public int GetActiveVolumeCount() => _activeVolumeCount;

        public double GetFrameMilliseconds() => _frameMilliseconds;

        public bool GetCullingEnabled() => _cullingEnabled;

        public static ViewportStats CreateStats(
            Guid viewportId,
            string viewportName,
            long timestamp,
            uint totalVolumes,
            uint culledVolumes,
            uint visibleVolumes,
            uint triangleCount,
            uint vertexCount,
            uint instanceCount,
            uint batchCount,
            int planeVolumeCount,
            int selectedVolumeCount,
            int activeVolumeCount,
            bool cullingEnabled,
            double frameMilliseconds)
        {
            // Blank or null viewport names become Unknown, and the error fields keep their
            // defaults, so GetIsError returns false.
            return new ViewportStats
            {
                _viewportId = viewportId,
                _viewportName = string.IsNullOrWhiteSpace(viewportName) ? "Unknown" : viewportName,
                _timestamp = timestamp,
                _totalVolumes = totalVolumes,
                _culledVolumes = culledVolumes,
                _visibleVolumes = visibleVolumes,
                _triangleCount = triangleCount,
                _vertexCount = vertexCount,
                _instanceCount = instanceCount,
                _batchCount = batchCount,
                _planeVolumeCount = planeVolumeCount,
                _selectedVolumeCount = selectedVolumeCount,
                _activeVolumeCount = activeVolumeCount,
                _cullingEnabled = cullingEnabled,
                _frameMilliseconds = frameMilliseconds,
            };
        }

        public static ViewportStats CreateErrorStats(
            Guid viewportId,
            string viewportName,
            long timestamp,
            string errorMessage)
        {
            // Only identity, timestamp and message are set, so every counter stays zero; a null
            // message is replaced with a fixed text.
            return new ViewportStats
            {
                _viewportId = viewportId,
                _viewportName = string.IsNullOrWhiteSpace(viewportName) ? "Unknown" : viewportName,
                _timestamp = timestamp,
                _isError = true,
                _errorMessage = errorMessage ?? "Pipeline diagnostics failed",
            };
        }

        public IEnumerable<string> GetLines()
        {
            // An error produces a single line and stops, so the overlay shows the header plus one
            // body line.
            if (_isError)
            {
                yield return StringTable.GetText362() + _errorMessage;
                yield break;
            }

            // Otherwise six lines are produced. Every uint counter is formatted with the same
            // table-supplied format string, while the active-volume count uses the default integer
            // format.
            yield return StringTable.GetString2560() + _totalVolumes.ToString(StringTable.GetString319()) +
                         StringTable.GetString2561() + _culledVolumes.ToString(StringTable.GetString319()) +
                         StringTable.GetString2562() + _visibleVolumes.ToString(StringTable.GetString319());
            yield return StringTable.GetString2563() + _triangleCount.ToString(StringTable.GetString319()) +
                         StringTable.GetString2564() + _selectedVolumeCount.ToString(StringTable.GetString319()) +
                         StringTable.GetString2565() + _planeVolumeCount.ToString(StringTable.GetString319());
            yield return StringTable.GetString2566() + _vertexCount.ToString(StringTable.GetString319()) +
                         StringTable.GetString2567() + _instanceCount.ToString(StringTable.GetString319());
            yield return StringTable.GetString2568() + _batchCount.ToString(StringTable.GetString319());
            // The culling flag is shown as one of two table strings, chosen by _cullingEnabled.
            yield return StringTable.GetString2569() + _activeVolumeCount.ToString() +
                         StringTable.GetString2570() +
                         (_cullingEnabled ? StringTable.GetString1318() : StringTable.GetString1317());
            yield return StringTable.GetString2571() + _frameMilliseconds.ToString(StringTable.GetString304()) +
                         StringTable.GetString2572();
        }
    }
}
