/*
 * Runs a one-way corridor checkpoint that also acts as a pathfinding gateway. It registers with
 * GatewaysManager in Init and unregisters in PrepareToDestroy. Each queue length change becomes
 * the gateway's passenger weight, so route searches compare the corridor's queue cost with other
 * routes. The entrance animation and a screen material follow service state: they open on every
 * actual change and close when a passenger arrives for verification. Gateway calls create
 * ActionOneWay actions whose entities are built from this checkpoint's entity.
 */
using System;
using Pathfinding;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Gateways;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class CheckPointOneWay: CheckPointStaff, IGateway
{
	[Serializable]
	public class CheckPointOneWayEntity: CheckPointStaffEntity
	{
		public CheckPointOneWayEntity(State state, string prefabName) : base(state, prefabName)
		{
		}

		public CheckPointOneWayEntity(string prefabName):base(State.Free, prefabName)
		{
			
		}
	}

	public PathNodeActor[] waitingPoints;
	public Gateway gateway;
	private RequestsManager m_requestManager;

	public new CheckPointOneWayEntity entity => GetEntity<CheckPointOneWayEntity>();

    /// <summary>
    /// Returning true lets the base IsReadyForServicing, and so TryToProvideService, enable service
    /// even when the staff list is empty.
    /// </summary>
    public override bool HasWorker()
	{
		return true;
	}

	public override float currentCapacityPerHour
	{
		get { return capacityPerHour; }
	}

	[SerializeField]
	private float m_pathToVerificationLength = 15f;

	private float m_averagePaxSpeed = 0.14f;

	// Use this for initialization
	protected override void Init()
	{
		base.Init();

		GatewaysManager.Add(this);

		// Sets the weight for an empty queue before the queue reports any length change.
		QueueLengthWasChanged(0);
		m_averagePaxSpeed = DependencyResolver.Get<PassengersManager>().AverageSpeed;

	}

	protected override void PrepareToDestroy()
	{
		base.PrepareToDestroy();
		GatewaysManager.Remove(this);
	}

	protected override void Awake()
	{
		base.Awake();
		m_type = CheckPoint.Type.OneWayCorridor;
	}
	
	protected override void SetupAsNew()
	{
		m_animator.SetBool("ExitOpen", true);
		ChangeEntrance(true);
		SetServiceState(ServiceState.CanProvideService);
	}

	public override void ArrivedForVerification()
	{
		ChangeEntrance(false);
	}

	[SerializeField]
	private MeshRenderer m_renderer;
	[SerializeField]
	private Material m_screenOn;
	[SerializeField]
	private Material m_screenOff;
	
	protected override void ServiceStateWasChanged(ServiceState oldState, ServiceState newState)
	{
		// Only an actual change reopens the entrance. While closing with no load, base
		// SetServiceState stores CanNotProvideService whatever was requested, so the old and new
		// states can match.
		if (oldState != newState)
		{
			ChangeEntrance(true);
		}
	}

	private void ChangeEntrance(bool opened)
	{
		// Both targets are optional; each is updated only if assigned.
		if (m_animator != null)
			m_animator.SetBool("EntranceOpen", opened);
		if (m_renderer != null)
		{
			// Slot 2 gets the on or off screen material, so the renderer needs at least three
			// materials. The edited array is assigned back so that the renderer uses it.
			var mats = m_renderer.sharedMaterials;
			mats[2] = opened ? m_screenOn : m_screenOff;
			m_renderer.sharedMaterials = mats;
		}
	}

	/// <summary>
	/// Example with capacityPerHour 120 and a reported length of 2: the length becomes 3, the base
	/// is 3 × 15 = 45, and the service part is 3 × 0.5 × 60 × speed. When Closed, the weight is
	/// infinite, so passengers are routed elsewhere.
	/// </summary>
	protected override void QueueLengthWasChanged(int newLength)
	{
		if (!Closed())
		{
			// Counts the arriving passenger too, so an empty queue still costs one slot.
			newLength++;
			var nominalWeight = m_pathToVerificationLength;
			var weight = newLength * nominalWeight + CalculateNodeWeight(newLength, nominalWeight);
			gateway.SetWeightForMask(PathNode.Mask.Passenger, weight);
		}
		else
		{
			gateway.SetWeightForMask(PathNode.Mask.Passenger, float.PositiveInfinity);
		}
	}

	private float CalculateNodeWeight(int queueLength, float nominalWeight)
	{
		// When capacity is zero, serviceTime is infinite and is scaled by speed alone. Otherwise
		// the minutes needed to serve the queue are multiplied by 60 and scaled by average
		// passenger speed.
		return (float.IsInfinity(serviceTime) ? serviceTime : (queueLength  * serviceTime * 60))* m_averagePaxSpeed;
	}
	
	public DrateLix.Game.Actions.Action CreateAction(IMover mover, Action<IGateway> bestgateway, GlobalEntity entity = null)
	{
		// The explicit cast throws InvalidCastException for a non-null entity of another type;
		// null passes through unchanged.
		return DrateLix.Game.Actions.ActionOneWay.Create(mover, (ActionOneWay.ActionOneWayEntity)entity, bestgateway);
	}

	public DrateLix.Game.Actions.Action CreateAction(IMover mover, Action<IGateway> bestgateway)
	{
		// Builds a fresh action entity from this checkpoint's entity and delegates to the
		// three-argument overload.
		ActionOneWay.ActionOneWayEntity entity = new ActionOneWay.ActionOneWayEntity(this.entity);
		return CreateAction(mover, bestgateway, entity);
	}

	public Action.ActionEntity CreateActionEntity(IMover mover)
	{
		return new ActionOneWay.ActionOneWayEntity(entity);
	}

	public override Action CreateServeAction(IMover mover, GlobalEntity actionEntity, ActionCheckPoint.BestOptionFinder finder)
	{
		if (actionEntity == null)
		{
			actionEntity = new ActionOneWay.ActionOneWayEntity(entity);
		}
		// The as operator yields null for an entity of another type, and serve actions get no
		// best-gateway callback.
		return ActionOneWay.Create(mover, actionEntity as ActionOneWay.ActionOneWayEntity, null);
	}

	public Vector3 UpdateEntryPoint(Vector3 entryPoint)
	{
		// Ignores the proposed point and returns the queue's current slot position instead.
		return queue.currentSlotPosition;
	}

	public ulong GetEntityId()
	{
		return m_entity.id;
	}

	public bool CanExecuteAction(IMover mover)
	{
		// A mover already in the queue, matched by entity id, cannot start another action here.
		return !queue.Contains(mover.GetEntity().id);
	}

	public override void SetState(State state, bool notifyChanges = true)
	{
		base.SetState(state, notifyChanges);
	}

	public DrateLix.Game.Gateways.Gateway.Type gatewayType => DrateLix.Game.Gateways.Gateway.Type.OneWayCorridor;

	public override bool Removable() => true;
}
