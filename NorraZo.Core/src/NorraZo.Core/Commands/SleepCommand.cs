/*
 * Holds a pause of a given number of seconds.
 */
using System;

namespace NorraZo.Core.Commands;

public sealed class SleepCommand : ScriptCommand
{
    public SleepCommand(double durationSeconds, string? name = null, Guid? id = null)
        : base(name, id)
    {
        // NaN is tested on its own because NaN < 0 is false. Zero is accepted, so a zero-length
        // sleep is valid.
        if (double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds) || durationSeconds < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(durationSeconds), "Sleep duration must be a finite non-negative value.");
        }

        DurationSeconds = durationSeconds;
    }

    public double DurationSeconds { get; }
    public override string ScriptType => "sleep";
}
