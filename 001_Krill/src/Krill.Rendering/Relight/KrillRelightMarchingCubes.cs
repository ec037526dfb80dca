namespace Krill.Rendering.Relight;

/// <summary>
/// Marching cubes over a dense scalar grid (index = x·dimY·dimZ + y·dimZ + z; inside where value ≥ iso). The case
/// table is derived once from the cube faces: on each face the crossed edges are joined into segments (an ambiguous
/// face keeps its two inside corners apart, a rule that depends on the face alone, so neighbouring cubes agree),
/// the segments close into loops and each loop is fanned into triangles facing the outside. Vertices on a grid edge
/// are shared by every cube touching that edge, so the mesh is welded and closed away from the grid border.
/// </summary>
internal static class KrillRelightMarchingCubes
{
    /// <summary>Welded triangle mesh in grid coordinates (vertex i at VerticesX/Y/Z[i], in cells).</summary>
    internal sealed class Mesh
    {
        public int[] Triangles = Array.Empty<int>();
        public float[] VerticesX = Array.Empty<float>();
        public float[] VerticesY = Array.Empty<float>();
        public float[] VerticesZ = Array.Empty<float>();

        public int VertexCount() => VerticesX.Length;

        public int TriangleCount() => Triangles.Length / 3;
    }

    /// <summary>Corners a and b (a the lower one) and axis of each of the 12 cube edges; corner c = (c&amp;1, c&gt;&gt;1&amp;1, c&gt;&gt;2&amp;1).</summary>
    private static readonly (int A, int B, int Axis)[] Edges = BuildEdges();

    /// <summary>Edge triples per corner mask (bit c set = corner c inside).</summary>
    private static readonly int[][] Cases = BuildCases();

    public static Mesh Extract(float[] field, int dimX, int dimY, int dimZ, float iso)
    {
        var xs = new List<float>();
        var ys = new List<float>();
        var zs = new List<float>();
        var triangles = new List<int>();
        if (dimX < 2 || dimY < 2 || dimZ < 2 || field.Length < (long)dimX * dimY * dimZ)
        {
            return new Mesh();
        }

        var plane = dimY * dimZ;
        var xEdges = new int[plane];
        int[][] yEdges = { new int[plane], new int[plane] };
        int[][] zEdges = { new int[plane], new int[plane] };
        Array.Fill(yEdges[1], -1);
        Array.Fill(zEdges[1], -1);
        Span<float> values = stackalloc float[8];
        Span<int> edgeVertex = stackalloc int[12];
        for (var x = 0; x < dimX - 1; x++)
        {
            // The far plane of the previous slab is the near plane of this one.
            (yEdges[0], yEdges[1]) = (yEdges[1], yEdges[0]);
            (zEdges[0], zEdges[1]) = (zEdges[1], zEdges[0]);
            Array.Fill(yEdges[1], -1);
            Array.Fill(zEdges[1], -1);
            Array.Fill(xEdges, -1);
            for (var y = 0; y < dimY - 1; y++)
            {
                for (var z = 0; z < dimZ - 1; z++)
                {
                    var mask = 0;
                    for (var c = 0; c < 8; c++)
                    {
                        values[c] = field[((long)(x + (c & 1)) * plane) + ((y + ((c >> 1) & 1)) * dimZ) + z + ((c >> 2) & 1)];
                        if (values[c] >= iso)
                        {
                            mask |= 1 << c;
                        }
                    }

                    var table = Cases[mask];
                    if (table.Length == 0)
                    {
                        continue;
                    }

                    edgeVertex.Fill(-1);
                    foreach (var e in table)
                    {
                        if (edgeVertex[e] >= 0)
                        {
                            continue;
                        }

                        var (a, b, axis) = Edges[e];
                        var slot = ((y + ((a >> 1) & 1)) * dimZ) + z + ((a >> 2) & 1);
                        ref var cached = ref axis == 0 ? ref xEdges[slot]
                            : ref axis == 1 ? ref yEdges[a & 1][slot] : ref zEdges[a & 1][slot];
                        if (cached < 0)
                        {
                            var t = values[b] == values[a] ? 0.5f : Math.Clamp((iso - values[a]) / (values[b] - values[a]), 0f, 1f);
                            cached = xs.Count;
                            xs.Add(x + (a & 1) + (axis == 0 ? t : 0f));
                            ys.Add(y + ((a >> 1) & 1) + (axis == 1 ? t : 0f));
                            zs.Add(z + ((a >> 2) & 1) + (axis == 2 ? t : 0f));
                        }

                        edgeVertex[e] = cached;
                    }

                    foreach (var e in table)
                    {
                        triangles.Add(edgeVertex[e]);
                    }
                }
            }
        }

        return new Mesh
        {
            Triangles = triangles.ToArray(),
            VerticesX = xs.ToArray(),
            VerticesY = ys.ToArray(),
            VerticesZ = zs.ToArray(),
        };
    }

