/*
 * Builds a robot model from a URDF XML file. Links and joints are parsed first. Each link then
 * gets a world transform by walking the joint tree from its root links. Mesh files named by each
 * link are imported through a headless Rhino document, placed with the link and mesh origins, and
 * scaled from meters into the display unit system. The finished definition also gets a base plane,
 * planes for non-fixed joints, optional DH parameters from a sibling YAML file, and merged meshes
 * per joint with a motion index. Two static caches persist across calls: finished definitions
 * keyed by model and unit system, and imported meshes keyed by file path.
 */
using System.Xml.Linq;
using NorraZo.Core.Geometry;
using NorraZo.Core.RobotModel;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace NorraZo.RhinoIntegration;

internal static class RobotUrdfLoader
{
    /// <summary>
    /// Holds imported meshes per resolved file path, compared case-insensitively. They are stored
    /// in meters and before any placement. Entries are never removed, and callers only ever receive
    /// duplicates of them.
    /// </summary>
    private static readonly Dictionary<string, Mesh[]> MeshCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by model plus unit system, because the meshes inside a definition are already scaled.
    /// The same robot in meters and in millimeters is therefore built and stored twice.
    /// </summary>
    private static readonly Dictionary<string, RobotDefinition> RobotCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A cache hit returns the very same definition object, so every caller with that key shares
    /// it. The method throws if the model yields neither collision nor visual meshes.
    /// </summary>
    public static RobotDefinition Load(string model, ProgramUnitContext unitContext)
    {
        ArgumentNullException.ThrowIfNull(unitContext);

        var targetUnitSystem = unitContext.DisplayUnitSystem;
        var modelEntry = RobotModelDatabase.GetModel(model);
        // For example, model "Arm" loaded with UnitSystem.Millimeters gives the key
        // "Arm|Millimeters".
        var cacheKey = $"{modelEntry.Model}|{targetUnitSystem}";
        if (RobotCache.TryGetValue(cacheKey, out var cachedDefinition))
        {
            return cachedDefinition;
        }

        var document = XDocument.Load(modelEntry.UrdfPath);
        var robotElement = document.Root ?? throw new InvalidOperationException("Invalid URDF file: " + modelEntry.UrdfPath);
        // ToDictionary throws if two links share a name under ordinal comparison, so duplicate
        // link names stop the load here.
        var parsedLinks = robotElement.Elements("link")
            .Select(linkElement => ParseLink(modelEntry, linkElement))
            .ToDictionary(link => link.Name, StringComparer.Ordinal);
        var parsedJoints = robotElement.Elements("joint").Select(ParseJoint).ToArray();
        // A link that cannot be reached from any root gets no entry here, and the mesh loop below
        // skips it.
        var linkTransforms = BuildLinkTransforms(parsedLinks.Keys, parsedJoints);
        var orderedJointPlanes = BuildJointPlanes(parsedJoints, linkTransforms);
        // Null when default_kinematics.yaml is absent from the model directory; the definition is
        // built without DH parameters.
        var dhParameters = TryLoadDhParameters(modelEntry);

        var collisionLinkMeshes = new List<RobotLinkMesh>();
        var visualLinkMeshes = new List<RobotLinkMesh>();
        var warnings = new List<string>();
        foreach (var parsedLink in parsedLinks.Values)
        {
            // Links missing from the transform map have no placement, so their meshes are not
            // loaded at all.
            if (!linkTransforms.TryGetValue(parsedLink.Name, out var linkTransform))
            {
                continue;
            }

            var visualMeshes = TryLoadLinkMeshes(
                parsedLink.Name,
                parsedLink.Visuals,
                linkTransform,
                modelEntry,
                warnings,
                "visual",
                targetUnitSystem);
            visualLinkMeshes.AddRange(visualMeshes);

            // Warnings are passed as null, so failed collision meshes are dropped without a
            // message; only visual failures are reported.
            var collisionMeshes = TryLoadLinkMeshes(
                parsedLink.Name,
                parsedLink.Collisions,
                linkTransform,
                modelEntry,
                null,
                "collision",
                targetUnitSystem);
            collisionLinkMeshes.AddRange(collisionMeshes);
        }

        // The load fails only when both lists are empty. A model that has only visual meshes, or
        // only collision meshes, still loads.
        if (collisionLinkMeshes.Count == 0 && visualLinkMeshes.Count == 0)
        {
            throw new InvalidOperationException($"Robot model '{model}' did not produce any meshes from URDF '{modelEntry.UrdfPath}'.");
        }

        // Collision and visual joint meshes are grouped separately from their own link lists, so
        // the two sets can hold different joints.
        var collisionJointMeshes = BuildJointMeshes(parsedJoints, collisionLinkMeshes);
        var visualJointMeshes = BuildJointMeshes(parsedJoints, visualLinkMeshes);
        var robotName = (string?)robotElement.Attribute("name");
        // A blank or missing name attribute on the robot element falls back to the database model
        // name.
        var resolvedRobotName = string.IsNullOrWhiteSpace(robotName) ? modelEntry.Model : robotName;
        // Each joint plane, including the leading base plane, is converted to a matrix-based Pose,
        // in the same order as orderedJointPlanes.
        var kinematicDefinition = new RobotKinematicDefinition(
            modelEntry.Model,
            resolvedRobotName,
            dhParameters,
            orderedJointPlanes.Select(joint => new RobotJointFrame(
                joint.Name,
                joint.Type,
                Pose.FromMatrix(RhinoKinematicTransformConverter.PlaneToMatrix(joint.Plane)))));
        var definition = new RobotDefinition(
            modelEntry.Model,
            resolvedRobotName,
            modelEntry.UrdfPath,
            collisionLinkMeshes,
            visualLinkMeshes,
            collisionJointMeshes,
            visualJointMeshes,
            orderedJointPlanes,
            kinematicDefinition,
            warnings);
        // Stored only after every step above succeeds, so a load that throws leaves nothing cached
        // and is retried on the next call.
        RobotCache[cacheKey] = definition;
        return definition;
    }

