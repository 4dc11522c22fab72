// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
namespace Grasshopper.Kernel;

public enum GH_ParamAccess
{
    item,
    list,
    tree
}

public enum GH_ParameterSide
{
    Input,
    Output
}

[Flags]
public enum GH_Exposure
{
    primary = 2,
    secondary = 4,
    tertiary = 8
}

public enum GH_RuntimeMessageLevel
{
    Blank,
    Remark,
    Warning,
    Error
}

public enum GH_DocumentContext
{
    Close = 4
}

public enum GH_GetterResult
{
    cancel = 1
}

public enum GH_LoadingInstruction
{
    Proceed
}

public enum GH_IconDisplayMode
{
    application,
    name = 2
}
