/*
 * Holds a facility's entity id for an upgrade request and keeps it current by remapping it through
 * the blackboard. GetFacility resolves that id to a FacilityWithSlots.
 */
using System;
using Newtonsoft.Json;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
	[Serializable]
	public class UpgradeFacilityCommand : ICommand
	{
		private ulong m_facilityId;

		[JsonConstructor]
		private UpgradeFacilityCommand()
		{
		}

		public UpgradeFacilityCommand(FacilityWithSlots facility)
		{
			m_facilityId = facility.entityId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = new CommandBlocker(CommandBlocker.Reason.None, "Not implemented");
			return false;
		}

		public void Execute(IBlackBoard commandBoard)
		{
		}


		/// <summary>
		/// Returns null when the remapped id has no facility or the facility is not a
		/// FacilityWithSlots.
		/// </summary>
		private FacilityWithSlots GetFacility(IBlackBoard board)
		{
			var updatedId = board.GetUpdatedEntityId(m_facilityId);

			var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
			return facilitiesManager.FacilityWithId(updatedId) as FacilityWithSlots;
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			// Stores the remapped id, so ToString shows the current one.
			m_facilityId = commandBoard.GetUpdatedEntityId(m_facilityId);
		}

		public override string ToString()
		{
			return $"UPGRADE FACILITY {m_facilityId}";
		}
	}
}
