/* Stand-in for the native renderer library krill_ffi (ABI 11); see README "Stand-ins".
   Keeps per-engine state (uploaded splat and object counts, per-splat hidden/selected flags, frames
   submitted, pick requests, the appearance grade table, relight occluder and mesh-group triangle and
   instance counts, shadow-map size and seal fill, last error text) and fills its out-structs from what it
   was given. It draws nothing; it answers picks from the uploaded splat centres (decoded with their object's
   range, placed by its transform) and the frame's camera. */
#include "krill_ffi.h"
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ENGINE_MAGIC 0x4B52494Cu
#define FLAG_HIDDEN 1u
#define FLAG_SELECTED 2u
#define MAX_GRADES (96 * 32)
#define MAX_GROUPS 256
#define PICK_RADIUS_PX 5.0f
#define NO_OBJECT 0xFFFFFFFFu

/* A relight mesh group: registry kind and the two halves of its key. */
typedef struct { uint32_t kind, triangles, instances; uint64_t id, revision; } RelightGroup;

typedef struct {
    uint32_t magic;
    uint64_t gpu_budget, scene_key, frames_submitted, last_frame_key;
    uint32_t splat_count, object_count, sh_bytes, grade_count;
    float grades[MAX_GRADES];
    RelightRecord relight;
    RelightGroup groups[MAX_GROUPS];
    uint8_t *flags;
    float *centres;      /* world centre of each uploaded splat */
    uint32_t *objects;   /* object record of each uploaded splat, NO_OBJECT when none covers it */
    uint32_t *starts;    /* first splat of each object record */
    uint32_t *region_hits, region_count;
    uint64_t region_request, region_frame;
    uint32_t region_state, region_rect[4], region_mode, region_flags;
    RayPickResult ray;
    int ray_ready;
    char error[256];
} Engine;

static uint64_t g_next_engine_id = 1;

static uint32_t fail(Engine *e, uint32_t status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(e->error, sizeof e->error, format, args);
    va_end(args);
    return status;
}

static Engine *engine_of(void *handle)
{
    Engine *e = (Engine *)handle;
    return e != NULL && e->magic == ENGINE_MAGIC ? e : NULL;
}

uint32_t krill_ffi_abi_version(void) { return KRILL_FFI_ABI; }

uint32_t krill_engine_create(EngineOptions *options, CreateOutput *output, void **out_engine)
{
    if (out_engine == NULL)
        return KRILL_INVALID_ARGUMENT;
    Engine *e = calloc(1, sizeof *e);
    if (e == NULL)
        return KRILL_OUT_OF_MEMORY;
    e->magic = ENGINE_MAGIC;
    e->gpu_budget = options != NULL ? options->gpu_budget_bytes : 0;
    if (output != NULL)
    {
        output->abi_version = KRILL_FFI_ABI;
        output->flags = options != NULL ? options->flags : 0;
        output->engine_id = g_next_engine_id++;
    }
    *out_engine = e;
    return KRILL_OK;
}

uint32_t krill_engine_destroy(void *handle)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    e->magic = 0;
    free(e->flags);
    free(e->centres);
    free(e->objects);
    free(e->starts);
    free(e->region_hits);
    free(e);
    return KRILL_OK;
}

uint32_t krill_engine_copy_last_error_utf8(void *handle, uint8_t *buffer, size_t capacity, size_t *length)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    size_t n = strlen(e->error);
    if (buffer != NULL && capacity > 0)
    {
        size_t copied = n < capacity ? n : capacity;
        memcpy(buffer, e->error, copied);
    }
    if (length != NULL)
        *length = n;
    return KRILL_OK;
}

