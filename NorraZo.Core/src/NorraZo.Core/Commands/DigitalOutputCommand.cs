/*
 * Shared base for commands that set a digital output to on or off. Subclasses add nothing but the
 * ScriptType.
 */
using System;

namespace NorraZo.Core.Commands;

public abstract class DigitalOutputCommand : ScriptCommand
{
    protected DigitalOutputCommand(int outputIndex, bool value, string? name = null, Guid? id = null)
        : base(name, id)
    {
        // Only the lower bound is enforced here, so any index from zero upwards is accepted.
        if (outputIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputIndex), "Output index cannot be negative.");
        }

        OutputIndex = outputIndex;
        Value = value;
    }

    public int OutputIndex { get; }
    public bool Value { get; }
}
