/*
 * Records one scene and a sequence of chosen frames for export. After StartRecording, CaptureScene
 * copies the scene descriptor and its eight buffers. Each CaptureFrame copies a frame's header,
 * metadata and four buffers into a pending list together with its camera position. SetSnapTarget
 * sets the name and a target point for the next frame, and CommitNearestFrame moves one pending
 * frame into the recorded frames and clears the rest. BuildFile packages the scene and frames as a
 * SceneFile; the lists, scene and target fields are changed only under one lock.
 */
using App.Resources;
using Clipping;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GeometryFrameInput = Licensing.SceneRenderParams;
using H = Krill.Packed.ViewState;
using KrillStatus = Krill.Packed.RenderState;
using SurfaceFrame = Licensing.NativeSurfaceInfo;

namespace App.Mathematics;

internal static class SceneRecorder
{
    private static readonly Object sync = new();
    private static SceneData? scene;
    private static String targetName = String.Empty;
    /// <summary>
    /// pending holds frames captured since the last target change or commit; frames holds the
    /// committed ones in commit order.
    /// </summary>
    private static readonly List<PendingFrame> pending = new();
    private static readonly List<FrameRecord> frames = new();
    private static Boolean snapToTarget;
    private static Double targetX;
    private static Double targetY;
    private static Double targetZ;

    /// <summary>
    /// The capture methods check this and ignore their input when it is false.
    /// </summary>
    public static Boolean IsRecording { get; private set; }

    /// <summary>
    /// Clears the scene, the frames, the pending frames and the target so a new recording starts
    /// empty.
    /// </summary>
    public static void StartRecording()
    {
        lock (sync)
        {
            scene = null;
            targetName = string.Empty;
            snapToTarget = false;
            pending.Clear();
            frames.Clear();
            IsRecording = true;
        }
    }

    /// <summary>
    /// Stops capture and drops the pending frames and the target, but keeps the scene and committed
    /// frames so BuildFile can still run afterwards.
    /// </summary>
    public static void StopRecording()
    {
        lock (sync)
        {
            IsRecording = false;
            targetName = string.Empty;
            snapToTarget = false;
            pending.Clear();
        }
    }

    public static Boolean HasScene
    {
        get
        {
            lock (sync)
            {
                return scene is not null;
            }
        }
    }

    public static Int32 FrameCount
    {
        get
        {
            lock (sync)
            {
                return frames.Count;
            }
        }
    }

    /// <summary>
    /// Clearing pending means the next commit chooses only among frames captured after this target
    /// was set.
    /// </summary>
    public static void SetSnapTarget(String? name, Double x, Double y, Double z, Boolean snap)
    {
        lock (sync)
        {
            targetName = name ?? string.Empty;
            targetX = x;
            targetY = y;
            targetZ = z;
            snapToTarget = snap;
            pending.Clear();
        }
    }

    /// <summary>
    /// Returns false when nothing is pending. Without snapping it takes the most recently captured
    /// frame. With snapping it compares squared distances to the target, and because ties use
    /// &lt;=, the later candidate wins. Example: with target (0,0,0), pending positions (1,0,0) and
    /// (0,2,0) give 1 and 4, so the first is kept.
    /// </summary>
    public static Boolean CommitNearestFrame()
    {
        lock (sync)
        {
            if (pending.Count == 0)
                return false;

            var nearest = pending[^1];
            if (snapToTarget)
            {
                var best = Double.MaxValue;
                foreach (var candidate in pending)
                {
                    var dx = candidate.X - targetX;
                    var dy = candidate.Y - targetY;
                    var dz = candidate.Z - targetZ;
                    var distance = dx * dx + dy * dy + dz * dz;
                    if (distance <= best)
                    {
                        best = distance;
                        nearest = candidate;
                    }
                }
            }

            // The committed frame takes the current target name; the target itself stays set for
            // later commits.
            nearest.Frame.Name = targetName;
            frames.Add(nearest.Frame);
            pending.Clear();
            return true;
        }
    }

    /// <summary>
    /// All copying happens before the lock, so the lock is held only to swap in the new scene; a
    /// later call replaces any earlier scene.
    /// </summary>
    public static void CaptureScene(in KrillStatus sceneDesc)
    {
        if (!IsRecording)
            return;

        // The descriptor is stored as the raw bytes of the struct, and the eight buffers are
        // tagged ChunkMode.Zero to Seven in a fixed order.
        var captured = new SceneData()
        {
            Descriptor = ToBytes<KrillStatus>(in sceneDesc),
            Buffers = new(8)
            {
                CopyBuffer(ChunkMode.Zero, in sceneDesc.PackedSplats),
                CopyBuffer(ChunkMode.One, in sceneDesc.ShCoefficients),
                CopyBuffer(ChunkMode.Two, in sceneDesc.ObjectRecords),
                CopyBuffer(ChunkMode.Three, in sceneDesc.SceneDescs),
                CopyBuffer(ChunkMode.Four, in sceneDesc.ChunkHeaders),
                CopyBuffer(ChunkMode.Five, in sceneDesc.ChunkDescriptors),
                CopyBuffer(ChunkMode.Six, in sceneDesc.ChunkTags),
                CopyBuffer(ChunkMode.Seven, in sceneDesc.ChunkRefs),
            },
        };
        lock (sync)
        {
            scene = captured;
        }
    }