uint32_t krill_engine_upload_phase3_scene(void *handle, RenderState *scene)
{
    Engine *e = engine_of(handle);
    if (e == NULL || scene == NULL)
        return KRILL_INVALID_ARGUMENT;
    const NativeSurfaceInfo *splats = &scene->packed_splats;
    if (splats->height > 0 && (splats->data == NULL || splats->width != 20))
        return fail(e, KRILL_INVALID_ARGUMENT, "packed splats: %u-byte records at %p, expected 20-byte records", splats->width, splats->data);
    const NativeSurfaceInfo *records = &scene->object_records;
    if (records->height > 0 && (records->data == NULL || records->width < 30 * 4))
        return fail(e, KRILL_INVALID_ARGUMENT, "object records: %u-byte records at %p, expected start, count, 16 + 12 floats", records->width, records->data);
    uint8_t *flags = NULL;
    float *centres = NULL;
    uint32_t *objects = NULL, *starts = malloc(records->height * sizeof *starts + 1);
    if (starts == NULL || (splats->height > 0 && ((flags = calloc(splats->height, 1)) == NULL
        || (centres = malloc(splats->height * 3 * sizeof *centres)) == NULL || (objects = malloc(splats->height * sizeof *objects)) == NULL)))
    {
        free(starts);
        free(flags);
        free(centres);
        return fail(e, KRILL_OUT_OF_MEMORY, "no memory for %u splats", splats->height);
    }
    const uint32_t *words = (const uint32_t *)splats->data;
    for (uint32_t i = 0; i < splats->height; i++)
    {
        flags[i] = (words[i * 5 + 4] & 0x100u) ? FLAG_HIDDEN : 0;
        objects[i] = NO_OBJECT;
    }
    /* Object record: first splat, splat count, column-major 4x4 object-to-world transform, then the range its
       splats were packed against: position min, max, scale min, max. A splat's position is 16-bit unorm between
       the position min and max (words 0 and 1), in its object's space. */
    for (uint32_t o = 0; o < records->height; o++)
    {
        const uint32_t *record = (const uint32_t *)((const uint8_t *)records->data + (size_t)o * records->width);
        const float *m = (const float *)(record + 2), *pos_min = m + 16, *pos_max = m + 19;
        starts[o] = record[0];
        for (uint32_t i = record[0]; i < splats->height && i - record[0] < record[1]; i++)
        {
            uint32_t q[3] = { words[i * 5] & 0xFFFFu, words[i * 5] >> 16, words[i * 5 + 1] & 0xFFFFu };
            float p[3];
            for (int k = 0; k < 3; k++)
                p[k] = pos_min[k] + q[k] / 65535.0f * (pos_max[k] - pos_min[k]);
            for (int k = 0; k < 3; k++)
                centres[i * 3 + k] = m[k] * p[0] + m[4 + k] * p[1] + m[8 + k] * p[2] + m[12 + k];
            objects[i] = o;
        }
    }
    free(e->flags);
    free(e->centres);
    free(e->objects);
    free(e->starts);
    e->flags = flags;
    e->centres = centres;
    e->objects = objects;
    e->starts = starts;
    e->splat_count = splats->height;
    e->object_count = scene->object_records.height;
    e->sh_bytes = scene->sh_coefficients.width * scene->sh_coefficients.height;
    e->scene_key = scene->scene_key;
    e->error[0] = 0;
    return KRILL_OK;
}

/* Where a splat of an object lands in the frame: pixel position (origin top left) and depth along the view. */
static int project(const Engine *e, const SceneRenderParams *frame, uint32_t i, float *x, float *y, float *depth)
{
    if (e->objects[i] == NO_OBJECT || (e->flags[i] & FLAG_HIDDEN))
        return 0;
    const float *p = &e->centres[i * 3], *v = frame->world_to_camera, *c = frame->camera_to_clip;
    float eye[4], clip[4];
    for (int r = 0; r < 4; r++)
        eye[r] = v[r] * p[0] + v[4 + r] * p[1] + v[8 + r] * p[2] + v[12 + r];
    for (int r = 0; r < 4; r++)
        clip[r] = c[r] * eye[0] + c[4 + r] * eye[1] + c[8 + r] * eye[2] + c[12 + r] * eye[3];
    if (!(clip[3] > 0))
        return 0;
    *x = (clip[0] / clip[3] * 0.5f + 0.5f) * frame->width;
    *y = (0.5f - clip[1] / clip[3] * 0.5f) * frame->height;
    *depth = -eye[2];
    return 1;
}

/* The ray pick: the splat nearest the camera whose centre lands within a few pixels of the pick point. */
static void answer_ray_pick(Engine *e, const SceneRenderParams *frame)
{
    float best = 0, x, y, depth;
    for (uint32_t i = 0; i < e->splat_count; i++)
    {
        float dx, dy;
        if (!project(e, frame, i, &x, &y, &depth) || (e->ray.hit && depth >= best))
            continue;
        dx = x - frame->pick_x;
        dy = y - frame->pick_y;
        if (dx * dx + dy * dy > PICK_RADIUS_PX * PICK_RADIUS_PX)
            continue;
        best = depth;
        e->ray.hit = 1;
        e->ray.object_index = e->objects[i];
        e->ray.splat_index = i;
        e->ray.depth = depth;
        memcpy(e->ray.position, &e->centres[i * 3], sizeof e->ray.position);
    }
}

