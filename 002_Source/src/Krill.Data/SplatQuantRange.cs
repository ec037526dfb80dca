namespace Krill.Data
{
    /// <summary>
    /// Quantization box (per-axis min/max for positions and scales) used when packing
    /// splats.
    /// </summary>
    public sealed class SplatQuantRange
    {
        private readonly float[] _posMin;
        private readonly float[] _posMax;
        private readonly float[] _scaleMin;
        private readonly float[] _scaleMax;

        /// <summary>
        /// These properties hand out the internal arrays, so writing through them changes this box.
        /// </summary>
        public float[] PosMin => _posMin;
        public float[] PosMax => _posMax;
        public float[] ScaleMin => _scaleMin;
        public float[] ScaleMax => _scaleMax;

        /// <summary>
        /// The arrays are stored by reference, so later writes by the caller show through the
        /// properties.
        /// </summary>
        public SplatQuantRange(float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
        {
            _posMin = posMin;
            _posMax = posMax;
            _scaleMin = scaleMin;
            _scaleMax = scaleMax;
        }

        /// <summary>
        /// Compute a quantization box covering `splats[start .. start + count)` by
        /// invoking <see cref="SplatPacker.ComputeQuantRange(SplatData[], int, int, float[], float[], float[], float[], bool)"/>
        /// with `robust = true`.
        /// Callers that need the non-robust variant should invoke
        /// <see cref="SplatPacker.ComputeQuantRange(SplatData[], int, int, float[], float[], float[], float[], bool)"/> directly.
        /// </summary>
        public static SplatQuantRange Compute(SplatData[] splats, int start, int count)
        {
            var posMin = new float[3];
            var posMax = new float[3];
            var scaleMin = new float[3];
            var scaleMax = new float[3];
            SplatPacker.ComputeQuantRange(splats, start, count,
                posMin, posMax, scaleMin, scaleMax, true);
            return new SplatQuantRange(posMin, posMax, scaleMin, scaleMax);
        }
    }
}
