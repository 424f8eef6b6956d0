/*
 * Tracks stock for each resource job type, shared across registered storages, and schedules supply
 * deliveries that travel a road route to a facility. ResourceStorageManager lazily builds one Data
 * per type in ResourceHelper.types and wires each Data's ResourceAmountUpdated delegate to
 * NotifyListeners. NotifyListeners forwards amounts to IListener observers and raises a
 * low-resource warning at or below 10% fill. Data fills storages in registration order, takes
 * units group by group while recording a per-unit rate, and on every operations change moves each
 * group to its configured next status. DeliveryPart picks a stocking facility, reserves routes
 * there and back, and queues a TimeEvent at delivery time minus travel time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Actions;
using DrateLix.Structures;
using DrateLix.Time;
using Pathfinding;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using SuppliesManagement;           
using UnityEngine;
using TrafficSystem;
using static TrafficSystem.Trip;

namespace DrateLix.Game.Buildings {
	/// <summary>
	/// Observes operations changes so that every job type's stock advances a phase, and reports
	/// shared amounts to IListener observers.
	/// </summary>
	public class ResourceStorageManager : Object, OperationalManager.IListener, ISaveData {
	    /// <summary>
	    /// Called with the job type, the shared amount and the shared capacity each time a Data
	    /// reports a change.
	    /// </summary>
	    public interface IListener {
	        void ResourceAmountUpdated(JobType jobType, int sharedAmount, int sharedCapacity);
	    }

	    /// <summary>
	    /// One scheduled supply drop for a signed contract. It holds the chosen facility, the
	    /// reserved trip data to that facility and back, and a pending TimeEvent. The time event,
	    /// the cached facility and the callback are NonSerialized, so after load they are rebuilt
	    /// by SetupFromSave and the facility getter.
	    /// </summary>
	    [Serializable]
	    public class DeliveryPart {
	        public ulong signedContractId;
	        public float amount;
	        public String settingsId;
	        public float price;

	        [NonSerialized] private TimeEvent m_timeEvent;
	        private String m_group;
	        private DateTime m_deliveryBaseTime;
	        private JobType m_jobType;
	        
	        private TripDataCollection m_tripsToData;
	        private Trip.TripData m_tripFromData;
	        /// <summary>
	        /// Saved id of the chosen facility; 0 after a failed resolve. The facility getter looks
	        /// it up again when the cached reference is null.
	        /// </summary>
	        private ulong m_facilityId;
	        [NonSerialized] private FacilityWithSlots m_facility;

	        private bool m_deliveryStarted;
	        [NonSerialized] private Action<DeliveryPart> m_callback;

	        /// <summary>
	        /// True while no routes are reserved for this part. It starts true, so FreeRoutes does
	        /// nothing before the first resolve. SetupTimer clears it; failed resolves and
	        /// FreeRoutes set it.
	        /// </summary>
	        public bool requireTripResolve { get; private set; } = true;

	        public String group => m_group;
	        public DateTime deliveryBaseTime => m_deliveryBaseTime;
	        public JobType jobType => m_jobType;
	        public TripDataCollection tripsToData => m_tripsToData;
	        public Trip.TripData tripFromData => m_tripFromData;

	        /// <summary>
	        /// Caches the lookup by id. After load m_facility is null, so the first read queries
	        /// FacilitiesManager. The result is null if the id is unknown or the facility is not a
	        /// FacilityWithSlots.
	        /// </summary>
	        public FacilityWithSlots facility {
		        get {
			        if (m_facility != null) return m_facility;
			        FacilitiesManager facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
			        m_facility = facilitiesManager.FacilityWithId(m_facilityId) as FacilityWithSlots;
			        return m_facility;
		        }
	        }

	        public bool deliveryStarted => m_deliveryStarted;

	        public float timeToFacility { get; private set; }
	        /// <summary>
	        /// The vehicle must set off early by the travel time. For example, a base time of 12:00
	        /// with timeToFacility 25 gives 11:35.
	        /// </summary>
	        public DateTime startTime => m_deliveryBaseTime.AddMinutes(-timeToFacility);

	        public bool withdrawOnDelivery = true;
	        
	        public DeliveryPart(ulong signedContractId, String settingsId, JobType jobType, String group, DateTime deliveryBaseTime, float amount, float price) {
		        this.signedContractId = signedContractId;
		        this.settingsId = settingsId;
		        this.amount = amount;
		        this.price = price;
		        
		        m_deliveryBaseTime = deliveryBaseTime;
		        m_group = group;
		        m_jobType = jobType;

		        m_timeEvent = null;
		        m_tripsToData = null;
	        }

	        /// <summary>
	        /// Releases any routes already held, then picks the best facility among those stocking
	        /// this job type and resolves each move of its supply action into a trip, marking it
	        /// used and recording its data. Returns false, with the facility cleared, if there is
	        /// no facility or any leg fails. The return trip to the supply vehicles' end point is
	        /// optional: if it fails, only a warning is logged and the result is still true.
	        /// </summary>
	        public bool ResolveTrip() {
		        FreeRoutes();
		        
		        List<ILoadFacility_New> facilitiesWhereStockResource = DependencyResolver.Get<FacilitiesManager>().GetFacilities(new List<JobType>() {m_jobType});
		        ExternalRoadsLoader externalRoadsLoader = DependencyResolver.Get<ExternalRoadsLoader>();
		        FacilityWithSlots facility = externalRoadsLoader.GetBestFacility(facilitiesWhereStockResource);

		        // Cleared before the search so that a failed search leaves no facility set.
		        m_facility = null;
		        m_facilityId = 0;

		        if (facility == null)
			        return false;

		        DrateLix.Game.Actions.Action action = externalRoadsLoader.PrepareSupplyAction(facility);
		        m_facility = facility;
		        m_facilityId = m_facility.id;

		        // The supply action is expected to be an ActionList whose actions are all
		        // ActionMoveTS.
		        ActionList<ILoadingVehicle> actionList = action as ActionList<ILoadingVehicle>;
		        m_tripsToData = new TripDataCollection(actionList.actions.Count);
		        
		        foreach (DrateLix.Game.Actions.Action actionI in actionList.actions) {
			        Trip trip = (actionI as ActionMoveTS).ResolveTrip();

			        if (trip == null) {
				        m_facility = null;
				        m_facilityId = 0;
				        m_tripsToData = null;
				        return false;
			        }

			        trip.RouteIsUsed();
			        m_tripsToData.Add(trip.tripData);
		        }

		        ExternalRoadsData.AgentSpawnPoint endPoint = externalRoadsLoader.GetSpawnPoint(ExternalRoadsData.AgentSpawnPointType.endPoint,
			        ExternalRoadsData.SpawnVehiclesType.AirportSupplyVehicles);
		        TrafficSystemManagerSystem trafficSystemManagerSystem = DependencyResolver.Get<TrafficSystemManagerSystem>();
		        LaneSpan lastTripLane = tripsToData.lastTripData.lastLane;
		        Lane lastLane = lastTripLane.lane;
		        
		        // On a road with more than one lane, the return path starts on lane 1 if the last
		        // leg ended on lane 0, and on lane 0 otherwise.
		        if (lastLane.road != null && lastLane.road.lanes.Count > 1)
			        lastLane = lastLane.road.lanes[lastLane.road.GetIndexOfLane(lastLane) == 0 ? 1 : 0];

		        // The path runs from the world position at the end of the last leg's span to the
		        // end point, limited to RoadStaff nodes, from the chosen start lane to the end
		        // point's lane.
		        TrafficRoute.TrafficPathInfo pathInfo = TrafficRoute.TrafficPathInfo.Create(
			        lastTripLane.lane.GetWorldPosition(lastTripLane.end),
			        endPoint.position,
			        false,
			        PathNode.Mask.RoadStaff,
			        lastLane,
			        trafficSystemManagerSystem.trafficSystem.GetLaneWithId(endPoint.laneId));

		        TripInfo tripFromFacilityInfo = trafficSystemManagerSystem.BuildTrip(Seeker.Create(), pathInfo);

		        if (tripFromFacilityInfo.trip == null) {
			        Debug.LogWarning("No trip from facility back to city");
		        }
		        else {
			        tripFromFacilityInfo.trip.RouteIsUsed();
			        m_tripFromData = tripFromFacilityInfo.trip.tripData;
		        }

		        return true;
	        }

	        /// <summary>
	        /// Re-resolves after a facility change or on load. On failure, the warning appears only
	        /// if routes were held before (requireTripResolve false), so retries while already
	        /// unresolved stay silent. The part is then marked unresolved and its pending event is
	        /// cancelled. On success it reschedules with the stored callback.
	        /// </summary>
	        public void TryToStartTimer() {
		        ulong oldFacilityId = m_facilityId;
		        bool resolveRes = ResolveTrip();
				Debug.Log($"try setup delivery supply for old facilityId:{oldFacilityId} with new facilityId:{m_facilityId} result:{resolveRes.ToString()}");
				if (!resolveRes) {
			        if (!requireTripResolve)
				        NotificationManager.ShowWarning(NotificationData.Type.Business, LocalizationManager.GetLocalized("SUPPLY_CANT_BE_COMPLETED_CAPTION"), 
					        String.Format(LocalizationManager.GetLocalized("SUPPLY_CANT_BE_COMPLETED_MESSAGE"), 
						        SuppliesManagement.ResourceContractManager.Data.GetResourceType(m_jobType))
				        );
			        requireTripResolve = true;
			        StopTimer();
			        return;
		        }

		        SetupTimer(tripsToData, m_callback);
	        }

	        /// <summary>
	        /// First scheduling. A failure always warns, and the callback is still stored so that a
	        /// later TryToStartTimer can schedule with it.
	        /// </summary>
	        public void StartTimer(Action<DeliveryPart> callback) {
		        if (!ResolveTrip()) {
			        requireTripResolve = true;
			        m_callback = callback;
			        NotificationManager.ShowWarning(NotificationData.Type.Business, LocalizationManager.GetLocalized("SUPPLY_CANT_BE_COMPLETED_CAPTION"), 
				        String.Format(LocalizationManager.GetLocalized("SUPPLY_CANT_BE_COMPLETED_MESSAGE"), 
					        SuppliesManagement.ResourceContractManager.Data.GetResourceType(m_jobType))
			        );
			        return;
		        }

		        SetupTimer(tripsToData, callback);
	        }

	        /// <summary>
	        /// Returns -1 when no trips are resolved. Otherwise it returns the travel time of all
	        /// legs for the fake vehicle's traffic agent, which startTime treats as minutes.
	        /// </summary>
	        public float GetTimeToFacility() {
		        if (m_tripsToData == null) return -1;
		        ExternalRoadsLoader externalRoadsLoader = DependencyResolver.Get<ExternalRoadsLoader>();
		        return m_tripsToData.GetTimeForTrips(externalRoadsLoader.fakeVehicleAgent.trafficAgent);
	        }
	        
	        /// <summary>
	        /// Stores the callback, marks the part resolved and computes the travel time. It then
	        /// replaces any pending event, so only one event is queued for this part.
	        /// </summary>
	        private void SetupTimer(TripDataCollection tripsDataToFacility, Action<DeliveryPart> callback) {
		        m_callback = callback;
		        requireTripResolve = false;
		        
		        ExternalRoadsLoader externalRoadsLoader = DependencyResolver.Get<ExternalRoadsLoader>();
		        timeToFacility = tripsDataToFacility.GetTimeForTrips(externalRoadsLoader.fakeVehicleAgent.trafficAgent);
		        
		        StopTimer();

		        m_timeEvent = CreateTimeEventForDelivery();
		        TimeManager.AddTimeEvent(m_timeEvent);
	        }

	        /// <summary>
	        /// Safe to call repeatedly; does nothing when no event is pending.
	        /// </summary>
	        public void StopTimer() {
		        if (m_timeEvent == null) return;
		        TimeManager.RemoveTimeEvent(m_timeEvent);
		        m_timeEvent = null;
	        }

	        /// <summary>
	        /// Does nothing once the delivery has started or when nothing is reserved. Otherwise it
	        /// frees every leg and the return trip, then marks the part unresolved so that a second
	        /// call is a no-op.
	        /// </summary>
	        public void FreeRoutes() {
		        if (m_deliveryStarted || requireTripResolve) return;
		        
		        TrafficSystemManagerSystem trafficSystemManagerSystem = DependencyResolver.Get<TrafficSystemManagerSystem>();
		        foreach (Trip.TripData tripData in m_tripsToData.tripDatas) {
			        trafficSystemManagerSystem.FreeRoute(tripData);
		        }
		        trafficSystemManagerSystem.FreeRoute(m_tripFromData);
		        requireTripResolve = true;
	        }

	        public void Remove() {
	        }

	        /// <summary>
	        /// Moves the base time and requeues the event. The travel time is kept, so the start
	        /// time shifts by the same amount.
	        /// </summary>
	        public void ChangeDeliveryTime(DateTime newDeliveryTime) {
		        m_deliveryBaseTime = newDeliveryTime;
		        TimeManager.RemoveTimeEvent(m_timeEvent);
		        m_timeEvent = CreateTimeEventForDelivery();
		        TimeManager.AddTimeEvent(m_timeEvent);
	        }

	        /// <summary>
	        /// The event fires at startTime and carries this part as its user data.
	        /// </summary>
	        private TimeEvent CreateTimeEventForDelivery() {
		        if (startTime < TimeManager.Now)
			        TimeManager.Now.AddMinutes(5);

		        return new TimeEvent(startTime, this, OnDeliveryTimer);
	        }
	        
	        /// <summary>
	        /// Marking the delivery started freezes the part: FreeRoutes, SetupFromSave and
	        /// HandleFacilityStateChange all return early afterwards. The event reference is
	        /// cleared because the event has already fired.
	        /// </summary>
	        private void OnDeliveryTimer(TimeEvent timeEvent) {
		        ResourceStorageManager.DeliveryPart deliveryPart = timeEvent.userData as ResourceStorageManager.DeliveryPart;

		        deliveryPart.m_deliveryStarted = true;
		        m_timeEvent = null;

		        m_callback?.Invoke(deliveryPart);
	        }

	        /// <summary>
	        /// Restores a loaded part. Started parts are not rescheduled, and unresolved ones try
	        /// to resolve from scratch. Resolved ones relink the saved trip data to the traffic
	        /// system, register lane usage for the return trip (if any) and for each leg, and then
	        /// requeue the event.
	        /// </summary>
	        public void SetupFromSave(Action<DeliveryPart> callback) {
		        if (deliveryStarted) return;
		        
		        m_callback = callback;
		        
		        if (requireTripResolve) {
			        TryToStartTimer();
			        return;
		        }
		        
		        TrafficSystemManagerSystem trafficSystemManagerSystem = DependencyResolver.Get<TrafficSystemManagerSystem>();

		        if (m_tripFromData != null) {
			        m_tripFromData.AwakeFromSave(trafficSystemManagerSystem);
			        ActionMoveTS.CollectLanesUsageData(new Trip(m_tripFromData));
		        }
		        
		        m_tripsToData.AwakeFromSave(trafficSystemManagerSystem);

		        foreach (Trip.TripData tripData in m_tripsToData.tripDatas) {
			        ActionMoveTS.CollectLanesUsageData(new Trip(tripData));
		        }

		        m_timeEvent = CreateTimeEventForDelivery();
		        TimeManager.AddTimeEvent(m_timeEvent);
	        }

	        /// <summary>
	        /// Two triggers. While this part is unresolved, any facility being added or turned on
	        /// prompts a retry. Otherwise only its own facility matters: if that facility is
	        /// removed, turned off or moved, the part reroutes to another one.
	        /// </summary>
	        public void HandleFacilityStateChange(ILoadFacility_New loadFacilityNew, FacilitiesManager.FacilityState newState) {
		        if (m_deliveryStarted) return;
		        
		        bool facilityOn = newState == FacilitiesManager.FacilityState.Added || newState == FacilitiesManager.FacilityState.TurnedOn;
		        if (requireTripResolve && facilityOn) {
			        TryToStartTimer();
			        return;
		        }
		        
		        if (loadFacilityNew.entityId != m_facilityId) return;
		        
		        if (newState == FacilitiesManager.FacilityState.Removed
		            || newState == FacilitiesManager.FacilityState.TurnedOff
		            || newState == FacilitiesManager.FacilityState.Moved) {
			        TryToStartTimer();
		        }
	        }

	        /// <summary>
	        /// Delivers without a timer by marking the part started at once. The base time is
	        /// pushed later by the travel time, so 10:00 with a 15-minute trip becomes 10:15.
	        /// </summary>
	        public void SetupInstantDelivery() {
		        requireTripResolve = !ResolveTrip();
		        timeToFacility = GetTimeToFacility();
		        m_deliveryBaseTime = m_deliveryBaseTime.AddMinutes(timeToFacility);
		        m_deliveryStarted = true;
	        }
        }

        /// <summary>
        /// Pools the IResourceStorages of one job type. Each storage keeps unit counts per group
        /// (status key) in amountByGroup. sharedCapacity is the sum of the registered storages'
        /// capacities; sharedAmount is recomputed on every read.
        /// </summary>
        public class Data {
	        public JobType jobType;
	        public System.Action<JobType, int, int> ResourceAmountUpdated;
	        private SuppliesManagement.ResourceContractManager.Data resourceContractData;
            List<IResourceStorage> m_resourceStorages = new List<IResourceStorage>();
            /// <summary>
            /// TakeResources and NextPhase index this by group key, so every group present in a
            /// storage needs an entry here.
            /// </summary>
            public Dictionary<string, SuppliesManagement.ResourceStatusSettings> resourceStatusSettings;

            /// <summary>
            /// Sums every group across all storages. In an unlimited storage a negative count
            /// stands for a full storage and adds its capacity, so capacity 50 with a group at -1
            /// counts 50. The result is never below 0.
            /// </summary>
            public int sharedAmount {
                get {
                    int amount = 0;
                    foreach (var storage in m_resourceStorages) {
                        int itemsCountInStorage = 0;
                        foreach (var item in storage.amountByGroup.Values) {
                            if (item < 0 && storage.unlimitedResources)
                                itemsCountInStorage += storage.capacity;
                            else
                                itemsCountInStorage += item;
                        }
                        if(amount < int.MaxValue )
                        amount += Mathf.Min(itemsCountInStorage, int.MaxValue);
                    }
    
                    return Math.Max(amount, 0);
                }
            }

            public int sharedCapacity { get; private set; }

            public Data(JobType jobType, SuppliesManagement.ResourceContractManager.Data resourceContractData) {
                this.jobType = jobType;
                this.resourceContractData = resourceContractData;
                resourceStatusSettings = SettingsProvider.Get<Dictionary<string, SuppliesManagement.ResourceStatusSettings>>(SettingsProvider.ResourceStatusSettings);
            }

            /// <summary>
            /// Duplicates are ignored. A new storage adds its capacity and triggers a notification.
            /// </summary>
            public void Register(IResourceStorage resourceStorage) {
                if (m_resourceStorages.Contains(resourceStorage))
                    return;

                m_resourceStorages.Add(resourceStorage);
                AddCapacity(resourceStorage.capacity);
            }

            /// <summary>
            /// Returns 0 for an unknown storage. Otherwise the storage is dropped before its
            /// capacity, so the returned overflow is how far the remaining storages' stock exceeds
            /// the reduced capacity. As much of the removed storage's stock as fits is then moved
            /// into the rest.
            /// </summary>
            public int Unregister(IResourceStorage resourceStorage) {
                if (!m_resourceStorages.Contains(resourceStorage))
                    return 0;

                m_resourceStorages.Remove(resourceStorage);
                var res = RemoveCapacity(resourceStorage.capacity);
                RedistributeResourceFromStorage(resourceStorage);
                return res;
            }

            public bool IsRegistered(IResourceStorage resourceStorage) {
                return m_resourceStorages.Contains(resourceStorage);
            }

            public int GetStoragesNumber() {
                return m_resourceStorages.Count;
            }
            
            /// <summary>
            /// Caps a request at the available stock; asking for 8 with 5 shared returns 5.
            /// </summary>
            public int GetPossibleResourcesToTake(int units) {
                if (sharedAmount <= units)
                    return sharedAmount;
                else
                    return units;
            }

            /// <summary>
            /// Walks storages in registration order and groups in key order. A group too small for
            /// the rest of the request is emptied; otherwise the remainder is subtracted and the
            /// walk stops. One rate is added per unit from the group's perUnitRate. A negative
            /// group in an unlimited storage meets any remainder without being decremented.
            /// Example: with A=3 and B=10, taking 5 empties A (three A rates) and leaves B=8 (two B
            /// rates).
            /// </summary>
            public List<float> TakeResources(int units) {
                List<float> movementSpeeds = new List<float>(units);
                
                foreach (var resourceStorage in m_resourceStorages) {
                    // The keys are copied so the dictionary can be written while iterating.
                    foreach (var item in new List<String>(resourceStorage.amountByGroup.Keys)) {
                        if (units == 0)
                            break;

	                    if (units <= resourceStorage.amountByGroup[item] || (resourceStorage.unlimitedResources && resourceStorage.amountByGroup[item] < 0)) {
		                    if(!resourceStorage.unlimitedResources)
		                        resourceStorage.amountByGroup[item] -= units;
		                    for (int i = 0; i < units; i++) { 
                                movementSpeeds.Add(resourceStatusSettings[item].perUnitRate);
                            }

		                    units = 0;
		                    break;
	                    }

	                    var amount = resourceStorage.amountByGroup[item];
	                    resourceStorage.amountByGroup[item] = 0;
	                    units -= amount;
	                    for (int i = 0; i < amount; i++) {
		                    movementSpeeds.Add(resourceStatusSettings[item].perUnitRate);
	                    }
                    }
                }

                ResourceAmountUpdated?.Invoke(this.jobType, this.sharedAmount, sharedCapacity);
                return movementSpeeds;
            }

            /// <summary>
            /// Fills storages in order, each up to its capacity minus GetAmount(), and creates the
            /// group key in every storage it visits. Units beyond the total free space are dropped.
            /// Example: free space of 4 and 10, adding 7, puts 4 in the first storage and 3 in the
            /// second.
            /// </summary>
            public void AddResources(string group, int units) {
                foreach (var resourceStorage in m_resourceStorages) {

                    if (!resourceStorage.amountByGroup.ContainsKey(group))
                        resourceStorage.amountByGroup.Add(group, 0);

                    var amountMissing = resourceStorage.capacity - resourceStorage.GetAmount();
                    if (amountMissing >= units) {
                        resourceStorage.amountByGroup[group] += units;
                        break;
                    }

                    resourceStorage.amountByGroup[group] += amountMissing;
                    units -= amountMissing;
                }

                ResourceAmountUpdated?.Invoke(this.jobType, this.sharedAmount, sharedCapacity);
            }

            private void AddCapacity(int capacity) {
                sharedCapacity += capacity;
                ResourceAmountUpdated?.Invoke(this.jobType, this.sharedAmount, sharedCapacity);
            }

            /// <summary>
            /// The notification reuses the amount computed once here rather than reading
            /// sharedAmount again.
            /// </summary>
            private int RemoveCapacity(int capacity) {
                sharedCapacity -= capacity;
                var overflow = 0;
                var tempSharedAmmount = sharedAmount;
                if (tempSharedAmmount > sharedCapacity)
                {
                    overflow = Math.Max(0, tempSharedAmmount - sharedCapacity);
                }
                ResourceAmountUpdated?.Invoke(this.jobType, tempSharedAmmount, sharedCapacity);
                return overflow;
            }

            public int GetNextDeliveriesCount(int maxCount) {
                return resourceContractData.GetNextDeliveriesCount(maxCount);
            }

            /// <summary>
            /// Expects the storage to be already unregistered, as Unregister does, so that
            /// AddResources spreads its stock over the other storages. Unlimited storages, and a
            /// pool that is already full, are skipped. Each group moves min(amount, free space),
            /// and the moved units are taken off the source. The loop stops when a group only
            /// partly fits or the capacity is reached. Example: with 6 free and X=4, Y=5, X moves 4
            /// and Y moves 2, leaving Y=3.
            /// </summary>
            public void RedistributeResourceFromStorage(IResourceStorage resourceStorage) {
                int currentAmount = sharedAmount;
                if (currentAmount >= sharedCapacity || resourceStorage.unlimitedResources)
                    return;

                foreach (var group in resourceStorage.amountByGroup.Keys.ToArray()) {
                    int amount = resourceStorage.amountByGroup[group];
                    int moreSpace = Mathf.Min(amount, sharedCapacity - currentAmount);
                    AddResources(group, moreSpace);
                    currentAmount += moreSpace;
                    resourceStorage.amountByGroup[group] = amount - moreSpace;
                    if (moreSpace != amount)
                        break;

                    if (currentAmount == sharedCapacity)
                        return;
                }
            }

            public IEnumerable<ResourceStorageManager.DeliveryPart> GetNextDeliveries(int count) {
                return resourceContractData.GetNextDeliveries(count);
            }

            /// <summary>
            /// Returns false, with Now as the time, when no delivery is scheduled; otherwise
            /// returns the base time of the next part.
            /// </summary>
            public bool GetNextDeliveryTime(out DateTime deliveryTime) {
                var nextDeliveryParts = resourceContractData.GetNextDeliveries(1);
                bool haveNextDelivery = false;
                deliveryTime = TimeManager.Now;

                foreach (var deliveryPart in nextDeliveryParts) {
                    deliveryTime = deliveryPart.deliveryBaseTime;
                    haveNextDelivery = true;
                }

                return haveNextDelivery;
            }

            /// <summary>
            /// Re-keys each storage's amounts under each group's nextDeliveryStatus and merges
            /// groups that share a target. A snapshot is taken because the dictionary is cleared
            /// first. Example: A=3 and B=2, both with next status B, become B=5.
            /// </summary>
            public void NextPhase() {
	            foreach (IResourceStorage resourceStorage in m_resourceStorages) {
		            Dictionary<String, int> amountsSnapshot = new Dictionary<string, int>(resourceStorage.amountByGroup);
                    
		            resourceStorage.amountByGroup.Clear();

		            foreach (var resourceAmount in amountsSnapshot) {
			            String nextStatus = resourceStatusSettings[resourceAmount.Key].nextDeliveryStatus;

			            if (!resourceStorage.amountByGroup.TryGetValue(nextStatus, out int amount))
				            resourceStorage.amountByGroup.Add(nextStatus, 0);

			            resourceStorage.amountByGroup[nextStatus] += resourceAmount.Value;
		            }
	            }

                ResourceAmountUpdated?.Invoke(this.jobType, this.sharedAmount, sharedCapacity);
            }

            /// <summary>
            /// Totals per group across storages, skipping zero entries. Negative unlimited counts
            /// are added as they are, unlike in sharedAmount.
            /// </summary>
            public Dictionary<string, int> GetSharedStatusAndAmount() {
	            Dictionary<string, int> sharedAmountByGroup = new Dictionary<string, int>();
	            foreach (IResourceStorage resourceStorage in m_resourceStorages) {
		            foreach (var amountByGroup in resourceStorage.amountByGroup) {
			            if (amountByGroup.Value == 0)
				            continue;
			            
			            if (!sharedAmountByGroup.TryGetValue(amountByGroup.Key, out int amount))
				            sharedAmountByGroup.Add(amountByGroup.Key, 0);

			            sharedAmountByGroup[amountByGroup.Key] += amountByGroup.Value;
		            }
	            }

	            return sharedAmountByGroup;
            }
        }

        /// <summary>
        /// One Data per job type, filled lazily by Setup; an empty map means setup has not run yet.
        /// </summary>
        private System.Collections.Generic.Dictionary<JobType, Data> m_dataByJobType = new System.Collections.Generic.Dictionary<JobType, Data>();
        private String LOW_RESOURCE_NOTIFICATION = "{0}_LOW_RESOURCE_NOTIFICATION";

        public ResourceStorageManager(int x) {
            ObserversManager<OperationalManager.IListener>.Add(this);
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            ObserversManager<OperationalManager.IListener>.Remove(this);
        }

        /// <summary>
        /// Builds the map on first use. A job type not in ResourceHelper.types throws
        /// KeyNotFoundException.
        /// </summary>
        public ResourceStorageManager.Data GetStorageData(JobType jobType) {
            Setup();
            return m_dataByJobType[jobType];
        }
        
        /// <summary>
        /// Reads the map without calling Setup, so nothing advances before the first setup.
        /// </summary>
        public void OperationsChanged(OperationalManager.OpInfo newInfo) {
	        foreach (KeyValuePair<JobType,ResourceStorageManager.Data> keyValuePair in m_dataByJobType)
		        keyValuePair.Value.NextPhase();
        }

        #region Helpers

        /// <summary>
        /// Builds only when the map is empty, so after PrepareToLoadGame clears it the next call
        /// creates fresh Data objects with no storages.
        /// </summary>
        private void Setup() {
            if (m_dataByJobType.Count == 0) {
                var resourceContractManager = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>();
                foreach (var jobType in ResourceHelper.types) {
					ResourceStorageManager.Data data = new ResourceStorageManager.Data(jobType, resourceContractManager.GetData(jobType));
					data.ResourceAmountUpdated += NotifyListeners;
                    m_dataByJobType.Add(jobType, data);
                }
            }
        }

        /// <summary>
        /// Pushes current amounts for every job type. NotifyListeners is detached while the
        /// delegate runs, so other subscribers get the update without the low-resource check. It is
        /// then reattached and IListener observers are called directly, once per type.
        /// </summary>
        private void Notify() {
            Setup();
            
            foreach (var keyValuePair in m_dataByJobType) {
                var value = keyValuePair.Value;
                value.ResourceAmountUpdated -= NotifyListeners;
                value?.ResourceAmountUpdated?.Invoke(keyValuePair.Key, value.sharedAmount, value.sharedCapacity);
                
                value.ResourceAmountUpdated += NotifyListeners;
                ObserversManager<IListener>.ForEach(x => x.ResourceAmountUpdated(keyValuePair.Key, value.sharedAmount, value.sharedCapacity));
            }
        }

        /// <summary>
        /// Forwards the update, then checks fill. Zero capacity skips the check. At or below 10%
        /// (for example 9 of 100) a warning is raised.
        /// </summary>
        private void NotifyListeners(JobType jobType, int shared, int capacity) {
            ObserversManager<IListener>.ForEach(x => x.ResourceAmountUpdated(jobType, shared, capacity));

            if (capacity == 0)
                return;
            
	        // The same limit drives the comparison and the percentage in the message (limit * 100
	        // = 10).
	        float limit = 0.1f;
            float fillPercent = (((float)shared / (float)capacity));
            if (fillPercent <= limit) {
                GenerateLowResourceNotification(jobType, shared, capacity, limit);
            } else {
                var t = NotificationManager.IsNotificationTriggered(String.Format(LOW_RESOURCE_NOTIFICATION, jobType));
	            // if the notification has been moved to delivered bills, reset time so it doesnt trigger again
                if (t != null && t.entityId != 0) {
                    t.entityId = 0;
	                t.time = t.time.AddMinutes(30);
                }
            }
        }

        /// <summary>
        /// Suppressed while loading, when stock is zero, when fill is above the limit, and within
        /// 30 minutes of an earlier warning that still carries an entity id. The message shows the
        /// item, the percentage, shared and capacity, and the next delivery time or a not-available
        /// text. The shown notification id is recorded with the current time so that later calls
        /// can throttle.
        /// </summary>
        private void GenerateLowResourceNotification(JobType jobType, int shared, int capacity, float limit) {
            if (Global.isLoading)
                return;

            var type = String.Format(LOW_RESOURCE_NOTIFICATION, jobType);
            var notification = NotificationManager.IsNotificationTriggered(type);
            if (notification != null) {
                if (Time.TimeManager.Now <= notification.time.AddMinutes(30) && notification.entityId != 0)
	                return;
            }

            if (shared == 0)
                return;

            if (((float)shared / (float)capacity) > limit)
	            return;
            
            LocalizationManager lm = DependencyResolver.Get<LocalizationManager>();
            String item = SuppliesManagement.ResourceContractManager.GetDisplayResourceString(jobType);

            DateTime deliveryTime;
            bool hasTime = GetStorageData(jobType).GetNextDeliveryTime(out deliveryTime);

            ulong res = NotificationManager.ShowWarning(
                NotificationData.Type.Economy,
                String.Format(lm.GetLocalizedString("SUPPLY_RESOURCE_LIMIT_REACHED_CAPTION"), item),
                String.Format(
                    lm.GetLocalizedString("SUPPLY_RESOURCE_LIMIT_REACHED_MESSAGE"), item, limit * 100, shared, capacity, 
                    hasTime ? deliveryTime.ToShortTimeString() : lm.GetLocalizedString("NOT_AVAILABLE_MSG")),
	            0,
	            false);
            
            NotificationManager.NotificationTriggered(type, Time.TimeManager.Now, res);
        }

        /// <summary>
        /// Setting the warning's time to now plus unloadTime moves the 30-minute throttle window.
        /// With unloadTime 10, no new warning appears for 40 minutes while the entity id stays
        /// nonzero.
        /// </summary>
        public void NewResourceSupplyArrived(JobType jobType, float unloadTime) {
	        var t = NotificationManager.IsNotificationTriggered(String.Format(LOW_RESOURCE_NOTIFICATION, jobType));
	        // if the notification has been moved to delivered bills, reset time so it doesnt trigger again
	        if (t != null && t.entityId != 0) {
		        t.time = Time.TimeManager.Now.AddMinutes(unloadTime);
	        }
        }
        #endregion

        #region Saving
        
        public void NewGame(GameSetup gameSetup) {
            Setup();
        }

        public void NewGameLoaded(GameSetup gameSetup) {
            Notify();
        }

        public void SaveGame(SaveData saveData) {
        }

        /// <summary>
        /// Clearing here means LoadGame's Setup builds fresh Data objects, and Loaded then pushes
        /// their amounts to observers.
        /// </summary>
        public void PrepareToLoadGame() {
            m_dataByJobType.Clear();
        }

        public void LoadGame(SaveData saveData) {
            Setup();
        }

        public void Loaded(SaveData saveData) {
            Notify();
        }
        
        #endregion
    }
}
