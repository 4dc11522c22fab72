/*
 * Two robot series values available to dashboard code.
 */
namespace NorraZo.Execution.Remote.Dashboard
{
    public enum DashboardRobotSeries
    {
        ESeries,
        CBSeries
    }
}
