/*
 * Collects a list of commands into a single CommandGroup with an optional trimmed name. The output
 * parameter is also a command parameter, so a group can be fed back in as an item of another group
 * and nest.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;

namespace NorraZo.Grasshopper.Components;

public sealed class CommandGroupComponent : GH_Component
{
    public CommandGroupComponent()
        : base("Command Group", "CommandGroup", "Creates a command group from commands or other command groups.", "SelteTor",
            "    Program")
    {
    }

    public override Guid ComponentGuid => new Guid("3C0A8DDA-8930-4A65-9D75-B0711C6D633D");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("Group Name", "N", "Optional command group name.", GH_ParamAccess.item);
        pManager[0].Optional = true;
        pManager.AddParameter(new Param_Command(), "Commands", "C", "Commands or command groups to include in the group.", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Command(), "Command Group", "G", "Command group object.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? groupName = null;
        var inputs = new List<object>();

        // The name is optional, so a false result is ignored and groupName stays null.
        da.GetData(0, ref groupName);

        // If the list is missing or cannot be read, the component returns with no output.
        if (!da.GetDataList(1, inputs))
        {
            return;
        }

        var commands = new List<Command>(inputs.Count);

        for (int i = 0; i < inputs.Count; i++)
        {
            // The first item that cannot be converted aborts the whole group. For example, a bad
            // item at index 2 produces an error naming index 2, and no partial group is output.
            if (!GrasshopperValueConversion.TryGet(inputs[i], out Command? command))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Command input at index {i} is not a valid robot command or command group.");
                return;
            }

            commands.Add(command);
        }

        // A name that is empty or only whitespace becomes null; otherwise surrounding spaces are
        // removed, so "  Pick " becomes "Pick".
        var commandGroup = new CommandGroup(commands, string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim());
        da.SetData(0, commandGroup);
    }

    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Group Commands_24x24.png", "Grp");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
