/*
 * Immutable snapshot of what Dashboard Server reported: model text, PolyScope version text and the
 * derived robot series. Values are stored as given, without validation.
 */
namespace NorraZo.Execution.Remote.Dashboard
{
    public sealed class DashboardRobotIdentification
    {
        public DashboardRobotIdentification(string robotModel, string polyscopeVersion, DashboardRobotSeries series)
        {
            RobotModel = robotModel;
            PolyscopeVersion = polyscopeVersion;
            Series = series;
        }

        public string RobotModel { get; }

        public string PolyscopeVersion { get; }

        public DashboardRobotSeries Series { get; }
    }
}
