using Krill.Domain;
using Rhino.Display;
using Rhino.Geometry;

namespace Clipping
{
    /// <summary>Rhino-side constructors of the host-neutral <c>Krill.Domain</c> values.</summary>
    internal static class KrillRhinoConversions
    {
        extension(KrillMatrix4x4)
        {
            /// <summary>The transform as floats, same rows and columns (translation in M03/M13/M23).</summary>
            public static KrillMatrix4x4 FromRhinoTransform(Transform t) => new(
                (float)t.M00, (float)t.M01, (float)t.M02, (float)t.M03,
                (float)t.M10, (float)t.M11, (float)t.M12, (float)t.M13,
                (float)t.M20, (float)t.M21, (float)t.M22, (float)t.M23,
                (float)t.M30, (float)t.M31, (float)t.M32, (float)t.M33);
        }

        extension(KrillAabb)
        {
            /// <summary>The box as floats; an invalid box gives <see cref="KrillAabb.Empty"/>.</summary>
            public static KrillAabb FromBoundingBox(BoundingBox box) => box.IsValid
                ? new KrillAabb(
                    new KrillVector3((float)box.Min.X, (float)box.Min.Y, (float)box.Min.Z),
                    new KrillVector3((float)box.Max.X, (float)box.Max.Y, (float)box.Max.Z))
                : KrillAabb.Empty;
        }

        extension(KrillCameraProjection)
        {
            /// <summary>
            /// Camera at the viewport's camera location; scale = heightPx · 0.5 · P[5] of the viewport frustum's
            /// projection (heightPx · near / (top − bottom) in perspective, heightPx / (top − bottom) when parallel).
            /// <see cref="KrillCameraProjection.None"/> when the frustum is unavailable or degenerate.
            /// </summary>
            public static KrillCameraProjection FromViewport(RhinoViewport viewport, int heightPx)
            {
                if (viewport == null || !viewport.GetFrustum(out _, out _, out double bottom, out double top, out double near, out _))
                {
                    return KrillCameraProjection.None;
                }

                bool parallel = viewport.IsParallelProjection;
                double scale = Math.Max(1, heightPx) * (parallel ? 1.0 : near) / (top - bottom);
                if (!double.IsFinite(scale) || scale <= 0.0)
                {
                    return KrillCameraProjection.None;
                }

                Point3d eye = viewport.CameraLocation;
                return new KrillCameraProjection(new KrillVector3((float)eye.X, (float)eye.Y, (float)eye.Z), (float)scale, parallel, true);
            }
        }
    }
}
