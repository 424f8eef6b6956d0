/*
 * Places a new building from a settings id, charges for it and reports what it creates. CanBeDone
 * checks that settings exist for the id and that the FinanceManager can afford the price from
 * MoveCommand.GetPriceFor. Execute repeats the settings lookup, makes the purchase and updates
 * statistics and rewards. It then places the object through the ConstructionManager while briefly
 * listening to facility and parking events, so it can report every entity the placement spawned to
 * the command board. The public static UpdateStatsForNewBuilding applies the same statistics,
 * rewards and unlocks without placing anything.
 */
using System;
using System.Collections.Generic;
using Settings;
using DrateLix.Game;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class BuildCommand : ICommand
    {
        private string m_settingsId;
        /// <summary>
        /// Position and snapped position are kept separately and both are passed to placement.
        /// Origin and direction rebuild the input ray at execution.
        /// </summary>
        private SerializableVector3 m_position;
        private SerializableVector3 m_snappedPosition;
        private SerializableVector3 m_origin;
        private SerializableVector3 m_direction;
        private float m_rotation;
        /// <summary>
        /// Null when no related position was given. The constructor converts a present Vector3 into
        /// a SerializableVector3 and otherwise keeps null.
        /// </summary>
        private Nullable<SerializableVector3> m_relatedPosition;

        public BuildCommand(string settingsId, Vector3 position, Vector3 snappedPosition, Nullable<Vector3> relatedPosition, Vector3 origin,
                                    Vector3 direction, float rotation)
        {
            m_settingsId = settingsId;
            m_position = position;
            m_snappedPosition = snappedPosition;
            m_rotation = rotation;
            m_relatedPosition = relatedPosition.HasValue ? (SerializableVector3)relatedPosition.Value : (SerializableVector3?)null;
            m_origin = origin;
            m_direction = direction;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            ConstructionManager constructionManager = DependencyResolver.Get<ConstructionManager>(true);
            BuildingsSettingsCommon buildingSettings;
            if (string.IsNullOrEmpty(m_settingsId) || constructionManager.GetCommonSettings(m_settingsId, out buildingSettings) == null)
            {
                Debug.LogError("failed to find info for building:" + m_settingsId);
                reason = new CommandBlocker(5, "Couldn't find settings for building");
                return false;
            }
            float cost = MoveCommand.GetPriceFor(buildingSettings.name);
            bool canPurchase = DependencyResolver.Get<FinanceManager>(true).CanBuyItemWithCost(cost);
            reason = canPurchase ? CommandBlocker.NoBlockers : new CommandBlocker(1, "Not enough money");
            return canPurchase;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            try
            {
                ConstructionManager constructionManager = DependencyResolver.Get<ConstructionManager>();

                BuildingsSettingsCommon buildingSettings;
                // The settings are looked up again here instead of relying on CanBeDone, and any
                // failure returns before money is spent.
                if (string.IsNullOrEmpty(m_settingsId) || constructionManager.GetCommonSettings(m_settingsId, out buildingSettings) == null)
                {
                    Debug.LogError("failed to find info for building");
                    return;
                }
                float cost = MoveCommand.GetPriceFor(buildingSettings.name);
                // The purchase happens before placement. It charges the same price CanBeDone
                // checked and passes the building's rating increase under the Construction expense
                // category.
                if (!DependencyResolver.Get<FinanceManager>().PurchaseObject(cost, buildingSettings.ratingIncrease, FinanceManager.ExpenceCategory.Construction))
                {
                    Debug.LogWarning("purchase try failed while building " + m_settingsId);
                    return;
                }

                UpdateStatsForNewBuilding(buildingSettings);

                Ray ray = new Ray(m_origin, m_direction);
                InputManager.WorldInput worldInput = new InputManager.WorldInput(m_position, ray, true);

                List<ulong> newFacilities = new List<ulong>();

                // These handlers collect the ids of facilities that reach the Added state and of
                // new parkings raised while PlaceNewObject runs. They are detached right after
                // placement, so later events are not collected.
                Action<ILoadFacility_New, FacilitiesManager.FacilityState> facilityAdded = (f, newState) => { if (newState == FacilitiesManager.FacilityState.Added) newFacilities.Add(f.entityId); };
                Action<ulong> parkingAdded = x => newFacilities.Add(x);

                var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
                facilitiesManager.facilityStateChangedEvent += facilityAdded;

                var parkingsManager = DependencyResolver.Get<ParkingsManager>();
                parkingsManager.newParkingUpdateEvent += parkingAdded;

                var itemId = constructionManager.PlaceNewObject(m_settingsId, worldInput, m_relatedPosition, m_snappedPosition, m_rotation);
                if (itemId != 0)
                {
                    // A zero id means nothing was placed, so nothing is reported.
                    newFacilities.Insert(0, itemId);//trick to return the object to move right after placing it.
                    commandBoard.EntitiesCreated(newFacilities);
                }

                facilitiesManager.facilityStateChangedEvent -= facilityAdded;
                parkingsManager.newParkingUpdateEvent -= parkingAdded;

                DependencyResolver.Get<UIController>(true).UpdateAllPrices();
            }
            catch (Exception e)
            {
                Debug.LogError("Something went wrong during placing a new object. settingsId " + m_settingsId + ", position " + m_position + " " + e);
            }
        }

        public static void UpdateStatsForNewBuilding(BuildingsSettingsCommon buildingSettings)
        {
            StatisticsManager stats = DependencyResolver.Get<StatisticsManager>();
            stats.BuyBuilding(buildingSettings.name);
            int boughtAmount = stats.GetMetric(MetricType.BuildingBought, buildingSettings.name);
            int soldAmount = stats.GetMetric(MetricType.BuildingSold, buildingSettings.name);

            // Creation rewards are applied on every purchase, unlike the unlocks below.
            DependencyResolver.Get<Reward.Manager>().ApplyRewardList(buildingSettings.rewardsCreate);

            // Unlocks run only when exactly one copy of this building type is owned after buying.
            // Each unlockable feature has its own counter, and the item unlocks only when that
            // counter first reaches 1. Example: the first build gives bought 1, sold 0, so the
            // counter goes from 0 to 1 and the item unlocks. After selling it and building again
            // (bought 2, sold 1), the counter goes to 2 and nothing unlocks again.
            if (boughtAmount - soldAmount == 1)
            {
                LockManager lockManager = DependencyResolver.Get<LockManager>();
                foreach (LockedFeaturesSettings featureSettings in buildingSettings.unlockableItems)
                {
                    stats.IncreaseMetricBy(featureSettings.rawName, 1);
                    if (stats.GetMetric(featureSettings.rawName) == 1)
                    {
                        lockManager.UnlockItem(featureSettings.category, featureSettings.name);
                    }
                }
            }
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }

        public override string ToString()
        {
            return "BUILD " + m_settingsId;
        }
    }
}
