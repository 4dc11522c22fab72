/*
 * Contract that sends a script as a program over secondary TCP and returns an upload result.
 */
namespace NorraZo.Execution.Remote.SecondaryTcp
{
    public interface ISecondaryTcpRobotClient
    {
        SecondaryTcpUploadResult SendProgram(string script);
    }
}
