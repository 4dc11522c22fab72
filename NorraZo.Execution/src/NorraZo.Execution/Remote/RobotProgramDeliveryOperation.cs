/*
 * Runs a program delivery as a fixed chain of stages: export to URScript, transfer through a
 * transport adapter, then, for SFTP only, load, start and verify through dashboard calls. Each
 * stage appends a succeeded or failed record to one shared list. The first failure, or the first
 * stage not requested, stops the chain and fills every later stage with a skipped record. Every
 * return path therefore yields one record per stage from Exported to Verified, in order, which
 * RobotProgramDeliveryResult relies on when looking stages up. Export and transfer exceptions are
 * caught and turned into failed records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote.Dashboard;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramDeliveryOperation
    {
        private readonly IRobotProgramTransferAdapterFactory transferAdapterFactory;
        private readonly IDashboardProgramExecutionAdapter dashboardAdapter;

        /// <summary>
        /// Null arguments select the default factory and dashboard adapter, so callers pass only
        /// the substitutes they need.
        /// </summary>
        public RobotProgramDeliveryOperation(
            IRobotProgramTransferAdapterFactory transferAdapterFactory = null,
            IDashboardProgramExecutionAdapter dashboardAdapter = null)
        {
            this.transferAdapterFactory = transferAdapterFactory
                ?? new RobotProgramTransferAdapterFactory();
            this.dashboardAdapter = dashboardAdapter ?? new DashboardProgramExecutionAdapter();
        }

        /// <summary>
        /// Builds the stage list step by step and returns as soon as a stage fails. Dashboard work
        /// is handed to RunDashboardStages with the same list, so its records follow the transfer
        /// record.
        /// </summary>
        public RobotProgramDeliveryResult Deliver(RobotProgramDeliveryRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            var stages = new List<RobotProgramDeliveryStageResult>();
            // A program with blocking diagnostics fails at export without calling the exporter.
            // The diagnostics are joined with " | " into the message.
            if (!request.Program.IsValidForExecution)
            {
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Exported,
                    "Program has blocking bake diagnostics: " +
                        string.Join(" | ", request.Program.BlockingDiagnostics)));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Transferred);
                return new RobotProgramDeliveryResult(stages);
            }

            RobotProgramScriptArtifact scriptArtifact;
            // The exporter is built with the request's execution options. Any exception it throws
            // becomes a failed export record carrying the exception message instead of
            // propagating.
            try
            {
                scriptArtifact = new RobotProgramScriptArtifact(
                    new UrScriptProgramExporter(
                        executionOptions: request.ExecutionOptions)
                        .ExportLines(request.Program));
                stages.Add(Succeeded(
                    RobotProgramDeliveryStage.Exported,
                    "Program artifacts exported."));
            }
            catch (Exception ex)
            {
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Exported,
                    "Could not generate URScript: " + ex.Message));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Transferred);
                return new RobotProgramDeliveryResult(stages);
            }

            // The host is checked only after export, so an invalid address still returns the
            // generated script artifact in the result.
            string normalizedHost;
            if (!RobotHostAddress.TryNormalize(request.Host, out normalizedHost))
            {
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Transferred,
                    "Robot IP Address must be a valid IP address or host name."));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Loaded);
                return new RobotProgramDeliveryResult(stages, scriptArtifact: scriptArtifact);
            }

            // Adapter selection sits inside the try, so an unsupported transport's
            // NotSupportedException is reported as a transfer failure like any other adapter
            // exception.
            RobotProgramTransferResult transferResult;
            try
            {
                transferResult = transferAdapterFactory
                    .Create(request.Transport)
                    .Transfer(new RobotProgramTransferRequest(
                        request,
                        normalizedHost,
                        scriptArtifact));
            }
            catch (Exception ex)
            {
                transferResult = RobotProgramTransferResult.Failure(
                    "Could not transfer program artifacts: " + ex.Message);
            }

            if (!transferResult.Succeeded)
            {
                // When the adapter reports possible partial remote state, a warning sentence is
                // appended to its message. The remote paths the adapter reported are also passed
                // back.
                string partialState = transferResult.HasPotentialPartialRemoteState
                    ? " The robot can contain a partial program upload."
                    : string.Empty;
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Transferred,
                    transferResult.Message + partialState));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Loaded);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    transferResult.UrpRemotePath,
                    transferResult.ScriptRemotePath);
            }

            stages.Add(Succeeded(
                RobotProgramDeliveryStage.Transferred,
                transferResult.Message));
            // Only SFTP goes on to the dashboard stages. Any other transport records load, start
            // and verify as skipped whatever the delivery options say, and its result carries no
            // remote paths.
            if (request.Transport != RobotProgramTransport.Sftp)
            {
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Loaded);
                return new RobotProgramDeliveryResult(stages, scriptArtifact);
            }

            return RunDashboardStages(
                request,
                normalizedHost,
                scriptArtifact,
                transferResult,
                stages);
        }

        /// <summary>
        /// Runs load, start and verify in that order against the normalized host, each gated by the
        /// request's delivery options. Because those options imply the earlier steps, a requested
        /// start always follows a load.
        /// </summary>
        private RobotProgramDeliveryResult RunDashboardStages(
            RobotProgramDeliveryRequest request,
            string host,
            RobotProgramScriptArtifact scriptArtifact,
            RobotProgramTransferResult transferResult,
            List<RobotProgramDeliveryStageResult> stages)
        {
            RobotProgramDeliveryExecutionOptions options = request.DeliveryExecutionOptions;
            if (!options.LoadProgram)
            {
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Loaded);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    transferResult.UrpRemotePath,
                    transferResult.ScriptRemotePath);
            }

            // Loading needs the URP path from the transfer. A blank path fails the load stage
            // without calling the dashboard, and the result then omits the URP path.
            if (string.IsNullOrWhiteSpace(transferResult.UrpRemotePath))
            {
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Loaded,
                    "The transferred URP path is unavailable."));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Started);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    scriptRemotePath: transferResult.ScriptRemotePath);
            }

            // The loaded path is kept in its own variable, and it is what the final verified
            // result reports as its URP path.
            string loadedRemotePath = transferResult.UrpRemotePath;
            DashboardProgramExecutionResult loadResult = dashboardAdapter.Load(
                host,
                loadedRemotePath);
            if (!loadResult.Succeeded)
            {
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Loaded,
                    loadResult.Message));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Started);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    loadedRemotePath,
                    transferResult.ScriptRemotePath);
            }

            stages.Add(Succeeded(
                RobotProgramDeliveryStage.Loaded,
                loadResult.Message));
            if (!options.StartProgram)
            {
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Started);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    transferResult.UrpRemotePath,
                    transferResult.ScriptRemotePath);
            }

            DashboardProgramExecutionResult startResult = dashboardAdapter.Start(host);
            if (!startResult.Succeeded)
            {
                stages.Add(Failed(
                    RobotProgramDeliveryStage.Started,
                    startResult.Message));
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Verified);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    transferResult.UrpRemotePath,
                    transferResult.ScriptRemotePath);
            }

            stages.Add(Succeeded(
                RobotProgramDeliveryStage.Started,
                startResult.Message));
            if (!options.VerifyProgramRunning)
            {
                AddSkippedRemainingStages(stages, RobotProgramDeliveryStage.Verified);
                return new RobotProgramDeliveryResult(
                    stages,
                    scriptArtifact,
                    transferResult.UrpRemotePath,
                    transferResult.ScriptRemotePath);
            }

            // Verification is the last stage, so its outcome is recorded directly and no skipped
            // records follow.
            DashboardProgramExecutionResult verifyResult = dashboardAdapter.VerifyProgramRunning(host);
            stages.Add(verifyResult.Succeeded
                ? Succeeded(RobotProgramDeliveryStage.Verified, verifyResult.Message)
                : Failed(RobotProgramDeliveryStage.Verified, verifyResult.Message));
            return new RobotProgramDeliveryResult(
                stages,
                scriptArtifact,
                loadedRemotePath,
                transferResult.ScriptRemotePath);
        }

        /// <summary>
        /// Succeeded and Failed only wrap the stage record constructor, which rejects blank
        /// messages.
        /// </summary>
        private static RobotProgramDeliveryStageResult Succeeded(
            RobotProgramDeliveryStage stage,
            string message)
        {
            return new RobotProgramDeliveryStageResult(
                stage,
                RobotProgramDeliveryStageStatus.Succeeded,
                message);
        }

        private static RobotProgramDeliveryStageResult Failed(
            RobotProgramDeliveryStage stage,
            string message)
        {
            return new RobotProgramDeliveryStageResult(
                stage,
                RobotProgramDeliveryStageStatus.Failed,
                message);
        }

        /// <summary>
        /// Appends a skipped record for each stage from firstStage through Verified by stepping the
        /// enum's numeric value. It therefore assumes the stage values are consecutive and in
        /// delivery order. A firstStage above Verified adds nothing.
        /// </summary>
        private static void AddSkippedRemainingStages(
            ICollection<RobotProgramDeliveryStageResult> stages,
            RobotProgramDeliveryStage firstStage)
        {
            for (int stage = (int)firstStage;
                 stage <= (int)RobotProgramDeliveryStage.Verified;
                 stage++)
            {
                stages.Add(new RobotProgramDeliveryStageResult(
                    (RobotProgramDeliveryStage)stage,
                    RobotProgramDeliveryStageStatus.Skipped,
                    "Stage was not requested or an earlier stage failed."));
            }
        }
    }
}
