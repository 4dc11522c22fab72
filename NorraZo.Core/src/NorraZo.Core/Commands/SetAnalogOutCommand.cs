/*
 * Sets one of two standard analog outputs to a value that is checked against the range of the
 * chosen domain: 4 to 20 mA for current and 0 to 10 V for voltage. Construction checks the index,
 * the domain, finiteness and the range, in that order, so a stored Value always lies inside its
 * domain's range. NormalizedValue then maps that value onto 0 to 1 using the same range table.
 */
using System;

namespace NorraZo.Core.Commands;

public sealed class SetAnalogOutCommand : ScriptCommand
{
    public const int MinimumOutputIndex = 0;
    public const int MaximumOutputIndex = 1;
    public const double MinimumCurrentMilliamperes = 4.0;
    public const double MaximumCurrentMilliamperes = 20.0;
    public const double MinimumVoltageVolts = 0.0;
    public const double MaximumVoltageVolts = 10.0;

    public SetAnalogOutCommand(int outputIndex, AnalogOutputDomain domain, double value,
        string? name = null, Guid? id = null) : base(name, id)
    {
        // Only indices 0 and 1 pass.
        if (outputIndex is < MinimumOutputIndex or > MaximumOutputIndex)
        {
            throw new ArgumentOutOfRangeException(
                nameof(outputIndex), outputIndex,
                $"Standard analog output index must be between {MinimumOutputIndex} and {MaximumOutputIndex}.");
        }

        // This catches integers cast to AnalogOutputDomain that have no named member, before
        // GetRange could be reached with them.
        if (!Enum.IsDefined(typeof(AnalogOutputDomain), domain))
        {
            throw new ArgumentOutOfRangeException(nameof(domain), domain, "Unsupported analog output domain.");
        }

        // This check is needed because comparisons with NaN are false, so NaN would pass the range
        // test below.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value), value, "Analog output value must be finite.");
        }

        // Both bounds are inclusive: 4.0 mA and 20.0 mA are valid, while 3.9 mA throws.
        var (minimum, maximum) = GetRange(domain);
        if (value < minimum || value > maximum)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value), value,
                $"{domain} output value must be between {minimum} and {maximum}.");
        }

        OutputIndex = outputIndex;
        Domain = domain;
        Value = value;
    }

    public int OutputIndex { get; }
    public AnalogOutputDomain Domain { get; }
    public double Value { get; }

    /// <summary>
    /// Maps Value linearly onto 0 to 1 within its domain. For example, 12 mA gives (12 - 4) / (20 -
    /// 4) = 0.5, and 2.5 V gives (2.5 - 0) / 10 = 0.25.
    /// </summary>
    public double NormalizedValue
    {
        get
        {
            var (minimum, maximum) = GetRange(Domain);
            return (Value - minimum) / (maximum - minimum);
        }
    }

    public override string ScriptType => "set_standard_analog_out";

    /// <summary>
    /// The constructor has already rejected undefined domains, so for a built command the default
    /// arm is only reached if a new member is added without a range here.
    /// </summary>
    private static (double Minimum, double Maximum) GetRange(AnalogOutputDomain domain) =>
        domain switch
        {
            AnalogOutputDomain.Current => (MinimumCurrentMilliamperes, MaximumCurrentMilliamperes),
            AnalogOutputDomain.Voltage => (MinimumVoltageVolts, MaximumVoltageVolts),
            _ => throw new ArgumentOutOfRangeException(nameof(domain), domain, "Unsupported analog output domain.")
        };
}
