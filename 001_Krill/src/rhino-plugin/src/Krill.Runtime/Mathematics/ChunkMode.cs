/*
 * Unsigned enum with consecutive values 0 through 7 and a separate run from 100 to 103.
 */
namespace App.Mathematics;

internal enum ChunkMode : uint
{
    Zero = 0u,
    One = 1u,
    Two = 2u,
    Three = 3u,
    Four = 4u,
    Five = 5u,
    Six = 6u,
    Seven = 7u,
    Ext0 = 100u,
    Ext1 = 101u,
    Ext2 = 102u,
    Ext3 = 103u,
}
