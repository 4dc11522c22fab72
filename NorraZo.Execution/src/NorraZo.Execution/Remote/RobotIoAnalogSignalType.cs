/*
 * Two kinds of analog robot I/O signal: current or voltage.
 */
namespace NorraZo.Execution.Remote
{
    public enum RobotIoAnalogSignalType
    {
        Current,
        Voltage
    }
}