/* The region pick: the splats whose centre lands in the region's pixels, as (object key, splat of the object)
   pairs; object key = object index + 1. In proxy mode (1) only the splats of the object its flags name. */
static void answer_region_pick(Engine *e, const SceneRenderParams *frame)
{
    float x, y, depth;
    e->region_count = 0;
    free(e->region_hits);
    if ((e->region_hits = malloc((size_t)e->splat_count * 2 * sizeof *e->region_hits + 1)) == NULL)
        return;
    for (uint32_t i = 0; i < e->splat_count; i++)
    {
        if (!project(e, frame, i, &x, &y, &depth) || (e->region_mode == 1 && e->objects[i] + 1 != e->region_flags))
            continue;
        /* pixel (px, py) covers [px - 0.5, px + 0.5) x [py - 0.5, py + 0.5) */
        if (x < e->region_rect[0] - 0.5f || x >= e->region_rect[0] + e->region_rect[2] - 0.5f
            || y < e->region_rect[1] - 0.5f || y >= e->region_rect[1] + e->region_rect[3] - 0.5f)
            continue;
        e->region_hits[e->region_count * 2] = e->objects[i] + 1;
        e->region_hits[e->region_count * 2 + 1] = i - e->starts[e->objects[i]];
        e->region_count++;
    }
}

static uint32_t count_flag(const Engine *e, uint8_t flag)
{
    uint32_t n = 0;
    for (uint32_t i = 0; i < e->splat_count; i++)
        n += (e->flags[i] & flag) != 0;
    return n;
}

uint32_t krill_engine_render_shared_surface_scene(void *handle, SceneRenderParams *frame, RenderResult *result)
{
    Engine *e = engine_of(handle);
    if (e == NULL || frame == NULL)
        return KRILL_INVALID_ARGUMENT;
    if (frame->width == 0 || frame->height == 0)
        return fail(e, KRILL_INVALID_ARGUMENT, "frame %llu: empty viewport %ux%u", (unsigned long long)frame->frame_key, frame->width, frame->height);
    e->frames_submitted++;
    e->last_frame_key = frame->frame_key;
    if (frame->pick_request != 0)
    {
        memset(&e->ray, 0, sizeof e->ray);
        e->ray.request_id = frame->pick_request;
        e->ray.frame_key = frame->frame_key;
        e->ray.kind = frame->pick_kind;
        answer_ray_pick(e, frame);
        e->ray_ready = 1;
    }
    if (e->region_state == KRILL_PICK_PENDING)
    {
        answer_region_pick(e, frame);
        e->region_state = KRILL_PICK_READY;
        e->region_frame = e->scene_key;
    }
    if (result != NULL)
    {
        result->frame_key = frame->frame_key;
        result->scene_key = e->scene_key;
        result->splat_count = e->splat_count;
        result->visible_count = e->splat_count - count_flag(e, FLAG_HIDDEN);
        result->selected_count = count_flag(e, FLAG_SELECTED);
        result->object_count = e->object_count;
        result->frames_submitted = (uint32_t)e->frames_submitted;
        result->flags = frame->flags;
    }
    return KRILL_OK;
}

uint32_t krill_engine_submit_phase3_frame(void *handle, ViewState *frame)
{
    Engine *e = engine_of(handle);
    if (e == NULL || frame == NULL)
        return KRILL_INVALID_ARGUMENT;
    if (frame->scene_key != e->scene_key)
        return fail(e, KRILL_NOT_READY, "frame for scene %llu, engine holds scene %llu", (unsigned long long)frame->scene_key, (unsigned long long)e->scene_key);
    e->frames_submitted++;
    e->last_frame_key = frame->frame_key;
    return KRILL_OK;
}

uint32_t krill_engine_try_consume_ray_pick_result(void *handle, RayPickResult *result)
{
    Engine *e = engine_of(handle);
    if (e == NULL || result == NULL)
        return KRILL_INVALID_ARGUMENT;
    if (!e->ray_ready)
        return KRILL_PENDING;
    *result = e->ray;
    e->ray_ready = 0;
    return KRILL_OK;
}

