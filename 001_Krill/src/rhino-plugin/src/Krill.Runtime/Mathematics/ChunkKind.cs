/*
 * Three-valued enum with explicit values zero, one and two.
 */
namespace App.Mathematics;

internal enum ChunkKind
{
    First = 0,
    Second = 1,
    Third = 2,
}
