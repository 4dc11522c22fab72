/*
 * Turns values handed over by Grasshopper into plain .NET objects. It peels nested
 * GH_ObjectWrapper layers, then asks any IGH_Goo for its script value, so callers can type-test
 * the result directly.
 */
using Grasshopper.Kernel.Types;

namespace NorraZo.Grasshopper;

internal static class GrasshopperValueConversion
{
    public static object? Unwrap(object? value)
    {
        // Loops because a wrapper may hold another wrapper.
        while (value is GH_ObjectWrapper wrapper)
        {
            value = wrapper.Value;
        }

        if (value is IGH_Goo goo)
        {
            return goo.ScriptVariable();
        }

        return value;
    }

    /// <summary>
    /// Succeeds only when the unwrapped value is a T. A null input, or an input of another type,
    /// gives false and a null result.
    /// </summary>
    public static bool TryGet<T>(object? value, out T? result)
        where T : class
    {
        if (Unwrap(value) is T typed)
        {
            result = typed;
            return true;
        }

        result = null;
        return false;
    }
}
