// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using System.IO;
using GH_IO.Serialization;
using GH_IO.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types;

public class GH_Number : GH_Goo<double>
{
    public GH_Number()
    {
    }

    public GH_Number(double value)
        : base(value)
    {
    }

    public override string TypeName => "Number";
    public override string TypeDescription => "A double precision floating point number";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetDouble("number", Value);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        Value = reader.GetDouble("number");
        return true;
    }
}

public class GH_Integer : GH_Goo<int>
{
    public GH_Integer()
    {
    }

    public GH_Integer(int value)
        : base(value)
    {
    }

    public override string TypeName => "Integer";
    public override string TypeDescription => "A 32-bit signed integer";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetInt32("number", Value);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        Value = reader.GetInt32("number");
        return true;
    }
}

public class GH_Boolean : GH_Goo<bool>
{
    public GH_Boolean()
    {
    }

    public GH_Boolean(bool value)
        : base(value)
    {
    }

    public override string TypeName => "Boolean";
    public override string TypeDescription => "A boolean value";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetBoolean("boolean", Value);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        Value = reader.GetBoolean("boolean");
        return true;
    }
}

public class GH_String : GH_Goo<string>
{
    public GH_String()
    {
    }

    public GH_String(string value)
        : base(value)
    {
    }

    public override string TypeName => "Text";
    public override string TypeDescription => "A text string";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetString("string", Value);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        Value = reader.GetString("string");
        return true;
    }
}

public class GH_Plane : GH_Goo<Plane>
{
    public GH_Plane()
    {
    }

    public GH_Plane(Plane plane)
        : base(plane)
    {
    }

    public override bool IsValid => Value.IsValid;
    public override string TypeName => "Plane";
    public override string TypeDescription => "A 3D plane";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetPlane("plane", new GH_IO.Types.GH_Plane { Origin = Point(Value.Origin), XAxis = Vector(Value.XAxis), YAxis = Vector(Value.YAxis) });
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        var plane = reader.GetPlane("plane");
        Value = new Plane(
            new Point3d(plane.Origin.x, plane.Origin.y, plane.Origin.z),
            new Vector3d(plane.XAxis.x, plane.XAxis.y, plane.XAxis.z),
            new Vector3d(plane.YAxis.x, plane.YAxis.y, plane.YAxis.z));
        return true;
    }

    private static GH_Point3D Point(Point3d point) => new GH_Point3D { x = point.X, y = point.Y, z = point.Z };

    private static GH_Point3D Vector(Vector3d vector) => new GH_Point3D { x = vector.X, y = vector.Y, z = vector.Z };
}

public class GH_Point : GH_Goo<Point3d>
{
    public GH_Point()
    {
    }

    public GH_Point(Point3d point)
        : base(point)
    {
    }

    public override string TypeName => "Point";
    public override string TypeDescription => "A 3D point";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetDouble("x", Value.X);
        writer.SetDouble("y", Value.Y);
        writer.SetDouble("z", Value.Z);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        Value = new Point3d(reader.GetDouble("x"), reader.GetDouble("y"), reader.GetDouble("z"));
        return true;
    }
}

public class GH_Vector : GH_Goo<Vector3d>
{
    public GH_Vector()
    {
    }

    public GH_Vector(Vector3d vector)
        : base(vector)
    {
    }

    public override string TypeName => "Vector";
    public override string TypeDescription => "A 3D vector";

    public override bool Write(GH_IWriter writer)
    {
        writer.SetDouble("x", Value.X);
        writer.SetDouble("y", Value.Y);
        writer.SetDouble("z", Value.Z);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        Value = new Vector3d(reader.GetDouble("x"), reader.GetDouble("y"), reader.GetDouble("z"));
        return true;
    }
}

public class GH_Transform : GH_Goo<Transform>
{
    public GH_Transform()
    {
    }

    public GH_Transform(Transform transform)
        : base(transform)
    {
    }

    public override string TypeName => "Transform";
    public override string TypeDescription => "A 4x4 transformation matrix";

    public override bool Write(GH_IWriter writer)
    {
        var value = Value;
        double[] entries = { value.M00, value.M01, value.M02, value.M03, value.M10, value.M11, value.M12, value.M13, value.M20, value.M21, value.M22, value.M23, value.M30, value.M31, value.M32, value.M33 };
        for (var index = 0; index < entries.Length; index++)
        {
            writer.SetDouble("M", index, entries[index]);
        }

        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        double M(int index) => reader.GetDouble("M", index);
        Value = new Transform
        {
            M00 = M(0), M01 = M(1), M02 = M(2), M03 = M(3),
            M10 = M(4), M11 = M(5), M12 = M(6), M13 = M(7),
            M20 = M(8), M21 = M(9), M22 = M(10), M23 = M(11),
            M30 = M(12), M31 = M(13), M32 = M(14), M33 = M(15)
        };
        return true;
    }
}

