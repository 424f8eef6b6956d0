/*
 * A slot container for an airliner ramp. It holds serialized slots, each tied to a job type and an
 * airliner section used as its hatch, and builds the movement actions that bring loading vehicles
 * in and take them out. Lanes carry a type and are resolved lazily: the entry and exit lanes are
 * the first lane of their type, and the waiting lanes are all lanes of that type.
 * SetupWithAirliner assigns each slot's airliner and hatch, and a slot without a hatch gives no
 * entry action. Vehicles approach the container's entry point, enter at a belt loader's tug spot
 * or directly at the hatch, and leave through the exit lane or the opposite lane of their current
 * road.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Actions;
using TrafficSystem;
using DrateLix.Utilities;
using System.Linq;
using DrateLix.Airliners;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class AirlinerParkingSlotsContainer : SlotsContainer
{
    public override uint busySlotsCount
    {
        get
        {
            // Counts slots with busy set. AreSlotsFree gives the same answer as a count of zero
            // but stops at the first busy slot.
            uint busyCount = 0;
            foreach (var slot in m_slotsData.slots)
                if (slot.busy)
                    busyCount++;
            return busyCount;
        }
    }
    protected override IEnumerable<BaseSlot> m_slots => m_slotsData.slots;

    [SerializeField]
    private AirlinerParkingSlot.Data m_slotsData;
    [SerializeField]
    private Transform m_entryPoint;
    [SerializeField]
    private List<FacilityWithSlots.LaneWithType> m_lanes;
    private List<FacilityWithSlots.LaneWithType> m_waitingLanes;
    private FacilityWithSlots.LaneWithType m_entryLane;
    private FacilityWithSlots.LaneWithType m_exitLane;
    public override int slotsCount => m_slotsData.slots.Count;

    private void Awake()
    {
        m_slotsData.Awake(this);
    }

    private List<FacilityWithSlots.LaneWithType> waitingLanes
    {
        get
        {
            // Cached on first read, so changes to m_lanes after that are not seen.
            if (m_waitingLanes != null)
                return m_waitingLanes;
            m_waitingLanes = new List<FacilityWithSlots.LaneWithType>();
            m_waitingLanes.AddRange(GetLanesWithType(FacilityWithSlots.LaneWithType.LaneType.waitingLane));
            return m_waitingLanes;
        }
    }
    /// <summary>
    /// ?? caches the first lane of each type. When there is none, the result is null and the search
    /// runs again on every read.
    /// </summary>
    private FacilityWithSlots.LaneWithType entryLane => m_entryLane ?? (m_entryLane = GetLaneWithType(FacilityWithSlots.LaneWithType.LaneType.entryLane));
    private FacilityWithSlots.LaneWithType exitLane => m_exitLane ?? (m_exitLane = GetLaneWithType(FacilityWithSlots.LaneWithType.LaneType.exitLane));

    private IEnumerable<FacilityWithSlots.LaneWithType> GetLanesWithType(FacilityWithSlots.LaneWithType.LaneType laneType)
    {
        foreach (var lane in m_lanes)
            if (lane.type == laneType)
                yield return lane;
    }

    private FacilityWithSlots.LaneWithType GetLaneWithType(FacilityWithSlots.LaneWithType.LaneType laneType)
    {
        // Returns the first match in m_lanes order, or null when none matches.
        foreach (var lane in GetLanesWithType(laneType))
            return lane;
        return null;
    }

    public override BaseSlot GetSlot(int slotId)
    {
        return m_slotsData.GetSlot(slotId);
    }

    public override bool AreSlotsFree()
    {
        return !m_slotsData.slots.Any(slot => slot.busy);
    }

    public override Vector3 GetEntryPoint()
    {
        return m_entryPoint.position;
    }

    public override Action GetApproachAction(ILoadingVehicle staff)
    {
        // With no entry lane configured, the whole expression is null and the path has no target
        // lane.
        Lane entryLane = this.entryLane?.lane.lane; 
        VehicleAgent.MovingDirection entryDirection = VehicleAgent.MovingDirection.forward;
        // Exactly one waiting lane overrides the entry lane and its direction. With zero or
        // several waiting lanes, the entry lane is used with forward movement.
        if (waitingLanes.Count == 1)
        {
            entryLane = waitingLanes[0].lane.lane;
            entryDirection = waitingLanes[0].movingDirection;
        }

        var entryPoint = GetEntryPoint();
        // The staff is cast to AirfieldStaff here and to AirfieldStrategyStaff below; a vehicle of
        // neither type throws InvalidCastException.
        TrafficRoute.TrafficPathInfo pathInfo = TrafficRoute.TrafficPathInfo.Create((SerializableVector3) staff.GetTransform().position, (SerializableVector3) entryPoint,
            false, Pathfinding.PathNode.Mask.RoadStaff, ((AirfieldStaff) staff).trafficAgent.currentMovementLane, entryLane);

        TrafficSystem.VehicleAgent agent = ((AirfieldStrategyStaff)staff).trafficAgent;
        agent.movingDirection = entryDirection;
        return ActionMoveTS.Create(agent, pathInfo, true);
    }

    /// <summary>
    /// Hands out sections per job type in slot order. The n-th slot of a job type gets section
    /// number n-1 while the airliner has that many sections, and later slots keep a null hatch. For
    /// example, three slots of one job type and two sections of it give hatches 0, 1 and null.
    /// </summary>
    public void SetupWithAirliner(Airliner airliner)
    {
        AirlinerSectionsController sectionsController = airliner.sectionsController;
        var sectionCounters = new Dictionary<JobType, (int used, int total)>();
        for (int i = 0; i < m_slotsData.slots.Count; i++)
        {
            var slot = m_slotsData.slots[i];
            slot.airliner = airliner;
            slot.hatch = null;
            var jobType = slot.jobType;
            (int used, int total) counter;
            // The tuple is a value type, so its updated count is written back to the dictionary on
            // every pass.
            if (!sectionCounters.TryGetValue(jobType, out counter))
            {
                counter.used = 0;
                counter.total = sectionsController.GetSectionsCountForJobType(jobType);
            }

            if (counter.used < counter.total)
                slot.hatch = sectionsController.GetSectionByNumber(jobType, counter.used++);

            sectionCounters[jobType] = counter;
        }
    }

    [Serializable]
    public class AirlinerParkingSlot : BaseSlot<AirlinerParkingSlotsContainer>
    {
        [Serializable]
        public class Data : SlotsData<AirlinerParkingSlot>
        {}
        
        /// <summary>
        /// When the hatch's ready attaching unit is not a belt loader, this flag decides between a
        /// direct move and no entry action.
        /// </summary>
        public bool m_loaderUsesDirectPath;

        [SerializeField]
        private JobTypeProperty m_jobType;
        
        public AirlinerSection hatch;
        public Airliner airliner;
        
        public JobType jobType => m_jobType.jobType;
        
        private Action ActionAttachToBeltLoader(ILoadingVehicle vehicle, AirfieldBeltLoader beltLoader)
        {
            VehicleAgentProxy proxy = vehicle.GetTransform().GetComponent<VehicleAgentProxy>();

            proxy.pathDestinationDirection = beltLoader.tugSpot.transform.rotation.eulerAngles;
            // The destination is the tug spot offset by -9. An extra lane appended from there to
            // the spot offset by +3 ends the trip.
            proxy.pathDestination = beltLoader.tugSpot.GetPositionWithOffset(-9f);
            List<Lane> lanes = proxy.CreateTripToPoint();
            lanes.Add(new Lane(proxy.pathDestination, beltLoader.tugSpot.GetPositionWithOffset(3f)));

            Trip trip = new Trip(lanes.ToArray());

            var ts = DependencyResolver.Get<TrafficSystemManagerSystem>(true);
            // The trip is registered with the traffic system before the move action is built on
            // it.
            ts.trafficSystem.RegisterIndependentTrip(trip);

            return ActionMoveTS.Create(proxy.trafficAgent, new TripInfo(null, trip), TrafficSystem.VehicleAgent.MovingDirection.forward);
        }

        private Action ActionAttachDirectly(ILoadingVehicle vehicle)
        {
            return hatch.GetMoveInAction(vehicle, jobType);
        }

        public override Action GetEntryAction(ILoadingVehicle vehicle)
        {
            Action action = null;

            // Slots that SetupWithAirliner left without a section give no entry action.
            if (hatch == null)
                return action;
            
            // When the hatch has a ready attaching unit, a belt loader leads to the tug-spot
            // route. Any other unit leads to a direct move only if m_loaderUsesDirectPath is set.
            // Without a ready unit, both remaining branches attach directly.
            if (hatch.attachingUnitIsReady && hatch.entity.attachingUnitEntity != null)
            {
                var beltLoader = ActorsManager.Get(hatch.entity.attachingUnitEntity.id) as AirfieldBeltLoader;
                if (beltLoader != null)
                {
                    action = ActionAttachToBeltLoader(vehicle, beltLoader);
                }
                else if (m_loaderUsesDirectPath)
                {
                    action = ActionAttachDirectly(vehicle);
                }
                else
                {
                    action = null;
                }
            }
            else if (vehicle is IAttachingUnit)
            {
                action = ActionAttachDirectly(vehicle);
            }
            else
            {
                action = ActionAttachDirectly(vehicle);
            }

            return action;
        }

        public override Action LoadEntryAction(ILoadingVehicle staff, GlobalEntity entity)
        {
            // Rebuilds a saved move from its entity. The staff must be an IMover and the entity an
            // ActionMoveEntity, or the casts throw.
            return ActionMove.Create((IMover)staff, (ActionMove.ActionMoveEntity)entity);
        }

        public override Action GetExitAction(ILoadingVehicle vehicle) {
            // A null hatch is read as the vehicle bringing its own hatch. Such a vehicle leaves by
            // the lane opposite its current one when its road has one, otherwise by the exit lane,
            // and no action is returned.
            bool vehicleHasOwnHatch = hatch == null;
            VehicleAgentProxy proxy = vehicle.GetTransform().GetComponent<VehicleAgentProxy>();
            // Requires a configured exit-type lane; with none, container.exitLane is null and this
            // line throws.
            Lane exitLane = container.exitLane.lane.lane;

            if(vehicleHasOwnHatch && proxy != null) {
                Lane currLane = proxy.trafficAgent.currentMovementLane;
                if (currLane?.road != null) {
                    Lane opLane;
                    if ((opLane = currLane.road.GetOppositeTo(currLane)) != null)
                        exitLane = opLane;
                }
            }

            if (proxy != null) {
                // The agent is put on the chosen lane and stopped, even when no exit action
                // follows.
                proxy.trafficAgent.ChangeAgentCurrentLane(exitLane);
                proxy.trafficAgent.velocity = 0;
            }

            if (!vehicleHasOwnHatch)
            {
                return hatch.GetMoveFromAction(vehicle, jobType, exitLane);
            }

            return null;
        }

        public override Action LoadExitAction(ILoadingVehicle staff, GlobalEntity entity)
        {
            return ActionMove.Create((IMover)staff, (ActionMove.ActionMoveEntity)entity);
        }
    }
}
