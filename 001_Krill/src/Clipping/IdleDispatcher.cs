using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Packed;
using Krill.Rendering;
using Licensing;
using Rhino.Display;

namespace Clipping
{
    /// <summary>
    /// Owns the plug-in's krill_ffi engine. A draw hands the <see cref="GpuRenderer"/> scene to the engine when
    /// its generation or transforms moved and renders the viewport; ray picks, region picks and hidden/selection
    /// deltas travel to the engine from here. Also keeps the debug overrides, the telemetry level and the
    /// shared-surface mode that commands set.
    /// </summary>
    internal static unsafe class IdleDispatcher
    {
        /// <summary>Telemetry level.</summary>
        internal enum TelemetryLevel
        {
            Off,
            All,
        }

        private const uint ClickPick = 1;
        private const uint SnapProbe = 2;
        private const uint ProxyPickMode = 1;
        private const uint FlagBit = 0x80000000u;
        private const int ObjectRecordWords = 30;

        internal static bool CalculatedObjectDrawColorsDegammaOverride;
        internal static bool NprMultiFireDedupOverride;

        private static IntPtr _engine;
        private static bool _engineUnavailable;
        private static bool _sceneUploaded;
        private static ulong _sceneGeneration;
        private static ulong _sceneTransforms;
        private static int _sceneSplats;
        private static SceneExecutionView _view;
        private static bool _lastFrameRendered;
        private static ulong _frameKey;
        private static ulong _nextRequestId;
        private static ulong _regionRequest;
        private static Guid _activeViewport;
        private static (ulong Id, Guid Viewport, int X, int Y, uint Kind) _rayRequest;
        private static TelemetryLevel _telemetryLevel;
        private static SharedSurfaceMode _sharedSurfaceMode;
        private static bool _logging;
        private static readonly Dictionary<Guid, uint> _proxyKeys = new Dictionary<Guid, uint>();
        private static readonly List<Guid> _proxyObjects = new List<Guid>();
        private static AppearanceGrades _grades = new AppearanceGrades();

        /// <summary>The engine, created on first use; zero when krill_ffi cannot be loaded or refuses.</summary>
        internal static IntPtr Engine()
        {
            if (_engine != IntPtr.Zero || _engineUnavailable)
                return _engine;
            try
            {
                uint abi = NativeMethods.AbiVersion();
                EngineOptions options = default;
                CreateOutput output;
                IntPtr engine;
                if (abi != NativeMethods.ExpectedAbiVersion)
                    KrillLogger.Warn($"[krill_ffi] ABI {abi}, expected {NativeMethods.ExpectedAbiVersion}; native render off.");
                else if (NativeMethods.EngineCreate(&options, &output, &engine) != EngineStatus.Ok)
                    KrillLogger.Warn("[krill_ffi] engine create failed; native render off.");
                else
                    _engine = engine;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                KrillLogger.Warn("[krill_ffi] not loaded: " + ex.Message);
            }
            _engineUnavailable = _engine == IntPtr.Zero;
            return _engine;
        }

        /// <summary>True when the engine is there to take scene updates.</summary>
        internal static bool IsEngineReady() => Engine() != IntPtr.Zero;

        /// <summary>True when the last draw produced a frame.</summary>
        internal static bool LastFrameRendered() => _lastFrameRendered;

        /// <summary>True when picks can be answered: a scene with splats is uploaded.</summary>
        internal static bool CanPick() => _engine != IntPtr.Zero && _sceneUploaded && _sceneSplats > 0;

        internal static ulong CurrentGeneration() => _sceneUploaded ? _sceneGeneration : 0UL;

        /// <summary>The per-object splat ranges of the scene the engine holds.</summary>
        internal static SceneExecutionView ExecutionView() => _view;

        /// <summary>Nothing to draw: the engine drops its scene.</summary>
        internal static void DropScene()
        {
            _lastFrameRendered = false;
            if (_sceneUploaded && Upload(default(NativeSceneSnapshot)))
                _sceneUploaded = false;
        }

        /// <summary>The bounding-box pass of a viewport, which draws next.</summary>
        internal static void SetActiveViewport(Guid viewportId)
        {
            _activeViewport = viewportId;
        }

