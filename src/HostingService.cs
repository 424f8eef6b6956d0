/*
 * Serves an airliner in a parking time slot with captured airfield staff, wrapping each worker in
 * an AttachingStrategy. It works out how many workers the outbound flight requested for the job
 * type and captures free workers parked at the airliner's virtual parking. While it is short of
 * workers, it listens to WorkersManager for more. Workers prepare, attach once they arrive, and
 * detach when the service finishes. Their StateChanged events drive the arrived and attached
 * counters that ShouldSwitchState checks. Cancellation and detachment return workers to their
 * default strategy, and the nested entity saves the counters and the executor actor ids.
 */
#region

using System;
using System.Collections.Generic;
using ExtensionMethods;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

#endregion

public class HostingService : BaseAirlinerService, IWorkerListener
{
	private TimeSlotParking m_timeSlot;
	private List<AttachingStrategy> m_executors = new List<AttachingStrategy>();
	private JobType m_jobType;

	private ServiceType m_serviceType;
	/// <summary>
	/// FindExecutors sets the needed count. The arrived count only grows, while the attached count
	/// rises on Attached and falls on Detached, never below zero.
	/// </summary>
	private int m_neededStaff;
	private int m_attachedStaff;
	private int m_arrivedStaff;

	private TimeSlotsManager m_timeSlotManager;
	private WorkersManager m_workersManager;

	public override string savableName
	{
		get { return typeof(HostingService).ToString(); }
	}

	public override string name
	{
		get { return m_serviceType.ToString(); }
	}

	public override float progress
	{
		// Progress is binary: 1 in Done and 0 in every other state.
		get { return GetState() == State.Done ? 1 : 0; }
	}

	public override ServiceType serviceType
	{
		get { return m_serviceType; }
	}

	public HostingService(ServiceType serviceType, TimeSlotParking timeSlot, JobType jobType, BlockersManager blockersManager) : base(blockersManager)
	{
		m_timeSlot = timeSlot;
		m_jobType = jobType;
		m_serviceType = serviceType;
		InitManagers();
	}

	public HostingService(GlobalEntity entity, BlockersManager bm) : base(entity, bm)
	{
	}

	public override List<Actor> executors
	{
		get
		{
			var actors = new List<Actor>();
			foreach (var executor in m_executors)
				actors.Add(executor.actor);
			return actors;
		}
	}

	/// <summary>
	/// Only four states wait on a condition, and all others allow a switch at once. For example, in
	/// Starting with 3 executors and 2 attached, this returns false until the third Attached event
	/// arrives. In FindExecutors it demands the full count, although FindExecutors() reports
	/// success with a single worker.
	/// </summary>
	protected override bool ShouldSwitchState()
	{
		var newState = true;
		switch (GetState())
		{
			case State.FindExecutors:
				newState = m_executors.Count >= m_neededStaff;
				break;
			case State.ExecutorsAssigned:
				newState = m_arrivedStaff > 0;
				break;
			case State.Starting:
				newState = m_attachedStaff >= m_executors.Count;
				break;
			case State.Finishing:
				newState = m_attachedStaff == 0;
				break;
		}
		return newState;
	}

	protected override void ChangeState(State state)
	{
		switch (state)
		{
			case State.NotReady:
				TryNextState();
				break;
			case State.FindExecutors:
				if (serviceRequested != null)
					serviceRequested(m_serviceType);
				if (FindExecutors())
					TryNextState();
				break;
			case State.ExecutorsAssigned:
				// Only traps still in Assigned are sent here, because workers captured through
				// WorkerHasFreed were already prepared at capture.
				foreach (var trap in m_executors)
					if(trap.state == AttachingStrategy.State.Assigned)
						trap.PrepareToServeAirliner(m_timeSlot, m_jobType);
				break;
			case State.Starting:
				// Listening for freed workers stops before every executor is told to attach.
				m_workersManager.RemoveListener(m_jobType, this, true);
				foreach (var trap in m_executors)
					trap.AttachTo(m_timeSlot.airliner);
				break;
			case State.Working:
				TryNextState();
				break;
			case State.ExecutorsReady:
				TryNextState();
				break;
			case State.Finishing:
				// Delivery is reported with fixed arguments before the executors detach.
				if(serviceDelivered != null)
					serviceDelivered(m_serviceType, 0, 1, 1);
				foreach (var trap in m_executors)
					trap.DetachFrom(m_timeSlot.airliner);
				break;
			case State.Done:
				TryNextState();
				break;
		}
	}

