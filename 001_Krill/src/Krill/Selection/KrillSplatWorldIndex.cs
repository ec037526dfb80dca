using System;
using Rhino.Geometry;

namespace Krill.Data.Selection
{
    /// <summary>
    /// Immutable world-space index of the visible splat centres: every centre in an R-tree for sphere queries, and a
    /// coarse subsample for the first pass of a pick.
    /// </summary>
    public sealed class KrillSplatWorldIndex
    {
        private readonly Point3d[] _centres;
        private readonly Point3d[] _coarse;
        private readonly RTree _tree;

        public KrillSplatWorldIndex(Point3d[] centres, Point3d[] coarseCentres, RTree tree)
        {
            _centres = centres ?? Array.Empty<Point3d>();
            _coarse = coarseCentres ?? Array.Empty<Point3d>();
            _tree = tree;
        }

        public int Count => _centres.Length;

        public ReadOnlySpan<Point3d> CoarseCentres => _coarse;

        /// <summary>
        /// Calls <paramref name="visit"/> with each centre within <paramref name="radius"/> of
        /// <paramref name="centre"/> until it returns false.
        /// </summary>
        public void SearchSphere(Point3d centre, double radius, Func<Point3d, bool> visit)
        {
            if (visit == null || radius < 0 || _centres.Length == 0) return;
            double r2 = radius * radius;
            if (_tree == null)
            {
                foreach (var p in _centres)
                    if (DistanceSquared(p, centre) <= r2 && !visit(p)) return;
                return;
            }
            var box = new BoundingBox(new Point3d(centre.X - radius, centre.Y - radius, centre.Z - radius),
                new Point3d(centre.X + radius, centre.Y + radius, centre.Z + radius));
            _tree.Search(box, (sender, e) =>
            {
                var p = _centres[e.Id];
                if (DistanceSquared(p, centre) <= r2 && !visit(p)) e.Cancel = true;
            });
        }

        private static double DistanceSquared(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
