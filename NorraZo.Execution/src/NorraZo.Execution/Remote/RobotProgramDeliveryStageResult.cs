/*
 * One stage's outcome. The constructor throws ArgumentException for a null, empty or whitespace
 * message, so every stage record carries text that RobotProgramDeliveryResult.Message can return.
 */
using System;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramDeliveryStageResult
    {
        public RobotProgramDeliveryStageResult(
            RobotProgramDeliveryStage stage,
            RobotProgramDeliveryStageStatus status,
            string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException(
                    "A stage message is required.",
                    "message");

            Stage = stage;
            Status = status;
            Message = message;
        }

        public RobotProgramDeliveryStage Stage { get; private set; }
        public RobotProgramDeliveryStageStatus Status { get; private set; }
        public string Message { get; private set; }
    }
}
