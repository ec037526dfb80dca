using System;
using System.Collections.Generic;
using System.Numerics;
using App.Resources;

namespace Krill.Rendering.Cutters
{
    /// <summary>Immutable triangle payload referenced by the BVH permutation.</summary>
    public readonly struct CutterTriangle
    {
        /// <summary>First vertex.</summary>
        public readonly System.Numerics.Vector3 VertexA;
        /// <summary>Second vertex.</summary>
        public readonly System.Numerics.Vector3 VertexB;
        /// <summary>Third vertex.</summary>
        public readonly System.Numerics.Vector3 VertexC;

        /// <summary>Triangle value type carrying the three vertices.</summary>
        public CutterTriangle(System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c)
        {
            VertexA = a;
            VertexB = b;
            VertexC = c;
        }

        /// <summary>Barycentre — the key the BVH sorts on.</summary>
        public System.Numerics.Vector3 Centroid => (VertexA + VertexB + VertexC) * (1.0f / 3.0f);
    }

    /// <summary>Axis-aligned bounding box.</summary>
    public readonly struct CutterAabb
    {
        /// <summary>Lower corner (inclusive minimum per axis).</summary>
        public readonly System.Numerics.Vector3 Min;
        /// <summary>Upper corner (inclusive maximum per axis).</summary>
        public readonly System.Numerics.Vector3 Max;

        /// <summary>Build an AABB from explicit min/max corners.</summary>
        public CutterAabb(System.Numerics.Vector3 min, System.Numerics.Vector3 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>+infinity / -infinity sentinel that any encapsulated point replaces.</summary>
        public static CutterAabb Empty()
            => new(new System.Numerics.Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
                new System.Numerics.Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity));

        /// <summary>Return an AABB that includes <paramref name="p"/> beyond the current extent.</summary>
        public CutterAabb Encapsulate(System.Numerics.Vector3 p)
            => new(System.Numerics.Vector3.Min(Min, p),
                System.Numerics.Vector3.Max(Max, p));

        /// <summary>Return an AABB that includes both this box and <paramref name="other"/>.</summary>
        public CutterAabb Encapsulate(CutterAabb other)
            => new(System.Numerics.Vector3.Min(Min, other.Min),
                System.Numerics.Vector3.Max(Max, other.Max));
    }

    /// <summary>Binary BVH node. Leaf when Left or Right &lt; 0 (bounded by FirstTri/TriCount).</summary>
    public readonly struct CutterBvhNode
    {
        /// <summary>Lower bound of the node.</summary>
        public readonly System.Numerics.Vector3 Min;
        /// <summary>Upper bound of the node.</summary>
        public readonly System.Numerics.Vector3 Max;
        /// <summary>Left child index, or -1 when this node is a leaf.</summary>
        public readonly int Left;
        /// <summary>Right child index, or -1 when this node is a leaf.</summary>
        public readonly int Right;
        /// <summary>First triangle index in the permutation (-1 for interior nodes).</summary>
        public readonly int FirstTri;
        /// <summary>Triangle count for this leaf (0 on interior nodes).</summary>
        public readonly int TriCount;

        /// <summary>
        /// True when this node is a leaf — i.e. it bounds a contiguous run in the permutation array.
        /// </summary>
        public bool IsLeaf => Left < 0 || Right < 0;

        /// <summary>Build a leaf (-1, -1, firstTri, triCount) or an interior node (left, right, -1, 0).</summary>
        public CutterBvhNode(System.Numerics.Vector3 min, System.Numerics.Vector3 max, int left, int right, int firstTri, int triCount)
        {
            Min = min;
            Max = max;
            Left = left;
            Right = right;
            FirstTri = firstTri;
            TriCount = triCount;
        }
    }

    /// <summary>
    /// Builds a median-split binary BVH over cutter triangles, splitting on the longest axis of each node's bounds.
    /// </summary>
    public static class CutterBvhBuilder
    {
        /// <summary>
        /// Default maximum number of triangles per leaf.
        /// </summary>
        private const int s_maxLeafTrianglesPerLeaf = 8;
        /// <summary>
        /// Throws on a null or empty list. A maxLeafTriangles below 1 is raised to 1. The root
        /// always ends up as node 0 because it is allocated first.
        /// </summary>
        public static CutterBvhBuilder.Result Build(IReadOnlyList<CutterTriangle> triangles, int maxLeafTriangles = s_maxLeafTrianglesPerLeaf)
        {
            if (triangles == null)
                throw new ArgumentNullException(StringTable.GetText568());
            // An empty input is rejected here; otherwise the root bounds would stay at the
            // +infinity/-infinity sentinel.
            if (triangles.Count == 0)
                throw new ArgumentException(StringTable.GetText569(), StringTable.GetText568());
            // Without this clamp, a limit of 0 would never make a leaf: a one-triangle slice
            // splits into 0 and 1 triangles, and the 1-triangle half repeats without end.
            if (maxLeafTriangles < 1)
                maxLeafTriangles = 1;

            // Materialise values once; the permutation references this snapshot.
            var snapshot = new CutterTriangle[triangles.Count];
            for (int i = 0; i < triangles.Count; i++)
                snapshot[i] = triangles[i];

            var indices = new int[snapshot.Length];
            for (int i = 0; i < indices.Length; i++)
                indices[i] = i;

            // A binary tree whose leaves each hold at least one triangle has at most 2n-1 nodes,
            // so 2n slots avoid any regrowth.
            var nodes = new List<CutterBvhNode>(Math.Max(1, snapshot.Length * 2));

            int root = AllocateNode(nodes);
            BuildRecursive(
                nodes,
                snapshot,
                indices,
                root,
                0,
                indices.Length,
                maxLeafTriangles);
            // The root slot was a placeholder when allocated; BuildRecursive has filled it in
            // place by now.
            var rootNode = nodes[root];
            var rootBounds = new CutterAabb(rootNode.Min, rootNode.Max);

            return new Result
            {
                Triangles = snapshot,
                TriangleIndices = indices,
                Nodes = nodes.ToArray(),
                RootBounds = rootBounds,
            };
        }