public class GH_Mesh : GH_Goo<Mesh>
{
    public GH_Mesh()
    {
    }

    public GH_Mesh(Mesh mesh)
        : base(mesh)
    {
    }

    public override string TypeName => "Mesh";
    public override string TypeDescription => "A polygon mesh";

    public override IGH_Goo Duplicate() => new GH_Mesh(Value?.DuplicateMesh()!);

    public override bool Write(GH_IWriter writer)
    {
        // The vertices and faces are stored in a binary layout of this stub's own, unlike
        // Grasshopper, which stores a mesh as serialized openNURBS data.
        using var stream = new MemoryStream();
        using var binary = new BinaryWriter(stream);
        binary.Write(Value.Vertices.Count);
        foreach (var vertex in Value.Vertices.Items)
        {
            binary.Write(vertex.X);
            binary.Write(vertex.Y);
            binary.Write(vertex.Z);
        }

        binary.Write(Value.Faces.Count);
        foreach (var face in Value.Faces.Items)
        {
            binary.Write(face.Length);
            Array.ForEach(face, binary.Write);
        }

        writer.SetByteArray("Mesh", stream.ToArray());
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        using var binary = new BinaryReader(new MemoryStream(reader.GetByteArray("Mesh")));
        var mesh = new Mesh();
        for (var count = binary.ReadInt32(); count > 0; count--)
        {
            mesh.Vertices.Items.Add(new Point3d(binary.ReadDouble(), binary.ReadDouble(), binary.ReadDouble()));
        }

        for (var count = binary.ReadInt32(); count > 0; count--)
        {
            var face = new int[binary.ReadInt32()];
            for (var index = 0; index < face.Length; index++)
            {
                face[index] = binary.ReadInt32();
            }

            mesh.Faces.Items.Add(face);
        }

        Value = mesh;
        return true;
    }
}

public class GH_Curve : GH_Goo<Curve>
{
    public GH_Curve()
    {
    }

    public GH_Curve(Curve curve)
        : base(curve)
    {
    }

    public override string TypeName => "Curve";
    public override string TypeDescription => "A curve";
}

public class GH_Line : GH_Goo<Line>
{
    public GH_Line()
    {
    }

    public GH_Line(Line line)
        : base(line)
    {
    }

    public override string TypeName => "Line";
    public override string TypeDescription => "A line segment";
}

public class GH_Arc : GH_Goo<Arc>
{
    public GH_Arc()
    {
    }

    public GH_Arc(Arc arc)
        : base(arc)
    {
    }

    public override string TypeName => "Arc";
    public override string TypeDescription => "A circular arc";
}

public class GH_Circle : GH_Goo<Circle>
{
    public GH_Circle()
    {
    }

    public GH_Circle(Circle circle)
        : base(circle)
    {
    }

    public override string TypeName => "Circle";
    public override string TypeDescription => "A circle";
}

public class GH_Colour : GH_Goo<Color>
{
    public GH_Colour()
    {
    }

    public GH_Colour(Color colour)
        : base(colour)
    {
    }

    public override string TypeName => "Colour";
    public override string TypeDescription => "An ARGB colour";
}

public class GH_Brep : GH_Goo<Brep>
{
    public override string TypeName => "Brep";
    public override string TypeDescription => "A boundary representation";
}

public class GH_Surface : GH_Goo<Brep>
{
    public override string TypeName => "Surface";
    public override string TypeDescription => "A surface";
}

public class GH_Box : GH_Goo<Box>
{
    public override string TypeName => "Box";
    public override string TypeDescription => "A box";
}

public class GH_Rectangle : GH_Goo<Rectangle3d>
{
    public override string TypeName => "Rectangle";
    public override string TypeDescription => "A rectangle";
}

public class GH_Interval : GH_Goo<Interval>
{
    public override string TypeName => "Domain";
    public override string TypeDescription => "A numeric interval";
}

internal static class GH_Convert
{
    internal static IGH_Goo? ToGoo(object data) => data switch
    {
        IGH_Goo goo => goo,
        double number => new GH_Number(number),
        float number => new GH_Number(number),
        int integer => new GH_Integer(integer),
        bool boolean => new GH_Boolean(boolean),
        string text => new GH_String(text),
        Plane plane => new GH_Plane(plane),
        Point3d point => new GH_Point(point),
        Vector3d vector => new GH_Vector(vector),
        Transform transform => new GH_Transform(transform),
        Mesh mesh => new GH_Mesh(mesh),
        Curve curve => new GH_Curve(curve),
        Line line => new GH_Line(line),
        Arc arc => new GH_Arc(arc),
        Circle circle => new GH_Circle(circle),
        Color colour => new GH_Colour(colour),
        _ => null
    };
}
