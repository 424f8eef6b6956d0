/*
 * Fires one airfield staff vehicle of a given settings id, with
 * AirfieldStaffManager.FireAnyVehicle choosing which one. CanBeDone returns that call's result
 * with the flag true and never reports a blocker. Execute records the firing and applies the
 * destroy rewards, then makes the call with false.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class FireAirfieldRandomStaffCommand : AgentStaffRemoveCommand
	{
		private string m_settingsId;

		public FireAirfieldRandomStaffCommand(string settingsId)
		{
			m_settingsId = settingsId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return DependencyResolver.Get<AirfieldStaffManager>().FireAnyVehicle(m_settingsId, true);
		}

		public void Execute(IBlackBoard commandBoard)
		{
			AirfieldStaffManager manager = DependencyResolver.Get<AirfieldStaffManager>();
			var settings = manager.staffSettings[m_settingsId];
			DependencyResolver.Get<StatisticsManager>().FireStaff(m_settingsId);
			DependencyResolver.Get<Reward.Manager>().ApplyRewardList(settings.rewardsDestroy);

			manager.FireAnyVehicle(m_settingsId, false);
		}

		public void UpdateData(IBlackBoard commandBoard) { }
	}
}
