/*
 * Converts a COLLADA (.dae) mesh file into a binary STL file in the temp folder and returns that
 * file's path, reusing earlier results within the same process. ConvertToTemporaryStl validates
 * the path and checks the cache. On a miss it calls LoadTriangles, which parses the geometry
 * library into float sources, vertex aliases and primitives. LoadTriangles then walks the node
 * tree of the scene named by the scene element and bakes each node's accumulated matrix into
 * world-space triangles. Triangle lists are copied directly and polylists are split into fans.
 * WriteBinaryStl then writes the triangles with computed face normals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;

namespace NorraZo.Core.RobotModel;

internal static class ColladaToStlConverter
{
    /// <summary>
    /// Elements are looked up in this namespace; attributes are read without one, since unprefixed
    /// XML attributes carry no namespace.
    /// </summary>
    private static readonly XNamespace ColladaNamespace = "http://www.collada.org/2005/11/COLLADASchema";
    /// <summary>
    /// Maps a "path|last-write ticks" key to the STL already written for it. The comparer ignores
    /// case, so paths differing only in letter case share entries. The map is in memory only and is
    /// lost when the process ends.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Cache and also serializes the whole conversion, not just the map access.
    /// </summary>
    private static readonly object CacheLock = new();

    /// <summary>
    /// Returns the path of an STL for the given DAE. It throws ArgumentException for a blank path,
    /// FileNotFoundException for a missing file, and InvalidOperationException when no triangles
    /// are found. XML and number parsing errors from LoadTriangles propagate unchanged.
    /// </summary>
    public static string ConvertToTemporaryStl(string daePath)
    {
        if (string.IsNullOrWhiteSpace(daePath))
        {
            throw new ArgumentException("DAE path is required.", nameof(daePath));
        }

        if (!File.Exists(daePath))
        {
            throw new FileNotFoundException("DAE file not found: " + daePath, daePath);
        }

        // Holding the lock across parsing and writing stops two callers for the same file from
        // writing the same output path at once.
        lock (CacheLock)
        {
            // Including the write time means an edited DAE gets a new key and a fresh STL; the old
            // entry stays in the map.
            var cacheKey = daePath + "|" + File.GetLastWriteTimeUtc(daePath).Ticks;
            // The File.Exists check regenerates the STL if the cached temp file has been deleted
            // since.
            if (Cache.TryGetValue(cacheKey, out var cachedPath) && File.Exists(cachedPath))
            {
                return cachedPath;
            }

            var triangles = LoadTriangles(daePath);
            if (triangles.Count == 0)
            {
                throw new InvalidOperationException("No supported geometry found in DAE file: " + daePath);
            }

            var outputDirectory = Path.Combine(Path.GetTempPath(), "NorraZo", "dae_stl_cache");
            Directory.CreateDirectory(outputDirectory);

            // The file name is the DAE name plus the absolute hash of the key, e.g.
            // "link1_12345.stl", so different versions of one file get different names.
            var outputPath = Path.Combine(
                outputDirectory,
                Path.GetFileNameWithoutExtension(daePath) + "_" + Math.Abs(cacheKey.GetHashCode()) + ".stl");

            WriteBinaryStl(outputPath, triangles);
            // The cache is only updated after the write succeeds, so a failed write leaves no
            // entry behind.
            Cache[cacheKey] = outputPath;
            return outputPath;
        }
    }

    /// <summary>
    /// Parses the document and returns every triangle reachable from the scene's node tree, already
    /// transformed into scene coordinates.
    /// </summary>
    private static List<Triangle> LoadTriangles(string daePath)
    {
        var document = XDocument.Load(daePath);
        var root = document.Root
            ?? throw new InvalidOperationException("Invalid COLLADA document: " + daePath);

        // A missing library_geometries gives an empty map; duplicate geometry ids make
        // ToDictionary throw.
        var geometriesById = root.Element(ColladaNamespace + "library_geometries")
            ?.Elements(ColladaNamespace + "geometry")
            .Select(ParseGeometry)
            .ToDictionary(geometry => geometry.Id, StringComparer.Ordinal)
            ?? new Dictionary<string, ColladaGeometry>(StringComparer.Ordinal);

        // Scenes without an id are stored under the empty string; two scenes with the same id make
        // ToDictionary throw.
        var visualScenesById = root.Element(ColladaNamespace + "library_visual_scenes")
            ?.Elements(ColladaNamespace + "visual_scene")
            .ToDictionary(scene => (string?)scene.Attribute("id") ?? string.Empty, scene => scene, StringComparer.Ordinal)
            ?? new Dictionary<string, XElement>(StringComparer.Ordinal);

        // Reads the url of scene/instance_visual_scene, typically a fragment such as "#Scene".
        var sceneReference = (string?)root.Element(ColladaNamespace + "scene")
            ?.Element(ColladaNamespace + "instance_visual_scene")
            ?.Attribute("url");

        if (string.IsNullOrWhiteSpace(sceneReference))
        {
            throw new InvalidOperationException("COLLADA scene reference not found: " + daePath);
        }

        // Only the fragment part is used: the leading '#' is stripped and the rest is matched as a
        // local id.
        var visualSceneId = sceneReference!.TrimStart('#');
        if (!visualScenesById.TryGetValue(visualSceneId, out var visualScene))
        {
            throw new InvalidOperationException("COLLADA visual scene '" + visualSceneId + "' not found in: " + daePath);
        }

        var triangles = new List<Triangle>();
        // Only the scene's direct child nodes start here; CollectNodeTriangles recurses into
        // nested nodes, each starting from the identity matrix.
        foreach (var node in visualScene.Elements(ColladaNamespace + "node"))
        {
            CollectNodeTriangles(node, Matrix4x4.Identity, geometriesById, triangles);
        }

        return triangles;
    }

    /// <summary>
    /// Builds one geometry from its mesh: float sources by id, vertices aliases resolved to their
    /// POSITION source, and the primitive lists. A missing id, mesh, or POSITION input throws.
    /// </summary>
    private static ColladaGeometry ParseGeometry(XElement geometryElement)
    {
        var id = (string?)geometryElement.Attribute("id");
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("COLLADA geometry is missing an id.");
        }

        var meshElement = geometryElement.Element(ColladaNamespace + "mesh")
            ?? throw new InvalidOperationException("COLLADA geometry '" + id + "' is missing a mesh.");

        var sources = meshElement.Elements(ColladaNamespace + "source")
            .Select(ParseSource)
            .ToDictionary(source => source.Id, StringComparer.Ordinal);

        // A vertices element only aliases a source; recording its POSITION source here lets
        // ParseInputs rewrite VERTEX inputs to point at real float data.
        var verticesById = meshElement.Elements(ColladaNamespace + "vertices")
            .Select(verticesElement =>
            {
                var verticesId = (string?)verticesElement.Attribute("id");
                if (verticesId is null)
                {
                    throw new InvalidOperationException("COLLADA vertices is missing an id.");
                }

                var positionInput = verticesElement.Elements(ColladaNamespace + "input")
                    .FirstOrDefault(input => string.Equals((string?)input.Attribute("semantic"), "POSITION", StringComparison.Ordinal));
                var positionSource = ((string?)positionInput?.Attribute("source"))?.TrimStart('#');
                if (positionSource is null)
                {
                    throw new InvalidOperationException("COLLADA vertices is missing a POSITION input.");
                }

                return new ColladaVertices(verticesId, positionSource);
            })
            .ToDictionary(vertices => vertices.Id, StringComparer.Ordinal);

        // All triangles elements are added first, then all polylists, whatever their order in the
        // file. Other primitive kinds are not read.
        var primitives = new List<ColladaPrimitive>();
        foreach (var trianglesElement in meshElement.Elements(ColladaNamespace + "triangles"))
        {
            primitives.Add(ParseTrianglesPrimitive(trianglesElement, verticesById));
        }

        foreach (var polylistElement in meshElement.Elements(ColladaNamespace + "polylist"))
        {
            primitives.Add(ParsePolylistPrimitive(polylistElement, verticesById));
        }

        return new ColladaGeometry(id!, sources, primitives);
    }

    /// <summary>
    /// Reads a source's float_array and its accessor stride. A missing accessor or stride attribute
    /// gives stride 1.
    /// </summary>
    private static ColladaSource ParseSource(XElement sourceElement)
    {
        var id = (string?)sourceElement.Attribute("id");
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("COLLADA source is missing an id.");
        }

        var floatArray = sourceElement.Element(ColladaNamespace + "float_array");
        if (floatArray is null)
        {
            throw new InvalidOperationException("COLLADA source '" + id + "' is missing a float_array.");
        }

        var accessor = sourceElement.Element(ColladaNamespace + "technique_common")
            ?.Element(ColladaNamespace + "accessor");
        // For a typical XYZ accessor with stride 3, vertex i starts at value i*3.
        var stride = ParseOptionalInt((string?)accessor?.Attribute("stride")) ?? 1;
        var parameters = accessor?.Elements(ColladaNamespace + "param")
            .Select(param => (string?)param.Attribute("name") ?? string.Empty)
            .ToArray()
            ?? Array.Empty<string>();

        var values = ParseDoubleArray(floatArray.Value);
        return new ColladaSource(id!, values, stride, parameters);
    }

    /// <summary>
    /// A triangles primitive has no vcount; a null counts array is what AppendGeometryTriangles
    /// uses to pick the triangle-list path.
    /// </summary>
    private static ColladaPrimitive ParseTrianglesPrimitive(
        XElement trianglesElement,
        IReadOnlyDictionary<string, ColladaVertices> verticesById)
    {
        var indicesElement = trianglesElement.Element(ColladaNamespace + "p")
            ?? throw new InvalidOperationException("COLLADA triangles is missing index data.");

        return new ColladaPrimitive(
            ParseInputs(trianglesElement, verticesById),
            ParseIntArray(indicesElement.Value),
            counts: null);
    }

    /// <summary>
    /// Both vcount and p are required; the vcount values give the corners per polygon.
    /// </summary>
    private static ColladaPrimitive ParsePolylistPrimitive(
        XElement polylistElement,
        IReadOnlyDictionary<string, ColladaVertices> verticesById)
    {
        var countsElement = polylistElement.Element(ColladaNamespace + "vcount")
            ?? throw new InvalidOperationException("COLLADA polylist is missing vcount data.");
        var indicesElement = polylistElement.Element(ColladaNamespace + "p")
            ?? throw new InvalidOperationException("COLLADA polylist is missing index data.");

        return new ColladaPrimitive(
            ParseInputs(polylistElement, verticesById),
            ParseIntArray(indicesElement.Value),
            ParseIntArray(countsElement.Value));
    }

    /// <summary>
    /// Reads each input's semantic, source, and offset. A VERTEX input's source is replaced by the
    /// position source of the vertices element it names, so later lookups go straight to float
    /// data. An unknown vertices id throws KeyNotFoundException.
    /// </summary>
    private static ColladaInput[] ParseInputs(
        XElement primitiveElement,
        IReadOnlyDictionary<string, ColladaVertices> verticesById)
    {
        return primitiveElement.Elements(ColladaNamespace + "input")
            .Select(inputElement =>
            {
                var semantic = (string?)inputElement.Attribute("semantic") ?? string.Empty;
                var sourceId = ((string?)inputElement.Attribute("source"))?.TrimStart('#') ?? string.Empty;
                // Offset says which slot of each interleaved index group belongs to this input; it
                // defaults to 0.
                var offset = ParseOptionalInt((string?)inputElement.Attribute("offset")) ?? 0;
                var actualSourceId = semantic == "VERTEX" ? verticesById[sourceId].PositionSourceId : sourceId;
                return new ColladaInput(semantic, actualSourceId, offset);
            })
            .ToArray();
    }

    /// <summary>
    /// Adds the triangles of every instance_geometry on this node, then recurses into child nodes,
    /// passing the combined matrix down.
    /// </summary>
    private static void CollectNodeTriangles(
        XElement nodeElement,
        Matrix4x4 parentTransform,
        IReadOnlyDictionary<string, ColladaGeometry> geometriesById,
        ICollection<Triangle> triangles)
    {
        var localTransform = ReadNodeTransform(nodeElement);
        // Numerics uses row vectors, so local times parent applies the node's own matrix first,
        // then its ancestors'.
        var combinedTransform = Matrix4x4.Multiply(localTransform, parentTransform);

        foreach (var instanceGeometryElement in nodeElement.Elements(ColladaNamespace + "instance_geometry"))
        {
            var geometryReference = (string?)instanceGeometryElement.Attribute("url");
            if (string.IsNullOrWhiteSpace(geometryReference))
            {
                continue;
            }

            // Instances whose url is blank or names no known geometry are skipped without error.
            if (geometriesById.TryGetValue(geometryReference!.TrimStart('#'), out var geometry))
            {
                AppendGeometryTriangles(geometry, combinedTransform, triangles);
            }
        }

        foreach (var childNode in nodeElement.Elements(ColladaNamespace + "node"))
        {
            CollectNodeTriangles(childNode, combinedTransform, geometriesById, triangles);
        }
    }

    /// <summary>
    /// Emits each primitive's triangles, using the first VERTEX or POSITION input for positions.
    /// Primitives without either input are skipped.
    /// </summary>
    private static void AppendGeometryTriangles(
        ColladaGeometry geometry,
        Matrix4x4 transform,
        ICollection<Triangle> triangles)
    {
        foreach (var primitive in geometry.Primitives)
        {
            var positionInput = primitive.Inputs.FirstOrDefault(input =>
                string.Equals(input.Semantic, "VERTEX", StringComparison.Ordinal)
                || string.Equals(input.Semantic, "POSITION", StringComparison.Ordinal));
            if (positionInput is null)
            {
                continue;
            }

            // After ParseInputs, a VERTEX input already names the float source, so one lookup in
            // Sources is enough.
            if (!geometry.Sources.TryGetValue(positionInput.SourceId, out var positionSource))
            {
                throw new InvalidOperationException("COLLADA position source '" + positionInput.SourceId + "' was not found.");
            }

            if (primitive.Counts is null)
            {
                AppendTriangleSet(primitive, positionSource, positionInput.Offset, transform, triangles);
            }
            else
            {
                AppendPolylistSet(primitive, positionSource, positionInput.Offset, transform, triangles);
            }
        }
    }

    /// <summary>
    /// Reads three index groups per triangle and takes the position index from each group at
    /// vertexOffset.
    /// </summary>
    private static void AppendTriangleSet(
        ColladaPrimitive primitive,
        ColladaSource positionSource,
        int vertexOffset,
        Matrix4x4 transform,
        ICollection<Triangle> triangles)
    {
        // Each corner uses one index per offset slot. With VERTEX at offset 0 and NORMAL at offset
        // 1, the stride is 2 and a triangle spans 6 indices.
        var inputStride = primitive.Inputs.Max(input => input.Offset) + 1;
        // The condition stops before an incomplete trailing triangle, so leftover indices are
        // ignored rather than read out of range.
        for (var vertex = 0; vertex + inputStride * 3 <= primitive.Indices.Length; vertex += inputStride * 3)
        {
            var index0 = primitive.Indices[vertex + vertexOffset];
            var index1 = primitive.Indices[vertex + inputStride + vertexOffset];
            var index2 = primitive.Indices[vertex + inputStride * 2 + vertexOffset];

            var a = GetPosition(positionSource, index0);
            var b = GetPosition(positionSource, index1);
            var c = GetPosition(positionSource, index2);

            triangles.Add(new Triangle(
                TransformPoint(a, transform),
                TransformPoint(b, transform),
                TransformPoint(c, transform)));
        }
    }

    /// <summary>
    /// Walks the polygons in vcount order, keeping a cursor into the shared index array, and splits
    /// each polygon into triangles.
    /// </summary>
    private static void AppendPolylistSet(
        ColladaPrimitive primitive,
        ColladaSource positionSource,
        int vertexOffset,
        Matrix4x4 transform,
        ICollection<Triangle> triangles)
    {
        var inputStride = primitive.Inputs.Max(input => input.Offset) + 1;
        var indicesCursor = 0;
        foreach (var vertexCount in primitive.Counts!)
        {
            // Polygons with fewer than three corners make no triangle, but the cursor still moves
            // past their indices so later polygons stay aligned.
            if (vertexCount < 3)
            {
                indicesCursor += vertexCount * inputStride;
                continue;
            }

            var polygon = new Vector3[vertexCount];
            for (var corner = 0; corner < vertexCount; corner++)
            {
                var originalIndexOffset = indicesCursor + corner * inputStride + vertexOffset;
                var vertexIndex = primitive.Indices[originalIndexOffset];
                polygon[corner] = TransformPoint(GetPosition(positionSource, vertexIndex), transform);
            }

            // Fan splitting around corner 0: a quad (0,1,2,3) gives (0,1,2) and (0,2,3), and an
            // n-gon gives n-2 triangles.
            for (var fan = 1; fan < polygon.Length - 1; fan++)
            {
                triangles.Add(new Triangle(polygon[0], polygon[fan], polygon[fan + 1]));
            }

            indicesCursor += vertexCount * inputStride;
        }
    }

    /// <summary>
    /// Uses only the node's first matrix element; a node without one contributes the identity.
    /// Other transform elements are not read. A matrix without exactly 16 numbers throws.
    /// </summary>
    private static Matrix4x4 ReadNodeTransform(XElement nodeElement)
    {
        var matrixElement = nodeElement.Element(ColladaNamespace + "matrix");
        if (matrixElement is null)
        {
            return Matrix4x4.Identity;
        }

        var values = ParseDoubleArray(matrixElement.Value);
        if (values.Length != 16)
        {
            throw new InvalidOperationException("COLLADA node matrix must have 16 values.");
        }

        // COLLADA lists the matrix row by row for column vectors, so it is transposed for
        // System.Numerics' row-vector form. For example, the translation in values 3, 7, and 11
        // lands in M41–M43, where Vector3.Transform adds it.
        return new Matrix4x4(
            (float)values[0], (float)values[4], (float)values[8], (float)values[12],
            (float)values[1], (float)values[5], (float)values[9], (float)values[13],
            (float)values[2], (float)values[6], (float)values[10], (float)values[14],
            (float)values[3], (float)values[7], (float)values[11], (float)values[15]);
    }

    /// <summary>
    /// Reads three consecutive values starting at vertexIndex*stride. With stride 3, index 5 reads
    /// values 15, 16, and 17. Any extra components beyond three are ignored.
    /// </summary>
    private static Vector3 GetPosition(ColladaSource source, int vertexIndex)
    {
        var valueIndex = vertexIndex * source.Stride;
        if (valueIndex + 2 >= source.Values.Length)
        {
            throw new InvalidOperationException(
                $"COLLADA vertex index {vertexIndex} is out of range for source '{source.Id}'.");
        }

        return new Vector3(
            (float)source.Values[valueIndex],
            (float)source.Values[valueIndex + 1],
            (float)source.Values[valueIndex + 2]);
    }

    private static Vector3 TransformPoint(Vector3 point, Matrix4x4 transform)
    {
        return Vector3.Transform(point, transform);
    }

    /// <summary>
    /// Writes the standard binary STL layout: an 80-byte header, a uint32 triangle count, then 50
    /// bytes per triangle (normal, three corners as little-endian floats, and a 2-byte attribute
    /// count).
    /// </summary>
    private static void WriteBinaryStl(string path, IReadOnlyList<Triangle> triangles)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);

        // The header is left all zero.
        writer.Write(new byte[80]);
        writer.Write((uint)triangles.Count);

        foreach (var triangle in triangles)
        {
            var normal = ComputeNormal(triangle);
            writer.Write(normal.X);
            writer.Write(normal.Y);
            writer.Write(normal.Z);
            WriteVector(writer, triangle.A);
            WriteVector(writer, triangle.B);
            WriteVector(writer, triangle.C);
            // The attribute byte count is always written as zero.
            writer.Write((ushort)0);
        }
    }

    /// <summary>
    /// Gives the unit normal by the right-hand rule for corner order A, B, C. Near-degenerate
    /// triangles, whose squared cross product falls below 1e-20, get a zero normal instead of a NaN
    /// from normalizing a zero vector.
    /// </summary>
    private static Vector3 ComputeNormal(Triangle triangle)
    {
        var ab = triangle.B - triangle.A;
        var ac = triangle.C - triangle.A;
        var cross = Vector3.Cross(ab, ac);
        if (cross.LengthSquared() < 1e-20f)
        {
            return Vector3.Zero;
        }

        return Vector3.Normalize(cross);
    }

    private static void WriteVector(BinaryWriter writer, Vector3 vector)
    {
        writer.Write(vector.X);
        writer.Write(vector.Y);
        writer.Write(vector.Z);
    }

    /// <summary>
    /// Splits on any whitespace and parses with the invariant culture, so '.' is the decimal
    /// separator. A malformed token throws FormatException.
    /// </summary>
    private static double[] ParseDoubleArray(string text)
    {
        return text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture))
            .ToArray();
    }

    private static int[] ParseIntArray(string text)
    {
        return text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture))
            .ToArray();
    }

    /// <summary>
    /// Returns null for a missing or blank attribute so callers can apply their own default;
    /// non-numeric text throws FormatException.
    /// </summary>
    private static int? ParseOptionalInt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return int.Parse(text!, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One parsed mesh: its float sources by id and its primitives, already resolved against the
    /// mesh's vertices aliases.
    /// </summary>
    private sealed class ColladaGeometry
    {
        public ColladaGeometry(
            string id,
            IReadOnlyDictionary<string, ColladaSource> sources,
            IReadOnlyList<ColladaPrimitive> primitives)
        {
            Id = id;
            Sources = sources;
            Primitives = primitives;
        }

        public string Id { get; }

        public IReadOnlyDictionary<string, ColladaSource> Sources { get; }

        public IReadOnlyList<ColladaPrimitive> Primitives { get; }
    }

    private sealed class ColladaSource
    {
        public ColladaSource(string id, double[] values, int stride, string[] parameters)
        {
            Id = id;
            Values = values;
            // Stride is clamped to at least 1, so a zero or negative stride still indexes the
            // values.
            Stride = Math.Max(stride, 1);
            Parameters = parameters;
        }

        public string Id { get; }

        public double[] Values { get; }

        public int Stride { get; }

        public string[] Parameters { get; }
    }

    private sealed class ColladaVertices
    {
        public ColladaVertices(string id, string positionSourceId)
        {
            Id = id;
            PositionSourceId = positionSourceId;
        }

        public string Id { get; }

        public string PositionSourceId { get; }
    }

    /// <summary>
    /// Indices holds the interleaved index groups from p, and Counts holds vcount for polylists.
    /// </summary>
    private sealed class ColladaPrimitive
    {
        public ColladaPrimitive(ColladaInput[] inputs, int[] indices, int[]? counts)
        {
            Inputs = inputs;
            Indices = indices;
            Counts = counts;
        }

        public ColladaInput[] Inputs { get; }

        public int[] Indices { get; }

        /// <summary>
        /// Null marks a triangles primitive; non-null marks a polylist.
        /// </summary>
        public int[]? Counts { get; }
    }

    private sealed class ColladaInput
    {
        public ColladaInput(string semantic, string sourceId, int offset)
        {
            Semantic = semantic;
            SourceId = sourceId;
            Offset = offset;
        }

        public string Semantic { get; }

        public string SourceId { get; }

        public int Offset { get; }
    }

    private readonly struct Triangle
    {
        public Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            A = a;
            B = b;
            C = c;
        }

        public Vector3 A { get; }

        public Vector3 B { get; }

        public Vector3 C { get; }
    }
}
