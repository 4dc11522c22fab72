// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
namespace Grasshopper.Kernel.Undo;

public class GH_UndoUtility
{
    private readonly GH_Document document;

    internal GH_UndoUtility(GH_Document document)
    {
        this.document = document;
    }

    public Guid RecordAddObjectEvent(string name, IGH_DocumentObject obj) => document.UndoServer.Record(name);
}

public class GH_UndoServer
{
    internal GH_UndoServer()
    {
    }

    public List<string> UndoNames { get; } = new List<string>();

    internal Guid Record(string name)
    {
        UndoNames.Insert(0, name);
        return Guid.NewGuid();
    }
}
