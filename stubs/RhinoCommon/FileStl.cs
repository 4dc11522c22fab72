// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using System.Globalization;
using System.IO;
using System.Text;
using Rhino.Geometry;

namespace Rhino.FileIO;

public class FileStlReadOptions
{
    public bool Weld { get; set; }
    public bool SplitDisjointMeshes { get; set; }
    public UnitSystem STLModelUnits { get; set; }
}

public static class FileStl
{
    public static bool Read(string path, RhinoDoc doc, FileStlReadOptions options)
    {
        List<Point3d> corners;
        try
        {
            corners = ReadTriangleCorners(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or FormatException or UnauthorizedAccessException)
        {
            return false;
        }

        if (corners.Count == 0)
        {
            return false;
        }

        var mesh = new Mesh();
        var welded = new Dictionary<(double, double, double), int>();
        for (var corner = 0; corner < corners.Count; corner += 3)
        {
            var face = new int[3];
            for (var k = 0; k < 3; k++)
            {
                var point = corners[corner + k];
                var key = (point.X, point.Y, point.Z);
                if (!options.Weld || !welded.TryGetValue(key, out face[k]))
                {
                    face[k] = mesh.Vertices.Count;
                    mesh.Vertices.Items.Add(point);
                    welded[key] = face[k];
                }
            }

            mesh.Faces.Items.Add(face);
        }

        // Like Rhino, the file's coordinates are taken in STLModelUnits and scaled to the document's units.
        mesh.Transform(Transform.Scale(Point3d.Origin, RhinoMath.UnitScale(options.STLModelUnits, doc.ModelUnitSystem)));
        foreach (var part in options.SplitDisjointMeshes ? Split(mesh) : new[] { mesh })
        {
            doc.Objects.Add(part);
        }

        return true;
    }

    private static List<Point3d> ReadTriangleCorners(byte[] bytes)
    {
        var corners = new List<Point3d>();
        if (bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length)
        {
            var count = (int)BitConverter.ToUInt32(bytes, 80);
            for (var triangle = 0; triangle < count; triangle++)
            {
                var offset = 84 + triangle * 50 + 12;
                for (var k = 0; k < 3; k++, offset += 12)
                {
                    corners.Add(new Point3d(
                        BitConverter.ToSingle(bytes, offset),
                        BitConverter.ToSingle(bytes, offset + 4),
                        BitConverter.ToSingle(bytes, offset + 8)));
                }
            }

            return corners;
        }

        var tokens = Encoding.ASCII.GetString(bytes).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < tokens.Length; index++)
        {
            if (string.Equals(tokens[index], "vertex", StringComparison.OrdinalIgnoreCase))
            {
                corners.Add(new Point3d(
                    double.Parse(tokens[index + 1], CultureInfo.InvariantCulture),
                    double.Parse(tokens[index + 2], CultureInfo.InvariantCulture),
                    double.Parse(tokens[index + 3], CultureInfo.InvariantCulture)));
                index += 3;
            }
        }

        if (corners.Count % 3 != 0)
        {
            throw new FormatException("The ASCII STL file has an incomplete facet.");
        }

        return corners;
    }

    private static IEnumerable<Mesh> Split(Mesh mesh)
    {
        var root = Enumerable.Range(0, mesh.Vertices.Count).ToArray();
        int Find(int vertex)
        {
            while (root[vertex] != vertex)
            {
                vertex = root[vertex] = root[root[vertex]];
            }

            return vertex;
        }

        foreach (var face in mesh.Faces.Items)
        {
            foreach (var index in face)
            {
                root[Find(index)] = Find(face[0]);
            }
        }

        foreach (var component in mesh.Faces.Items.GroupBy(face => Find(face[0])))
        {
            var part = new Mesh();
            var map = new Dictionary<int, int>();
            foreach (var face in component)
            {
                part.Faces.Items.Add(face.Select(index =>
                {
                    if (!map.TryGetValue(index, out var mapped))
                    {
                        mapped = map[index] = part.Vertices.Count;
                        part.Vertices.Items.Add(mesh.Vertices.Items[index]);
                    }

                    return mapped;
                }).ToArray());
            }

            yield return part;
        }
    }
}
