/*
 * P/Invoke table for the krill_ffi native library. Create returns an opaque engine handle through
 * an IntPtr pointer, and every later call takes that handle first. Pointers carry input buffers
 * and caller-provided output structs, and every call except the ABI version query returns a
 * KrillStatus. A caller creates the engine, then configures it, uploads relight or scene data,
 * renders into shared, ring or offscreen targets, and reads picks and errors back through the same
 * handle.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using App.Mathematics;

namespace Clipping;

/// <summary>
/// Holds only constants and extern declarations with no managed state, so each call depends only on
/// the handle and pointers it is given.
/// </summary>
internal static class KrillEngineNative
{
    /// <summary>
    /// A bare name with no extension; .NET library probing adds the platform prefix and suffix, for
    /// example krill_ffi.dll on Windows or libkrill_ffi.so on Linux.
    /// </summary>
    internal const string LibraryName = "krill_ffi";

    /// <summary>
    /// Declared as uint, the same type KrillAbiVersion returns, so the two can be compared without
    /// a cast.
    /// </summary>
    internal const uint ProtocolVersion = 10;
    /// <summary>
    /// StatusOk (0) and StatusError (1) both fit inside StatusMask.
    /// </summary>
    internal const uint StatusOk = 0;
    internal const uint StatusError = 1;
    /// <summary>
    /// Mask 3 is binary 11 and keeps bits 0 and 1: a raw value of 5 (binary 101) masks down to 1,
    /// which is StatusError.
    /// </summary>
    internal const uint StatusMask = 3;
    /// <summary>
    /// Each flag is double the one before, so FlagBitN equals 1 &lt;&lt; N and FlagBit9 is 512. Any
    /// set of them ORs to a distinct value, for example FlagBit0 | FlagBit3 = 9.
    /// </summary>
    internal const uint FlagBit0 = 1;
    internal const uint FlagBit1 = 2;
    internal const uint FlagBit2 = 4;
    internal const uint FlagBit3 = 8;
    internal const uint FlagBit4 = 16;
    internal const uint FlagBit5 = 32;
    internal const uint FlagBit6 = 64;
    internal const uint FlagBit7 = 128;
    internal const uint FlagBit8 = 256;
    internal const uint FlagBit9 = 512;
    /// <summary>
    /// FlagDefault has the same value as FlagBit0, so a test for one also matches the other.
    /// </summary>
    internal const uint FlagDefault = 1;
    /// <summary>
    /// Zero, so passing it sets no flag bits.
    /// </summary>
    internal const uint FlagNone = 0;
    /// <summary>
    /// Read and write are separate bits, so ModeReadWrite (3) equals ModeReadOnly | ModeWriteOnly
    /// and a mode can be tested bit by bit.
    /// </summary>
    internal const uint ModeReadOnly = 1;
    internal const uint ModeWriteOnly = 2;
    internal const uint ModeReadWrite = 3;

    // Pure function: no handle and no error channel.
    [DllImport(LibraryName, EntryPoint = "krill_ffi_abi_version", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint KrillAbiVersion();

    // ------------------------------------------------------------------
    // Engine lifecycle + capabilities
    // ------------------------------------------------------------------
    [DllImport(LibraryName, EntryPoint = "krill_engine_create", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineCreate(
        EngineCreateOptions* desc,
        EngineHandleOut* out_caps,
        IntPtr* out_engine);

    /// <summary>
    /// The handle goes by value, so this call leaves the managed IntPtr unchanged and does nothing
    /// to copies that callers still hold.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_destroy", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineDestroy(IntPtr engine);

    /// <summary>
    /// The poisoned state comes back as a uint and not a bool. This keeps the signature blittable,
    /// because a C# bool has no single native size under marshaling.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_is_poisoned", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineIsPoisoned(
        IntPtr engine,
        uint* out_poisoned);

    /// <summary>
    /// Both arguments go by value: the byte target as a ulong, so budgets above 4 GiB fit, and the
    /// frame count as a uint.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_configure_gpu_budget", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineConfigureGpuBudget(
        IntPtr engine,
        ulong targetBytes,
        uint reclaimAfterFrames);

    /// <summary>
    /// Vertices and triangle indices cross as raw pointers with element counts, not byte lengths.
    /// The caller must keep those buffers, and the two brick bound pointers, fixed in memory for
    /// the whole call.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_relight_upload_occluders", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRelightUploadOccluders(
        IntPtr engine,
        float* vertices,
        uint vertexCount,
        uint* triangleIndices,
        uint triangleCount,
        float* brick_min,
        float* brick_max);

    /// <summary>
    /// Puts a uint group id and two ulong identity keys, all by value, ahead of the same
    /// pointer-and-count pairs the occluder upload takes.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_relight_upload_mesh_group", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRelightUploadMeshGroup(
        IntPtr engine,
        uint groupId,
        ulong vertexIdentity,
        ulong topologyIdentity,
        float* vertices,
        uint vertexCount,
        uint* triangleIndices,
        uint triangleCount,
        float* brick_min,
        float* brick_max);

    /// <summary>
    /// If each instance takes one 4x4 matrix in column-major order, as the parameter name says, the
    /// buffer holds 16 floats per instance, so 3 instances need 48 floats. The two ulong keys go by
    /// value.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_relight_set_mesh_group_instances", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRelightSetMeshGroupInstances(
        IntPtr engine,
        uint groupId,
        ulong transformKey,
        ulong appearanceKey,
        float* matrices4x4Colmajor,
        uint instanceCount);

    /// <summary>
    /// Unlike the mesh-group calls, this has no group id parameter, so it cannot target a single
    /// group.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_relight_clear_geometry", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineRelightClearGeometry(IntPtr engine);

    /// <summary>
    /// A single uint by value; no buffer is involved, so nothing needs pinning.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_relight_set_shadow_map_size", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineRelightSetShadowMapSize(IntPtr engine, uint size);

    /// <summary>
    /// A single float by value, following the same shape as the shadow-map size setter.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_relight_set_seal_fill", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineRelightSetSealFill(IntPtr engine, float value);

    /// <summary>
    /// params16 is a float pointer with a separate count. If the count is in 16-float sets, as the
    /// name suggests, 2 grades need 32 floats.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_appearance_set_grades", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineAppearanceSetGrades(
        IntPtr engine,
        float* params16,
        uint count);

    /// <summary>
    /// Like the two error getters that follow, this takes the engine handle and no call id.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_clear_error", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineClearError(IntPtr engine);

    /// <summary>
    /// The caller supplies writable storage for one KrillError, and it must stay valid for the
    /// duration of the call.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_last_error", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetLastError(
        IntPtr engine,
        KrillError* out_error);

    /// <summary>
    /// The caller owns the byte buffer and passes its size in buflen as a native-sized unsigned
    /// integer. The count written to out_written, and not buflen, is the length of text to decode.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_copy_last_error_utf8", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineCopyLastErrorUtf8(
        IntPtr engine,
        byte* out_utf8_message,
        nuint buflen,
        nuint* out_written);

    // ------------------------------------------------------------------
    // Submit FFI
    // ------------------------------------------------------------------
    [DllImport(LibraryName, EntryPoint = "krill_engine_submit_dummy_frame", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineSubmitDummyFrame(
        IntPtr engine,
        KrillViewDesc* view,
        KrillSubmitOptions* options);

    // ------------------------------------------------------------------
    // Shared surfaces (native-owned RHI renderables).
    // ------------------------------------------------------------------
    [DllImport(LibraryName, EntryPoint = "krill_engine_resize_shared_surface_debug", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineResizeSharedSurfaceDebug(
        IntPtr engine,
        KrillResizeSharedSurfaceDebugArgs* args);

    /// <summary>
    /// Width and height go by value as uint; among the shared-surface calls here, only this one
    /// takes a size directly rather than through an args struct.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_ensure_auxiliary_textures", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineEnsureAuxiliaryTextures(
        IntPtr engine,
        uint width,
        uint height);

    /// <summary>
    /// The slot index goes by value and the result lands in a caller-provided
    /// KrillSharedRhiSurfaceInfo. The two depth getters below keep this shape but use a depth info
    /// struct.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_shared_surface_slot_info", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetSharedSurfaceSlotInfo(
        IntPtr engine,
        uint slotIndex,
        KrillSharedRhiSurfaceInfo* outInfo);

    /// <summary>
    /// Uses the same KrillSharedRhiDepthSurfaceInfo layout as the next call, so one struct serves
    /// both depth surfaces.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_shared_depth_surface_info", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetSharedDepthSurfaceInfo(
        IntPtr engine,
        uint slotIndex,
        KrillSharedRhiDepthSurfaceInfo* outInfo);

    /// <summary>
    /// Same signature as the depth getter above; only the entry point differs.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_shared_rhino_depth_surface_info", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetSharedRhinoDepthSurfaceInfo(
        IntPtr engine,
        uint slotIndex,
        KrillSharedRhiDepthSurfaceInfo* outInfo);

    /// <summary>
    /// Takes a view and a render-mode pointer; the scene variant below replaces the view with
    /// KrillSubmitArgs.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_render_shared_surface_debug", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRenderSharedSurfaceDebug(
        IntPtr engine,
        KrillViewDesc* view,
        KrillRenderModeDesc* renderMode);

    [DllImport(LibraryName, EntryPoint = "krill_engine_render_shared_surface_scene", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRenderSharedSurfaceScene(
        IntPtr engine,
        KrillSubmitArgs* submitArgs,
        KrillRenderModeDesc* renderMode);

    // ------------------------------------------------------------------
    // Ray pick.
    // ------------------------------------------------------------------
    [DllImport(LibraryName, EntryPoint = "krill_engine_try_consume_ray_pick_result", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineTryConsumeRayPickResult(
        IntPtr engine,
        KrillRayPickResult* outResult);

    // ------------------------------------------------------------------
    // Region pick.
    // ------------------------------------------------------------------
    /// <summary>
    /// Register a region pick request (AABB form). Consume the result via
    /// <see cref="KrillEngineTryConsumeRegionPickResult"/>.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_set_region_pick_request", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineSetRegionPickRequest(
        IntPtr engine,
        ulong requestId,
        uint rectMinX,
        uint rectMinY,
        uint rectMaxX,
        uint rectMaxY);

    /// <summary>
    /// Like <see cref="KrillEngineSetRegionPickRequest"/> but accepts an
    /// explicit client-to-viewport translation.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_set_region_pick_request_v2", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineSetRegionPickRequestV2(
        IntPtr engine,
        ulong requestId,
        uint rectMinX,
        uint rectMinY,
        uint rectMaxX,
        uint rectMaxY,
        uint viewportOffsetX,
        uint viewportOffsetY);

    // ------------------------------------------------------------------
    // Scene-state deltas: stage hidden-mask and selection-mask data onto the
    // engine before the next viewport repaint.
    // ------------------------------------------------------------------
    /// <summary>
    /// Replace the engine's sidecar hidden-mask data for the current
    /// scene identity.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_queue_scene_hidden_delta", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineQueueSceneHiddenDelta(
        IntPtr engine,
        uint* maskBytes,
        uint count);

    /// <summary>
    /// Replace the engine's sidecar selection-mask data for the current
    /// scene identity.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_queue_scene_selection_delta", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineQueueSceneSelectionDelta(
        IntPtr engine,
        uint* maskBytes,
        uint count);

    /// <summary>
    /// Results come back through six output pointers, while outCapacity goes in by value. The
    /// output address arrives as a ulong and not a pointer, and the filled count is reported apart
    /// from the capacity the caller set. outRequestId lets a caller match a result to the requestId
    /// it passed when it set the request.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_try_consume_region_pick_result", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineTryConsumeRegionPickResult(
        IntPtr engine,
        ulong* outRequestId,
        ulong* outOutputAddr,
        uint* outFilled,
        uint outCapacity,
        uint* outTraversedInstances,
        uint* outPassedAabb,
        uint* outExactSelected);

    /// <summary>
    /// Release retired shared surfaces for a slot, reporting the number released in
    /// <paramref name="outReleasedCount"/>.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_release_retired_shared_surfaces_debug", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineReleaseRetiredSharedSurfacesDebug(
        IntPtr engine,
        uint slotIndex,
        uint* outReleasedCount);

    // ------------------------------------------------------------------
    // Ring surfaces and offscreen renderer.
    // Offscreen renders into app-owned RGBA8 buffers; ring/shared render into
    // native-owned RHI renderables.
    // ------------------------------------------------------------------
    [DllImport(LibraryName, EntryPoint = "krill_engine_create_ring", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineCreateRing(
        IntPtr engine,
        ulong ringSize,
        KrillResizeSharedSurfaceDebugArgs* desc);

    /// <summary>
    /// Addresses a ring by its ulong id, passed by value.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_retire_ring", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineRetireRing(
        IntPtr engine,
        ulong ringId);

    /// <summary>
    /// Takes the same submit and render-mode pointers as the shared-surface scene render, with a
    /// ring id added after the handle.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_render_scene_to_ring", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRenderSceneToRing(
        IntPtr engine,
        ulong ringId,
        KrillSubmitArgs* submitArgs,
        KrillRenderModeDesc* renderMode);

    /// <summary>
    /// Takes only the engine handle and returns no renderer handle, so the offscreen render below
    /// reaches its renderer through the engine handle alone.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_create_offscreen_renderer", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern KrillStatus KrillEngineCreateOffscreenRenderer(IntPtr engine);

    /// <summary>
    /// At four bytes per pixel, a tightly packed 1920x1080 frame needs 1920 * 1080 * 4 = 8,294,400
    /// bytes. bufferLen passes the size of the caller's buffer as a native-sized unsigned integer.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_render_offscreen_to_buffer", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineRenderOffscreenToBuffer(
        IntPtr engine,
        KrillSubmitArgs* submitArgs,
        byte* outRgba8Buf,
        nuint bufferLen);

    /// <summary>
    /// Ring versions of the slot getters: the ulong ring id comes first, then the uint slot index
    /// within that ring.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_ring_slot_info", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetRingSlotInfo(
        IntPtr engine,
        ulong ringId,
        uint slotIndex,
        KrillSharedRhiSurfaceInfo* outInfo);

    /// <summary>
    /// Uses the same depth info struct as the shared-surface depth getters.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_ring_depth_info", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetRingDepthInfo(
        IntPtr engine,
        ulong ringId,
        uint slotIndex,
        KrillSharedRhiDepthSurfaceInfo* outInfo);

    /// <summary>
    /// Same signature as the ring depth getter above; only the entry point differs.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_get_ring_rhino_depth_info", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineGetRingRhinoDepthInfo(
        IntPtr engine,
        ulong ringId,
        uint slotIndex,
        KrillSharedRhiDepthSurfaceInfo* outInfo);

    // ------------------------------------------------------------------
    // Scene upload + frame submit.
    // ------------------------------------------------------------------
    [DllImport(LibraryName, EntryPoint = "krill_engine_upload_phase3_scene", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineUploadPhase3Scene(
        IntPtr engine,
        SceneUploadDesc* desc);

    /// <summary>
    /// Takes one FrameSubmitDesc pointer, matching the single-descriptor shape of the scene upload
    /// above.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "krill_engine_submit_phase3_frame", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe KrillStatus KrillEngineSubmitPhase3Frame(
        IntPtr engine,
        FrameSubmitDesc* args);
}