        /// <summary>Renders the viewport with the renderer's scene, uploading it first when it moved.</summary>
        internal static void RenderViewport(DrawEventArgs e, GpuRenderer renderer)
        {
            _lastFrameRendered = false;
            if (renderer == null || e?.Viewport == null || Engine() == IntPtr.Zero)
                return;

            NativeSceneSnapshot scene = renderer.Snapshot();
            if (!_sceneUploaded || scene.Generation != _sceneGeneration || renderer.TransformVersion != _sceneTransforms)
            {
                if (!Upload(scene))
                    return;
                _sceneTransforms = renderer.TransformVersion;
                KeyObjects(e.RhinoDoc ?? Rhino.RhinoDoc.ActiveDoc, scene.ObjectDescriptors?.Count ?? 0);
            }

            KrillAppearanceRuntime.ApplySlotAppearances(e.RhinoDoc ?? Rhino.RhinoDoc.ActiveDoc, _grades);
            TakeRelightUploads();
            SceneRenderParams frame = BuildFrame(e);
            RenderResult result;
            long start = Stopwatch.GetTimestamp();
            EngineStatus status = NativeMethods.EngineRenderSharedSurfaceScene(_engine, &frame, &result);
            double cpuMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            if (!Check(status, "render"))
                return;

            _lastFrameRendered = true;
            renderer.RecordFrame(in result, cpuMs);
            if (_logging || _telemetryLevel != TelemetryLevel.Off)
                NativeLogBridge.Append($"[krill_ffi] frame {result.FrameKey} viewport {_activeViewport} splats {result.SplatCount} visible {result.VisibleCount} selected {result.SelectedCount} objects {result.ObjectCount}");
        }

        /// <summary>After the draw: takes the ray pick the frame answered.</summary>
        internal static void AfterDraw(DrawEventArgs e)
        {
            ConsumeRayPick();
        }

        /// <summary>
        /// Waits for the engine's pending answers (the ray pick): a click pick selects the object it hit, a snap
        /// probe hands its depth (none on a miss) to the snap manager.
        /// </summary>
        internal static void ConsumeRayPick()
        {
            RayPickResult pick;
            if (_engine == IntPtr.Zero || NativeMethods.EngineTryConsumeRayPickResult(_engine, &pick) != EngineStatus.Ok)
                return;
            if (_logging || _telemetryLevel != TelemetryLevel.Off)
                NativeLogBridge.Append($"[krill_ffi] ray pick {pick.RequestId} kind {pick.Kind} frame {pick.FrameKey} hit {pick.Hit} object {pick.ObjectIndex} splat {pick.SplatIndex}");
            if (pick.Kind == SnapProbe)
                App.Mathematics.SnapPointManager.QueueRequest(new App.Mathematics.SnapRequest { Kind = pick.Hit != 0 ? 2 : 0, DepthBits = BitConverter.SingleToUInt32Bits(pick.Depth) });
            else if (pick.Kind == ClickPick && pick.Hit != 0 && TryGetObjectId(CurrentGeneration(), pick.ObjectIndex + 1, out Guid objectId))
                Rhino.RhinoDoc.ActiveDoc?.Objects.Select(objectId);
        }

        internal static bool QueueClickPick(Guid viewportId, int x, int y) => QueueRayPick(viewportId, x, y, ClickPick);

        internal static bool QueueSnapProbe(Guid viewportId, int x, int y) => QueueRayPick(viewportId, x, y, SnapProbe);

        internal static bool RequestPick(int minX, int minY, int maxX, int maxY, out ulong requestId)
        {
            return RequestRegion(minX, minY, maxX, maxY, 0, 0, out requestId);
        }

        internal static bool RequestPick(int minX, int minY, int maxX, int maxY, uint proxyKey, out ulong requestId)
        {
            return RequestRegion(minX, minY, maxX, maxY, ProxyPickMode, proxyKey, out requestId);
        }

