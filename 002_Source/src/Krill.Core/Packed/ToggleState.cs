/*
 * Three-state switch with explicit values 0, 1 and 2.
 */
namespace Krill.Packed;

internal enum ToggleState
{
    Off = 0,
    On = 1,
    Auto = 2,
}
