/*
 * Holds the dashboard steps wanted after an upload. Each later step implies the earlier ones, so
 * asking only to verify sets load, start and verify all true. None requests nothing.
 */
namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramDeliveryExecutionOptions
    {
        public RobotProgramDeliveryExecutionOptions(
            bool loadProgram = false,
            bool startProgram = false,
            bool verifyProgramRunning = false)
        {
            LoadProgram = loadProgram || startProgram || verifyProgramRunning;
            StartProgram = startProgram || verifyProgramRunning;
            VerifyProgramRunning = verifyProgramRunning;
        }

        public bool LoadProgram { get; private set; }
        public bool StartProgram { get; private set; }
        public bool VerifyProgramRunning { get; private set; }

        public static RobotProgramDeliveryExecutionOptions None { get; private set; }
            = new RobotProgramDeliveryExecutionOptions();
    }
}
