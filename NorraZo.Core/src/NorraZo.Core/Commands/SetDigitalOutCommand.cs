/*
 * Digital output command for the standard outputs, with script type "set_digital_out".
 */
using System;

namespace NorraZo.Core.Commands;

public sealed class SetDigitalOutCommand : DigitalOutputCommand
{
    public SetDigitalOutCommand(int outputIndex, bool value,
        string? name = null, Guid? id = null)
        : base(outputIndex, value, name, id)
    {
    }

    public override string ScriptType => "set_digital_out";
}
