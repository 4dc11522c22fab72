// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public abstract class GH_Component : GH_ActiveObject, IGH_Component
{
    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
        Params = new GH_ComponentParamServer(this);
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }

    public GH_ComponentParamServer Params { get; }
    public string? Message { get; set; }
    public bool Hidden { get; set; }
    /// <summary>
    /// This stub always returns an empty box, unlike Grasshopper, where a component's base clipping
    /// box by default bounds the preview geometry of its outputs.
    /// </summary>
    public virtual BoundingBox ClippingBox => BoundingBox.Empty;

    /// <summary>
    /// Both preview methods draw nothing in this stub, unlike Grasshopper, where a component's base
    /// implementation draws the preview geometry of its outputs.
    /// </summary>
    public virtual void DrawViewportWires(IGH_PreviewArgs args)
    {
    }

    public virtual void DrawViewportMeshes(IGH_PreviewArgs args)
    {
    }

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);

    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

    protected abstract void SolveInstance(IGH_DataAccess DA);

    protected virtual void BeforeSolveInstance()
    {
    }

    protected virtual void ExpireDownStreamObjects()
    {
        foreach (var output in Params.Output)
        {
            output.ExpireSolution(false);
        }
    }

    protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
    }

    public override void CreateAttributes() => m_attributes = new Attributes.GH_ComponentAttributes(this);

    public override void ClearData()
    {
        base.ClearData();
        foreach (var output in Params.Output)
        {
            output.ClearData();
        }
    }

    public override void ComputeData()
    {
        ClearData();
        foreach (GH_ActiveObject parameter in Params.Input.Concat(Params.Output))
        {
            parameter.Expired = false;
        }

        foreach (GH_ActiveObject input in Params.Input)
        {
            input.CollectData();
        }

        BeforeSolveInstance();
        var missing = Params.Input.FirstOrDefault(input => !input.Optional && !input.VolatileData.AllData(true).Any());
        if (missing != null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
            return;
        }

        new GH_DataAccess(this).Run(SolveInstance);
    }

    internal override void ExpireDownStream() => ExpireDownStreamObjects();

    internal virtual void OnInputSourceAdded(IGH_Param input)
    {
    }

    public override bool Write(GH_IWriter writer)
    {
        var result = base.Write(writer);
        for (var index = 0; index < Params.Input.Count; index++)
        {
            var chunk = writer.CreateChunk("param_input", index);
            chunk.SetString("TypeName", Params.Input[index].GetType().AssemblyQualifiedName);
            result &= Params.Input[index].Write(chunk);
        }

        for (var index = 0; index < Params.Output.Count; index++)
        {
            var chunk = writer.CreateChunk("param_output", index);
            chunk.SetString("TypeName", Params.Output[index].GetType().AssemblyQualifiedName);
            result &= Params.Output[index].Write(chunk);
        }

        return result;
    }

    public override bool Read(GH_IReader reader)
    {
        var result = base.Read(reader);
        if (this is IGH_VariableParameterComponent)
        {
            RestoreParameters(reader, "param_input", Params.Input, Params.RegisterInputParam);
            RestoreParameters(reader, "param_output", Params.Output, Params.RegisterOutputParam);
        }

        for (var index = 0; index < Params.Input.Count; index++)
        {
            var chunk = reader.FindChunk("param_input", index);
            result &= chunk == null || Params.Input[index].Read(chunk);
        }

        for (var index = 0; index < Params.Output.Count; index++)
        {
            var chunk = reader.FindChunk("param_output", index);
            result &= chunk == null || Params.Output[index].Read(chunk);
        }

        return result;
    }

    // The real SDK recreates the saved parameters of a variable parameter component from their type ids.
    private static void RestoreParameters(GH_IReader reader, string name, List<IGH_Param> parameters, Func<IGH_Param, int, bool> register)
    {
        for (var index = 0; reader.FindChunk(name, index) is { } chunk; index++)
        {
            var type = Type.GetType(chunk.GetString("TypeName"))!;
            if (index >= parameters.Count || parameters[index].GetType() != type)
            {
                register((IGH_Param)Activator.CreateInstance(type), index);
            }
        }
    }

    public class GH_InputParamManager
    {
        private readonly GH_Component owner;

        internal GH_InputParamManager(GH_Component owner)
        {
            this.owner = owner;
        }

        public IGH_Param this[int index] => owner.Params.Input[index];

        public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            parameter.Name = name;
            parameter.NickName = nickname;
            parameter.Description = description;
            parameter.Access = access;
            owner.Params.RegisterInputParam(parameter, owner.Params.Input.Count);
            return owner.Params.Input.Count - 1;
        }

        public int AddAngleParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) =>
            AddPersistent(new Param_Number { AngleParameter = true }, name, nickname, description, access, @default);

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
            AddPersistent(new Param_Boolean(), name, nickname, description, access, @default);

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_GenericObject(), name, nickname, description, access);

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) =>
            AddPersistent(new Param_Integer(), name, nickname, description, access, @default);

        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Mesh(), name, nickname, description, access);

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Number(), name, nickname, description, access);

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) =>
            AddPersistent(new Param_Number(), name, nickname, description, access, @default);

        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Plane(), name, nickname, description, access);

        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) =>
            AddPersistent(new Param_Plane(), name, nickname, description, access, @default);

        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) =>
            AddPersistent(new Param_Point(), name, nickname, description, access, @default);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_String(), name, nickname, description, access);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) =>
            AddPersistent(new Param_String(), name, nickname, description, access, @default);

        private int AddPersistent<T>(GH_PersistentParam<T> parameter, string name, string nickname, string description, GH_ParamAccess access, object @default)
            where T : class, Types.IGH_Goo
        {
            parameter.SetPersistentData(@default);
            return AddParameter(parameter, name, nickname, description, access);
        }
    }

    public class GH_OutputParamManager
    {
        private readonly GH_Component owner;

        internal GH_OutputParamManager(GH_Component owner)
        {
            this.owner = owner;
        }

        public IGH_Param this[int index] => owner.Params.Output[index];

        public int ParamCount => owner.Params.Output.Count;

        public void HideParameter(int index)
        {
            if (this[index] is IGH_PreviewObject preview)
            {
                preview.Hidden = true;
            }
        }

        public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            parameter.Name = name;
            parameter.NickName = nickname;
            parameter.Description = description;
            parameter.Access = access;
            owner.Params.RegisterOutputParam(parameter, owner.Params.Output.Count);
            return owner.Params.Output.Count - 1;
        }

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Boolean(), name, nickname, description, access);

        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Curve(), name, nickname, description, access);

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_GenericObject(), name, nickname, description, access);

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Integer(), name, nickname, description, access);

        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Mesh(), name, nickname, description, access);

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Number(), name, nickname, description, access);

        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Plane(), name, nickname, description, access);

        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Point(), name, nickname, description, access);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_String(), name, nickname, description, access);

        public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Transform(), name, nickname, description, access);

        public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Vector(), name, nickname, description, access);
    }
}
