/*
 * Contract that uploads the files one request describes and returns an SFTP upload result.
 */
namespace NorraZo.Execution.Remote.Sftp;

public interface ISftpRobotFileClient
{
    SftpUploadResult UploadProgramFiles(RobotProgramFileUploadRequest request);
}
