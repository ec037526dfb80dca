namespace Krill.Domain;

/// <summary>Six inward-facing planes: a point is inside when every signed distance is ≥ 0.</summary>
public readonly struct KrillFrustum
{
    public readonly KrillPlane Left;
    public readonly KrillPlane Right;
    public readonly KrillPlane Bottom;
    public readonly KrillPlane Top;
    public readonly KrillPlane Near;
    public readonly KrillPlane Far;

    public KrillFrustum(KrillPlane left, KrillPlane right, KrillPlane bottom, KrillPlane top, KrillPlane near, KrillPlane far)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Top = top;
        Near = near;
        Far = far;
    }

    /// <summary>False when the box is invalid or wholly behind one plane.</summary>
    public bool Intersects(in KrillAabb box) =>
        box.IsValid && Reaches(in Left, in box) && Reaches(in Right, in box) && Reaches(in Bottom, in box) &&
        Reaches(in Top, in box) && Reaches(in Near, in box) && Reaches(in Far, in box);

    /// <summary>True when the whole box lies on the inner side of all six planes.</summary>
    public bool ContainsFully(in KrillAabb box) =>
        box.IsValid && Holds(in Left, in box) && Holds(in Right, in box) && Holds(in Bottom, in box) &&
        Holds(in Top, in box) && Holds(in Near, in box) && Holds(in Far, in box);

    private static bool Reaches(in KrillPlane plane, in KrillAabb box) => plane.SignedDistance(Corner(in plane, in box, true)) >= 0f;

    private static bool Holds(in KrillPlane plane, in KrillAabb box) => plane.SignedDistance(Corner(in plane, in box, false)) >= 0f;

    /// <summary>The corner farthest along the normal (or farthest against it).</summary>
    private static KrillVector3 Corner(in KrillPlane plane, in KrillAabb box, bool along) => new(
        plane.Normal.X >= 0f == along ? box.Max.X : box.Min.X,
        plane.Normal.Y >= 0f == along ? box.Max.Y : box.Min.Y,
        plane.Normal.Z >= 0f == along ? box.Max.Z : box.Min.Z);
}
