/*
 * Buys an airfield staff vehicle of a settings id and places it in a parking. CanBeDone checks, in
 * order, that the settings id exists, that funds cover its cost, and that the target parking
 * exists and has room. Execute then pays, records the hire, applies the create rewards, buys the
 * vehicle and reports its new entity id to the blackboard. The parking id is remapped through the
 * blackboard in both steps.
 */
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using Settings;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class HireAirfieldStaffCommand : AgentStaffInstantiateCommand
	{
		private string m_settingId;
		private ulong m_parkingId;
		private bool m_isFacilityParking;

		public HireAirfieldStaffCommand(string settingId, ulong parkingId = 0, bool isFacility = false)
		{
			m_settingId = settingId;
			m_parkingId = parkingId;
			m_isFacilityParking = isFacility;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			ulong parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);

			FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();

			var manager = DependencyResolver.Get<AirfieldStaffManager>();
			if (!manager.staffSettings.TryGetValue(m_settingId, out var settings))
			{
				reason = new CommandBlocker(2, "Wrong id for hiring: " + m_settingId);
				return false;
			}

			if (!financeManager.CanBuyItemWithCost(settings.cost))
			{
				reason = new CommandBlocker(1, $"Insufficient funds");
				return false;
			}

			IVehicleParking parking = null;
			// With parking id 0, GetParking returns null. Blocker 4 therefore
			// covers both unset and unknown ids.
			parking = GetParking(parkingId);

			if (parking != null)
			{
				// Free space is capacity minus occupied space. For example, a size 2 vehicle going
				// to a parking with capacity 4 and 3 occupied is blocked with code 3.
				if (settings.spaceOccupied > (parking.capacity - parking.spaceOccupied))
				{
					reason = new CommandBlocker(3, "There is no space for " + m_settingId);
					return false;
				}
				// A vehicle larger than one unit must also pass the parking's own CheckIfCanAdd,
				// even when the total free space is enough.
				if (settings.spaceOccupied > 1 && !parking.CheckIfCanAdd(settings.spaceOccupied))
				{
					reason = new CommandBlocker(3, "There is no space for " + m_settingId);
					return false;
				}
			}
			else
			{
				reason = new CommandBlocker(4, $"Can't find parking with id {parkingId}");
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		/// <summary>
		/// Id 0 means no parking was chosen and maps to null without asking ParkingsManager.
		/// </summary>
		private IVehicleParking GetParking(ulong parkingId)
		{
			IVehicleParking vehicleParking;
			ParkingsManager parkingManager = DependencyResolver.Get<ParkingsManager>();
			if (parkingId == 0)
			{
				vehicleParking = null;
			}
			else
			{
				vehicleParking = parkingManager.GetParkingWithId(parkingId);
			}

			return vehicleParking;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			ulong parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);

			var manager = DependencyResolver.Get<AirfieldStaffManager>();
			var settings = manager.staffSettings[m_settingId];

			Debug.Log("Executing buy vehicle command : " + m_settingId);
			DependencyResolver.Get<StatisticsManager>().HireStaff(m_settingId);
			FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();

			// Funds are withdrawn and the create rewards applied before BuyVehicle. They stay in
			// effect even when it returns null.
			financeManager.WithdrawFunds(settings.cost, FinanceManager.ExpenceCategory.Vehicles);
			IVehicleParking parking = GetParking(parkingId);

			DependencyResolver.Get<Reward.Manager>().ApplyRewardList(settings.rewardsCreate);
			AirfieldStaff vehicle = manager.BuyVehicle(settings, parking);
			if (vehicle != null)
			{
				commandBoard.EntityCreated(vehicle.entity.id);
			}
			else
			{
				Debug.LogError("Executing buy vehicle command failed ");
			}
			
			// Contracts recheck NotAllServices after every hire, whether or not BuyVehicle
			// returned a vehicle.
			DependencyResolver.Get<ContractsManager>().RequestContractStateUpdate(ContractsManager.SignableState.NotAllServices);
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			m_parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);
		}

		public override string ToString()
		{
			return string.Format("BUY {0} in {1}", m_settingId, m_parkingId);
		}
	}
}
