/*
 * Changes the schedule mode of an airliner parking ramp. The ramp id goes through the command
 * board's GetUpdatedEntityId, and the actor must be an AirlinerParking. CanBeDone blocks when the
 * ramp is missing or already in the requested mode, so a change that would do nothing is rejected.
 * Execute returns quietly if the ramp has disappeared; otherwise it sets the mode and updates
 * contracts.
 */
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class ChangeRampModeCommand : ICommand
    {
        private ulong m_rampId;
        /// <summary>
        /// The target mode is fixed at construction; UpdateData remaps only the ramp id.
        /// </summary>
        private readonly AirlinerParking.ScheduleMode m_newMode;

        public ChangeRampModeCommand(ulong rampId, AirlinerParking.ScheduleMode newMode)
        {
            m_rampId = rampId;
            m_newMode = newMode;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            ulong realRampId = commandBoard.GetUpdatedEntityId(m_rampId);

            AirlinerParking ramp = ActorsManager.Get(realRampId) as AirlinerParking;

            if (ramp == null)
            {
                reason = new CommandBlocker(1, "couldn't find ramp with entity Id " + realRampId);
                return false;
            }
            if (ramp.mode == m_newMode)
            {
                reason = new CommandBlocker(2, "the ramp with id " + realRampId + " already has mode " + m_newMode);
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            AirlinerParking ramp = ActorsManager.Get(commandBoard.GetUpdatedEntityId(m_rampId)) as AirlinerParking;
            if (ramp == null)
                return;
            ramp.mode = m_newMode;
            // Flights are cancelled only when the ramp goes OnDemand, and only after the new mode is
            // set.
            if (m_newMode == AirlinerParking.ScheduleMode.OnDemand)
            {
                DependencyResolver.Get<ContractsManager>().CancelFlightsForRamp(ramp);
            }
            // The NoRamp contract state is refreshed after every mode change, whatever the new
            // mode is.
            DependencyResolver.Get<ContractsManager>().RequestContractStateUpdate(ContractsManager.SignableState.NoRamp);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            m_rampId = commandBoard.GetUpdatedEntityId(m_rampId);
        }

        public override string ToString()
        {
            return string.Format("CHANGE RAMP {0} mode to {1}", m_rampId, m_newMode);
        }
    }
}
