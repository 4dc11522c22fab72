// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;

namespace Grasshopper.Kernel.Components;

/// <summary>
/// Unlike Grasshopper's Merge, which is a variable parameter component, this stub does not
/// implement IGH_VariableParameterComponent, so GH_Component.Read adds no inputs for it and reads
/// param_input chunks only for the inputs already registered.
/// </summary>
internal sealed class MergeComponent : GH_Component
{
    internal static readonly Guid Id = new Guid("3CADDDEF-1E2B-4C09-9390-0E8F78F7609F");

    public MergeComponent()
        : base("Merge", "Merge", "Merge a bunch of data streams", "Sets", "Tree")
    {
    }

    public override Guid ComponentGuid => Id;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        AddInput();
        AddInput();
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
        pManager.AddGenericParameter("Result", "R", "Result of merge", GH_ParamAccess.tree);

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var result = new GH_Structure<IGH_Goo>();
        for (var index = 0; index < Params.Input.Count; index++)
        {
            DA.GetDataTree(index, out GH_Structure<IGH_Goo> tree);
            for (var branch = 0; branch < tree.PathCount; branch++)
            {
                result.AppendRange(tree.Branches[branch], tree.Paths[branch]);
            }
        }

        DA.SetDataTree(0, result);
    }

    internal override void OnInputSourceAdded(IGH_Param input)
    {
        if (input == Params.Input[Params.Input.Count - 1])
        {
            AddInput();
        }
    }

    private void AddInput()
    {
        var number = Params.Input.Count + 1;
        Params.RegisterInputParam(new Param_GenericObject { Name = $"Data {number}", NickName = $"D{number}", Description = $"Data stream {number}", Access = GH_ParamAccess.tree, Optional = true }, Params.Input.Count);
    }
}

internal sealed class RadiansComponent : GH_Component
{
    internal static readonly Guid Id = new Guid("A4CD2751-414D-42EC-8916-476EBF62D7FE");

    public RadiansComponent()
        : base("Radians", "Rad", "Convert an angle specified in degrees to radians", "Maths", "Trig")
    {
    }

    public override Guid ComponentGuid => Id;

    protected override void RegisterInputParams(GH_InputParamManager pManager) =>
        pManager.AddNumberParameter("Degrees", "D", "Angle in degrees", GH_ParamAccess.item);

    protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
        pManager.AddNumberParameter("Radians", "R", "Angle in radians", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var degrees = 0.0;
        if (DA.GetData(0, ref degrees))
        {
            DA.SetData(0, RhinoMath.ToRadians(degrees));
        }
    }
}
