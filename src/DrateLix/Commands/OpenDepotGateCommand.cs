/*
 * A replayable command that opens or closes one gate of a depot by setting an Animator bool on the
 * depot's actor.
 */
using System;
using UnityEngine;
using DrateLix.Time;

namespace DrateLix.Commands
{
    [Serializable]
    public class OpenDepotGateCommand : ICommand
    {
        private ulong m_depotId;
        private bool m_open;
        private int m_gateIndex;

        public OpenDepotGateCommand(ulong depotId, bool open, int gateIndex)
        {
            m_depotId = depotId;
            m_open = open;
            m_gateIndex = gateIndex;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            // Never blocks.
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            // The id is translated through the board at run time, so a replay reaches the depot as
            // re-created in this session.
            Animator animator = ActorsManager.Get(commandBoard.GetUpdatedEntityId(m_depotId)).GetComponent<Animator>();
            // The parameter name is built from the index: index 2 sets "DoorOpen2".
            animator.SetBool("DoorOpen" + m_gateIndex, m_open);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            // Stores the translated id permanently, so later runs use the current depot id.
            m_depotId = commandBoard.GetUpdatedEntityId(m_depotId);
        }
    }
}
