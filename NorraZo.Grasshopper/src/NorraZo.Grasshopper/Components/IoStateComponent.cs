/*
 * Grasshopper component that splits a Robot IO state value into twelve list outputs: digital and
 * analog signals for the standard, configurable and tool groups, with analog signal types turned
 * into unit labels. SolveInstance writes outputs by fixed index in the OutputOrder sequence, which
 * differs from the order RegisterOutputParams adds them in. EnsureOutputOrder re-sorts the outputs
 * into OutputOrder whenever the component is added to a document or read from a file, so those
 * indexes line up with the intended outputs. The last state read is kept in LastIoState and is
 * reset to null when input is absent or invalid.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using NorraZo.Execution.Remote;
using NorraZo.Plugin;
using NorraZo.Grasshopper.Parameters;

namespace NorraZo.Grasshopper.Components;

/// <summary>
/// Exposes individual I/O signals decoded by Robot State Monitor.
/// </summary>
public sealed class IoStateComponent : GH_Component
{
    /// <summary>
    /// The output sequence that SolveInstance indexes 0 to 11 rely on; EnsureOutputOrder also uses
    /// it to recognise outputs by name.
    /// </summary>
    private static readonly string[] OutputOrder =
    {
        "Standard Digital Inputs",
        "Configurable Digital Inputs",
        "Standard Digital Outputs",
        "Configurable Digital Outputs",
        "Standard Analog Inputs",
        "Standard Analog Input Types",
        "Standard Analog Outputs",
        "Standard Analog Output Types",
        "Tool Digital Inputs",
        "Tool Digital Outputs",
        "Tool Analog Inputs",
        "Tool Analog Input Types"
    };

    /// <summary>
    /// Set by each solve and null whenever the last solve had no usable IO state.
    /// </summary>
    internal RobotIoState? LastIoState { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="IoStateComponent"/> class.
    /// </summary>
    public IoStateComponent()
        : base(
            "IO State",
            "IOState",
            "Exposes the individual I/O signal groups from a Robot State IO value.",
            "SelteTor",
            "   Preview")
    {
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("1EDBEAB4-4833-4719-8BCE-61CED2617BD8");

    /// <inheritdoc />
    public override void CreateAttributes()
    {
        // A custom attributes class replaces the default component attributes.
        m_attributes = new IoStateComponentAttributes(this);
    }

    /// <inheritdoc />
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Newly placed components register outputs in a different order from OutputOrder, so they
        // are re-sorted before the first solve writes by index.
        EnsureOutputOrder();
    }

    /// <inheritdoc />
    public override bool Read(GH_IReader reader)
    {
        bool result = base.Read(reader);
        // Outputs restored from a file keep their saved order, so they are checked after the base
        // read.
        EnsureOutputOrder();
        return result;
    }

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_IoState(),
            "IO State",
            "IO",
            "Robot I/O state from the Robot State Monitor component.",
            GH_ParamAccess.item);
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // Registration puts Standard Digital Outputs before Configurable Digital Inputs, while
        // OutputOrder swaps them; EnsureOutputOrder resolves the difference.
        pManager.AddBooleanParameter("Standard Digital Inputs", "SDI", "Standard digital input states, indices 0 through 7.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("Standard Digital Outputs", "SDO", "Standard digital output states, indices 0 through 7.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("Configurable Digital Inputs", "CDI", "Configurable digital input states, indices 0 through 7.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("Configurable Digital Outputs", "CDO", "Configurable digital output states, indices 0 through 7.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Standard Analog Inputs", "SAI", "Standard analog input values, indices 0 through 1. Use Standard Analog Input Types to determine current or voltage units.", GH_ParamAccess.list);
        pManager.AddTextParameter("Standard Analog Input Types", "SAIT", "Signal type for each standard analog input: Current (mA) or Voltage (V).", GH_ParamAccess.list);
        pManager.AddNumberParameter("Standard Analog Outputs", "SAO", "Standard analog output values, indices 0 through 1. Use Standard Analog Output Types to determine current or voltage units.", GH_ParamAccess.list);
        pManager.AddTextParameter("Standard Analog Output Types", "SAOT", "Signal type for each standard analog output: Current (mA) or Voltage (V).", GH_ParamAccess.list);
        pManager.AddBooleanParameter("Tool Digital Inputs", "TDI", "Tool digital input states, indices 0 through 1.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("Tool Digital Outputs", "TDO", "Tool digital output states, indices 0 through 1.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Tool Analog Inputs", "TAI", "Tool analog input values, indices 0 through 1. Use Tool Analog Input Types to determine current or voltage units.", GH_ParamAccess.list);
        pManager.AddTextParameter("Tool Analog Input Types", "TAIT", "Signal type for each tool analog input: Current (mA) or Voltage (V).", GH_ParamAccess.list);
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess da)
    {
        RobotIoState? ioState = null;
        // No data on the input clears the state silently; a value that arrives but is null clears
        // it and raises an error.
        if (!da.GetData(0, ref ioState))
        {
            LastIoState = null;
            return;
        }

        if (ioState is null)
        {
            LastIoState = null;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "IO must be a Robot IO state from the Robot State Monitor component.");
            return;
        }

        LastIoState = ioState;
        da.SetDataList(0, ioState.StandardDigitalInputs);
        da.SetDataList(1, ioState.ConfigurableDigitalInputs);
        da.SetDataList(2, ioState.StandardDigitalOutputs);
        da.SetDataList(3, ioState.ConfigurableDigitalOutputs);
        da.SetDataList(4, ioState.StandardAnalogInputs);
        // Type lists are turned into text labels, while the value lists are passed through
        // unchanged.
        da.SetDataList(5, FormatAnalogSignalTypes(ioState.StandardAnalogInputTypes));
        da.SetDataList(6, ioState.StandardAnalogOutputs);
        da.SetDataList(7, FormatAnalogSignalTypes(ioState.StandardAnalogOutputTypes));
        da.SetDataList(8, ioState.ToolDigitalInputs);
        da.SetDataList(9, ioState.ToolDigitalOutputs);
        da.SetDataList(10, ioState.ToolAnalogInputs);
        da.SetDataList(11, FormatAnalogSignalTypes(ioState.ToolAnalogInputTypes));
    }

    /// <inheritdoc />
    protected override Bitmap? Icon => PlaceholderIconFactory.CreateComponentIcon("IO State_24x24.png", "IO");

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Maps Current to "Current (mA)" and every other signal type to "Voltage (V)", keeping list
    /// order so each label lines up with its value index.
    /// </summary>
    private static string[] FormatAnalogSignalTypes(System.Collections.Generic.IReadOnlyList<RobotIoAnalogSignalType> signalTypes)
    {
        return System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(
                signalTypes,
                signalType => signalType == RobotIoAnalogSignalType.Current ? "Current (mA)" : "Voltage (V)"));
    }

    private void EnsureOutputOrder()
    {
        // Only a full set of twelve outputs is sorted; any other count, or any name missing from
        // OutputOrder, leaves the outputs as they are.
        if (Params.Output.Count != OutputOrder.Length)
        {
            return;
        }

        // Each entry holds the OutputOrder position of the output now at that index; with
        // registration order it starts [0, 2, 1, 3, ...].
        int[] currentIndexes = new int[Params.Output.Count];
        for (int index = 0; index < Params.Output.Count; index++)
        {
            int orderIndex = Array.IndexOf(OutputOrder, Params.Output[index].Name);
            if (orderIndex == -1)
            {
                return;
            }

            currentIndexes[index] = orderIndex;
        }

        // Sorting only happens when some position is out of order; for [0, 2, 1, 3, ...] the check
        // fails at index 2 because 2 > 1, so the outputs are sorted by those keys and the layout
        // is refreshed.
        for (int index = 1; index < currentIndexes.Length; index++)
        {
            if (currentIndexes[index - 1] > currentIndexes[index])
            {
                Params.SortOutput(currentIndexes);
                Params.OnParametersChanged();
                return;
            }
        }
    }
}
