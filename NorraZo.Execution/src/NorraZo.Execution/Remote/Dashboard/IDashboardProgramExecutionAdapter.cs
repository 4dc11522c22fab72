/*
 * Host-addressed load by remote program path, start and running check, each returning a result
 * object.
 */
namespace NorraZo.Execution.Remote.Dashboard
{
    public interface IDashboardProgramExecutionAdapter
    {
        DashboardProgramExecutionResult Load(string host, string remoteProgramPath);

        DashboardProgramExecutionResult Start(string host);

        DashboardProgramExecutionResult VerifyProgramRunning(string host);
    }
}