        /// <summary>Reads a finished region pick: hits are (proxy key, leaf) pairs; generation is the scene's.</summary>
        internal static bool TryReadPickResult(uint[] hits, out ulong requestId, out ulong generation, out int hitCount, out int totalCount)
        {
            requestId = 0;
            generation = 0;
            hitCount = 0;
            totalCount = 0;
            if (_engine == IntPtr.Zero || hits == null || _regionRequest == 0)
                return false;

            ulong request, frame;
            uint count, total, state;
            EngineStatus status;
            fixed (uint* ids = hits)
                status = NativeMethods.EngineTryConsumeRegionPickResult(_engine, &request, &frame, ids, (uint)(hits.Length / 2), &count, &total, &state);
            if (!Check(status, "region pick") || state != (uint)PickState.Ready)
                return false;

            _regionRequest = 0;
            requestId = request;
            generation = frame;
            hitCount = (int)Math.Min(count, (uint)(hits.Length / 2));
            totalCount = (int)total;
            return true;
        }

        internal static bool TryGetProxyGeneration(out ulong generation)
        {
            generation = CurrentGeneration();
            return CanPick();
        }

        /// <summary>The key a pick request names an object by; keys hold for one scene generation.</summary>
        internal static bool TryGetProxyKey(ulong generation, Guid objectId, out uint key)
        {
            key = 0;
            if (!CanPick() || generation != CurrentGeneration() || objectId == Guid.Empty)
                return false;
            if (!_proxyKeys.TryGetValue(objectId, out key))
            {
                _proxyObjects.Add(objectId);
                key = (uint)_proxyObjects.Count;
                _proxyKeys[objectId] = key;
            }
            return true;
        }

        internal static bool TryGetObjectId(ulong generation, uint key, out Guid objectId)
        {
            objectId = Guid.Empty;
            if (generation != CurrentGeneration() || key == 0 || key > (uint)_proxyObjects.Count)
                return false;
            objectId = _proxyObjects[(int)key - 1];
            return true;
        }

        /// <summary>A hit is (proxy key, leaf index); a proxy-region hit has bit 31 set in its second word.</summary>
        internal static bool TryResolveHit(ulong generation, uint first, uint second, out Guid objectId, out int leafIndex)
        {
            leafIndex = (int)second;
            return TryGetObjectId(generation, first, out objectId);
        }

        internal static bool TryResolveProxyRegion(ulong generation, uint first, uint second, out int regionX, out int regionY)
        {
            regionX = (int)((second >> 16) & 0x7FFF);
            regionY = (int)(second & 0xFFFF);
            return (second & FlagBit) != 0 && TryGetObjectId(generation, first, out _);
        }

        /// <summary>
        /// Leaf ranges of a proxy region. The engine reports no region layout, so a region covers every leaf;
        /// the caller keeps the leaves that project inside its rectangle.
        /// </summary>
        internal static int GetRegionRanges(ulong generation, int regionX, int regionY, List<(int, int)> ranges)
        {
            if (ranges == null || generation != CurrentGeneration())
                return 0;
            ranges.Add((0, int.MaxValue));
            return 1;
        }

        /// <summary>True when every index (bit 31 = flag value) names a splat of the uploaded scene.</summary>
        internal static bool AreValidSplatIndices(uint[] indices, int count)
        {
            if (!CanPick() || indices == null || count < 0 || count > indices.Length)
                return false;
            for (int i = 0; i < count; i++)
            {
                if ((indices[i] & ~FlagBit) >= (uint)_sceneSplats)
                    return false;
            }
            return true;
        }

        /// <summary>Hidden-flag delta.</summary>
        internal static bool QueueHiddenDelta(uint[] indices, int count) => Delta(indices, count, true);

        /// <summary>Selection-flag delta.</summary>
        internal static bool QueueSelectionDelta(uint[] indices, int count) => Delta(indices, count, false);

        /// <summary>Drops pick requests still in flight.</summary>
        internal static void Flush()
        {
            _rayRequest = default;
            _regionRequest = 0;
        }

        /// <summary>The next draw uploads the scene again.</summary>
        internal static void Invalidate()
        {
            _sceneUploaded = false;
        }

        internal static void Invalidate(string reason)
        {
            KrillLogger.Info("[krill_ffi] scene re-upload: " + reason);
            Invalidate();
        }

