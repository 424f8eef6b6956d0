/*
 * Takes a contract's flight off the schedule. It removes the flight's appear timer, then removes
 * the flight from the schedule with the unscheduled state. CanBeDone never blocks, and the string
 * id needs no remapping.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class UnscheduleContractCommand : ICommand
	{
		private string m_flightId;

		public UnscheduleContractCommand(string flightId)
		{
			m_flightId = flightId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard board)
		{
			var manager = DependencyResolver.Get<ContractsManager>();
			manager.RemoveFlightAppearTimer(m_flightId);
			manager.RemoveFromSchedule(m_flightId, ContractsManager.FlightSequence.State.unscheduled);
		}

		public void UpdateData(IBlackBoard commandBoard) { }

		public override string ToString()
		{
			return "UNSCHEDULE " + m_flightId;
		}
	}
}
