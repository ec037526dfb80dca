using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Krill.Data.Selection
{
    /// <summary>
    /// Maps the rows of one splat object's <see cref="SplatObject.SplatData"/> to their stable source indices (the
    /// PLY rows the deletion mask is keyed by) and back, and gives each row's centre in the object's local space.
    /// </summary>
    public sealed class KrillSplatDefIndex
    {
        private readonly SplatData[] _data;
        private readonly uint[] _sourceIndices;
        private readonly int _leafOrderVersion;
        private readonly int[] _arrayBySource;
        private readonly Dictionary<uint, int> _arrayBySourceSparse;

        private KrillSplatDefIndex(SplatObject splat, KrillSplatIdentityKind kind)
        {
            _data = splat.SplatData;
            _sourceIndices = splat.SourceIndices;
            _leafOrderVersion = splat.LeafOrderVersion;
            IdentityKind = kind;
            LeafCount = splat.EffectiveLeafCount;
            if (kind != KrillSplatIdentityKind.SidecarStream) return;

            uint max = 0;
            for (int i = 0; i < LeafCount; i++) max = Math.Max(max, _sourceIndices[i]);
            if (max < (uint)LeafCount * 2u + 1024u)
            {
                _arrayBySource = new int[max + 1];
                Array.Fill(_arrayBySource, -1);
                for (int i = 0; i < LeafCount; i++) _arrayBySource[_sourceIndices[i]] = i;
            }
            else
            {
                _arrayBySourceSparse = new Dictionary<uint, int>(LeafCount);
                for (int i = 0; i < LeafCount; i++) _arrayBySourceSparse[_sourceIndices[i]] = i;
            }
        }

        public KrillSplatIdentityKind IdentityKind { get; }

        public bool HasStableIdentity => IdentityKind != KrillSplatIdentityKind.Unavailable;

        public int LeafCount { get; }

        /// <summary>
        /// Rows carry their source index in <see cref="SplatObject.SourceIndices"/> (a sidecar or reordered load), or
        /// are in parse order (row = source index). A render-order load without source indices has no stable identity.
        /// </summary>
        public static KrillSplatDefIndex Build(SplatObject splat)
        {
            var data = splat.SplatData;
            var src = splat.SourceIndices;
            KrillSplatIdentityKind kind;
            if (src != null && src.Length == data.Length)
                kind = IsIdentity(src, splat.EffectiveLeafCount) ? KrillSplatIdentityKind.ParseOrderIdentity : KrillSplatIdentityKind.SidecarStream;
            else if (src == null && splat.LeavesInStoredOrder)
                kind = KrillSplatIdentityKind.ParseOrderIdentity;
            else
                kind = KrillSplatIdentityKind.Unavailable;
            return new KrillSplatDefIndex(splat, kind);
        }

        /// <summary>True while the object still holds the arrays and leaf order this index was built from.</summary>
        public bool MatchesSplatData(SplatObject splat)
        {
            return splat != null
                && ReferenceEquals(splat.SplatData, _data)
                && ReferenceEquals(splat.SourceIndices, _sourceIndices)
                && splat.LeafOrderVersion == _leafOrderVersion
                && splat.EffectiveLeafCount == LeafCount;
        }

        public Point3d GetLocalCentre(int leaf)
        {
            ref readonly SplatData s = ref _data[leaf];
            return new Point3d(s.PositionX, s.PositionY, s.PositionZ);
        }

        public bool TryGetSourceIndex(int leaf, out uint sourceIndex)
        {
            sourceIndex = 0;
            if (!HasStableIdentity || (uint)leaf >= (uint)LeafCount) return false;
            sourceIndex = IdentityKind == KrillSplatIdentityKind.SidecarStream ? _sourceIndices[leaf] : (uint)leaf;
            return true;
        }

        public bool TryGetArrayIndex(uint sourceIndex, out int leaf)
        {
            leaf = -1;
            if (IdentityKind == KrillSplatIdentityKind.ParseOrderIdentity)
            {
                if (sourceIndex >= (uint)LeafCount) return false;
                leaf = (int)sourceIndex;
                return true;
            }
            if (_arrayBySource != null)
            {
                if (sourceIndex < (uint)_arrayBySource.Length) leaf = _arrayBySource[sourceIndex];
                return leaf >= 0;
            }
            return _arrayBySourceSparse != null && _arrayBySourceSparse.TryGetValue(sourceIndex, out leaf);
        }

        private static bool IsIdentity(uint[] src, int count)
        {
            for (int i = 0; i < count; i++)
                if (src[i] != (uint)i) return false;
            return true;
        }
    }
}
