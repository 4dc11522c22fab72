// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
namespace Grasshopper.GUI.Base;

public class GH_SliderBase
{
    public decimal Minimum { get; set; }
    public decimal Maximum { get; set; }
    public decimal Value { get; set; }
}
