/*
 * Base for staffed checkpoints. It keeps a saved entity holding the lifecycle State, the
 * ServiceState, officer entities and a pass counter, plus a queue and a holder of serve requests.
 * A mover calls TryBeServed, which files a ServeRequest. The request succeeds once the checkpoint
 * can provide service, and it then marks the checkpoint as ProvidingService. When SetServiceState
 * moves to CanProvideService on an open checkpoint, it re-checks pending requests and releases the
 * next queued mover. The request holder must be built in SetupAsNew, SetupFromSave or LoadSavables
 * before anything uses it. Queue length changes reach the QueueLengthWasChanged hook from LateInit
 * until PrepareToDestroy.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Game.Buildings;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;

public abstract class CheckPointStaff : CheckPoint, IQueuePoint, IStoppableObject
{
    [Serializable]
    public class CheckPointStaffEntity : CheckPoint.CheckPointEntity
    {
        public CheckPointStaff.State state;
        public CheckPointStaff.ServiceState serviceState;

        public GlobalEntity requests;

        /// <summary>
        /// Entities of the assigned control officers; RemoveWorker stops service when this list
        /// becomes empty.
        /// </summary>
        public List<DrateLix.Game.Staff.CheckPointControlOfficer.CheckPointControlOfficerEntity> staffEntities = new List<DrateLix.Game.Staff.CheckPointControlOfficer.CheckPointControlOfficerEntity>();
        
        public CheckPointStaffEntity(CheckPointStaff.State state,  string prefabName) : base(prefabName)
        {
            this.state = state;
        }

        /// <summary>
        /// Count of actors that passed, raised by ActorPassedCheckPoint and saved with the entity.
        /// </summary>
        public int counter;
    }

    /// <summary>
    /// Kept separate from State. ServeRequest.Check turns CanProvideService into ProvidingService,
    /// so later requests block until something sets CanProvideService again.
    /// </summary>
    public enum ServiceState
    {
        CanNotProvideService,
        CanProvideService,
        ProvidingService
    }
    
    /// <summary>
    /// Closing lets a running service finish before the checkpoint reaches Closed.
    /// </summary>
    public enum State
    {
        Unknown,
        Free,
        HasRequest,
        Closing,
        Closed
    }

    [SerializeField] protected float capacityPerHour;

    public Queue queue => m_queue;
    [SerializeField] protected Queue m_queue;
    
    public Route route;
    public PathNodeActor entryNode, exitNode, staffWorkNode, verificationNode;

    /// <summary>
    /// Built in SetupAsNew, SetupFromSave or LoadSavables; UpdateRequests, TryBeServed and saving
    /// all need it to exist.
    /// </summary>
    private RequestsHolder<CheckPointStaff> m_requests;

    public virtual float currentCapacityPerHour
    {
        get { return capacityPerHour; }
        set { capacityPerHour = value; }
    }
    
    /// <summary>
    /// For example, 120 per hour gives 2 per minute.
    /// </summary>
    public float currentCapacityPerMinute => currentCapacityPerHour / 60f;

    /// <summary>
    /// These properties write the entity directly and raise no events; SetState and SetServiceState
    /// notify listeners.
    /// </summary>
    public State state
    {
        set => entity.state = value;
        get => entity.state;
    }
    public ServiceState serviceState
    {
        set => entity.serviceState = value;
        get => entity.serviceState;
    }

    public CheckPointStaffEntity entity => GetEntity<CheckPointStaffEntity>();

    protected override void LateInit()
    {
        base.LateInit();
        
        // Unsubscribed in PrepareToDestroy, so the handler does not outlive the checkpoint.
        if (m_queue != null)
        {
            m_queue.lengthChanged += QueueLengthWasChanged;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        DestroyedInfo?.Invoke();
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        
        if (m_queue != null)
        {
            m_queue.lengthChanged -= QueueLengthWasChanged;
        }
    }

    public override void PrepareToSave()
    {
        base.PrepareToSave();
        entity.requests = m_requests.Save();
    }

    protected override void SaveSavables()
    {
        base.SaveSavables();
        entity.requests = m_requests.Save();
    }

    protected override void LoadSavables()
    {
        base.LoadSavables();
        // The holder is rebuilt before loading so saved requests attach to this instance; Loaded
        // finishes them in the later LoadedSavables pass.
        var blockersManager = DependencyResolver.Get<BlockersManager>();
        m_requests = new RequestsHolder<CheckPointStaff>(this, blockersManager);
        if (entity.requests != null)
        {
            m_requests.Load(entity.requests);
        }
    }

    protected override void LoadedSavables()
    {
        base.LoadedSavables();
        if (entity.requests != null)
        {
            m_requests.Loaded(entity.requests);
        }
    }

    protected override void SetupAsNew()
    {
        var blockersManager = DependencyResolver.Get<BlockersManager>();
        m_requests = new RequestsHolder<CheckPointStaff>(this, blockersManager);
        base.SetupAsNew();
    }

    protected override void SetupFromSave()
    {
        var blockersManager = DependencyResolver.Get<BlockersManager>();
        m_requests = new RequestsHolder<CheckPointStaff>(this, blockersManager);
        base.SetupFromSave();
        if (entity.requests != null)
        {
            m_requests.Load(entity.requests);
        }
        
        // After a load, moves the queue on only if the checkpoint is open and can serve.
        if (m_queue != null && !Closed() && CanProvideService())
        {
            m_queue.ReleaseNext();
        }
    }

    public int queueLength => queue.Count;

    /// <summary>
    /// Minutes per passenger: 30 per hour gives 2, and zero capacity gives positive infinity under
    /// float division.
    /// </summary>
    public float serviceTime => 60f / currentCapacityPerHour;

    #region Events
    public delegate void CheckPointStateChangeDelegate(State state);
    public delegate void CheckPointServiceStateChangeDelegate(ServiceState state);
    public Action UpdateInfoEvent;
    public CheckPointStateChangeDelegate checkPointStateChangeEvent;
    public CheckPointServiceStateChangeDelegate checkPointServiceStateChangeEvent;
    public Action DestroyedInfo;
    #endregion
    
    #region StopStart interface
    public HasBeenStarted hasBeenStartedEvent { get; set; }
    public HasBeenStopped hasBeenStoppedEvent { get; set; }
    public virtual string stoppingStatusDescription => "";
    public virtual bool Removable() => false;
    
    public bool IsStopped()
    {
        return state == State.Closed;
    }
    public bool IsStopping()
    {
        return state == State.Closing;
    }

    /// <summary>
    /// A checkpoint that is serving moves to Closing so the current passenger finishes; otherwise
    /// service stops and it closes at once.
    /// </summary>
    public virtual void StopWorking()
    {
        if (serviceState == ServiceState.ProvidingService)
        {
            SetState(State.Closing);
        }
        else
        {
            SetServiceState(ServiceState.CanNotProvideService);
            SetState(State.Closed);
        }

        if (m_queue != null)
        {
            // Reprices for an empty queue before clearing it. CheckPointOneWay gives an infinite
            // weight when Closed but a finite one while only Closing.
            QueueLengthWasChanged(0);
            m_queue.Clear();
        }
    }


    /// <summary>
    /// Reopens, re-evaluates staffing, then lays the queue out again and reprices it as empty.
    /// </summary>
    public virtual void StartWorking()
    {
        SetState(State.Free);
        TryToProvideService();
        if (m_queue != null)
        {
            m_queue.ResetPositions();
            QueueLengthWasChanged(0);
        }
    }
    
    public virtual void NotFreshAnymore(out bool canRemove)
    {
        StartWorking();
        canRemove = true;
    }
    #endregion

    private void NotifyStateChanged()
    {
        checkPointStateChangeEvent?.Invoke(entity.state);
    }
    protected void NotifyServiceStateChanged()
    {
        checkPointServiceStateChangeEvent?.Invoke(entity.serviceState);
    }

    /// <summary>
    /// Stores the state first. Closed raises the stopped event and adds the disabled-building icon
    /// on every call, even if already closed.
    /// </summary>
    public virtual void SetState(State state, bool notifyChanges = true)
    {
        entity.state = state;
        if (entity.state == State.Closed)
        {
            hasBeenStoppedEvent?.Invoke(this);
            trackingIconGroup.Add(AirfieldBuilding.DisabledBuildingIconPrefab);
        }

        if (notifyChanges)
        {
            NotifyStateChanged();
        }
    }

    protected virtual bool ReadyToStop()
    {
        return true;
    }

    /// <summary>
    /// Does nothing when the state is unchanged, so events fire only on real transitions.
    /// </summary>
    public virtual void SetServiceState(ServiceState state, bool notifyChanges = true)
    {
        if (entity.serviceState != state)
        {
            var stateOld = entity.serviceState;
            if (entity.state == State.Closing)
            {
                // While closing, the requested state is kept only if CheckPointsManager still
                // reports load for this checkpoint; otherwise service is forced off.
                if (!DependencyResolver.Get<CheckPointsManager>().HasAnyLoad(entity.id))
                {
                    entity.serviceState = ServiceState.CanNotProvideService;
                }
                else
                {
                    entity.serviceState = state;
                }
                // ReadyToStop defaults to true, so a closing checkpoint reaches Closed on its
                // first service state change.
                if (ReadyToStop())
                {
                    SetState(State.Closed, notifyChanges: notifyChanges);    
                }
            }
            else
            {
                entity.serviceState = state;
            }

            // Tests the requested state rather than the stored one. For example, when Closing with
            // no load, the stored state becomes CanNotProvideService and Closed() is true, so
            // nothing is released.
            if (state == ServiceState.CanProvideService && !Closed())
            {
                UpdateRequests();
                if (m_queue != null)
                {
                    m_queue.ReleaseNext();
                }
            }

            // Receives the stored state, which can differ from the requested one while closing.
            ServiceStateWasChanged(stateOld, entity.serviceState);

            if (notifyChanges)
            {
                NotifyServiceStateChanged();
            }
        }
    }

    protected virtual void ServiceStateWasChanged(CheckPointStaff.ServiceState stateOld, CheckPointStaff.ServiceState stateNew)
    {
    }

    /// <summary>
    /// Empties the queue and officer list, and optionally marks the checkpoint Free.
    /// </summary>
    protected virtual void ReleaseCheckPoint(bool changeState = true)
    {
        if (queue != null)
        {
            queue.Clear();
        }

        ClearWorkers();
        if (changeState)
        {
            SetState(State.Free);
        }

        // Drops every subscriber, so listeners must subscribe again after a release.
        checkPointStateChangeEvent = null;
        checkPointServiceStateChangeEvent = null;
    }

    public virtual void AddWorker(DrateLix.Game.Staff.CheckPointControlOfficer controlOfficer)
    {
        entity.staffEntities.Add(controlOfficer.entity);
        // adding worker could change CP state since we can have request in queue as first in line
        TryToProvideService();
    }

    public virtual void RemoveWorker(DrateLix.Game.Staff.CheckPointControlOfficer controlOfficer)
    {
        entity.staffEntities.Remove(controlOfficer.entity);
        // Removing the last officer stops service and empties the queue, unless already Closed.
        if (entity.staffEntities.Count == 0 && !Closed())
        {
            SetServiceState(ServiceState.CanNotProvideService);
            if (m_queue != null)
            {
                m_queue.Clear();
            }
        }
    }

    public virtual void ClearWorkers()
    {
        entity.staffEntities.Clear();
    }

    public virtual bool HasWorker()
    {
        return true;
    }

    public virtual bool isFree()
    {
        // Unknown counts as free as well as Free.
        return entity.state == State.Unknown || entity.state == State.Free;
    }

    public bool Closed()
    {
        return entity.state == State.Closed;
    }
    
    protected virtual bool CanProvideService() => serviceState == ServiceState.CanProvideService;

    public virtual void ArrivedForVerification()
    {
        
    }

    public virtual void ActorPassedCheckPoint(IMover mover)
    {
        entity.counter++;
        UpdateInfo();
    }

    protected virtual void QueueLengthWasChanged(int queueLength)
    {
    }

    public virtual void StartedServicingPassenger()
    {
        
    }
    
        #region Blockers

    protected void UpdateRequests()
    {
        m_requests.UpdateRequests();
    }

    [Serializable]
    class ServeRequest : IBlockerRequest<CheckPointStaff>
    {
        public bool Check(CheckPointStaff parent)
        {
            // Sets serviceState through the property, bypassing SetServiceState, so no events fire
            // and ServiceStateWasChanged is not called. Further checks fail until service becomes
            // available again.
            var canBeServed = parent.CanProvideService();
            if (canBeServed)
            {
                parent.serviceState = ServiceState.ProvidingService;
            }
            return canBeServed;
        }

        public string GetBlockerDescription()
        {
            return "first in queue, waiting to be served";
        }

        public override string ToString()
        {
            return "request to be served in ";
        }
    }

    /// <summary>
    /// Returns whether the request was accepted; the blocker identifies it for DontWantToBeServed.
    /// </summary>
    public bool TryBeServed(out Blocker blocker)
    {
        var request = new ServeRequest();
        return m_requests.AddRequest(request, out blocker);
    }
    public void DontWantToBeServed(ulong blockerId)
    {
        m_requests.RemoveRequest(blockerId);
    }


    #endregion

    protected virtual bool IsReadyForServicing()
    {
        return HasWorker();
    }
    /// <summary>
    /// Chooses the service state from IsReadyForServicing; the repeat call is ignored when the
    /// state is unchanged.
    /// </summary>
    public virtual void TryToProvideService()
    {
        if (IsReadyForServicing())
        {
            SetServiceState(ServiceState.CanProvideService);
        }
        else
        {
            SetServiceState(ServiceState.CanNotProvideService);
        }
    }

    protected void UpdateInfo()
    {
        UpdateInfoEvent?.Invoke();
    }
}
