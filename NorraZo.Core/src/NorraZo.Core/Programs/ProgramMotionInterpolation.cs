/*
 * Motion kinds a program step uses; JointBlend is another name for BlendJoint.
 */
namespace NorraZo.Core.Programs
{
    public enum ProgramMotionInterpolation
    {
        Joint,
        Linear,
        Circular,
        BlendArc,
        BlendJoint,
        JointBlend = BlendJoint
    }
}