        /// <summary>
        /// Recursive median-split BVH build over the permutation slice [start, start+count).
        /// </summary>
        private static void BuildRecursive(List<CutterBvhNode> nodes, CutterTriangle[] triangles, int[] indices, int nodeIndex, int start, int count, int maxLeafTriangles)
        {
            // Bounds are computed before the leaf test so leaves store tight bounds too.
            var bounds = ComputeBounds(triangles, indices, start, count);

            // When this fails, count is at least 2, so both halves below are non-empty. For
            // example, count 9 gives 4 left and 5 right.
            if (count <= maxLeafTriangles)
            {
                nodes[nodeIndex] = new CutterBvhNode(bounds.Min, bounds.Max, -1, -1, start, count);
                return;
            }

            // Choose the splitting axis as the longest extent.
            System.Numerics.Vector3 extent = bounds.Max - bounds.Min;

            // On a tie the lower axis wins: X over Y, and X or Y over Z. Zero extent on every axis
            // picks X.
            int splitAxis = 0;
            if (extent.Y > extent.X)
                splitAxis = 1;
            float bestExtent = splitAxis == 0 ? extent.X : extent.Y;
            if (extent.Z > bestExtent)
                splitAxis = 2;

            // Median split: sort this slice of the permutation along the chosen axis.
            int mid = start + count / 2;
            // The whole slice is sorted, so every index before mid has a centroid no greater on
            // this axis than those after it.
            SortByCentroid(triangles, indices, start, count, splitAxis, mid);

            // The two children sit next to each other (right == left + 1) and always after their
            // parent. Grandchildren are appended after both of them.
            int left  = AllocateNode(nodes);
            int right = AllocateNode(nodes);
            // The node structs are readonly, so the slot is replaced whole rather than edited.
            nodes[nodeIndex] = new CutterBvhNode(bounds.Min, bounds.Max, left, right, -1, 0);

            BuildRecursive(nodes, triangles, indices, left, start, mid - start, maxLeafTriangles);
            BuildRecursive(nodes, triangles, indices, right, mid, start + count - mid, maxLeafTriangles);
        }

        /// <summary>
        /// Reserve a node slot and return its index.
        /// </summary>
        private static int AllocateNode(List<CutterBvhNode> nodes)
        {
            int index = nodes.Count;
            // The default placeholder is overwritten by BuildRecursive before Build returns.
            nodes.Add(default);
            return index;
        }

        /// <summary>
        /// AABB over the permutation slice [startIndex, startIndex+count).
        /// </summary>
        private static CutterAabb ComputeBounds(CutterTriangle[] triangles, int[] indices, int startIndex, int count)
        {
            // With count 0 the sentinel would come back unchanged, but the split never produces an
            // empty slice.
            var bounds = CutterAabb.Empty();
            for (int i = 0; i < count; i++)
            {
                int triData = indices[startIndex + i];
                CutterTriangle tri = triangles[triData];
                bounds = bounds.Encapsulate(tri.VertexA);
                bounds = bounds.Encapsulate(tri.VertexB);
                bounds = bounds.Encapsulate(tri.VertexC);
            }
            return bounds;
        }

        /// <summary>
        /// Axis-wise component (0=x, 1=y, 2=z) of a vector.
        /// </summary>
        private static float AxisComponent(System.Numerics.Vector3 v, int axis)
            => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };

        /// <summary>
        /// In-place sort of permutation indices <paramref name="indices"/>[start..start+count) by centroid on axis
        /// <paramref name="splitAxis"/>.
        /// </summary>
        private static void SortByCentroid(CutterTriangle[] triangles, int[] indices, int start, int count, int splitAxis, int mid)
        {
            var helper = new CentroidComparer();
            helper.Triangles2 = triangles;
            helper.Axis = splitAxis;
            // Array.Sort is not stable, so triangles with equal centroids may end up in either
            // order. float.CompareTo sorts NaN before every number.
            Array.Sort(indices, start, count, Comparer<int>.Create(helper.CompareCentroids));
        }

        /// <summary>Result of <see cref="Build"/>: snapshot, leaf ordering, node stream, and root AABB.</summary>
        public sealed class Result
        {
            /// <summary>Snapshot of the source triangles.</summary>
            public required CutterTriangle[] Triangles;
            /// <summary>Permutation where leaf slot i draws from <see cref="Triangles"/>[TriangleIndices[i]].</summary>
            public required int[] TriangleIndices;
            /// <summary>Flattened BVH node stream; the root is node 0.</summary>
            public required CutterBvhNode[] Nodes;
            /// <summary>Root AABB over all triangles.</summary>
            public required CutterAabb RootBounds;
        }

        /// <summary>
        /// Holds the triangle array and axis for the comparison delegate, since Comparer.Create
        /// takes only a delegate.
        /// </summary>
        private sealed class CentroidComparer
        {
            public CutterTriangle[] Triangles2;
            public int Axis;

            internal int CompareCentroids(int left, int right)
            {
                // The centroid is recomputed on every comparison rather than cached.
                float s1 = CutterBvhBuilder.AxisComponent(Triangles2[left].Centroid, Axis);
                float s2 = CutterBvhBuilder.AxisComponent(Triangles2[right].Centroid, Axis);
                return s1.CompareTo(s2);
            }
        }
    }
}