        internal static void Clear()
        {
            ClearGpuResources();
            NativeLogBridge.ResetNativeLogBuffer();
        }

        /// <summary>Destroys the engine and what it holds; the next use creates a new one.</summary>
        internal static void ClearGpuResources()
        {
            if (_engine != IntPtr.Zero)
                NativeMethods.EngineDestroy(_engine);
            _engine = IntPtr.Zero;
            _engineUnavailable = false;
            _sceneUploaded = false;
            _sceneSplats = 0;
            _view = null;
            _lastFrameRendered = false;
            _proxyKeys.Clear();
            _proxyObjects.Clear();
            _grades = new AppearanceGrades();
            Flush();
        }

        internal static TelemetryLevel GetTelemetryLevel() => _telemetryLevel;

        internal static void SetTelemetryLevel(TelemetryLevel level) => _telemetryLevel = level;

        internal static SharedSurfaceMode GetSplatSharedSurfaceMode() => _sharedSurfaceMode;

        internal static void SetSplatSharedSurfaceMode(SharedSurfaceMode mode) => _sharedSurfaceMode = mode;

        internal static bool IsLoggingEnabled() => _logging;

        internal static void SetLoggingEnabled(bool enabled) => _logging = enabled;

        private static bool QueueRayPick(Guid viewportId, int x, int y, uint kind)
        {
            if (!CanPick() || viewportId == Guid.Empty)
                return false;
            _rayRequest = (++_nextRequestId, viewportId, x, y, kind);
            return true;
        }

        private static bool RequestRegion(int minX, int minY, int maxX, int maxY, uint mode, uint proxyKey, out ulong requestId)
        {
            requestId = 0;
            if (!CanPick() || minX < 0 || minY < 0 || maxX < minX || maxY < minY)
                return false;
            ulong id = ++_nextRequestId;
            EngineStatus status = mode == 0
                ? NativeMethods.EngineSetRegionPickRequest(_engine, id, (uint)minX, (uint)minY, (uint)(maxX - minX + 1), (uint)(maxY - minY + 1))
                : NativeMethods.EngineSetRegionPickRequestV2(_engine, id, (uint)minX, (uint)minY, (uint)(maxX - minX + 1), (uint)(maxY - minY + 1), mode, proxyKey);
            if (!Check(status, "region pick request"))
                return false;
            requestId = _regionRequest = id;
            return true;
        }

        private static bool Delta(uint[] indices, int count, bool hidden)
        {
            if (!AreValidSplatIndices(indices, count))
                return false;
            EngineStatus status;
            fixed (uint* ids = indices)
                status = hidden
                    ? NativeMethods.EngineQueueSceneHiddenDelta(_engine, ids, (uint)count)
                    : NativeMethods.EngineQueueSceneSelectionDelta(_engine, ids, (uint)count);
            return Check(status, hidden ? "hidden delta" : "selection delta");
        }

        /// <summary>Hands the queued relight payloads to the engine in order; a mesh group is named by its registry and its key's two halves.</summary>
        private static void TakeRelightUploads()
        {
            while (KrillRelightState.PendingUploads.TryDequeue(out object payload))
            {
                EngineStatus status = EngineStatus.Ok;
                switch (payload)
                {
                    case KrillRelightState.OccluderPayload o:
                        fixed (float* positions = o.Positions, min = o.AabbMin, max = o.AabbMax)
                        fixed (uint* indices = o.Indices)
                            status = NativeMethods.EngineRelightUploadOccluders(_engine, positions, (uint)(o.Positions.Length / 3), indices, (uint)o.Indices.Length, min, max);
                        break;
                    case KrillRelightState.MeshGroupPayload g:
                        fixed (float* positions = g.Positions, min = g.LocalAabbMin, max = g.LocalAabbMax)
                        fixed (uint* indices = g.Indices)
                            status = NativeMethods.EngineRelightUploadMeshGroup(_engine, (uint)g.Registry, GroupId(g.GroupKey, 0), GroupId(g.GroupKey, 8), positions, (uint)(g.Positions.Length / 3), indices, (uint)g.Indices.Length, min, max);
                        break;
                    case KrillRelightState.MeshGroupInstancesPayload m:
                        fixed (float* transforms = m.Transforms)
                            status = NativeMethods.EngineRelightSetMeshGroupInstances(_engine, (uint)m.Registry, GroupId(m.GroupKey, 0), GroupId(m.GroupKey, 8), transforms, (uint)(m.Transforms.Length / 16));
                        break;
                    case KrillRelightState.ClearAllPayload:
                        status = NativeMethods.EngineRelightClearGeometry(_engine);
                        break;
                    case KrillRelightState.ShadowMapSizePayload size:
                        status = NativeMethods.EngineRelightSetShadowMapSize(_engine, (uint)size.Size);
                        break;
                    case KrillRelightState.SealFillPayload seal:
                        status = NativeMethods.EngineRelightSetSealFill(_engine, seal.Strength);
                        break;
                }
                Check(status, "relight upload");
            }
        }

