/*
 * Turns a facility's current boost on or off and charges the activation price when turning it on.
 * The facility is stored by entity id and resolved through the blackboard on each call, so
 * remapped ids are followed. CanBeDone checks, in order, that the facility exists, that it has a
 * boost at the moment and, only when enabling, that the activation price is affordable. Execute
 * then sets the flag, applies the boost through the facilities building helper and withdraws the
 * price.
 */
using System;
using Newtonsoft.Json;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
	[Serializable]
	public class BoostFacilityCommand : ICommand
	{
		private ulong m_facilityId;
		private readonly bool m_enable;

		[JsonConstructor]
		private BoostFacilityCommand()
		{
		}

		public BoostFacilityCommand(FacilityWithSlots facility, bool enable)
		{
			m_facilityId = facility.entityId;
			m_enable = enable;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			var economyManager = DependencyResolver.Get<LoadActor.Manager>();
			var financeManager = DependencyResolver.Get<FinanceManager>();

			var facility = GetFacility(commandBoard);
			if (facility == null)
			{
				reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "no facility has been found");
				return false;
			}

			if (facility.currentBoost == null)
			{
				reason = new CommandBlocker(CommandBlocker.Reason.Inactive, "no boost is available at the moment");
				return false;
			}

			if (m_enable && !financeManager.CanBuyItemWithCost(facility.currentBoost.priceActivate))
			{
				reason = new CommandBlocker(CommandBlocker.Reason.NotEnoughResources, "can't afford boost right now");
				return false;
			}
			
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var economyManager = DependencyResolver.Get<LoadActor.Manager>();
			
			var facility = GetFacility(commandBoard);

			// The entity's flag is set before the building helper is called to apply the boost
			// state.
			facility.entity.boostIsOn = m_enable;

			AirfieldFacilitiesBuilding<FacilityWithSlots>.SetBoostForFacility(facility, economyManager);

			var financeManager = DependencyResolver.Get<FinanceManager>();
			if (m_enable)
			{
				// Paid as a Boosts expense; turning a boost off gives no refund.
				financeManager.WithdrawFunds(facility.currentBoost.priceActivate, FinanceManager.ExpenceCategory.Boosts);
			}
		}


		/// <summary>
		/// Returns null when the remapped id is unknown or belongs to a facility that is not a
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
			// Stores the remapped id, so later calls and ToString use it.
			m_facilityId = commandBoard.GetUpdatedEntityId(m_facilityId);
		}

		public override string ToString()
		{
			return $"BOOST {m_facilityId}";
		}
	}
}
