// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Collections;
using System.Drawing;
using GH_IO;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

/// <summary>
/// Declares the object, parameter, component, data-access, attribute and preview contracts that the
/// stub classes and GH_DataAccess implement.
/// </summary>
public interface IGH_InstanceDescription
{
    string Name { get; set; }
    string NickName { get; set; }
    string Description { get; set; }
    Guid InstanceGuid { get; }
}

public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
{
    Guid ComponentGuid { get; }
    GH_Exposure Exposure { get; }
    Bitmap? Icon_24x24 { get; }
    GH_IconDisplayMode IconDisplayMode { get; set; }
    IGH_Attributes Attributes { get; set; }
    void CreateAttributes();
    void AddedToDocument(GH_Document document);
    void RemovedFromDocument(GH_Document document);
    GH_Document? OnPingDocument();
    void ExpireSolution(bool recompute);
    void OnDisplayExpired(bool redraw);
}

public interface IGH_ActiveObject : IGH_DocumentObject
{
    bool Locked { get; set; }
    void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
    IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    void ClearData();
    void ComputeData();
}

public interface IGH_PreviewObject
{
    bool Hidden { get; set; }
    BoundingBox ClippingBox { get; }
    void DrawViewportWires(IGH_PreviewArgs args);
    void DrawViewportMeshes(IGH_PreviewArgs args);
}

public interface IGH_PreviewArgs
{
    DisplayPipeline Display { get; }
    RhinoViewport Viewport { get; }
    DisplayMaterial ShadeMaterial { get; }
    DisplayMaterial ShadeMaterial_Selected { get; }
}

public interface IGH_Param : IGH_ActiveObject
{
    GH_ParamAccess Access { get; set; }
    bool Optional { get; set; }
    IList<IGH_Param> Sources { get; }
    IList<IGH_Param> Recipients { get; }
    IGH_Structure VolatileData { get; }
    void AddSource(IGH_Param source);
}

public interface IGH_Component : IGH_ActiveObject, IGH_PreviewObject
{
    GH_ComponentParamServer Params { get; }
    string? Message { get; set; }
}

public interface IGH_DataAccess
{
    bool GetData<T>(int index, ref T destination);
    bool GetDataList<T>(int index, List<T> list);
    bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
    bool SetData(int paramIndex, object? data);
    bool SetDataList(int paramIndex, IEnumerable? data);
    bool SetDataTree(int paramIndex, IGH_Structure tree);
}

public interface IGH_VariableParameterComponent
{
    bool CanInsertParameter(GH_ParameterSide side, int index);
    bool CanRemoveParameter(GH_ParameterSide side, int index);
    IGH_Param? CreateParameter(GH_ParameterSide side, int index);
    bool DestroyParameter(GH_ParameterSide side, int index);
    void VariableParameterMaintenance();
}

public interface IGH_Attributes
{
    PointF Pivot { get; set; }
    RectangleF Bounds { get; set; }
    bool Selected { get; set; }
    bool HasInputGrip { get; }
    bool HasOutputGrip { get; }
    PointF InputGrip { get; }
    void AppendToAttributeTree(List<IGH_Attributes> attributes);
    void PerformLayout();
    void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
    GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
    GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
    GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
}