    /// <summary>
    /// Throws for a link without a name, because link names key both the transform map and the mesh
    /// grouping.
    /// </summary>
    private static ParsedLink ParseLink(RobotModelEntry modelEntry, XElement linkElement)
    {
        var name = (string?)linkElement.Attribute("name");
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("URDF link without a name in '" + modelEntry.UrdfPath + "'.");
        }

        var visuals = ParseMeshReferences(linkElement, "visual");
        var collisions = ParseMeshReferences(linkElement, "collision");
        return new ParsedLink(name, visuals, collisions);
    }

    private static ParsedJoint ParseJoint(XElement jointElement)
    {
        // A missing name defaults to "joint" and a missing type to "fixed". A joint without a type
        // therefore adds no motion index and no joint plane.
        var name = (string?)jointElement.Attribute("name") ?? "joint";
        var type = (string?)jointElement.Attribute("type") ?? "fixed";
        var parentText = (string?)jointElement.Element("parent")?.Attribute("link");
        var childText = (string?)jointElement.Element("child")?.Attribute("link");
        if (string.IsNullOrWhiteSpace(parentText) || string.IsNullOrWhiteSpace(childText))
        {
            throw new InvalidOperationException("Joint '" + name + "' is missing a parent or child link.");
        }

        var parent = parentText;
        var child = childText;
        var origin = ParseOriginTransform(jointElement.Element("origin"));
        // For this one exact fixed joint, the parsed origin is discarded, so base_link_inertia
        // takes the same frame as base_link.
        if (IsUrBaseLinkInertiaShim(name, type, parent, child))
        {
            origin = Transform.Identity;
        }
        var axisText = (string?)jointElement.Element("axis")?.Attribute("xyz");
        // A joint without an axis element rotates or slides about its local Z.
        var axis = ParseVector(axisText, Vector3d.ZAxis);
        return new ParsedJoint(name, type, parent, child, origin, axis);
    }

    /// <summary>
    /// All four conditions must hold. Only the joint type is compared ignoring case; the name and
    /// both link names must match exactly.
    /// </summary>
    private static bool IsUrBaseLinkInertiaShim(string name, string jointType, string parentLink, string childLink)
    {
        return string.Equals(jointType, "fixed", StringComparison.OrdinalIgnoreCase)
            && string.Equals(name, "base_link-base_link_inertia", StringComparison.Ordinal)
            && string.Equals(parentLink, "base_link", StringComparison.Ordinal)
            && string.Equals(childLink, "base_link_inertia", StringComparison.Ordinal);
    }

    /// <summary>
    /// Visual or collision entries without geometry/mesh/filename, such as URDF box, cylinder or
    /// sphere shapes, are skipped silently rather than reported.
    /// </summary>
    private static List<ParsedMeshReference> ParseMeshReferences(XElement parentElement, string elementName)
    {
        var results = new List<ParsedMeshReference>();
        foreach (var meshElement in parentElement.Elements(elementName))
        {
            var meshAttribute = meshElement.Element("geometry")?.Element("mesh")?.Attribute("filename");
            var source = (string?)meshAttribute;
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            var meshSource = source!;
            var origin = ParseOriginTransform(meshElement.Element("origin"));
            results.Add(new ParsedMeshReference(meshSource, origin));
        }

        return results;
    }

    /// <summary>
    /// Roots are links that are never a joint child. Each root's subtree is walked with transforms
    /// composed from identity.
    /// </summary>
    private static Dictionary<string, Transform> BuildLinkTransforms(IEnumerable<string> linkNames, IEnumerable<ParsedJoint> joints)
    {
        var linkNameSet = new HashSet<string>(linkNames, StringComparer.Ordinal);
        var orderedJoints = joints.ToArray();
        var childLinkNames = new HashSet<string>(orderedJoints.Select(joint => joint.Child), StringComparer.Ordinal);
        var rootNames = linkNameSet
            .Where(linkName => !childLinkNames.Contains(linkName))
            .ToArray();
        // If every link is some joint's child, as in a cycle, the first link in the set is used as
        // the only root so traversal can still start.
        if (rootNames.Length == 0 && linkNameSet.Count > 0)
        {
            rootNames = new[] { linkNameSet.First() };
        }

        var jointsByParent = orderedJoints
            .GroupBy(joint => joint.Parent, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

        var transforms = new Dictionary<string, Transform>(StringComparer.Ordinal);
        // Several roots each start at identity, so separate trees all share the world origin.
        foreach (var rootName in rootNames)
        {
            TraverseLink(rootName, Transform.Identity, jointsByParent, transforms);
        }

        return transforms;
    }

    /// <summary>
    /// The base plane comes first, then one plane per non-fixed joint whose child link was reached,
    /// in URDF document order. The joint origin is already folded into the child transform, so each
    /// plane sits at the child link's frame.
    /// </summary>
    private static RobotJointPlane[] BuildJointPlanes(IEnumerable<ParsedJoint> joints, IReadOnlyDictionary<string, Transform> linkTransforms)
    {
        var planes = new List<RobotJointPlane>();
        var basePlane = CreateBasePlane(linkTransforms);
        if (basePlane is not null)
        {
            planes.Add(basePlane);
        }

        planes.AddRange(joints
            .Where(joint => !string.Equals(joint.Type, "fixed", StringComparison.OrdinalIgnoreCase))
            .Where(joint => linkTransforms.ContainsKey(joint.Child))
            .Select(joint => CreateJointPlane(joint, linkTransforms[joint.Child])));
        return planes.ToArray();
    }

    /// <summary>
    /// The YAML is read through UrKinematics, so only that kinematics format is expected in the
    /// file.
    /// </summary>
    private static RobotDhParameters? TryLoadDhParameters(RobotModelEntry modelEntry)
    {
        var defaultKinematicsPath = Path.Combine(modelEntry.DirectoryPath, "default_kinematics.yaml");
        if (!File.Exists(defaultKinematicsPath))
        {
            return null;
        }

        return RobotDhParameters.FromUrKinematics(NorraZo.Core.Kinematics.UrKinematics.FromYaml(File.ReadAllText(defaultKinematicsPath)));
    }

    /// <summary>
    /// Every joint, fixed ones included, gets the merged meshes of its child link. Joints whose
    /// merged mesh has no vertices or no faces are dropped, so the result can be shorter than the
    /// joint list.
    /// </summary>
    private static RobotJointMesh[] BuildJointMeshes(IReadOnlyList<ParsedJoint> joints, IReadOnlyCollection<RobotLinkMesh> linkMeshes)
    {
        var motionIndices = BuildJointMotionIndices(joints);
        var meshesByLink = linkMeshes
            .GroupBy(mesh => mesh.LinkName, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        return joints
            .Select(joint =>
            {
                var mergedMesh = new Mesh();
                if (meshesByLink.TryGetValue(joint.Child, out var meshes))
                {
                    foreach (var meshPart in meshes)
                    {
                        mergedMesh.Append(meshPart.Mesh);
                    }
                }

                // Joints never reached from a root fall back to motion index 0.
                var motionIndex = motionIndices.TryGetValue(joint.Name, out var resolvedMotionIndex) ? resolvedMotionIndex : 0;
                return new RobotJointMesh(joint.Name, joint.Child, mergedMesh, motionIndex);
            })
            .Where(jointMesh => jointMesh.Mesh.Vertices.Count > 0 && jointMesh.Mesh.Faces.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// A joint's motion index counts the non-fixed joints from a root down to and including that
    /// joint. For a chain root -fixed-&gt; a -revolute-&gt; b -revolute-&gt; c, the indices are 0,
    /// 1 and 2. Roots here are parent links that never appear as a child.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildJointMotionIndices(IReadOnlyList<ParsedJoint> joints)
    {
        var childLinkNames = new HashSet<string>(joints.Select(joint => joint.Child), StringComparer.Ordinal);
        var rootLinkNames = joints
            .Select(joint => joint.Parent)
            .Where(parentLink => !childLinkNames.Contains(parentLink))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // If no parent qualifies as a root, the first joint's parent is used so at least one walk
        // happens.
        if (rootLinkNames.Length == 0 && joints.Count > 0)
        {
            rootLinkNames = new[] { joints[0].Parent };
        }

        var jointsByParent = joints
            .GroupBy(joint => joint.Parent, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var motionIndices = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var rootLinkName in rootLinkNames)
        {
            TraverseJointMotionIndices(rootLinkName, 0, jointsByParent, motionIndices);
        }

        return motionIndices;
    }

    private static void TraverseJointMotionIndices(
        string parentLink,
        int currentMotionIndex,
        IReadOnlyDictionary<string, ParsedJoint[]> jointsByParent,
        IDictionary<string, int> motionIndices)
    {
        if (!jointsByParent.TryGetValue(parentLink, out var childJoints))
        {
            return;
        }

        foreach (var joint in childJoints)
        {
            // A fixed joint keeps its parent's index, so a tool flange fixed to the last revolute
            // joint moves with that joint.
            var nextMotionIndex = string.Equals(joint.Type, "fixed", StringComparison.OrdinalIgnoreCase)
                ? currentMotionIndex
                : currentMotionIndex + 1;
            motionIndices[joint.Name] = nextMotionIndex;
            TraverseJointMotionIndices(joint.Child, nextMotionIndex, jointsByParent, motionIndices);
        }
    }

    /// <summary>
    /// Records a link's world transform the first time it is reached. A link reached again keeps
    /// its first transform and is not descended again.
    /// </summary>
    private static void TraverseLink(
        string linkName,
        Transform currentTransform,
        IReadOnlyDictionary<string, ParsedJoint[]> jointsByParent,
        IDictionary<string, Transform> transforms)
    {
        if (transforms.ContainsKey(linkName))
        {
            return;
        }

        transforms[linkName] = currentTransform;
        if (!jointsByParent.TryGetValue(linkName, out var childJoints))
        {
            return;
        }

        foreach (var joint in childJoints)
        {
            // Composing parent times origin applies the joint origin in the parent's frame. The
            // child's frame is therefore the parent's frame moved by that origin.
            var childTransform = currentTransform * joint.Origin;
            TraverseLink(joint.Child, childTransform, jointsByParent, transforms);
        }
    }

    /// <summary>
    /// Builds an orthonormal plane at the child frame whose normal is the transformed joint axis.
    /// Its X direction is the child frame's X with the axis component removed. Example: axis "0 0
    /// 1" under identity gives the world XY plane.
    /// </summary>
    private static RobotJointPlane CreateJointPlane(ParsedJoint joint, Transform jointTransform)
    {
        var origin = Point3d.Origin;
        origin.Transform(jointTransform);
        var axis = joint.Axis;
        axis.Transform(jointTransform);
        // A zero-length axis, for example from "0 0 0", falls back to world Z.
        if (!axis.Unitize())
        {
            axis = Vector3d.ZAxis;
        }

        var xAxis = Vector3d.XAxis;
        xAxis.Transform(jointTransform);
        xAxis = RemoveAxisComponent(xAxis, axis);
        // When X is parallel to the axis its projection vanishes. For axis "1 0 0" under identity,
        // this path picks the frame's Y as the plane's X direction.
        if (!xAxis.Unitize())
        {
            xAxis = Vector3d.YAxis;
            xAxis.Transform(jointTransform);
            xAxis = RemoveAxisComponent(xAxis, axis);
            if (!xAxis.Unitize())
            {
                xAxis = Vector3d.CrossProduct(axis, Vector3d.XAxis);
                if (!xAxis.Unitize())
                {
                    xAxis = Vector3d.CrossProduct(axis, Vector3d.YAxis);
                }
            }
        }

        // Since y is axis cross x and x is then recomputed as y cross axis, x cross y equals the
        // axis, so the plane normal stays on the joint axis.
        var yAxis = Vector3d.CrossProduct(axis, xAxis);
        yAxis.Unitize();
        xAxis = Vector3d.CrossProduct(yAxis, axis);
        xAxis.Unitize();
        return new RobotJointPlane(joint.Name, joint.Type, new Plane(origin, xAxis, yAxis));
    }

    /// <summary>
    /// Uses the transform of the first entry enumerated from the map to place a plane named "base".
    /// Its axes are re-orthogonalized while X keeps its direction.
    /// </summary>
    private static RobotJointPlane? CreateBasePlane(IReadOnlyDictionary<string, Transform> linkTransforms)
    {
        if (linkTransforms.Count == 0)
        {
            return null;
        }

        var firstLink = linkTransforms.First();
        var origin = Point3d.Origin;
        origin.Transform(firstLink.Value);

        var xAxis = Vector3d.XAxis;
        xAxis.Transform(firstLink.Value);
        if (!xAxis.Unitize())
        {
            xAxis = Vector3d.XAxis;
        }

        var yAxis = Vector3d.YAxis;
        yAxis.Transform(firstLink.Value);
        if (!yAxis.Unitize())
        {
            yAxis = Vector3d.YAxis;
        }

        // Z is X cross Y; Y is then rebuilt as Z cross X, which removes any skew between the
        // transformed X and Y.
        var zAxis = Vector3d.CrossProduct(xAxis, yAxis);
        if (!zAxis.Unitize())
        {
            zAxis = Vector3d.ZAxis;
        }

        yAxis = Vector3d.CrossProduct(zAxis, xAxis);
        yAxis.Unitize();
        return new RobotJointPlane("base", "base", new Plane(origin, xAxis, yAxis));
    }

    private static string ResolveMeshPath(RobotModelEntry modelEntry, string meshSource)
    {
        if (Path.IsPathRooted(meshSource))
        {
            return meshSource;
        }

        if (meshSource.StartsWith("package://models/", StringComparison.OrdinalIgnoreCase))
        {
            var relativePath = meshSource["package://models/".Length..].Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(modelEntry.DatabaseRootPath, relativePath);
        }

        return Path.Combine(modelEntry.DirectoryPath, meshSource.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Each mesh reference is tried on its own, so one failing file does not stop the other meshes
    /// of the link. The meshes that did load are placed and scaled.
    /// </summary>
    private static List<RobotLinkMesh> TryLoadLinkMeshes(
        string linkName,
        IEnumerable<ParsedMeshReference> meshReferences,
        Transform linkTransform,
        RobotModelEntry modelEntry,
        List<string>? warnings,
        string meshRole,
        UnitSystem targetUnitSystem)
    {
        var results = new List<RobotLinkMesh>();
        foreach (var meshReference in meshReferences)
        {
            try
            {
                var meshPath = ResolveMeshPath(modelEntry, meshReference.Source);
                foreach (var loadedMesh in LoadMeshFile(meshPath))
                {
                    var transformed = loadedMesh.DuplicateMesh();
                    // Applies the mesh origin first, inside the link frame, and then the link's
                    // world transform.
                    transformed.Transform(linkTransform * meshReference.Origin);
                    // Scaling about the world origin after placement scales positions too, so link
                    // offsets given in meters end up in the target unit.
                    ScaleMeshFromMeters(transformed, targetUnitSystem);
                    results.Add(new RobotLinkMesh(linkName, meshPath, transformed));
                }
            }
            catch (Exception ex)
            {
                warnings?.Add($"Failed to load {meshRole} mesh for link '{linkName}': {meshReference.Source} ({ex.Message})");
            }
        }

        return results;
    }

    /// <summary>
    /// The file must still exist even when its meshes are cached. The cache keeps copies separate
    /// from the returned array, so a caller that changes its meshes cannot alter the cached ones.
    /// </summary>
    private static Mesh[] LoadMeshFile(string meshPath)
    {
        if (!File.Exists(meshPath))
        {
            throw new FileNotFoundException("Mesh file not found: " + meshPath, meshPath);
        }

        if (MeshCache.TryGetValue(meshPath, out var cachedMeshes))
        {
            return cachedMeshes.Select(mesh => mesh.DuplicateMesh()).ToArray();
        }

        using var document = RhinoDoc.CreateHeadless(null)
            ?? throw new InvalidOperationException("Unable to create a headless Rhino document for mesh import.");

        // The empty document is set to meters so that imported geometry stays in meters, matching
        // the meter-based scaling applied afterwards.
        if (document.ModelUnitSystem != UnitSystem.Meters)
        {
            document.AdjustModelUnitSystem(UnitSystem.Meters, false);
        }

        if (!ImportMeshFile(meshPath, document, out var fallbackDescription))
        {
            throw new InvalidOperationException(
                fallbackDescription is null
                    ? "Rhino failed to import mesh file: " + meshPath
                    : "Rhino failed to import mesh file: " + meshPath + ". " + fallbackDescription);
        }

        var extractedMeshes = ExtractMeshes(document);
        if (extractedMeshes.Length == 0)
        {
            throw new InvalidOperationException("Imported mesh file produced no mesh geometry: " + meshPath);
        }

        MeshCache[meshPath] = extractedMeshes.Select(mesh => mesh.DuplicateMesh()).ToArray();
        return extractedMeshes.Select(mesh => mesh.DuplicateMesh()).ToArray();
    }

    /// <summary>
    /// STL files are read directly in meters, with vertices welded and disjoint parts split. DAE
    /// files are first converted to a temporary STL. Any other extension goes through the
    /// document's generic import.
    /// </summary>
    private static bool ImportMeshFile(string meshPath, RhinoDoc document, out string? fallbackDescription)
    {
        fallbackDescription = null;
        var extension = Path.GetExtension(meshPath);
        if (extension.Equals(".stl", StringComparison.OrdinalIgnoreCase))
        {
            var readOptions = new FileStlReadOptions
            {
                Weld = true,
                SplitDisjointMeshes = true,
                STLModelUnits = UnitSystem.Meters,
            };

            return FileStl.Read(meshPath, document, readOptions);
        }

        if (extension.Equals(".dae", StringComparison.OrdinalIgnoreCase))
        {
            var convertedPath = ColladaToStlConverter.ConvertToTemporaryStl(meshPath);
            // The description is set before the read, whatever its result, but the caller uses it
            // only in the error message when the import fails.
            fallbackDescription = "Converted DAE to STL: " + convertedPath;
            var readOptions = new FileStlReadOptions
            {
                Weld = true,
                SplitDisjointMeshes = true,
                STLModelUnits = UnitSystem.Meters,
            };

            return FileStl.Read(convertedPath, document, readOptions);
        }

        return document.Import(meshPath);
    }

    /// <summary>
    /// Collects copies of every mesh object, including hidden and locked ones. Breps are meshed
    /// with default parameters. Other geometry kinds, such as curves, are ignored.
    /// </summary>
    private static Mesh[] ExtractMeshes(RhinoDoc document)
    {
        var meshes = new List<Mesh>();
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            HiddenObjects = true,
            LockedObjects = true,
            NormalObjects = true,
            DeletedObjects = false,
        };

        foreach (var rhinoObject in document.Objects.FindByFilter(settings))
        {
            switch (rhinoObject.Geometry)
            {
                case Mesh mesh:
                    meshes.Add(mesh.DuplicateMesh());
                    break;
                case Brep brep:
                    var brepMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    if (brepMeshes is not null)
                    {
                        meshes.AddRange(brepMeshes.Where(meshItem => meshItem is not null).Select(meshItem => meshItem!));
                    }
                    break;
            }
        }

        return meshes.ToArray();
    }

    /// <summary>
    /// Converts a mesh from meters into the target unit. Going to millimeters, the scale is 1000,
    /// so a vertex at 0.1 m moves to 100. A scale within 1e-12 of one is skipped.
    /// </summary>
    private static void ScaleMeshFromMeters(Mesh mesh, UnitSystem targetUnitSystem)
    {
        var scale = RhinoMath.UnitScale(UnitSystem.Meters, targetUnitSystem);
        if (Math.Abs(scale - 1.0) < 1e-12)
        {
            return;
        }

        var transform = Transform.Scale(Point3d.Origin, scale);
        mesh.Transform(transform);
    }

    /// <summary>
    /// Subtracts the vector's projection onto the axis, assuming the axis has unit length. For
    /// (1,0,1) and axis (0,0,1), the dot product is 1 and the result is (1,0,0).
    /// </summary>
    private static Vector3d RemoveAxisComponent(Vector3d vector, Vector3d axis)
    {
        return vector - (vector * axis) * axis;
    }

    /// <summary>
    /// A missing origin element, or missing xyz or rpy attributes, give zero vectors and so an
    /// identity transform. The rotation is applied before the translation.
    /// </summary>
    private static Transform ParseOriginTransform(XElement? originElement)
    {
        if (originElement is null)
        {
            return Transform.Identity;
        }

        var translation = ParseVector((string?)originElement.Attribute("xyz"));
        var rotation = ParseVector((string?)originElement.Attribute("rpy"));
        var translationTransform = Transform.Translation(translation.X, translation.Y, translation.Z);
        // The rpy values are passed as yaw from Z, pitch from Y and roll from X, matching the URDF
        // roll-pitch-yaw order.
        var rotationTransform = Transform.RotationZYX(rotation.Z, rotation.Y, rotation.X);
        return translationTransform * rotationTransform;
    }

    /// <summary>
    /// Splits only on spaces and parses with the invariant culture, so "0 0.1 0" works regardless
    /// of system locale. Anything other than exactly three numbers throws.
    /// </summary>
    private static Vector3d ParseVector(string? text, Vector3d fallback = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.Parse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
        if (parts.Length != 3)
        {
            throw new InvalidOperationException("Expected a 3D vector but got '" + text + "'.");
        }

        return new Vector3d(parts[0], parts[1], parts[2]);
    }

    /// <summary>
    /// Holds a link's name and its raw visual and collision mesh references, before any path
    /// resolution or loading.
    /// </summary>
    private sealed class ParsedLink
    {
        public ParsedLink(string name, List<ParsedMeshReference> visuals, List<ParsedMeshReference> collisions)
        {
            Name = name;
            Visuals = visuals;
            Collisions = collisions;
        }

        public string Name { get; }

        public List<ParsedMeshReference> Visuals { get; }

        public List<ParsedMeshReference> Collisions { get; }
    }

    /// <summary>
    /// Origin is the child frame relative to the parent link's frame; Axis is expressed in that
    /// joint frame.
    /// </summary>
    private sealed class ParsedJoint
    {
        public ParsedJoint(string name, string type, string parent, string child, Transform origin, Vector3d axis)
        {
            Name = name;
            Type = type;
            Parent = parent;
            Child = child;
            Origin = origin;
            Axis = axis;
        }

        public string Name { get; }

        public string Type { get; }

        public string Parent { get; }

        public string Child { get; }

        public Transform Origin { get; }

        public Vector3d Axis { get; }
    }

    /// <summary>
    /// Source is the filename text exactly as written in the URDF; Origin places the mesh within
    /// its link's frame.
    /// </summary>
    private sealed class ParsedMeshReference
    {
        public ParsedMeshReference(string source, Transform origin)
        {
            Source = source;
            Origin = origin;
        }

        public string Source { get; }

        public Transform Origin { get; }
    }
}
