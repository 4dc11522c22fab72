/*
 * Loads a program through Dashboard Server after checking Remote mode, reporting the result as a
 * DashboardProgramLoadResult rather than throwing. A new client is created per call and disposed
 * at the end.
 */
using System;

namespace NorraZo.Execution.Remote.Dashboard
{
    public sealed class DashboardProgramLoader
    {
        private readonly Func<string, DashboardRobotClient> createClient;

        public DashboardProgramLoader()
            : this(ipAddress => new DashboardRobotClient(ipAddress))
        {
        }

        public DashboardProgramLoader(Func<string, DashboardRobotClient> createClient)
        {
            // Unlike the execution adapter, a null factory is rejected here instead of being
            // replaced with a default.
            this.createClient = createClient ?? throw new ArgumentNullException(nameof(createClient));
        }

        public DashboardProgramLoadResult Load(string ipAddress, string remoteProgramPath)
        {
            try
            {
                using (var client = createClient(ipAddress))
                {
                    // Outside Remote mode the load command is never sent; the result flags
                    // RemoteModeRequired.
                    if (!client.IsInRemoteControl())
                        return DashboardProgramLoadResult.RemoteModeUnavailable();

                    client.LoadProgram(remoteProgramPath);

                    return DashboardProgramLoadResult.Success(remoteProgramPath);
                }
            }
            catch (Exception exception)
            {
                return DashboardProgramLoadResult.Failure(
                    "Program was uploaded, but could not be loaded through Dashboard Server: " + exception.Message);
            }
        }
    }
}
