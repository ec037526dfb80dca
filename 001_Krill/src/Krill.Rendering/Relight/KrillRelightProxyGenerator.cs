/*
 * Builds a triangle mesh approximating the occupied surface of a splat set. Generate filters
 * splats by opacity, sizes a dense voxel grid to their padded bounds and deposits each splat's
 * opacity trilinearly. It then smooths the field with SeparableBlur, optionally erodes it by
 * binarising, re-blurring and raising the threshold through NormalCdf, and passes the field to
 * KrillRelightMarchingCubes.Extract. ApplyIslandFilter groups the triangles into connected islands
 * with union-find, drops small islands and maps grid coordinates back to splat space while writing
 * the result. Inside Generate's try block, failures and cancellation come back as a result with
 * Success false and an Error text instead of escaping as exceptions, and stage timings are filled
 * in as stages finish.
 */
using System.Diagnostics;
using App.Resources;
using Clipping;

namespace Krill.Rendering.Relight;

/// <summary>
/// Generation options for the fidelity proxy mesh. Splats whose raw opacity is below
/// <see cref="AlphaMin"/> are cropped. Each remaining splat is deposited with its opacity as weight
/// into a dense grid spanning the AABB + 2% per axis. The grid is then blurred, optionally eroded
/// and meshed.
/// </summary>
public sealed class KrillRelightProxyOptions
{
    /// <summary>Alpha crop threshold: splats with opacity below AlphaMin are excluded from the proxy support.</summary>
    public float AlphaMin = 0.3f;

    /// <summary>Target cell count along the longest grid-box side; the voxel budget can lower it.</summary>
    public int TargetResolution = 384;

    /// <summary>Voxel budget: the resolution is lowered in 15% steps until
    /// dimX*dimY*dimZ ≤ MaxTotalVoxels (or the resolution reaches 32).</summary>
    public long MaxTotalVoxels = 96000000L;

    /// <summary>Medial iso-level as a fraction of the fully-covered level.</summary>
    public float IsoRel = 0.5f;

    /// <summary>Blur σ in voxels.</summary>
    public float BlurSigmaVoxels = 1.0f;

    /// <summary>Erosion toggle and parameters.</summary>
    public bool Erode = true;

    /// <summary>
    /// Erosion distance in splat units is max(ErosionSigmaMultiplier × median splat σ,
    /// ErosionMinVoxels × cell size); it is used only when Erode is true.
    /// </summary>
    public float ErosionSigmaMultiplier = 2.0f;
    /// <summary>
    /// Sets the minimum erosion depth in voxels when the splat-based distance is smaller.
    /// </summary>
    public float ErosionMinVoxels = 1.0f;

    /// <summary>Mesh-island policy: islands are dropped when they have fewer triangles than
    /// max(<see cref="MinComponentTriangles" />, <see cref="ComponentFraction" /> × total triangles).
    /// </summary>
    public int MinComponentTriangles = 100;

    /// <summary>
    /// Example: 200000 raw triangles × 0.001 = 200, which is above 100, so islands under 200
    /// triangles are dropped; at 50000 triangles the floor of 100 applies.
    /// </summary>
    public float ComponentFraction = 0.001f;
}

/// <summary>
/// Output of Generate. Success is true only when at least one triangle survives island filtering;
/// otherwise Error holds a message, and counters and timings keep the values the run reached before
/// stopping.
/// </summary>
public sealed class KrillRelightProxyResult
{
    public bool Success;
    public string? Error;

    public int SplatsTotal;
    public int SplatsUsed;
    public int GridDimX;
    public int GridDimY;
    public int GridDimZ;
    public float VoxelSize;
    public float IsoAbsolute;
    public float SigmaMedian;
    public float ErosionDistance;
    public int RawTriangles;
    public int DroppedComponentTriangles;

    public int VertexCount
    {
        get => this.Positions.Length / 3;
    }

    public int TriangleCount
    {
        get => this.Indices.Length / 3;
    }

    /// <summary>
    /// Flat xyz triples in splat space and triangle index triples into them; both stay empty unless
    /// the run reaches island filtering.
    /// </summary>
    public float[] Positions = Array.Empty<float>();
    public uint[] Indices = Array.Empty<uint>();
    /// <summary>
    /// Left as three zeros when no triangle survives.
    /// </summary>
    public float[] LocalAabbMin = new float[3];
    public float[] LocalAabbMax = new float[3];

