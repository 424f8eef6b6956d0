/*
 * A SlotsContainer whose slots are road-traffic stops. It reports slot counts and busy state from
 * serialized slot data. It also builds ActionMoveTS movement actions that drive a vehicle's
 * traffic agent to the entry point, into a slot, and out along an exit lane. Entry, exit and
 * waiting lanes are picked by type from a configured list on first use and cached. When no usable
 * lane exists, paths fall back to a slot's in/out road. Awake must hand this container to the slot
 * data before slots are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using TrafficSystem;
using static TrafficSystem.TrafficRoute;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class TrafficSlotsContainer : SlotsContainer
{
	protected override IEnumerable<BaseSlot> m_slots => m_slotsData.slots;

	public override uint busySlotsCount => (uint)m_slotsData.slots.Count((TrafficSlot c) => c.busy);

	public override int slotsCount => m_slotsData.slots.Count;

	private void Awake()
	{
		m_slotsData.Awake(this);
	}

	/// <summary>
	/// Yields lanes of the given type lazily, in list order.
	/// </summary>
	private IEnumerable<FacilityWithSlots.LaneWithType> lanesWithType(FacilityWithSlots.LaneWithType.LaneType laneType)
	{
		foreach (FacilityWithSlots.LaneWithType lane in m_lanes)
		{
			if (lane.type == laneType)
			{
				yield return lane;
			}
		}
	}

	/// <summary>
	/// First lane of the type, or null when there is none.
	/// </summary>
	private FacilityWithSlots.LaneWithType laneWithType(FacilityWithSlots.LaneWithType.LaneType laneType)
	{
		foreach (FacilityWithSlots.LaneWithType item in lanesWithType(laneType))
		{
			return item;
		}
		return null;
	}

	/// <summary>
	/// Exactly one waiting lane overrides the entry lane; with zero or several waiting lanes, the
	/// entry lane is used. If neither gives a lane, the point is the road-direction lane end of the
	/// first slot's road, which needs at least one slot. Otherwise it is m_entryPoint's position,
	/// whichever lane was chosen.
	/// </summary>
	public override Vector3 GetEntryPoint()
	{
		Lane waitingLane = entryLane?.lane.lane;
		if (waitingLanes.Count == 1)
		{
			waitingLane = waitingLanes[0].lane.lane;
		}
		if (waitingLane == null)
		{
			waitingLane = m_slotsData.slots[0].inOutRoad.road.LaneWithRoadDirection();
			return waitingLane.endPoint;
		}
		return m_entryPoint.position;
	}

	/// <summary>
	/// Chooses the lane the same way as GetEntryPoint, so the path target and end lane agree. The
	/// moving direction comes from the single waiting lane, otherwise forward. It is set on the
	/// agent as a side effect before the action is created.
	/// </summary>
	public override Action GetApproachAction(ILoadingVehicle staff)
	{
		Lane lane = entryLane?.lane.lane;
		TrafficSystem.VehicleAgent.MovingDirection item = TrafficSystem.VehicleAgent.MovingDirection.forward;
		if (waitingLanes.Count == 1)
		{
			lane = waitingLanes[0].lane.lane;
			item = waitingLanes[0].movingDirection;
		}
		if (lane == null)
		{
			lane = m_slotsData.slots[0].inOutRoad.road.LaneWithRoadDirection();
		}
		Vector3 entryPoint = GetEntryPoint();
		// The path starts on the agent's current lane and ends on the chosen lane.
		TrafficPathInfo trafficPathInfo = TrafficPathInfo.Create(staff.GetPosition(), entryPoint, needFullPathToPoint: false, Pathfinding.PathNode.Mask.RoadStaff, staff.trafficAgent.currentMovementLane, lane);
		staff.trafficAgent.movingDirection = item;
		return ActionMoveTS.Create(staff.trafficAgent, trafficPathInfo);
	}

	public override BaseSlot GetSlot(int slotId)
	{
		return m_slotsData.GetSlot(slotId);
	}

	public override bool AreSlotsFree()
	{
		return !m_slotsData.slots.Any((TrafficSlot slot) => slot.busy);
	}

	public override bool HasFreeSlots()
	{
		return m_slotsData.slots.Any((TrafficSlot slot) => !slot.busy);
	}

	private List<FacilityWithSlots.LaneWithType> waitingLanes
	{
		get
		{
			// Built once. Later changes to m_lanes are not picked up.
			if (m_waitingLanes != null)
			{
				return m_waitingLanes;
			}
			m_waitingLanes = new List<FacilityWithSlots.LaneWithType>();
			m_waitingLanes.AddRange(lanesWithType(FacilityWithSlots.LaneWithType.LaneType.waitingLane));
			return m_waitingLanes;
		}
	}

	private FacilityWithSlots.LaneWithType entryLane
	{
		get
		{
			// When no entry lane exists, the cached value stays null, so the lookup repeats on
			// every access.
			return m_entryLane ?? (m_entryLane = laneWithType(FacilityWithSlots.LaneWithType.LaneType.entryLane));
		}
	}

	public FacilityWithSlots.LaneWithType exitLane
	{
		get
		{
			return m_exitLane ?? (m_exitLane = laneWithType(FacilityWithSlots.LaneWithType.LaneType.exitLane));
		}
	}

	[SerializeField]
	private TrafficSlot.Data m_slotsData;

	[SerializeField]
	private Transform m_entryPoint;

	[SerializeField]
	private List<FacilityWithSlots.LaneWithType> m_lanes;

	private List<FacilityWithSlots.LaneWithType> m_waitingLanes;

	private FacilityWithSlots.LaneWithType m_entryLane;

	private FacilityWithSlots.LaneWithType m_exitLane;

	[Serializable]
	public class TrafficSlot : BaseSlot<TrafficSlotsContainer>
	{
		[Serializable]
		public class Data : SlotsData<TrafficSlot>
		{
		}

		/// <summary>
		/// When the slot position is not taken from a transform, the road is the position's source,
		/// cast explicitly. A source of another type throws.
		/// </summary>
		public TrafficSystemRoad inOutRoad
		{
			get
			{
				if (!m_useTransformAsSlotPosition)
				{
					return (TrafficSystemRoad)m_slotPosition.source;
				}
				return m_inOutRoad;
			}
		}

		/// <summary>
		/// A road with more than one lane means the vehicle leaves on the lane facing against the
		/// road direction.
		/// </summary>
		private bool needsFlipTurnAround => inOutRoad.road.lanes.Count > 1;
		public override Vector3 position
		{
			get
			{
				if (!m_useTransformAsSlotPosition)
				{
					return m_slotPosition.position;
				}
				return base.position;
			}
		}

		public override Action GetEntryAction(ILoadingVehicle vehicle)
		{
			FacilityWithSlots.LaneWithType entryLane = container.entryLane;
			TrafficSystem.VehicleAgent trafficAgent = vehicle.trafficAgent;
			// Without an entry lane, the agent gets the default moving direction.
			trafficAgent.movingDirection = entryLane?.movingDirection ?? default(TrafficSystem.VehicleAgent.MovingDirection);
			SerializableVector3 fromPoint = vehicle.GetPosition();
			SerializableVector3 toPoint = position;
			bool multiPath = false;
			Pathfinding.PathNode.Mask mask = Pathfinding.PathNode.Mask.RoadStaff;
			Lane waitingLane = entryLane?.lane.lane;
			if (waitingLane == null)
			{
				waitingLane = trafficAgent.currentMovementLane;
			}
			// The path starts on the entry lane, or on the agent's current lane when there is
			// none. It ends on the slot road's lane in road direction.
			TrafficPathInfo trafficPathInfo = TrafficPathInfo.Create(fromPoint, toPoint, multiPath, mask, waitingLane, inOutRoad.road.LaneWithRoadDirection());
			ActionMoveTS obj = ActionMoveTS.Create(trafficAgent, trafficPathInfo);
			obj.movementDirection = trafficAgent.movingDirection;
			return obj;
		}

		public override Action LoadEntryAction(ILoadingVehicle staff, GlobalEntity entity)
		{
			// The vehicle must be an AirfieldStrategyStaff and the entity an ActionMoveTSEntity. A
			// vehicle of another type gives null, and reading trafficAgent throws.
			return ActionMoveTS.Create(((object)staff as AirfieldStrategyStaff).trafficAgent, (ActionMoveTS.ActionMoveTSEntity)(object)entity);
		}

		public override Action GetExitAction(ILoadingVehicle vehicle)
		{
			FacilityWithSlots.LaneWithType laneWithType = container.exitLane;
			TrafficSystem.VehicleAgent trafficAgent = (vehicle as AirfieldStrategyStaff).trafficAgent;
			trafficAgent.movingDirection = laneWithType?.movingDirection ?? default(TrafficSystem.VehicleAgent.MovingDirection);
			Lane currentLane;
			// On a multi-lane road the agent is moved onto the opposite lane first, so the exit
			// path starts there.
			if (needsFlipTurnAround)
			{
				currentLane = inOutRoad.road.LaneWithNonRoadDirection();
				trafficAgent.ChangeAgentCurrentLane(currentLane);
			}
			else
			{
				currentLane = trafficAgent.currentMovementLane;
			}
			Lane lane2 = laneWithType?.lane.lane;
			// Without an exit lane the vehicle drives to the end of its current lane.
			if (lane2 == null)
			{
				lane2 = currentLane;
			}
			Lane lane = lane2;
			TrafficPathInfo trafficPathInfo = TrafficPathInfo.Create(vehicle.GetPosition(), lane.endPoint, needFullPathToPoint: false, Pathfinding.PathNode.Mask.RoadStaff, currentLane, lane);
			// Velocity is zeroed so the exit move starts from rest.
			trafficAgent.velocity = 0f;
			return ActionMoveTS.Create(trafficAgent, trafficPathInfo);
		}

		public override Action LoadExitAction(ILoadingVehicle staff, GlobalEntity entity)
		{
			return ActionMoveTS.Create(((object)staff as AirfieldStrategyStaff).trafficAgent, (ActionMoveTS.ActionMoveTSEntity)(object)entity);
		}

		/// <summary>
		/// Returns the same lane choice GetExitAction uses for leaving the slot.
		/// </summary>
		public Lane SlotExitLane()
		{
			if (!needsFlipTurnAround)
			{
				return inOutRoad.road.LaneWithRoadDirection();
			}
			return inOutRoad.road.LaneWithNonRoadDirection();
		}

		[SerializeField]
		private bool m_useTransformAsSlotPosition;

		[SerializeField]
		private TrafficSystemRoad m_inOutRoad;

		[SerializeField]
		private FacilityWithSlots.PointOnLane m_slotPosition;
	}
}
