// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param
    where T : class, IGH_Goo
{
    private readonly List<IGH_Param> sources = new List<IGH_Param>();
    private readonly List<IGH_Param> recipients = new List<IGH_Param>();
    private GH_Structure<T> data = new GH_Structure<T>();

    protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
        : base(name, nickname, description, category, subcategory)
    {
        Access = access;
    }

    public GH_ParamAccess Access { get; set; }
    public bool Optional { get; set; }
    public IList<IGH_Param> Sources => sources;
    public IList<IGH_Param> Recipients => recipients;
    public IGH_Structure VolatileData => data;

    public void AddSource(IGH_Param source)
    {
        sources.Add(source);
        source.Recipients.Add(this);
        Owner?.OnInputSourceAdded(this);
        ExpireSolution(false);
    }

    protected virtual T InstantiateT() => Activator.CreateInstance<T>();

    public override void CreateAttributes() => m_attributes = new Attributes.GH_Attributes<IGH_Param>(this);

    public override void ClearData()
    {
        base.ClearData();
        data = new GH_Structure<T>();
    }

    public override void ComputeData()
    {
        ClearData();
        CollectData();
    }

    public override void ExpireSolution(bool recompute)
    {
        if (Owner != null && Owner.Params.Input.Contains(this))
        {
            Owner.ExpireSolution(recompute);
            return;
        }

        base.ExpireSolution(recompute);
    }

    internal override void ExpireDownStream()
    {
        foreach (var recipient in recipients.ToArray())
        {
            recipient.ExpireSolution(false);
        }
    }

    /// <summary>
    /// Source items are copied under their original paths with no flatten, graft, simplify or
    /// reverse step. Grasshopper applies a parameter's data mapping while it collects.
    /// </summary>
    internal override void CollectData()
    {
        data = new GH_Structure<T>();
        if (sources.Count == 0)
        {
            CollectVolatileData_Custom();
            return;
        }

        foreach (var source in sources)
        {
            var sourceData = source.VolatileData;
            for (var branch = 0; branch < sourceData.PathCount; branch++)
            {
                foreach (IGH_Goo? item in sourceData.get_Branch(branch))
                {
                    if (!AddVolatileData(sourceData.Paths[branch], item))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item!.TypeName} to {typeof(T).Name}");
                    }
                }
            }
        }
    }

    internal virtual void CollectVolatileData_Custom()
    {
    }

    internal override bool AddVolatileData(GH_Path path, object? item)
    {
        if (item == null)
        {
            data.Append(null!, path);
            return true;
        }

        if (!TryConvert(item, out var goo))
        {
            return false;
        }

        data.Append(goo, path);
        return true;
    }

    internal bool TryConvert(object item, out T goo)
    {
        if (GH_Convert.ToGoo(item) is T converted)
        {
            goo = converted;
            return true;
        }

        goo = InstantiateT();
        return goo.CastFrom(item);
    }
}

public abstract class GH_PersistentParam<T> : GH_Param<T>
    where T : class, IGH_Goo
{
    protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
        : base(name, nickname, description, category, subcategory, GH_ParamAccess.item)
    {
    }

    public GH_Structure<T> PersistentData { get; private set; } = new GH_Structure<T>();

    public void SetPersistentData(T value) => SetPersistentData((IEnumerable<T>)new[] { value });

    public void SetPersistentData(IEnumerable<T> values)
    {
        PersistentData = new GH_Structure<T>();
        PersistentData.AppendRange(values, new GH_Path(0));
    }

    public void SetPersistentData(GH_Structure<T> items)
    {
        PersistentData = new GH_Structure<T>();
        for (var branch = 0; branch < items.PathCount; branch++)
        {
            PersistentData.AppendRange(items.Branches[branch], items.Paths[branch]);
        }
    }

    public void SetPersistentData(params object[] values) =>
        SetPersistentData(values.Select(value => TryConvert(value, out var goo) ? goo : null!));

    protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;

    protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;

    protected virtual void Menu_AppendPromptOne(ToolStripDropDown menu)
    {
    }

    protected virtual void Menu_AppendPromptMore(ToolStripDropDown menu)
    {
    }

    internal override void CollectVolatileData_Custom()
    {
        for (var branch = 0; branch < PersistentData.PathCount; branch++)
        {
            foreach (var item in PersistentData.Branches[branch])
            {
                AddVolatileData(PersistentData.Paths[branch], item);
            }
        }
    }

    public override bool Write(GH_IWriter writer) => base.Write(writer) & PersistentData.Write(writer.CreateChunk("PersistentData"));

    public override bool Read(GH_IReader reader)
    {
        var result = base.Read(reader);
        var chunk = reader.FindChunk("PersistentData");
        if (chunk == null)
        {
            return result;
        }

        PersistentData = new GH_Structure<T>();
        return PersistentData.Read(chunk) && result;
    }
}

public abstract class GH_PersistentGeometryParam<T> : GH_PersistentParam<T>, IGH_PreviewObject
    where T : class, IGH_Goo
{
    protected GH_PersistentGeometryParam(string name, string nickname, string description, string category, string subcategory)
        : base(name, nickname, description, category, subcategory)
    {
    }

    public bool Hidden { get; set; }

    /// <summary>
    /// Here the bounding box is always empty and both draw methods do nothing. In Grasshopper,
    /// geometry parameters preview their data in Rhino viewports and report its bounds.
    /// </summary>
    public BoundingBox ClippingBox => BoundingBox.Empty;

    public void DrawViewportWires(IGH_PreviewArgs args)
    {
    }

    public void DrawViewportMeshes(IGH_PreviewArgs args)
    {
    }
}
