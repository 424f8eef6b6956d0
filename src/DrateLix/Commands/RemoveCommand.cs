/*
 * Removes a built object, refunds part of its price and rolls back the statistics and unlocks the
 * building gave. Execute looks the object up by remapped id and credits the discounted selling
 * price as commercial income. It updates statistics before the object is removed, then refreshes
 * UI prices and requests a contract state update. UpgradeCommand also calls the static statistics
 * helper for the building it replaces.
 */
using System;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.TextCore;
using Object = System.Object;

namespace DrateLix.Commands
{
	[Serializable]
	public class RemoveCommand : ICommand
	{
		private ulong m_entityId;

		public RemoveCommand(ulong entityId)
		{
			m_entityId = entityId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var updatedId = commandBoard.GetUpdatedEntityId(m_entityId);
			var constructionManager = DependencyResolver.Get<ConstructionManager>();
			var editor = constructionManager.GetObjectEditor(updatedId);
			// With no editor for the id, nothing is refunded or removed; only an error is logged.
			if (editor == null)
			{
				Debug.LogError("Failed removing objects, no objectEditor for objectId");
				return;
			}

			var settingsName = editor.entity.settingsId;
			constructionManager.GetCommonSettings(settingsName, out var buildingSettings);
			var description =
				string.Format(LocalizationManager.GetLocalized("FIRE_AIRFIELD_STAFF_STRING"), buildingSettings.name);

			var priceList = DependencyResolver.Get<PriceList>();
			// The refund is the selling price times the price discount coefficient for this
			// building; e.g. 1000 at a coefficient of 0.8 gives 800.
			var refund =
				buildingSettings.sellingPrice * priceList.GetDiscountCoefficient(PriceList.Category.Price, buildingSettings.name);
			var financeManager = DependencyResolver.Get<FinanceManager>();
			financeManager.AddFunds(refund, FinanceManager.IncomeCategory.Commercial, description);

			UpdateStatsForRemovedBuilding(buildingSettings);
			
			constructionManager.RemoveObject(updatedId);

			var uiController = DependencyResolver.Get<UIController>();
			uiController.UpdateAllPrices();

			// Removing a building can change which contracts are signable, so an update for these
			// combined states is requested.
			var nextState = ContractsManager.SignableState.FlightsAndFacilitiesReq | ContractsManager.SignableState.FacilityReq | ContractsManager.SignableState.NotAllServices;
			var contractManager = DependencyResolver.Get<ContractsManager>();
			contractManager.RequestContractStateUpdate(nextState, true);
		}

		/// <summary>
		/// Applies the building's destroy rewards. When its bought count equals its sold count, it
		/// decrements each unlockable feature's metric and locks the feature once that metric
		/// reaches zero. E.g. 3 bought and 3 sold with a feature metric of 1: the metric drops to 0
		/// and the feature is locked.
		/// </summary>
		public static void UpdateStatsForRemovedBuilding(Settings.BuildingsSettingsCommon buildingSettings)
		{
			var statsManager = DependencyResolver.Get<StatisticsManager>();
			
			statsManager.RemoveBuilding(buildingSettings.name);
			
			var builtAmount = statsManager.GetMetric(MetricType.BuildingBought, buildingSettings.name);
			var soldAmount = statsManager.GetMetric(MetricType.BuildingSold, buildingSettings.name);

			DependencyResolver.Get<Reward.Manager>().ApplyRewardList(buildingSettings.rewardsDestroy);

			if (builtAmount == soldAmount)
			{
				var lockManager = DependencyResolver.Get<LockManager>();
				foreach (var feature in buildingSettings.unlockableItems)
				{
					statsManager.IncreaseMetricBy(feature.rawName, -1);
					
					var amount = statsManager.GetMetric(feature.rawName);
					if (amount == 0)
						lockManager.LockItem(feature.category, feature.name);
				}
			}
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			m_entityId = commandBoard.GetUpdatedEntityId(m_entityId);
		}

		public override string ToString()
		{
			return $"REMOVE {m_entityId}";
		}
	}
}
