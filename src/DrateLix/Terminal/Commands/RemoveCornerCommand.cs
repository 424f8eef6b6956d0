/*
 * A serializable command that removes one corner of a terminal, found by terminal and corner
 * index. It merges the side walls around the corner and then refreshes the terminal.
 */
using System;
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Terminal.Commands
{
    [Serializable]
    public class RemoveCornerCommand : ICommand
    {
        int terminalIndex;
        int cornerIndex;
        [NonSerialized]
        private Builders.Terminals.TerminalBuilder m_builder;
        public RemoveCornerCommand(int terminalIndex , int cornerIndex)
        {
            this.terminalIndex = terminalIndex;
            this.cornerIndex = cornerIndex;
            RecheckManagers();
        }
        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();
            
            var corner = m_builder.terminals[terminalIndex].corners[cornerIndex];
            // The corner's own terminal is used for both the removal and the refresh.
            corner.terminal.RemoveCornerAndUnionSideWalls(corner);
            // The refresh follows the removal, so it runs on the merged walls.
            corner.terminal.UpdateAll();
            
            SoundManager.mainAudio.PlaySound("Play_Place_Road");
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
        
        void RecheckManagers()
        {
            if (m_builder == null)
            {
                // Resolved lazily, since the builder is not serialized.
                m_builder = DependencyResolver.Get<Builders.Terminals.TerminalBuilder>();
            }
        }
    }
}
