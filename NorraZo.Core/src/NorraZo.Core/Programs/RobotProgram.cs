/*
 * Holds an unbaked program: the robot, the unit scale of its values, an ordered snapshot of
 * commands, and a flag for taking the starting pose from the first motion target. Because it
 * derives from Command, it can be used wherever a Command is expected.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.RobotModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Core.Programs
{
    public sealed class RobotProgram : Command
    {
        private readonly IReadOnlyList<Command> commands;

        public RobotProgram(
            RobotKinematicDefinition robot,
            IEnumerable<Command> commands,
            ProgramUnitScale unitScale,
            bool inferInitialPoseFromFirstCommand = false,
            string name = null
        )
            : base(name)
        {
            Robot = robot
                ?? throw new ArgumentNullException(nameof(robot));
            UnitScale = unitScale;
            if (commands == null)
            {
                throw new ArgumentNullException(nameof(commands));
            }

            // ToArray takes a snapshot, so later changes to the caller's sequence are not seen.
            // The list may be empty.
            this.commands = commands.ToArray();
            InferInitialPoseFromFirstCommand =
                inferInitialPoseFromFirstCommand;
        }

        public RobotKinematicDefinition Robot { get; }

        /// <summary>
        /// Unit scale of the values written in this program.
        /// </summary>
        public ProgramUnitScale UnitScale { get; }

        public IReadOnlyList<Command> Commands => commands;

        /// <summary>
        /// Uses a program's first motion target as its starting pose.
        /// </summary>
        public bool InferInitialPoseFromFirstCommand { get; }
    }
}
