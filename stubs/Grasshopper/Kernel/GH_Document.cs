// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel;

public class GH_Document
{
    private readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
    private readonly List<GH_ScheduleDelegate> scheduled = new List<GH_ScheduleDelegate>();
    private DateTime scheduledTime = DateTime.MaxValue;
    private bool solving;

    public GH_Document()
    {
        UndoUtil = new GH_UndoUtility(this);
    }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public IList<IGH_DocumentObject> Objects => objects.AsReadOnly();

    public GH_UndoUtility UndoUtil { get; }

    public GH_UndoServer UndoServer { get; } = new GH_UndoServer();

    public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, objects.Count);

    public bool AddObject(IGH_DocumentObject obj, bool update, int index)
    {
        if (objects.Contains(obj))
        {
            return false;
        }

        objects.Insert(Math.Max(0, Math.Min(index, objects.Count)), obj);
        ((GH_DocumentObject)obj).Document = this;
        obj.AddedToDocument(this);
        return true;
    }

    public bool RemoveObject(IGH_DocumentObject obj, bool update)
    {
        if (!objects.Remove(obj))
        {
            return false;
        }

        var parameters = obj is IGH_Component component ? component.Params.Input.Concat(component.Params.Output) : obj is IGH_Param param ? new[] { param } : Enumerable.Empty<IGH_Param>();
        foreach (var parameter in parameters.ToArray())
        {
            GH_ComponentParamServer.Isolate(parameter);
        }

        obj.RemovedFromDocument(this);
        ((GH_DocumentObject)obj).Document = null;
        return true;
    }

    /// <summary>
    /// There is no timer here. Callbacks run only when a later NewSolution call finds that the
    /// earliest requested delay has passed. Grasshopper, by contrast, starts the new solution
    /// itself once the delay elapses and invokes the callback first.
    /// </summary>
    public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
    {
        scheduled.Add(callback);
        var time = DateTime.UtcNow.AddMilliseconds(delay);
        scheduledTime = time < scheduledTime ? time : scheduledTime;
    }

    public void NewSolution(bool expireAllObjects)
    {
        if (solving)
        {
            return;
        }

        solving = true;
        try
        {
            if (scheduled.Count > 0 && DateTime.UtcNow >= scheduledTime)
            {
                var callbacks = scheduled.ToArray();
                scheduled.Clear();
                scheduledTime = DateTime.MaxValue;
                foreach (var callback in callbacks)
                {
                    callback(this);
                }
            }

            if (expireAllObjects)
            {
                foreach (var obj in objects.ToArray())
                {
                    obj.ExpireSolution(false);
                }
            }

            for (var index = 0; index < objects.Count; index++)
            {
                Solve(objects[index]);
            }
        }
        finally
        {
            solving = false;
        }
    }

    private static void Solve(IGH_DocumentObject obj)
    {
        if (obj is not GH_ActiveObject active || !active.Expired)
        {
            return;
        }

        active.Expired = false;
        var inputs = obj is IGH_Component component ? component.Params.Input : obj is IGH_Param param ? new List<IGH_Param> { param } : new List<IGH_Param>();
        foreach (var source in inputs.SelectMany(input => input.Sources).ToArray())
        {
            Solve((IGH_DocumentObject?)((GH_DocumentObject)source).Owner ?? source);
        }

        active.ComputeData();
    }
}
