/*
 * Process-wide relight settings live here as static volatile fields, next to payload classes that
 * producers place on the shared PendingUploads queue. Because the queue holds plain objects,
 * whoever dequeues must tell payloads apart by their runtime type. ConcurrentQueue keeps first-in,
 * first-out order across threads.
 */
using System;
using System.Collections.Concurrent;

namespace Krill.Data
{
    /// <summary>
    /// Shared relight settings and the queue of pending GPU uploads, written by the
    /// UI and read by the display pipeline.
    /// </summary>
    public static class KrillRelightState
    {
        /// <summary>
        /// Volatile makes each write visible to other threads without a lock, but the fields are
        /// independent: a reader taking several of them may see some updated and some not.
        /// </summary>
        public static volatile bool RelightEnabled;

        public static volatile bool AoMechanismScreenSpace;

        /// <summary>
        /// Global fallback that KrillRelightObjectOverrides uses when an object leaves BlendFactor
        /// unset. The same holds for ShadowMaxDrop, AoStrengthScale, ProxySelfShadowBias and
        /// SealFillStrength.
        /// </summary>
        public static volatile float BlendFactor = 1.0f;

        public static readonly ConcurrentDictionary<Guid, float> ModeClassOverrides = new ConcurrentDictionary<Guid, float>();

        public static volatile int CastMode = 2;

        public static volatile int ShadowMapSize = 4096;

        public static volatile float ShadowMaxDrop = 0.3f;

        public static volatile bool OpacityWeightReception = true;

        public static volatile float AoStrengthScale = 0.0f;

        public static volatile float ProxySelfShadowBias = 0.025f;

        public static volatile float SealFillStrength = 1.0f;

        public sealed class ShadowMapSizePayload
        {
            public int Size;
        }

        public sealed class SealFillPayload
        {
            public float Strength;
        }

        /// <summary>
        /// Registry defaults to RhinoOccluder because that member is zero, and GroupKey defaults to
        /// Guid.Empty. The arrays start empty rather than null, so Length can be read without a
        /// null check.
        /// </summary>
        public sealed class MeshGroupPayload
        {
            public MeshGroupRegistry Registry;
            public Guid GroupKey;
            public float[] Positions = Array.Empty<float>();
            public uint[] Indices = Array.Empty<uint>();
            public float[] LocalAabbMin = new float[3];
            public float[] LocalAabbMax = new float[3];
            public double BuildMs;
            public string Label = string.Empty;
        }

        public sealed class MeshGroupInstancesPayload
        {
            public MeshGroupRegistry Registry;
            public Guid GroupKey;
            public float[] Transforms = Array.Empty<float>();
        }

        public sealed class OccluderPayload
        {
            public float[] Positions = Array.Empty<float>();
            public uint[] Indices = Array.Empty<uint>();
            public float[] AabbMin = new float[3];
            public float[] AabbMax = new float[3];
            public int    SourceObjects;
            public double ExtractMs;
        }

        /// <summary>
        /// Carries no data; its type alone is the message.
        /// </summary>
        public sealed class ClearAllPayload
        {
        }

        /// <summary>Which mesh-group registry a mesh group pertains to.</summary>
        public enum MeshGroupRegistry : uint { RhinoOccluder = 0, SplatProxy = 1 }

        /// <summary>
        /// Shared pending-upload queue holding the payload objects above, dequeued in order.
        /// </summary>
        public static readonly ConcurrentQueue<object> PendingUploads = new ConcurrentQueue<object>();
    }
}
