/*
 * Builds six clip planes from view and projection matrices and uses them to test splat positions
 * as spheres. BuildFrustumFromMatrices multiplies projection by view in column-major order and
 * forms each plane from sums and differences of rows of the product. It then normalizes the planes
 * so plane distances are in world units. A Frustum can then test spheres on the CPU through
 * CullSplats, or copy its planes into a native plane set in a fixed slot order.
 */
using System;
using Krill.Data;
using Licensing;

namespace Krill.Rendering;

public class FrustumCuller
{
    /// <summary>
    /// Plane equation nx*x + ny*y + nz*z + d; with the signs used in the extraction, points inside
    /// the frustum give non-negative values.
    /// </summary>
    public struct Plane
    {
        public float NormalX, NormalY, NormalZ, Distance;

        public Plane(float normalX, float normalY, float normalZ, float distance)
        {
            NormalX = normalX; NormalY = normalY; NormalZ = normalZ; Distance = distance;
        }

        public void Normalize()
        {
            // Dividing d by the same length keeps the plane in place. Planes whose normal length
            // is 0.0001 or less stay unscaled.
            float length = (float)Math.Sqrt(NormalX * NormalX + NormalY * NormalY + NormalZ * NormalZ);
            if (length > 0.0001f)
            {
                NormalX /= length;
                NormalY /= length;
                NormalZ /= length;
                Distance /= length;
            }
        }

        public float DistanceToPoint(float x, float y, float z)
        {
            return NormalX * x + NormalY * y + NormalZ * z + Distance;
        }

        /// <summary>
        /// Negating all four terms describes the same plane with its inside and outside swapped.
        /// </summary>
        public void Flip()
        {
            NormalX = -NormalX;
            NormalY = -NormalY;
            NormalZ = -NormalZ;
            Distance = -Distance;
        }
    }

    public struct Frustum
    {
        public Plane Left, Right, Bottom, Top, Near, Far;

        /// <summary>
        /// A sphere is rejected only when its centre lies more than radius behind a single plane.
        /// With radius 100, a distance of -150 rejects the sphere and -50 keeps it. The Near plane
        /// is not checked here.
        /// </summary>
        public bool IsSphereVisible(float x, float y, float z, float radius)
        {
            if (Left.DistanceToPoint(x, y, z) < -radius) return false;
            if (Right.DistanceToPoint(x, y, z) < -radius) return false;
            if (Bottom.DistanceToPoint(x, y, z) < -radius) return false;
            if (Top.DistanceToPoint(x, y, z) < -radius) return false;
            if (Far.DistanceToPoint(x, y, z) < -radius) return false;
            return true;
        }

        /// <summary>
        /// Each plane gets a fixed slot from 0 to 5, so reordering these calls changes which plane
        /// lands in which slot.
        /// </summary>
        internal void WritePlanesTo(ref NativeFrustumPlaneSet planeSet)
        {
            planeSet.SetPlane(0, Left.NormalX, Left.NormalY, Left.NormalZ, Left.Distance);
            planeSet.SetPlane(1, Right.NormalX, Right.NormalY, Right.NormalZ, Right.Distance);
            planeSet.SetPlane(2, Bottom.NormalX, Bottom.NormalY, Bottom.NormalZ, Bottom.Distance);
            planeSet.SetPlane(3, Top.NormalX, Top.NormalY, Top.NormalZ, Top.Distance);
            planeSet.SetPlane(4, Near.NormalX, Near.NormalY, Near.NormalZ, Near.Distance);
            planeSet.SetPlane(5, Far.NormalX, Far.NormalY, Far.NormalZ, Far.Distance);
        }
    }

