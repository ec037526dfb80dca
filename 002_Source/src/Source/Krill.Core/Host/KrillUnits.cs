namespace Krill.Host;

/// <summary>
/// Host-neutral unit conversion between <see cref="KrillUnitSystem"/> values.
/// </summary>
public static class KrillUnits
{
    /// <summary>
    /// Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.
    /// NaN when either side has no fixed length (None, CustomUnits, Unset).
    /// </summary>
    public static double Scale(KrillUnitSystem from, KrillUnitSystem to)
    {
        if (from == to)
            return 1.0;
        return MetersPerUnit(from) / MetersPerUnit(to);
    }

    private static double MetersPerUnit(KrillUnitSystem units)
    {
        switch (units)
        {
            case KrillUnitSystem.Angstroms: return 1e-10;
            case KrillUnitSystem.Nanometers: return 1e-9;
            case KrillUnitSystem.Microns: return 1e-6;
            case KrillUnitSystem.Millimeters: return 1e-3;
            case KrillUnitSystem.Centimeters: return 1e-2;
            case KrillUnitSystem.Decimeters: return 1e-1;
            case KrillUnitSystem.Meters: return 1.0;
            case KrillUnitSystem.Dekameters: return 1e1;
            case KrillUnitSystem.Hectometers: return 1e2;
            case KrillUnitSystem.Kilometers: return 1e3;
            case KrillUnitSystem.Megameters: return 1e6;
            case KrillUnitSystem.Gigameters: return 1e9;
            case KrillUnitSystem.Microinches: return 0.0254e-6;
            case KrillUnitSystem.Mils: return 0.0254e-3;
            case KrillUnitSystem.Inches: return 0.0254;
            case KrillUnitSystem.Feet: return 0.3048;
            case KrillUnitSystem.Yards: return 0.9144;
            case KrillUnitSystem.Miles: return 1609.344;
            case KrillUnitSystem.PrinterPoints: return 0.0254 / 72.0;
            case KrillUnitSystem.PrinterPicas: return 0.0254 / 6.0;
            case KrillUnitSystem.NauticalMiles: return 1852.0;
            case KrillUnitSystem.AstronomicalUnits: return 1.495978707e11;
            case KrillUnitSystem.LightYears: return 9.4607304725808e15;
            case KrillUnitSystem.Parsecs: return 3.08567758149137e16;
            default: return double.NaN;
        }
    }
}
