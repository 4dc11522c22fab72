/*
 * Distinguishes visual robot meshes from collision meshes.
 */
namespace NorraZo.RhinoIntegration
{
    public enum RobotMeshKind
    {
        Visual,
        Collision
    }
}
