/*
 * Turns a block of URScript text into a RawScriptCommand for the baked program. The text is split
 * into lines and checked by UrScriptSyntaxValidator, and problems become a warning, but the
 * command is emitted either way.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using System;
using System.Linq;

namespace NorraZo.Grasshopper.Components
{
    public sealed class ScriptCommandComponent : GH_Component
    {
        public ScriptCommandComponent()
            : base(
                "Script Command",
                "ScriptCmd",
                "Creates a command that inserts URScript lines into the baked program.",
                "SelteTor",
                "     Script")
        {
        }

        public override Guid ComponentGuid
            => new Guid("1F6FE5D6-3C7B-4D95-A8AC-8CDE37A673B6");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Script",
                "S",
                "URScript source text. Use a multiline panel for multiple lines.",
                GH_ParamAccess.item,
                string.Empty);

            pManager.AddTextParameter(
                "Name",
                "N",
                "Name used to identify this command.",
                GH_ParamAccess.item,
                "Script Command");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Command(),
                "Command",
                "C",
                "Raw URScript command.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var script = string.Empty;
            var name = "Script Command";

            // If either input fails to read, the solve ends with no command.
            if (!da.GetData(0, ref script) || !da.GetData(1, ref name))
            {
                return;
            }

            // "\r\n" is replaced before a lone '\r', so every line-ending style becomes a single
            // break: "a\r\nb\rc" splits to a, b and c. Reversing the order would turn each "\r\n"
            // into two breaks and insert empty lines. Empty text yields one empty line.
            var lines = script.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var validation = UrScriptSyntaxValidator.Validate(lines);
            // Validation only warns. The command keeps the same lines either way, and all
            // diagnostics are joined with spaces into one message.
            if (!validation.IsValid)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "The supplied URScript may be invalid: "
                    + string.Join(" ", validation.Diagnostics.Select(diagnostic => diagnostic.ToString())));
            }

            da.SetData(0, new RawScriptCommand(lines, name));
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.Create("Scr");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
