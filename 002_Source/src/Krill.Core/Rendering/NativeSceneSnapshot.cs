/*
 * Immutable holder for one packed scene, tagged with a generation number. It carries the packed
 * splats, object descriptors, scene bounds as Vector3, optional SH bytes and per-object ranges.
 * The constructor stores the arrays and lists as passed, without copying them.
 */
using System.Collections.Generic;
using System.Numerics;
using Krill.Data;

namespace Krill.Rendering;

public readonly struct NativeSceneSnapshot
{
    public NativeSceneSnapshot(
        ulong generation,
        PackedSplatData[]? packedSplats,
        IReadOnlyList<ObjectDescriptor>? objectDescriptors,
        Vector3 posMin,
        Vector3 posMax,
        Vector3 scaleMin,
        Vector3 scaleMax,
        byte[]? shRest = null,
        IReadOnlyList<SplatQuantRange?>? objectRanges = null)
    {
        Generation = generation;
        PackedSplats = packedSplats;
        ObjectDescriptors = objectDescriptors;
        PosMin = posMin;
        PosMax = posMax;
        ScaleMin = scaleMin;
        ScaleMax = scaleMax;
        ShRest = shRest;
        ObjectRanges = objectRanges;
    }

    public ulong Generation { get; }
    public PackedSplatData[]? PackedSplats { get; }
    public IReadOnlyList<ObjectDescriptor>? ObjectDescriptors { get; }
    public Vector3 PosMin { get; }
    public Vector3 PosMax { get; }
    public Vector3 ScaleMin { get; }
    public Vector3 ScaleMax { get; }
    /// <summary>Optional merged SH payload.</summary>
    public byte[]? ShRest { get; }
    /// <summary>Per object (descriptor order), the range its positions and scales were packed against; null = the scene range.</summary>
    public IReadOnlyList<SplatQuantRange?>? ObjectRanges { get; }
    /// <summary>
    /// Null packed data counts as zero splats.
    /// </summary>
    public int SplatCount => PackedSplats?.Length ?? 0;
    /// <summary>
    /// Null descriptors count as zero objects.
    /// </summary>
    public int ObjectCount => ObjectDescriptors?.Count ?? 0;
}
