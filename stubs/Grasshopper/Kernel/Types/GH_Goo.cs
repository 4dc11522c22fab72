// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Globalization;
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Types;

/// <summary>
/// Wraps values as goo whose casts fall back to IConvertible conversion with the invariant culture,
/// plus a generic wrapper that accepts any source.
/// </summary>
public interface IGH_Goo : GH_ISerializable
{
    bool IsValid { get; }
    string TypeName { get; }
    string TypeDescription { get; }
    IGH_Goo Duplicate();
    bool CastFrom(object source);
    bool CastTo<Q>(ref Q target);
    object ScriptVariable();
}

public abstract class GH_Goo<T> : IGH_Goo
{
    protected GH_Goo()
    {
    }

    protected GH_Goo(T internal_data)
    {
        Value = internal_data;
    }

    public virtual T Value { get; set; }
    public virtual bool IsValid => Value is not null;
    public abstract string TypeName { get; }
    public abstract string TypeDescription { get; }

    public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();

    public override string ToString() => Value?.ToString() ?? "Null " + TypeName;

    /// <summary>
    /// Grasshopper's base CastFrom accepts nothing and leaves casting to subclasses; this stub
    /// unwraps goo and tries a type test, then conversion.
    /// </summary>
    public virtual bool CastFrom(object source)
    {
        if (source is IGH_Goo goo)
        {
            source = goo.ScriptVariable();
        }

        if (source is T value || TryChange(source, out value))
        {
            Value = value;
            return true;
        }

        return false;
    }

    public virtual bool CastTo<Q>(ref Q target)
    {
        if (typeof(Q).IsAssignableFrom(typeof(T)))
        {
            target = (Q)(object)Value!;
            return true;
        }

        if (Value is Q value || GH_Goo<Q>.TryChange(Value, out value))
        {
            target = value;
            return true;
        }

        return false;
    }

    public virtual object ScriptVariable() => Value!;

    public virtual bool Write(GH_IWriter writer) => true;

    public virtual bool Read(GH_IReader reader) => true;

    internal static bool TryChange(object? source, out T value)
    {
        value = default!;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (source is not IConvertible || !typeof(IConvertible).IsAssignableFrom(target))
        {
            return false;
        }

        try
        {
            value = (T)Convert.ChangeType(source, target, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}

public class GH_ObjectWrapper : GH_Goo<object>
{
    public GH_ObjectWrapper()
    {
    }

    public GH_ObjectWrapper(object data)
        : base(data)
    {
    }

    public override string TypeName => "Generic Data";
    public override string TypeDescription => "Generic data";

    public override bool CastFrom(object source)
    {
        Value = source is GH_ObjectWrapper wrapper ? wrapper.Value : source;
        return true;
    }
}
