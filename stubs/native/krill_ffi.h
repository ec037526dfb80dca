/* Stand-in for the native renderer library krill_ffi (ABI 11) and the GPU driver Krill calls through
   opengl32.dll / kernel32.dll; see README "Stand-ins". These layouts are the ones the C# records in
   002_Source/src/Generated/Krill.Interop/InterchangeRecords.g.cs and PackedRecords.g.cs declare. */
#ifndef KRILL_FFI_H
#define KRILL_FFI_H
#include <stdint.h>
#include <stddef.h>

#define KRILL_FFI_ABI 11u

enum { KRILL_OK = 0, KRILL_PENDING = 1, KRILL_INVALID_ARGUMENT = 2, KRILL_NOT_READY = 3, KRILL_OUT_OF_MEMORY = 4 };
enum { KRILL_PICK_IDLE = 0, KRILL_PICK_PENDING = 1, KRILL_PICK_READY = 2 };

/* A caller-owned buffer: width = element size in bytes, height = element count. */
typedef struct { void *data; uint32_t width, height, format; uint64_t cookie; } NativeSurfaceInfo;

typedef struct { uint64_t gpu_budget_bytes; uint32_t flags, reserved; } EngineOptions;
typedef struct { uint32_t abi_version, flags; uint64_t engine_id; } CreateOutput;
typedef struct { uint32_t status, message_length; uint64_t frame_key; } LastErrorInfo;
typedef struct { uint64_t frame_key; uint32_t width, height, flags, reserved; } DebugFrameParams;
typedef struct { uint64_t frame_key; uint32_t frames_submitted, reserved; } DummyFrameResult;
typedef struct { uint32_t width, height; } SurfaceExtent;
typedef struct { uint32_t slot, state, width, height; uint64_t handle, frame_key; } SlotInfo;
typedef struct { uint32_t slot, width, height, format; uint64_t handle; } DepthSurfaceInfo;
typedef struct {
    uint64_t frame_key, scene_key;
    uint32_t splat_count, visible_count, selected_count, object_count, frames_submitted, flags;
} RenderResult;
typedef struct {
    uint64_t frame_key, pick_request;
    uint32_t view_index, pass_index, flags, width, height, pick_kind;
    int32_t pick_x, pick_y;
    float world_to_camera[16], camera_to_clip[16], camera_position[3], camera_forward[3];
} SceneRenderParams;
typedef struct {
    uint64_t request_id, frame_key;
    uint32_t kind, hit, object_index, splat_index;
    float depth, position[3];
} RayPickResult;
typedef struct { intptr_t hwnd; int32_t width, height; uint32_t format, flags, shared, reserved; intptr_t shared_handle; } D3dTargetDesc;
typedef struct { int32_t width, height; uint32_t format, flags; intptr_t shared_handle; } D3dTargetInfo;

/* Krill.Packed.RenderState: one scene upload. packed_splats holds 20-byte splats (bit 8 of word 4 = hidden),
   object_records one record per object (start, count, 4x4 transform, position min/max and scale min/max its
   splats were packed against). */
typedef struct {
    uint64_t scene_key;
    uint32_t counts[7], chunk_capacity;
    NativeSurfaceInfo packed_splats, sh_coefficients, object_records, scene_descs, chunk_headers,
        chunk_descriptors, chunk_tags, chunk_refs, chunk_transforms;
    float pos_min[3], pos_max[3], scale_min[3], scale_max[3];
} RenderState;

/* Krill.Packed.ViewState: one frame submit. */
typedef struct {
    uint64_t scene_key, frame_key;
    uint32_t view_index, pass_index, chunk_budget, flags;
    double origin[4];
    NativeSurfaceInfo chunk_records, chunk_blocks, chunk_metas, chunk_keys;
    float clip_planes[24];
} ViewState;

/* Not a Krill record: what the relight calls left in an engine. */
typedef struct {
    uint32_t occluder_triangles, group_count, group_triangles, group_instances, shadow_map_size;
    float seal_fill, occluder_min[3], occluder_max[3];
} RelightRecord;

#endif
