// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel;

/// <summary>
/// Keeps a component's input and output parameters in plain lists, giving each registered parameter
/// its owner and, if missing, default attributes.
/// </summary>
public class GH_ComponentParamServer
{
    private readonly GH_Component owner;

    internal GH_ComponentParamServer(GH_Component owner)
    {
        this.owner = owner;
    }

    public List<IGH_Param> Input { get; } = new List<IGH_Param>();

    public List<IGH_Param> Output { get; } = new List<IGH_Param>();

    public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);

    public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

    public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Unregister(Input, param, isolate);

    public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => Unregister(Output, param, isolate);

    public void OnParametersChanged()
    {
    }

    public void SortOutput(int[] keys)
    {
        var sorted = Output.ToArray();
        Array.Sort(keys.ToArray(), sorted);
        Output.Clear();
        Output.AddRange(sorted);
    }

    internal static void Isolate(IGH_Param param)
    {
        foreach (var source in param.Sources)
        {
            source.Recipients.Remove(param);
        }

        foreach (var recipient in param.Recipients.ToArray())
        {
            recipient.Sources.Remove(param);
            recipient.ExpireSolution(false);
        }

        param.Sources.Clear();
        param.Recipients.Clear();
    }

    private bool Register(List<IGH_Param> parameters, IGH_Param param, int index)
    {
        if (parameters.Contains(param))
        {
            return false;
        }

        parameters.Insert(Math.Max(0, Math.Min(index, parameters.Count)), param);
        ((GH_DocumentObject)param).Owner = owner;
        param.Attributes ??= new GH_Attributes<IGH_Param>(param);
        return true;
    }

    private static bool Unregister(List<IGH_Param> parameters, IGH_Param param, bool isolate)
    {
        if (!parameters.Remove(param))
        {
            return false;
        }

        if (isolate)
        {
            Isolate(param);
        }

        ((GH_DocumentObject)param).Owner = null;
        return true;
    }
}
