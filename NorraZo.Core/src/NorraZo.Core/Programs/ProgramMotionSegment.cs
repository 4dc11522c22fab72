/*
 * Records one baked piece of motion for a command: its joint and pose endpoints, interpolation
 * kind, active tool, optional arc, waypoint and blend vectors, blend distance, weight, start and
 * end solution indices, sampled joint path and normalized span. The constructor checks the names
 * and the six-joint arrays. It then clones every array it receives, so later changes to the
 * caller's arrays do not reach the segment.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;

namespace NorraZo.Core.Programs
{
    public sealed class ProgramMotionSegment
    {
        public ProgramMotionSegment(
            int commandIndex,
            int segmentIndex,
            string commandName,
            string commandType,
            ProgramMotionInterpolation interpolation,
            double[] startJoints,
            double[] endJoints,
            Pose startPose,
            Pose endPose,
            ToolKinematicState activeTool,
            bool usesJointSpaceMotion,
            CircularArc? arc,
            double[] waypointJoints,
            double[] entryJointVector,
            double[] exitJointVector,
            double blendDistance,
            double weight,
            int? startSolutionIndex,
            int? endSolutionIndex,
            SampledJointPath jointPath,
            double normalizedStart,
            double normalizedEnd)
        {
            // Trim().Length == 0 rejects empty and whitespace-only names as well as null.
            if (commandName == null || commandName.Trim().Length == 0)
                throw new ArgumentException("Command name is required.", nameof(commandName));
            if (commandType == null || commandType.Trim().Length == 0)
                throw new ArgumentException("Command type is required.", nameof(commandType));
            if (startJoints == null) throw new ArgumentNullException(nameof(startJoints));
            if (endJoints == null) throw new ArgumentNullException(nameof(endJoints));
            if (startJoints.Length != 6)
                throw new ArgumentException("Start joints must contain exactly 6 values.", nameof(startJoints));
            if (endJoints.Length != 6)
                throw new ArgumentException("End joints must contain exactly 6 values.", nameof(endJoints));
            // Waypoint, entry and exit arrays are optional. Null passes, but a non-null array must
            // hold exactly six values.
            if (waypointJoints != null && waypointJoints.Length != 6)
                throw new ArgumentException(
                    "Waypoint joints must contain exactly 6 values.",
                    nameof(waypointJoints)
                );
            if (entryJointVector != null && entryJointVector.Length != 6)
                throw new ArgumentException(
                    "Entry joint vector must contain exactly 6 values.",
                    nameof(entryJointVector)
                );
            if (exitJointVector != null && exitJointVector.Length != 6)
                throw new ArgumentException(
                    "Exit joint vector must contain exactly 6 values.",
                    nameof(exitJointVector)
                );

            CommandIndex = commandIndex;
            SegmentIndex = segmentIndex;
            CommandName = commandName;
            CommandType = commandType;
            Interpolation = interpolation;
            // Clone makes a shallow copy, which for a double array copies every value.
            StartJoints = (double[])startJoints.Clone();
            EndJoints = (double[])endJoints.Clone();
            StartPose = startPose;
            EndPose = endPose;
            ActiveTool = activeTool;
            UsesJointSpaceMotion = usesJointSpaceMotion;
            Arc = arc;
            // Null optional arrays stay null rather than becoming empty arrays, so readers must
            // check for null.
            WaypointJoints = waypointJoints == null ? null : (double[])waypointJoints.Clone();
            EntryJointVector = entryJointVector == null ? null : (double[])entryJointVector.Clone();
            ExitJointVector = exitJointVector == null ? null : (double[])exitJointVector.Clone();
            // BlendDistance, Weight, the solution indices, JointPath and the normalized span are
            // stored without any range or null checks.
            BlendDistance = blendDistance;
            Weight = weight;
            StartSolutionIndex = startSolutionIndex;
            EndSolutionIndex = endSolutionIndex;
            // JointPath is kept by reference and is not cloned like the arrays.
            JointPath = jointPath;
            NormalizedStart = normalizedStart;
            NormalizedEnd = normalizedEnd;
        }

        public int CommandIndex { get; }
        public int SegmentIndex { get; }
        public string CommandName { get; }
        public string CommandType { get; }
        public ProgramMotionInterpolation Interpolation { get; }
        /// <summary>
        /// These getters return the stored clones themselves, so a caller that receives one of
        /// these arrays shares it with the segment.
        /// </summary>
        public double[] StartJoints { get; }
        public double[] EndJoints { get; }
        public Pose StartPose { get; }
        public Pose EndPose { get; }
        public ToolKinematicState ActiveTool { get; }
        public bool UsesJointSpaceMotion { get; }
        /// <summary>
        /// Arc is a nullable value, and null means the segment carries no arc.
        /// </summary>
        public CircularArc? Arc { get; }
        public double[] WaypointJoints { get; }
        public double[] EntryJointVector { get; }
        public double[] ExitJointVector { get; }
        public double BlendDistance { get; }
        public double Weight { get; }
        public int? StartSolutionIndex { get; }
        public int? EndSolutionIndex { get; }
        public SampledJointPath JointPath { get; }

        [Obsolete("Use JointPath. It represents every baked path, not only linear segments.")]
        public SampledJointPath LinearJointSequence => JointPath;
        /// <summary>
        /// NormalizedStart and NormalizedEnd are not checked against each other or against zero and
        /// one here.
        /// </summary>
        public double NormalizedStart { get; }
        public double NormalizedEnd { get; }
    }
}
