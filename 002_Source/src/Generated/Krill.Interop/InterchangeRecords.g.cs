namespace Licensing;

internal struct NativeSurfaceInfo
{
    public unsafe void* Data;
    public uint Width;
    public uint Height;
    public uint Format;
    public ulong Cookie;
}

internal enum EngineStatus : uint
{
    Ok = 0,
    Pending = 1,
    InvalidArgument = 2,
    NotReady = 3,
    OutOfMemory = 4,
    DeviceLost = 5,
    Unsupported = 6,
    Poisoned = 7,
}

internal enum DebugSurfaceKind
{
    Color = 0,
    Depth = 1,
    RhinoDepth = 2,
    Shadow = 3,
    Overlay = 4,
}

internal enum RingSlotState : uint
{
    Free = 0,
    Queued = 1,
    Rendering = 2,
    Presented = 3,
}

internal enum PickState : uint
{
    Idle = 0,
    Pending = 1,
    Ready = 2,
}

internal enum SurfaceKind
{
    None = 0,
    Shared = 1,
    Depth = 2,
    RetiredShared = 3,
}
