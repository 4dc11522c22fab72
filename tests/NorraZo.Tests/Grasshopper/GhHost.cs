using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

/// <summary>
/// Does Grasshopper's part for a test: a millimetre Rhino document, a Grasshopper document, wiring and solving.
/// </summary>
internal sealed class GhHost
{
    /// <summary>
    /// Replaces RhinoDoc.ActiveDoc, so each host starts from a new document in the given units.
    /// </summary>
    public GhHost(UnitSystem units = UnitSystem.Millimeters)
    {
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = units };
    }

    public GH_Document Document { get; } = new();

    public T Add<T>(T documentObject) where T : IGH_DocumentObject
    {
        Document.AddObject(documentObject, false);
        return documentObject;
    }

    /// <summary>Wires a source parameter holding the values into the component's input; returns the source.</summary>
    public Param_GenericObject Set(GH_Component component, int input, params object[] values)
    {
        var source = Add(new Param_GenericObject());
        // Persistent data makes the values look user-set to the component that reads them.
        source.SetPersistentData(values);
        component.Params.Input[input].AddSource(source);
        return source;
    }

    /// <summary>Replaces a source's values as a user editing it would, and solves again.</summary>
    public void Change(Param_GenericObject source, params object[] values)
    {
        source.SetPersistentData(values);
        // Expiring the source marks it and everything downstream for recomputing. Without this,
        // the next solution would reuse the old results.
        source.ExpireSolution(false);
        Solve();
    }

    public void Wire(GH_Component from, int output, GH_Component to, int input) => to.Params.Input[input].AddSource(from.Params.Output[output]);

    /// <summary>
    /// false: only expired objects are solved again, not the whole document.
    /// </summary>
    public void Solve() => Document.NewSolution(false);

    public static List<object> Output(GH_Component component, int output) =>
        component.Params.Output[output].VolatileData.AllData(true).Select(goo => goo.ScriptVariable()).ToList();

    /// <summary>
    /// Fails unless the output holds exactly one item, of type T.
    /// </summary>
    public static T Single<T>(GH_Component component, int output) => Assert.IsType<T>(Assert.Single(Output(component, output)));

    public static IList<string> Errors(GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);

    public static IList<string> Warnings(GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

    /// <summary>
    /// A world-aligned plane at a point, in document units.
    /// </summary>
    public static Plane PlaneAt(double x, double y, double z) => new(new Point3d(x, y, z), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
}

/// <summary>The viewport arguments Grasshopper hands to a component's preview.</summary>
internal sealed class PreviewArgs : IGH_PreviewArgs
{
    public DisplayPipeline Display { get; } = new();
    public RhinoViewport Viewport => Display.Viewport;
    public DisplayMaterial ShadeMaterial { get; } = new(Color.White, 0);
    public DisplayMaterial ShadeMaterial_Selected { get; } = new(Color.Yellow, 0);
}
