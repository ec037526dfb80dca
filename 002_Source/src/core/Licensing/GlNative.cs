using System;
using System.Runtime.InteropServices;
using App.Resources;

namespace Licensing;

internal static class GlNative
{
    internal const uint BufferTarget = 38279u;
    internal const uint ParameterQuery = 38273u;
    internal const uint LayoutQuery = 38285u;
    internal const uint Rgba8Format = 32856u;
    internal const uint Depth24Format = 33190u;
    internal const uint ContextAttribute = 37143u;
    internal const uint StatusPrimary = 37146u;
    internal const uint StatusSecondary = 37147u;
    internal const uint StatusAlternate = 37148u;
    internal const uint StatusUnsupported = 37149u;

    private const uint Texture2D = 3553u;

    private static bool s_Loaded;
    private static GenFramebuffersProc? s_GenFramebuffers;
    private static DeleteTexturesProc? s_DeleteTextures;
    private static GetObjectParameterProc? s_GetObjectParameter;
    private static NamedBufferDataProc? s_NamedBufferData;
    private static TexImage2DProc? s_TexImage2D;
    private static GenTexturesProc? s_GenTextures;
    private static DeleteFramebuffersProc? s_DeleteFramebuffers;
    private static BindBufferProc? s_BindBuffer;
    private static GetShaderInfoProc? s_GetShaderInfo;
    private static GetProgramInfoProc? s_GetProgramInfo;
    private static CreateContextProc? s_CreateContext;
    private static ReleaseHandleProc? s_ReleaseHandle;
    private static QueryResultProc? s_QueryResult;

    [DllImport("opengl32.dll", EntryPoint = "wglGetProcAddress", CharSet = CharSet.Ansi)]
    private static extern nint WglGetProcAddress(string name);

    [DllImport("opengl32.dll", EntryPoint = "wglGetCurrentContext")]
    private static extern nint WglGetCurrentContext();

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleA", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern nint GetModuleHandle(string moduleName);

    internal static void LoadEntryPoints()
    {
        if (s_Loaded) return;
        s_GenFramebuffers = LoadProc<GenFramebuffersProc>(StringTable.CachedString401());
        s_DeleteTextures = LoadProc<DeleteTexturesProc>(StringTable.CachedString402());
        s_GetObjectParameter = LoadProc<GetObjectParameterProc>(StringTable.CachedString403());
        s_NamedBufferData = LoadProc<NamedBufferDataProc>(StringTable.CachedString404());
        s_TexImage2D = LoadProc<TexImage2DProc>(StringTable.CachedString405());
        s_GenTextures = LoadProc<GenTexturesProc>(StringTable.CachedString406());
        s_DeleteFramebuffers = LoadProc<DeleteFramebuffersProc>(StringTable.CachedString407());
        s_BindBuffer = LoadProc<BindBufferProc>(StringTable.CachedString408());
        s_GetShaderInfo = LoadProc<GetShaderInfoProc>(StringTable.CachedString409());
        s_GetProgramInfo = LoadProc<GetProgramInfoProc>(StringTable.CachedString410());
        s_CreateContext = LoadProc<CreateContextProc>(StringTable.CachedString411());
        s_ReleaseHandle = LoadProc<ReleaseHandleProc>(StringTable.CachedString412());
        s_QueryResult = LoadProc<QueryResultProc>(StringTable.CachedString413());
        s_Loaded = true;
    }

    internal static nint GetCurrentContext()
    {
        return WglGetCurrentContext();
    }

    internal static unsafe uint GenFramebuffer()
    {
        if (s_GenFramebuffers == null) throw new InvalidOperationException(StringTable.CachedString414());
        uint id = 0u;
        s_GenFramebuffers(1, &id);
        return id;
    }

    internal static unsafe void DeleteTexture(uint texture)
    {
        if (s_DeleteTextures == null || texture == 0u) return;
        s_DeleteTextures(1, &texture);
    }

    internal static unsafe void SetTextureParameter(uint handle)
    {
        if (s_GetObjectParameter == null) throw new InvalidOperationException(StringTable.CachedString414());
        int value = 1;
        s_GetObjectParameter(handle, ParameterQuery, &value);
    }

    internal static void NamedBufferData(uint handle, ulong size, nint data)
    {
        if (s_NamedBufferData == null) throw new InvalidOperationException(StringTable.CachedString414());
        s_NamedBufferData(handle, size, BufferTarget, data);
    }

    internal static void UploadRgba8Texture(uint texture, int width, int height, uint memory)
    {
        UploadTexture(texture, width, height, memory, Rgba8Format);
    }

