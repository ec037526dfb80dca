using System;
using System.Runtime.InteropServices;
using App.Resources;

namespace Clipping
{
    /// <summary>
    /// Thin wrappers over a small set of OpenGL extension entry points. They are
    /// resolved at runtime through <c>wglGetProcAddress</c>, with a fallback to the
    /// module's own exports.
    /// </summary>
    internal static class GlFunctions
    {
        internal const uint PixelFormatToken = 0x9587;
        internal const uint ColorFormatToken = 0x9581;
        internal const uint ColorAttachmentToken = 0x958D;
        internal const uint TextureTargetToken = 0x8058;
        internal const uint DepthTargetToken = 0x81A6;
        internal const uint ContextToken = 0x9117;
        internal const uint ReadyStatusToken = 0x911A;
        internal const uint IncompleteStatusToken = 0x911B;
        internal const uint CompleteStatusToken = 0x911C;
        internal const uint ErrorStatusToken = 0x911D;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void GenIdsDelegate(int p0, uint* p1);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void GetParameterDelegate(uint p0, uint p1, int* p2);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void TextureImageDelegate(uint p0, int p1, uint p2, int p3, int p4, uint p5, ulong p6);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void DeleteBuffersDelegate(int p0, uint* p1);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void ColorQueryDelegate(uint p0, uint p1, uint* p2, uint p3, uint* p4, uint* p5);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate nint CreateContextDelegate(uint p0, uint p1);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint GetStatusDelegate(nint p0, uint p1, ulong p2);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void DeleteIdsDelegate(int p0, uint* p1);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void BufferSubmitDelegate(uint p0, ulong p1, uint p2, nint p3);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void CreateIdsDelegate(int p0, uint* p1);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void SetParamDelegate(uint p0, uint p1, nint p2);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private unsafe delegate void ColorQueryAltDelegate(uint p0, uint p1, uint* p2, uint p3, uint* p4, uint* p5);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void DestroyContextDelegate(nint p0);

        [DllImport("opengl32.dll", EntryPoint = "wglGetProcAddress", CharSet = CharSet.Ansi)]
        private static extern nint WglGetProcAddress(string p0);

        [DllImport("opengl32.dll", EntryPoint = "wglGetCurrentContext")]
        private static extern nint WglGetCurrentContext();

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern nint GetProcAddress(nint p0, string p1);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleA", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern nint GetModuleHandle(string p0);

        // Cached unmanaged function pointers — populated by Initialize()
        private static bool loaded;
        private static GenIdsDelegate genIds;
        private static DeleteIdsDelegate deleteIds;
        private static GetParameterDelegate getParameter;
        private static BufferSubmitDelegate bufferSubmit;
        private static TextureImageDelegate textureImage;
        private static CreateIdsDelegate createIds;
        private static DeleteBuffersDelegate deleteBuffers;
        private static SetParamDelegate setParam;
        private static ColorQueryDelegate colorQuery;
        private static ColorQueryAltDelegate colorQueryAlt;
        private static CreateContextDelegate createContext;
        private static DestroyContextDelegate destroyContext;
        private static GetStatusDelegate getStatus;

        /// <summary>
        /// Resolves all entry points once. Throws if one of them cannot be found.
        /// </summary>
        internal static void Initialize()
        {
            if (loaded)
            {
                return;
            }
            genIds = LoadFunction<GenIdsDelegate>(StringTable.CachedString780());
            deleteIds = LoadFunction<DeleteIdsDelegate>(StringTable.CachedString781());
            getParameter = LoadFunction<GetParameterDelegate>(StringTable.CachedString782());
            bufferSubmit = LoadFunction<BufferSubmitDelegate>(StringTable.CachedString783());
            textureImage = LoadFunction<TextureImageDelegate>(StringTable.CachedString784());
            createIds = LoadFunction<CreateIdsDelegate>(StringTable.CachedString785());
            deleteBuffers = LoadFunction<DeleteBuffersDelegate>(StringTable.CachedString786());
            setParam = LoadFunction<SetParamDelegate>(StringTable.CachedString787());
            colorQuery = LoadFunction<ColorQueryDelegate>(StringTable.CachedString788());
            colorQueryAlt = LoadFunction<ColorQueryAltDelegate>(StringTable.CachedString789());
            createContext = LoadFunction<CreateContextDelegate>(StringTable.CachedString790());
            destroyContext = LoadFunction<DestroyContextDelegate>(StringTable.CachedString791());
            getStatus = LoadFunction<GetStatusDelegate>(StringTable.CachedString792());
            loaded = true;
        }

        /// <summary>WGL context handle for the calling thread's bound GL context, or IntPtr.Zero.</summary>
        internal static nint GetCurrentContext() => WglGetCurrentContext();

