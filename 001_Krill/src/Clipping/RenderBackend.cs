using Krill.Packed;
using Licensing;

namespace Clipping
{
    /// <summary>Hands scene uploads and frame submits to the engine.</summary>
    internal sealed unsafe class RenderBackend
    {
        internal FrameCacheState Submit(ref RenderState scene)
        {
            if (!IdleDispatcher.A())
                return FrameCacheState.NotReady;
            fixed (RenderState* state = &scene)
                return (FrameCacheState)NativeMethods.EngineUploadPhase3Scene(IdleDispatcher.Engine(), state);
        }

        internal FrameCacheState Submit(ref ViewState frame)
        {
            if (!IdleDispatcher.A())
                return FrameCacheState.NotReady;
            fixed (ViewState* view = &frame)
                return (FrameCacheState)NativeMethods.EngineSubmitPhase3Frame(IdleDispatcher.Engine(), view);
        }
    }

    /// <summary>An engine answer as the scene cache reads it (same values as <see cref="EngineStatus"/>).</summary>
    internal enum FrameCacheState : uint
    {
        Success = EngineStatus.Ok,
        NotReady = EngineStatus.NotReady,
    }
}
