namespace NorraZo.Core.Commands;

public enum MotionType
{
    MoveJ = 0,
    MoveL = 1,
    Joint = MoveJ,
    Linear = MoveL
}
