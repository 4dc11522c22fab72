/*
 * Loads, starts and checks a program on a robot through Dashboard Server, turning every outcome
 * into a success or failure result instead of throwing. Each call opens its own client from the
 * factory and disposes it afterwards, so no connection is kept between Load, Start and
 * VerifyProgramRunning.
 */
using System;

namespace NorraZo.Execution.Remote.Dashboard
{
    public sealed class DashboardProgramExecutionAdapter : IDashboardProgramExecutionAdapter
    {
        /// <summary>
        /// The factory maps a host to a new client. Injecting it lets callers replace the real
        /// socket client.
        /// </summary>
        private readonly Func<string, DashboardRobotClient> createClient;

        public DashboardProgramExecutionAdapter(Func<string, DashboardRobotClient> createClient = null)
        {
            // A null factory falls back to constructing a real DashboardRobotClient for the host.
            this.createClient = createClient ?? (host => new DashboardRobotClient(host));
        }

        public DashboardProgramExecutionResult Load(string host, string remoteProgramPath)
        {
            try
            {
                // Client creation sits inside the try, so an invalid host that makes the
                // constructor throw is reported as a failure result.
                using (var client = createClient(host))
                {
                    // Loading is attempted only in Remote mode. Otherwise a failure is returned
                    // without sending the load command.
                    if (!client.IsInRemoteControl())
                        return DashboardProgramExecutionResult.Failure("Program was uploaded but not loaded because the robot is not in Remote mode.");

                    client.LoadProgram(remoteProgramPath);
                    return DashboardProgramExecutionResult.Success("Program loaded: " + remoteProgramPath);
                }
            }
            catch (Exception ex)
            {
                return DashboardProgramExecutionResult.Failure(
                    "Program was uploaded, but could not be loaded through Dashboard Server: " + ex.Message);
            }
        }

        public DashboardProgramExecutionResult Start(string host)
        {
            try
            {
                using (var client = createClient(host))
                {
                    // PlayProgram throws if the response does not acknowledge starting. The
                    // running check is sent right after it on the same connection.
                    client.PlayProgram();

                    // A play that was accepted but did not leave the program running is a failure,
                    // not a success.
                    return client.IsProgramRunning()
                        ? DashboardProgramExecutionResult.Success("Program started and is running.")
                        : DashboardProgramExecutionResult.Failure("Dashboard Server accepted play, but the program is not running.");
                }
            }
            catch (Exception ex)
            {
                return DashboardProgramExecutionResult.Failure(
                    "Program was loaded, but could not be started through Dashboard Server: " + ex.Message);
            }
        }

        public DashboardProgramExecutionResult VerifyProgramRunning(string host)
        {
            try
            {
                // This check opens a fresh connection of its own, so it can be called at any time
                // after Start.
                using (var client = createClient(host))
                {
                    return client.IsProgramRunning()
                        ? DashboardProgramExecutionResult.Success("Program-running verification succeeded.")
                        : DashboardProgramExecutionResult.Failure("Program-running verification failed.");
                }
            }
            catch (Exception ex)
            {
                return DashboardProgramExecutionResult.Failure("Program-running verification failed: " + ex.Message);
            }
        }
    }
}
