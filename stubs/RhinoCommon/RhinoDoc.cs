// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc : IDisposable
{
    public static RhinoDoc? ActiveDoc { get; set; }

    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

    public ObjectTable Objects { get; } = new ObjectTable();

    public static RhinoDoc CreateHeadless(string? templateFileName) => new RhinoDoc();

    public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale) => ModelUnitSystem = newUnitSystem;

    public bool Import(string filePath) => false;

    public void Dispose()
    {
    }
}
