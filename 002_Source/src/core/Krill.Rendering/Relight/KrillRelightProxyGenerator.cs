using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Krill.Data;
using Licensing;

namespace Krill.Rendering.Relight;

/// <summary>
/// Generates a triangle proxy mesh that bounds the splat scene for relight.
/// Pipeline: opacity filter → dense voxel grid deposit → separable blur → optional erosion →
/// marching cubes → removal of small connected components.
/// </summary>
public static class KrillRelightProxyGenerator
{
    [ThreadStatic] private static float[]? s_LineBuffer;

    public static KrillRelightProxyResult Generate(
        SplatData[] splats, int leafCount, KrillRelightProxyOptions? options = null,
        CancellationToken cancellation = default)
    {
        options ??= new KrillRelightProxyOptions();
        var result = new KrillRelightProxyResult();
        var total = Stopwatch.StartNew();
        try
        {
            if (splats == null || splats.Length == 0) { result.Error = "no splats"; return result; }
            int total_ = leafCount > 0 && leafCount <= splats.Length ? leafCount : splats.Length;
            result.SplatsTotal = total_;

            // ---------------------------------------------------------------
            // 1. Filter (by opacity) and compute the visible bounding box.
            // ---------------------------------------------------------------
            int usedCount = 0;
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < total_; ++i)
            {
                var s = splats[i];
                if (s.Opacity < options.AlphaMin) continue;
                ++usedCount;
                float x = s.PositionX, y = s.PositionY, z = s.PositionZ;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (z < minZ) minZ = z;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
                if (z > maxZ) maxZ = z;
            }
            result.SplatsUsed = usedCount;
            if (usedCount < 16)
            {
                result.Error = $"only {usedCount} splats above alpha {options.AlphaMin}";
                return result;
            }

            // The median splat scale drives the erosion distance below. Scales are stored as
            // logarithms; each splat contributes its middle axis.
            var sigmaCache = new float[usedCount];
            int sigmaN = 0;
            for (int i = 0; i < total_; ++i)
            {
                var s = splats[i];
                if (s.Opacity < options.AlphaMin) continue;
                float sx = s.ScaleX, sy = s.ScaleY, sz = s.ScaleZ;
                float middle = sx > sy
                    ? (sy > sz ? sy : (sx > sz ? sz : sx))
                    : (sx > sz ? sx : (sy > sz ? sz : sy));
                sigmaCache[sigmaN++] = MathF.Exp(middle);
            }
            Array.Sort(sigmaCache);
            result.SigmaMedian = sigmaCache[usedCount / 2];

            cancellation.ThrowIfCancellationRequested();

            // ---------------------------------------------------------------
            // 2. Pad the bbox by 2% per axis so the surface does not touch the grid boundary.
            // ---------------------------------------------------------------
            float padX = (maxX - minX) * 0.02f;
            float padY = (maxY - minY) * 0.02f;
            float padZ = (maxZ - minZ) * 0.02f;
            float originX = minX - padX;
            float originY = minY - padY;
            float originZ = minZ - padZ;
            float spanX = (maxX + padX) - originX;
            float spanY = (maxY + padY) - originY;
            float spanZ = (maxZ + padZ) - originZ;
            float maxSpan = MathF.Max(spanX, MathF.Max(spanY, spanZ));
            if (maxSpan <= 0f) { result.Error = "degenerate scene bbox"; return result; }

            // ---------------------------------------------------------------
            // 3. Pick voxel resolution. TargetResolution is the longest axis count; shrink it
            //    until the total voxel count stays under budget (or the resolution reaches 32).
            // ---------------------------------------------------------------
            int localRes = Math.Max(16, options.TargetResolution);
            int dimX, dimY, dimZ;
            float voxel;
            while (true)
            {
                voxel = maxSpan / localRes;
                dimX = Math.Max((int)(spanX / voxel) + 2, 2);
                dimY = Math.Max((int)(spanY / voxel) + 2, 2);
                dimZ = Math.Max((int)(spanZ / voxel) + 2, 2);
                long totalVox = (long)dimX * dimY * dimZ;
                if (totalVox <= options.MaxTotalVoxels || localRes <= 32) break;
                localRes = (int)(localRes * 0.85);
            }
            result.GridDimX = dimX; result.GridDimY = dimY; result.GridDimZ = dimZ;
            result.VoxelSize = voxel;

            // ---------------------------------------------------------------
            // 4. Footprint-deposit into the dense float grid. Each splat distributes
            //    opacity into the 2×2×2 voxel cell containing it (trilinear-style weights)
            //    so small splats still leave a footprint near grid resolution.
            // ---------------------------------------------------------------
            long gridCount = (long)dimX * dimY * dimZ;
            float[] grid = new float[gridCount];
            int strideY = dimY * dimZ;
            int strideZ = dimZ;

            var depositWatch = Stopwatch.StartNew();
            float invVoxel = 1f / voxel;
            for (int i = 0; i < total_; ++i)
            {
                float op = splats[i].Opacity;
                if (op < options.AlphaMin) continue;
                float gx = (splats[i].PositionX - originX) * invVoxel - 0.5f;
                float gy = (splats[i].PositionY - originY) * invVoxel - 0.5f;
                float gz = (splats[i].PositionZ - originZ) * invVoxel - 0.5f;
                int ix = (int)MathF.Floor(gx);
                int iy = (int)MathF.Floor(gy);
                int iz = (int)MathF.Floor(gz);
                float fx = gx - ix, fy = gy - iy, fz = gz - iz;
                for (int dx = 0; dx <= 1; ++dx)
                {
                    int vx = ix + dx;
                    if (vx < 0) vx = 0; else if (vx >= dimX) vx = dimX - 1;
                    float wx = dx == 0 ? (1 - fx) : fx;
                    for (int dy = 0; dy <= 1; ++dy)
                    {
                        int vy = iy + dy;
                        if (vy < 0) vy = 0; else if (vy >= dimY) vy = dimY - 1;
                        float wy = dy == 0 ? (1 - fy) : fy;
                        float wxy = wx * wy * op;
                        int baseVox = vx * strideY + vy * strideZ;
                        for (int dz = 0; dz <= 1; ++dz)
                        {
                            int vz = iz + dz;
                            if (vz < 0) vz = 0; else if (vz >= dimZ) vz = dimZ - 1;
                            float wz = dz == 0 ? (1 - fz) : fz;
                            grid[baseVox + vz] += wxy * wz;
                        }
                    }
                }
            }
            depositWatch.Stop();
            result.DepositMs = depositWatch.Elapsed.TotalMilliseconds;

            cancellation.ThrowIfCancellationRequested();

            // ---------------------------------------------------------------
            // 5. Separable Gaussian blur so marching cubes sees a smooth iso surface.
            //    Separable: Z then Y then X, three sub-passes × N voxels. Kernel is
            //    truncated at 3σ.
            // ---------------------------------------------------------------
            var blurWatch = Stopwatch.StartNew();
            SeparableBlur(grid, dimX, dimY, dimZ, options.BlurSigmaVoxels, cancellation);
            blurWatch.Stop();
            result.BlurMs = blurWatch.Elapsed.TotalMilliseconds;

            cancellation.ThrowIfCancellationRequested();

            // The iso is interpreted relative to the peak of a unit-weight 3D Gaussian at the
            // blur sigma.
            float peak = 1f / (MathF.Pow(6.2831855f, 1.5f) * MathF.Pow(options.BlurSigmaVoxels, 3f));
            float isoAbsolute = options.IsoRel * peak;
            result.IsoAbsolute = isoAbsolute;

            // ---------------------------------------------------------------
            // 6. Erosion. Binarise the blurred grid with the iso value, then blur that mask
            //    again; the eroded surface sits at the normal CDF of the erosion distance
            //    measured in smoothing sigmas.
            // ---------------------------------------------------------------
            float effectiveIso = isoAbsolute;
            if (options.Erode)
            {
                Stopwatch? erodeWatch = Stopwatch.StartNew();
                float erodeR = MathF.Max(options.ErosionSigmaMultiplier * result.SigmaMedian,
                                         options.ErosionMinVoxels * voxel);
                result.ErosionDistance = erodeR;
                float erodeSigma = erodeR / voxel;
                for (long i = 0; i < gridCount; ++i)
                    grid[i] = grid[i] >= isoAbsolute ? 1f : 0f;
                float smoothSigma = MathF.Max(0.75f, erodeSigma / 1.5f);
                SeparableBlur(grid, dimX, dimY, dimZ, smoothSigma, cancellation);
                effectiveIso = NormalCdf(erodeSigma / smoothSigma);
                result.ErodeMs = erodeWatch!.Elapsed.TotalMilliseconds;

                cancellation.ThrowIfCancellationRequested();
            }

            // ---------------------------------------------------------------
            // 7. Marching cubes.
            // ---------------------------------------------------------------
            var mcWatch = Stopwatch.StartNew();
            var raw = KrillCpuMarchingCubes.Extract(grid, dimX, dimY, dimZ, effectiveIso);
            mcWatch.Stop();
            result.MarchMs = mcWatch.Elapsed.TotalMilliseconds;
            result.RawTriangles = raw.TriangleCount();

            cancellation.ThrowIfCancellationRequested();
            if (raw.TriangleCount() == 0)
            {
                result.Error = "marching cubes produced no triangles at this iso";
                return result;
            }

            // ---------------------------------------------------------------
            // 8. Connected components — drop shards. Components are found by union-find over
            //    the shared vertex indices of the marching-cubes output.
            // ---------------------------------------------------------------
            var compWatch = Stopwatch.StartNew();
            BuildComponentsAndEmit(
                raw, options, result,
                originX, originY, originZ, voxel);
            compWatch.Stop();
            result.ComponentsMs = compWatch.Elapsed.TotalMilliseconds;

            result.Success = result.Indices.Length > 0;
            if (!result.Success) result.Error = "all triangles dropped (every component below MinComponentTriangles)";
            return result;
        }
        catch (OperationCanceledException)
        {
            result.Success = false;
            result.Error = "cancelled";
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = ex.Message;
            return result;
        }
        finally
        {
            total.Stop();
            result.TotalMs = total.Elapsed.TotalMilliseconds;
        }
    }

    private static void BuildComponentsAndEmit(
        KrillCpuMarchingCubes.KrillRelightProxyCpuMesh raw, KrillRelightProxyOptions options, KrillRelightProxyResult result,
        float minX, float minY, float minZ, float voxel)
    {
        int vertCount = raw.VertexCount();
        int triCount = raw.TriangleCount();
        var rawIndices = raw.Indices;
        // Union-Find: parent[i] points towards the root vertex of vertex i's component.
        var parent = new int[vertCount];
        for (int i = 0; i < vertCount; ++i) parent[i] = i;
        for (int t = 0; t < triCount; ++t)
        {
            int a = FindRoot(rawIndices[t * 3], ref parent);
            int b = FindRoot(rawIndices[t * 3 + 1], ref parent);
            int c = FindRoot(rawIndices[t * 3 + 2], ref parent);
            if (b != a) parent[b] = a;
            if (c != a) parent[c] = a;
        }

        // Tally triangle counts per component root.
        var keptMap = new System.Collections.Generic.Dictionary<int, int>();
        for (int t = 0; t < triCount; ++t)
        {
            int root = FindRoot(rawIndices[t * 3], ref parent);
            keptMap.TryGetValue(root, out var prev);
            keptMap[root] = prev + 1;
        }
        int minTris = Math.Max(options.MinComponentTriangles, (int)(options.ComponentFraction * triCount));

        // Final emit: walk triangles a second time, copy any vertex that still belongs to a kept
        // component, rewrite indices to the kept-vertex space.
        var remap = new int[vertCount];
        for (int i = 0; i < vertCount; ++i) remap[i] = -1;
        var positions = new System.Collections.Generic.List<float>(vertCount * 3);
        var indices = new System.Collections.Generic.List<uint>(triCount * 3);
        float aabbMinX = float.MaxValue, aabbMinY = float.MaxValue, aabbMinZ = float.MaxValue;
        float aabbMaxX = float.MinValue, aabbMaxY = float.MinValue, aabbMaxZ = float.MinValue;
        int dropped = 0;

        // Voxel index i spans [min + i*voxel, min + (i+1)*voxel]; emit positions shifted by
        // 0.5 voxel to the cell centers.
        for (int t = 0; t < triCount; ++t)
        {
            int root = FindRoot(rawIndices[t * 3], ref parent);
            if (keptMap[root] < minTris) { ++dropped; continue; }
            for (int k = 0; k < 3; ++k)
            {
                int orig = rawIndices[t * 3 + k];
                int emit = remap[orig];
                if (emit < 0)
                {
                    emit = positions.Count / 3;
                    remap[orig] = emit;
                    float x = minX + (raw.VertexX[orig] + 0.5f) * voxel;
                    float y = minY + (raw.VertexY[orig] + 0.5f) * voxel;
                    float z = minZ + (raw.VertexZ[orig] + 0.5f) * voxel;
                    positions.Add(x); positions.Add(y); positions.Add(z);
                    if (x < aabbMinX) aabbMinX = x; if (y < aabbMinY) aabbMinY = y; if (z < aabbMinZ) aabbMinZ = z;
                    if (x > aabbMaxX) aabbMaxX = x; if (y > aabbMaxY) aabbMaxY = y; if (z > aabbMaxZ) aabbMaxZ = z;
                }
                indices.Add((uint)emit);
            }
        }

        result.DroppedComponentTriangles = dropped;
        result.Positions = positions.ToArray();
        result.Indices = indices.ToArray();
        if (indices.Count > 0)
        {
            result.LocalAabbMin = new[] { aabbMinX, aabbMinY, aabbMinZ };
            result.LocalAabbMax = new[] { aabbMaxX, aabbMaxY, aabbMaxZ };
        }
    }

    private static void SeparableBlur(float[] grid, int dimX, int dimY, int dimZ, float sigmaVoxels,
        CancellationToken cancellation)
    {
        if (sigmaVoxels <= 0f) return;
        // Kernel half-width = ceil(3σ) gives ~99.7% Gaussian mass.
        int radius = Math.Max(1, (int)MathF.Ceiling(3f * sigmaVoxels));
        var kernel = new float[radius * 2 + 1];
        float sum = 0f;
        for (int i = -radius; i <= radius; ++i)
        {
            float w = MathF.Exp(-(i * i) / (2f * sigmaVoxels * sigmaVoxels));
            kernel[i + radius] = w;
            sum += w;
        }
        for (int i = 0; i < kernel.Length; ++i) kernel[i] /= sum;

        int strideY = dimY * dimZ;
        int strideZ = dimZ;

        // Pass 1 — along Z. 1D contiguous reads, cheap.
        Parallel.For(0, dimX * dimY, line =>
        {
            cancellation.ThrowIfCancellationRequested();
            int idxBase = line * dimZ;
            BlurLine(grid, idxBase, dimZ, 1, kernel, radius);
        });
        // Pass 2 — along Y. Stride = dimZ.
        Parallel.For(0, dimX * dimZ, line =>
        {
            cancellation.ThrowIfCancellationRequested();
            int x = line / dimZ;
            int z = line % dimZ;
            int idxBase = x * strideY + z;
            BlurLine(grid, idxBase, dimY, strideZ, kernel, radius);
        });
        // Pass 3 — along X. Stride = dimY * dimZ.
        Parallel.For(0, dimY * dimZ, line =>
        {
            cancellation.ThrowIfCancellationRequested();
            BlurLine(grid, line, dimX, strideY, kernel, radius);
        });
    }

    private static void BlurLine(float[] grid, int baseIdx, int count, int stride, float[] kernel, int radius)
    {
        // Line-buffer copy: most blurs are bandwidth-bound anyway and a contiguous read into TLS
        // is cache-friendlier than walking the original stride twice per output.
        var lineBuffer = s_LineBuffer ??= new float[1024];
        if (lineBuffer.Length < count)
        {
            lineBuffer = s_LineBuffer = new float[Math.Max(count, lineBuffer.Length * 2)];
        }
        for (int i = 0; i < count; ++i) lineBuffer[i] = grid[baseIdx + i * stride];
        // Convolution writes back over grid; inner loop is a small dot product.
        for (int i = 0; i < count; ++i)
        {
            float acc = 0f;
            int lo = Math.Max(-radius, -i);
            int hi = Math.Min(radius, count - 1 - i);
            for (int k = lo; k <= hi; ++k)
                acc += lineBuffer[i + k] * kernel[k + radius];
            grid[baseIdx + i * stride] = acc;
        }
    }

    internal static float NormalCdf(float x)
    {
        double z = x / Math.Sqrt(2.0);
        double sign = z < 0 ? -1.0 : 1.0;
        z = Math.Abs(z);
        double t = 1.0 / (1.0 + 0.3275911 * z);
        double erf = 1.0 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-z * z);
        return (float)(0.5 * (1.0 + sign * erf));
    }

    private static int FindRoot(int v, ref int[] parent)
    {
        while (parent[v] != v)
        {
            parent[v] = parent[parent[v]];
            v = parent[v];
        }
        return v;
    }
}
