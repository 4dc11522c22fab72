// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Collections;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel;

/// <summary>
/// Drives a component's solve callback: Run takes the branch count of the largest non-tree input,
/// reuses the last branch or item of shorter inputs, and calls solve once per item, while the Get
/// methods read the current branch and the Set methods write output volatile data at the current
/// path.
/// </summary>
internal sealed class GH_DataAccess : IGH_DataAccess
{
    private readonly GH_Component component;
    private IList[] branches = Array.Empty<IList>();
    private GH_Path path = new GH_Path(0);
    private int item;

    internal GH_DataAccess(GH_Component component)
    {
        this.component = component;
    }

    internal void Run(Action<IGH_DataAccess> solve)
    {
        var inputs = component.Params.Input;
        var branchCount = inputs.Where(input => input.Access != GH_ParamAccess.tree).Select(input => input.VolatileData.PathCount).DefaultIfEmpty(1).Max();
        for (var branch = 0; branch < Math.Max(1, branchCount); branch++)
        {
            branches = inputs.Select(input => input.VolatileData.PathCount == 0
                ? Array.Empty<IGH_Goo>()
                : input.VolatileData.get_Branch(Math.Min(branch, input.VolatileData.PathCount - 1))).ToArray();
            path = inputs.Where(input => input.Access != GH_ParamAccess.tree && input.VolatileData.PathCount > branch)
                .Select(input => input.VolatileData.Paths[branch]).FirstOrDefault() ?? new GH_Path(branch);
            var itemInputs = Enumerable.Range(0, inputs.Count).Where(index => inputs[index].Access == GH_ParamAccess.item).ToArray();
            // An empty required item input skips the branch silently here; Grasshopper instead
            // warns that the input failed to collect data.
            if (itemInputs.Any(index => branches[index].Count == 0 && !inputs[index].Optional))
            {
                continue;
            }

            var itemCount = itemInputs.Select(index => branches[index].Count).DefaultIfEmpty(1).Max();
            for (item = 0; item < Math.Max(1, itemCount); item++)
            {
                solve(this);
            }
        }
    }

    public bool GetData<T>(int index, ref T destination)
    {
        var branch = branches[index];
        if (branch.Count == 0 || branch[Math.Min(item, branch.Count - 1)] is not IGH_Goo goo)
        {
            return false;
        }

        if (!TryCast(goo, out T value))
        {
            return false;
        }

        destination = value;
        return true;
    }

    public bool GetDataList<T>(int index, List<T> list)
    {
        if (branches[index].Count == 0)
        {
            return false;
        }

        foreach (var goo in branches[index].OfType<IGH_Goo>())
        {
            if (!TryCast(goo, out T value))
            {
                return false;
            }

            list.Add(value);
        }

        return true;
    }

    public bool GetDataTree<T>(int index, out GH_Structure<T> tree)
        where T : IGH_Goo
    {
        tree = new GH_Structure<T>();
        var data = component.Params.Input[index].VolatileData;
        for (var branch = 0; branch < data.PathCount; branch++)
        {
            var target = tree.EnsurePath(data.Paths[branch]);
            foreach (IGH_Goo? goo in data.get_Branch(branch))
            {
                target.Add(goo is not null && TryCast(goo, out T value) ? value : default!);
            }
        }

        return true;
    }

    public bool SetData(int paramIndex, object? data) => Add(paramIndex, path, data);

    public bool SetDataList(int paramIndex, IEnumerable? data)
    {
        if (data == null)
        {
            return false;
        }

        var result = true;
        foreach (var value in data)
        {
            result &= Add(paramIndex, path, value);
        }

        return result;
    }

    public bool SetDataTree(int paramIndex, IGH_Structure tree)
    {
        var result = true;
        for (var branch = 0; branch < tree.PathCount; branch++)
        {
            foreach (var value in tree.get_Branch(branch))
            {
                result &= Add(paramIndex, tree.Paths[branch], value);
            }
        }

        return result;
    }

    private bool Add(int paramIndex, GH_Path target, object? data)
    {
        var output = component.Params.Output[paramIndex];
        if (((GH_ActiveObject)output).AddVolatileData(target, data))
        {
            return true;
        }

        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {data!.GetType().Name} to {output.Name}");
        return false;
    }

    private bool TryCast<T>(IGH_Goo goo, out T value)
    {
        value = default!;
        if (goo is T typed)
        {
            value = typed;
            return true;
        }

        if (goo.CastTo(ref value))
        {
            return true;
        }

        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
        return false;
    }
}
