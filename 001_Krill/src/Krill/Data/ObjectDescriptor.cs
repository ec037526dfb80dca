namespace Krill.Data
{
    /// <summary>
    /// One object's range in the merged splat buffer and its model transform (16 floats, column-major).
    /// </summary>
    public readonly struct ObjectDescriptor
    {
        public ObjectDescriptor(int startIndex, int count, float[] transform)
        {
            StartIndex = startIndex;
            Count = count;
            Transform = transform;
        }

        public int StartIndex { get; }
        public int Count { get; }
        public float[] Transform { get; }
    }
}
