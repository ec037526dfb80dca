/* Stand-in for the GPU driver Krill calls through opengl32.dll and kernel32.dll (GetModuleHandleA,
   GetProcAddress); see README "Stand-ins". It answers as a GL 4.6 context, hands out object ids, stores
   sizes, bindings and buffer contents, and answers queries from that state. It draws nothing. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint32_t GLenum;
typedef uint32_t GLuint;
typedef int32_t GLint;
typedef int32_t GLsizei;
typedef intptr_t GLsizeiptr;
typedef intptr_t GLintptr;

#define MAX_IDS 4096
enum { K_TEXTURE, K_BUFFER, K_FRAMEBUFFER, K_RENDERBUFFER, K_VERTEX_ARRAY, K_QUERY, K_SHADER, K_KINDS };

static GLenum g_error;
static GLuint g_next[K_KINDS];
static GLuint g_texture_2d, g_read_fb, g_draw_fb, g_renderbuffer, g_program, g_vertex_array;
static GLuint g_buffer_binding[16];
static GLint g_viewport[4], g_depth_func = 0x0201, g_depth_mask = 1;
static float g_clear_color[4], g_clear_depth = 1.0f;
static GLenum g_enabled[64];
static struct { GLint width, height, format; } g_tex[MAX_IDS];
static struct { GLsizeiptr size; unsigned char *data; } g_buf[MAX_IDS];
static GLuint g_fb_attachments[MAX_IDS];
static GLint g_shader_has_source[MAX_IDS], g_uniforms[MAX_IDS];

static void set_error(GLenum e) { if (g_error == 0) g_error = e; }

static void gen(int kind, GLsizei n, GLuint *ids)
{
    for (GLsizei i = 0; ids != NULL && i < n; i++)
        ids[i] = ++g_next[kind];
}

static int slot(GLuint id) { return id > 0 && id < MAX_IDS; }

static int buffer_index(GLenum target)
{
    switch (target)
    {
    case 0x8892: return 0;  /* ARRAY_BUFFER */
    case 0x8893: return 1;  /* ELEMENT_ARRAY_BUFFER */
    case 0x90D2: return 2;  /* SHADER_STORAGE_BUFFER */
    case 0x8A11: return 3;  /* UNIFORM_BUFFER */
    case 0x8F3F: return 4;  /* DRAW_INDIRECT_BUFFER */
    case 0x90EE: return 5;  /* DISPATCH_INDIRECT_BUFFER */
    case 0x92C0: return 6;  /* ATOMIC_COUNTER_BUFFER */
    case 0x88EB: return 7;  /* PIXEL_PACK_BUFFER */
    case 0x88EC: return 8;  /* PIXEL_UNPACK_BUFFER */
    case 0x8F36: return 9;  /* COPY_READ_BUFFER */
    case 0x8F37: return 10; /* COPY_WRITE_BUFFER */
    default: set_error(0x0500); return -1;
    }
}

/* ---- opengl32.dll: GL 1.1 ---- */

const unsigned char *glGetString(GLenum name)
{
    switch (name)
    {
    case 0x1F00: return (const unsigned char *)"Krill stand-in";
    case 0x1F01: return (const unsigned char *)"krill_ffi GPU driver stand-in";
    case 0x1F02: return (const unsigned char *)"4.6.0 Core Profile Context (krill_ffi stand-in)";
    case 0x8B8C: return (const unsigned char *)"4.60";
    default: set_error(0x0500); return NULL;
    }
}

GLenum glGetError(void) { GLenum e = g_error; g_error = 0; return e; }

void glEnable(GLenum cap)
{
    for (int i = 0; i < 64; i++)
        if (g_enabled[i] == cap) return;
    for (int i = 0; i < 64; i++)
        if (g_enabled[i] == 0) { g_enabled[i] = cap; return; }
}

void glDisable(GLenum cap)
{
    for (int i = 0; i < 64; i++)
        if (g_enabled[i] == cap) g_enabled[i] = 0;
}

