/*
 * Builds a SetAnalogOutCommand from an output index, a signal-type text and a value. The index is
 * checked against the command's own minimum and maximum constants, and TryParseDomain maps the
 * text to an AnalogOutputDomain. An ArgumentOutOfRangeException from the command constructor
 * becomes a runtime error instead of an output.
 */
using System.Drawing;
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using System;

namespace NorraZo.Grasshopper.Components
{
    public sealed class SetAnalogOutComponent : GH_Component
    {
        public SetAnalogOutComponent()
            : base(
                "Set Analog IO",
                "SetAnalogIO",
                "Creates a command that sets a standard analog output in volts or milliamperes.",
                "SelteTor",
                "      IO Commands")
        {
        }

        public override Guid ComponentGuid
            => new Guid("5B49C6BF-BBB0-4917-8FCE-FF5C340F07B0");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter(
                "Output Index",
                "N",
                "Standard analog output index: 0 for AO0 or 1 for AO1.",
                GH_ParamAccess.item,
                0);

            pManager.AddTextParameter(
                "Signal Type",
                "T",
                "Output signal type: Voltage for 0–10 V or Current for 4–20 mA.",
                GH_ParamAccess.item,
                "Voltage");

            pManager.AddNumberParameter(
                "Value",
                "V",
                "Output value in volts for Voltage, or milliamperes for Current.",
                GH_ParamAccess.item,
                0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Command(),
                "Command",
                "C",
                "Set analog output command.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var index = 0;
            var signalType = "Voltage";
            var value = 0.0;

            // If any input fails to read, the solve ends with no command.
            if (!da.GetData(0, ref index)
                || !da.GetData(1, ref signalType)
                || !da.GetData(2, ref value))
            {
                return;
            }

            // The bounds come from SetAnalogOutCommand's constants, but the message text names 0
            // and 1 literally. The two need to stay in step if the constants change.
            if (index is < SetAnalogOutCommand.MinimumOutputIndex or > SetAnalogOutCommand.MaximumOutputIndex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Output Index must be 0 (AO0) or 1 (AO1).");
                return;
            }

            // Text that is neither a voltage nor a current spelling stops the solve before any
            // command is built.
            if (!TryParseDomain(signalType, out var domain))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Signal Type must be Voltage or Current.");
                return;
            }

            // Only ArgumentOutOfRangeException is caught; no command is emitted then and its
            // message becomes the error. Other exception types are not handled here.
            try
            {
                da.SetData(0, new SetAnalogOutCommand(index, domain, value));
            }
            catch (ArgumentOutOfRangeException exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
            }
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
                "Set Analog IO_24x24.png",
                "AO");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Trims and compares without regard to case. " voltage " and "v" give Voltage, and
        /// "Current" or "MA" give Current. Null stays null after the ?. call and matches nothing.
        /// </summary>
        private static bool TryParseDomain(string? signalType, out AnalogOutputDomain domain)
        {
            if (string.Equals(signalType?.Trim(), "Voltage", StringComparison.OrdinalIgnoreCase)
                || string.Equals(signalType?.Trim(), "V", StringComparison.OrdinalIgnoreCase))
            {
                domain = AnalogOutputDomain.Voltage;
                return true;
            }

            if (string.Equals(signalType?.Trim(), "Current", StringComparison.OrdinalIgnoreCase)
                || string.Equals(signalType?.Trim(), "mA", StringComparison.OrdinalIgnoreCase))
            {
                domain = AnalogOutputDomain.Current;
                return true;
            }

            // The out value must be assigned even on failure. Callers must rely on the false
            // return, not on this value.
            domain = AnalogOutputDomain.Current;
            return false;
        }
    }
}
