/*
 * Snapshots a Grasshopper data tree into a new persistent parameter that it adds next to itself on
 * the canvas, each time the boolean input changes from false to true. On each capture,
 * SolveInstance calls CaptureData, which uses PrepareCapture to build a typed parameter and a deep
 * copy of the tree. It then adds the parameter to the document with an undo record and updates the
 * count, name and last tree. Every solve outputs that stored state, not the live input. Write and
 * Read persist the state and compare saved and restored item counts to detect items lost in
 * serialization. Read also maps the Capture Plane names and the LastPlanes and LastPlane archive
 * entries onto the data-tree layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;
using RhinoPlane = Rhino.Geometry.Plane;
using RhinoPoint = Rhino.Geometry.Point3d;
using RhinoVector = Rhino.Geometry.Vector3d;

namespace NorraZo.Grasshopper.Components
{
    public sealed class CaptureDataComponent : GH_Component
    {
        /// <summary>
        /// Number of successful captures. The next parameter's index is captureCount + 1, and the
        /// value before incrementing picks the canvas slot for the new parameter.
        /// </summary>
        private int captureCount;
        /// <summary>
        /// Button state seen on the previous solve, used to find the false-to-true edge. Read sets
        /// it to true, so a button that is already true when the file opens does not trigger a
        /// capture.
        /// </summary>
        private bool wasPressed;
        /// <summary>
        /// Deep copy of the most recent capture, owned by this component and written to the first
        /// output on every solve.
        /// </summary>
        private GH_Structure<IGH_Goo> lastData = new GH_Structure<IGH_Goo>();
        private string lastCaptureName = string.Empty;
        /// <summary>
        /// Space-joined warnings from the last Write or Read. It is reissued on every solve until a
        /// successful capture clears it.
        /// </summary>
        private string archiveWarning = string.Empty;

        public CaptureDataComponent()
            : base("Capture Data", "CaptureData", "Captures a complete data tree into a new persistent parameter when the button is pressed.", "SelteTor", " Util")
        {
        }

        /// <summary>
        /// Grasshopper matches saved components to this class by this GUID, so changing it stops
        /// existing documents from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F6AD14AA-2F2C-43D9-945F-37568B08C0C9");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "Data tree to capture, preserving all paths and items.", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Button", "B", "Debounced capture button.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Last Data", "D", "Most recently captured data tree, preserving its paths.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Count", "C", "Number of capture actions by this component instance.", GH_ParamAccess.item);
            pManager.AddTextParameter("Last Capture", "L", "Name assigned to the last captured parameter.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var pressed = false;
            // If the button value cannot be read, the solve ends here and no outputs are set, not
            // even the stored last capture.
            if (!da.GetData(1, ref pressed))
            {
                return;
            }

            // Captures only on a rising edge. For the sequence false, true, true, false, true,
            // captures happen on the second and fifth solves only.
            var shouldCapture = pressed && !wasPressed;
            wasPressed = pressed;

            GH_Structure<IGH_Goo> data;
            // The tree is fetched on every solve, but it is used only when a rising edge occurred.
            if (da.GetDataTree(0, out data) && shouldCapture)
            {
                // An empty tree gives a warning and leaves the count, name and stored tree
                // unchanged.
                if (data.DataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The data tree must contain at least one item.");
                }
                else
                {
                    CaptureData(data);
                }
            }

            // The archive warning is added again here because runtime messages do not survive into
            // a new solution.
            if (archiveWarning.Length > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, archiveWarning);
            }

            // Outputs show the last captured snapshot, so they stay the same between presses even
            // when the input changes.
            da.SetDataTree(0, lastData);
            da.SetData(1, captureCount);
            da.SetData(2, lastCaptureName);
        }

        protected override global::System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Capture Plane_24x24.png", "CaP");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("CaptureCount", captureCount);
            writer.SetString("LastCaptureName", lastCaptureName);
            // Counts only non-null items, because AllData(true) skips nulls. The saved count lets
            // Read detect items that were not restored.
            var liveItemCount = lastData.AllData(true).Count();
            writer.SetInt32("LastDataNonNullCount", liveItemCount);
            var chunk = writer.CreateChunk("LastData");
            var warnings = new List<string>();
            var dataWritten = false;
            try
            {
                // The tree writes into its own chunk. A false return marks the save as incomplete
                // but does not stop the count check below.
                dataWritten = lastData.Write(chunk);
                if (!dataWritten)
                {
                    warnings.Add("The captured data tree could not be saved completely.");
                }

                var savedItemCount = ArchivedItemCount(chunk);
                // Compares the live count with the Item chunks actually written. For example, 10
                // live items and 8 Item chunks produce the message "Could not save 2 of 10".
                var missingItemCount = liveItemCount - savedItemCount;
                if (missingItemCount > 0)
                {
                    warnings.Add($"Could not save {missingItemCount} of {liveItemCount} captured item(s). Their data types may not support serialization.");
                }
            }
            catch (Exception exception)
            {
                warnings.Add("Could not save captured data: " + exception.Message);
            }

            ReportArchiveWarnings(writer, warnings);
            // Any warning makes the save report failure, even though the base state and the
            // partial tree have already been written.
            return base.Write(writer) && dataWritten && warnings.Count == 0;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The base read runs first so the restored parameters exist before their names and
            // access modes are adjusted below.
            var result = base.Read(reader);
            if (Name == "Capture Plane")
            {
                Name = "Capture Data";
            }

            if (NickName == "CapturePlane")
            {
                NickName = "CaptureData";
            }

            if (Params.Input[0].Name == "Plane")
            {
                Params.Input[0].Name = "Data";
            }

            if (Params.Input[0].NickName == "P")
            {
                Params.Input[0].NickName = "D";
            }

            if (Params.Output[0].Name == "Last Plane" || Params.Output[0].Name == "Last Planes")
            {
                Params.Output[0].Name = "Last Data";
            }

            if (Params.Output[0].NickName == "P")
            {
                Params.Output[0].NickName = "D";
            }

            // Forces tree access on both data parameters whatever the archive held, so whole trees
            // flow through without item-wise iteration.
            Params.Input[0].Access = GH_ParamAccess.tree;
            Params.Output[0].Access = GH_ParamAccess.tree;

            // Each value is read only if present, so a missing entry leaves the field at its
            // default.
            if (reader.ItemExists("CaptureCount"))
            {
                captureCount = reader.GetInt32("CaptureCount");
            }

            if (reader.ItemExists("LastCaptureName"))
            {
                lastCaptureName = reader.GetString("LastCaptureName");
            }

            // Starts from an empty tree so a failed or missing archive never leaves stale data
            // from before the read.
            lastData = new GH_Structure<IGH_Goo>();
            var warnings = new List<string>();
            var dataRead = true;
            var archivedItemCount = 0;
            try
            {
                if (reader.ChunkExists("LastData"))
                {
                    var dataChunk = reader.FindChunk("LastData");
                    // Prefers the non-null count stored by Write and falls back to counting Item
                    // chunks when that value is absent.
                    archivedItemCount = reader.ItemExists("LastDataNonNullCount")
                        ? reader.GetInt32("LastDataNonNullCount")
                        : ArchivedItemCount(dataChunk);
                    dataRead = lastData.Read(dataChunk);
                }
                else if (reader.ChunkExists("LastPlanes"))
                {
                    var planeChunk = reader.FindChunk("LastPlanes");
                    archivedItemCount = ArchivedItemCount(planeChunk);
                    var planes = new GH_Structure<GH_Plane>();
                    dataRead = planes.Read(planeChunk);
                    for (var path = 0; path < planes.PathCount; path++)
                    {
                        lastData.EnsurePath(planes.Paths[path]);
                        lastData.AppendRange(planes.Branches[path], planes.Paths[path]);
                    }
                }
                else if (reader.ItemExists("LastPlane"))
                {
                    archivedItemCount = 1;
                    lastData.Append(new GH_Plane(ToRhinoPlane(reader.GetPlane("LastPlane"))), new GH_Path(0));
                }
                else if (reader.ItemExists("LastDataNonNullCount") && reader.GetInt32("LastDataNonNullCount") > 0)
                {
                    dataRead = false;
                    warnings.Add("The saved capture data is missing from the document.");
                }

                if (!dataRead)
                {
                    warnings.Add("The captured data tree could not be loaded completely.");
                }

                var restoredItemCount = lastData.AllData(true).Count();
                // For example, 5 archived items and 3 restored non-null items produce the message
                // "Could not restore 2 of 5".
                var missingItemCount = archivedItemCount - restoredItemCount;
                if (missingItemCount > 0)
                {
                    warnings.Add($"Could not restore {missingItemCount} of {archivedItemCount} captured item(s). Check that the required plug-ins are installed and the data types support serialization.");
                }
            }
            catch (Exception exception)
            {
                dataRead = false;
                warnings.Add("Could not load captured data: " + exception.Message);
            }

            ReportArchiveWarnings(reader, warnings);
            // Shows the restored capture name under the component.
            Message = lastCaptureName;
            wasPressed = true;
            return result && dataRead && warnings.Count == 0;
        }

        private void ReportArchiveWarnings(GH_IO.Serialization.GH_IChunk chunk, List<string> warnings)
        {
            // Always overwrites archiveWarning, so a clean Write or Read clears an earlier
            // warning. The joined text goes both to the archive messages and to the component.
            archiveWarning = string.Join(" ", warnings);
            if (archiveWarning.Length == 0)
            {
                return;
            }

            chunk.AddMessage(archiveWarning, GH_Message_Type.warning);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, archiveWarning);
        }

        /// <summary>
        /// Counts Item chunks inside the Branch chunks directly under the given chunk. This matches
        /// the layout the shown code expects a written tree to have, and anything else counts as
        /// zero.
        /// </summary>
        private static int ArchivedItemCount(GH_IO.Serialization.GH_IChunk chunk)
        {
            return chunk.Chunks
                .Where(branch => branch.Name == "Branch")
                .Sum(branch => branch.Chunks.Count(item => item.Name == "Item"));
        }

        /// <summary>
        /// Nothing changes on the component until the parameter is added to the document, so a
        /// failure in preparation leaves the count and last data untouched.
        /// </summary>
        private void CaptureData(GH_Structure<IGH_Goo> data)
        {
            var document = OnPingDocument();
            if (document == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Capture Data must be placed on a Grasshopper document before it can create parameters.");
                return;
            }

            IGH_Param capture;
            GH_Structure<IGH_Goo> copy;
            try
            {
                (capture, copy) = PrepareCapture(
                    data,
                    captureCount + 1,
                    Params.Input[0].Sources.Select(source => source.Name));

                capture.CreateAttributes();
                if (Attributes != null && capture.Attributes != null)
                {
                    // Uses the count before it is incremented, so the first capture gets slot 0.
                    capture.Attributes.Pivot = CapturePivot(Attributes.Pivot, captureCount);
                }
            }
            catch (Exception exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not prepare capture: " + exception.Message);
                return;
            }

            // The parameter is added before the undo event is recorded, so undo removes this
            // parameter from the document.
            document.AddObject(capture, false, int.MaxValue);
            document.UndoUtil.RecordAddObjectEvent("Capture Data", capture);
            // State is updated only after the parameter is on the document, so Count matches the
            // number of parameters created.
            captureCount++;
            lastData = copy;
            archiveWarning = string.Empty;
            lastCaptureName = capture.Name;
            Message = lastCaptureName;
        }

        /// <summary>
        /// Lays captures out in stacks of 10, moving one column to the right after each stack.
        /// Index 0 gives (X+95, Y), index 9 gives (X+95, Y+216) and index 10 gives (X+355, Y).
        /// </summary>
        private static PointF CapturePivot(PointF pivot, int captureIndex)
        {
            const int columns = 10;
            const float columnWidth = 260f;
            const float rowHeight = 24f;
            const float horizontalOffset = 95f;
            var column = captureIndex / columns;
            var row = captureIndex % columns;
            return new PointF(pivot.X + horizontalOffset + column * columnWidth, pivot.Y + row * rowHeight);
        }

        private static (IGH_Param Param, GH_Structure<IGH_Goo> Data) PrepareCapture(GH_Structure<IGH_Goo> data, int index, IEnumerable<string> sourceNames)
        {
            // The parameter and the output copy each get their own duplicates, so editing one does
            // not affect the other or the source.
            var parameter = CreateCapturedParameter(data, index, sourceNames);
            var copy = CopyDataTree<IGH_Goo>(data);
            return (parameter, copy);
        }

        private static IGH_Param CreateCapturedParameter(GH_Structure<IGH_Goo> data, int index, IEnumerable<string> sourceNames)
        {
            // The timestamp uses local time in the form yyyyMMdd_HHmmss. Invariant culture keeps
            // the digits the same on every machine.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // Blank source names are dropped and the rest are trimmed and de-duplicated. Sources
            // "A", " B " and "A" give "A + B", so the name starts with "A + B_data_003_" for index
            // 3.
            var source = string.Join(" + ", sourceNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct());
            var sourcePrefix = source.Length == 0 ? string.Empty : source + "_";
            var name = string.Format(CultureInfo.InvariantCulture, "{0}data_{1:000}_{2}", sourcePrefix, index, timestamp);
            // Collects exact runtime types of the non-null items. A typed parameter is chosen only
            // when there is exactly one type, so mixed trees and subclasses of the listed goo
            // types get a generic parameter.
            var itemTypes = data.AllData(true).Select(item => item.GetType()).Distinct().ToArray();
            var itemType = itemTypes.Length == 1 ? itemTypes[0] : null;

            IGH_Param parameter;
            if (itemType == typeof(GH_Plane))
            {
                parameter = CreateTypedParameter(new Param_Plane(), data);
            }
            else if (itemType == typeof(GH_Number))
            {
                parameter = CreateTypedParameter(new Param_Number(), data);
            }
            else if (itemType == typeof(GH_Integer))
            {
                parameter = CreateTypedParameter(new Param_Integer(), data);
            }
            else if (itemType == typeof(GH_Boolean))
            {
                parameter = CreateTypedParameter(new Param_Boolean(), data);
            }
            else if (itemType == typeof(GH_String))
            {
                parameter = CreateTypedParameter(new Param_String(), data);
            }
            else if (itemType == typeof(GH_Point))
            {
                parameter = CreateTypedParameter(new Param_Point(), data);
            }
            else if (itemType == typeof(GH_Vector))
            {
                parameter = CreateTypedParameter(new Param_Vector(), data);
            }
            else if (itemType == typeof(GH_Line))
            {
                parameter = CreateTypedParameter(new Param_Line(), data);
            }
            else if (itemType == typeof(GH_Curve))
            {
                parameter = CreateTypedParameter(new Param_Curve(), data);
            }
            else if (itemType == typeof(GH_Brep))
            {
                parameter = CreateTypedParameter(new Param_Brep(), data);
            }
            else if (itemType == typeof(GH_Mesh))
            {
                parameter = CreateTypedParameter(new Param_Mesh(), data);
            }
            else if (itemType == typeof(GH_Surface))
            {
                parameter = CreateTypedParameter(new Param_Surface(), data);
            }
            else if (itemType == typeof(GH_Box))
            {
                parameter = CreateTypedParameter(new Param_Box(), data);
            }
            else if (itemType == typeof(GH_Rectangle))
            {
                parameter = CreateTypedParameter(new Param_Rectangle(), data);
            }
            else if (itemType == typeof(GH_Circle))
            {
                parameter = CreateTypedParameter(new Param_Circle(), data);
            }
            else if (itemType == typeof(GH_Arc))
            {
                parameter = CreateTypedParameter(new Param_Arc(), data);
            }
            else if (itemType == typeof(GH_Transform))
            {
                parameter = CreateTypedParameter(new Param_Transform(), data);
            }
            else if (itemType == typeof(GH_Colour))
            {
                parameter = CreateTypedParameter(new Param_Colour(), data);
            }
            else if (itemType == typeof(GH_Interval))
            {
                parameter = CreateTypedParameter(new Param_Interval(), data);
            }
            else if (itemType == typeof(CommandGoo))
            {
                parameter = CreateTypedParameter(new Param_Command(), data);
            }
            else if (itemType == typeof(MotionCommandGoo))
            {
                parameter = CreateTypedParameter(new Param_MotionCommand(), data);
            }
            else if (itemType == typeof(ProgramUploadOptionsGoo))
            {
                parameter = CreateTypedParameter(new Param_ProgramUploadOptions(), data);
            }
            else if (itemType == typeof(SpeedGoo))
            {
                parameter = CreateTypedParameter(new Param_Speed(), data);
            }
            else if (itemType == typeof(ToolGoo))
            {
                parameter = CreateTypedParameter(new Param_Tool(), data);
            }
            else if (itemType == typeof(IoStateGoo))
            {
                parameter = CreateTypedParameter(new Param_IoState(), data);
            }
            else
            {
                parameter = CreateTypedParameter(new Param_GenericObject(), data);
            }

            // The same generated name is used for Name and NickName, and IconDisplayMode.name
            // makes the canvas show that text.
            parameter.Name = name;
            parameter.NickName = name;
            parameter.Description = "Captured data tree with original paths and item order.";
            parameter.IconDisplayMode = GH_IconDisplayMode.name;
            return parameter;
        }

        /// <summary>
        /// T matches the single item type chosen above, so the casts in CopyDataTree succeed for
        /// every non-null item.
        /// </summary>
        private static IGH_Param CreateTypedParameter<T>(GH_PersistentParam<T> parameter, GH_Structure<IGH_Goo> data) where T : class, IGH_Goo
        {
            parameter.SetPersistentData(CopyDataTree<T>(data));
            return parameter;
        }

        /// <summary>
        /// Rebuilds the tree path by path with EnsurePath, so empty branches survive. Null items
        /// are kept as null entries, so item positions stay the same.
        /// </summary>
        private static GH_Structure<T> CopyDataTree<T>(GH_Structure<IGH_Goo> data) where T : class, IGH_Goo
        {
            var copy = new GH_Structure<T>();
            for (var path = 0; path < data.PathCount; path++)
            {
                copy.EnsurePath(data.Paths[path]);
                foreach (var item in data.Branches[path])
                {
                    var duplicate = item == null ? null : item.Duplicate();
                    // An item whose Duplicate returns null throws here, and CaptureData reports
                    // the exception as an error without creating a parameter.
                    if (item != null && duplicate == null)
                    {
                        throw new InvalidOperationException($"Could not copy captured item of type {item.TypeName} at {data.Paths[path]}.");
                    }

                    copy.Append((T)duplicate, data.Paths[path]);
                }
            }

            return copy;
        }

        /// <summary>
        /// Builds a Rhino plane from the stored origin and the two axis vectors, one component at a
        /// time.
        /// </summary>
        private static RhinoPlane ToRhinoPlane(GH_IO.Types.GH_Plane plane)
        {
            return new RhinoPlane(
                new RhinoPoint(plane.Origin.x, plane.Origin.y, plane.Origin.z),
                new RhinoVector(plane.XAxis.x, plane.XAxis.y, plane.XAxis.z),
                new RhinoVector(plane.YAxis.x, plane.YAxis.y, plane.YAxis.z));
        }
    }
}