unsigned char glIsEnabled(GLenum cap)
{
    for (int i = 0; i < 64; i++)
        if (cap != 0 && g_enabled[i] == cap) return 1;
    return 0;
}

void glGetIntegerv(GLenum pname, GLint *data)
{
    if (data == NULL) return;
    switch (pname)
    {
    case 0x0BA2: memcpy(data, g_viewport, sizeof g_viewport); return;
    case 0x8CA6: *data = (GLint)g_draw_fb; return;      /* DRAW_FRAMEBUFFER_BINDING */
    case 0x8CAA: *data = (GLint)g_read_fb; return;      /* READ_FRAMEBUFFER_BINDING */
    case 0x8CA7: *data = (GLint)g_renderbuffer; return; /* RENDERBUFFER_BINDING */
    case 0x80A9: *data = 0; return;                     /* SAMPLES: nothing here is multisampled */
    case 0x8069: *data = (GLint)g_texture_2d; return;   /* TEXTURE_BINDING_2D */
    case 0x8B8D: *data = (GLint)g_program; return;      /* CURRENT_PROGRAM */
    case 0x85B5: *data = (GLint)g_vertex_array; return; /* VERTEX_ARRAY_BINDING */
    case 0x8894: *data = (GLint)g_buffer_binding[0]; return;
    case 0x90D3: *data = (GLint)g_buffer_binding[2]; return;
    case 0x0B74: *data = g_depth_func; return;
    case 0x0B72: *data = g_depth_mask; return;
    case 0x821B: *data = 4; return; /* MAJOR_VERSION */
    case 0x821C: *data = 6; return; /* MINOR_VERSION */
    default: set_error(0x0500); return;
    }
}

void glGetFloatv(GLenum pname, float *data)
{
    if (data == NULL) return;
    switch (pname)
    {
    case 0x0C22: memcpy(data, g_clear_color, sizeof g_clear_color); return;
    case 0x0B73: *data = g_clear_depth; return;
    case 0x0BA2: for (int i = 0; i < 4; i++) data[i] = (float)g_viewport[i]; return;
    default: set_error(0x0500); return;
    }
}

void glViewport(GLint x, GLint y, GLsizei w, GLsizei h)
{
    if (w < 0 || h < 0) { set_error(0x0501); return; }
    g_viewport[0] = x; g_viewport[1] = y; g_viewport[2] = w; g_viewport[3] = h;
}

void glDepthFunc(GLenum f) { g_depth_func = (GLint)f; }
void glDepthMask(unsigned char flag) { g_depth_mask = flag; }
void glClearColor(float r, float g, float b, float a) { g_clear_color[0] = r; g_clear_color[1] = g; g_clear_color[2] = b; g_clear_color[3] = a; }
void glClearDepth(double d) { g_clear_depth = (float)d; }
void glBlendFunc(GLenum s, GLenum d) { (void)s; (void)d; }
void glColorMask(unsigned char r, unsigned char g, unsigned char b, unsigned char a) { (void)r; (void)g; (void)b; (void)a; }
void glPolygonMode(GLenum face, GLenum mode) { (void)face; (void)mode; }
void glFlush(void) { }
void glFinish(void) { }
void glClear(GLenum mask) { (void)mask; }
void glReadBuffer(GLenum mode) { (void)mode; }
void glDrawBuffer(GLenum mode) { (void)mode; }
void glTexParameteri(GLenum target, GLenum pname, GLint param) { (void)target; (void)pname; (void)param; }
void glCopyTexSubImage2D(GLenum t, GLint l, GLint xo, GLint yo, GLint x, GLint y, GLsizei w, GLsizei h) { (void)t; (void)l; (void)xo; (void)yo; (void)x; (void)y; (void)w; (void)h; }

void glGenTextures(GLsizei n, GLuint *ids) { gen(K_TEXTURE, n, ids); }
void glBindTexture(GLenum target, GLuint id) { if (target == 0x0DE1) g_texture_2d = id; }

