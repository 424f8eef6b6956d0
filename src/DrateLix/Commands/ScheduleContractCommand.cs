/*
 * Schedules a contract's flight on a parking at a time counted from midnight, then re-evaluates
 * the schedule limit of proposed contracts. CanBeDone never blocks, and the parking id is remapped
 * through the blackboard.
 */
using System;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class ScheduleContractCommand : ICommand
	{
		private string m_flightId;
		private ulong m_parkingId;
		private int m_timeFromMidnight;

		public ScheduleContractCommand(string flight, ulong parking, int time)
		{
			m_flightId = flight;
			m_parkingId = parking;
			m_timeFromMidnight = time;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard board)
		{
			var parkingId = board.GetUpdatedEntityId(m_parkingId);
			DependencyResolver.Get<ContractsManager>().ScheduleFlight(m_flightId, parkingId, m_timeFromMidnight);

			ContractsManager.SignableState stateToUpdate = ContractsManager.SignableState.ScheduleLimitReached;
			// Only contracts that are both signable and still proposed are re-evaluated for
			// ScheduleLimitReached once the flight has been scheduled.
			DependencyResolver.Get<ContractsManager>().UpdateWithFilter(
				stateToUpdate,
				(Contract x) => x.settings.isSignable && x.state == Contract.State.proposed);
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			m_parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);
		}

		public override string ToString()
		{
			return $"SCHEDULE {m_flightId} on ramp {m_parkingId} at {m_timeFromMidnight}";
		}
	}

}
