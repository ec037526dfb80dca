/*
 * Holds a chunk's minimum and maximum corners as floats, with each triple padded by one float to
 * 32 bytes.
 */
namespace Krill.Data
{
    public struct ChunkData
    {
        public float MinX;
        public float MinY;
        public float MinZ;
        private float paddingA;
        public float MaxX;
        public float MaxY;
        public float MaxZ;
        private float paddingB;

        public static int SizeInBytes => 32;

        public static int ChunkSize => 8192;
    }
}
