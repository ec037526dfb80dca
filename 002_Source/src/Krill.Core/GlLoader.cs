/*
 * Gives managed code access to OpenGL in two ways: functions exported by opengl32.dll are bound
 * with DllImport and wrapped in thin public methods, while the remaining entry points are looked
 * up by name at run time into delegate fields by Load. Every delegate-backed wrapper checks its
 * field and throws InvalidOperationException while it is null, so Load must have run first. Load
 * leaves some entry points null when they are not found, and the Has* methods let callers test for
 * them before calling. The constants are numeric OpenGL enum values passed to both kinds of
 * wrapper, and the version helpers read glGetString and parse it to test for 4.3 or newer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using App.Resources;

namespace Licensing
{
    internal static partial class GlLoader
    {
        #region 非托管方法

        /// <summary>
        /// ExactSpelling with the explicit ANSI entry point binds GetModuleHandleA by that exact
        /// name. It returns the handle of a module already loaded in the process without loading
        /// it, or zero when that module is not loaded.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleA", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern nint GetModuleHandle(string moduleName);

        /// <summary>
        /// Looks up an export by name in a module handle. LoadOptional uses it as the fallback,
        /// because wglGetProcAddress does not return functions that the GL module exports directly.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern nint GetProcAddress(nint module, string procName);

        /// <summary>
        /// Resolves extension and newer core entry points for the rendering context current on the
        /// calling thread, so the pointers it returns depend on that context.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "wglGetProcAddress", CharSet = CharSet.Ansi)]
        private static extern nint WglGetProcAddress(string procName);

        // Legacy OpenGL
        [DllImport("opengl32.dll", EntryPoint = "glGetString")]
        public static extern nint glGetString(uint name);

        /// <summary>
        /// The imports from here on bind exports of opengl32.dll directly and are used by wrappers
        /// that need no Load call, only a current context.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glEnable")]
        private static extern void GlEnable(uint cap);

        [DllImport("opengl32.dll", EntryPoint = "glDisable")]
        private static extern void GlDisable(uint cap);

        [DllImport("opengl32.dll", EntryPoint = "glBlendFunc")]
        private static extern void GlBlendFunc(uint sfactor, uint dfactor);

        [DllImport("opengl32.dll", EntryPoint = "glGetError")]
        private static extern uint GlGetError();

        /// <summary>
        /// The native call writes as many floats as the pname yields, so the array must be at least
        /// that long, for example 16 for ProjectionMatrix or ModelviewMatrix.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGetFloatv")]
        private static extern void GlGetFloatv(uint pname, float[] ptr);

        /// <summary>
        /// Same entry point as GlGetIntegerv below, marshalled as one out int for pnames that yield
        /// a single value.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGetIntegerv")]
        private static extern void GlGetInteger(uint name, out int ptr);

        /// <summary>
        /// Array form of the same entry point; [Out] copies the values the native side wrote back
        /// into the managed array.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGetIntegerv")]
        private static extern void GlGetIntegerv(uint name, [Out] int[] ptr);

        [DllImport("opengl32.dll", EntryPoint = "glDepthFunc")]
        private static extern void GlDepthFunc(uint func);

        /// <summary>
        /// GLboolean is one byte, so the result is taken as a byte and IsEnabled turns any nonzero
        /// value into true.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glIsEnabled")]
        private static extern byte GlIsEnabled(uint cap);

        /// <summary>
        /// Takes a byte rather than bool because the default bool marshalling is four bytes wide
        /// and would not match the one-byte GLboolean.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glDepthMask")]
        private static extern void GlDepthMask(byte flag);

        [DllImport("opengl32.dll", EntryPoint = "glColorMask")]
        private static extern void GlColorMask(byte red, byte green, byte blue, byte alpha);

        [DllImport("opengl32.dll", EntryPoint = "glPolygonMode")]
        private static extern void GlPolygonMode(uint face, uint mode);

        [DllImport("opengl32.dll", EntryPoint = "glFlush")]
        private static extern void GlFlush();

        [DllImport("opengl32.dll", EntryPoint = "glFinish")]
        private static extern void GlFinish();

        [DllImport("opengl32.dll", EntryPoint = "glViewport")]
        private static extern void GlViewport(int x, int y, int width, int height);

        [DllImport("opengl32.dll", EntryPoint = "glGenTextures")]
        private static extern void GlGenTextures(int n, uint[] textures);

        [DllImport("opengl32.dll", EntryPoint = "glBindTexture")]
        private static extern void GlBindTexture(uint target, uint texture);

        /// <summary>
        /// pixels is a raw pointer; passing zero allocates the texture level without uploading any
        /// data.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glTexImage2D")]
        private static extern void GlTexImage2D(uint target, int level, int internalFormat, int width, int height, int border, uint format, uint type, nint pixels);

        [DllImport("opengl32.dll", EntryPoint = "glTexParameteri")]
        private static extern void GlTexParameteri(uint target, uint pname, int param);

        [DllImport("opengl32.dll", EntryPoint = "glCopyTexSubImage2D")]
        private static extern void GlCopyTexSubImage2D(uint target, int level, int xOffset, int yOffset, int x, int y, int width, int height);

        [DllImport("opengl32.dll", EntryPoint = "glDeleteTextures")]
        private static extern void GlDeleteTextures(int n, uint[] textures);

        /// <summary>
        /// Writes width × height pixels in the given format and type to pixels, so the buffer must
        /// be large enough; for example a 4 × 2 region with one Float per pixel needs 32 bytes.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glReadPixels")]
        private static extern void GlReadPixels(int x, int y, int width, int height, uint format, uint type, nint pixels);

        /// <summary>
        /// Writes the whole texture level to pixels, so the caller must size the buffer for that
        /// level's width, height and format.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGetTexImage")]
        private static extern void GlGetTexImage(uint target, int level, uint format, uint type, nint pixels);

        [DllImport("opengl32.dll", EntryPoint = "glReadBuffer")]
        private static extern void GlReadBuffer(uint mode);

        [DllImport("opengl32.dll", EntryPoint = "glDrawBuffer")]
        private static extern void GlDrawBuffer(uint mode);

        [DllImport("opengl32.dll", EntryPoint = "glClearColor")]
        private static extern void GlClearColor(float red, float green, float blue, float alpha);

        /// <summary>
        /// Takes a double, matching the native clamped double parameter.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glClearDepth")]
        private static extern void GlClearDepth(double depth);

        [DllImport("opengl32.dll", EntryPoint = "glClear")]
        private static extern void GlClear(uint mask);

        #endregion

        #region 常量定义

        /// <summary>
        /// Values are OpenGL enum numbers matching their names and are passed unchanged as target,
        /// pname, cap or mask arguments.
        /// </summary>
        public const uint ShaderStorageBuffer = 37074u;

        // Buffer targets
        public const uint ArrayBuffer = 34962u;

        public const uint ElementArrayBuffer = 34963u;

        public const uint DrawIndirectBuffer = 36671u;

        public const uint DispatchIndirectBuffer = 37102u;

        public const uint AtomicCounterBuffer = 37568u;

        public const uint StaticDraw = 35044u;

        public const uint DynamicDraw = 35048u;

        // Shader types
        public const uint VertexShader = 35633u;

        public const uint FragmentShader = 35632u;

        public const uint ComputeShader = 37305u;

        public const uint CompileStatus = 35713u;

        public const uint LinkStatus = 35714u;

        public const uint InfoLogLength = 35716u;

        public const uint Triangles = 4u;

        public const uint Front = 1028u;

        public const uint Back = 1029u;

        public const uint FrontAndBack = 1032u;

        public const uint Fill = 6914u;

        public const uint PolygonMode = 2880u;

        public const uint PolygonStipple = 2882u;

        public const uint CullFace = 2884u;

        public const uint DepthTest = 2929u;

        public const uint LessOrEqual = 515u;

        public const uint Blend = 3042u;

        public const uint One = 1u;

        public const uint SrcAlpha = 770u;

        public const uint OneMinusSrcAlpha = 771u;

        /// <summary>
        /// The barrier bits are single bits and are combined with OR; ShaderStorageBarrierBit |
        /// CommandBarrierBit gives 8192 + 64 = 8256.
        /// </summary>
        public const uint ShaderStorageBarrierBit = 8192u;

        public const uint ShaderImageAccessBarrierBit = 32u;

        public const uint TextureFetchBarrierBit = 8u;

        public const uint CommandBarrierBit = 64u;

        public const uint AtomicCounterBarrierBit = 4096u;

        /// <summary>
        /// Both matrix pnames yield 16 floats, so FloatArrayCallA needs a 16-element array for
        /// them.
        /// </summary>
        public const uint ProjectionMatrix = 2983u;

        public const uint ModelviewMatrix = 2982u;

        public const uint TimeElapsed = 35007u;

        public const uint QueryResult = 34918u;

        public const uint QueryResultAvailable = 34919u;

        public const uint Texture2D = 3553u;

        public const uint TextureMinFilter = 10241u;

        public const uint TextureMagFilter = 10240u;

        public const uint TextureWrapS = 10242u;

        public const uint TextureWrapT = 10243u;

        public const uint TextureBaseLevel = 33084u;

        public const uint TextureMaxLevel = 33085u;

        /// <summary>
        /// Texture units are consecutive, so unit n is Texture0 + n; Texture1 is 33984 + 1 = 33985.
        /// </summary>
        public const uint Texture0 = 33984u;

        public const uint Texture1 = 33985u;

        public const uint Nearest = 9728u;

        public const uint ClampToEdge = 33071u;

        public const uint ReadOnly = 35000u;

        public const uint WriteOnly = 35001u;

        public const uint DepthComponent = 6402u;

        public const uint DepthComponent24 = 33190u;

        public const uint DepthComponent32F = 36012u;

        public const uint Red = 6403u;

        public const uint R32F = 33326u;

        public const uint Framebuffer = 36160u;

        public const uint ReadFramebuffer = 36008u;

        public const uint DrawFramebuffer = 36009u;

        public const uint ReadFramebufferBinding = 36010u;

        public const uint DrawFramebufferBinding = 36006u;

        public const uint ColorAttachment0 = 36064u;

        /// <summary>
        /// This pname yields four integers (x, y, width, height), which is exactly what the fixed
        /// four-element array in GetIntegerv holds.
        /// </summary>
        public const uint ViewportRect = 2978u;

        /// <summary>
        /// Clear takes a bit mask, so ColorBufferBit | DepthBufferBit = 16384 + 256 = 16640 clears
        /// both buffers in one call.
        /// </summary>
        public const uint ColorBufferBit = 16384u;

        public const uint DepthBufferBit = 256u;

        public const uint DepthAttachment = 36096u;

        public const uint FramebufferComplete = 36053u;

        public const uint None = 0u;

        public const uint Float = 5126u;

        /// <summary>
        /// Vendor, Renderer and Version are the glGetString names read by GetVendor, GetRenderer
        /// and GetVersion.
        /// </summary>
        public const uint Vendor = 7936u;

        public const uint Renderer = 7937u;

        public const uint Version = 7938u;

        public const uint SampleBuffers = 32937u;

        public const uint FramebufferSrgb = 36281u;

        #endregion

        #region 委托类型定义

        /// <summary>
        /// Signatures for the run-time entry points; Marshal.GetDelegateForFunctionPointer turns
        /// each looked-up pointer into one of these. Several share the same shape but remain
        /// separate types, each used by exactly one field, and their p0…pN names only give the
        /// position.
        /// </summary>
        public delegate void GenArraysHandler(int p0, uint[] p1);

        public delegate void BindPairHandler(uint p0, uint p1);

        public delegate void ProgramUniformHandler(uint p0, nint p1, nint p2, uint p3);

        public delegate void CopyPtrHandler(uint p0, nint p1, nint p2, nint p3);

        public delegate void QuadPtrHandler(uint p0, nint p1, nint p2, nint p3);

        public delegate void DeleteArraysHandler(int p0, uint[] p1);

        public delegate void TriHandleHandler(uint p0, uint p1, uint p2);

        public delegate uint HandleQueryHandler(uint p0);

        /// <summary>
        /// The string array reaches the native side as an array of string pointers, with the int
        /// array as the matching lengths.
        /// </summary>
        public delegate void ShaderSourceHandler(uint p0, int p1, string[] p2, int[] p3);

        public delegate void HandleOnlyHandler(uint p0);

        public delegate void IntOutPairHandler(uint p0, uint p1, out int p2);

        /// <summary>
        /// The StringBuilder is marshalled as a writable character buffer, so its capacity must be
        /// at least p1, the size passed to the native side; p2 receives how many characters were
        /// written.
        /// </summary>
        public delegate void LogInfoHandler(uint p0, int p1, out int p2, System.Text.StringBuilder p3);

        public delegate void HandleStatusHandler(uint p0);

        public delegate uint ErrorCodeHandler();

        public delegate void PairHandler(uint p0, uint p1);

        public delegate void HandleStatusHandler2(uint p0);

        public delegate void IntOutHandler(uint p0, uint p1, out int p2);

        public delegate void LogBufferHandler(uint p0, int p1, out int p2, System.Text.StringBuilder p3);

        public delegate void HandleSignalHandler(uint p0);

        public delegate void HandleSignalHandler2(uint p0);

        public delegate void HandleSignalHandler3(uint p0);

        public delegate void TexImageHandler(uint p0, int p1, uint p2, bool p3, int p4, nint p5);

        public delegate void ViewportHandler(uint p0, int p1, int p2, int p3);

        public delegate void PtrPairHandler(uint p0, nint p1);

        public delegate int ProgramLocationHandler(uint p0, string p1);

        public delegate void FloatArrayHandler(int p0, int p1, bool p2, float[] p3);

        public delegate void FloatArrayHandler2(int p0, int p1, float[] p2);

        public delegate void Vec3Handler(int p0, float p1, float p2, float p3);

        public delegate void Vec2Handler(int p0, float p1, float p2);

        public delegate void FloatHandler(int p0, float p1);

        public delegate void IntPairHandler(int p0, int p1);

        public delegate void PrimitiveHandler(uint p0);

        public delegate void IntArrayHandler3(int p0, uint[] p1);

        public delegate void PrimitiveHandler2(uint p0);

        public delegate void IntArrayHandler4(int p0, uint[] p1);

        public delegate void TriHandler(uint p0, uint p1, uint p2);

        public delegate void PtrHandler(nint p0);

        public delegate void SignalHandler(uint p0);

        public delegate void IntArrayHandler5(int p0, uint[] p1);

        public delegate void IntArrayHandler(int p0, uint[] p1);

        public delegate void PairHandler3(uint p0, uint p1);

        public delegate void HandleHandler(uint p0);

        /// <summary>
        /// The out value is returned directly by UintOutCall; UlongOutHandler below does the same
        /// for a 64-bit result.
        /// </summary>
        public delegate void UintOutHandler(uint p0, uint p1, out uint p2);

        public delegate void UlongOutHandler(uint p0, uint p1, out ulong p2);

        public delegate void HandleHandler2(uint p0);

        public delegate void IntArrayHandler2(int p0, uint[] p1);

        public delegate void IntArrayHandler6(int p0, uint[] p1);

        public delegate void PairHandler2(uint p0, uint p1);

        public delegate void QuintHandler(uint p0, uint p1, uint p2, uint p3, int p4);

        public delegate uint QueryHandler(uint p0);

        public delegate void SevenArgHandler(uint p0, uint p1, int p2, bool p3, int p4, uint p5, uint p6);

        public delegate void TenArgHandler(int p0, int p1, int p2, int p3, int p4, int p5, int p6, int p7, uint p8, uint p9);

        #endregion

        /// <summary>
        /// Set only at the end of a Load pass in which every assignment finished without an
        /// exception; it makes later Load calls return at once.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Loaded by Load through b and checked by its wrapper, which throws with the shared
        /// message 302 while the field is null; the same holds for each field from here to signal,
        /// except ptrPair and ptr.
        /// </summary>
        private static GenArraysHandler? genArrays;

        private static BindPairHandler? bindPair;

        private static ProgramUniformHandler? programUniform;

        private static CopyPtrHandler? copyPtr;

        private static QuadPtrHandler? quadPtr;

        private static DeleteArraysHandler? deleteArrays;

        private static TriHandleHandler? triHandle;

        private static HandleQueryHandler? handleQuery;

        private static ShaderSourceHandler? shaderSource;

        private static HandleOnlyHandler? handleOnly;

        private static IntOutPairHandler? intOutPair;

        private static LogInfoHandler? logInfo;

        private static HandleStatusHandler? handleStatus;

        private static ErrorCodeHandler? errorCode;

        private static PairHandler? pairCall;

        private static HandleStatusHandler2? handleStatus2;

        private static IntOutHandler? intOut;

        private static LogBufferHandler? logBuffer;

        private static HandleSignalHandler? handleSignal;

        private static HandleSignalHandler2? handleSignal2;

        private static HandleSignalHandler3? handleSignal3;

        private static TexImageHandler? texImage;

        private static ViewportHandler? viewport;

        /// <summary>
        /// Optional; Load tries two names for it and leaves it null when neither resolves, which
        /// HasPtrPair reports.
        /// </summary>
        private static PtrPairHandler? ptrPair;

        private static ProgramLocationHandler? programLocation;

        private static FloatArrayHandler? floatArray;

        private static FloatArrayHandler2? floatArray2;

        private static Vec3Handler? vec3;

        private static Vec2Handler? vec2;

        private static FloatHandler? floatCall;

        private static IntPairHandler? intPair;

        private static PrimitiveHandler? primitive;

        private static IntArrayHandler3? intArray3;

        private static PrimitiveHandler2? primitive2;

        private static IntArrayHandler4? intArray4;

        private static TriHandler? tri;

        /// <summary>
        /// Optional; HasSignal reports whether this field, not signal, was resolved.
        /// </summary>
        private static PtrHandler? ptr;

        private static SignalHandler? signal;

        /// <summary>
        /// First of the six optional fields that HasPrimitives requires together; their wrappers
        /// throw with message 305.
        /// </summary>
        private static IntArrayHandler5? intArray5;

        private static IntArrayHandler? intArray;

        private static PairHandler3? pair3;

        private static HandleHandler? handle;

        private static UintOutHandler? uintOut;

        private static UlongOutHandler? ulongOut;

        /// <summary>
        /// Optional; tested by HasHandleCall before HandleCall3.
        /// </summary>
        private static HandleHandler2? handle2;

        /// <summary>
        /// intArray2, intArray6, pair2 and tenArg make up HasTriCalls, and quint and query are
        /// added on top of it for HasPairCalls.
        /// </summary>
        private static IntArrayHandler2? intArray2;

        private static IntArrayHandler6? intArray6;

        private static PairHandler2? pair2;

        private static QuintHandler? quint;

        private static QueryHandler? query;

        /// <summary>
        /// Optional; tested by HasQuint before SevenArgCall2.
        /// </summary>
        private static SevenArgHandler? sevenArg;

        private static TenArgHandler? tenArg;

        /// <summary>
        /// False both before Load and after a Load that threw, even if some fields were assigned
        /// before the exception.
        /// </summary>
        public static bool IsInitialized()
        {
            return GlLoader.initialized;
        }

        /// <summary>
        /// Resolves every delegate field in one pass and needs a current GL context, because
        /// LoadOptional starts from wglGetProcAddress.
        /// </summary>
        public static void Load()
        {
            // Once a pass has succeeded, later calls do nothing and keep the delegates already
            // loaded.
            if (!GlLoader.initialized)
            {
                try
                {
                    // The required group goes through b; every wrapper for these fields throws
                    // with message 302 when its field is still null.
                    GlLoader.genArrays = GlLoader.b<GenArraysHandler>(StringTable.CachedString245());
                    GlLoader.bindPair = GlLoader.b<BindPairHandler>(StringTable.CachedString246());
                    GlLoader.programUniform = GlLoader.b<ProgramUniformHandler>(StringTable.CachedString247());
                    GlLoader.copyPtr = GlLoader.b<CopyPtrHandler>(StringTable.CachedString248());
                    GlLoader.quadPtr = GlLoader.b<QuadPtrHandler>(StringTable.CachedString249());
                    GlLoader.deleteArrays = GlLoader.b<DeleteArraysHandler>(StringTable.CachedString250());
                    GlLoader.triHandle = GlLoader.b<TriHandleHandler>(StringTable.CachedString251());
                    GlLoader.handleQuery = GlLoader.b<HandleQueryHandler>(StringTable.CachedString252());
                    GlLoader.shaderSource = GlLoader.b<ShaderSourceHandler>(StringTable.CachedString253());
                    GlLoader.handleOnly = GlLoader.b<HandleOnlyHandler>(StringTable.CachedString254());
                    GlLoader.intOutPair = GlLoader.b<IntOutPairHandler>(StringTable.CachedString255());
                    GlLoader.logInfo = GlLoader.b<LogInfoHandler>(StringTable.CachedString256());
                    GlLoader.handleStatus = GlLoader.b<HandleStatusHandler>(StringTable.CachedString257());
                    GlLoader.errorCode = GlLoader.b<ErrorCodeHandler>(StringTable.CachedString258());
                    GlLoader.pairCall = GlLoader.b<PairHandler>(StringTable.CachedString259());
                    GlLoader.handleStatus2 = GlLoader.b<HandleStatusHandler2>(StringTable.CachedString260());
                    GlLoader.intOut = GlLoader.b<IntOutHandler>(StringTable.CachedString261());
                    GlLoader.logBuffer = GlLoader.b<LogBufferHandler>(StringTable.CachedString262());
                    GlLoader.handleSignal = GlLoader.b<HandleSignalHandler>(StringTable.CachedString263());
                    GlLoader.handleSignal2 = GlLoader.b<HandleSignalHandler2>(StringTable.CachedString264());
                    GlLoader.handleSignal3 = GlLoader.b<HandleSignalHandler3>(StringTable.CachedString265());
                    GlLoader.texImage = GlLoader.b<TexImageHandler>(StringTable.CachedString266());
                    GlLoader.viewport = GlLoader.b<ViewportHandler>(StringTable.CachedString267());
                    GlLoader.programLocation = GlLoader.b<ProgramLocationHandler>(StringTable.CachedString268());
                    GlLoader.floatArray = GlLoader.b<FloatArrayHandler>(StringTable.CachedString269());
                    GlLoader.floatArray2 = GlLoader.b<FloatArrayHandler2>(StringTable.CachedString270());
                    GlLoader.vec3 = GlLoader.b<Vec3Handler>(StringTable.CachedString271());
                    GlLoader.vec2 = GlLoader.b<Vec2Handler>(StringTable.CachedString272());
                    GlLoader.floatCall = GlLoader.b<FloatHandler>(StringTable.CachedString273());
                    GlLoader.intPair = GlLoader.b<IntPairHandler>(StringTable.CachedString274());
                    GlLoader.primitive = GlLoader.b<PrimitiveHandler>(StringTable.CachedString275());
                    GlLoader.intArray3 = GlLoader.b<IntArrayHandler3>(StringTable.CachedString276());
                    GlLoader.primitive2 = GlLoader.b<PrimitiveHandler2>(StringTable.CachedString277());
                    GlLoader.intArray4 = GlLoader.b<IntArrayHandler4>(StringTable.CachedString278());
                    GlLoader.tri = GlLoader.b<TriHandler>(StringTable.CachedString279());
                    GlLoader.signal = GlLoader.b<SignalHandler>(StringTable.CachedString280());
                    // From here on, missing entry points are allowed: LoadOptional returns null
                    // instead of failing. For ptrPair a second name is tried only when the first
                    // yields null.
                    GlLoader.ptrPair = GlLoader.LoadOptional<PtrPairHandler>(StringTable.CachedString281()) ?? GlLoader.LoadOptional<PtrPairHandler>(StringTable.CachedString282());
                    GlLoader.ptr = GlLoader.LoadOptional<PtrHandler>(StringTable.CachedString283());
                    GlLoader.intArray5 = GlLoader.LoadOptional<IntArrayHandler5>(StringTable.CachedString284());
                    GlLoader.intArray = GlLoader.LoadOptional<IntArrayHandler>(StringTable.CachedString285());
                    GlLoader.pair3 = GlLoader.LoadOptional<PairHandler3>(StringTable.CachedString286());
                    GlLoader.handle = GlLoader.LoadOptional<HandleHandler>(StringTable.CachedString287());
                    GlLoader.uintOut = GlLoader.LoadOptional<UintOutHandler>(StringTable.CachedString288());
                    GlLoader.ulongOut = GlLoader.LoadOptional<UlongOutHandler>(StringTable.CachedString289());
                    GlLoader.handle2 = GlLoader.LoadOptional<HandleHandler2>(StringTable.CachedString290());
                    GlLoader.intArray2 = GlLoader.LoadOptional<IntArrayHandler2>(StringTable.CachedString291());
                    GlLoader.intArray6 = GlLoader.LoadOptional<IntArrayHandler6>(StringTable.CachedString292());
                    GlLoader.pair2 = GlLoader.LoadOptional<PairHandler2>(StringTable.CachedString293());
                    GlLoader.quint = GlLoader.LoadOptional<QuintHandler>(StringTable.CachedString294());
                    GlLoader.query = GlLoader.LoadOptional<QueryHandler>(StringTable.CachedString295());
                    GlLoader.sevenArg = GlLoader.LoadOptional<SevenArgHandler>(StringTable.CachedString296());
                    GlLoader.tenArg = GlLoader.LoadOptional<TenArgHandler>(StringTable.CachedString297());
                    // Set last, so an exception anywhere above leaves the flag false and the next
                    // Load repeats every lookup; fields assigned before the exception stay set in
                    // the meantime.
                    GlLoader.initialized = true;
                }
                catch (Exception ex)
                {
                    // Rethrows with the original exception as InnerException and a message built
                    // from the table prefix followed by the inner message.
                    throw new Exception(StringTable.CachedString298() + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Resolves through wglGetProcAddress first, then falls back to the table-named module's
        /// export table; the result is a null delegate when neither gives a usable pointer.
        /// </summary>
        private static T? LoadOptional<T>(string name) where T : Delegate
        {
            nint proc = WglGetProcAddress(name);
            // wglGetProcAddress can return a sentinel instead of a pointer, so the same validity
            // test is used both before and after the fallback.
            if (IsInvalidProc(proc))
            {
                // A zero handle means that module is not loaded; the lookup is then skipped and
                // proc keeps its invalid value, so the method returns null.
                nint module = GetModuleHandle(StringTable.CachedString299());
                if (module != nint.Zero)
                {
                    proc = GetProcAddress(module, name);
                }
            }

            if (IsInvalidProc(proc))
            {
                return null;
            }

            // The delegate calls straight into the native pointer, which stays tied to the context
            // that was current when Load ran.
            return Marshal.GetDelegateForFunctionPointer<T>(proc);
        }

        /// <summary>
        /// Besides zero, some wglGetProcAddress implementations return 1, 2, 3 or -1 on failure;
        /// treating all five as missing keeps a bogus pointer from being wrapped.
        /// </summary>
        private static bool IsInvalidProc(nint proc)
        {
            return proc == nint.Zero || proc == new nint(1) || proc == new nint(2) || proc == new nint(3) || proc == new nint(-1);
        }

        /// <summary>
        /// The native side writes n names into buffers, so the array must hold at least n elements.
        /// </summary>
        public static void GenBuffers(int n, uint[] buffers)
        {
            if (genArrays == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            genArrays(n, buffers);
        }

        /// <summary>
        /// Forwards target and buffer unchanged to the delegate loaded into bindPair.
        /// </summary>
        public static void BindBuffer(uint target, uint buffer)
        {
            if (bindPair == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            bindPair(target, buffer);
        }

        /// <summary>
        /// Forwards to the programUniform field; size is a byte count, data points to unmanaged
        /// memory, and usage is a value such as StaticDraw or DynamicDraw.
        /// </summary>
        public static void BufferData(uint target, nint size, nint data, uint usage)
        {
            if (programUniform == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            programUniform(target, size, data, usage);
        }

        /// <summary>
        /// Passes four values straight to copyPtr; offset and size are native-sized integers and
        /// data is a raw pointer the caller keeps valid for the call.
        /// </summary>
        public static void CopyPtr(uint target, nint offset, nint size, nint data)
        {
            if (copyPtr == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            copyPtr(target, offset, size, data);
        }

        /// <summary>
        /// Same shape as CopyPtr but forwards to the separate quadPtr field.
        /// </summary>
        public static void QuadPtr(uint target, nint offset, nint size, nint data)
        {
            if (quadPtr == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            quadPtr(target, offset, size, data);
        }

        /// <summary>
        /// n must not exceed the length of vertexArrays, because the native side reads n names from
        /// it.
        /// </summary>
        public static void DeleteBuffers(int n, uint[] vertexArrays)
        {
            if (deleteArrays == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            deleteArrays(n, vertexArrays);
        }

        /// <summary>
        /// Forwards its three handles unchanged to the triHandle delegate.
        /// </summary>
        public static void TriHandle(uint target, uint fb, uint rb)
        {
            if (triHandle == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            triHandle(target, fb, rb);
        }

        /// <summary>
        /// Returns whatever uint the handleQuery delegate produces, without checking it.
        /// </summary>
        public static uint HandleQuery(uint status)
        {
            if (handleQuery == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            return handleQuery(status);
        }

        /// <summary>
        /// count is passed on as given, so it must agree with the lengths of varyings and
        /// locations.
        /// </summary>
        public static void ShaderSource(uint program, int count, string[] varyings, int[] locations)
        {
            if (shaderSource == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            shaderSource(program, count, varyings, locations);
        }

        public static void HandleOnly(uint program)
        {
            if (handleOnly == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            handleOnly(program);
        }

        /// <summary>
        /// The out value is written directly by the native call.
        /// </summary>
        public static void IntOutPair(uint program, uint pname, out int value)
        {
            if (intOutPair == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            intOutPair(program, pname, out value);
        }

        /// <summary>
        /// builder's capacity must be at least length; length2 receives the number of characters
        /// written.
        /// </summary>
        public static void LogInfo(uint shader, int length, out int length2, StringBuilder builder)
        {
            if (logInfo == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            logInfo(shader, length, out length2, builder);
        }

        public static void HandleStatus(uint program)
        {
            if (handleStatus == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            handleStatus(program);
        }

        /// <summary>
        /// Goes through the loaded delegate and so needs Load, whereas GetError calls the direct
        /// import and works without it.
        /// </summary>
        public static uint ErrorCode()
        {
            if (errorCode == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            return errorCode();
        }

        public static void PairCall(uint target, uint anyTf)
        {
            if (pairCall == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            pairCall(target, anyTf);
        }

        public static void HandleStatus2(uint primitiveMode)
        {
            if (handleStatus2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            handleStatus2(primitiveMode);
        }

        public static void IntOut(uint shader, uint pname, out int intPtr)
        {
            if (intOut == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            intOut(shader, pname, out intPtr);
        }

        /// <summary>
        /// Same buffer rules as LogInfo, using the separate logBuffer field.
        /// </summary>
        public static void LogBuffer(uint shader, int length, out int length2, StringBuilder builder)
        {
            if (logBuffer == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            logBuffer(shader, length, out length2, builder);
        }

        public static void HandleSignal(uint program)
        {
            if (handleSignal == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            handleSignal(program);
        }

        public static void HandleSignal2(uint program)
        {
            if (handleSignal2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            handleSignal2(program);
        }

        public static void HandleSignal3(uint format)
        {
            if (handleSignal3 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            handleSignal3(format);
        }

        /// <summary>
        /// Forwards all six arguments, including the pointer buffer, unchanged to the texImage
        /// delegate.
        /// </summary>
        public static void TexImage(uint tType, int levels, uint iFormat, bool bExact, int w, nint buffer)
        {
            if (texImage == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            texImage(tType, levels, iFormat, bExact, w, buffer);
        }

        /// <summary>
        /// Uses the run-time delegate in the viewport field; ViewportCall further down calls the
        /// direct glViewport import instead.
        /// </summary>
        public static void Viewport(uint cap, int index, int x, int y)
        {
            if (viewport == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            viewport(cap, index, x, y);
        }

        /// <summary>
        /// Calling this first lets callers skip PtrPair rather than catch the exception it throws
        /// when the entry point is missing.
        /// </summary>
        public static bool HasPtrPair()
        {
            return GlLoader.ptrPair != null;
        }

        /// <summary>
        /// Tests the ptr field, so it guards PtrCall; OCall2 uses signal, which is a required
        /// field.
        /// </summary>
        public static bool HasSignal()
        {
            return GlLoader.ptr != null;
        }

        /// <summary>
        /// Throws with its own message 303 when neither name tried in Load resolved.
        /// </summary>
        public static void PtrPair(uint tType, nint lpTexture)
        {
            if (ptrPair == null)
            {
                throw new InvalidOperationException(StringTable.CachedString303());
            }

            ptrPair(tType, lpTexture);
        }

        public static void PtrCall(nint lpHandle)
        {
            if (ptr == null)
            {
                throw new InvalidOperationException(StringTable.CachedString304());
            }

            ptr(lpHandle);
        }

        /// <summary>
        /// All six fields must be present; this guards IntArrayCall5, IntArrayCall6, PairCall3,
        /// HandleCall, UintOutCall and UlongOutCall, each of which throws with message 305
        /// otherwise.
        /// </summary>
        public static bool HasPrimitives()
        {
            return GlLoader.intArray5 != null && GlLoader.intArray != null && GlLoader.pair3 != null && GlLoader.handle != null && GlLoader.uintOut != null && GlLoader.ulongOut != null;
        }

        public static bool HasHandleCall()
        {
            return GlLoader.handle2 != null;
        }

        /// <summary>
        /// Guards DeleteTexturesCall, GenFramebuffers, BindFramebuffer and BlitFramebuffer, whose
        /// fields are exactly the four tested here.
        /// </summary>
        public static bool HasTriCalls()
        {
            return GlLoader.intArray2 != null && GlLoader.intArray6 != null && GlLoader.pair2 != null && GlLoader.tenArg != null;
        }

        /// <summary>
        /// Requires everything HasTriCalls does plus quint and query, so a true result also means
        /// HasTriCalls is true.
        /// </summary>
        public static bool HasPairCalls()
        {
            return GlLoader.HasTriCalls() && GlLoader.quint != null && GlLoader.query != null;
        }

        public static bool HasQuint()
        {
            return GlLoader.sevenArg != null;
        }

        public static void IntArrayCall5(int n, uint[] arrays)
        {
            if (intArray5 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString305());
            }

            intArray5(n, arrays);
        }

        public static void IntArrayCall6(int n, uint[] arrays)
        {
            if (intArray == null)
            {
                throw new InvalidOperationException(StringTable.CachedString305());
            }

            intArray(n, arrays);
        }

        public static void PairCall3(uint array, uint buffer)
        {
            if (pair3 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString305());
            }

            pair3(array, buffer);
        }

        public static void HandleCall(uint index)
        {
            if (handle == null)
            {
                throw new InvalidOperationException(StringTable.CachedString305());
            }

            handle(index);
        }

        /// <summary>
        /// Turns the native out parameter into a return value so callers need no local.
        /// </summary>
        public static uint UintOutCall(uint shader, uint pname)
        {
            if (uintOut == null)
            {
                throw new InvalidOperationException(StringTable.CachedString305());
            }

            uint i;
            uintOut(shader, pname, out i);
            return i;
        }

        /// <summary>
        /// As UintOutCall, but the native side writes a 64-bit value.
        /// </summary>
        public static ulong UlongOutCall(uint program, uint queryObjectParam)
        {
            if (ulongOut == null)
            {
                throw new InvalidOperationException(StringTable.CachedString305());
            }

            ulong i;
            ulongOut(program, queryObjectParam, out i);
            return i;
        }

        /// <summary>
        /// Returns the int from the native call unchanged, including any negative value it yields.
        /// </summary>
        public static int ProgramLocation(uint program, string name)
        {
            if (programLocation == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            return programLocation(program, name);
        }

        /// <summary>
        /// value must hold enough floats for count elements at that location.
        /// </summary>
        public static void FloatArrayCall(int locations, int count, bool transpose, float[] value)
        {
            if (floatArray == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            floatArray(locations, count, transpose, value);
        }

        public static void FloatArrayCall2(int locations, int count, float[] value)
        {
            if (floatArray2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            floatArray2(locations, count, value);
        }

        public static void Vec3Call(int locations, float v0, float v1, float v2)
        {
            if (vec3 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            vec3(locations, v0, v1, v2);
        }

        public static void Vec2Call(int locations, float v0, float v1)
        {
            if (vec2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            vec2(locations, v0, v1);
        }

        public static void FloatCall(int locations, float v0)
        {
            if (floatCall == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            floatCall(locations, v0);
        }

        public static void IntPairCall(int locations, int v0)
        {
            if (intPair == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            intPair(locations, v0);
        }

        public static void PrimitiveCall(uint shader)
        {
            if (primitive == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            primitive(shader);
        }

        /// <summary>
        /// Calls glEnable directly with mask as the capability, for example DepthTest or Blend; no
        /// Load is needed.
        /// </summary>
        public static void BeginPrimitive(uint mask)
        {
            GlEnable(mask);
        }

        /// <summary>
        /// Calls glDisable directly with the given capability.
        /// </summary>
        public static void EndPrimitive(uint cap)
        {
            GlDisable(cap);
        }

        /// <summary>
        /// Calls glBlendFunc directly; SrcAlpha with OneMinusSrcAlpha gives standard alpha
        /// blending.
        /// </summary>
        public static void PairCallE(uint src, uint dst)
        {
            GlBlendFunc(src, dst);
        }

        public static uint GetError()
        {
            return GlGetError();
        }

        /// <summary>
        /// Calls glGetFloatv directly; data must be long enough for the pname, for example 16
        /// floats for ProjectionMatrix.
        /// </summary>
        public static void FloatArrayCallA(uint pname, float[] data)
        {
            GlGetFloatv(pname, data);
        }

        public static bool IsEnabled(uint cap)
        {
            return GlIsEnabled(cap) != 0;
        }

        /// <summary>
        /// Converts to a 1 or 0 byte to match the one-byte GLboolean parameter of the import.
        /// </summary>
        public static void SetDepthMask(bool flag)
        {
            GlDepthMask(flag ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Each channel gets the same bool-to-byte conversion as SetDepthMask.
        /// </summary>
        public static void SetColorMask(bool r, bool g, bool b, bool a)
        {
            GlColorMask(r ? (byte)1 : (byte)0, g ? (byte)1 : (byte)0, b ? (byte)1 : (byte)0, a ? (byte)1 : (byte)0);
        }

        public static void PolygonModeCall(uint face, uint mode)
        {
            GlPolygonMode(face, mode);
        }

        public static void DepthFuncCall(uint mode)
        {
            GlDepthFunc(mode);
        }

        public static void FlushCall()
        {
            GlFlush();
        }

        public static void FinishCall()
        {
            GlFinish();
        }

        /// <summary>
        /// Calls the direct glViewport import, so it works without Load.
        /// </summary>
        public static void ViewportCall(int x, int y, int width, int height)
        {
            GlViewport(x, y, width, height);
        }

        /// <summary>
        /// textures must hold at least n elements for the generated names.
        /// </summary>
        public static void GenTexturesCall(int n, uint[] textures)
        {
            GlGenTextures(n, textures);
        }

        public static void BindTextureCall(uint target, uint buffer)
        {
            GlBindTexture(target, buffer);
        }

        /// <summary>
        /// Optional entry point with its own message 306; check HasHandleCall first.
        /// </summary>
        public static void HandleCall3(uint array)
        {
            if (handle2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString306());
            }

            handle2(array);
        }

        /// <summary>
        /// Uses the optional intArray2 delegate and throws with message 307 when it is missing,
        /// while DeleteTextures below calls the direct import.
        /// </summary>
        public static void DeleteTexturesCall(int n, uint[] arrays)
        {
            if (intArray2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString307());
            }

            intArray2(n, arrays);
        }

        /// <summary>
        /// Part of the HasTriCalls set; fbs must hold at least n elements.
        /// </summary>
        public static void GenFramebuffers(int n, uint[] fbs)
        {
            if (intArray6 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString308());
            }

            intArray6(n, fbs);
        }

        /// <summary>
        /// Throws with message 309 when the optional pair2 delegate is missing.
        /// </summary>
        public static void BindFramebuffer(uint target, uint v0)
        {
            if (pair2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString309());
            }

            pair2(target, v0);
        }

        /// <summary>
        /// Needs HasPairCalls; throws with message 310 when quint is missing.
        /// </summary>
        public static void FramebufferTexture2D(uint target, uint attachment, uint textarget, uint texture, int level)
        {
            if (quint == null)
            {
                throw new InvalidOperationException(StringTable.CachedString310());
            }

            quint(target, attachment, textarget, texture, level);
        }

        /// <summary>
        /// Returns the native status unchanged; a complete framebuffer reports FramebufferComplete
        /// (36053).
        /// </summary>
        public static uint CheckFramebufferStatus(uint target)
        {
            if (query == null)
            {
                throw new InvalidOperationException(StringTable.CachedString311());
            }

            return query(target);
        }

        /// <summary>
        /// Throws with message 312 unless HasQuint is true.
        /// </summary>
        public static void SevenArgCall2(uint tType, uint levels, int iFormat, bool bExact, int utIndex, uint format, uint type)
        {
            if (sevenArg == null)
            {
                throw new InvalidOperationException(StringTable.CachedString312());
            }

            sevenArg(tType, levels, iFormat, bExact, utIndex, format, type);
        }

        /// <summary>
        /// Covered by HasTriCalls; mask is a bit set such as ColorBufferBit, and filter a value
        /// such as Nearest.
        /// </summary>
        public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, uint mask, uint filter)
        {
            if (tenArg == null)
            {
                throw new InvalidOperationException(StringTable.CachedString313());
            }

            tenArg(srcX0, srcY0, srcX1, srcY1, dstX0, dstY0, dstX1, dstY1, mask, filter);
        }

        /// <summary>
        /// Direct import; pixels may be zero to allocate the level without uploading data.
        /// </summary>
        public static void TexImage2D(uint target, int level, int internalFormat, int width, int height, int border, uint format,
            uint type, nint pixels)
        {
            GlTexImage2D(target, level, internalFormat, width, height, border, format, type, pixels);
        }

        public static void TexParameter(uint target, uint pname, int value)
        {
            GlTexParameteri(target, pname, value);
        }

        /// <summary>
        /// Arguments are passed by position to target, level, xOffset, yOffset, x, y, width,
        /// height, so iFormat and w act as the offsets, width and h as the source corner, and sx
        /// and sy as the size.
        /// </summary>
        public static void CopyTexSubImage2D(uint tType, int levels, int iFormat, int w, int width, int h, int sx, int sy)
        {
            GlCopyTexSubImage2D(tType, levels, iFormat, w, width, h, sx, sy);
        }

        public static void DeleteTextures(int n, uint[] buffers)
        {
            GlDeleteTextures(n, buffers);
        }

        /// <summary>
        /// By position, w is the width and width is the height given to glReadPixels; pixelPtr must
        /// have room for that many pixels in the given format.
        /// </summary>
        public static void ReadPixels(int srcX0, int srcY0, int w, int width, uint format, uint type, nint pixelPtr)
        {
            GlReadPixels(srcX0, srcY0, w, width, format, type, pixelPtr);
        }

        public static void GetTexImage(uint texTarget, int levels, uint format, uint type, nint buffer)
        {
            GlGetTexImage(texTarget, levels, format, type, buffer);
        }

        public static void ReadBuffer(uint texIndex)
        {
            GlReadBuffer(texIndex);
        }

        public static void DrawBuffer(uint texture)
        {
            GlDrawBuffer(texture);
        }

        /// <summary>
        /// Only for pnames that yield one value, because the import writes to a single int.
        /// </summary>
        public static int GetInteger(uint pname)
        {
            int num;
            GlGetInteger(pname, out num);
            return num;
        }

        /// <summary>
        /// The array is fixed at four elements, so pname must yield at most four values;
        /// ViewportRect fills it with x, y, width, height.
        /// </summary>
        public static int[] GetIntegerv(uint pname)
        {
            int[] array = new int[4];
            GlGetIntegerv(pname, array);
            return array;
        }

        public static void ClearColor(float p0, float p1, float p2, float p3)
        {
            GlClearColor(p0, p1, p2, p3);
        }

        public static void ClearDepth(double depth)
        {
            GlClearDepth(depth);
        }

        public static void Clear(uint mask)
        {
            GlClear(mask);
        }

        /// <summary>
        /// Required field, so a missing entry point surfaces as the shared message 302 and not as
        /// an optional-feature message.
        /// </summary>
        public static void DeleteFramebuffers(int n, uint[] fbs)
        {
            if (intArray3 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            intArray3(n, fbs);
        }

        public static void OCall(uint fb)
        {
            if (primitive2 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            primitive2(fb);
        }

        public static void IntArrayCallf(int n, uint[] rbs)
        {
            if (intArray4 == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            intArray4(n, rbs);
        }

        public static void TriCallA(uint target, uint rb, uint rb2)
        {
            if (tri == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            tri(target, rb, rb2);
        }

        /// <summary>
        /// Uses the required signal field; HasSignal does not test it.
        /// </summary>
        public static void OCall2(uint rb)
        {
            if (signal == null)
            {
                throw new InvalidOperationException(StringTable.CachedString302());
            }

            signal(rb);
        }

        /// <summary>
        /// A zero pointer means glGetString returned no string, for example with no current
        /// context; then, and when the conversion yields null, the table fallback text is returned.
        /// The native text is copied into a managed string and is not freed here.
        /// </summary>
        public static string GetVendor()
        {
            nint intPtr = glGetString(Vendor);
            if (intPtr != nint.Zero)
            {
                return Marshal.PtrToStringAnsi(intPtr) ?? StringTable.CachedString314();
            }
            return StringTable.CachedString314();
        }

        public static string GetRenderer()
        {
            nint intPtr = glGetString(Renderer);
            if (intPtr != nint.Zero)
            {
                return Marshal.PtrToStringAnsi(intPtr) ?? StringTable.CachedString314();
            }
            return StringTable.CachedString314();
        }

        public static string GetVersion()
        {
            nint intPtr = glGetString(Version);
            if (intPtr != nint.Zero)
            {
                return Marshal.PtrToStringAnsi(intPtr) ?? StringTable.CachedString314();
            }
            return StringTable.CachedString314();
        }

        /// <summary>
        /// Reports whether the context version is 4.3 or newer; for example major 4 and minor 6
        /// gives true, 4.2 gives false and 5.0 gives true.
        /// </summary>
        public static bool IsVersionAtLeast()
        {
            string text = GetVersion();
            // GetVersion returns exactly this text when no version string was available, so that
            // case is answered with false before any parsing.
            if (text == StringTable.CachedString314())
            {
                return false;
            }

            return TryParseVersion(text, out var major, out var minor) && (major > 4 || (major == 4 && minor >= 3));
        }

        /// <summary>
        /// Parses major and minor numbers out of a version string using a pattern from the string
        /// table.
        /// </summary>
        public static bool TryParseVersion(string? versionText, out int majorVersion, out int minorVersion)
        {
            // Both outputs are zeroed first, so each false return starts from 0 and 0.
            majorVersion = 0;
            minorVersion = 0;
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            // The pattern must provide two capture groups, with group 1 read as the major and
            // group 2 as the minor version.
            Match match = Regex.Match(versionText, StringTable.CachedString315());
            if (!match.Success)
            {
                return false;
            }

            // The && short-circuits, so when the major parse fails the minor is not attempted and
            // stays 0; on a false result majorVersion may still hold a parsed number.
            return int.TryParse(match.Groups[1].Value, out majorVersion) && int.TryParse(match.Groups[2].Value, out minorVersion);
        }
    }
}
