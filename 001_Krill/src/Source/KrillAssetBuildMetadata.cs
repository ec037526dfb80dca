using System;

namespace Krill.Domain
{
    /// Provenance and the build-time GPU budget estimate.
    public sealed class KrillAssetBuildMetadata
    {
        /// <summary>
        /// Defaults to the time this instance is created, in UTC, when an initializer leaves it
        /// unset.
        /// </summary>
        public DateTime BuiltUtc { get; init; } = DateTime.UtcNow;
        public string SourceContentHash { get; init; } = string.Empty;
        public int SplatCount { get; init; }

        /// <summary>
        /// Approximate GPU bytes consumed by the upload.
        /// </summary>
        public long ApproximateGpuBytes { get; init; }
    }
}
