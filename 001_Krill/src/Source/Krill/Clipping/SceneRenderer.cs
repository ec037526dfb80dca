/*
 * Turns a document, a viewport id and a frustum into a RenderFrame on each Render call. When the
 * document has both a scene cache and an edit state, Render gets the cached entries, builds the
 * viewport map and submits the scene into the reused runtime snapshot; BuildFrame then converts
 * the frustum, builds the active packet list and populates the split-path plan, strictly in that
 * order. Without a cache or an edit state, RenderWithoutScene clears the snapshot and runs the
 * same traversal and planning against shared empty maps. The snapshot, packet list and plan are
 * single instances owned here, and every returned frame references them.
 */
using System;
using System.Collections.Generic;
using App.Mathematics;
using Krill;
using Krill.Data;
using Krill.Domain;
using Krill.Rendering;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;
using Rhino;

namespace Clipping;

/// <summary>
/// Per-viewport frustum culling and submission.
/// </summary>
internal sealed class SceneRenderer : IDisposable
{
    private readonly SceneAssetBuilder _sceneAssetBuilder;
    /// <summary>
    /// Shared with the scene asset builder through the constructor, and also passed to
    /// SplitPathPlanner on each frame.
    /// </summary>
    private readonly SogFileCache _sogFileCache;
    /// <summary>Traversal buffers retained between frames.</summary>
    private readonly KrillActivePacketListBuilder _packetListBuilder = new KrillActivePacketListBuilder();
    /// <summary>Reusable runtime snapshot cleared between traversal passes.</summary>
    private readonly KrillRuntimeSnapshot _runtimeSnapshot = new KrillRuntimeSnapshot();
    /// <summary>Reusable traversal result retained between executions.</summary>
    private readonly KrillActivePacketList _activePacketList = new KrillActivePacketList();
    /// <summary>Reusable split-path plan retained between executions.</summary>
    private readonly SplitPathPlan _splitPathPlan = new SplitPathPlan();

    /// <summary>Timings in milliseconds from the latest execution.</summary>
    public Vector3d2 Timings;

    /// <summary>
    /// The file cache is created first because the asset builder takes it as a constructor
    /// argument.
    /// </summary>
    public SceneRenderer()
    {
        _sogFileCache = new SogFileCache();
        _sceneAssetBuilder = new SceneAssetBuilder(_sogFileCache);
    }

    /// <summary>
    /// Builds the scene submit result (cached scene graph + frustum traversal) and submits the visible items
    /// for the given viewport.
    /// </summary>
    public RenderFrame Render(RhinoDoc doc,
        in FrustumCuller.Frustum legacyFrustum,
        Guid viewportId,
        KrillVolumeEvaluationMode volumeMode = KrillVolumeEvaluationMode.NormalDiscard,
        KrillCameraProjection cameraProjection = default,
        int detailLevel = 0, bool interactive = false, ulong frameNumber = 0UL)
    {
        // A null document throws before any timing or renderer state is touched.
        ArgumentNullException.ThrowIfNull(doc);
        bool timingEnabled = DiagnosticsSettings.TimingEnabled;
        long startTimestamp = timingEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        // Timings is reset only when timing is enabled, so with timing off it keeps the previous
        // values; on the no-scene path it stays all zero.
        if (timingEnabled)
        {
            Timings = default;
        }

        SceneGraphCache? cache = KrillPlugin.GetSceneCache(doc);
        KrillBlockEditState? editState = KrillPlugin.GetEditState(doc);
        // If either lookup is missing, the call takes the fallback path, and Timings.X is not set
        // for that call.
        if (cache == null || editState == null)
        {
            return RenderWithoutScene(in legacyFrustum, viewportId, volumeMode, in cameraProjection, detailLevel);
        }

        IReadOnlyList<IRefSubmitEntry> entries = cache.GetOrRebuild();
        Dictionary<Guid, int> viewportByObjectId = KrillViewportIndexMap.Build(doc);
        SplatObjectManager assetManager = SplatObjectManager.ForDoc(doc);
        // Receives _runtimeSnapshot, the same instance that the packet list builder reads next in
        // BuildFrame.
        KrillSceneSubmitResult sceneResult = _sceneAssetBuilder.SubmitScene(doc, entries, viewportId, editState, viewportByObjectId, assetManager, _runtimeSnapshot);
        if (timingEnabled)
        {
            // X covers everything from the start timestamp through the scene submit, including the
            // cache lookup and the viewport map build.
            Timings.X = ToMilliseconds(System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp);
        }

        return BuildFrame(sceneResult, viewportByObjectId, in legacyFrustum, viewportId, volumeMode, in cameraProjection, detailLevel, interactive, frameNumber);
    }