    /// <summary>
    /// Build a frustum from view and projection matrices.
    /// </summary>
    public static Frustum BuildFrustumFromMatrices(float[] viewMatrix, float[] projectionMatrix)
    {
        // Combine: clip = projection * view * point
        // So combined = projection * view
        float[] combined = MultiplyMatrices(projectionMatrix, viewMatrix);

        Frustum frustum = new Frustum();

        // Gribb/Hartmann frustum extraction
        frustum.Left = new Plane(
            combined[3] + combined[0],
            combined[7] + combined[4],
            combined[11] + combined[8],
            combined[15] + combined[12]
        );

        // In the column-major product, elements 3, 7, 11 and 15 form row 4 and elements 0, 4, 8
        // and 12 form row 1. Left is row 4 plus row 1 (x >= -w) and Right is row 4 minus row 1 (x
        // <= w).
        frustum.Right = new Plane(
            combined[3] - combined[0],
            combined[7] - combined[4],
            combined[11] - combined[8],
            combined[15] - combined[12]
        );

        // Bottom and Top use row 2 (elements 1, 5, 9 and 13) in the same way, bounding clip y
        // between -w and w.
        frustum.Bottom = new Plane(
            combined[3] + combined[1],
            combined[7] + combined[5],
            combined[11] + combined[9],
            combined[15] + combined[13]
        );

        frustum.Top = new Plane(
            combined[3] - combined[1],
            combined[7] - combined[5],
            combined[11] - combined[9],
            combined[15] - combined[13]
        );

        // Near and Far use row 3 (elements 2, 6, 10 and 14), bounding clip z between -w and w.
        frustum.Near = new Plane(
            combined[3] + combined[2],
            combined[7] + combined[6],
            combined[11] + combined[10],
            combined[15] + combined[14]
        );

        frustum.Far = new Plane(
            combined[3] - combined[2],
            combined[7] - combined[6],
            combined[11] - combined[10],
            combined[15] - combined[14]
        );

        // Normalize all planes
        frustum.Left.Normalize();
        // Without this step each plane's distances would be scaled by its own normal length, so
        // comparing them with one radius in IsSphereVisible would mean something different for
        // each plane.
        frustum.Right.Normalize();
        frustum.Bottom.Normalize();
        frustum.Top.Normalize();
        frustum.Near.Normalize();
        frustum.Far.Normalize();

        return frustum;
    }

    /// <summary>
    /// Both inputs are 16-element column-major arrays. Each result[col*4+row] is the sum over k of
    /// a[k*4+row]*b[col*4+k], which gives a times b; with a as the identity, the result equals b.
    /// </summary>
    private static float[] MultiplyMatrices(float[] a, float[] b)
    {
        float[] result = new float[16];
        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                result[col * 4 + row] =
                    a[row] * b[col * 4] +
                    a[4 + row] * b[col * 4 + 1] +
                    a[8 + row] * b[col * 4 + 2] +
                    a[12 + row] * b[col * 4 + 3];
            }
        }
        return result;
    }

    /// <summary>
    /// Cull splats against the frustum (sphere-vs-plane test).
    /// The conservativeRadius parameter should be set high enough to encompass typical splat scales.
    /// A conservative approach errs on the side of keeping potentially-visible splats.
    /// </summary>
    public static int[] CullSplats(SplatData[] splats, Frustum frustum, float conservativeRadius = 100.0f)
    {
        // The first pass only counts visible splats so the result array can be sized exactly. The
        // second pass repeats the same test to fill it, so the test runs twice per splat. Indices
        // come out in ascending order, and empty input gives an empty array.
        int visibleCount = 0;
        for (int i = 0; i < splats.Length; i++)
        {
            if (frustum.IsSphereVisible(splats[i].PositionX, splats[i].PositionY, splats[i].PositionZ, conservativeRadius))
                visibleCount++;
        }

        int[] visible = new int[visibleCount];
        int idx = 0;
        for (int i = 0; i < splats.Length; i++)
        {
            if (frustum.IsSphereVisible(splats[i].PositionX, splats[i].PositionY, splats[i].PositionZ, conservativeRadius))
                visible[idx++] = i;
        }

        return visible;
    }
}
