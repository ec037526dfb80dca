// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using Rhino.DocObjects;

namespace Rhino.Geometry;

public enum MeshType
{
    Default = 0,
    Render = 1,
    Analysis = 2,
    Preview = 3,
    Any = 4,
}

public class MeshingParameters
{
    public static MeshingParameters FastRenderMesh => new MeshingParameters();
    public double Tolerance { get; set; }
    public bool SimplePlanes { get; set; }
    public bool RefineGrid { get; set; }
    public bool JaggedSeams { get; set; }
}

public struct MeshFace
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsQuad => C != D;
}

public sealed class MeshVertexList : IEnumerable<Point3f>
{
    internal readonly List<Point3f> Items = new List<Point3f>();
    public int Count => Items.Count;
    public Point3f this[int index] { get => Items[index]; set => Items[index] = value; }
    public int Add(float x, float y, float z) { Items.Add(new Point3f(x, y, z)); return Items.Count - 1; }
    public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
    public int Add(Point3f vertex) { Items.Add(vertex); return Items.Count - 1; }
    public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshFaceList : IEnumerable<MeshFace>
{
    internal readonly List<MeshFace> Items = new List<MeshFace>();
    public int Count => Items.Count;
    public int QuadCount => Items.Count(f => f.IsQuad);
    public int TriangleCount => Items.Count(f => !f.IsQuad);
    public MeshFace this[int index] { get => Items[index]; set => Items[index] = value; }
    public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
    public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
    public int AddFace(MeshFace face) { Items.Add(face); return Items.Count - 1; }
    public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshVertexNormalList : IEnumerable<Vector3f>
{
    readonly Mesh _mesh;
    internal readonly List<Vector3f> Items = new List<Vector3f>();
    internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }
    public int Count => Items.Count;
    public Vector3f this[int index] => Items[index];

    // Area-weighted vertex normals from the faces.
    public bool ComputeNormals()
    {
        var sums = new Vector3d[_mesh.Vertices.Count];
        foreach (var f in _mesh.Faces)
        {
            foreach (var (i, j, k) in Mesh.Triangles(f))
            {
                Point3d a = _mesh.Vertices[i], b = _mesh.Vertices[j], c = _mesh.Vertices[k];
                var n = Vector3d.CrossProduct(b - a, c - a);
                sums[i] += n; sums[j] += n; sums[k] += n;
            }
        }
        Items.Clear();
        foreach (var s in sums)
        {
            var n = s;
            n.Unitize();
            Items.Add((Vector3f)n);
        }
        return _mesh.Faces.Count > 0;
    }

    public IEnumerator<Vector3f> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Mesh : GeometryBase
{
    public Mesh()
    {
        Vertices = new MeshVertexList();
        Faces = new MeshFaceList();
        Normals = new MeshVertexNormalList(this);
    }

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public override ObjectType ObjectType => ObjectType.Mesh;

    public override bool IsValid =>
        Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f =>
            f.A >= 0 && f.B >= 0 && f.C >= 0 && f.D >= 0 &&
            f.A < Vertices.Count && f.B < Vertices.Count && f.C < Vertices.Count && f.D < Vertices.Count);

    internal static IEnumerable<(int, int, int)> Triangles(MeshFace f)
    {
        yield return (f.A, f.B, f.C);
        if (f.IsQuad) yield return (f.A, f.C, f.D);
    }

    static IEnumerable<(int, int)> Edges(MeshFace f)
    {
        yield return (f.A, f.B);
        yield return (f.B, f.C);
        if (f.IsQuad) { yield return (f.C, f.D); yield return (f.D, f.A); }
        else yield return (f.C, f.A);
    }

    // Closed when every edge (by vertex position) is shared by exactly two faces.
    public bool IsClosed
    {
        get
        {
            if (Faces.Count == 0) return false;
            var key = new Dictionary<Point3f, int>();
            int Weld(int i) => key.TryGetValue(Vertices[i], out var k) ? k : key[Vertices[i]] = key.Count;
            var counts = new Dictionary<(int, int), int>();
            foreach (var f in Faces)
                foreach (var (i, j) in Edges(f))
                {
                    int a = Weld(i), b = Weld(j);
                    if (a == b) continue;
                    var e = a < b ? (a, b) : (b, a);
                    counts[e] = counts.TryGetValue(e, out var n) ? n + 1 : 1;
                }
            return counts.Count > 0 && counts.Values.All(n => n == 2);
        }
    }

    public void Append(Mesh other)
    {
        if (other == null) return;
        int offset = Vertices.Count;
        Vertices.Items.AddRange(other.Vertices.Items);
        foreach (var f in other.Faces)
            Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
        if (other.Normals.Count == other.Vertices.Count && Normals.Count == offset)
            Normals.Items.AddRange(other.Normals.Items);
        else
            Normals.Items.Clear();
    }

    public void Append(IEnumerable<Mesh> meshes)
    {
        foreach (var m in meshes) Append(m);
    }

    // Removes vertices no face uses.
    public bool Compact()
    {
        var used = new bool[Vertices.Count];
        foreach (var f in Faces) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
        var map = new int[Vertices.Count];
        var verts = new List<Point3f>();
        var normals = new List<Vector3f>();
        bool keepNormals = Normals.Count == Vertices.Count;
        for (int i = 0; i < used.Length; i++)
        {
            map[i] = -1;
            if (!used[i]) continue;
            map[i] = verts.Count;
            verts.Add(Vertices[i]);
            if (keepNormals) normals.Add(Normals.Items[i]);
        }
        Vertices.Items.Clear();
        Vertices.Items.AddRange(verts);
        Normals.Items.Clear();
        Normals.Items.AddRange(normals);
        for (int i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            Faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
        }
        return true;
    }

    // Ray casting: counts crossings of a ray from the point along a skewed direction.
    public bool IsPointInside(Point3d point, double tolerance, bool strictlyInside)
    {
        if (!IsClosed || !GetBoundingBox(true).Contains(point)) return false;
        double closest = double.MaxValue;
        int crossings = 0;
        var dir = new Vector3d(0.5773502691896258, 0.5772502691896258, 0.5774502691896258);
        foreach (var f in Faces)
            foreach (var (i, j, k) in Triangles(f))
            {
                Point3d a = Vertices[i], b = Vertices[j], c = Vertices[k];
                closest = Math.Min(closest, DistanceToTriangle(point, a, b, c));
                if (RayHitsTriangle(point, dir, a, b, c)) crossings++;
            }
        if (closest <= tolerance) return !strictlyInside;
        return crossings % 2 == 1;
    }

    static bool RayHitsTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
    {
        Vector3d e1 = b - a, e2 = c - a;
        var p = Vector3d.CrossProduct(d, e2);
        double det = e1 * p;
        if (Math.Abs(det) < 1e-15) return false;
        double inv = 1.0 / det;
        var s = o - a;
        double u = (s * p) * inv;
        if (u < 0 || u > 1) return false;
        var q = Vector3d.CrossProduct(s, e1);
        double v = (d * q) * inv;
        if (v < 0 || u + v > 1) return false;
        return (e2 * q) * inv > 0;
    }

    static double DistanceToTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        var n = Vector3d.CrossProduct(b - a, c - a);
        if (n.Unitize())
        {
            double dist = (p - a) * n;
            var proj = p - n * dist;
            if (Inside(proj, a, b, c, n)) return Math.Abs(dist);
        }
        return Math.Min(new Line(a, b).DistanceTo(p, true), Math.Min(new Line(b, c).DistanceTo(p, true), new Line(c, a).DistanceTo(p, true)));
    }

