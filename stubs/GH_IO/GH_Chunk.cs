// Stand-in for the Grasshopper SDK (GH_IO): only the members NorraZo calls; not the real SDK.
using GH_IO.Types;

namespace GH_IO.Serialization;

public enum GH_Message_Type
{
    remark = 1,
    warning
}

public interface GH_IChunk
{
    string Name { get; }
    int Index { get; }
    List<GH_IChunk> Chunks { get; }
    void AddMessage(string message, GH_Message_Type type);
}

public interface GH_IReader : GH_IChunk
{
    bool ItemExists(string name);
    bool ChunkExists(string name);
    bool ChunkExists(string name, int index);
    GH_IReader? FindChunk(string name);
    GH_IReader? FindChunk(string name, int index);
    bool GetBoolean(string name);
    int GetInt32(string name);
    double GetDouble(string name);
    double GetDouble(string name, int index);
    string GetString(string name);
    string GetString(string name, int index);
    Guid GetGuid(string name);
    Guid GetGuid(string name, int index);
    byte[] GetByteArray(string name);
    GH_Plane GetPlane(string name);
}

public interface GH_IWriter : GH_IChunk
{
    GH_IWriter CreateChunk(string name);
    GH_IWriter CreateChunk(string name, int index);
    void SetBoolean(string name, bool value);
    void SetInt32(string name, int value);
    void SetDouble(string name, double value);
    void SetDouble(string name, int index, double value);
    void SetString(string name, string value);
    void SetString(string name, int index, string value);
    void SetGuid(string name, Guid value);
    void SetGuid(string name, int index, Guid value);
    void SetByteArray(string name, byte[] value);
    void SetPlane(string name, GH_Plane value);
}

public abstract class GH_Chunk : GH_IReader, GH_IWriter
{
    private readonly Dictionary<(string Name, int Index), object> items = new Dictionary<(string Name, int Index), object>();
    private readonly List<GH_IChunk> chunks = new List<GH_IChunk>();
    private readonly List<(string Message, GH_Message_Type Type)> messages = new List<(string Message, GH_Message_Type Type)>();

    protected GH_Chunk(string name, int index)
    {
        Name = name;
        Index = index;
    }

    public string Name { get; }
    public int Index { get; }
    public List<GH_IChunk> Chunks => chunks.ToList();

    public void AddMessage(string message, GH_Message_Type type) => messages.Add((message, type));

    public GH_Chunk CopyValuesToChunk()
    {
        var copy = new GH_LooseChunk(Name, Index);
        copy.CopyFrom(this);
        return copy;
    }

    public bool ItemExists(string name) => items.ContainsKey(Key(name, -1));
    public bool ChunkExists(string name) => FindChunk(name) != null;
    public bool ChunkExists(string name, int index) => FindChunk(name, index) != null;

    public GH_IReader? FindChunk(string name) =>
        chunks.Cast<GH_Chunk>().FirstOrDefault(chunk => string.Equals(chunk.Name, name, StringComparison.OrdinalIgnoreCase));

    public GH_IReader? FindChunk(string name, int index) =>
        chunks.Cast<GH_Chunk>().FirstOrDefault(chunk => chunk.Index == index && string.Equals(chunk.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool GetBoolean(string name) => (bool)Item(name, -1);
    public int GetInt32(string name) => (int)Item(name, -1);
    public double GetDouble(string name) => (double)Item(name, -1);
    public double GetDouble(string name, int index) => (double)Item(name, index);
    public string GetString(string name) => (string)Item(name, -1);
    public string GetString(string name, int index) => (string)Item(name, index);
    public Guid GetGuid(string name) => (Guid)Item(name, -1);
    public Guid GetGuid(string name, int index) => (Guid)Item(name, index);
    public byte[] GetByteArray(string name) => ((byte[])Item(name, -1)).ToArray();
    public GH_Plane GetPlane(string name) => (GH_Plane)Item(name, -1);

    public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);

    public GH_IWriter CreateChunk(string name, int index)
    {
        var chunk = new GH_LooseChunk(name, index);
        chunks.Add(chunk);
        return chunk;
    }

    public void SetBoolean(string name, bool value) => items[Key(name, -1)] = value;
    public void SetInt32(string name, int value) => items[Key(name, -1)] = value;
    public void SetDouble(string name, double value) => items[Key(name, -1)] = value;
    public void SetDouble(string name, int index, double value) => items[Key(name, index)] = value;
    public void SetString(string name, string value) => items[Key(name, -1)] = value;
    public void SetString(string name, int index, string value) => items[Key(name, index)] = value;
    public void SetGuid(string name, Guid value) => items[Key(name, -1)] = value;
    public void SetGuid(string name, int index, Guid value) => items[Key(name, index)] = value;
    public void SetByteArray(string name, byte[] value) => items[Key(name, -1)] = value.ToArray();
    public void SetPlane(string name, GH_Plane value) => items[Key(name, -1)] = value;

    private static (string Name, int Index) Key(string name, int index) => (name.ToLowerInvariant(), index);

    private object Item(string name, int index) =>
        items.TryGetValue(Key(name, index), out var value)
            ? value
            : throw new KeyNotFoundException($"Item '{name}' ({index}) does not exist in chunk '{Name}'.");

    private void CopyFrom(GH_Chunk source)
    {
        foreach (var item in source.items)
        {
            items[item.Key] = item.Value is byte[] bytes ? bytes.ToArray() : item.Value;
        }

        foreach (GH_Chunk chunk in source.chunks)
        {
            ((GH_Chunk)CreateChunk(chunk.Name, chunk.Index)).CopyFrom(chunk);
        }
    }
}

public class GH_LooseChunk : GH_Chunk
{
    public GH_LooseChunk(string name)
        : base(name, -1)
    {
    }

    internal GH_LooseChunk(string name, int index)
        : base(name, index)
    {
    }
}
