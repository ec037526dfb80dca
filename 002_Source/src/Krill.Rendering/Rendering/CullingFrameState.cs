/*
 * Carries per-frame motion speeds and fidelity and navigation flags as one immutable value. All
 * fields are set once by the constructor, and Default gives a state with zero motion, full
 * fidelity forced on and every other flag off.
 */
using System.Numerics;

namespace Krill.Rendering
{
    /// <summary>
    /// Being a readonly struct, a state cannot change after it is built; to change one field, build
    /// a new instance.
    /// </summary>
    public readonly struct CullingFrameState
    {
        public readonly float MotionSpeed;
        public readonly float MotionAngularSpeed;
        public readonly float InstantMotionSpeed;
        public readonly float InstantMotionAngularSpeed;
        public readonly bool ForceFullFidelity;
        public readonly bool NavigationResultHoldActive;
        public readonly bool ForceCatchUpFrame;
        public readonly bool NavigationEdgeResidencyActive;

        public CullingFrameState(
            float motionSpeed,
            float motionAngularSpeed,
            float instantMotionSpeed,
            float instantMotionAngularSpeed,
            bool forceFullFidelity,
            bool navigationResultHoldActive,
            bool forceCatchUpFrame,
            bool navigationEdgeResidencyActive)
        {
            MotionSpeed = motionSpeed;
            MotionAngularSpeed = motionAngularSpeed;
            InstantMotionSpeed = instantMotionSpeed;
            InstantMotionAngularSpeed = instantMotionAngularSpeed;
            ForceFullFidelity = forceFullFidelity;
            NavigationResultHoldActive = navigationResultHoldActive;
            ForceCatchUpFrame = forceCatchUpFrame;
            NavigationEdgeResidencyActive = navigationEdgeResidencyActive;
        }

        /// <summary>
        /// Each access builds a fresh value; with ForceFullFidelity true and all four speeds at
        /// zero it describes a stationary frame at full fidelity.
        /// </summary>
        public static CullingFrameState Default =>
            new CullingFrameState(
                motionSpeed: 0.0f,
                motionAngularSpeed: 0.0f,
                instantMotionSpeed: 0.0f,
                instantMotionAngularSpeed: 0.0f,
                forceFullFidelity: true,
                navigationResultHoldActive: false,
                forceCatchUpFrame: false,
                navigationEdgeResidencyActive: false);
    }
}
