using System;
using System.Collections.Generic;
using System.Numerics;

namespace Krill.Rendering.Cutters
{
    public readonly struct CutterTriangle
    {
        public readonly Vector3 VertexA;
        public readonly Vector3 VertexB;
        public readonly Vector3 VertexC;

        public CutterTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            VertexA = a;
            VertexB = b;
            VertexC = c;
        }

        public Vector3 Centroid => (VertexA + VertexB + VertexC) * (1f / 3f);
    }

    public readonly struct CutterAabb
    {
        public readonly Vector3 Min;
        public readonly Vector3 Max;

        public CutterAabb(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        public static CutterAabb Empty() =>
            new CutterAabb(
                new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
                new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity));

        public CutterAabb Encapsulate(Vector3 p) => new CutterAabb(Vector3.Min(Min, p), Vector3.Max(Max, p));
        public CutterAabb Encapsulate(CutterAabb other) =>
            new CutterAabb(Vector3.Min(Min, other.Min), Vector3.Max(Max, other.Max));
    }

    public readonly struct CutterBvhNode
    {
        // Leaves keep Left/Right = -1; inner nodes keep FirstTri = -1 and TriCount = 0.
        public readonly Vector3 Min;
        public readonly Vector3 Max;
        public readonly int Left;
        public readonly int Right;
        public readonly int FirstTri;
        public readonly int TriCount;

        public bool IsLeaf => Left < 0 || Right < 0;

        public CutterBvhNode(Vector3 min, Vector3 max, int left, int right, int firstTri, int triCount)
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
    /// Median-split AABB BVH over cutter triangles, built over an array of triangle indices.
    /// </summary>
    public static class CutterBvhBuilder
    {
        public sealed class Result
        {
            public required CutterTriangle[] Triangles;
            public required int[] TriangleIndices;
            public required CutterBvhNode[] Nodes;
            public required CutterAabb RootBounds;
        }

        private const int LeafTriangleCount = 8;

        public static Result Build(IReadOnlyList<CutterTriangle> triangles, int maxLeafTriangles = LeafTriangleCount)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (triangles.Count == 0) throw new ArgumentException("Cutter BVH requires at least one triangle.", nameof(triangles));
            if (maxLeafTriangles < 1) maxLeafTriangles = 1;

            var localTris = new CutterTriangle[triangles.Count];
            for (int i = 0; i < triangles.Count; i++) localTris[i] = triangles[i];

            var indices = new int[localTris.Length];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;

            var nodes = new List<CutterBvhNode>(Math.Max(1, localTris.Length * 2));
            int rootIndex = AllocateNode(nodes);
            BuildNode(nodes, localTris, indices, rootIndex, 0, indices.Length, maxLeafTriangles);

            var root = nodes[rootIndex];
            return new Result
            {
                Triangles = localTris,
                TriangleIndices = indices,
                Nodes = nodes.ToArray(),
                RootBounds = new CutterAabb(root.Min, root.Max),
            };
        }

        private static void BuildNode(
            List<CutterBvhNode> nodes,
            CutterTriangle[] tris,
            int[] triIndices,
            int nodeIndex,
            int first,
            int count,
            int maxLeaf)
        {
            var bounds = ComputeBounds(tris, triIndices, first, count);

            if (count <= maxLeaf)
            {
                nodes[nodeIndex] = new CutterBvhNode(bounds.Min, bounds.Max, -1, -1, first, count);
                return;
            }

            var size = bounds.Max - bounds.Min;
            int axis = 0;
            if (size.Y > size.X) axis = 1;
            float chosen = axis == 0 ? size.X : size.Y;
            if (size.Z > chosen) axis = 2;
            int mid = first + count / 2;
            Partition(tris, triIndices, first, count, axis, mid);

            int leftNode = AllocateNode(nodes);
            int rightNode = AllocateNode(nodes);

            // Parent AABB is recorded before the children are built.
            nodes[nodeIndex] = new CutterBvhNode(bounds.Min, bounds.Max, leftNode, rightNode, -1, 0);

            BuildNode(nodes, tris, triIndices, leftNode, first, mid - first, maxLeaf);
            BuildNode(nodes, tris, triIndices, rightNode, mid, (first + count) - mid, maxLeaf);
        }

        private static int AllocateNode(List<CutterBvhNode> nodes)
        {
            int idx = nodes.Count;
            nodes.Add(default);
            return idx;
        }

        private static CutterAabb ComputeBounds(CutterTriangle[] tris, int[] triIndices, int first, int count)
        {
            var bounds = CutterAabb.Empty();
            for (int i = 0; i < count; i++)
            {
                int v = triIndices[first + i];
                var t = tris[v];
                bounds = bounds.Encapsulate(t.VertexA).Encapsulate(t.VertexB).Encapsulate(t.VertexC);
            }
            return bounds;
        }

        private static float AxisValue(Vector3 p, int axis) => axis switch
        {
            0 => p.X,
            1 => p.Y,
            _ => p.Z
        };

        private static void Partition(
            CutterTriangle[] tris,
            int[] triIndices,
            int first,
            int count,
            int axis,
            int mid)
        {
            var comparer = Comparer<int>.Create((a, b) =>
            {
                float av = AxisValue(tris[a].Centroid, axis);
                float bv = AxisValue(tris[b].Centroid, axis);
                return av.CompareTo(bv);
            });
            Array.Sort(triIndices, first, count, comparer);
        }
    }
}