void glDeleteTextures(GLsizei n, const GLuint *ids)
{
    for (GLsizei i = 0; ids != NULL && i < n; i++)
    {
        if (slot(ids[i])) memset(&g_tex[ids[i]], 0, sizeof g_tex[0]);
        if (ids[i] == g_texture_2d) g_texture_2d = 0;
    }
}

void glTexImage2D(GLenum target, GLint level, GLint internal_format, GLsizei w, GLsizei h, GLint border, GLenum format, GLenum type, const void *pixels)
{
    (void)format; (void)type; (void)pixels; (void)border;
    if (target != 0x0DE1 || level != 0 || !slot(g_texture_2d)) return;
    if (w < 0 || h < 0) { set_error(0x0501); return; }
    g_tex[g_texture_2d].width = w;
    g_tex[g_texture_2d].height = h;
    g_tex[g_texture_2d].format = internal_format;
}

static size_t pixel_bytes(GLenum format, GLenum type)
{
    size_t components = (format == 0x1908 || format == 0x80E1) ? 4 : (format == 0x1907 || format == 0x80E0) ? 3 : 1;
    size_t size = (type == 0x1406 || type == 0x1405 || type == 0x1404) ? 4 : (type == 0x1403 || type == 0x1402 || type == 0x140B) ? 2 : 1;
    return components * size;
}

/* Nothing is drawn: read-backs are blank. */
void glReadPixels(GLint x, GLint y, GLsizei w, GLsizei h, GLenum format, GLenum type, void *pixels)
{
    (void)x; (void)y;
    if (pixels != NULL && w > 0 && h > 0) memset(pixels, 0, (size_t)w * (size_t)h * pixel_bytes(format, type));
}

void glGetTexImage(GLenum target, GLint level, GLenum format, GLenum type, void *pixels)
{
    if (target != 0x0DE1 || level != 0 || !slot(g_texture_2d) || pixels == NULL) return;
    memset(pixels, 0, (size_t)g_tex[g_texture_2d].width * (size_t)g_tex[g_texture_2d].height * pixel_bytes(format, type));
}

/* ---- extension entry points (found through wglGetProcAddress / GetProcAddress) ---- */

void glGenBuffers(GLsizei n, GLuint *ids) { gen(K_BUFFER, n, ids); }

void glDeleteBuffers(GLsizei n, const GLuint *ids)
{
    for (GLsizei i = 0; ids != NULL && i < n; i++)
    {
        if (slot(ids[i])) { free(g_buf[ids[i]].data); g_buf[ids[i]].data = NULL; g_buf[ids[i]].size = 0; }
        for (int b = 0; b < 16; b++)
            if (g_buffer_binding[b] == ids[i]) g_buffer_binding[b] = 0;
    }
}

void glBindBuffer(GLenum target, GLuint id) { int b = buffer_index(target); if (b >= 0) g_buffer_binding[b] = id; }
void glBindBufferBase(GLenum target, GLuint index, GLuint id) { (void)index; glBindBuffer(target, id); }
void glBindBufferRange(GLenum target, GLuint index, GLuint id, GLintptr offset, GLsizeiptr size) { (void)offset; (void)size; glBindBufferBase(target, index, id); }

static int bound_buffer(GLenum target)
{
    int b = buffer_index(target);
    if (b < 0) return 0;
    if (!slot(g_buffer_binding[b])) { set_error(0x0502); return 0; }
    return (int)g_buffer_binding[b];
}

void glBufferData(GLenum target, GLsizeiptr size, const void *data, GLenum usage)
{
    (void)usage;
    int id = bound_buffer(target);
    if (id == 0) return;
    if (size < 0) { set_error(0x0501); return; }
    unsigned char *copy = calloc((size_t)size + 1, 1);
    if (copy == NULL) { set_error(0x0505); return; }
    if (data != NULL) memcpy(copy, data, (size_t)size);
    free(g_buf[id].data);
    g_buf[id].data = copy;
    g_buf[id].size = size;
}

void glBufferSubData(GLenum target, GLintptr offset, GLsizeiptr size, const void *data)
{
    int id = bound_buffer(target);
    if (id == 0) return;
    if (offset < 0 || size < 0 || offset + size > g_buf[id].size) { set_error(0x0501); return; }
    if (data != NULL) memcpy(g_buf[id].data + offset, data, (size_t)size);
}

