using System;
using System.Runtime.CompilerServices;
using Krill.Domain;

namespace Krill.UI;

public enum KrillTreeNodeKind
{
    GlobalVolumesRoot,
    SplatContainersRoot,
    Block,
    [Obsolete("Renamed to Block in block-pivot. Remove in 3c Panel rewrite.")]
    Folder=Block,
    SplatObject,
    [Obsolete("Renamed to SplatObject in block-pivot. Remove in 3c Panel rewrite.")]
    SplatProxy=SplatObject,
    SplatInstance,
    Volume,
}
