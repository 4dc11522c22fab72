/*
 * Builds and bakes a robot program from a command list and a robot definition, then publishes the
 * baked program along with its IK joints, FK planes, steps, diagnostics and a timing report.
 * Inputs are converted to commands, with an optional initial joint motion placed first. The
 * current unit context is captured, and a RobotProgram is built and passed to
 * RobotProgramBaker.Build. A single profiler is shared by every stage, each wrapped in its own
 * measurement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Rhino.Runtime;
using NorraZo.Execution.Baking;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;
using NorraZo.Core.Robots;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;

namespace NorraZo.Grasshopper.Components;

/// <summary>
/// Grasshopper component that emits a robot program runtime object.
/// </summary>
public sealed class CreateProgramComponent : global::Grasshopper.Kernel.GH_Component
{
    /// <summary>
    /// Used when the Name input is missing, empty or whitespace only.
    /// </summary>
    private const string DefaultProgramName = "SelteTorGH";

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateProgramComponent"/> class.
    /// </summary>
    public CreateProgramComponent()
        : base(
            "Create Program",
            "CreateProgram",
            "Creates a robot program from a command list and robot definition.",
            "SelteTor",
            "    Program")
    {
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("AD4E3865-37C5-4A28-AB67-03F707C6DA69");

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_Command(),
            "Commands",
            "C",
            "Robot commands to include in the program.",
            global::Grasshopper.Kernel.GH_ParamAccess.list);

        pManager.AddParameter(
            new Param_Robot(),
            "Robot",
            "R",
            "Robot definition used by the program.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddTextParameter(
            "Name",
            "N",
            "Optional program name.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);
        // Parameter indexes follow registration order: 0 Commands, 1 Robot, 2 Name, 3 Initial
        // Joint Target, 4 Simulate Blends.
        pManager[2].Optional = true;

        pManager.AddParameter(
            new Param_MotionCommand(),
            "Initial Joint Target",
            "I",
            "Optional initial joint motion command prepended to the program.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);
        pManager[3].Optional = true;

        // Defaults to false, so blends are not simulated during baking unless this input says
        // otherwise.
        pManager.AddBooleanParameter(
            "Simulate Blends",
            "B",
            "Simulate blend transitions during baking. Disable for faster waypoint-to-waypoint simulation. URScript retains blend radii.",
            global::Grasshopper.Kernel.GH_ParamAccess.item,
            false);
        pManager[4].Optional = true;
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // Output indexes follow registration order and are the ones SolveInstance writes to: 0
        // Program, 1 Robot, 2 Command Count, 3 IK Joints, 4 FK Planes, 5 Profile Report, 6 Steps,
        // 7 Errors.
        pManager.AddParameter(
            new Param_Program(),
            "Program",
            "P",
            "Robot program object.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddParameter(
            new Param_Robot(),
            "Robot",
            "R",
            "Robot definition passed into the program.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        // Counts the prepended initial joint command as well, so five input commands plus an
        // initial target report 6.
        pManager.AddIntegerParameter(
            "Command Count",
            "N",
            "Number of commands in the authored program.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddTextParameter(
            "IK Joints",
            "IK",
            "Solved inverse-kinematics joint positions in program order.",
            global::Grasshopper.Kernel.GH_ParamAccess.list);

        pManager.AddPlaneParameter(
            "FK Planes",
            "FK",
            "Solved forward-kinematics TCP planes in program order.",
            global::Grasshopper.Kernel.GH_ParamAccess.list);

        pManager.AddTextParameter(
            "Profile Report",
            "Profile",
            "Profiling report for authoring and baking.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddGenericParameter(
            "Steps",
            "Steps",
            "Ordered motion and script steps in the program.",
            global::Grasshopper.Kernel.GH_ParamAccess.list);

        pManager.AddTextParameter(
            "Errors",
            "Errors",
            "Blocking bake errors that prevent export or upload.",
            global::Grasshopper.Kernel.GH_ParamAccess.list);
    }

    /// <inheritdoc />
    protected override void SolveInstance(global::Grasshopper.Kernel.IGH_DataAccess da)
    {
        OperationProfiler profiler = new();
        using (profiler.Measure("create program"))
        {
            List<object?> rawCommands = new();
            RobotDefinition? robot = null;
            string? name = null;
            object? initialJointTarget = null;
            bool simulateBlends = false;

            // When either required input cannot be read, the solve ends with no outputs and no
            // message of its own.
            if (!da.GetDataList(0, rawCommands))
            {
                return;
            }

            if (!da.GetData(1, ref robot))
            {
                return;
            }

            da.GetData(2, ref name);
            da.GetData(3, ref initialJointTarget);
            da.GetData(4, ref simulateBlends);

            // GetData can succeed yet leave a null item, so the robot is checked again here.
            if (robot is null)
            {
                AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Robot definition is required.");
                return;
            }

            // One extra slot leaves room for the optional initial joint command ahead of the input
            // commands.
            List<Command> commands = new(rawCommands.Count + 1);
            RobotProgram program;
            RobotProgramBuildResult buildResult;
            using (profiler.Measure("create program/prepare commands"))
            {
                // With no initial target, TryGet fails and nothing is prepended. A value that
                // converts to any command other than a joint motion stops the solve with an error.
                if (GrasshopperValueConversion.TryGet(initialJointTarget, out Command? initialCommand))
                {
                    if (initialCommand is not JointMotionCommand initialJointMotionCommand)
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Initial Joint Target must be a joint motion command.");
                        return;
                    }

                    commands.Add(initialJointMotionCommand);
                }

                // Stops at the first input that is not a command. The reported index counts only
                // the Commands input, so the prepended initial command is not included.
                for (int i = 0; i < rawCommands.Count; i++)
                {
                    if (!GrasshopperValueConversion.TryGet(rawCommands[i], out Command? command))
                    {
                        AddRuntimeMessage(
                            global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error,
                            $"Command input at index {i} is not a valid robot command.");
                        return;
                    }

                    commands.Add(command!);
                }
            }

            using (profiler.Measure("create program/build program"))
            {
                ProgramUnitContext unitContext;
                try
                {
                    // Capturing the unit context can throw; its message becomes an error and
                    // nothing is built.
                    unitContext = GrasshopperUnitContext.Capture();
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.Message);
                    return;
                }

                // A name such as "  Pick  " becomes "Pick".
                string programName = string.IsNullOrWhiteSpace(name) ? DefaultProgramName : name.Trim();
                program = new RobotProgram(
                    robot.Kinematics,
                    commands,
                    unitContext.Scale,
                    initialJointTarget is not null,
                    programName);
            }

            using (profiler.Measure("create program/bake"))
            {
                // The baker gets the same profiler, so any timings it records appear in the report
                // built at the end.
                buildResult = RobotProgramBaker.Build(program, profiler, simulateBlends);
            }

            using (profiler.Measure("create program/finalize outputs"))
            {
                // Warnings and blocking diagnostics become runtime messages, but the outputs are
                // still set. Blocking diagnostics are also listed on the Errors output.
                foreach (string warning in buildResult.Warnings)
                {
                    AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, warning);
                }

                foreach (string diagnostic in buildResult.BlockingDiagnostics)
                {
                    AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, diagnostic);
                }

                da.SetData(0, buildResult.BakedProgram);
                da.SetData(1, robot);
                da.SetData(2, commands.Count);
                da.SetDataList(3, buildResult.IkJointValues);
                // Each solved pose is composed with the robot's base frame and scaled from meters
                // to document units before becoming a plane. With a scale of 1000, a 0.5 m offset
                // becomes 500.
                da.SetDataList(4, buildResult.FkPoses.Select(pose => RhinoGeometryConversions.PlaneFromPose(program.Robot.BaseFrame * pose, program.UnitScale.MetersToDocumentScale)));
                da.SetDataList(6, buildResult.BakedProgram.Steps);
                da.SetDataList(7, buildResult.BlockingDiagnostics);
            }

            // The report is built after the finalize measurement has been disposed, while the
            // outer "create program" measurement is still open.
            da.SetData(5, profiler.BuildReport("Create Program Profile"));
        }
    }

    /// <inheritdoc />
    protected override Bitmap? Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Create Program_24x24.png", "CrP");

    /// <inheritdoc />
    public override global::Grasshopper.Kernel.GH_Exposure Exposure => global::Grasshopper.Kernel.GH_Exposure.primary;
}
