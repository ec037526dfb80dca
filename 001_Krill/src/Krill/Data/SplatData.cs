#nullable disable
using System.Runtime.InteropServices;
using Rhino.Geometry;
using Krill.Parsing;
using Krill.Data.Selection;

namespace Krill.Data
{
    /// <summary>
    /// Gaussian Splat data structure representing a single splat.
    /// Used for both parsing and rendering.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SplatData
    {
        // Position (3 floats) - 12 bytes
        public float PositionX;
        public float PositionY;
        public float PositionZ;

        // Rotation quaternion (4 floats) - 16 bytes
        public float RotationX;
        public float RotationY;
        public float RotationZ;
        public float RotationW;

        // Scale (3 floats) - 12 bytes
        public float ScaleX;
        public float ScaleY;
        public float ScaleZ;

        // Color (RGBA) - 16 bytes
        public float ColorR;
        public float ColorG;
        public float ColorB;
        public float Opacity;

        /// <summary>
        /// Create a new SplatData with specified values
        /// </summary>
        public static SplatData Create(float x, float y, float z, 
                                      float rotX, float rotY, float rotZ, float rotW,
                                      float scaleX, float scaleY, float scaleZ,
                                      float colorR, float colorG, float colorB, float opacity)
        {
            return new SplatData
            {
                PositionX = x, PositionY = y, PositionZ = z,
                RotationX = rotX, RotationY = rotY, RotationZ = rotZ, RotationW = rotW,
                ScaleX = scaleX, ScaleY = scaleY, ScaleZ = scaleZ,
                ColorR = colorR, ColorG = colorG, ColorB = colorB, Opacity = opacity
            };
        }

        /// <summary>
        /// Get size in bytes of this structure
        /// </summary>
        public static int SizeInBytes => Marshal.SizeOf<SplatData>();
    }

    /// <summary>
    /// Result of parsing a Gaussian Splat file (.ply or .spz)
    /// </summary>
    public class SplatDataResult
    {
        private SplatData[] splats;
        private byte[] shRest;
        private long shClampedCoeffCount;
        private SplatScaleRepairStats scaleRepair;
        private bool success;
        private string errorMessage;

        public SplatData[] Splats
        {
            get { return splats; }
            set { splats = value; }
        }

        public byte[] ShRest
        {
            get { return shRest; }
            set { shRest = value; }
        }

        public long ShClampedCoeffCount
        {
            get { return shClampedCoeffCount; }
            set { shClampedCoeffCount = value; }
        }

        public SplatScaleRepairStats ScaleRepair
        {
            get { return scaleRepair; }
            set { scaleRepair = value; }
        }

        public int Count => Splats?.Length ?? 0;

        public bool Success
        {
            get { return success; }
            set { success = value; }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }
    }
}
