/*
 * Two plain data holders: one bundles the tunable settings for building a triangle mesh from
 * splats through a voxel grid, the other carries the finished mesh with its grid sizing, counters
 * and per-stage timings.
 */
using System;
using System.Text.Json;

namespace Krill.Rendering.Relight;

public sealed class KrillRelightProxyOptions
{
    public float AlphaMin = 0.3f;
    public int TargetResolution = 384;
    public long   MaxTotalVoxels = 96_000_000;
    public float  IsoRel = 0.5f;
    public float  BlurSigmaVoxels = 1.0f;
    public bool   Erode = true;
    public float  ErosionSigmaMultiplier = 2.0f;
    public float  ErosionMinVoxels = 1.0f;
    public int    MinComponentTriangles = 100;
    public float  ComponentFraction = 0.001f;
}

public sealed class KrillRelightProxyResult
{
    public bool Success;
    public string Error;

    public int SplatsTotal, SplatsUsed;
    public int GridDimX, GridDimY, GridDimZ;
    public float VoxelSize;
    public float IsoAbsolute;
    public float SigmaMedian;
    public float ErosionDistance;

    /// <summary>
    /// Positions are packed xyz triples and Indices triangle triples, so both counts divide by
    /// three; the empty defaults give zero.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;
    public float[] Positions = Array.Empty<float>();   // xyz
    public uint[] Indices = Array.Empty<uint>();
    /// <summary>
    /// Both bounds start as three zeros and read as the origin until filled in.
    /// </summary>
    public float[] LocalAabbMin = new float[3];
    public float[] LocalAabbMax = new float[3];

    public int RawTriangles;
    public int DroppedComponentTriangles;
    public double DepositMs, BlurMs, ErodeMs, MarchMs, ComponentsMs;
    public double TotalMs;
}
