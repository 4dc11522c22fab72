// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino;

public enum UnitSystem
{
    None = 0,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Meters = 4,
    Kilometers = 5,
    Microinches = 6,
    Mils = 7,
    Inches = 8,
    Feet = 9,
    Miles = 10,
    CustomUnits = 11,
    Angstroms = 12,
    Nanometers = 13,
    Decimeters = 14,
    Dekameters = 15,
    Hectometers = 16,
    Megameters = 17,
    Gigameters = 18,
    Yards = 19,
    PrinterPoints = 20,
    PrinterPicas = 21,
    NauticalMiles = 22,
    AstronomicalUnits = 23,
    LightYears = 24,
    Parsecs = 25,
    Unset = 255
}

public static class RhinoMath
{
    public const double UnsetValue = -1.23432101234321e+308;
    public const double ZeroTolerance = 2.3283064365386962890625e-10;
    /// <summary>
    /// Internal here, whereas RhinoCommon makes SqrtEpsilon public.
    /// </summary>
    internal const double SqrtEpsilon = 1.490116119385000000e-8;

    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        if (from == UnitSystem.Unset || to == UnitSystem.Unset)
        {
            return double.NaN;
        }

        return MetersPerUnit(from) / MetersPerUnit(to);
    }

    private static double MetersPerUnit(UnitSystem units) => units switch
    {
        UnitSystem.Angstroms => 1.0e-10,
        UnitSystem.Nanometers => 1.0e-9,
        UnitSystem.Microns => 1.0e-6,
        UnitSystem.Millimeters => 1.0e-3,
        UnitSystem.Centimeters => 1.0e-2,
        UnitSystem.Decimeters => 1.0e-1,
        UnitSystem.Meters => 1.0,
        UnitSystem.Dekameters => 1.0e1,
        UnitSystem.Hectometers => 1.0e2,
        UnitSystem.Kilometers => 1.0e3,
        UnitSystem.Megameters => 1.0e6,
        UnitSystem.Gigameters => 1.0e9,
        UnitSystem.Microinches => 2.54e-8,
        UnitSystem.Mils => 2.54e-5,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Yards => 0.9144,
        UnitSystem.Miles => 1609.344,
        UnitSystem.PrinterPoints => 0.0254 / 72.0,
        UnitSystem.PrinterPicas => 0.0254 / 6.0,
        UnitSystem.NauticalMiles => 1852.0,
        UnitSystem.AstronomicalUnits => 1.495978707e11,
        UnitSystem.LightYears => 9.4607304725808e15,
        UnitSystem.Parsecs => 3.08567758149137e16,
        _ => 1.0
    };
}
