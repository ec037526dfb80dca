/*
 * uint-backed mode: normal discard (zero, the default) or volume-edit tint.
 */
namespace Krill.Runtime.Hlod;

public enum KrillVolumeEvaluationMode : uint
{
    NormalDiscard = 0,
    VolumeEditTint = 1,
}