    static bool Inside(Point3d p, Point3d a, Point3d b, Point3d c, Vector3d n) =>
        Vector3d.CrossProduct(b - a, p - a) * n >= 0 && Vector3d.CrossProduct(c - b, p - b) * n >= 0
        && Vector3d.CrossProduct(a - c, p - c) * n >= 0;

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Items.Select(v => (Point3d)v));

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Vertices.Count; i++)
        {
            var p = Vertices[i];
            p.Transform(xform);
            Vertices[i] = p;
        }
        if (Normals.Count > 0) Normals.ComputeNormals();
        return true;
    }

    public override GeometryBase Duplicate()
    {
        var m = new Mesh();
        m.Append(this);
        return m;
    }

    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        if (brep == null || !brep.IsValid) return null;
        var m = new Mesh();
        foreach (var p in brep.VertexPoints) m.Vertices.Add(p);
        foreach (var loop in brep.FaceLoops)
        {
            if (loop.Length == 3) m.Faces.AddFace(loop[0], loop[1], loop[2]);
            else if (loop.Length == 4) m.Faces.AddFace(loop[0], loop[1], loop[2], loop[3]);
            else
                for (int i = 1; i + 1 < loop.Length; i++) m.Faces.AddFace(loop[0], loop[i], loop[i + 1]);
        }
        m.Normals.ComputeNormals();
        return new[] { m };
    }

}

