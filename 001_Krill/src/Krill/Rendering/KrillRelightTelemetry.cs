using System;
using Krill.Data;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Krill.Rendering.Relight
{
    /// <summary>
    /// Builds the 11-float light + shadow telemetry snapshot for a view. The sun and skylight are read
    /// from the document's lights, shadow intensity and colour from the view's display mode, and the
    /// mode class from the display mode's lighting scheme (or a per-mode override).
    ///
    /// Mode classes:
    ///    0 — no display attributes
    ///    1 — Shaded (custom lighting, or shadows off)
    ///    2 — Rendered (shadows on)
    ///    3 — Arctic (ambient-occlusion lighting); the AO strength is raised to at least 0.5.
    /// </summary>
    public static class KrillRelightTelemetry
    {
        /// <summary>
        /// These are floats because they travel in the float snapshot. Small integers are exact in
        /// float, so the == test in Derive holds.
        /// </summary>
        public const float ModeClassOff      = 0f;
        public const float ModeClassShaded   = 1f;
        public const float ModeClassRendered = 2f;
        public const float ModeClassArctic   = 3f;

        // Minimum AO strength applied in the Arctic mode class.
        private const double ArcticAoBakeResidual = 0.5;

        /// <summary>
        /// One view's telemetry: sun direction and intensity, skylight intensity, AO strength,
        /// shadow intensity, shadow colour and mode class.
        /// </summary>
        public readonly struct Snapshot
        {
            private readonly float _sunDirX;
            private readonly float _sunDirY;
            private readonly float _sunDirZ;
            private readonly float _sunIntensity;
            private readonly float _skylightIntensity;
            private readonly float _aoStrength;
            private readonly float _shadowIntensity;
            private readonly float _shadowColorR;
            private readonly float _shadowColorG;
            private readonly float _shadowColorB;
            private readonly float _modeClass;

            /// <summary>Builds a snapshot from its eleven scalar fields.</summary>
            public Snapshot(
                float sunDirX,         float sunDirY,        float sunDirZ,
                float sunIntensity,    float skylightIntensity, float aoStrength,
                float shadowIntensity, float shadowColorR,    float shadowColorG, float shadowColorB,
                float modeClass)
            {
                _sunDirX          = sunDirX;
                _sunDirY          = sunDirY;
                _sunDirZ          = sunDirZ;
                _sunIntensity     = sunIntensity;
                _skylightIntensity = skylightIntensity;
                _aoStrength       = aoStrength;
                _shadowIntensity  = shadowIntensity;
                _shadowColorR     = shadowColorR;
                _shadowColorG     = shadowColorG;
                _shadowColorB     = shadowColorB;
                _modeClass        = modeClass;
            }

            /// <summary>Unit sun light direction X.</summary>
            public float SunDirX          => _sunDirX;
            /// <summary>Unit sun light direction Y.</summary>
            public float SunDirY          => _sunDirY;
            /// <summary>Unit sun light direction Z (-1 when the sun is off).</summary>
            public float SunDirZ          => _sunDirZ;
            /// <summary>Sun intensity in [0, inf); 0 when the sun is off.</summary>
            public float SunIntensity     => _sunIntensity;
            /// <summary>1 if Rhino's skylight is enabled, else 0.</summary>
            public float SkylightIntensity => _skylightIntensity;
            /// <summary>Skylight shadow intensity in [0, 1]; at least 0.5 for Arctic.</summary>
            public float AoStrength       => _aoStrength;
            /// <summary>Display-mode shadow intensity in [0, 1].</summary>
            public float ShadowIntensity  => _shadowIntensity;
            /// <summary>Display-mode shadow color red component in [0, 1].</summary>
            public float ShadowColorR     => _shadowColorR;
            /// <summary>Display-mode shadow color green component in [0, 1].</summary>
            public float ShadowColorG     => _shadowColorG;
            /// <summary>Display-mode shadow color blue component in [0, 1].</summary>
            public float ShadowColorB     => _shadowColorB;
            /// <summary>0 off, 1 Shaded, 2 Rendered, 3 Arctic (float constants in KrillRelightTelemetry).</summary>
            public float ModeClass        => _modeClass;
        }

        /// <summary>The "no document" snapshot — every telemetry slot zeroed.</summary>
        private static readonly Snapshot s_zeroSnapshot = new Snapshot(0f, 0f, -1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);

        // Single-slot cache keyed on display-mode id, document runtime serial and a time stamp.
        private static readonly object s_cacheGate = new object();
        /// <summary>
        /// The initial stamp of 0 makes the first Get always miss, because the current tick count
        /// is far beyond the window.
        /// </summary>
        private static Snapshot s_cached = s_zeroSnapshot;
        private static Guid s_cachedModeId = Guid.Empty;
        private static uint s_cachedDocSerial;
        private static long s_cachedStampTicks;

        // Coalescing window for repeated reads.
        private const long s_cacheWindowTicks = TimeSpan.TicksPerSecond / 2; // 500 ms

        // -- Telemetry cache invalidation --

        /// <summary>
        /// Returns the telemetry for the viewport's display mode, reusing the cached snapshot when the
        /// display mode and document are unchanged and the cached value is recent enough.
        /// </summary>
        public static Snapshot Get(RhinoDoc doc, RhinoViewport viewport)
        {
            // A null document or viewport returns the zero snapshot without reading or touching
            // the cache.
            if (doc == null || viewport == null)
                return s_zeroSnapshot;

            // A viewport with no display mode maps to Guid.Empty, which Derive treats as no
            // attributes, giving mode class 0.
            Guid modeId = viewport.DisplayMode?.Id ?? Guid.Empty;

            // The stamp is taken before Derive, so the cached age counts from the start of the
            // read.
            long stamp = DateTime.UtcNow.Ticks;

            lock (s_cacheGate)
            {
                if (modeId == s_cachedModeId &&
                    doc.RuntimeSerialNumber == s_cachedDocSerial &&
                    stamp - s_cachedStampTicks < s_cacheWindowTicks)
                {
                    return s_cached;
                }
            }

            // Derive runs outside the lock. Concurrent callers that miss may each derive, and the
            // later write replaces the earlier one.
            Snapshot snap = Derive(doc, modeId);

            lock (s_cacheGate)
            {
                s_cached          = snap;
                s_cachedModeId    = modeId;
                s_cachedDocSerial = doc.RuntimeSerialNumber;
                s_cachedStampTicks = stamp;
            }

            return snap;
        }

        /// <summary>
        /// Drops the cached telemetry snapshot so the next Get re-derives it.
        /// </summary>
        public static void Invalidate()
        {
            // Zeroing the stamp alone is enough to force the next miss; the stale snapshot stays
            // until then.
            lock (s_cacheGate)
            {
                s_cachedModeId      = Guid.Empty;
                s_cachedStampTicks  = 0;
            }
        }

        // -- Derivation --

        /// <summary>The 11-float derivation (sun / skylight / AO / shadow / mode-class) for one display mode.</summary>
        private static Snapshot Derive(RhinoDoc doc, Guid modeId)
        {
            DisplayModeDescription mode = (modeId != Guid.Empty) ? DisplayModeDescription.GetDisplayMode(modeId) : null;
            DisplayPipelineAttributes attributes = mode?.DisplayAttributes;

            // A per-mode override wins when it names a valid mode class.
            float modeClass;
            float overrideClass;
            // Only overrides from 1 to 3 are accepted, so an override can never force class 0.
            // Out-of-range values fall back to the display mode's own lighting.
            if (modeId != Guid.Empty &&
                KrillRelightState.ModeClassOverrides.TryGetValue(modeId, out overrideClass)
                && overrideClass >= KrillRelightTelemetry.ModeClassShaded
                && overrideClass <= KrillRelightTelemetry.ModeClassArctic)
                modeClass = overrideClass;
            else
                modeClass = ClassifyLighting(attributes);

            float shadowIntensity = 0f;
            float shadowR = 0f;
            float shadowG = 0f;
            float shadowB = 0f;
            // When CastMode is 2, shadow intensity and colour are read even if the mode has
            // shadows off.
            bool capture = KrillRelightState.CastMode == 2;

            if (attributes != null && (attributes.ShadowsOn | capture))
            {
                // Clamp01 maps NaN to 0.
                shadowIntensity = Clamp01((float)attributes.ShadowIntensity);
                // ShadowColor is a Color (0..255 per channel) — divide by 255 to normalise.
                System.Drawing.Color t = attributes.ShadowColor;
                // For example, a channel of 128 gives 128 / 255 ≈ 0.502.
                shadowR = t.R / 255f;
                shadowG = t.G / 255f;
                shadowB = t.B / 255f;
            }

            // Sun from the document's lights; with the sun off there is no shadow either.
            float sunX = 0f;
            float sunY = 0f;
            // (0, 0, -1) stays as the direction when the sun is off or its direction cannot be
            // unitized.
            float sunZ = -1f;
            float sunIntensity = 0f;
            var sun = doc.Lights.Sun;
            if (sun != null && sun.Enabled)
            {
                Vector3d u = sun.Light.Direction;
                if (u.Unitize())
                {
                    sunX = (float)u.X;
                    sunY = (float)u.Y;
                    sunZ = (float)u.Z;
                }
                // Negative intensity is raised to 0. There is no upper clamp.
                sunIntensity = Math.Max(0f, (float)sun.Intensity);
            }
            else
            {
                // With the sun off, shadow intensity is zeroed even if it was read above; the
                // colour is kept.
                shadowIntensity = 0f;
            }

            // Skylight from the document's lights.
            float skylightIntensity = 0f;
            float aoStrength = 0f;
            var skylight = doc.Lights.Skylight;
            if (skylight != null && skylight.Enabled)
            {
                // This is an on/off flag of 1 or 0, not a brightness level.
                skylightIntensity = 1f;
                aoStrength = Clamp01((float)skylight.ShadowIntensity);
            }

            // The floor applies even with the skylight off. Skylight off gives 0.5, while a
            // skylight shadow intensity of 0.8 stays 0.8.
            if (modeClass == KrillRelightTelemetry.ModeClassArctic)
            {
                aoStrength = Math.Max(aoStrength, (float)ArcticAoBakeResidual);
            }

            return new Snapshot(sunX, sunY, sunZ, sunIntensity, skylightIntensity, aoStrength,
                                shadowIntensity, shadowR, shadowG, shadowB, modeClass);
        }

        /// <summary>
        /// Derives the mode-class float from the display mode's lighting scheme and shadow setting.
        /// </summary>
        internal static float ClassifyLighting(DisplayPipelineAttributes b)
        {
            // Order matters here. Ambient occlusion wins regardless of shadows. No lighting with
            // shadows is Rendered, and custom lighting is Shaded even with shadows. Any other
            // scheme, including no lighting without shadows, is Shaded when shadows are off and
            // Rendered when on.
            if (b == null)
                return KrillRelightTelemetry.ModeClassOff;

            DisplayPipelineAttributes.LightingSchema lighting = b.LightingScheme;

            if (lighting == DisplayPipelineAttributes.LightingSchema.AmbientOcclusion)
                return KrillRelightTelemetry.ModeClassArctic;

            if (lighting == DisplayPipelineAttributes.LightingSchema.None && b.ShadowsOn)
                return KrillRelightTelemetry.ModeClassRendered;

            if (lighting == DisplayPipelineAttributes.LightingSchema.CustomLighting)
                return KrillRelightTelemetry.ModeClassShaded;

            if (!b.ShadowsOn)
                return KrillRelightTelemetry.ModeClassShaded;

            return KrillRelightTelemetry.ModeClassRendered;
        }

        private static float Clamp01(float value)
            => float.IsNaN(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
    }
}
