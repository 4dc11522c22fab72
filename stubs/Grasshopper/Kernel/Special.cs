// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using System.Globalization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special;

public enum GH_GroupBorder
{
    Box
}

public enum GH_ValueListMode
{
    CheckList,
    DropDown
}

public class GH_Group : GH_DocumentObject
{
    public GH_Group()
        : base("Group", "Group", "A group of Grasshopper objects", "Params", "Util")
    {
    }

    public override Guid ComponentGuid => GetType().GUID;

    public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

    public GH_GroupBorder Border { get; set; }

    public List<Guid> ObjectIDs { get; } = new List<Guid>();

    public void ExpireCaches()
    {
    }

    public override void CreateAttributes() => m_attributes = new GH_Attributes<GH_Group>(this);
}

public class GH_NumberSlider : GH_Param<GH_Number>
{
    public GH_NumberSlider()
        : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item)
    {
    }

    public override Guid ComponentGuid => new Guid("57DA07BD-ECAB-415D-9D86-AF36D7073ABC");

    public GH_SliderBase Slider { get; } = new GH_SliderBase();

    internal override void CollectVolatileData_Custom() => AddVolatileData(new GH_Path(0), (double)Slider.Value);
}

public class GH_ValueList : GH_Param<IGH_Goo>
{
    private int selectedIndex;

    public GH_ValueList()
        : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item)
    {
    }

    public override Guid ComponentGuid => new Guid("00027467-0D24-4FA7-B178-8DC0AC5F42EC");

    public GH_ValueListMode ListMode { get; set; }

    public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();

    public void SelectItem(int index) => selectedIndex = index;

    protected override IGH_Goo InstantiateT() => new GH_ObjectWrapper();

    internal override void CollectVolatileData_Custom()
    {
        if (selectedIndex >= 0 && selectedIndex < ListItems.Count)
        {
            AddVolatileData(new GH_Path(0), ListItems[selectedIndex].Value);
        }
    }
}

public class GH_ValueListItem
{
    public GH_ValueListItem(string name, string expression)
    {
        Name = name;
        Expression = expression;
    }

    public string Name { get; }

    public string Expression { get; }

    internal IGH_Goo Value
    {
        get
        {
            // Only a quoted string, an integer, a number or true/false is parsed, and anything
            // else comes back as text. Grasshopper instead evaluates the expression, so "2+3"
            // gives 5 there but the text 2+3 here.
            var text = Expression.Trim();
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
            {
                return new GH_String(text.Substring(1, text.Length - 2));
            }

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            {
                return new GH_Integer(integer);
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return new GH_Number(number);
            }

            return bool.TryParse(text, out var boolean) ? new GH_Boolean(boolean) : new GH_String(text);
        }
    }
}
