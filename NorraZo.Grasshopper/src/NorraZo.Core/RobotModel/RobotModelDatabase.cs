/*
 * Maps robot model names to folders on disk that hold each model's URDF file and its assets, and
 * builds the map once on first access. Models come from embedded resources under ResourceRoot.
 * These are grouped per model, copied into a folder under the temp directory, and described by
 * paths to the copies. Only when that yields no model does loading fall back to scanning the
 * subfolders of the first existing database directory from a list of candidate locations.
 * TryGetModel and GetModel both read the same cached dictionary, whose keys match regardless of
 * case.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Reflection;

namespace NorraZo.Core.RobotModel;

internal static class RobotModelDatabase
{
    /// <summary>
    /// Prefix that embedded resource names must start with; the text after it is read as
    /// "model/relative/path".
    /// </summary>
    private const string ResourceRoot = "robot_models/UniversalRobots/";
    /// <summary>
    /// Serializes extraction so two threads never write the same temp files at once.
    /// </summary>
    private static readonly object ExtractionLock = new();

    /// <summary>
    /// Lazy&lt;T&gt; built from a factory runs LoadModels at most once, and only on first use.
    /// Every lookup afterwards shares that result, so files added later are not seen until the
    /// process restarts.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, RobotModelEntry>> Models = new(LoadModels);

    /// <summary>
    /// Returns a new array snapshot of the loaded keys on each call, in dictionary order rather
    /// than sorted.
    /// </summary>
    public static IReadOnlyCollection<string> SupportedModels => Models.Value.Keys.ToArray();

    public static bool TryGetModel(string model, [NotNullWhen(true)] out RobotModelEntry? entry)
    {
        // Null, empty or whitespace-only names fail without touching Models, so they never trigger
        // loading.
        if (string.IsNullOrWhiteSpace(model))
        {
            entry = null;
            return false;
        }

        // Surrounding spaces are trimmed, and the dictionary comparer ignores case, so " UR5 "
        // finds a key stored as "ur5".
        return Models.Value.TryGetValue(model.Trim(), out entry);
    }

    /// <summary>
    /// Throwing counterpart of TryGetModel. On a miss the message lists every supported name,
    /// sorted case-insensitively, to help the caller correct the input.
    /// </summary>
    public static RobotModelEntry GetModel(string model)
    {
        if (TryGetModel(model, out RobotModelEntry? entry))
        {
            return entry;
        }

        IOrderedEnumerable<string> supported = SupportedModels.OrderBy(static item => item, StringComparer.OrdinalIgnoreCase);
        throw new InvalidOperationException($"Robot model '{model}' was not found. Supported models: {string.Join(", ", supported)}");
    }

    private static IReadOnlyDictionary<string, RobotModelEntry> LoadModels()
    {
        IReadOnlyDictionary<string, RobotModelEntry> embedded = LoadEmbeddedModels();
        // Any embedded model wins outright; the disk search below runs only when none could be
        // built.
        if (embedded.Count > 0)
        {
            return embedded;
        }

        // Case-insensitive keys; if two folders differ only in case, the later one enumerated
        // replaces the earlier.
        Dictionary<string, RobotModelEntry> models = new(StringComparer.OrdinalIgnoreCase);
        string databaseRoot = ResolveDatabaseRoot();
        foreach (string directoryPath in Directory.EnumerateDirectories(databaseRoot))
        {
            string model = Path.GetFileName(directoryPath);
            if (string.IsNullOrWhiteSpace(model))
            {
                continue;
            }

            // Only .urdf files directly in the model folder count. With several, the first in
            // case-insensitive order is used, and folders without one are skipped.
            string? urdfPath = Directory.EnumerateFiles(directoryPath, "*.urdf", SearchOption.TopDirectoryOnly)
                .OrderBy(static item => item, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (urdfPath is null)
            {
                continue;
            }

            // Each entry records the shared database root, the model's own folder and the chosen
            // URDF path.
            models[model] = new RobotModelEntry(model, databaseRoot, directoryPath, urdfPath);
        }

        return models;
    }

    /// <summary>
    /// Builds models from manifest resources. Grouping is case-insensitive, so name variants that
    /// differ only in case merge into one model.
    /// </summary>
    private static IReadOnlyDictionary<string, RobotModelEntry> LoadEmbeddedModels()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string[] resourceNames = assembly.GetManifestResourceNames()
            .Where(resourceName => resourceName.StartsWith(ResourceRoot, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Returns an empty dictionary rather than null, so LoadModels can test Count and fall
        // back.
        if (resourceNames.Length == 0)
        {
            return new Dictionary<string, RobotModelEntry>(StringComparer.OrdinalIgnoreCase);
        }

        // Names that ParseEmbeddedResourcePath rejects are dropped before grouping.
        IEnumerable<IGrouping<string, EmbeddedRobotResource>> grouped = resourceNames
            .Select(ParseEmbeddedResourcePath)
            .Where(resource => resource is not null)
            .Select(static resource => resource!)
            .GroupBy(static resource => resource.Model, StringComparer.OrdinalIgnoreCase);

        Dictionary<string, RobotModelEntry> models = new(StringComparer.OrdinalIgnoreCase);
        foreach (IGrouping<string, EmbeddedRobotResource> group in grouped)
        {
            // Unlike the disk scan, the URDF may sit in a subfolder here, because any relative
            // path ending in .urdf qualifies.
            EmbeddedRobotResource? urdfResource = group
                .Where(static resource => resource.RelativePath.EndsWith(".urdf", StringComparison.OrdinalIgnoreCase))
                .OrderBy(static resource => resource.RelativePath, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (urdfResource is null)
            {
                continue;
            }

            // The whole group is extracted, so meshes and other files the URDF refers to land next
            // to it with the same relative layout.
            string extractedModelRoot = ExtractEmbeddedModel(group.Key, group.ToArray(), assembly);
            // The parent of the extracted model folder is the folder shared by all extracted
            // models, and it plays the role of the database root.
            string? modelRootParentPath = Directory.GetParent(extractedModelRoot)?.FullName;
            if (modelRootParentPath is null)
            {
                throw new InvalidOperationException($"Unable to determine shared model root for '{group.Key}'.");
            }

            // Resource paths use '/'; they are converted to the platform separator before joining.
            string urdfPath = Path.Combine(extractedModelRoot, urdfResource.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            models[group.Key] = new RobotModelEntry(group.Key, modelRootParentPath, extractedModelRoot, urdfPath);
        }

        return models;
    }

    /// <summary>
    /// Splits a resource name at the first '/' after ResourceRoot. For example, ResourceRoot +
    /// "m1/meshes/a.stl" gives model "m1" and relative path "meshes/a.stl".
    /// </summary>
    private static EmbeddedRobotResource? ParseEmbeddedResourcePath(string resourceName)
    {
        if (!resourceName.StartsWith(ResourceRoot, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string remainder = resourceName[ResourceRoot.Length..];
        int separatorIndex = remainder.IndexOf('/');
        // Rejects names with no '/' (index -1), an empty model name (index 0) and an empty
        // relative path (a trailing '/').
        if (separatorIndex <= 0 || separatorIndex == remainder.Length - 1)
        {
            return null;
        }

        string model = remainder[..separatorIndex];
        string relativePath = remainder[(separatorIndex + 1)..];
        return new EmbeddedRobotResource(resourceName, model, relativePath);
    }

    /// <summary>
    /// Copies one model's resources into a fixed folder under the temp path and returns that
    /// folder. Running it again reuses the same folder.
    /// </summary>
    private static string ExtractEmbeddedModel(string model, IReadOnlyCollection<EmbeddedRobotResource> resources, Assembly assembly)
    {
        lock (ExtractionLock)
        {
            string modelRoot = Path.Combine(
                Path.GetTempPath(),
                "NorraZo",
                "robot_models",
                "UniversalRobots",
                model);

            Directory.CreateDirectory(modelRoot);

            foreach (EmbeddedRobotResource resource in resources)
            {
                string destinationPath = Path.Combine(modelRoot, resource.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                string? destinationDirectory = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrWhiteSpace(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                using Stream stream = assembly.GetManifestResourceStream(resource.ResourceName)
                    ?? throw new InvalidOperationException($"Embedded robot resource not found: {resource.ResourceName}");
                using MemoryStream content = new();
                stream.CopyTo(content);
                byte[] bytes = content.ToArray();
                // Files whose bytes already match are left untouched, so repeated loads rewrite
                // only missing or changed files.
                if (File.Exists(destinationPath) && File.ReadAllBytes(destinationPath).SequenceEqual(bytes))
                {
                    continue;
                }

                File.WriteAllBytes(destinationPath, bytes);
            }

            return modelRoot;
        }
    }

    /// <summary>
    /// Returns the first candidate directory that exists and throws, listing every path searched,
    /// when none does.
    /// </summary>
    private static string ResolveDatabaseRoot()
    {
        // The walk upward starts at the assembly directory itself, which repeats the first
        // candidate; Distinct removes such repeats.
        string[] candidates = GetCandidateDatabaseRoots()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (string candidate in candidates)
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException($"Robot model database not found. Searched: {string.Join(", ", candidates)}");
    }

    /// <summary>
    /// Yields search paths in priority order. The assembly folder comes first, then each ancestor
    /// of it with three subpath variants, and then the app base and current directories.
    /// </summary>
    private static IEnumerable<string> GetCandidateDatabaseRoots()
    {
        string assemblyDirectory = GetAssemblyDirectory();
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            yield return Path.Combine(assemblyDirectory, "robot_models", "UniversalRobots");

            // Walking up to the filesystem root lets a build output folder find the database in a
            // parent source tree.
            DirectoryInfo? currentDirectory = new DirectoryInfo(assemblyDirectory);
            while (currentDirectory is not null)
            {
                yield return Path.Combine(currentDirectory.FullName, "robot_models", "UniversalRobots");
                yield return Path.Combine(currentDirectory.FullName, "src", "robot_models", "UniversalRobots");
                yield return Path.Combine(currentDirectory.FullName, "assets", "robot_models", "UniversalRobots");
                currentDirectory = currentDirectory.Parent;
            }
        }

        // These run even when the assembly location is unknown, so there is always at least one
        // candidate.
        yield return Path.Combine(AppContext.BaseDirectory, "robot_models", "UniversalRobots");
        yield return Path.Combine(Environment.CurrentDirectory, "robot_models", "UniversalRobots");
        yield return Path.Combine(Environment.CurrentDirectory, "src", "robot_models", "UniversalRobots");
        yield return Path.Combine(Environment.CurrentDirectory, "assets", "robot_models", "UniversalRobots");
    }

    private static string GetAssemblyDirectory()
    {
        string location = Assembly.GetExecutingAssembly().Location;
        // Location can be empty, for example when the assembly was loaded from a byte array; the
        // ancestor search is then skipped.
        return string.IsNullOrWhiteSpace(location) ? string.Empty : Path.GetDirectoryName(location) ?? string.Empty;
    }
}

/// <summary>
/// One manifest resource split into its model name and its '/'-separated path inside that model.
/// </summary>
internal sealed class EmbeddedRobotResource
{
    public EmbeddedRobotResource(string resourceName, string model, string relativePath)
    {
        ResourceName = resourceName;
        Model = model;
        RelativePath = relativePath;
    }

    public string ResourceName { get; }

    public string Model { get; }

    public string RelativePath { get; }
}

/// <summary>
/// Resolved paths for one model; callers read the URDF from UrdfPath.
/// </summary>
internal sealed class RobotModelEntry
{
    public RobotModelEntry(string model, string databaseRootPath, string directoryPath, string urdfPath)
    {
        Model = model;
        DatabaseRootPath = databaseRootPath;
        DirectoryPath = directoryPath;
        UrdfPath = urdfPath;
    }

    public string Model { get; }

    /// <summary>
    /// The folder that holds every model folder. For extracted models it is the parent of
    /// DirectoryPath.
    /// </summary>
    public string DatabaseRootPath { get; }

    public string DirectoryPath { get; }

    public string UrdfPath { get; }
}
