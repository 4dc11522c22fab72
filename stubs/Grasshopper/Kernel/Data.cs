// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Collections;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data;

public class GH_Path : IComparable<GH_Path>
{
    private readonly int[] indices;

    public GH_Path(int index)
        : this(new[] { index })
    {
    }

    internal GH_Path(int[] indices)
    {
        this.indices = indices;
    }

    public int CompareTo(GH_Path? other)
    {
        for (var index = 0; index < Math.Min(indices.Length, other!.indices.Length); index++)
        {
            if (indices[index] != other.indices[index])
            {
                return indices[index].CompareTo(other.indices[index]);
            }
        }

        return indices.Length.CompareTo(other.indices.Length);
    }

    public override bool Equals(object? obj) => obj is GH_Path other && indices.SequenceEqual(other.indices);

    public override int GetHashCode() => indices.Aggregate(17, (hash, index) => hash * 31 + index);

    public override string ToString() => "{" + string.Join(";", indices) + "}";

    internal static GH_Path Parse(string text) =>
        new GH_Path(text.Trim('{', '}').Split(';').Select(int.Parse).ToArray());
}

public interface IGH_Structure : GH_ISerializable
{
    IList<GH_Path> Paths { get; }
    int PathCount { get; }
    int DataCount { get; }
    IList get_Branch(int index);
    IEnumerable<IGH_Goo> AllData(bool skipNulls);
}

public class GH_Structure<T> : IGH_Structure
    where T : IGH_Goo
{
    private readonly List<GH_Path> paths = new List<GH_Path>();
    private readonly List<List<T>> branches = new List<List<T>>();

    public IList<GH_Path> Paths => paths.AsReadOnly();
    public IList<List<T>> Branches => branches.AsReadOnly();
    public int PathCount => paths.Count;
    public int DataCount => branches.Sum(branch => branch.Count);

    public List<T> EnsurePath(GH_Path path)
    {
        var index = paths.BinarySearch(path);
        if (index < 0)
        {
            index = ~index;
            paths.Insert(index, path);
            branches.Insert(index, new List<T>());
        }

        return branches[index];
    }

    public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

    public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

    public IEnumerable<T> AllData(bool skipNulls) => branches.SelectMany(branch => branch).Where(item => !skipNulls || item != null);

    IList IGH_Structure.get_Branch(int index) => branches[index];

    IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();

    public bool Write(GH_IWriter writer)
    {
        var result = true;
        for (var branch = 0; branch < paths.Count; branch++)
        {
            var chunk = writer.CreateChunk("Branch", branch);
            chunk.SetString("Path", paths[branch].ToString());
            chunk.SetInt32("ItemCount", branches[branch].Count);
            for (var index = 0; index < branches[branch].Count; index++)
            {
                var item = branches[branch][index];
                if (item != null)
                {
                    var itemChunk = chunk.CreateChunk("Item", index);
                    itemChunk.SetString("TypeName", item.GetType().FullName);
                    result &= item.Write(itemChunk);
                }
            }
        }

        return result;
    }

    public bool Read(GH_IReader reader)
    {
        paths.Clear();
        branches.Clear();
        var result = true;
        foreach (var chunk in reader.Chunks.Where(chunk => string.Equals(chunk.Name, "Branch", StringComparison.OrdinalIgnoreCase)).Cast<GH_IReader>())
        {
            var branch = EnsurePath(GH_Path.Parse(chunk.GetString("Path")));
            for (var index = 0; index < chunk.GetInt32("ItemCount"); index++)
            {
                var itemChunk = chunk.FindChunk("Item", index);
                var type = itemChunk == null ? null : FindType(itemChunk.GetString("TypeName"));
                if (type != null && Activator.CreateInstance(type) is T item && item.Read(itemChunk!))
                {
                    branch.Add(item);
                    continue;
                }

                branch.Add(default!);
                result &= itemChunk == null;
            }
        }

        return result;
    }

    private static Type? FindType(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name, false)).FirstOrDefault(type => type != null);
}