uint32_t krill_engine_set_region_pick_request_v2(void *handle, uint64_t request_id, uint32_t x, uint32_t y, uint32_t width, uint32_t height, uint32_t mode, uint32_t flags)
{
    Engine *e = engine_of(handle);
    if (e == NULL || request_id == 0)
        return KRILL_INVALID_ARGUMENT;
    e->region_request = request_id;
    e->region_rect[0] = x;
    e->region_rect[1] = y;
    e->region_rect[2] = width;
    e->region_rect[3] = height;
    e->region_mode = mode;
    e->region_flags = flags;
    e->region_state = KRILL_PICK_PENDING;
    return KRILL_OK;
}

uint32_t krill_engine_set_region_pick_request(void *handle, uint64_t request_id, uint32_t x, uint32_t y, uint32_t width, uint32_t height)
{
    return krill_engine_set_region_pick_request_v2(handle, request_id, x, y, width, height, 0, 0);
}

/* A finished region pick: up to capacity (object key, splat) pairs; total = how many the region holds. */
uint32_t krill_engine_try_consume_region_pick_result(void *handle, uint64_t *request_id, uint64_t *frame_id, uint32_t *ids, uint32_t capacity, uint32_t *count, uint32_t *total, uint32_t *status)
{
    Engine *e = engine_of(handle);
    if (e == NULL || request_id == NULL || frame_id == NULL || count == NULL || total == NULL || status == NULL)
        return KRILL_INVALID_ARGUMENT;
    *status = e->region_state;
    *request_id = e->region_request;
    *frame_id = e->region_frame;
    *count = 0;
    *total = 0;
    if (e->region_state == KRILL_PICK_READY)
    {
        *total = e->region_count;
        *count = ids == NULL ? 0 : capacity < e->region_count ? capacity : e->region_count;
        if (*count > 0)
            memcpy(ids, e->region_hits, (size_t)*count * 2 * sizeof *ids);
        e->region_state = KRILL_PICK_IDLE;
    }
    return KRILL_OK;
}

/* Each id is a splat index; bit 31 set = raise the flag, clear = lower it. */
static uint32_t apply_delta(void *handle, const uint32_t *ids, uint32_t count, uint8_t flag)
{
    Engine *e = engine_of(handle);
    if (e == NULL || (count > 0 && ids == NULL))
        return KRILL_INVALID_ARGUMENT;
    for (uint32_t i = 0; i < count; i++)
    {
        uint32_t index = ids[i] & 0x7FFFFFFFu;
        if (index >= e->splat_count)
            return fail(e, KRILL_INVALID_ARGUMENT, "delta index %u outside the %u uploaded splats", index, e->splat_count);
    }
    for (uint32_t i = 0; i < count; i++)
    {
        uint8_t *f = &e->flags[ids[i] & 0x7FFFFFFFu];
        *f = (ids[i] & 0x80000000u) ? (uint8_t)(*f | flag) : (uint8_t)(*f & ~flag);
    }
    return KRILL_OK;
}

uint32_t krill_engine_queue_scene_hidden_delta(void *handle, const uint32_t *ids, uint32_t count)
{
    return apply_delta(handle, ids, count, FLAG_HIDDEN);
}

uint32_t krill_engine_queue_scene_selection_delta(void *handle, const uint32_t *ids, uint32_t count)
{
    return apply_delta(handle, ids, count, FLAG_SELECTED);
}

/* 32 floats per appearance slot, at most 96 slots. */
uint32_t krill_engine_appearance_set_grades(void *handle, const float *grades, uint32_t count)
{
    Engine *e = engine_of(handle);
    if (e == NULL || (count > 0 && grades == NULL))
        return KRILL_INVALID_ARGUMENT;
    if (count % 32 != 0 || count > 96 * 32)
        return fail(e, KRILL_INVALID_ARGUMENT, "grade table of %u floats is not 1..96 slots of 32", count);
    memcpy(e->grades, grades, count * sizeof(float));
    e->grade_count = count;
    return KRILL_OK;
}

