/*
 * Variant of the staffed checkpoint that carries flight schedule data on its entity. It replaces
 * the base service and lifecycle logic with simpler rules. SetServiceState skips the base closing
 * checks and request updates and only releases the queue. Stopping and starting depend on whether
 * the checkpoint is in HasRequest rather than on service state.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Staff;
using DrateLix.Schedules;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using Action = DrateLix.Game.Actions.Action;

public abstract class CheckPointStaffFlightData: CheckPointStaff
{
    protected abstract List<Type> GetSubscribedRequestTypes();
    
    [Serializable]
    public class CheckPointStaffFlightDataEntity : CheckPointStaff.CheckPointStaffEntity
    {
        public DrateLix.Schedules.Schedule.ScheduleEntity scheduleEntity;

        public CheckPointStaffFlightDataEntity(CheckPointStaff.State state, string prefabName) : base(state, prefabName)
        {
            
        }
    }

    public enum FlightRelation
    {
        NotRelated,
        CurrentlyInProgress,
        Scheduled,
    }

    /// <summary>
    /// A private typed view of the same entity, hiding the base public property within this class.
    /// </summary>
    private CheckPointStaffFlightDataEntity entity => GetEntity<CheckPointStaffFlightDataEntity>();

    public FlightRelation GetRelationForFlights(FlightData data)
    {
        FlightRelation relation = FlightRelation.NotRelated;
        if (isCurrentlyExecuting(data))
        {
            relation = FlightRelation.CurrentlyInProgress;
        }
        
        return relation;
    }

    bool isCurrentlyExecuting(FlightData flightData)
    {
        return false;
    }

    protected override void SetupFromSave()
    {
        base.SetupFromSave();
    }


    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
    }


    public override void ActorPassedCheckPoint(IMover mover)
    {
        base.ActorPassedCheckPoint(mover);
    }

    public Actor.ActorEntity GetExecutorEntity() => entity;

    public override float currentCapacityPerHour
    {
        get { return capacityPerHour; }
        set { capacityPerHour = value; }
    }

    public override void SetState(CheckPointStaff.State state, bool notifyChanges = true)
    {
        var oldState = entity.state;
        // When moving to an open state, leaving Closed resets queue positions before the base
        // stores the state; leaving Closing does not.
        if ((state == CheckPointStaff.State.Closing || state == State.Closed) == false)
        {
            if (oldState == CheckPointStaff.State.Closed || oldState == CheckPointStaff.State.Closing)
            {
                if (m_queue != null && oldState == State.Closed)
                {
                    m_queue.ResetPositions();
                }
            }
        }
        
        base.SetState(state, notifyChanges);
    }

    /// <summary>
    /// Unlike the base, this ignores Closing, leaves pending serve requests unchecked, and releases
    /// the queue even when Closed.
    /// </summary>
    public override void SetServiceState(CheckPointStaff.ServiceState state, bool notifyChanges = true)
    {
        if (entity.serviceState != state)
        {
            var stateOld = entity.serviceState;
            entity.serviceState = state;

            if (m_queue != null && state == ServiceState.CanProvideService)
            {
                m_queue.ReleaseNext();
            }

            ServiceStateWasChanged(stateOld, entity.serviceState);

            if (notifyChanges)
            {
                NotifyServiceStateChanged();
            }
        }
    }

    /// <summary>
    /// Closing is used only while in HasRequest; the queue is neither repriced nor cleared.
    /// </summary>
    public override void StopWorking()
    {
        if (state == State.HasRequest)
        {
            SetState(State.Closing);
        }
        else
        {
            SetServiceState(ServiceState.CanNotProvideService);
            SetState(State.Closed);
        }
    }
    
    /// <summary>
    /// Returns a closing checkpoint to HasRequest, and otherwise to Free, without calling
    /// TryToProvideService.
    /// </summary>
    public override void StartWorking()
    {
        if (state == State.Closing)
        {
            SetState(State.HasRequest);
        }
        else
        {
            SetState(State.Free);
        }
    }

    public FlightData GetFlightData()
    {
        return null;
    }

    public Interval GetInterval()
    {
        return new Interval(TimeManager.Now, TimeManager.Now.AddMinutes(0));
    }
}
