/*
 * Describes why a command cannot run, as a numeric reason code with readable text.
 */
using System;

namespace DrateLix.Commands
{
    public class CommandBlocker
    {
        public enum Reason
        {
            None = 0,

            ObjectNotFound,

            NotEnoughResources,

            PlaceIsOccupied,

            Inactive,

            WrongState
        }

        /// <summary>
        /// Stored as an int, so the int constructor can carry codes outside the Reason enum.
        /// </summary>
        public int reasonId;
        public string description;

        public CommandBlocker(Reason reasonId, string description)
        {
            this.reasonId = (int)reasonId;
            this.description = description;
        }

        public CommandBlocker(int reasonId, string description)
        {
            this.reasonId = reasonId;
            this.description = description;
        }

        /// <summary>
        /// Returns only the text, which is how blockers appear in error logs.
        /// </summary>
        public override string ToString()
        {
            return description;
        }

        /// <summary>
        /// These are single shared instances with public fields, so changing a field on one changes
        /// it for every user.
        /// </summary>
        static public CommandBlocker NoBlockers { get; } = new CommandBlocker(Reason.None, "Way is clear. Command can be executed");
        static public CommandBlocker ObjectNotFound { get; } = new CommandBlocker(Reason.ObjectNotFound, "Object not found");

    }
}
