using Krill.Packed;
using Licensing;

namespace Clipping
{
    /// <summary>Hands scene uploads and frame submits to the engine.</summary>
    internal sealed unsafe class RenderBackend
    {
        internal EngineStatus Submit(ref RenderState scene)
        {
            if (!IdleDispatcher.IsEngineReady())
                return EngineStatus.NotReady;
            fixed (RenderState* state = &scene)
                return (EngineStatus)NativeMethods.EngineUploadPhase3Scene(IdleDispatcher.Engine(), state);
        }

        internal EngineStatus Submit(ref ViewState frame)
        {
            if (!IdleDispatcher.IsEngineReady())
                return EngineStatus.NotReady;
            fixed (ViewState* view = &frame)
                return (EngineStatus)NativeMethods.EngineSubmitPhase3Frame(IdleDispatcher.Engine(), view);
        }
    }
}