/* Relight geometry: positions are xyz triples, indices name them three per triangle. */
static uint32_t check_triangles(Engine *e, const char *what, const float *positions, uint32_t position_count, const uint32_t *indices, uint32_t index_count)
{
    if ((position_count > 0 && positions == NULL) || (index_count > 0 && indices == NULL))
        return KRILL_INVALID_ARGUMENT;
    if (index_count % 3 != 0)
        return fail(e, KRILL_INVALID_ARGUMENT, "%s: %u indices are not whole triangles", what, index_count);
    for (uint32_t i = 0; i < index_count; i++)
        if (indices[i] >= position_count)
            return fail(e, KRILL_INVALID_ARGUMENT, "%s: index %u outside the %u positions", what, indices[i], position_count);
    return KRILL_OK;
}

uint32_t krill_engine_relight_upload_occluders(void *handle, const float *positions, uint32_t position_count, const uint32_t *indices, uint32_t index_count, const float *bounds_min, const float *bounds_max)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    uint32_t status = check_triangles(e, "occluders", positions, position_count, indices, index_count);
    if (status != KRILL_OK)
        return status;
    e->relight.occluder_triangles = index_count / 3;
    for (int k = 0; k < 3; k++)
    {
        e->relight.occluder_min[k] = bounds_min != NULL ? bounds_min[k] : 0;
        e->relight.occluder_max[k] = bounds_max != NULL ? bounds_max[k] : 0;
    }
    return KRILL_OK;
}

static RelightGroup *find_group(Engine *e, uint32_t kind, uint64_t id, uint64_t revision)
{
    for (uint32_t i = 0; i < e->relight.group_count; i++)
        if (e->groups[i].kind == kind && e->groups[i].id == id && e->groups[i].revision == revision)
            return &e->groups[i];
    if (e->relight.group_count == MAX_GROUPS)
        return NULL;
    RelightGroup *g = &e->groups[e->relight.group_count++];
    memset(g, 0, sizeof *g);
    g->kind = kind;
    g->id = id;
    g->revision = revision;
    return g;
}

/* An upload without triangles removes the group. */
uint32_t krill_engine_relight_upload_mesh_group(void *handle, uint32_t kind, uint64_t group_id, uint64_t revision, const float *positions, uint32_t position_count, const uint32_t *indices, uint32_t index_count, const float *bounds_min, const float *bounds_max)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    uint32_t status = check_triangles(e, "mesh group", positions, position_count, indices, index_count);
    if (status != KRILL_OK)
        return status;
    (void)bounds_min;
    (void)bounds_max;
    RelightGroup *g = find_group(e, kind, group_id, revision);
    if (g == NULL)
        return fail(e, KRILL_OUT_OF_MEMORY, "more than %u relight mesh groups", MAX_GROUPS);
    if (index_count == 0)
        *g = e->groups[--e->relight.group_count];
    else
        g->triangles = index_count / 3;
    return KRILL_OK;
}

/* One column-major 4x4 matrix (16 floats) per instance. */
uint32_t krill_engine_relight_set_mesh_group_instances(void *handle, uint32_t kind, uint64_t group_id, uint64_t revision, const float *transforms, uint32_t instance_count)
{
    Engine *e = engine_of(handle);
    if (e == NULL || (instance_count > 0 && transforms == NULL))
        return KRILL_INVALID_ARGUMENT;
    RelightGroup *g = find_group(e, kind, group_id, revision);
    if (g == NULL)
        return fail(e, KRILL_OUT_OF_MEMORY, "more than %u relight mesh groups", MAX_GROUPS);
    g->instances = instance_count;
    return KRILL_OK;
}

uint32_t krill_engine_relight_clear_geometry(void *handle)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    memset(e->relight.occluder_min, 0, sizeof e->relight.occluder_min);
    memset(e->relight.occluder_max, 0, sizeof e->relight.occluder_max);
    e->relight.occluder_triangles = 0;
    e->relight.group_count = 0;
    return KRILL_OK;
}

uint32_t krill_engine_relight_set_shadow_map_size(void *handle, uint32_t size)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    e->relight.shadow_map_size = size;
    return KRILL_OK;
}

uint32_t krill_engine_relight_set_seal_fill(void *handle, float fill)
{
    Engine *e = engine_of(handle);
    if (e == NULL)
        return KRILL_INVALID_ARGUMENT;
    e->relight.seal_fill = fill;
    return KRILL_OK;
}
