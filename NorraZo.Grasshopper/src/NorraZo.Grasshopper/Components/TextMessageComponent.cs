/*
 * Grasshopper component that reads a primary and an optional secondary text and wraps them in one
 * TextMessageCommand on its single Command output. Inputs are registered in order, so indices 0
 * and 1 in SolveInstance refer to Message and Secondary Message.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;

namespace NorraZo.Grasshopper.Components
{
    public sealed class TextMessageComponent : GH_Component
    {
        public TextMessageComponent()
            : base("Text Message", "TextMsg", "Creates a command that writes a message to the robot log.", "SelteTor", "     Script")
        {
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new("4CA18DD4-BD70-4D3C-B608-F88754114B23");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Message", "S1", "Primary message text.", GH_ParamAccess.item, string.Empty);
            pManager.AddTextParameter("Secondary Message", "S2", "Optional secondary message text.", GH_ParamAccess.item, string.Empty);
            // Index 1 is the second registered input, so only the secondary message may stay
            // unconnected.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Command(), "Command", "C", "Text message command.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            string message = string.Empty;
            string secondaryMessage = string.Empty;

            // Without a primary message, the Command output is left unset for this solution.
            if (!da.GetData(0, ref message))
            {
                return;
            }

            // The result is ignored: if nothing arrives, secondaryMessage keeps its empty-string
            // default.
            da.GetData(1, ref secondaryMessage);
            da.SetData(0, new TextMessageCommand(message, secondaryMessage, null, null));
        }

        protected override Bitmap Icon => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon("Log Message_24x24.png", "Msg");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
