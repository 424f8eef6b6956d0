/*
 * The parking is stored by id, resolved through the blackboard on each call, and must be a
 * VirtualParking. CanBeDone blocks a missing parking, one already at its maximum level and an
 * unaffordable next-level price. Execute then pays that price as a buildings expense and upgrades
 * the parking.
 */
using System;
using Newtonsoft.Json;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
	/// <summary>
	/// Raises a virtual parking one level, paying the price of the next level.
	/// </summary>
	[Serializable]
	public class UpgradeFacilityParkingCommand : ICommand
	{
		private ulong m_parkingId;

		[JsonConstructor]
		private UpgradeFacilityParkingCommand()
		{
		}

		public UpgradeFacilityParkingCommand(IVehicleParking parking)
		{
			m_parkingId = parking.id;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			var parking = GetParking(commandBoard);
			if (parking == null)
			{
				reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "no parking has been found");
				return false;
			}

			// A level equal to or above maxLevel blocks; e.g. level 3 with a maximum of 3 cannot
			// go up.
			if (parking.level >= parking.settings.maxLevel)
			{
				reason = new CommandBlocker(CommandBlocker.Reason.WrongState, "can't upgrade max level");
				return false;
			}

			// Price of the level being bought: at level 2 this reads the data for level 3.
			var cost = parking.settings.GetData(parking.level + 1).price;
			var finances = DependencyResolver.Get<FinanceManager>();
			if (!finances.CanBuyItemWithCost(cost))
			{
				reason = new CommandBlocker(CommandBlocker.Reason.NotEnoughResources, "Not enough money");
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var parking = GetParking(commandBoard);
			// The cost is read before Upgrade raises the level, so it is the next level's price,
			// matching the check in CanBeDone.
			var cost = parking.settings.GetData(parking.level + 1).price;
			var financeManager = DependencyResolver.Get<FinanceManager>();
			financeManager.WithdrawFunds(cost, FinanceManager.ExpenceCategory.Buildings);
			parking.Upgrade();
		}

		/// <summary>
		/// Returns null if the remapped id is unknown or the parking is not a VirtualParking.
		/// </summary>
		private VirtualParking GetParking(IBlackBoard board)
		{
			var updatedId = board.GetUpdatedEntityId(m_parkingId);

			var parkingsManager = DependencyResolver.Get<ParkingsManager>();
			return parkingsManager.GetParkingWithId(updatedId) as VirtualParking;
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			m_parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);
		}

		public override string ToString()
		{
			return $"UPGRADE PARKING {m_parkingId}";
		}
	}
}
