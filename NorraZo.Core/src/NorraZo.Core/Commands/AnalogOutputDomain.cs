namespace NorraZo.Core.Commands;

public enum AnalogOutputDomain
{
    Current = 0,
    Voltage = 1
}