void glGetBufferSubData(GLenum target, GLintptr offset, GLsizeiptr size, void *data)
{
    int id = bound_buffer(target);
    if (id == 0) return;
    if (offset < 0 || size < 0 || offset + size > g_buf[id].size) { set_error(0x0501); return; }
    if (data != NULL) memcpy(data, g_buf[id].data + offset, (size_t)size);
}

GLuint glCreateShader(GLenum type) { (void)type; return ++g_next[K_SHADER]; }
GLuint glCreateProgram(void) { return ++g_next[K_SHADER]; }

void glShaderSource(GLuint shader, GLsizei count, const char *const *strings, const GLint *lengths)
{
    (void)lengths;
    if (slot(shader)) g_shader_has_source[shader] = count > 0 && strings != NULL;
}

void glCompileShader(GLuint shader) { (void)shader; }
void glAttachShader(GLuint program, GLuint shader) { if (slot(program) && slot(shader) && g_shader_has_source[shader]) g_shader_has_source[program] = 1; }
void glDetachShader(GLuint program, GLuint shader) { (void)program; (void)shader; }
void glLinkProgram(GLuint program) { (void)program; }
void glValidateProgram(GLuint program) { (void)program; }
void glUseProgram(GLuint program) { g_program = program; }
void glDeleteShader(GLuint shader) { if (slot(shader)) g_shader_has_source[shader] = 0; }
void glDeleteProgram(GLuint program) { if (slot(program)) g_shader_has_source[program] = 0; if (g_program == program) g_program = 0; }

/* Status = a source was given (to the shader, or to a shader attached to the program); logs are empty. */
static void object_iv(GLuint id, GLenum pname, GLint *value)
{
    if (value == NULL) return;
    *value = (pname == 0x8B81 || pname == 0x8B82 || pname == 0x8B83) ? (slot(id) && g_shader_has_source[id]) : 0;
}

void glGetShaderiv(GLuint shader, GLenum pname, GLint *value) { object_iv(shader, pname, value); }
void glGetProgramiv(GLuint program, GLenum pname, GLint *value) { object_iv(program, pname, value); }

static void empty_log(GLsizei max, GLsizei *length, char *log)
{
    if (length != NULL) *length = 0;
    if (log != NULL && max > 0) log[0] = 0;
}

void glGetShaderInfoLog(GLuint shader, GLsizei max, GLsizei *length, char *log) { (void)shader; empty_log(max, length, log); }
void glGetProgramInfoLog(GLuint program, GLsizei max, GLsizei *length, char *log) { (void)program; empty_log(max, length, log); }

GLint glGetUniformLocation(GLuint program, const char *name)
{
    if (!slot(program) || name == NULL) { set_error(0x0501); return -1; }
    return g_uniforms[program]++;
}

void glUniform1i(GLint l, GLint v) { (void)l; (void)v; }
void glUniform1ui(GLint l, GLuint v) { (void)l; (void)v; }
void glUniform1f(GLint l, float x) { (void)l; (void)x; }
void glUniform2f(GLint l, float x, float y) { (void)l; (void)x; (void)y; }
void glUniform3f(GLint l, float x, float y, float z) { (void)l; (void)x; (void)y; (void)z; }
void glUniform4f(GLint l, float x, float y, float z, float w) { (void)l; (void)x; (void)y; (void)z; (void)w; }
void glUniform1fv(GLint l, GLsizei n, const float *v) { (void)l; (void)n; (void)v; }
void glUniform2fv(GLint l, GLsizei n, const float *v) { (void)l; (void)n; (void)v; }
void glUniform3fv(GLint l, GLsizei n, const float *v) { (void)l; (void)n; (void)v; }
void glUniform4fv(GLint l, GLsizei n, const float *v) { (void)l; (void)n; (void)v; }
void glUniformMatrix4fv(GLint l, GLsizei n, unsigned char t, const float *v) { (void)l; (void)n; (void)t; (void)v; }

