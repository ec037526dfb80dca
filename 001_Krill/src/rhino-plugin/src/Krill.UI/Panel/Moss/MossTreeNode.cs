/*
 * Lists the node kinds a tree can show, with obsolete names kept as aliases.
 */
using System;
using System.Runtime.CompilerServices;
using Krill.Domain;

namespace Krill.UI;

public enum KrillTreeNodeKind
{
    GlobalVolumesRoot,
    SplatContainersRoot,
    Block,
    [Obsolete("Renamed to Block.")]
    Folder=Block,
    SplatObject,
    [Obsolete("Renamed to SplatObject.")]
    SplatProxy=SplatObject,
    /// <summary>
    /// After the aliases, values continue from SplatObject (3), so SplatInstance is 4 and Volume 5.
    /// </summary>
    SplatInstance,
    Volume,
}