    private static (int A, int B, int Axis)[] BuildEdges()
    {
        var edges = new List<(int, int, int)>(12);
        for (var axis = 0; axis < 3; axis++)
        {
            for (var c = 0; c < 8; c++)
            {
                if ((c & (1 << axis)) == 0)
                {
                    edges.Add((c, c | (1 << axis), axis));
                }
            }
        }

        return edges.ToArray();
    }

    private static int EdgeOf(int a, int b) =>
        Array.FindIndex(Edges, e => (e.A == a && e.B == b) || (e.A == b && e.B == a));

    private static float Coordinate(int corner, int axis) => (corner >> axis) & 1;

    private static int[][] BuildCases()
    {
        var cases = new int[256][];
        for (var mask = 0; mask < 256; mask++)
        {
            bool Inside(int c) => ((mask >> c) & 1) != 0;

            // Segments on the six faces; each crossed edge ends up in exactly two of them.
            var links = new List<int>[12];
            for (var axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                for (var side = 0; side < 2; side++)
                {
                    var s = side << axis;
                    int[] ring = { s, s | (1 << u), s | (1 << u) | (1 << v), s | (1 << v) };
                    var crossed = new List<int>(4);
                    for (var k = 0; k < 4; k++)
                    {
                        if (Inside(ring[k]) != Inside(ring[(k + 1) % 4]))
                        {
                            crossed.Add(k);
                        }
                    }

                    if (crossed.Count == 2)
                    {
                        Link(links, EdgeOf(ring[crossed[0]], ring[(crossed[0] + 1) % 4]), EdgeOf(ring[crossed[1]], ring[(crossed[1] + 1) % 4]));
                    }
                    else if (crossed.Count == 4)
                    {
                        // Ambiguous face: cut off each inside corner on its own.
                        for (var k = 0; k < 4; k++)
                        {
                            if (Inside(ring[k]))
                            {
                                Link(links, EdgeOf(ring[(k + 3) % 4], ring[k]), EdgeOf(ring[k], ring[(k + 1) % 4]));
                            }
                        }
                    }
                }
            }

            var result = new List<int>();
            var used = new bool[12];
            for (var start = 0; start < 12; start++)
            {
                if (used[start] || links[start] == null)
                {
                    continue;
                }

                var loop = new List<int> { start };
                used[start] = true;
                for (int previous = -1, current = start; ;)
                {
                    var next = links[current][0] != previous ? links[current][0] : links[current][1];
                    if (next == start || used[next])
                    {
                        break;
                    }

                    loop.Add(next);
                    used[next] = true;
                    (previous, current) = (current, next);
                }

                if (!FacesOutward(loop, Inside))
                {
                    loop.Reverse();
                }

                for (var k = 1; k + 1 < loop.Count; k++)
                {
                    result.Add(loop[0]);
                    result.Add(loop[k]);
                    result.Add(loop[k + 1]);
                }
            }

            cases[mask] = result.ToArray();
        }

        return cases;
    }

    private static void Link(List<int>[] links, int a, int b)
    {
        (links[a] ??= new List<int>(2)).Add(b);
        (links[b] ??= new List<int>(2)).Add(a);
    }

    /// <summary>True when the loop's Newell normal (edge midpoints) points from its inside corners to its outside ones.</summary>
    private static bool FacesOutward(List<int> loop, Func<int, bool> inside)
    {
        Span<float> normal = stackalloc float[3];
        Span<float> outward = stackalloc float[3];
        for (var k = 0; k < loop.Count; k++)
        {
            var (a, b, _) = Edges[loop[k]];
            var (c, d, _) = Edges[loop[(k + 1) % loop.Count]];
            for (var axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                var pu = (Coordinate(a, u) + Coordinate(b, u)) * 0.5f;
                var pv = (Coordinate(a, v) + Coordinate(b, v)) * 0.5f;
                var qu = (Coordinate(c, u) + Coordinate(d, u)) * 0.5f;
                var qv = (Coordinate(c, v) + Coordinate(d, v)) * 0.5f;
                normal[axis] += (pu - qu) * (pv + qv);
                var (inner, outer) = inside(a) ? (a, b) : (b, a);
                outward[axis] += Coordinate(outer, axis) - Coordinate(inner, axis);
            }
        }

        return (normal[0] * outward[0]) + (normal[1] * outward[1]) + (normal[2] * outward[2]) > 0f;
    }
}
