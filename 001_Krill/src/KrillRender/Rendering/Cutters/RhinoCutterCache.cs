/*
 * Caches one triangle BVH per Rhino cutter object, keyed by object id. GetOrBuild reads the vertex
 * count, face count and bounding box from meshes, Breps or extrusions, converting extrusions to
 * Breps first. It reuses the cached result while these still match; otherwise it triangulates the
 * geometry, builds a new BVH with CutterBvhBuilder and replaces the entry. Invalidate and Clear
 * drop entries, so the next call rebuilds.
 */
using System;
using System.Collections.Generic;
using Krill.Data;
using Krill.Diagnostics;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Rendering.Cutters {
    public sealed class RhinoCutterCache {
        /// <summary>
        /// Holds at most one entry per object id; a rebuild overwrites it.
        /// </summary>
        private readonly Dictionary<Guid, CacheEntry> cache = new Dictionary<Guid, CacheEntry>();

        private sealed class CacheEntry {
            public required Guid Id { get; init; }
            public required CutterBvhBuilder.Result Result { get; init; }
            public required BoundingBox Bounds { get; init; }
            public required int VertexCount { get; init; }
            public required int FaceCount { get; init; }
        }

        /// <summary>
        /// Returns a cached result without checking whether the geometry has changed since it was
        /// built.
        /// </summary>
        public bool TryGet(Guid id, out CutterBvhBuilder.Result? result) {
            if (cache.TryGetValue(id, out var entry)) {
                result = entry.Result;
                return true;
            }
            result = null;
            return false;
        }

        public void Invalidate(Guid id) {
            if (id == Guid.Empty) {
                return;
            }
            cache.Remove(id);
        }

        public void Clear() {
            cache.Clear();
        }

        /// <summary>
        /// Throws for a null object or an empty id.
        /// </summary>
        public CutterBvhBuilder.Result GetOrBuild(RhinoObject obj) {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var id = obj.Id;
            if (id == Guid.Empty) throw new ArgumentException("Invalid Rhino object id.", nameof(obj));

            var (vertexCount, faceCount, bb) = GetGeometryMetrics(obj);

            // A hit needs equal counts, both boxes valid, and both corners within 0.001.
            // BoundingBox.Empty is not valid, so unsupported geometry or a failed extrusion
            // conversion rebuilds on every call. An edit that keeps the counts and the box, such
            // as moving an interior mesh vertex, returns the cached result until Invalidate.
            if (cache.TryGetValue(id, out var entry)) {
                if (entry.VertexCount == vertexCount && entry.FaceCount == faceCount && entry.Bounds.IsValid && bb.IsValid) {
                    if (entry.Bounds.Min.DistanceTo(bb.Min) < 0.001 && entry.Bounds.Max.DistanceTo(bb.Max) < 0.001) {
                        return entry.Result;
                    }
                }
            }

            var triangles = GetTriangles(obj);
            var bvhResult = CutterBvhBuilder.Build(triangles, 8);

            cache[id] = new CacheEntry {
                Id = id,
                Result = bvhResult,
                Bounds = bb,
                VertexCount = vertexCount,
                FaceCount = faceCount
            };

            return bvhResult;
        }

        /// <summary>
        /// Extrusion counts come from the Brep it converts to, which keeps them comparable between
        /// calls; a throwing or null conversion gives zero counts and an empty box.
        /// </summary>
        private static (int vertexCount, int faceCount, BoundingBox bb) GetGeometryMetrics(RhinoObject obj) {
            if (obj.Geometry is Mesh mesh) {
                return (mesh.Vertices.Count, mesh.Faces.Count, mesh.GetBoundingBox(true));
            } else if (obj.Geometry is Brep brep) {
                return (brep.Vertices.Count, brep.Faces.Count, brep.GetBoundingBox(true));
            } else if (obj.Geometry is Extrusion extrusion) {
                Brep? extrusionBrep = null;
                try {
                    extrusionBrep = extrusion.ToBrep();
                } catch { extrusionBrep = null; }
                if (extrusionBrep == null) {
                    return (0, 0, BoundingBox.Empty);
                }
                return (extrusionBrep.Vertices.Count, extrusionBrep.Faces.Count, extrusionBrep.GetBoundingBox(true));
            }
            return (0, 0, BoundingBox.Empty);
        }

        /// <summary>
        /// Breps and extrusions are meshed with CutterMeshingParametersHelper settings. Other
        /// geometry types yield no triangles, and GetOrBuild still builds and caches a BVH from
        /// that empty list.
        /// </summary>
        private static List<CutterTriangle> GetTriangles(RhinoObject obj) {
            if (obj.Geometry is Mesh mesh) {
                return MeshToTriangles(mesh);
            } else if (obj.Geometry is Brep brep) {
                var meshes = Mesh.CreateFromBrep(brep, CutterMeshingParametersHelper.Create());
                return MeshArrayToTriangles(meshes);
            } else if (obj.Geometry is Extrusion extrusion) {
                Brep? extrusionBrep = null;
                try {
                    extrusionBrep = extrusion.ToBrep();
                } catch { extrusionBrep = null; }
                if (extrusionBrep == null) {
                    return new List<CutterTriangle>();
                }
                var meshes = Mesh.CreateFromBrep(extrusionBrep, CutterMeshingParametersHelper.Create());
                return MeshArrayToTriangles(meshes);
            }
            return new List<CutterTriangle>();
        }

        /// <summary>
        /// Skips a null array and any null meshes inside it.
        /// </summary>
        private static List<CutterTriangle> MeshArrayToTriangles(Mesh[]? meshes) {
            var result = new List<CutterTriangle>();
            if (meshes == null) return result;
            foreach (var m in meshes) {
                if (m != null) {
                    result.AddRange(MeshToTriangles(m));
                }
            }
            return result;
        }

        /// <summary>
        /// Quads are split along the a–c diagonal into (a, b, c) and (a, c, d). The initial
        /// capacity is the face count, so quads may grow the list.
        /// </summary>
        private static List<CutterTriangle> MeshToTriangles(Mesh mesh) {
            var triangles = new List<CutterTriangle>(Math.Max(0, mesh.Faces.Count));
            var vertices = mesh.Vertices;
            var faces = mesh.Faces;

            for (int i = 0; i < faces.Count; ++i) {
                var face = faces[i];
                var a = ToVector3(vertices[face.A]);
                var b = ToVector3(vertices[face.B]);
                var c = ToVector3(vertices[face.C]);

                if (face.IsQuad) {
                    var d = ToVector3(vertices[face.D]);
                    triangles.Add(new CutterTriangle(a, b, c));
                    triangles.Add(new CutterTriangle(a, c, d));
                } else {
                    triangles.Add(new CutterTriangle(a, b, c));
                }
            }
            return triangles;
        }

        private static System.Numerics.Vector3 ToVector3(Point3f p) {
            return new System.Numerics.Vector3(p.X, p.Y, p.Z);
        }
    }
}
