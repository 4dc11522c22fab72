/*
 * Wraps a message, a title and warning, error and blocking flags into a PopupCommand for the robot
 * controller. No validation is done. Every input has a default: an empty message, the title
 * "Popup" and false for each flag. An unwired component therefore still yields a command.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;

namespace NorraZo.Grasshopper.Components;

public sealed class PopupComponent : GH_Component
{
    public PopupComponent()
        : base(
            "Popup",
            "Popup",
            "Creates a command that displays a popup on the robot controller.",
            "SelteTor",
            "     Script")
    {
    }

    public override Guid ComponentGuid => new("6E59E19C-FB87-4DA0-A084-CF28B72AD002");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The empty-string default means the message can be blank; the command is still produced.
        pManager.AddTextParameter("Message", "S", "Popup message text.", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Title", "T", "Popup title.", GH_ParamAccess.item, "Popup");
        pManager.AddBooleanParameter("Warning", "W", "Display the popup as a warning.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Error", "E", "Display the popup as an error.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Blocking", "B", "Block program execution until the popup is acknowledged.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_Command(),
            "Command",
            "C",
            "Popup command.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var message = string.Empty;
        var title = "Popup";
        var warning = false;
        var error = false;
        var blocking = false;

        // With defaults on every input, these reads stop the solve only when an input supplies no
        // value, for example when it is wired to an empty source.
        if (!da.GetData(0, ref message)) return;
        if (!da.GetData(1, ref title)) return;
        if (!da.GetData(2, ref warning)) return;
        if (!da.GetData(3, ref error)) return;
        if (!da.GetData(4, ref blocking)) return;

        // The warning and error flags are passed through unchanged, including when both are true;
        // how they combine is decided by PopupCommand.
        da.SetData(0, new PopupCommand(message, title, warning, error, blocking));
    }

    protected override System.Drawing.Bitmap Icon =>
        Plugin.PlaceholderIconFactory.CreateComponentIcon("Popup_24x24.png", "Pop");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