        internal static unsafe uint GenerateId()
        {
            if (genIds == null) throw new System.InvalidOperationException(StringTable.CachedString793());
            uint id = 0;
            genIds(1, &id);
            return id;
        }

        /// <summary>Passing 0 is a no-op.</summary>
        internal static unsafe void DeleteId(uint id)
        {
            if (deleteIds == null || id == 0)
            {
                return;
            }
            deleteIds(1, &id);
        }

        internal static unsafe void ApplyParameter(uint id)
        {
            if (getParameter == null) throw new System.InvalidOperationException(StringTable.CachedString793());
            int value = 1;
            getParameter(id, GlFunctions.ColorFormatToken, &value);
        }

        internal static void SubmitBufferData(uint id, ulong size, nint handle)
        {
            if (bufferSubmit == null) throw new System.InvalidOperationException(StringTable.CachedString793());
            bufferSubmit(id, size, GlFunctions.PixelFormatToken, handle);
        }

        internal static void UploadTexture(uint texture, int width, int height, uint memory)
        {
            UploadTextureCore(texture, width, height, memory, GlFunctions.TextureTargetToken);
        }

        internal static void UploadTextureAlt(uint texture, int width, int height, uint memory)
        {
            UploadTextureCore(texture, width, height, memory, GlFunctions.DepthTargetToken);
        }

        private static void UploadTextureCore(uint texture, int width, int height, uint memory, uint format)
        {
            if (textureImage == null) throw new System.InvalidOperationException(StringTable.CachedString793());
            Licensing.GlLoader.BindTextureCall(3553u, texture);
            textureImage(3553u, 1, format, width, height, memory, 0uL);
        }

        internal static unsafe uint CreateId()
        {
            if (createIds == null) throw new System.InvalidOperationException(StringTable.CachedString794());
            uint id = 0;
            createIds(1, &id);
            return id;
        }

        /// <summary>Passing 0 is a no-op.</summary>
        internal static unsafe void DeleteBuffer(uint id)
        {
            if (deleteBuffers == null || id == 0)
            {
                return;
            }
            deleteBuffers(1, &id);
        }

        internal static void SetParameterValue(uint id, nint handle)
        {
            if (setParam == null) throw new System.InvalidOperationException(StringTable.CachedString794());
            setParam(id, GlFunctions.PixelFormatToken, handle);
        }

        internal static unsafe void QueryColor(uint id, uint texture)
        {
            if (colorQuery == null) throw new System.InvalidOperationException(StringTable.CachedString794());
            uint layout = GlFunctions.ColorAttachmentToken;
            colorQuery(id, 0u, null, 1u, &texture, &layout);
        }

        internal static unsafe void QueryColorAlt(uint id, uint texture)
        {
            if (colorQueryAlt == null) throw new System.InvalidOperationException(StringTable.CachedString794());
            uint layout = GlFunctions.ColorAttachmentToken;
            colorQueryAlt(id, 0u, null, 1u, &texture, &layout);
        }

        internal static nint CreateContext()
        {
            if (createContext == null) throw new System.InvalidOperationException(StringTable.CachedString795());
            return createContext(37143u, 0u);
        }

        /// <summary>Passing IntPtr.Zero is a no-op.</summary>
        internal static void DestroyContext(nint context)
        {
            if (destroyContext == null || context == nint.Zero)
            {
                return;
            }
            destroyContext(context);
        }

        internal static bool CheckFramebufferStatus(nint context)
        {
            if (getStatus == null) throw new System.InvalidOperationException(StringTable.CachedString795());
            uint status = getStatus(context, 0u, 0uL);
            switch (status)
            {
                case ReadyStatusToken:
                    return true;
                case CompleteStatusToken:
                    return true;
                case IncompleteStatusToken:
                    return false;
                case ErrorStatusToken:
                    throw new System.InvalidOperationException(StringTable.CachedString796());
                default:
                    throw new System.InvalidOperationException(StringTable.CachedString797() + status.ToString(StringTable.CachedString798()) + StringTable.GetString9());
            }
        }

        private static T LoadFunction<T>(string name) where T : Delegate
        {
            nint address = WglGetProcAddress(name);
            if (address == 0 || address == new IntPtr(1) || address == new IntPtr(2) || address == new IntPtr(3) || address == new IntPtr(-1))
            {
                nint module = GetModuleHandle(StringTable.GetText473());
                if (module != 0)
                {
                    address = GetProcAddress(module, name);
                }
            }
            if (address == 0)
            {
                throw new System.InvalidOperationException(StringTable.CachedString799() + name + StringTable.CachedString800());
            }
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }
    }
}