    internal static void UploadDepthTexture(uint texture, int width, int height, uint memory)
    {
        UploadTexture(texture, width, height, memory, Depth24Format);
    }

    private static void UploadTexture(uint texture, int width, int height, uint memory, uint format)
    {
        if (s_TexImage2D == null) throw new InvalidOperationException(StringTable.CachedString414());
        GlLoader.BindTextureCall(Texture2D, texture);
        s_TexImage2D(Texture2D, 1, format, width, height, memory, 0ul);
    }

    internal static unsafe uint GenTexture()
    {
        if (s_GenTextures == null) throw new InvalidOperationException(StringTable.CachedString415());
        uint id = 0u;
        s_GenTextures(1, &id);
        return id;
    }

    internal static unsafe void DeleteFramebuffer(uint framebuffer)
    {
        if (s_DeleteFramebuffers == null || framebuffer == 0u) return;
        s_DeleteFramebuffers(1, &framebuffer);
    }

    internal static void BindBuffer(uint handle, nint data)
    {
        if (s_BindBuffer == null) throw new InvalidOperationException(StringTable.CachedString415());
        s_BindBuffer(handle, BufferTarget, data);
    }

    internal static unsafe void GetShaderInfo(uint handle, uint texture)
    {
        if (s_GetShaderInfo == null) throw new InvalidOperationException(StringTable.CachedString415());
        uint layout = LayoutQuery;
        s_GetShaderInfo(handle, 0u, null, 1u, &texture, &layout);
    }

    internal static unsafe void GetProgramInfo(uint handle, uint texture)
    {
        if (s_GetProgramInfo == null) throw new InvalidOperationException(StringTable.CachedString415());
        uint layout = LayoutQuery;
        s_GetProgramInfo(handle, 0u, null, 1u, &texture, &layout);
    }

    internal static nint CreateContextHandle()
    {
        if (s_CreateContext == null) throw new InvalidOperationException(StringTable.CachedString416());
        return s_CreateContext(ContextAttribute, 0u);
    }

    internal static void DestroyContext(nint handle)
    {
        if (s_ReleaseHandle == null || handle == IntPtr.Zero) return;
        s_ReleaseHandle(handle);
    }

    internal static bool IsSignaled(nint handle)
    {
        if (s_QueryResult == null) throw new InvalidOperationException(StringTable.CachedString416());
        uint status = s_QueryResult(handle, 0u, 0ul);
        switch (status)
        {
            case StatusPrimary:
                return true;
            case StatusAlternate:
                return true;
            case StatusSecondary:
                return false;
            case StatusUnsupported:
                throw new InvalidOperationException(StringTable.CachedString417());
            default:
                throw new InvalidOperationException(
                    StringTable.CachedString418() + status.ToString(StringTable.CachedString419()) + StringTable.CachedString45());
        }
    }

    private static T LoadProc<T>(string name) where T : Delegate
    {
        nint proc = WglGetProcAddress(name);
        if (proc == IntPtr.Zero || proc == new IntPtr(1) || proc == new IntPtr(2) || proc == new IntPtr(3) || proc == new IntPtr(-1))
        {
            nint module = GetModuleHandle(StringTable.CachedString299());
            if (module != IntPtr.Zero) proc = GetProcAddress(module, name);
        }
        if (proc == IntPtr.Zero)
            throw new InvalidOperationException(StringTable.CachedString420() + name + StringTable.CachedString421());
        return Marshal.GetDelegateForFunctionPointer<T>(proc);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void GenFramebuffersProc(int count, uint* ids);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void GetObjectParameterProc(uint handle, uint parameter, int* value);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void TexImage2DProc(uint target, int levels, uint format, int width, int height, uint memory, ulong offset);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void DeleteFramebuffersProc(int count, uint* ids);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void GetShaderInfoProc(uint handle, uint bufferCount, uint* buffers, uint textureCount, uint* textures, uint* layouts);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint CreateContextProc(uint condition, uint flags);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint QueryResultProc(nint handle, uint flags, ulong timeout);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void DeleteTexturesProc(int count, uint* ids);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void NamedBufferDataProc(uint handle, ulong size, uint target, nint data);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void GenTexturesProc(int count, uint* ids);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void BindBufferProc(uint handle, uint target, nint data);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate void GetProgramInfoProc(uint handle, uint bufferCount, uint* buffers, uint textureCount, uint* textures, uint* layouts);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ReleaseHandleProc(nint handle);
}
