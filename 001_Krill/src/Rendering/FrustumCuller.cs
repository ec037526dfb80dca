using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace Krill.Rendering
{
    /// <summary>
    /// Provides frustum culling for Gaussian splats to avoid rendering/sorting splats outside view
    /// </summary>
    public class FrustumCuller
    {
        /// <summary>
        /// Represents a plane as NormalX*x + NormalY*y + NormalZ*z + Distance = 0
        /// </summary>
        public struct Plane
        {
            public float NormalX, NormalY, NormalZ, Distance;

            public Plane(float a, float b, float c, float d)
            {
                NormalX = a; NormalY = b; NormalZ = c; Distance = d;
            }

            /// <summary>
            /// Normalize the plane equation
            /// </summary>
            public void Normalize()
            {
                // Planes whose normal is shorter than 0.0001 are left unscaled, which avoids
                // dividing by a near-zero length.
                float length = (float)Math.Sqrt(NormalX * NormalX + NormalY * NormalY + NormalZ * NormalZ);
                if (length > 0.0001f)
                {
                    NormalX /= length;
                    NormalY /= length;
                    NormalZ /= length;
                    Distance /= length;
                }
            }

            /// <summary>
            /// Get signed distance from point to plane (positive = in front, negative = behind)
            /// </summary>
            public float DistanceToPoint(float x, float y, float z)
            {
                // The result is a true distance only when the normal is unit length; otherwise it
                // is scaled by that length.
                return NormalX * x + NormalY * y + NormalZ * z + Distance;
            }

            /// <summary>
            /// Flip the plane normal
            /// </summary>
            public void Flip()
            {
                NormalX = -NormalX; NormalY = -NormalY; NormalZ = -NormalZ; Distance = -Distance;
            }

            /// <summary>
            /// Transform this plane by a Rhino transformation matrix
            /// </summary>
            public void Transform(Transform xform)
            {
                // Point on plane: (-D/|N|^2)*N where N is the plane normal
                Vector3d normal = new Vector3d(NormalX, NormalY, NormalZ);
                // The squared length is intended, because the point -D/|N|^2 * N satisfies N·P + D
                // = 0. For N = (0,0,2) and D = -4 it gives (0,0,2), and 2*2 - 4 = 0.
                double normalLength = normal.SquareLength;

                // A near-zero normal is left as is, since no point on the plane can be found.
                if (normalLength < 0.000001)
                    return; // Degenerate plane

                Vector3d pointVec = normal * (-Distance / normalLength);
                Point3d pointOnPlane = new Point3d(pointVec.X, pointVec.Y, pointVec.Z);

                // Transform the plane using Rhino's built-in method
                Rhino.Geometry.Plane rhinoPlane = new Rhino.Geometry.Plane(pointOnPlane, normal);
                rhinoPlane.Transform(xform);

                // Extract the transformed plane equation
                double[] eq = rhinoPlane.GetPlaneEquation();

                NormalX = (float)eq[0];
                NormalY = (float)eq[1];
                NormalZ = (float)eq[2];
                Distance = (float)eq[3];

                // This rescales the extracted equation to a unit normal, so DistanceToPoint stays
                // comparable with a world-space radius.
                Normalize();
            }
        }

        /// <summary>
        /// Frustum defined by 6 planes (left, right, bottom, top, near, far)
        /// </summary>
        public struct Frustum
        {
            public Plane Left;
            public Plane Right;
            public Plane Bottom;
            public Plane Top;
            public Plane Near;
            public Plane Far;

            /// <summary>
            /// Test if a sphere (center + radius) is potentially visible in the frustum
            /// Returns false if sphere is completely outside, true if inside or intersecting
            /// </summary>
            public bool IsSphereVisible(float x, float y, float z, float radius)
            {
                // Test sphere against the side and far planes; the near plane is not tested
                if (Left.DistanceToPoint(x, y, z) < -radius) return false;
                if (Right.DistanceToPoint(x, y, z) < -radius) return false;
                if (Bottom.DistanceToPoint(x, y, z) < -radius) return false;
                if (Top.DistanceToPoint(x, y, z) < -radius) return false;
                if (Far.DistanceToPoint(x, y, z) < -radius) return false;

                // No tested plane puts the whole sphere behind it. The test is conservative: a
                // sphere near a frustum corner can pass while lying outside.
                return true;
            }

            /// <summary>
            /// Transform all planes in the frustum by a Rhino transformation matrix
            /// </summary>
            public Frustum Transform(Transform xform)
            {
                // Frustum and Plane are structs, so this copy is transformed and the original
                // frustum is left unchanged.
                Frustum result = this;
                result.Left.Transform(xform);
                result.Right.Transform(xform);
                result.Bottom.Transform(xform);
                result.Top.Transform(xform);
                result.Near.Transform(xform);
                result.Far.Transform(xform);
                return result;
            }
        }

        /// <summary>
        /// Build frustum from Rhino's 8 frustum corner points
        /// </summary>
        /// <param name="corners">Array of 8 frustum corner points from Rhino viewport</param>
        /// <returns>Frustum with 6 planes</returns>
        public static Frustum BuildFrustumFromCorners(Point3d[] corners)
        {
            // A default frustum has all-zero planes. Every distance is then 0, which is never
            // below -radius for a non-negative radius, so every splat counts as visible.
            if (corners == null || corners.Length != 8)
            {
                // Return empty frustum if corners not available
                return new Frustum();
            }

            // Each plane is built from 3 corners and oriented using a 4th corner
            Frustum frustum = new Frustum
            {
                Near = PlaneFromPointsOriented(corners[0], corners[1], corners[2], corners[4]),
                Far = PlaneFromPointsOriented(corners[4], corners[7], corners[6], corners[0]),
                Left = PlaneFromPointsOriented(corners[0], corners[3], corners[7], corners[1]),
                Right = PlaneFromPointsOriented(corners[1], corners[5], corners[6], corners[0]),
                Bottom = PlaneFromPointsOriented(corners[0], corners[4], corners[5], corners[3]),
                Top = PlaneFromPointsOriented(corners[3], corners[2], corners[6], corners[0])
            };

            return frustum;
        }

        /// <summary>
        /// Create a plane from 3 points (using counter-clockwise winding)
        /// Checks if 4th point is on correct side and flips normal if needed
        /// </summary>
        internal static Plane PlaneFromPointsOriented(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
        {
            // p4 defines the inside. After the check it lies on the positive side, which is the
            // side IsSphereVisible treats as inside.
            Plane plane = CreatePlaneFromPoints(p1, p2, p3);

            // Check if 4th point is on the correct side
            float distance = plane.DistanceToPoint((float)p4.X, (float)p4.Y, (float)p4.Z);
            // A p4 lying exactly on the plane gives 0 and keeps the orientation from the winding.
            if (distance < 0)
            {
                // Wrong side, flip the plane
                plane.Flip();
            }

            return plane;
        }

        /// <summary>
        /// Create a plane from 3 points (using counter-clockwise winding)
        /// </summary>
        private static Plane CreatePlaneFromPoints(Point3d p1, Point3d p2, Point3d p3)
        {
            // Calculate plane normal using cross product
            Vector3d v1 = p2 - p1;
            Vector3d v2 = p3 - p1;
            // Collinear or coincident points give a zero cross product, which leaves no usable
            // normal for the plane.
            Vector3d normal = Vector3d.CrossProduct(v1, v2);
            normal.Unitize();

            // Calculate D coefficient: D = -(N · P1)
            float A = (float)normal.X;
            float B = (float)normal.Y;
            float C = (float)normal.Z;
            // For a unit normal (0,0,1) through (0,0,5), D = -5, giving the plane z - 5 = 0.
            float D = (float)(-(normal.X * p1.X + normal.Y * p1.Y + normal.Z * p1.Z));

            return new Plane(A, B, C, D);
        }

        /// <summary>
        /// Build frustum from Rhino view and projection matrices.
        /// This is the preferred method as it avoids RhinoCommon type issues.
        /// </summary>
        /// <param name="viewMatrix">World-to-camera transform (float[16], column-major)</param>
        /// <param name="projectionMatrix">Camera-to-clip transform (float[16], column-major)</param>
        /// <returns>Frustum with 6 planes in world space</returns>
        public static Frustum BuildFrustumFromMatrices(float[] viewMatrix, float[] projectionMatrix)
        {
            // Compute view-projection matrix: VP = Projection * View
            float[] vp = MultiplyMatrices(projectionMatrix, viewMatrix);

            // Extract frustum planes from combined view-projection matrix
            // For a plane, we extract each row of VP and scale to get plane equation
            // VP is stored column-major: [0,1,2,3 | 4,5,6,7 | 8,9,10,11 | 12,13,14,15]

            Frustum frustum = new Frustum
            {
                // Left plane: VP row 3 + VP row 0
                Left = new Plane(
                    vp[3] + vp[0],
                    vp[7] + vp[4],
                    vp[11] + vp[8],
                    vp[15] + vp[12]
                ),

                // Right plane: VP row 3 - VP row 0
                Right = new Plane(
                    vp[3] - vp[0],
                    vp[7] - vp[4],
                    vp[11] - vp[8],
                    vp[15] - vp[12]
                ),

                // Bottom plane: VP row 3 + VP row 1
                Bottom = new Plane(
                    vp[3] + vp[1],
                    vp[7] + vp[5],
                    vp[11] + vp[9],
                    vp[15] + vp[13]
                ),

                // Top plane: VP row 3 - VP row 1
                Top = new Plane(
                    vp[3] - vp[1],
                    vp[7] - vp[5],
                    vp[11] - vp[9],
                    vp[15] - vp[13]
                ),

                // Near plane: VP row 3 + VP row 2
                Near = new Plane(
                    vp[3] + vp[2],
                    vp[7] + vp[6],
                    vp[11] + vp[10],
                    vp[15] + vp[14]
                ),

                // Far plane: VP row 3 - VP row 2
                Far = new Plane(
                    vp[3] - vp[2],
                    vp[7] - vp[6],
                    vp[11] - vp[10],
                    vp[15] - vp[14]
                )
            };

            // Normalize all planes (critical for correct distance calculations)
            frustum.Left.Normalize();
            frustum.Right.Normalize();
            frustum.Bottom.Normalize();
            frustum.Top.Normalize();
            frustum.Near.Normalize();
            frustum.Far.Normalize();

            return frustum;
        }

        /// <summary>
        /// Multiply two 4x4 matrices (column-major): result = A * B
        /// </summary>
        private static float[] MultiplyMatrices(float[] a, float[] b)
        {
            // Element (row, col) is stored at col * 4 + row, and both inputs must hold at least 16
            // floats.
            float[] result = new float[16];

            // Column-major matrix multiplication
            for (int col = 0; col < 4; col++)
            {
                for (int row = 0; row < 4; row++)
                {
                    // Each entry is a row of A times a column of B. For example, result[1] (row 1,
                    // column 0) is a[1]*b[0] + a[5]*b[1] + a[9]*b[2] + a[13]*b[3].
                    result[col * 4 + row] =
                        a[row] * b[col * 4 + 0] +
                        a[4 + row] * b[col * 4 + 1] +
                        a[8 + row] * b[col * 4 + 2] +
                        a[12 + row] * b[col * 4 + 3];
                }
            }

            return result;
        }

        /// <summary>
        /// Cull an array of splats, returning indices of visible ones
        /// </summary>
        /// <param name="splats">Array of splat data</param>
        /// <param name="frustum">Frustum for culling</param>
        /// <param name="conservativeRadius">Radius to use for sphere test (should be max splat scale * large multiplier)</param>
        /// <returns>Array of indices of visible splats</returns>
        public static int[] CullSplats(Data.SplatData[] splats, Frustum frustum, float conservativeRadius = 100.0f)
        {
            // Count visible splats first
            int visibleCount = 0;
            // Two passes with the same test let the result array be sized exactly. Both tests must
            // stay identical, or the fill pass overruns or leaves trailing zeros.
            for (int i = 0; i < splats.Length; i++)
            {
                // Positions are tested as spheres of the single conservativeRadius, not each
                // splat's own size.
                if (frustum.IsSphereVisible(splats[i].PositionX, splats[i].PositionY, splats[i].PositionZ, conservativeRadius))
                {
                    visibleCount++;
                }
            }

            // Allocate and fill visible indices array
            int[] visibleIndices = new int[visibleCount];
            int idx = 0;
            for (int i = 0; i < splats.Length; i++)
            {
                if (frustum.IsSphereVisible(splats[i].PositionX, splats[i].PositionY, splats[i].PositionZ, conservativeRadius))
                {
                    // Indices are written in ascending order, and an empty splat array yields an
                    // empty result.
                    visibleIndices[idx++] = i;
                }
            }

            return visibleIndices;
        }
    }
}