	void TrapStateChanged(AttachingStrategy.State newState, AttachingStrategy executor)
	{
		// Once the service is cancelled, any further event from a trap only unsubscribes it and
		// returns its actor to default behaviour.
		if (cancelled)
		{
			executor.StateChanged -= TrapStateChanged;
			executor.actor.RunDefaultStrategy();
			return;
		}
		switch (newState)
		{
			case AttachingStrategy.State.ReadyOnRamp:
				OnTrapArrived(executor);
				break;
			case AttachingStrategy.State.Attached:
				OnTrapAttached();
				break;
			case AttachingStrategy.State.Attaching:
			case AttachingStrategy.State.Detaching:
				break;
			// The trap leaves the list and is unsubscribed before the attached counter drops,
			// which may finish the service.
			case AttachingStrategy.State.Detached:
				m_executors.Remove(executor);
				executor.StateChanged -= TrapStateChanged;
				OnTrapDetached();
				executor.actor.RunDefaultStrategy();
				break;
		}
	}

	public override GlobalEntity Save()
	{
		// The managers are resolved again so that Save works whichever constructor built the
		// instance.
		InitManagers();
		var hostingServiceEntity = new HostingServiceEntity
		{
			stateAndBlocker = base.Save(),
			timeSlotEntity = m_timeSlot.entity,
			executors = new List<ulong>(),
		};
		// Executors are stored as actor entity ids, and Load rebuilds them from those actors'
		// current strategies.
		foreach (var trap in m_executors)
			hostingServiceEntity.executors.Add(trap.actor.entity.id);
		hostingServiceEntity.workType = m_jobType;
		hostingServiceEntity.serviceType = m_serviceType;
		hostingServiceEntity.neededStaff = m_neededStaff;
		hostingServiceEntity.arrivedStaff = m_arrivedStaff;
		hostingServiceEntity.attachedStaff = m_attachedStaff;
		return hostingServiceEntity;
	}

	public override void Load(GlobalEntity savedEntity)
	{
		InitManagers();

		var entity = savedEntity as HostingServiceEntity;
		base.Load(entity.stateAndBlocker);
		var actors = entity.executors != null ? ActorsManager.Get(entity.executors) : new List<Actor>();

		foreach (var actor in actors)
		{
			// The actor's existing strategy is reused and resubscribed instead of creating a new
			// AttachingStrategy.
			var strategy = (AttachingStrategy)(actor as AirfieldStrategyStaff).strategy;
			strategy.StateChanged += TrapStateChanged;
			m_executors.Add(strategy);
		}
		m_jobType = entity.workType;
		m_serviceType = entity.serviceType;
		m_neededStaff = entity.neededStaff;
		m_arrivedStaff = entity.arrivedStaff;
		m_attachedStaff = entity.attachedStaff;

		m_timeSlot = m_timeSlotManager.Get(entity.timeSlotEntity);

		// Recruiting resumes only before Working, only while short of staff, and only if not
		// cancelled.
		if (GetState() < State.Working && m_executors.Count < m_neededStaff && !cancelled)
			m_workersManager.AddListener(m_jobType, this);
	}

	public override void Loaded(GlobalEntity savedEntity)
	{
		base.Loaded(savedEntity);
		// Only a cancelled service that still has executors needs this pass. Actors whose trap
		// reached Detached get their default strategy back.
		if (!cancelled || m_executors.Count <= 0) return;
		foreach (var hostingTrap in m_executors)
		{
			var strategy = hostingTrap.actor.strategy as AttachingStrategy;
			if (strategy != null && strategy.state == AttachingStrategy.State.Detached)
			{
				hostingTrap.actor.RunDefaultStrategy();
			}
		}
	}

	bool FindExecutors()
	{
		// For example, with 2 sections requested the loop stops after capturing 2 workers. If only
		// one matches, the service listens for more and still returns true.
		m_neededStaff = m_timeSlot.outboundFlightData.flightSettings.GetRequestedSectionsCount(m_jobType);
		var workers = m_workersManager.GetAvailableExecutors(m_jobType, FilterWorkersWithFacilities);
		foreach (IWorker worker in workers)
		{
			CaptureTheVehicle(worker as AirfieldStrategyStaff);
			if (m_executors.Count >= m_neededStaff)
				break;
		}
		if (m_executors.Count < m_neededStaff)
			m_workersManager.AddListener(m_jobType, this);
		return m_executors.Count > 0;
	}

	bool FilterWorkersWithFacilities(IWorker worker)
	{
		// A worker qualifies only if it is parked at the virtual parking of the airliner's parking
		// and is not occupied. If the slot has no airliner parking yet, every worker is rejected.
		var workerParking = (worker as AirfieldStaff).parking as VirtualParking;
		if (m_timeSlot.airlinerParking == null)
		{
			Debug.LogError("no parking yet assigned for a timeslot " + m_timeSlot);
			return false;
		}
		return workerParking == m_timeSlot.airlinerParking.virtualParking && !worker.occupied;
	}

