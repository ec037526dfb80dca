using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Licensing;

internal static partial class NativeMethods
{
    internal const string LibraryName = "krill_ffi";
    internal const uint ExpectedAbiVersion = 11u;
    internal const uint FlagNone = 0x00000000u;
    internal const uint FlagBit0 = 0x00000001u;
    internal const uint FlagBits0And1 = 0x00000003u;
    internal const uint FlagLowest = 0x00000001u;
    internal const uint FlagBit1 = 0x00000002u;
    internal const uint FlagBit2 = 0x00000004u;
    internal const uint FlagBit3 = 0x00000008u;
    internal const uint FlagBit4 = 0x00000010u;
    internal const uint FlagBit5 = 0x00000020u;
    internal const uint FlagBit6 = 0x00000040u;
    internal const uint FlagBit7 = 0x00000080u;
    internal const uint FlagBit8 = 0x00000100u;
    internal const uint FlagBit9 = 0x00000200u;
    internal const uint ModeReplace = 0x00000001u;
    internal const uint ModeKeep = 0x00000000u;
    internal const uint ModeAdd = 0x00000001u;
    internal const uint ModeRemove = 0x00000002u;
    internal const uint ModeToggle = 0x00000003u;

    [LibraryImport(LibraryName, EntryPoint = "krill_ffi_abi_version"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial uint AbiVersion();

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_create"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineCreate(EngineOptions* options, CreateOutput* output, IntPtr* engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_destroy"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineDestroy(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_is_poisoned"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineIsPoisoned(IntPtr engine, uint* poisoned);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_configure_gpu_budget"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineConfigureGpuBudget(IntPtr engine, ulong budgetBytes, uint flags);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_relight_upload_occluders"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRelightUploadOccluders(IntPtr engine, float* positions, uint positionCount, uint* indices, uint indexCount, float* boundsMin, float* boundsMax);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_relight_upload_mesh_group"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRelightUploadMeshGroup(IntPtr engine, uint kind, ulong groupId, ulong revision, float* positions, uint positionCount, uint* indices, uint indexCount, float* boundsMin, float* boundsMax);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_relight_set_mesh_group_instances"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRelightSetMeshGroupInstances(IntPtr engine, uint kind, ulong groupId, ulong revision, float* transforms, uint instanceCount);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_relight_clear_geometry"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineRelightClearGeometry(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_relight_set_shadow_map_size"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineRelightSetShadowMapSize(IntPtr engine, uint size);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_relight_set_seal_fill"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineRelightSetSealFill(IntPtr engine, float fill);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_appearance_set_grades"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineAppearanceSetGrades(IntPtr engine, float* grades, uint count);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_clear_error"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineClearError(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_last_error"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetLastError(IntPtr engine, LastErrorInfo* error);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_copy_last_error_utf8"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineCopyLastErrorUtf8(IntPtr engine, byte* buffer, UIntPtr capacity, UIntPtr* length);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_submit_dummy_frame"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineSubmitDummyFrame(IntPtr engine, DebugFrameParams* frame, DummyFrameResult* result);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_resize_shared_surface_debug"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineResizeSharedSurfaceDebug(IntPtr engine, SurfaceExtent* extent);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_ensure_auxiliary_textures"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineEnsureAuxiliaryTextures(IntPtr engine, uint width, uint height);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_shared_surface_slot_info"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetSharedSurfaceSlotInfo(IntPtr engine, uint slot, SlotInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_shared_depth_surface_info"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetSharedDepthSurfaceInfo(IntPtr engine, uint slot, DepthSurfaceInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_shared_rhino_depth_surface_info"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetSharedRhinoDepthSurfaceInfo(IntPtr engine, uint slot, DepthSurfaceInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_render_shared_surface_debug"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRenderSharedSurfaceDebug(IntPtr engine, DebugFrameParams* frame, RenderResult* result);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_render_shared_surface_scene"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRenderSharedSurfaceScene(IntPtr engine, SceneRenderParams* scene, RenderResult* result);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_try_consume_ray_pick_result"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineTryConsumeRayPickResult(IntPtr engine, RayPickResult* result);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_set_region_pick_request"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineSetRegionPickRequest(IntPtr engine, ulong requestId, uint x, uint y, uint width, uint height);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_set_region_pick_request_v2"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineSetRegionPickRequestV2(IntPtr engine, ulong requestId, uint x, uint y, uint width, uint height, uint mode, uint flags);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_queue_scene_hidden_delta"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineQueueSceneHiddenDelta(IntPtr engine, uint* ids, uint count);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_queue_scene_selection_delta"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineQueueSceneSelectionDelta(IntPtr engine, uint* ids, uint count);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_try_consume_region_pick_result"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineTryConsumeRegionPickResult(IntPtr engine, ulong* requestId, ulong* frameId, uint* ids, uint capacity, uint* count, uint* total, uint* status);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_release_retired_shared_surfaces_debug"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineReleaseRetiredSharedSurfacesDebug(IntPtr engine, uint maxCount, uint* released);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_create_ring"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineCreateRing(IntPtr engine, ulong ringId, SurfaceExtent* extent);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_retire_ring"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineRetireRing(IntPtr engine, ulong ringId);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_render_scene_to_ring"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRenderSceneToRing(IntPtr engine, ulong ringId, SceneRenderParams* scene, RenderResult* result);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_create_offscreen_renderer"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineCreateOffscreenRenderer(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_render_offscreen_to_buffer"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRenderOffscreenToBuffer(IntPtr engine, SceneRenderParams* scene, byte* buffer, UIntPtr capacity);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_create_d3d11_target"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineCreateD3d11Target(IntPtr engine, D3dTargetDesc* desc, D3dTargetInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_resize_d3d11_target"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineResizeD3d11Target(IntPtr engine, int width, int height, uint format, uint flags);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_set_d3d11_target_visible"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineSetD3d11TargetVisible(nint engine, uint visible);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_render_scene_to_d3d11_target"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineRenderSceneToD3d11Target(IntPtr engine, SceneRenderParams* scene, RenderResult* result);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_present_d3d11_target"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EnginePresentD3d11Target(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_read_d3d11_target_rgba8"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineReadD3d11TargetRgba8(IntPtr engine, byte* buffer, UIntPtr capacity);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_host_occluder_upload_group"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineHostOccluderUploadGroup(IntPtr engine, ulong groupId, float* positions, uint positionCount, uint* indices, uint indexCount, float* transform);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_host_occluder_upload_lines"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineHostOccluderUploadLines(IntPtr engine, ulong groupId, float* points, uint pointCount, float width);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_host_occluder_remove_group"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineHostOccluderRemoveGroup(IntPtr engine, ulong groupId);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_host_occluder_clear"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineHostOccluderClear(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_host_occluder_set_enabled"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineHostOccluderSetEnabled(IntPtr engine, uint enabled);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_sync_d3d11_target"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineSyncD3d11Target(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_destroy_d3d11_target"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static partial EngineStatus EngineDestroyD3d11Target(IntPtr engine);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_ring_slot_info"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetRingSlotInfo(IntPtr engine, ulong ringId, uint slot, SlotInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_ring_depth_info"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetRingDepthInfo(IntPtr engine, ulong ringId, uint slot, DepthSurfaceInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_get_ring_rhino_depth_info"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineGetRingRhinoDepthInfo(IntPtr engine, ulong ringId, uint slot, DepthSurfaceInfo* info);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_upload_phase3_scene"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineUploadPhase3Scene(IntPtr engine, Krill.Packed.RenderState* scene);

    [LibraryImport(LibraryName, EntryPoint = "krill_engine_submit_phase3_frame"), UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
    internal static unsafe partial EngineStatus EngineSubmitPhase3Frame(IntPtr engine, Krill.Packed.ViewState* frame);
}