        private static ulong GroupId(Guid key, int half) => BitConverter.ToUInt64(key.ToByteArray(), half);

        /// <summary>
        /// Uploads the scene: packed splats, SH payload, and per object (start, count, 16-float transform, the
        /// position min/max and scale min/max its splats were packed against).
        /// </summary>
        private static bool Upload(in NativeSceneSnapshot scene)
        {
            PackedSplatData[] splats = scene.PackedSplats ?? Array.Empty<PackedSplatData>();
            IReadOnlyList<ObjectDescriptor> objects = scene.ObjectDescriptors ?? Array.Empty<ObjectDescriptor>();
            byte[] sh = scene.ShRest ?? Array.Empty<byte>();
            uint[] records = new uint[objects.Count * ObjectRecordWords];
            for (int i = 0; i < objects.Count; i++)
            {
                records[i * ObjectRecordWords] = (uint)objects[i].StartIndex;
                records[i * ObjectRecordWords + 1] = (uint)objects[i].Count;
                float[] transform = objects[i].Transform;
                for (int k = 0; transform != null && k < 16 && k < transform.Length; k++)
                    records[i * ObjectRecordWords + 2 + k] = BitConverter.SingleToUInt32Bits(transform[k]);
                SplatQuantRange range = i < (scene.ObjectRanges?.Count ?? 0) ? scene.ObjectRanges[i] : null;
                Vector3[] quant = { Vector(range?.PosMin, scene.PosMin), Vector(range?.PosMax, scene.PosMax), Vector(range?.ScaleMin, scene.ScaleMin), Vector(range?.ScaleMax, scene.ScaleMax) };
                for (int k = 0; k < 12; k++)
                    records[i * ObjectRecordWords + 18 + k] = BitConverter.SingleToUInt32Bits(quant[k / 3][k % 3]);
            }

            RenderState state = default;
            state.SceneKey = scene.Generation;
            state.PosMin = scene.PosMin;
            state.PosMax = scene.PosMax;
            state.ScaleMin = scene.ScaleMin;
            state.ScaleMax = scene.ScaleMax;
            EngineStatus status;
            fixed (PackedSplatData* packed = splats)
            fixed (uint* objectRecords = records)
            fixed (byte* shRest = sh)
            {
                state.PackedSplats = View(packed, PackedSplatData.SizeInBytes, splats.Length, scene.Generation);
                state.ShCoefficients = View(shRest, 1, sh.Length, scene.Generation);
                state.ObjectRecords = View(objectRecords, ObjectRecordWords * sizeof(uint), objects.Count, scene.Generation);
                status = NativeMethods.EngineUploadPhase3Scene(_engine, &state);
            }
            if (!Check(status, "scene upload"))
                return false;

            if (!_sceneUploaded || scene.Generation != _sceneGeneration)
            {
                _proxyKeys.Clear();
                _proxyObjects.Clear();
            }
            _sceneUploaded = true;
            _sceneGeneration = scene.Generation;
            _sceneSplats = splats.Length;
            _view = BuildView(objects, splats.Length);
            return true;
        }

