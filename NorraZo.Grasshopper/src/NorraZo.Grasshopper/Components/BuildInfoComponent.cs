/*
 * Exposes the plugin's embedded build metadata as a Grasshopper component with no inputs and a
 * single text output, which each solve fills with BuildMetadata.Text.
 */
using System;
using Grasshopper.Kernel;
using NorraZo.Plugin;

namespace NorraZo.Grasshopper.Components;

public sealed class BuildInfoComponent : GH_Component
{
    public BuildInfoComponent()
        : base("Build Info", "BuildInfo",
            "Reports the Git worktree, branch, and commit embedded when this plugin was built.",
            "SelteTor", "        Utilities")
    {
    }

    /// <summary>
    /// Grasshopper identifies this component in saved documents by this GUID, so changing it breaks
    /// existing definitions that use it.
    /// </summary>
    public override Guid ComponentGuid => new("FA3F2851-C7B3-49A1-B994-64F5F5F2F184");

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) { }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Build Info", "I",
            "Git metadata embedded when this plugin was built.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Index 0 is the only output, the one registered in RegisterOutputParams.
        da.SetData(0, BuildMetadata.Text);
    }

    protected override System.Drawing.Bitmap? Icon => PlaceholderIconFactory.CreateComponentIcon(
        "Build Info_24x24.png", "Inf");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