    private RenderFrame BuildFrame(KrillSceneSubmitResult sceneResult,
        IReadOnlyDictionary<Guid, int> viewportByObjectId,
        in FrustumCuller.Frustum legacyFrustum,
        Guid viewportId,
        KrillVolumeEvaluationMode volumeMode,
        in KrillCameraProjection cameraProjection,
        int detailLevel,
        bool interactive = false,
        ulong frameNumber = 0UL)
    {
        // The context is built before the packet timer starts, so its cost falls outside both Y
        // and Z.
        KrillTraversalContext traversalContext = BuildTraversalContext(viewportByObjectId, in legacyFrustum, viewportId, volumeMode, in cameraProjection, detailLevel, interactive);
        bool timingEnabled = DiagnosticsSettings.TimingEnabled;
        long packetStartTimestamp = timingEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        _packetListBuilder.Build(_runtimeSnapshot, in traversalContext, _activePacketList);
        long materialStartTimestamp = timingEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;

        // Must run after Build, because it reads the _activePacketList that Build has just
        // written.
        SplitPathPlanner.Populate(
            sceneResult.AssetMetadataPaths,
            _runtimeSnapshot,
            _activePacketList,
            _sogFileCache,
            _splitPathPlan,
            frameNumber);
        if (timingEnabled)
        {
            long submitEndTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // Y is the packet list build and Z is split-path planning; with a Frequency of
            // 10,000,000, a span of 25,000 ticks gives 2.5 ms.
            Timings.Y = ToMilliseconds(materialStartTimestamp - packetStartTimestamp);
            Timings.Z = ToMilliseconds(submitEndTimestamp - materialStartTimestamp);
        }

        // The frame holds references to the renderer's reused snapshot, packet list and plan, not
        // to separate copies.
        return new RenderFrame
        {
            ViewportMap = viewportByObjectId,
            AssetSourceMaps = sceneResult.AssetSourceMaps,
            TraversalContext = traversalContext,
            RuntimeSnapshot = _runtimeSnapshot,
            PacketList = _activePacketList,
            Plan = _splitPathPlan,
        };
    }

    /// <summary>
    /// Traverses and plans with empty viewport and asset maps when no scene cache or edit state is available.
    /// </summary>
    private RenderFrame RenderWithoutScene(in FrustumCuller.Frustum legacyFrustum,
        Guid viewportId,
        KrillVolumeEvaluationMode volumeMode,
        in KrillCameraProjection cameraProjection,
        int detailLevel)
    {
        // No scene submit runs on this path, so the snapshot is cleared here rather than keeping
        // what the previous call left in it.
        _runtimeSnapshot.Clear();
        // The shared map is empty, so the viewport index always resolves to -1; interactive is
        // forced to false, and the frame number below is 0.
        KrillTraversalContext traversalContext = BuildTraversalContext(ViewportIndexMap.Instance(), in legacyFrustum, viewportId, volumeMode, in cameraProjection, detailLevel, false);
        _packetListBuilder.Build(_runtimeSnapshot, in traversalContext, _activePacketList);
        SplitPathPlanner.Populate(
            AssetPathMap.Instance(),
            _runtimeSnapshot,
            _activePacketList,
            _sogFileCache,
            _splitPathPlan,
            0UL);
        return new RenderFrame
        {
            ViewportMap = ViewportIndexMap.Instance(),
            AssetSourceMaps = Array.Empty<KrillAssetSourceMap>(),
            TraversalContext = traversalContext,
            RuntimeSnapshot = _runtimeSnapshot,
            PacketList = _activePacketList,
            Plan = _splitPathPlan,
        };
    }

