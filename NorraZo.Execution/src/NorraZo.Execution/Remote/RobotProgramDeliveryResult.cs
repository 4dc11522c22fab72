/*
 * Read-only summary of a delivery, built from its ordered stage records plus any artifact or
 * remote paths. It offers derived views computed from those stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Execution.Export.UrScript;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramDeliveryResult
    {
        public RobotProgramDeliveryResult(
            IEnumerable<RobotProgramDeliveryStageResult> stages,
            RobotProgramScriptArtifact scriptArtifact = null,
            string urpRemotePath = null,
            string scriptRemotePath = null)
        {
            if (stages == null)
                throw new ArgumentNullException("stages");

            // Copies the stages into an array, keeping their order, so later changes to the
            // caller's list do not alter the result.
            Stages = stages.ToArray();
            ScriptArtifact = scriptArtifact;
            UrpRemotePath = urpRemotePath;
            ScriptRemotePath = scriptRemotePath;
        }

        public IReadOnlyList<RobotProgramDeliveryStageResult> Stages { get; private set; }
        public RobotProgramScriptArtifact ScriptArtifact { get; private set; }
        public string UrpRemotePath { get; private set; }
        public string ScriptRemotePath { get; private set; }

        public bool TransferSucceeded
        {
            get
            {
                return GetStatus(RobotProgramDeliveryStage.Transferred) ==
                    RobotProgramDeliveryStageStatus.Succeeded;
            }
        }

        /// <summary>
        /// True when no stage failed. Skipped stages count as success, and an empty list also gives
        /// true.
        /// </summary>
        public bool Succeeded
        {
            get
            {
                return Stages.All(stage =>
                    stage.Status != RobotProgramDeliveryStageStatus.Failed);
            }
        }

        /// <summary>
        /// The last succeeded stage in list order, or null when none succeeded. For example, if
        /// Exported and Transferred succeeded and Loaded failed, it gives Transferred.
        /// </summary>
        public RobotProgramDeliveryStage? HighestCompletedStage
        {
            get
            {
                return Stages
                    .Where(stage => stage.Status == RobotProgramDeliveryStageStatus.Succeeded)
                    .Select(stage => (RobotProgramDeliveryStage?)stage.Stage)
                    .LastOrDefault();
            }
        }

        /// <summary>
        /// Returns the message of the last stage that was not skipped, such as the failed
        /// transfer's message after a transfer failure. The fallback text appears only when every
        /// stage is skipped or the list is empty.
        /// </summary>
        public string Message
        {
            get
            {
                return Stages.Where(stage =>
                        stage.Status != RobotProgramDeliveryStageStatus.Skipped)
                    .LastOrDefault()?.Message ?? "No program delivery was attempted.";
            }
        }

        /// <summary>
        /// Returns the first record for the stage and throws when it is absent, so
        /// TransferSucceeded throws for a result that lacks a Transferred record.
        /// </summary>
        public RobotProgramDeliveryStageResult GetStage(RobotProgramDeliveryStage stage)
        {
            foreach (RobotProgramDeliveryStageResult result in Stages)
                if (result.Stage == stage)
                    return result;

            throw new InvalidOperationException(
                string.Format(
                    "Delivery result does not contain the {0} stage.",
                    stage));
        }

        private RobotProgramDeliveryStageStatus GetStatus(RobotProgramDeliveryStage stage)
        {
            return GetStage(stage).Status;
        }
    }
}
