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

internal struct EngineOptions
{
    public ulong GpuBudgetBytes;
    public uint Flags;
    public uint Reserved;
}

internal struct CreateOutput
{
    public uint AbiVersion;
    public uint Flags;
    public ulong EngineId;
}

internal struct LastErrorInfo
{
    public uint Status;
    public uint MessageLength;
    public ulong FrameKey;
}

internal struct DebugFrameParams
{
    public ulong FrameKey;
    public uint Width;
    public uint Height;
    public uint Flags;
    public uint Reserved;
}

internal struct DummyFrameResult
{
    public ulong FrameKey;
    public uint FramesSubmitted;
    public uint Reserved;
}

internal struct SurfaceExtent
{
    public uint Width;
    public uint Height;
}

internal struct SlotInfo
{
    public uint Slot;
    public RingSlotState State;
    public uint Width;
    public uint Height;
    public ulong Handle;
    public ulong FrameKey;
}

internal struct DepthSurfaceInfo
{
    public uint Slot;
    public uint Width;
    public uint Height;
    public uint Format;
    public ulong Handle;
}

internal struct RenderResult
{
    public ulong FrameKey;
    public ulong SceneKey;
    public uint SplatCount;
    public uint VisibleCount;
    public uint SelectedCount;
    public uint ObjectCount;
    public uint FramesSubmitted;
    public uint Flags;
}

internal struct SceneRenderParams
{
    public ulong FrameKey;
    public ulong PickRequest;
    public uint ViewIndex;
    public uint PassIndex;
    public uint Flags;
    public uint Width;
    public uint Height;
    public uint PickKind;
    public int PickX;
    public int PickY;
    public unsafe fixed float WorldToCamera[16];
    public unsafe fixed float CameraToClip[16];
    public System.Numerics.Vector3 CameraPosition;
    public System.Numerics.Vector3 CameraForward;
}

internal struct RayPickResult
{
    public ulong RequestId;
    public ulong FrameKey;
    public uint Kind;
    public uint Hit;
    public uint ObjectIndex;
    public uint SplatIndex;
    public float Depth;
    public System.Numerics.Vector3 Position;
}

internal struct D3dTargetDesc
{
    public nint Hwnd;
    public int Width;
    public int Height;
    public uint Format;
    public uint Flags;
    public uint Shared;
    public uint Reserved;
    public nint SharedHandle;
}

internal struct D3dTargetInfo
{
    public int Width;
    public int Height;
    public uint Format;
    public uint Flags;
    public nint SharedHandle;
}