void glGenVertexArrays(GLsizei n, GLuint *ids) { gen(K_VERTEX_ARRAY, n, ids); }
void glBindVertexArray(GLuint id) { g_vertex_array = id; }
void glDeleteVertexArrays(GLsizei n, const GLuint *ids) { for (GLsizei i = 0; ids != NULL && i < n; i++) if (ids[i] == g_vertex_array) g_vertex_array = 0; }
void glEnableVertexAttribArray(GLuint index) { (void)index; }
void glDisableVertexAttribArray(GLuint index) { (void)index; }
void glVertexAttribPointer(GLuint i, GLint size, GLenum type, unsigned char norm, GLsizei stride, const void *p) { (void)i; (void)size; (void)type; (void)norm; (void)stride; (void)p; }
void glVertexAttribIPointer(GLuint i, GLint size, GLenum type, GLsizei stride, const void *p) { (void)i; (void)size; (void)type; (void)stride; (void)p; }
void glVertexAttribDivisor(GLuint i, GLuint d) { (void)i; (void)d; }

void glDrawArraysInstanced(GLenum mode, GLint first, GLsizei count, GLsizei instances) { (void)mode; (void)first; (void)count; (void)instances; }
void glDrawElementsInstanced(GLenum mode, GLsizei count, GLenum type, const void *indices, GLsizei instances) { (void)mode; (void)count; (void)type; (void)indices; (void)instances; }
void glDispatchCompute(GLuint x, GLuint y, GLuint z) { (void)x; (void)y; (void)z; }
void glMemoryBarrier(GLenum barriers) { (void)barriers; }
void glActiveTexture(GLenum unit) { (void)unit; }
void glBindImageTexture(GLuint unit, GLuint tex, GLint level, unsigned char layered, GLint layer, GLenum access, GLenum format) { (void)unit; (void)tex; (void)level; (void)layered; (void)layer; (void)access; (void)format; }
void glBlendEquation(GLenum mode) { (void)mode; }
void glBlendFuncSeparate(GLenum a, GLenum b, GLenum c, GLenum d) { (void)a; (void)b; (void)c; (void)d; }
void glGenerateMipmap(GLenum target) { (void)target; }
void glTextureBarrier(void) { }

void glTexStorage2D(GLenum target, GLsizei levels, GLenum internal_format, GLsizei w, GLsizei h)
{
    (void)levels;
    glTexImage2D(target, 0, (GLint)internal_format, w, h, 0, 0, 0, NULL);
}

void glGenFramebuffers(GLsizei n, GLuint *ids) { gen(K_FRAMEBUFFER, n, ids); }
void glGenRenderbuffers(GLsizei n, GLuint *ids) { gen(K_RENDERBUFFER, n, ids); }
void glBindRenderbuffer(GLenum target, GLuint id) { (void)target; g_renderbuffer = id; }
void glRenderbufferStorage(GLenum target, GLenum format, GLsizei w, GLsizei h) { (void)target; (void)format; (void)w; (void)h; }
void glRenderbufferStorageMultisample(GLenum target, GLsizei s, GLenum format, GLsizei w, GLsizei h) { (void)target; (void)s; (void)format; (void)w; (void)h; }
void glDeleteRenderbuffers(GLsizei n, const GLuint *ids) { for (GLsizei i = 0; ids != NULL && i < n; i++) if (ids[i] == g_renderbuffer) g_renderbuffer = 0; }

void glBindFramebuffer(GLenum target, GLuint id)
{
    if (target == 0x8D40 || target == 0x8CA8) g_read_fb = id;  /* FRAMEBUFFER, READ_FRAMEBUFFER */
    if (target == 0x8D40 || target == 0x8CA9) g_draw_fb = id;  /* FRAMEBUFFER, DRAW_FRAMEBUFFER */
    if (target != 0x8D40 && target != 0x8CA8 && target != 0x8CA9) set_error(0x0500);
}