    public static unsafe void CaptureFrame(in H frameInput, in GeometryFrameInput sceneFrameInput)
    {
        if (!IsRecording)
            return;

        // The frame's name stays empty until CommitNearestFrame assigns the target name.
        var frame = new FrameRecord()
        {
            Header = ToBytes<H>(in frameInput),
            Metadata = ToBytes<GeometryFrameInput>(in sceneFrameInput),
            Buffers = new(4)
            {
                CopyBuffer(ChunkMode.Ext0, in frameInput.ChunkRecords),
                CopyBuffer(ChunkMode.Ext1, in frameInput.ChunkBlocks),
                CopyBuffer(ChunkMode.Ext2, in frameInput.ChunkMetas),
                CopyBuffer(ChunkMode.Ext3, in frameInput.ChunkKeys),
            },
        };
        {
            // Takes a local copy so the camera position can be addressed, then reads three
            // consecutive Double values starting at CameraPosition.X as x, y and z.
            var copy = sceneFrameInput;
            var position = &copy.CameraPosition.X;
            Double x = *position;
            Double y = position[1];
            Double z = position[2];
            // Each captured frame is appended to pending until a commit or a new target clears the
            // list.
            lock (sync)
            {
                pending.Add(new PendingFrame{Frame = frame, X = x, Y = y, Z = z});
            }
        }
    }

    /// <summary>
    /// Throws unless a scene exists and at least one frame has been committed. The header records
    /// version 1, which Load requires, and the current byte sizes of the captured structs. The
    /// frame list is copied, so later commits don't change the returned file, but the scene object
    /// is shared with the recorder.
    /// </summary>
    public static SceneFile BuildFile(String? label, UInt64 timestamp, UInt32 flags)
    {
        lock (sync)
        {
            if (scene == null)
                throw new InvalidOperationException(StringTable.ML());

            if (frames.Count == 0)
                throw new InvalidOperationException(StringTable.Ml());

            return new()
            {
                Header = new()
                {
                    Version = 1,
                    SectionCount = 10,
                    SceneDescSize = (UInt32)Unsafe.SizeOf<KrillStatus>(),
                    FrameDescSize = (UInt32)Unsafe.SizeOf<H>(),
                    SceneFrameSize = (UInt32)Unsafe.SizeOf<GeometryFrameInput>(),
                    ChannelSize = (UInt32)Unsafe.SizeOf<ChunkCounts>(),
                    ViewSize = (UInt32)Unsafe.SizeOf<SurfaceFrame>(),
                    Timestamp = timestamp,
                    Flags = flags,
                    Label = label ?? string.Empty
                },
                Scene = scene,
                Frames = new(frames)
            };
        }
    }

    /// <summary>
    /// Copies Width × Height bytes from the native pointer into a managed array. The product is
    /// computed in Int64 so two UInt32 values can't overflow, and anything above Int32.MaxValue
    /// throws; 65536 × 65536 is one such case. A null pointer or a zero size gives an empty array.
    /// ByteCount comes from Cookie, not from the copied length.
    /// </summary>
    private static unsafe BufferRecord CopyBuffer(ChunkMode kind, in SurfaceFrame view)
    {
        var deviceLocalBytes = (Int64) view.Width * view.Height;
        if (deviceLocalBytes > 2147483647L)
            throw new InvalidOperationException($"{StringTable.MM()}{kind}{StringTable.CachedString805()}{deviceLocalBytes}{StringTable.Mm()}{StringTable.MN()}");

        var array = view.Data != null && deviceLocalBytes > 0 ? new ReadOnlySpan<Byte>(view.Data, (Int32) deviceLocalBytes).ToArray() : Array.Empty<Byte>();
        return new BufferRecord()
        {
            Kind = kind,
            Width = view.Width,
            Height = view.Height,
            ByteCount = view.Cookie,
            Data = array
        };
    }

    /// <summary>
    /// Copies the struct's in-memory bytes, including any padding, into a new array.
    /// </summary>
    private static Byte[] ToBytes<T>(in T value) where T : unmanaged =>
        MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in value), 1)).ToArray();

    /// <summary>
    /// Pairs a captured frame with the camera position that CommitNearestFrame measures against the
    /// target.
    /// </summary>
    private sealed class PendingFrame
    {
        public FrameRecord Frame { get; set; } = null!;

        public Double X { get; set; }

        public Double Y { get; set; }

        public Double Z { get; set; }
    }
}
