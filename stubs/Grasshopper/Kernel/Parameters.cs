// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters;

public class Param_Arc : GH_PersistentGeometryParam<GH_Arc>
{
    public Param_Arc()
        : base("Arc", "Arc", "Contains a collection of circular arcs", "Params", "Geometry")
    {
    }

    /// <summary>
    /// ComponentGuid here is the type's runtime GUID, as are those of the parameters below it. In
    /// Grasshopper, each built-in parameter returns its own fixed id instead.
    /// </summary>
    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Boolean : GH_PersistentParam<GH_Boolean>
{
    public Param_Boolean()
        : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Box : GH_PersistentGeometryParam<GH_Box>
{
    public Param_Box()
        : base("Box", "Box", "Contains a collection of boxes", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Brep : GH_PersistentGeometryParam<GH_Brep>
{
    public Param_Brep()
        : base("Brep", "Brep", "Contains a collection of Breps (Boundary REPresentations)", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Circle : GH_PersistentGeometryParam<GH_Circle>
{
    public Param_Circle()
        : base("Circle", "Circle", "Contains a collection of circles", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Colour : GH_PersistentParam<GH_Colour>
{
    public Param_Colour()
        : base("Colour", "Col", "Contains a collection of RGB colours", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Curve : GH_PersistentGeometryParam<GH_Curve>
{
    public Param_Curve()
        : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Integer : GH_PersistentParam<GH_Integer>
{
    public Param_Integer()
        : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Interval : GH_PersistentParam<GH_Interval>
{
    public Param_Interval()
        : base("Domain", "Dom", "Contains a collection of numeric domains", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Line : GH_PersistentGeometryParam<GH_Line>
{
    public Param_Line()
        : base("Line", "Line", "Contains a collection of line segments", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Mesh : GH_PersistentGeometryParam<GH_Mesh>
{
    public Param_Mesh()
        : base("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Plane : GH_PersistentGeometryParam<GH_Plane>
{
    public Param_Plane()
        : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Point : GH_PersistentGeometryParam<GH_Point>
{
    public Param_Point()
        : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Rectangle : GH_PersistentGeometryParam<GH_Rectangle>
{
    public Param_Rectangle()
        : base("Rectangle", "Rec", "Contains a collection of rectangles", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_String : GH_PersistentParam<GH_String>
{
    public Param_String()
        : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Surface : GH_PersistentGeometryParam<GH_Surface>
{
    public Param_Surface()
        : base("Surface", "Srf", "Contains a collection of generic surfaces", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Transform : GH_PersistentParam<GH_Transform>
{
    public Param_Transform()
        : base("Transform", "X", "Contains a collection of transformations", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Vector : GH_PersistentGeometryParam<GH_Vector>
{
    public Param_Vector()
        : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;
}

public class Param_Number : GH_PersistentParam<GH_Number>
{
    public Param_Number()
        : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;

    public bool AngleParameter { get; set; }

    /// <summary>
    /// These flags are only stored and nothing here converts values. In Grasshopper, an angle
    /// parameter set to degrees converts incoming degrees into radians.
    /// </summary>
    public bool UseDegrees { get; set; }
}

public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
{
    public Param_GenericObject()
        : base("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;

    protected override IGH_Goo InstantiateT() => new GH_ObjectWrapper();
}

public class GH_ProxyParameter : GH_Param<IGH_Goo>
{
    public GH_ProxyParameter(Guid proxyId)
        : base("Proxy", "Proxy", "Placeholder for the source " + proxyId, "Params", "Util", GH_ParamAccess.item)
    {
    }

    public override Guid ComponentGuid => GetType().GUID;

    protected override IGH_Goo InstantiateT() => new GH_ObjectWrapper();
}