    /// <summary>
    /// Milliseconds per stage; ErodeMs stays 0 when erosion is off. TotalMs is set in a finally
    /// block, so it also covers early returns and failures.
    /// </summary>
    public double DepositMs;
    public double BlurMs;
    public double ErodeMs;
    public double MarchMs;
    public double ComponentsMs;
    public double TotalMs;
}

/// <summary>
/// Entry point: build the fidelity-proxy triangle mesh for one baked leaf. The mesh is a crop-cut
/// derivative of the raw splats. The steps are Gaussian deposition, blur, erosion, marching cubes
/// and island removal.
/// </summary>
public static class KrillRelightProxyGenerator
{
    /// <summary>
    /// One scratch line per thread: the Parallel.For workers in SeparableBlur each reuse and grow
    /// their own buffer, so no locking is needed, and the buffer persists across calls on the same
    /// thread.
    /// </summary>
    [ThreadStatic]
    private static float[]? BlurLineScratch;

    public static KrillRelightProxyResult Generate(Krill.Data.SplatData[] splats, int leafCount,
        KrillRelightProxyOptions? options = null, CancellationToken cancellation = default)
    {
        // Null options fall back to the defaults.
        var opt = options ?? new KrillRelightProxyOptions();
        var result = new KrillRelightProxyResult();
        var total = Stopwatch.StartNew();
        try
        {
            if (splats == null || splats.Length == 0)
            {
                result.Error = StringTable.GetText534();
                return result;
            }

            // ---- crop on the raw opacity; bounds over the splats that pass ----
            var count0 = leafCount > 0 && leafCount <= splats.Length
                ? leafCount
                : splats.Length;
            // leafCount applies only when it is in 1..splats.Length; zero, negative or too large
            // means every splat is considered. Example: 1000 splats with leafCount 600 uses the
            // first 600.
            result.SplatsTotal = count0;
            var used = 0;
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var minZ = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            var maxZ = float.MinValue;
            // Counts splats at or above AlphaMin and takes the bounds of their centres; the σ pass
            // and deposition repeat the same filter, so all three see the same set.
            for (var i = 0; i < count0; i++)
            {
                if (splats[i].Opacity < opt.AlphaMin)
                {
                    continue;
                }

                used++;
                float px = splats[i].PositionX;
                float py = splats[i].PositionY;
                float pz = splats[i].PositionZ;
                if (px < minX)
                {
                    minX = px;
                }

                if (py < minY)
                {
                    minY = py;
                }

                if (pz < minZ)
                {
                    minZ = pz;
                }

                if (px > maxX)
                {
                    maxX = px;
                }

                if (py > maxY)
                {
                    maxY = py;
                }

                if (pz > maxZ)
                {
                    maxZ = pz;
                }
            }

            result.SplatsUsed = used;
            // Fewer than 16 usable splats is reported as an error rather than meshed.
            if (used < 16)
            {
                result.Error =
                    $"{StringTable.GetText535()}{used}{StringTable.GetText536()}{opt.AlphaMin}{StringTable.GetText537()}";
                return result;
            }

            // ---- σ median: median over splats of the middle log-scale, in exp space ----
            var tmp = new float[used];
            // tc ends equal to used because the same opacity filter runs over the same range.
            var tc = 0;
            for (var i = 0; i < count0; i++)
            {
                if (splats[i].Opacity < opt.AlphaMin)
                {
                    continue;
                }

                float sx = splats[i].ScaleX;
                float sy = splats[i].ScaleY;
                float sz = splats[i].ScaleZ;
                // The nested ternary picks the middle of the three log-scales. Example: (-2, -4,
                // -3) has sx > sy, sy < sz and sx > sz, so m = sz = -3, and exp gives about
                // 0.0498.
                float m = sx > sy
                    ? sy > sz
                        ? sy
                        : sx > sz
                            ? sz
                            : sx
                    : sx > sz
                        ? sx
                        : sy > sz
                            ? sz
                            : sy;
                tmp[tc++] = MathF.Exp(m);
            }

            Array.Sort(tmp);
            // Upper median: with 16 values index 8 is used. The value is in splat position units
            // and only feeds the erosion distance.
            var sigmaMedian = tmp[used / 2];
            result.SigmaMedian = sigmaMedian;

            cancellation.ThrowIfCancellationRequested();

            // ---- grid: AABB + 2% per axis (resolution = max - 2), cell cap ----
            var rangeX = maxX - minX;
            var rangeY = maxY - minY;
            var rangeZ = maxZ - minZ;
            var padX = 0.02f * rangeX;
            var padY = 0.02f * rangeY;
            var padZ = 0.02f * rangeZ;
            var gminX = minX - padX;
            var gminY = minY - padY;
            var gminZ = minZ - padZ;
            var extentX = (maxX + padX) - gminX;
            var extentY = (maxY + padY) - gminY;
            var extentZ = (maxZ + padZ) - gminZ;
            var longestSide = MathF.Max(extentX, MathF.Max(extentY, extentZ));
            // A zero longest side means every used splat sits at one point; the padding scales
            // with the range, so it cannot widen a zero extent.
            if (longestSide <= 0f)
            {
                result.Error = StringTable.GetText538();
                return result;
            }

            // Example within budget: extents 8, 4, 2 at resolution 256 give cellSize 0.03125 and
            // dims 258, 130, 66, about 2.2 million voxels. At the default cap of 96 million the
            // float grid alone is about 384 MB. The loop also stops once resolution falls to 32 or
            // below, even if still over budget.
            var resolution = Math.Max(16, opt.TargetResolution);
            float cellSize;
            int dimX;
            int dimY;
            int dimZ;
            while (true)
            {
                // +2 per axis so the surface clears the boundary.
                cellSize = longestSide / resolution;
                dimX = Math.Max((int)(extentX / cellSize) + 2, 2);
                dimY = Math.Max((int)(extentY / cellSize) + 2, 2);
                dimZ = Math.Max((int)(extentZ / cellSize) + 2, 2);
                if (((long)dimX * dimY * dimZ) <= opt.MaxTotalVoxels || resolution <= 32)
                {
                    break;
                }

                // Over the voxel budget: lower the resolution by 15% and retry.
                resolution = (int)(resolution * 0.85);
            }

            result.GridDimX = dimX;
            result.GridDimY = dimY;
            result.GridDimZ = dimZ;
            result.VoxelSize = cellSize;
            // Layout is x-major: cell (x, y, z) lives at x·strideX + y·strideY + z, with z
            // contiguous.
            var volume = (long)dimX * dimY * dimZ;
            var accum = new float[volume];
            var strideX = dimY * dimZ;
            var strideY = dimZ;
            var invCellSize = 1.0f / cellSize;

            // ---- stage 1: opacity-weighted splat deposition ----
            // x' = (x - grid_min)/cell - 0.5 per axis; trilinear corner weights scaled by the
            // opacity, corners clamped to the grid so no mass is dropped.
            var swDeposit = Stopwatch.StartNew();
            for (var i = 0; i < count0; i++)
            {
                var opacity = splats[i].Opacity;
                if (opacity < opt.AlphaMin)
                {
                    continue;
                }

                // The 0.5 shift places sample i at the centre of cell i. Example: a splat 1.25
                // cells past gminX gives nX = 0.75, so cells 0 and 1 receive 0.25 and 0.75 of its
                // opacity. Only the centre and opacity are deposited; scales play no part, and the
                // spread comes from the blur.
                var nX = ((splats[i].PositionX - gminX) * invCellSize) - 0.5f;
                var nY = ((splats[i].PositionY - gminY) * invCellSize) - 0.5f;
                var nZ = ((splats[i].PositionZ - gminZ) * invCellSize) - 0.5f;
                var bIx = (int)MathF.Floor(nX);
                var bIy = (int)MathF.Floor(nY);
                var bIz = (int)MathF.Floor(nZ);
                var fx = nX - bIx;
                var fy = nY - bIy;
                var fz = nZ - bIz;

                for (var jx = 0; jx <= 1; jx++)
                {
                    var sx = bIx + jx;
                    if (sx < 0)
                    {
                        sx = 0;
                    }
                    else if (sx >= dimX)
                    {
                        sx = dimX - 1;
                    }

                    var wx = jx == 0 ? 1.0f - fx : fx;
                    for (var jy = 0; jy <= 1; jy++)
                    {
                        var sy = bIy + jy;
                        if (sy < 0)
                        {
                            sy = 0;
                        }
                        else if (sy >= dimY)
                        {
                            sy = dimY - 1;
                        }

                        var wy = jy == 0 ? 1.0f - fy : fy;
                        var wxy = wx * wy * opacity;
                        var baseOffset = sx * strideX + sy * strideY;
                        for (var jz = 0; jz <= 1; jz++)
                        {
                            var sz = bIz + jz;
                            if (sz < 0)
                            {
                                sz = 0;
                            }
                            else if (sz >= dimZ)
                            {
                                sz = dimZ - 1;
                            }

                            var wz = jz == 0 ? 1.0f - fz : fz;
                            accum[baseOffset + sz] += wxy * wz;
                        }
                    }
                }
            }

            result.DepositMs = swDeposit.Elapsed.TotalMilliseconds;
            cancellation.ThrowIfCancellationRequested();

            // ---- stage 2: separable Gaussian blur ----
            swDeposit.Restart();
            // Spreads each point deposit into an approximately Gaussian blob of σ =
            // BlurSigmaVoxels voxels, which turns the deposits into a density field.
            SeparableBlur(accum, dimX, dimY, dimZ, opt.BlurSigmaVoxels, cancellation);
            result.BlurMs = swDeposit.Elapsed.TotalMilliseconds;
            cancellation.ThrowIfCancellationRequested();

            // ---- stage 3: medial iso-level isoRel / ((2π)^1.5 · σ^3) ----
            var fCovered = 1.0f / (MathF.Pow(2.0f * MathF.PI, 1.5f) *
                                   MathF.Pow(opt.BlurSigmaVoxels, 3f));
            // fCovered is the peak of a unit-mass 3D Gaussian with σ in voxels. Example: σ = 1
            // gives (2π)^1.5 ≈ 15.75, so fCovered ≈ 0.0635, and at IsoRel 0.5 the level is about
            // 0.0317.
            var isoAbs = opt.IsoRel * fCovered;
            result.IsoAbsolute = isoAbs;

            // ---- stage 4: erosion: binarize at the iso-level, blur, threshold at Φ(σ_e / σ_blur) ----
            var erodeIso = isoAbs;
            // Without erosion, marching cubes runs on the blurred density at isoAbs.
            if (opt.Erode)
            {
                swDeposit.Restart();
                // The max is in splat units; dividing by cellSize gives voxels. Example: σ median
                // 0.01 and cellSize 0.03125 give max(0.02, 0.03125) = 0.03125, so σ_e = 1 voxel.
                var erosionVox = MathF.Max(opt.ErosionSigmaMultiplier * sigmaMedian,
                    opt.ErosionMinVoxels * cellSize);
                result.ErosionDistance = erosionVox;
                var sigmaE = erosionVox / cellSize;
                for (var i = 0L; i < volume; i++)
                {
                    // Binarising replaces densities with an indicator of the occupied region, so
                    // the next blur measures depth from its boundary.
                    accum[i] = accum[i] >= isoAbs ? 1.0f : 0.0f;
                }

                var blurSigma = MathF.Max(0.75f, sigmaE / 1.5f);
                SeparableBlur(accum, dimX, dimY, dimZ, blurSigma, cancellation);
                // Blurring a flat boundary of the indicator yields Φ(d/blurSigma) at depth d
                // inside, so thresholding at Φ(σ_e/blurSigma) moves the surface about σ_e voxels
                // inward. Example: σ_e = 3 gives blurSigma 2 and a threshold of Φ(1.5) ≈ 0.933.
                erodeIso = NormalCdf(sigmaE / blurSigma);
                result.ErodeMs = swDeposit.Elapsed.TotalMilliseconds;
                cancellation.ThrowIfCancellationRequested();
            }

            // ---- stage 5: marching cubes on the (eroded) field ----
            swDeposit.Restart();
            // Vertices are in cell-index coordinates here; ApplyIslandFilter converts them to
            // splat space.
            var mesh = KrillRelightMarchingCubes.Extract(accum, dimX, dimY, dimZ, erodeIso);
            result.MarchMs = swDeposit.Elapsed.TotalMilliseconds;
            result.RawTriangles = mesh.TriangleCount();
            cancellation.ThrowIfCancellationRequested();
            if (mesh.TriangleCount() == 0)
            {
                result.Error = StringTable.GetText539();
                return result;
            }

            // ---- stage 6: connected islands + deterministic mesh-drop policy ----
            swDeposit.Restart();
            ApplyIslandFilter(mesh, opt, result, gminX, gminY, gminZ, cellSize);
            result.ComponentsMs = swDeposit.Elapsed.TotalMilliseconds;

            // A mesh can be non-empty after marching and still fail here when every island falls
            // under the size threshold.
            result.Success = result.Indices.Length != 0;
            if (!result.Success)
            {
                result.Error = StringTable.GetText540();
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException reaching here gets its own message; any other
            // exception reports its Message, and neither is rethrown.
            result.Success = false;
            result.Error = StringTable.GetText541();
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

    /// <summary>Stage 6: union-find islands over shared marching-cubes vertices, size = triangle
    /// count per island; drop islands below max(MinComponentTriangles, fraction of the total)
    /// and compact the survivors.</summary>
    private static void ApplyIslandFilter(KrillRelightMarchingCubes.Mesh mesh,
        KrillRelightProxyOptions opt,
        KrillRelightProxyResult result, float gminX, float gminY, float gminZ, float cellSize)
    {
        var vertexCount = mesh.VertexCount();
        var triCount = mesh.TriangleCount();
        var parent = new int[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            parent[i] = i;
        }

        // Each triangle unions its three corners. b and c are roots, so pointing them at a merges
        // whole trees, and vertices shared between triangles link those triangles into one island.
        for (var t = 0; t < triCount; t++)
        {
            var a = UfFind(mesh.Triangles[(t * 3) + 0], parent);
            var b = UfFind(mesh.Triangles[(t * 3) + 1], parent);
            var c = UfFind(mesh.Triangles[(t * 3) + 2], parent);
            if (b != a)
            {
                parent[b] = a;
            }

            if (c != a)
            {
                parent[c] = a;
            }
        }

        // Island size counts triangles, keyed by the root of each triangle's first corner; after
        // all unions, every corner of a triangle has the same root.
        var sizes = new Dictionary<int, int>();
        for (var t = 0; t < triCount; t++)
        {
            var root = UfFind(mesh.Triangles[(t * 3) + 0], parent);
            sizes.TryGetValue(root, out var s);
            sizes[root] = s + 1;
        }

        var threshold = Math.Max(opt.MinComponentTriangles, (int)(opt.ComponentFraction * triCount));

        // Per-vertex remap to compact the surviving triangles.
        var remap = new int[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            remap[i] = -1;
        }

        var positions = new List<float>(vertexCount * 3);
        var indices = new List<uint>(triCount * 3);
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var minZ = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var maxZ = float.MinValue;
        var dropped = 0;
        // Survivors keep their original order, so the output depends only on the input mesh and
        // the options.
        for (var t = 0; t < triCount; t++)
        {
            var root = UfFind(mesh.Triangles[(t * 3) + 0], parent);
            if (sizes[root] < threshold)
            {
                dropped++;
                continue;
            }

            for (var k = 0; k < 3; k++)
            {
                var v = mesh.Triangles[(t * 3) + k];
                var newIdx = remap[v];
                if (newIdx < 0)
                {
                    newIdx = positions.Count / 3;
                    remap[v] = newIdx;
                    // The +0.5 undoes the half-cell shift from deposition, turning a cell
                    // coordinate back into a position in splat space. Example: gminX 0 and
                    // cellSize 0.5 map vertex x 2 to 1.25.
                    var wx = gminX + ((mesh.VerticesX[v] + 0.5f) * cellSize);
                    var wy = gminY + ((mesh.VerticesY[v] + 0.5f) * cellSize);
                    var wz = gminZ + ((mesh.VerticesZ[v] + 0.5f) * cellSize);
                    positions.Add(wx);
                    positions.Add(wy);
                    positions.Add(wz);
                    if (wx < minX)
                    {
                        minX = wx;
                    }

                    if (wy < minY)
                    {
                        minY = wy;
                    }

                    if (wz < minZ)
                    {
                        minZ = wz;
                    }

                    if (wx > maxX)
                    {
                        maxX = wx;
                    }

                    if (wy > maxY)
                    {
                        maxY = wy;
                    }

                    if (wz > maxZ)
                    {
                        maxZ = wz;
                    }
                }

                indices.Add((uint)newIdx);
            }
        }

        result.DroppedComponentTriangles = dropped;
        result.Positions = positions.ToArray();
        result.Indices = indices.ToArray();
        // Bounds are written only when triangles survive, so the float.MaxValue seeds never reach
        // the result.
        if (indices.Count > 0)
        {
            result.LocalAabbMin = new[] { minX, minY, minZ };
            result.LocalAabbMax = new[] { maxX, maxY, maxZ };
        }
    }

    /// <summary>In-place separable Gaussian blur: three axis passes, each completing before the next.</summary>
    private static void SeparableBlur(float[] accum, int dimX, int dimY, int dimZ, float sigmaVox,
        CancellationToken cancellation)
    {
        // σ ≤ 0 leaves the field untouched.
        if (sigmaVox <= 0f)
        {
            return;
        }

        // The kernel spans ±ceil(3σ) and is normalised to sum 1, so interior mass is preserved.
        // Example: σ = 1 gives radius 3 and seven taps.
        var radius = Math.Max(1, (int)MathF.Ceiling(3f * sigmaVox));
        var kernel = new float[(radius * 2) + 1];
        var kernelSum = 0f;
        for (var k = -radius; k <= radius; k++)
        {
            var value = MathF.Exp(-(k * k) / (2f * sigmaVox * sigmaVox));
            kernel[k + radius] = value;
            kernelSum += value;
        }

        for (var i = 0; i < kernel.Length; i++)
        {
            kernel[i] /= kernelSum;
        }

        var rw = dimZ;
        var rh = dimY;
        var rd = dimX;
        var strideX = dimY * dimZ;
        var strideY = dimZ;
        // First pass blurs along z over dimX·dimY contiguous lines of dimZ samples. Each
        // Parallel.For returns only after all its lines finish, which keeps the passes in order,
        // and lines within a pass share no cells, so the in-place writes do not overlap.
        Parallel.For(0, rd * rh, z =>
        {
            cancellation.ThrowIfCancellationRequested();
            var off = z * rw;
            BlurLine(accum, off, rw, 1, kernel, radius);
        });
        // Second pass blurs along y: t splits into x and z, each line starts at x·strideX + z, and
        // it has dimY samples at stride dimZ.
        Parallel.For(0, rd * rw, t =>
        {
            cancellation.ThrowIfCancellationRequested();
            var x = t / rw;
            var z = t % rw;
            BlurLine(accum, x * strideX + z, rh, strideY, kernel, radius);
        });
        // Third pass blurs along x: t runs over every offset y·dimZ + z, with dimX samples at
        // stride strideX.
        Parallel.For(0, rh * rw, t =>
        {
            cancellation.ThrowIfCancellationRequested();
            BlurLine(accum, t, rd, strideX, kernel, radius);
        });
    }

    private static void BlurLine(float[] accum, int off, int n, int stride, float[] kernel, int radius)
    {
        // Reading from the scratch copy keeps each output sample based on unblurred neighbours
        // while the line is rewritten in place; when the buffer grows, it at least doubles.
        var temp = BlurLineScratch ??= new float[1024];
        if (temp.Length < n)
        {
            temp = BlurLineScratch = new float[Math.Max(n, temp.Length * 2)];
        }

        for (var i = 0; i < n; i++)
        {
            temp[i] = accum[off + (i * stride)];
        }

        for (var i = 0; i < n; i++)
        {
            var sum = 0f;
            // Taps past either end are skipped without renormalising, so border samples get less
            // than full weight: with radius 3 the first sample sums only 4 of 7 taps.
            var jMin = Math.Max(-radius, -i);
            var jMax = Math.Min(radius, n - 1 - i);
            for (var j = jMin; j <= jMax; j++)
            {
                sum += temp[i + j] * kernel[j + radius];
            }

            accum[off + (i * stride)] = sum;
        }
    }

    /// <summary>Standard normal CDF Φ(x), using the Abramowitz–Stegun erf approximation.</summary>
    internal static float NormalCdf(float x)
    {
        // Computes erf(|z|) and reapplies the sign, since erf is odd. Example: x = 0 gives t = 1
        // and erf ≈ 1 − 0.999999999 ≈ 0, so Φ ≈ 0.5.
        var z = x / Math.Sqrt(2.0);
        var sign = z < 0.0 ? -1.0 : 1.0;
        z = Math.Abs(z);
        var t = 1.0 / (1.0 + (0.3275911 * z));
        var erf = 1.0 - ((((((((1.061405429 * t) - 1.453152027) * t) + 1.421413741) * t) - 0.284496736) * t) + 0.254829592) * t * Math.Exp(-z * z);
        return (float)(0.5 * (1.0 + (sign * erf)));
    }

    /// <summary>
    /// Path halving: each step points a node at its grandparent, which shortens later lookups.
    /// </summary>
    private static int UfFind(int x, int[] parent)
    {
        while (parent[x] != x)
        {
            parent[x] = parent[parent[x]];
            x = parent[x];
        }

        return x;
    }
}
