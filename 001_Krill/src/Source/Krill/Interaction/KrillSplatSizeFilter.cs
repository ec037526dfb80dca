using System;
using Krill.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Interaction
{
    /// <summary>
    /// The splat size filter of the splat edit session: one splat object, a range of local sigma (the largest axis of
    /// a splat in the object's own units) and a mode. Splats inside the range are kept; KrillSplatSizeFilterAccept
    /// deletes the others while the mode is <see cref="KrillSplatSizeFilterMode.DeletePreview"/>.
    /// </summary>
    public static class KrillSplatSizeFilter
    {
        /// <summary>
        /// Empty while Off. Reset clears the id but leaves the sigma range in place.
        /// </summary>
        private static Guid _splatId = Guid.Empty;
        private static float _minSigma;
        private static float _maxSigma;

        public static KrillSplatSizeFilterMode Mode { get; private set; } = KrillSplatSizeFilterMode.Off;

        public static void Apply(RhinoDoc doc, SplatObject splat, KrillSplatSizeFilterMode mode, float minLocalSigma, float maxLocalSigma)
        {
            if (splat == null || mode == KrillSplatSizeFilterMode.Off)
            {
                Reset(doc);
                return;
            }
            _splatId = splat.Id;
            // A reversed range is normalised, so Apply(…, 5, 2) stores 2..5.
            _minSigma = Math.Min(minLocalSigma, maxLocalSigma);
            _maxSigma = Math.Max(minLocalSigma, maxLocalSigma);
            Mode = mode;
            doc?.Views.Redraw();
        }

        public static void Reset(RhinoDoc doc)
        {
            Mode = KrillSplatSizeFilterMode.Off;
            _splatId = Guid.Empty;
            doc?.Views.Redraw();
        }

        /// <summary>After an accepted delete the range stays as a selection filter.</summary>
        public static void DowngradePreviewToSelectionFilter(RhinoDoc doc)
        {
            if (Mode != KrillSplatSizeFilterMode.DeletePreview) return;
            Mode = KrillSplatSizeFilterMode.SelectionFilter;
            doc?.Views.Redraw();
        }

        public static GestureFilter GetGestureFilter(SplatObject splat)
        {
            // Only the object the filter was applied to gets an active filter. Any other object
            // gets an inactive one.
            bool active = Mode != KrillSplatSizeFilterMode.Off && splat?.SplatData != null && splat.Id == _splatId;
            return new GestureFilter(active ? splat.SplatData : null, _minSigma, _maxSigma);
        }

        /// <summary>The largest sigma of a splat in its object's local units (scales are stored as logarithms).</summary>
        public static double LocalSigma(in SplatData splat)
        {
            // Exp is monotonic, so taking the max of the logs first gives the same result. For
            // example, logs (-2, 0, 1) give e¹ ≈ 2.718.
            return Math.Exp(Math.Max(splat.ScaleX, Math.Max(splat.ScaleY, splat.ScaleZ)));
        }

        /// <summary>Document units per local unit: the uniform scale of the splat's transform and of its instance.</summary>
        public static bool TryComputeDocUnitsPerLocalSigma(RhinoDoc doc, SplatObject splat, out double docUnitsPerLocalSigma)
        {
            docUnitsPerLocalSigma = 1.0;
            if (splat == null) return false;
            Transform xform = splat.Transform;
            if (doc?.Objects.FindId(splat.IRefObjectId) is InstanceObject iref)
                xform = iref.InstanceXform * xform;
            // The cube root of |det| is the uniform scale: a scale of 2 gives det 8, and the root
            // is 2. Abs lets mirrored transforms pass.
            double scale = Math.Cbrt(Math.Abs(xform.Determinant));
            // A degenerate (det 0) or non-finite result returns false, and the out value stays
            // 1.0.
            if (!double.IsFinite(scale) || scale <= 0) return false;
            docUnitsPerLocalSigma = scale;
            return true;
        }

        /// <summary>Which rows of the filtered splat object the size range lets through.</summary>
        public readonly struct GestureFilter
        {
            private readonly SplatData[] _data;
            private readonly float _min;
            private readonly float _max;

            internal GestureFilter(SplatData[] data, float min, float max)
            {
                _data = data;
                _min = min;
                _max = max;
            }

            public bool Active => _data != null;

            public bool Allows(int linearIndex)
            {
                // The uint cast also rejects negative indices. Inactive filters and out-of-range
                // rows are let through (kept).
                if (_data == null || (uint)linearIndex >= (uint)_data.Length) return true;
                double sigma = LocalSigma(in _data[linearIndex]);
                // Both ends of the range are inclusive.
                return sigma >= _min && sigma <= _max;
            }
        }
    }
}
