/*
 * Drives a supply vehicle through one delivery: it travels to an unloading facility along a chain
 * of trips, unloads over a timed progress action, then drives back to the city and is removed from
 * the supply staff manager. ActionHasBeenDone is the state machine, so each finished action moves
 * the strategy on to its next step. Save and load go through a serializable entity that rebuilds
 * the state. m_loading stays true from the restore constructor until Loaded, and while it is set,
 * actor removal is held back. ActionProgress controller callbacks advance the job part, credit
 * supplies and refresh the info panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using TrafficSystem;
using UnityEngine;
using UnityEngine.UI;
using Action = DrateLix.Game.Actions.Action;
using Time = UnityEngine.Time;

namespace DrateLix.Game.Staff
{
    public class SupplyStrategy : AirfieldStrategyStaff.Strategy, ActionProgress.IController
    {
        /// <summary>
        /// The usual order is GotoUnloadingFacility, then UnloadingAtFacility, then MoveBackToCity.
        /// The declaration order differs from that.
        /// </summary>
        public enum State
        {
            UnloadingAtFacility,
            GotoUnloadingFacility,
            MoveBackToCity,
        }
        
        private AirfieldStrategyStaff m_staff;
        private State m_state;
        private int m_reservedSpot;
        private FacilityWithSlots m_facility;
        private JobPart m_jobPart;
		/// <summary>
		/// Resolved on first use from the job type of m_jobPart and then cached, so m_jobPart must
		/// be set before any path reads this.
		/// </summary>
		private SuppliesManagement.ResourceContractManager.Data resourceData => m_resourceData 
			?? (m_resourceData = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().GetData(m_jobPart.job.jobType));
		private SuppliesManagement.ResourceContractManager.Data m_resourceData;
        private ResourceStorageManager.DeliveryPart m_deliverPart;
        private string m_supplierName;
        /// <summary>
        /// Set only by the restore constructor and cleared in Loaded. While it is true, the
        /// strategy never removes its actor from the supply staff manager.
        /// </summary>
        private bool m_loading;

        /// <summary>
        /// Raised by SetState after the new state is stored.
        /// </summary>
        public System.Action<State, SupplyStrategy> StateChanged;

        public ResourceStorageManager.DeliveryPart deliveryPart => m_deliverPart;
        public string supplierName => m_supplierName;
        /// <summary>
        /// Registers a factory so saved strategies of this type are rebuilt through the
        /// entity-based constructor.
        /// </summary>
        static SupplyStrategy() => AirfieldStrategyStaff.AddCreator(typeof(SupplyStrategy),
            (staff, entity)
                => new SupplyStrategy(staff, entity));

        public SupplyStrategy() { }
        
        private Trip m_tripToCity;
        /// <summary>
        /// Built lazily from the delivery part's return trip data and cached. It is null when the
        /// delivery part has no such data.
        /// </summary>
        private Trip tripToCity
        {
            get
            {
                return m_tripToCity ?? (m_deliverPart.tripFromData != null ?
		            (m_tripToCity = new Trip(m_deliverPart.tripFromData)) : null);
            }
        }

        /// <summary>
        /// Save form of the strategy. The facility is stored as its entity id, with 0 meaning no
        /// facility, and the other fields are copied as references.
        /// </summary>
        [Serializable]
        private class SupplyStrategyEntity : GlobalEntity
        {
            private State m_state;
            private ulong m_facilityId;
            private JobPart m_jobPart;
            private ResourceStorageManager.DeliveryPart m_deliveryPart;
            private string m_supplierName;

            public SupplyStrategyEntity(SupplyStrategy strategy)
            {
                m_facilityId = strategy.m_facility?.entityId ?? 0ul;
                m_state = strategy.m_state;
                m_jobPart = strategy.m_jobPart;
                m_deliveryPart = strategy.m_deliverPart;
                m_supplierName = strategy.m_supplierName;
            }

            /// <summary>
            /// The facility is looked up only for a non-zero id. Otherwise m_facility stays null,
            /// which ActionHasBeenDone and LoadAction treat as a save being loaded.
            /// </summary>
            public void ApplyTo(SupplyStrategy strategy)
            {
                if (m_facilityId != 0ul)
                {
                    var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
                    strategy.m_facility = (FacilityWithSlots)facilitiesManager.FacilityWithId(m_facilityId);
                }

                strategy.m_state = m_state;
                strategy.m_jobPart = m_jobPart;
                strategy.m_deliverPart = m_deliveryPart;
                strategy.m_supplierName = m_supplierName;
            }
        }

        public State state => m_state;
        public override AirfieldStrategyStaff actor => m_staff;

        public SupplyStrategy(AirfieldStrategyStaff staff, GlobalEntity entity = null)
        {
            m_loading = true;
            m_staff = staff;
            if (entity is SupplyStrategyEntity se)
                se.ApplyTo(this);
        }

        /// <summary>
        /// Constructor for a new delivery. m_loading stays false, so finishing the return trip
        /// removes the actor.
        /// </summary>
        public SupplyStrategy(AirfieldStrategyStaff staff,
            FacilityWithSlots facility, JobPart jobPart, ResourceStorageManager.DeliveryPart deliveryPart, string supplierName)
        {
            m_staff = staff;
            m_facility = facility;
            m_jobPart = jobPart;
            m_deliverPart = deliveryPart;
            m_supplierName = supplierName;
        }
        
        //--------- state transition -------------
        public void MoveToFacility(Trip.TripDataCollection tripsToFacility)
        {
            // Registers the staff as approaching the facility, then turns each trip into a traffic
            // move action. Any exception is logged and not rethrown.
            try
            {
                m_facility.AddApproachingAgent(m_staff);
                
                List<Action> actions = new List<Action>(tripsToFacility.tripDatas.Count);
                
                foreach (var tripfromdata in tripsToFacility.tripDatas)
                {
                    // actions.Count equals the index of the current trip, so every trip except the
                    // last has stopAtTheEnd cleared and the vehicle drives on between legs. With 3
                    // trips, trips 0 and 1 are cleared and trip 2 keeps its own flag. The flag is
                    // changed on the trip data itself.
                    if (tripsToFacility.tripDatas.Count-1 != actions.Count)
                    {
                        tripfromdata.stopAtTheEnd = false;
                    }
                    TrafficRoute.TrafficPathInfo pathInfo = TrafficRoute.TrafficPathInfo.Create(
                        tripfromdata.startPoint, tripfromdata.endPoint, 
                        needFullPathToPoint: false,
                        Pathfinding.PathNode.Mask.RoadStaff,
                        tripfromdata.firstLane.lane,
                        tripfromdata.lastLane.lane);
                    pathInfo.stopAtTheEnd = tripfromdata.stopAtTheEnd;
                    var ts = ActionMoveTS.Create(m_staff.trafficAgent, new ActionMoveTS.ActionMoveTSEntity(
                        pathInfo, tripfromdata, false, tripfromdata.movingDirection));
                    actions.Add(ts);
                }

                // The as cast gives null when the staff does not implement ILoadingVehicle.
                var masterAction = new ActionList<ILoadingVehicle>(m_staff as ILoadingVehicle, actions);

                // The state is set before the action runs so that its completion routes to
                // PerformUnloading.
                SetState(State.GotoUnloadingFacility);
                RunAction(masterAction);
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed in supply strategy. exception {e}");
            }
        }
        
        private void PerformUnloading()
        {
            // The delivery part is taken off the contract data before any amounts are computed.
            this.resourceData.RemoveDeliveryPart(m_deliverPart);
            var time = 2;

			var resourceData = this.resourceData;
            ResourceStorageManager.Data storageData = DependencyResolver.Get<ResourceStorageManager>().GetStorageData(resourceData.jobType);
            var storageAmount = storageData.sharedAmount;
            var storageCapacity = storageData.sharedCapacity;
            // Clamped to the free storage space. For example, with 50 items, capacity 100 and 80
            // stored, the free space is 20, so 20 are unloaded.
            var amountToUnload = m_jobPart.itemsCount>(storageCapacity-storageAmount) ? storageCapacity-storageAmount : m_jobPart.itemsCount;
            if (m_deliverPart.withdrawOnDelivery)
            {
                float multiplicator = 1;
                
                // With no matching contract, this logs an error and jumps straight to the
                // completion of UnloadingAtFacility. The vehicle then returns with nothing
                // unloaded and no funds withdrawn.
                if (!resourceData.contractSettings.TryGetValue(m_deliverPart.settingsId, out var contractSettings))
                {
                    Debug.LogError($"no contract with id {m_deliverPart.settingsId}");
                    SetState(State.UnloadingAtFacility);
                    ActionHasBeenDone(null);
                    return;
				}
                
                if (contractSettings.type == SuppliesManagement.ContractType.Flexible)
                {
                    // Flexible contracts pay in proportion to what fits. For example, 20 of 50
                    // items gives 0.4 × price, while other contract types pay the full price.
                    multiplicator = (float)amountToUnload / m_jobPart.itemsCount;
                }
                resourceData.WithdrawFunds(m_deliverPart.price * multiplicator);
            }
            
            DependencyResolver.Get<ResourceStorageManager>().NewResourceSupplyArrived(m_deliverPart.jobType, time*2);
            // Runs from 0 to amountToUnload over time*60, which is 120 here. This strategy is the
            // controller, so it receives the progress callbacks.
            var progressAction = ActionProgress.Create(
                this,
                0, amountToUnload, time*60, true);

            SetState(State.UnloadingAtFacility);
            RunAction(progressAction);
        }

        private void MoveBackToCity()
        {
            // The state is set first so that the finished return move, or a missing trip, leads to
            // removal.
            SetState(State.MoveBackToCity);
            m_facility.RemoveApproachingAgent(m_staff);
            var tripBack = tripToCity;
            // Skips leading null route entries, and index stops at the first non-null entry. For a
            // route of [null, null, A, B], index is 2, and a new trip with id -1 is built from the
            // lanes starting at the same index.
            if (tripBack != null && tripBack.route[0] == null)
            {
                int index = 0;
                for (index = 1; index < tripBack.route.Length; index++)
                {
                    if (tripBack.route[index] != null)
                        break;
                }

                var newLanesGlobalData = new LaneSpan[tripBack.tripData.lanes.Length - index];
                Array.Copy(tripBack.tripData.lanes, index, newLanesGlobalData, 0, newLanesGlobalData.Length);
                tripBack = new Trip(new Trip.TripData(-1, newLanesGlobalData));
            }

            // With no return trip, the actor is removed at once unless a save is still loading.
            if (tripBack == null)
            {
                if (!m_loading)
                {
                    resourceData.supplyStaffManager.RemoveActor(m_staff);
                }
                return;
            }
            
            var moveBack = ActionMoveTS.Create(m_staff.trafficAgent, new TripInfo(null, tripBack), VehicleAgent.MovingDirection.forward);
            RunAction(moveBack);
        }

        /// <summary>
        /// Each finished action advances the delivery: arriving starts unloading, unloading ends in
        /// the return trip, and the return trip ends in removal.
        /// </summary>
        public override void ActionHasBeenDone(Action action)
        {
            switch (m_state)
            {
				case State.GotoUnloadingFacility:
					PerformUnloading();
					break;
				case State.UnloadingAtFacility:
                    // A null facility here comes from a restored save. The strategy skips the
                    // return trip, only marks itself returning, and removes the actor once loading
                    // is over.
                    if (m_facility == null) // we are loading save
                    {
                        SetState(State.MoveBackToCity);
                        if (!m_loading)
                        {
                            resourceData.supplyStaffManager.RemoveActor(m_staff);
                            return;
                        }
                    }
                    else
                    {
                        MoveBackToCity();
                    }
					break;
                case State.MoveBackToCity:
                    if (!m_loading)
                    {
                        resourceData.supplyStaffManager.RemoveActor(m_staff);
                    }
                    break;
            }
        }

        public override void ActionHasBeenStopped(Action action)
        {
            
        }

        /// <summary>
        /// Rebuilds the running action from its saved entity according to the restored state. A
        /// mismatched entity type makes the cast throw.
        /// </summary>
        public override Action LoadAction(Action.ActionEntity actionEntity)
        {
            Action action = null;
            var loadingVehicle = m_staff as ILoadingVehicle;
            switch (m_state)
            {
                case State.UnloadingAtFacility:
                    action = ActionProgress.Create(this, (ActionProgress.ActionProgressEntity)actionEntity);
                    break;
                case State.GotoUnloadingFacility:
                    // Without a facility, a one-minute wait from the current game time stands in
                    // for the approach. Its completion then leads to PerformUnloading.
                    if (m_facility == null) // we are loading save
                    {
                        action = ActionWait.Create(DrateLix.Time.TimeManager.Now.AddMinutes(1));
                    }
                    else
                    {
                        action = m_facility.LoadApproachAction(loadingVehicle, actionEntity);
                    }
                    break;
                case State.MoveBackToCity:
                    action = ActionMoveTS.Create(m_staff.trafficAgent, (ActionMoveTS.ActionMoveTSEntity)actionEntity);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (action == null)
            {
                Debug.LogError("couldn't load action in transfer strategy: " + m_state+ " action entity:" + actionEntity.GetType()?.ToString());
            }
            return action;
        }

        /// <summary>
        /// Clears m_loading, then re-registers lane usage for the return trip unless the vehicle is
        /// already returning. It does the same for the inbound trips of a delivery that has neither
        /// started nor needs its trips resolved.
        /// </summary>
        public override void Loaded(GlobalEntity entity)
        {
            m_loading = false;
            if (m_state != State.MoveBackToCity)
            {
                tripToCity?.AwakeFromSave();
                ActionMoveTS.CollectLanesUsageData(tripToCity);
            }
            if (m_deliverPart.deliveryStarted == false && m_deliverPart.requireTripResolve == false)//when it's arriving
            {
                foreach (var tripData in m_deliverPart.tripsToData.tripDatas)
                {
                    ActionMoveTS.CollectLanesUsageData(new Trip(tripData));
                }
            }

            // A returning vehicle with no running action is removed through a zero-delay time
            // event rather than inline during loading.
            if (m_state == State.MoveBackToCity && actor.currentAction == null)
            {
                TimeManager.AddTimeEvent(0, t =>
                {
                    resourceData.supplyStaffManager.RemoveActor(m_staff);
                });
            }
        }

        public override GlobalEntity Save(out Type type)
        {
            type = GetType();
            return new SupplyStrategyEntity(this);
        } 
        
        //-------------UI--------------

        public string stateString
        {
            // Localized label for the current state. It is null for any unlisted state.
            get
            {
                switch (m_state)
                {
                    case State.UnloadingAtFacility:
                        return LocalizationManager.GetLocalized("UNLOADING_AT_STRING");
                    case State.GotoUnloadingFacility:
                        return LocalizationManager.GetLocalized("MOVING_TO_STRING");
                    case State.MoveBackToCity:
                        return LocalizationManager.GetLocalized("MOVING_BACK)TO_CITY_STRING");
                    default:
                        return null;
                }
            }
        }
        
        public string currentTarget
        {
            // The facility name while travelling to or unloading at the facility, and the home
            // city name on the way back.
            get
            {
                switch (m_state)
                {
                    case State.UnloadingAtFacility:
                        return m_facility?.facilityName;
                    case State.GotoUnloadingFacility:
                        return m_facility?.facilityName;
                    case State.MoveBackToCity:
                        return LocalizationManager.GetLocalized("HOME_CITY_NAME");
                    default:
                        return null;
                }
            }
        }

        private string m_mainInfoContentPath = Global.VehicleContentLayouts + "TransferStrategyInfo";
        private GameObject m_mainInfoContentPrefab;
        private GameObject mainInfoContentPrefab => m_mainInfoContentPrefab ??= ResourceLoader.Load<GameObject>(m_mainInfoContentPath);
        private UIContentManager m_mainInfoContent;

        private void SetState(State newState)
        {
            m_state = newState;
            StateChanged?.Invoke(newState, this);
        }

        private void RunAction(Action action)
        {
            m_staff.RunStrategyAction(action);
        }
        
        /// <summary>
        /// Refreshes the panel kept by GetMainInfoContent. The bar shows the remaining share of
        /// items: 15 processed of 50 gives 0.7 and the label "35/50". The icon comes from the
        /// staff's first job type.
        /// </summary>
        private void SyncMainInfoContent()
        {
            if (m_mainInfoContent == null || m_jobPart == null)
            {
                return;
            }

            if (m_mainInfoContent.TryGetUIElement<Image>("Progress", out var progress))
            {
                if (m_jobPart == null)
                {
                    progress.fillAmount = (float)0.0;
                }
                else
                {
                    progress.fillAmount = 1 - (float)m_jobPart.processedItemsCount / m_jobPart.itemsCount;
                }
            }

            if (m_mainInfoContent.TryGetUIElement<ImageVariants>("Icon", out var icon))
            {
                icon.variant = m_staff.staffSettings.jobTypes[0].value;
            }

            if (m_mainInfoContent.TryGetUIElement<TextMeshProUGUI>("Info", out var jobNameLabel))
            {
                if (m_jobPart == null)
                {
                    jobNameLabel.gameObject.SetActive(false);
                }
                else
                {
                    jobNameLabel.gameObject.SetActive(true);
                    jobNameLabel.text = $"{m_jobPart.itemsCount - m_jobPart.processedItemsCount}/{m_jobPart.itemsCount}";
                }
            }
        }

        private string m_extraInfoContentPath = Global.VehicleContentLayouts + "FlightInfoLayout";
        private GameObject m_extraInfoContentPrefab;
        private GameObject extraInfoContentPrefab =>
            m_extraInfoContentPrefab ??= ResourceLoader.Load<GameObject>(m_extraInfoContentPath);

        private UIContentManager m_extraInfoContent;

        private void SyncExtraInfoContent()
        {
            if(m_extraInfoContent == null || m_jobPart == null)
            {
                return;
            }
            m_extraInfoContent.TryGetUIElement<TextMeshProUGUI>("FlightId", out var flightIdLabel);
        }
        /// <summary>
        /// Instantiates the layout under parent and keeps its UIContentManager so later progress
        /// events refresh it. It returns null if the prefab fails to load.
        /// </summary>
        public override GameObject GetMainInfoContent(Transform parent)
        {
           GameObject content = mainInfoContentPrefab != null ? UnityEngine.Object.Instantiate(mainInfoContentPrefab, parent) : null;
           
           if (content != null && content.TryGetComponent(out m_mainInfoContent))
           {
               SyncMainInfoContent();
           }        
           
           return content;
        }
        /// <summary>
        /// Truncates the requested progress to a whole number, so 2.7 becomes 2, and never reports
        /// done from here.
        /// </summary>
        public float TryToProvideProgress(float current, float progress, out bool done)
        {
            done = false;
            return (int)progress;
        }
        
        /// <summary>
        /// The delta is truncated to an int, and the job part advances by that amount. Supply is
        /// credited to the delivery group only for a positive amount, and then the panel is
        /// resynced.
        /// </summary>
        public void ProgressActionEvent(Action action, float currentValue, float deltaValue)
		{
            var suppliedAmount = (int)deltaValue;
            m_jobPart.Progress(suppliedAmount);
            
            if(suppliedAmount>0) 
                resourceData.Supply(m_deliverPart.group, suppliedAmount);
            
            SyncMainInfoContent();
        }
    }
}
