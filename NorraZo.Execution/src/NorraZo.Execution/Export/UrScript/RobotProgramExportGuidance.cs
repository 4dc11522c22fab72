/*
 * Three levels of export advice: none, consider or prefer uploading a file.
 */
namespace NorraZo.Execution.Export.UrScript
{
    public enum RobotProgramExportGuidance
    {
        None,
        ConsiderFileUpload,
        PreferFileUpload
    }
}
