/*
 * Builds a SetConfigurableDigitalOutCommand from an output index and a boolean value, rejecting
 * negative indexes with a runtime error.
 */
using System.Drawing;
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using System;

namespace NorraZo.Grasshopper.Components
{
    public sealed class SetConfigurableDigitalOutComponent : GH_Component
    {
        public SetConfigurableDigitalOutComponent()
            : base(
                "Set Configurable IO",
                "SetConfigurableIO",
                "Creates a command that sets a configurable digital output.",
                "SelteTor",
                "      IO Commands")
        {
        }

        public override Guid ComponentGuid
            => new Guid("66759D92-44E6-48A3-8D18-B1B99DD526EC");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Index and value are item inputs, so Grasshopper runs SolveInstance once per
            // index/value pair when lists are connected, giving one command per pair.
            pManager.AddIntegerParameter(
                "Output Index",
                "N",
                "Configurable digital output index.",
                GH_ParamAccess.item,
                0);

            pManager.AddBooleanParameter(
                "Value",
                "B",
                "Configurable digital output value.",
                GH_ParamAccess.item,
                false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Command(),
                "Command",
                "C",
                "Set configurable digital output command.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var index = 0;
            var value = false;

            // If either input fails to read, the solve ends with no command.
            if (!da.GetData(0, ref index)
                || !da.GetData(1, ref value))
            {
                return;
            }

            // Only negative indexes are rejected here. Zero and every positive index are passed to
            // the command unchanged.
            if (index < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Output index cannot be negative.");
                return;
            }

            // A new command object is created on each solve from the two validated values.
            da.SetData(0, new SetConfigurableDigitalOutCommand(index, value));
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
                "Set Configurable IO_24x24.png",
                "CDO");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
