namespace NorraZo.Core.Commands;

public enum CircularOrientationMode
{
    Unconstrained = 0,
    Fixed = 1,
    LinearRotationVector = Unconstrained
}