    /// <summary>
    /// Releases the file cache and the four reused traversal buffers that this renderer owns.
    /// </summary>
    public void Dispose()
    {
        _sogFileCache.Dispose();
        _packetListBuilder.Dispose();
        _runtimeSnapshot.Dispose();
        _activePacketList.Dispose();
        _splitPathPlan.Dispose();
    }

    /// <summary>
    /// Clears the file cache owned by this renderer.
    /// </summary>
    public void Reset()
    {
        // Only the file cache is cleared; the snapshot, packet list and plan are left as they are.
        _sogFileCache.Clear();
    }

    private static KrillTraversalContext BuildTraversalContext(
        IReadOnlyDictionary<Guid, int> viewportByObjectId,
        in FrustumCuller.Frustum legacyFrustum,
        Guid viewportId,
        KrillVolumeEvaluationMode volumeMode,
        in KrillCameraProjection cameraProjection,
        int detailLevel,
        bool interactive = false)
    {
        // This is -1 when the viewport id is not in the map.
        int activeViewportIndex = ResolveViewportIndex(viewportByObjectId, viewportId);
        return new KrillTraversalContext(
            ToKrillFrustum(in legacyFrustum),
            activeViewportIndex,
            cameraProjection,
            volumeMode,
            detailLevel,
            interactive);
    }

    /// <summary>
    /// Converts a Stopwatch tick difference to milliseconds using the platform tick frequency.
    /// </summary>
    private static double ToMilliseconds(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    private static int ResolveViewportIndex(IReadOnlyDictionary<Guid, int>? viewportByObjectId, Guid viewportId)
    {
        // A null map or an empty id skips the lookup and returns -1, the same result as an id that
        // is not found.
        if (viewportByObjectId == null || viewportId == Guid.Empty)
        {
            return -1;
        }

        return viewportByObjectId.TryGetValue(viewportId, out int index) ? index : -1;
    }

    /// <summary>
    /// The planes are passed by position in the order Left, Right, Bottom, Top, Near, Far, which
    /// has to match the KrillFrustum constructor.
    /// </summary>
    private static KrillFrustum ToKrillFrustum(in FrustumCuller.Frustum legacyFrustum)
        => new(
            ToKrillPlane(legacyFrustum.Left),
            ToKrillPlane(legacyFrustum.Right),
            ToKrillPlane(legacyFrustum.Bottom),
            ToKrillPlane(legacyFrustum.Top),
            ToKrillPlane(legacyFrustum.Near),
            ToKrillPlane(legacyFrustum.Far));

    /// <summary>
    /// The normal components and the distance are copied unchanged, without normalization.
    /// </summary>
    private static KrillPlane ToKrillPlane(FrustumCuller.Plane plane) => new(
        new KrillVector3(plane.NormalX, plane.NormalY, plane.NormalZ),
        plane.Distance);

    /// <summary>
    /// Instance returns the same empty map object on every call; it serves as the viewport map when
    /// no scene is available.
    /// </summary>
    private sealed class ViewportIndexMap : Dictionary<Guid, int>
    {
        public static ViewportIndexMap Instance() => SharedInstance;
        public ViewportIndexMap() { }
        private static readonly ViewportIndexMap SharedInstance = new();
    }

    /// <summary>
    /// This is the shared empty asset path map that the no-scene path hands to the planner.
    /// </summary>
    private sealed class AssetPathMap : Dictionary<Guid, string>
    {
        public static AssetPathMap Instance() => SharedInstance;
        public AssetPathMap() { }
        private static readonly AssetPathMap SharedInstance = new();
    }
}
