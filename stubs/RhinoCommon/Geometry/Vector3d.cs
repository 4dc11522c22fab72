// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d XAxis => new Vector3d(1.0, 0.0, 0.0);
    public static Vector3d YAxis => new Vector3d(0.0, 1.0, 0.0);
    public static Vector3d ZAxis => new Vector3d(0.0, 0.0, 1.0);

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vector3d operator *(Vector3d vector, double t) => new Vector3d(vector.X * t, vector.Y * t, vector.Z * t);

    public static Vector3d operator *(double t, Vector3d vector) => vector * t;

    public static Vector3d operator -(Vector3d vector) => new Vector3d(-vector.X, -vector.Y, -vector.Z);

    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public bool Unitize()
    {
        var length = Length;
        if (!(length > 0.0) || double.IsInfinity(length))
        {
            return false;
        }

        X /= length;
        Y /= length;
        Z /= length;
        return true;
    }

    public void Transform(Transform transformation)
    {
        var x = transformation.M00 * X + transformation.M01 * Y + transformation.M02 * Z;
        var y = transformation.M10 * X + transformation.M11 * Y + transformation.M12 * Z;
        var z = transformation.M20 * X + transformation.M21 * Y + transformation.M22 * Z;
        X = x;
        Y = y;
        Z = z;
    }
}
