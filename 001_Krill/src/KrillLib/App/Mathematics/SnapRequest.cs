namespace App.Mathematics;

/// <summary>
/// A snap request queued for the next probe of <see cref="SnapPointManager"/>: <see cref="Kind"/> is the request
/// kind (2 = limited to a depth) and <see cref="DepthBits"/> the float bits of that depth.
/// </summary>
internal struct SnapRequest
{
    public int Kind;
    public uint DepthBits;
}
