/*
 * Digital output command for the configurable outputs, with script type
 * "set_configurable_digital_out".
 */
using System;

namespace NorraZo.Core.Commands;

public sealed class SetConfigurableDigitalOutCommand : DigitalOutputCommand
{
    public SetConfigurableDigitalOutCommand(int outputIndex, bool value,
        string? name = null, Guid? id = null)
        : base(outputIndex, value, name, id)
    {
    }

    public override string ScriptType => "set_configurable_digital_out";
}
