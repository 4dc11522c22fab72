// Does Grasshopper's part for one small NorraZo definition: loads the plug-in, wires its components in a
// Grasshopper document (the Rhino/Grasshopper stand-in in stubs/), solves it and prints what it computed.
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Grasshopper.Components;
using Rhino;
using Rhino.Geometry;

// Runs the NorraZo components headless, with no user interface. It first creates the plug-in
// assembly's info and priority objects and calls PriorityLoad. It then sets a millimetre Rhino
// document and builds a Grasshopper document. In that document, constant generic parameters feed
// the component inputs, and motion, I/O, sleep and robot outputs are wired into a program
// component. After one solve, the program output fans out into code, simulation and upload
// components, and their outputs are printed. Any Error-level runtime message on an active object
// goes to stderr and makes the exit code 1. The first argument, if given, replaces the default
// robot address.
var robotAddress = args.Length > 0 ? args[0] : "127.0.0.1";

// Grasshopper loads the plug-in assembly: its GH_AssemblyInfo, then its GH_AssemblyPriority.
var plugin = typeof(LoadRobotComponent).Assembly;
// Single throws unless the plug-in assembly holds exactly one type assignable to GH_AssemblyInfo,
// and the next line has the same rule for GH_AssemblyPriority. CreateInstance also needs a public
// parameterless constructor on each.
var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetTypes().Single(type => typeof(GH_AssemblyInfo).IsAssignableFrom(type)))!;
var priority = (GH_AssemblyPriority)Activator.CreateInstance(plugin.GetTypes().Single(type => typeof(GH_AssemblyPriority).IsAssignableFrom(type)))!;
// PriorityLoad is called before any component below is constructed.
priority.PriorityLoad();
Console.WriteLine($"Loaded {info.Name} {info.Version}");

// The active document is set, in millimetres, before the solve. Target coordinates below are read
// in these model units.
RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Millimeters };
var document = new GH_Document();

// Registers the object without asking for an update and returns it, so creation and registration
// fit in one expression.
T Add<T>(T documentObject) where T : IGH_DocumentObject
{
    document.AddObject(documentObject, false);
    return documentObject;
}

// Feeds constants into an input. It adds a new generic parameter whose persistent data, all in
// branch {0}, becomes that input's source. Several values form one list, as with the six joint
// values below.
void Set(GH_Component component, int input, params object[] values)
{
    var source = Add(new Param_GenericObject());
    source.SetPersistentData(values);
    component.Params.Input[input].AddSource(source);
}

// An input may take several sources, which are collected in the order they were added. Program
// input 0 therefore receives the three targets first, then the digital output, then the sleep.
void Wire(GH_Component from, int output, GH_Component to, int input) => to.Params.Input[input].AddSource(from.Params.Output[output]);

// All targets share one orientation: x axis along world X and y axis along world -Y. Their normal,
// X × (-Y), therefore points along world -Z.
Plane Target(double x, double y, double z) => new(new Point3d(x, y, z), new Vector3d(1, 0, 0), new Vector3d(0, -1, 0));

var robot = Add(new LoadRobotComponent());
Set(robot, 0, "ur5e");

var start = Add(new JointMotionComponent());
Set(start, 0, 0.0, -1.5708, 1.5708, -1.5708, -1.5708, 0.0);

var targets = Add(new CartesianMotionComponent());
Set(targets, 0, Target(-450, -150, 400), Target(-450, 150, 400), Target(-350, 150, 300));

var output = Add(new SetDigitalOutComponent());
Set(output, 0, 2);
Set(output, 1, true);

var sleep = Add(new SleepComponent());
Set(sleep, 0, 0.5);

var program = Add(new CreateProgramComponent());
Wire(targets, 0, program, 0);
Wire(output, 0, program, 0);
Wire(sleep, 0, program, 0);
Wire(robot, 0, program, 1);
Set(program, 2, "Example");
Wire(start, 0, program, 3);

var code = Add(new CreateCodeComponent());
Wire(program, 0, code, 0);

var simulation = Add(new ProgramSimulationComponent());
Wire(program, 0, simulation, 0);
Set(simulation, 1, 0.5);

var upload = Add(new DirectUploadComponent());
Set(upload, 0, robotAddress);
Wire(program, 0, upload, 1);
Set(upload, 2, true);

// Solves once without expiring everything first. The document computes each expired object after
// the objects feeding its inputs, so the order objects were added in does not fix the evaluation
// order.
document.NewSolution(false);

// Flattens every branch of one output's volatile data and unwraps each goo with ScriptVariable
// into a plain value.
List<object> Values(GH_Component component, int index) =>
    component.Params.Output[index].VolatileData.AllData(true).Select(goo => goo.ScriptVariable()).ToList();

Console.WriteLine("URScript:");
foreach (var line in Values(code, 0))
    Console.WriteLine("  " + line);
// Cast<double> throws if the simulation output holds anything other than doubles. Values print
// with at most four decimals.
Console.WriteLine("Simulated joints at 0.5: " + string.Join(", ", Values(simulation, 0).Cast<double>().Select(value => value.ToString("0.####"))));
// Both upload outputs are joined without separators and printed after the address.
Console.WriteLine($"Upload to {robotAddress}: {string.Join("", Values(upload, 0))} {string.Join("", Values(upload, 1))}");

// Only Error-level messages count, each labelled with its component's name. Warnings and remarks
// never change the exit code.
var errors = document.Objects.OfType<GH_ActiveObject>()
    .SelectMany(component => component.RuntimeMessages(GH_RuntimeMessageLevel.Error).Select(message => $"{component.Name}: {message}"))
    .ToList();
foreach (var error in errors)
    Console.Error.WriteLine("Error in " + error);
return errors.Count == 0 ? 0 : 1;