	void LinkObjectUpdated(ILinkedObject obj)
	{
		// A search is retried only while short of staff, and listening stops once exactly the
		// needed count is reached.
		if (m_executors.Count < m_neededStaff)
		{
			if (FindExecutors())
				TryNextState();
			if (m_executors.Count == m_neededStaff)
				m_workersManager.RemoveListener(m_jobType, this, true);
		}
	}

	public void WorkerHasFreed(JobType workType, IWorker worker)
	{
		// A freed worker is prepared at once, because the ExecutorsAssigned step prepares only the
		// traps present when that state was entered.
		if (!FilterWorkersWithFacilities(worker))
			return;
		var staffObject = worker as AirfieldStrategyStaff;
		CaptureTheVehicle(staffObject).PrepareToServeAirliner(m_timeSlot, m_jobType);

		if (m_executors.Count >= m_neededStaff)
			m_workersManager.RemoveListener(m_jobType, this, true);
		if (m_executors.Count > 0 && GetState() == State.FindExecutors)
			TryNextState();
	}

	public float weight { get { return totalBlockersCount; } }

	AttachingStrategy CaptureTheVehicle(AirfieldStrategyStaff trap)
	{
		// The staff is marked captured with a label naming the inbound flight. Its strategy is
		// then replaced by a new AttachingStrategy that this service subscribes to.
		trap.Capture(GetOccupationString());
		var strategy = new AttachingStrategy(trap);
		trap.strategy = strategy;
		m_executors.Add(strategy);
		strategy.StateChanged += TrapStateChanged;
		return strategy;
	}

	string GetOccupationString()
	{
		return "Hosting service: for " + m_timeSlot.inboundFlightData.flightName;
	}

	void OnTrapArrived(AttachingStrategy executor)
	{
		m_arrivedStaff++;
		// The first arrival moves ExecutorsAssigned on. In Starting, a later arrival is attached
		// directly.
		if (m_arrivedStaff >= 1 && GetState() == State.ExecutorsAssigned)
		{
			TryNextState();
		}
		else if (GetState() == State.Starting)
		{
			executor.AttachTo(m_timeSlot.airliner);
		}
	}

	void OnTrapAttached()
	{
		m_attachedStaff++;
		// Advancing happens only when every current executor has attached.
		if (m_executors.Count == m_attachedStaff)
			TryNextState();
	}

	void OnTrapDetached()
	{
		// The guard keeps the counter at zero or above, since Cancelled calls this for every
		// executor whether it was attached or not.
		if (m_attachedStaff <= 0)
			return;
		m_attachedStaff--;
		if (m_attachedStaff == 0 && GetState() == State.Finishing)
			TryNextState();
	}

	void InitManagers()
	{
		m_timeSlotManager = DependencyResolver.Get<TimeSlotsManager>();
		m_workersManager = DependencyResolver.Get<WorkersManager>();
	}

	public override string ToString()
	{
		return string.Format("{0} arr:{1} att:{2} execs: {3} state: {4}", m_serviceType, m_arrivedStaff, m_attachedStaff, m_executors.Count, base.ToString());
	}

	public override string GetBlockerInfoForState(State state)
	{
		return string.Format("{0}{1}:{2}", m_timeSlot.inboundFlightData.flightName, m_serviceType, state);
	}

	/// <summary>
	/// Cancelling is allowed only in states ordered before Starting.
	/// </summary>
	public override bool canBeCancelled { get { return GetState() < State.Starting; } }

	public override bool canBeCancelledVisual { get { return false; } }
	
	protected override void Cancelled()
	{
		m_workersManager.RemoveListener(m_jobType, this, false);
		// Executors are popped from the end until the list is empty, and each is unsubscribed
		// first so its later events skip TrapStateChanged. A trap already Attaching or beyond is
		// detached from the airliner. An earlier trap releases its spot and returns to default
		// behaviour.
		while (m_executors.Count > 0)
		{
			var last = m_executors[m_executors.Count - 1];
			m_executors.Remove(last);
			last.StateChanged -= TrapStateChanged;
			OnTrapDetached();
			if(last.state >= AttachingStrategy.State.Attaching)
				last.DetachFrom(m_timeSlot.airliner);
			else
			{
				last.ReleaseSpot();
				last.actor.RunDefaultStrategy();
			}
		}
	}

	[Serializable]
	protected class HostingServiceEntity : GlobalEntity
	{
		public GlobalEntity stateAndBlocker;

		public TimeSlotParking.TimeSlotParkingEntity timeSlotEntity;

		public List<ulong> executors;
		public JobType workType;
		public ServiceType serviceType;
		public int attachedStaff;
		public int arrivedStaff;
		public int neededStaff;
	}
}