        /// <summary>Keys 1..n name the uploaded objects in descriptor order: the engine answers picks with object index + 1.</summary>
        private static void KeyObjects(Rhino.RhinoDoc doc, int count)
        {
            _proxyKeys.Clear();
            _proxyObjects.Clear();
            for (int i = 0; i < count; i++)
            {
                Guid id = Krill.Conduits.SplatConduit.Instance?.GetDescriptorObjectId(doc, i) ?? Guid.Empty;
                _proxyObjects.Add(id);
                if (id != Guid.Empty)
                    _proxyKeys[id] = (uint)_proxyObjects.Count;
            }
        }

        private static Vector3 Vector(float[] v, Vector3 scene) => v != null ? new Vector3(v[0], v[1], v[2]) : scene;

        private static NativeSurfaceInfo View(void* data, int elementSize, int count, ulong cookie)
        {
            return new NativeSurfaceInfo { Data = data, Width = (uint)elementSize, Height = (uint)count, Cookie = cookie };
        }

        private static SceneExecutionView BuildView(IReadOnlyList<ObjectDescriptor> objects, int splatCount)
        {
            int[] starts = new int[objects.Count];
            int[] counts = new int[objects.Count];
            for (int i = 0; i < objects.Count; i++)
            {
                starts[i] = objects[i].StartIndex;
                counts[i] = objects[i].Count;
            }
            return new SceneExecutionView
            {
                PackedSplatsAreSortedByLeafObb = false,
                LeafObbSplatsSpanCount = splatCount,
                ObjectSplatStarts = starts,
                ObjectSplatCounts = counts,
                AssetSourceLeafObbSorted = Array.Empty<uint>(),
                AssetSourceLegacyObjectIndex = Array.Empty<int>(),
                AssetSourceSplatCount = Array.Empty<int>(),
            };
        }

        private static SceneRenderParams BuildFrame(DrawEventArgs e)
        {
            RhinoViewport viewport = e.Viewport;
            SceneRenderParams frame = default;
            frame.FrameKey = ++_frameKey;
            frame.Width = (uint)Math.Max(0, viewport.Size.Width);
            frame.Height = (uint)Math.Max(0, viewport.Size.Height);
            frame.Flags = (uint)_sharedSurfaceMode
                | (CalculatedObjectDrawColorsDegammaOverride ? NativeMethods.FlagBit8 : 0u)
                | (NprMultiFireDedupOverride ? NativeMethods.FlagBit9 : 0u);
            frame.CameraPosition = new Vector3((float)viewport.CameraLocation.X, (float)viewport.CameraLocation.Y, (float)viewport.CameraLocation.Z);
            frame.CameraForward = new Vector3((float)viewport.CameraDirection.X, (float)viewport.CameraDirection.Y, (float)viewport.CameraDirection.Z);
            float[] worldToCamera = e.Display?.GetOpenGLWorldToCamera(false);
            float[] cameraToClip = e.Display?.GetOpenGLCameraToClip();
            for (int i = 0; i < 16; i++)
            {
                frame.WorldToCamera[i] = worldToCamera != null && worldToCamera.Length == 16 ? worldToCamera[i] : 0f;
                frame.CameraToClip[i] = cameraToClip != null && cameraToClip.Length == 16 ? cameraToClip[i] : 0f;
            }
            if (_rayRequest.Id != 0 && _rayRequest.Viewport == viewport.Id)
            {
                frame.PickRequest = _rayRequest.Id;
                frame.PickKind = _rayRequest.Kind;
                frame.PickX = _rayRequest.X;
                frame.PickY = _rayRequest.Y;
                _rayRequest = default;
            }
            return frame;
        }

        private static bool Check(EngineStatus status, string what)
        {
            if (status == EngineStatus.Ok)
                return true;
            byte* buffer = stackalloc byte[512];
            nuint length = 0;
            string detail = NativeMethods.EngineCopyLastErrorUtf8(_engine, buffer, 512, &length) == EngineStatus.Ok
                ? Encoding.UTF8.GetString(buffer, (int)Math.Min(length, 512u))
                : string.Empty;
            KrillLogger.Warn($"[krill_ffi] {what} failed: {status} {detail}");
            return false;
        }
    }
}
