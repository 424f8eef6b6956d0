/*
 * A serializable command that splits one wall of a terminal at a stored position, found by
 * terminal and wall index.
 */
using System;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Terminal.Commands
{
    [Serializable]
    public class SplitWallCommand : ICommand
    {
        int terminalIndex;
        int wallIndex;
        SerializableVector3 splitPosition;

        [NonSerialized]
        private Builders.Terminals.TerminalBuilder m_builder;
        public SplitWallCommand(int terminalIndex, int wallIndex, SerializableVector3 splitPosition)
        {
            this.terminalIndex = terminalIndex;
            this.wallIndex = wallIndex;
            this.splitPosition = splitPosition;
            RecheckManagers();
        }
        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            reason = CommandBlocker.NoBlockers;
            // Always allowed; the indices are not checked until Execute.
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();

            var t = m_builder.terminals[terminalIndex];
            // The wall entry is cast to Wall, so any other wall type throws here.
            var wall = t.walls[wallIndex];
            // Both out results of SplitWall are discarded.
            t.SplitWall((Wall)wall, splitPosition, out _, out _);
            SoundManager.mainAudio.PlaySound("Play_Place_Road");
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
        
        void RecheckManagers()
        {
            if (m_builder == null)
            {
                // Resolved lazily, as the builder is not serialized.
                m_builder = DependencyResolver.Get<Builders.Terminals.TerminalBuilder>();
            }
        }
    }
}
