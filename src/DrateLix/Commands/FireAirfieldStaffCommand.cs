/*
 * Fires one specific airfield staff vehicle by entity id, remapping the id through the blackboard
 * before each use. CanBeDone only checks that AirfieldStaffManager still knows the vehicle.
 * Execute hands the work to the public static FireWithoutLogging, which needs no command instance.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class FireAirfieldStaffCommand : ICommand
	{
		private ulong m_entityId;

		public FireAirfieldStaffCommand(ulong entityId)
		{
			m_entityId = entityId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			ulong id = commandBoard.GetUpdatedEntityId(m_entityId);

			reason = CommandBlocker.NoBlockers;
			return DependencyResolver.Get<AirfieldStaffManager>().TryGet(id, out var _);
		}

		public void Execute(IBlackBoard commandBoard)
		{
			FireWithoutLogging(commandBoard.GetUpdatedEntityId(m_entityId));
		}

		/// <summary>
		/// FireVehicle hands back the removed entity, and its settings drive the rest. The
		/// fireBonus is added as commercial income, the destroy rewards are applied, the firing is
		/// recorded and contracts recheck NotAllServices.
		/// </summary>
		public static void FireWithoutLogging(ulong vehicleId)
		{
			DependencyResolver.Get<AirfieldStaffManager>().FireVehicle(vehicleId, out var entity);

			var description = GetDescriptionString(entity.staffSettings.name);
			DependencyResolver.Get<FinanceManager>().AddFunds(entity.staffSettings.fireBonus, FinanceManager.IncomeCategory.Commercial, description);
			DependencyResolver.Get<Reward.Manager>().ApplyRewardList(entity.staffSettings.rewardsDestroy);
			DependencyResolver.Get<StatisticsManager>().FireStaff(entity.entity.settingsId);
			DependencyResolver.Get<ContractsManager>().RequestContractStateUpdate(ContractsManager.SignableState.NotAllServices);
		}

		public static string GetDescriptionString(string name)
		{
			return string.Format(LocalizationManager.GetLocalized("FIRE_AIRFIELD_STAFF_STRING"), name);
		}

		/// <summary>
		/// Stores the remapped id, so later calls and ToString start from the current id.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
			m_entityId = commandBoard.GetUpdatedEntityId(m_entityId);
		}

		public override string ToString()
		{
			return string.Format("FIRE {0}", m_entityId);
		}
	}
}