void glDeleteFramebuffers(GLsizei n, const GLuint *ids)
{
    for (GLsizei i = 0; ids != NULL && i < n; i++)
    {
        if (slot(ids[i])) g_fb_attachments[ids[i]] = 0;
        if (ids[i] == g_read_fb) g_read_fb = 0;
        if (ids[i] == g_draw_fb) g_draw_fb = 0;
    }
}

static GLuint target_fb(GLenum target) { return target == 0x8CA8 ? g_read_fb : g_draw_fb; }

void glFramebufferTexture2D(GLenum target, GLenum attachment, GLenum textarget, GLuint texture, GLint level)
{
    (void)attachment; (void)textarget; (void)level;
    GLuint fb = target_fb(target);
    if (!slot(fb)) { set_error(0x0502); return; }
    if (texture != 0 && slot(texture) && g_tex[texture].width > 0) g_fb_attachments[fb]++;
}

void glFramebufferRenderbuffer(GLenum target, GLenum attachment, GLenum rbtarget, GLuint rb)
{
    (void)attachment; (void)rbtarget;
    GLuint fb = target_fb(target);
    if (slot(fb) && rb != 0) g_fb_attachments[fb]++;
}

/* The default framebuffer is complete; a made one is complete once a sized image is attached. */
GLenum glCheckFramebufferStatus(GLenum target)
{
    GLuint fb = target_fb(target);
    return fb == 0 || (slot(fb) && g_fb_attachments[fb] > 0) ? 0x8CD5 : 0x8CD7;
}

void glBlitFramebuffer(GLint a, GLint b, GLint c, GLint d, GLint e, GLint f, GLint g, GLint h, GLenum mask, GLenum filter) { (void)a; (void)b; (void)c; (void)d; (void)e; (void)f; (void)g; (void)h; (void)mask; (void)filter; }
void glDrawBuffers(GLsizei n, const GLenum *bufs) { (void)n; (void)bufs; }

void glGenQueries(GLsizei n, GLuint *ids) { gen(K_QUERY, n, ids); }
void glDeleteQueries(GLsizei n, const GLuint *ids) { (void)n; (void)ids; }
void glBeginQuery(GLenum target, GLuint id) { (void)target; (void)id; }
void glEndQuery(GLenum target) { (void)target; }
void glQueryCounter(GLuint id, GLenum target) { (void)id; (void)target; }

/* Results are available at once; no GPU time passes because nothing runs. */
void glGetQueryObjectiv(GLuint id, GLenum pname, GLint *v) { (void)id; if (v != NULL) *v = pname == 0x8867; }
void glGetQueryObjectuiv(GLuint id, GLenum pname, GLuint *v) { (void)id; if (v != NULL) *v = pname == 0x8867; }
void glGetQueryObjectui64v(GLuint id, GLenum pname, uint64_t *v) { (void)id; if (v != NULL) *v = pname == 0x8867; }

void *glFenceSync(GLenum condition, GLenum flags) { (void)condition; (void)flags; static int fence; return &fence; }
GLenum glClientWaitSync(void *sync, GLenum flags, uint64_t timeout) { (void)sync; (void)flags; (void)timeout; return 0x911A; /* ALREADY_SIGNALED */ }
void glDeleteSync(void *sync) { (void)sync; }

/* ---- opengl32.dll wglGetProcAddress, kernel32.dll GetModuleHandleA / GetProcAddress ---- */

static void *self_handle(void)
{
    static void *self;
    Dl_info info;
    if (self == NULL && dladdr((void *)&self_handle, &info) != 0)
        self = dlopen(info.dli_fname, RTLD_NOW | RTLD_NOLOAD);
    return self;
}

void *wglGetProcAddress(const char *name)
{
    return name != NULL && strncmp(name, "gl", 2) == 0 ? dlsym(self_handle(), name) : NULL;
}

void *GetModuleHandleA(const char *name)
{
    return name == NULL || strncasecmp(name, "opengl32", 8) == 0 ? self_handle() : NULL;
}

void *GetProcAddress(void *module, const char *name)
{
    return module != NULL && name != NULL ? dlsym(module, name) : NULL;
}
