namespace Krill.Data;

/// <summary>
/// Fixed world tolerance for volume vs chunk / block / packet inside tests.
/// </summary>
public static class VolumeInsideTolerance
{
    private const double WorldMetersAt1To1Doc = 0.01;

    public static double ForDoc(Rhino.RhinoDoc doc)
    {
        if (doc is null)
            return WorldMetersAt1To1Doc;
        // The 0.01 m tolerance is scaled into model units, so a millimeter document gets 10 and a
        // meter document gets 0.01.
        return WorldMetersAt1To1Doc * Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);
    }
}
