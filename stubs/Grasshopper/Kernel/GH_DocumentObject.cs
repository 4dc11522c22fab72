// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel;

/// <summary>
/// Builds the stub object hierarchy in three layers: names and an instance id, then document
/// lookup, undo and menu helpers, then runtime messages and an expiry that clears data and cascades
/// downstream once until the object is marked fresh again.
/// </summary>
public abstract class GH_InstanceDescription : IGH_InstanceDescription
{
    protected GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
    {
        Name = name;
        NickName = nickname;
        Description = description;
        Category = category;
        SubCategory = subCategory;
    }

    public string Name { get; set; }
    public string NickName { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public string SubCategory { get; set; }
    public Guid InstanceGuid { get; } = Guid.NewGuid();
}

public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
{
    protected IGH_Attributes m_attributes;

    protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
    }

    public abstract Guid ComponentGuid { get; }
    public virtual GH_Exposure Exposure => GH_Exposure.primary;
    protected virtual Bitmap? Icon => null;
    public Bitmap? Icon_24x24 => Icon;
    public GH_IconDisplayMode IconDisplayMode { get; set; }

    public IGH_Attributes Attributes
    {
        get => m_attributes;
        set => m_attributes = value;
    }

    internal GH_Document? Document { get; set; }
    internal GH_Component? Owner { get; set; }

    public abstract void CreateAttributes();

    public virtual void AddedToDocument(GH_Document document)
    {
    }

    public virtual void RemovedFromDocument(GH_Document document)
    {
    }

    public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
    }

    public GH_Document? OnPingDocument() => Document ?? Owner?.OnPingDocument();

    public virtual void ExpireSolution(bool recompute)
    {
        if (recompute)
        {
            OnPingDocument()?.NewSolution(false);
        }
    }

    public virtual void ExpirePreview(bool redraw)
    {
    }

    /// <summary>
    /// Empty in this stub, whereas Grasshopper redraws the canvas when an object's display expires.
    /// </summary>
    public void OnDisplayExpired(bool redraw)
    {
    }

    public Guid RecordUndoEvent(string undoName) => OnPingDocument()?.UndoServer.Record(undoName) ?? Guid.Empty;

    /// <summary>
    /// Only Name and NickName are saved here; Grasshopper also stores the instance id.
    /// </summary>
    public virtual bool Write(GH_IWriter writer)
    {
        writer.SetString("Name", Name);
        writer.SetString("NickName", NickName);
        return true;
    }

    public virtual bool Read(GH_IReader reader)
    {
        Name = reader.ItemExists("Name") ? reader.GetString("Name") : Name;
        NickName = reader.ItemExists("NickName") ? reader.GetString("NickName") : NickName;
        return true;
    }

    public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true, false);

    public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler? click, bool enabled, bool @checked)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
        if (click != null)
        {
            item.Click += click;
        }

        menu.Items.Add(item);
        return item;
    }

    public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
    {
        var separator = new ToolStripSeparator();
        menu.Items.Add(separator);
        return separator;
    }
}

public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
{
    private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new List<(GH_RuntimeMessageLevel Level, string Text)>();

    protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
    }

    public bool Locked { get; set; }

    internal bool Expired { get; set; } = true;

    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
        messages.Where(message => message.Level == level).Select(message => message.Text).ToList();

    public virtual void ClearData() => messages.Clear();

    public virtual void ComputeData()
    {
    }

    public override void ExpireSolution(bool recompute)
    {
        if (!Expired)
        {
            Expired = true;
            ClearData();
            ExpireDownStream();
        }

        base.ExpireSolution(recompute);
    }

    internal virtual void ExpireDownStream()
    {
    }

    internal virtual void CollectData()
    {
    }

    internal virtual bool AddVolatileData(GH_Path path, object? data) => false;
}