// A boundary representation made of planar polygon faces over shared vertices.
public sealed class Brep : GeometryBase
{
    internal readonly List<Point3d> VertexPoints = new List<Point3d>();
    internal readonly List<int[]> FaceLoops = new List<int[]>();

    public sealed class ComponentCount
    {
        readonly Func<int> _count;
        internal ComponentCount(Func<int> count) { _count = count; }
        public int Count => _count();
    }

    public ComponentCount Vertices => new ComponentCount(() => VertexPoints.Count);
    public ComponentCount Faces => new ComponentCount(() => FaceLoops.Count);
    public override ObjectType ObjectType => ObjectType.Brep;

    public override bool IsValid => VertexPoints.Count >= 3 && FaceLoops.Count > 0
        && FaceLoops.All(l => l.Length >= 3 && l.All(i => i >= 0 && i < VertexPoints.Count));

    // Solid when every edge is shared by exactly two faces.
    public bool IsSolid
    {
        get
        {
            var counts = new Dictionary<(int, int), int>();
            foreach (var loop in FaceLoops)
                for (int i = 0; i < loop.Length; i++)
                {
                    int a = loop[i], b = loop[(i + 1) % loop.Length];
                    var e = a < b ? (a, b) : (b, a);
                    counts[e] = counts.TryGetValue(e, out var n) ? n + 1 : 1;
                }
            return counts.Count > 0 && counts.Values.All(n => n == 2);
        }
    }

    public static Brep CreateFromBox(BoundingBox box)
    {
        var corners = box.GetCorners();
        return corners == null ? null : CreateFromCornerPoints(corners);
    }

    // Eight corners: bottom 0-3 counter-clockwise seen from above, top 4-7 above them.
    public static Brep CreateFromCornerPoints(IEnumerable<Point3d> corners)
    {
        var b = new Brep();
        b.VertexPoints.AddRange(corners);
        if (b.VertexPoints.Count != 8) return null;
        b.FaceLoops.AddRange(new[]
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
        });
        return b;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(VertexPoints);

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < VertexPoints.Count; i++) VertexPoints[i] = xform * VertexPoints[i];
        return true;
    }

    public override GeometryBase Duplicate()
    {
        var b = new Brep();
        b.VertexPoints.AddRange(VertexPoints);
        b.FaceLoops.AddRange(FaceLoops.Select(l => l.ToArray()));
        return b;
    }

    public Brep DuplicateBrep() => (Brep)Duplicate();
}

// A profile extruded along a path, kept as the Brep it makes.
public sealed class Extrusion : GeometryBase
{
    readonly Brep _brep;

    public Extrusion(Brep brep, int profileCount = 1)
    {
        _brep = brep;
        ProfileCount = profileCount;
    }

    public int ProfileCount { get; }
    public bool IsSolid => _brep?.IsSolid ?? false;
    public override bool IsValid => _brep?.IsValid ?? false;
    public override ObjectType ObjectType => ObjectType.Extrusion;
    public Brep ToBrep() => _brep?.DuplicateBrep();
    public override BoundingBox GetBoundingBox(bool accurate) => _brep?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
    public override bool Transform(Transform xform) => _brep != null && _brep.Transform(xform);
    public override GeometryBase Duplicate() => new Extrusion(_brep?.DuplicateBrep(), ProfileCount);
}

public class RTreeEventArgs : EventArgs
{
    internal RTreeEventArgs(int id) { Id = id; }
    public int Id { get; }
    public bool Cancel { get; set; }
}

// Point index answering box queries.
public sealed class RTree
{
    readonly List<(int id, BoundingBox box)> _items = new List<(int, BoundingBox)>();

    public int Count => _items.Count;

    public static RTree CreateFromPointArray(IEnumerable<Point3d> points)
    {
        var tree = new RTree();
        int i = 0;
        foreach (var p in points) tree.Insert(p, i++);
        return tree;
    }

    public bool Insert(Point3d point, int elementId) { _items.Add((elementId, new BoundingBox(point, point))); return true; }
    public bool Insert(BoundingBox box, int elementId) { _items.Add((elementId, box)); return true; }

    public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
    {
        bool any = false;
        foreach (var (id, b) in _items)
        {
            if (b.Max.X < box.Min.X || b.Min.X > box.Max.X || b.Max.Y < box.Min.Y || b.Min.Y > box.Max.Y
                || b.Max.Z < box.Min.Z || b.Min.Z > box.Max.Z) continue;
            any = true;
            var e = new RTreeEventArgs(id);
            callback?.Invoke(this, e);
            if (e.Cancel) break;
        }
        return any;
    }
}
