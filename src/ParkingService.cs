/*
 * Parking service for one airliner time slot, modeled as a state machine that passes through most
 * states at once but holds in Working until a deadline timer fires. Entering Working schedules a
 * soft deadline at the outbound flight's scheduled departure. If the service is still Working at
 * that point, a second deadline is set at ramp arrival plus turnAroundTime, and if that one also
 * passes, the airliner is flagged late. Save stores the pending deadline so that Load can recreate
 * the timer, and both Finishing and cancellation remove it.
 */
using DrateLix.Airliners;
using DrateLix.Game;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using UnityEngine;

public sealed class ParkingService : BaseAirlinerService
{
    /// <summary>
    /// Holds the pending deadline timer, or null when none is scheduled; ShouldSwitchState and Save
    /// both read it.
    /// </summary>
    public TimeEvent timeEvent;
    public TimeSlotParking timeSlot;
    public bool passedSoftDeadline;

    private TimeSlotsManager m_timeSlotManager;
    public int turnAroundTime;

    public ParkingService(TimeSlotParking slot, int turnAroundTime, BlockersManager bm) : base(bm)
    {
        InitManagers();
        this.timeSlot = slot;
        this.turnAroundTime = turnAroundTime;
    }

    public ParkingService(GlobalEntity entity, BlockersManager bm) : base(entity, bm)
    {
    }

    public override string savableName { get => GetType().ToString(); }
    public override ServiceType serviceType { get => ServiceType.Parking; }
    public override string name { get => "Parking"; }
    /// <summary>
    /// Progress is binary: 1 only in Done, otherwise 0.
    /// </summary>
    public override float progress { get => GetState() == State.Done ? 1 : 0; }

    protected override bool ShouldSwitchState()
    {
        if (!hasBlockedFinishing)
        {
            DataUpdated();
        }
        // Leaving Working is allowed only when no timer is pending or the soft deadline has
        // passed; every other state may always advance.
        return GetState() != State.Working || timeEvent == null || passedSoftDeadline;
    }

    #region Save/Load/Create
    [Serializable]
    private class ParkingServiceEntity : GlobalEntity
    {
        public GlobalEntity statesAndBlockers;
        public DateTime deadline;
        public TimeSlotParking.TimeSlotParkingEntity timeSlotEntity;
        public bool passedSoftDeadline;
        public int turnAroundTime;
    }

    public override void Create()
    {
    }

    public override GlobalEntity Save()
    {
        ParkingServiceEntity entity = new ParkingServiceEntity();
        entity.statesAndBlockers = base.Save();

        if (timeEvent != null)
        {
            entity.deadline = timeEvent.time;
        }
        else
        {
            // MaxValue marks that no timer was pending, and Load checks for it to decide whether
            // to recreate one.
            entity.deadline = DateTime.MaxValue;
        }

        entity.timeSlotEntity = timeSlot.entity;
        entity.passedSoftDeadline = passedSoftDeadline;
        entity.turnAroundTime = this.turnAroundTime;
        return entity;
    }

    public bool hasTurnAround { get => this.turnAroundTime != 0; }
    public override void Load(GlobalEntity savedEntity)
    {
        InitManagers();
        ParkingServiceEntity entity = savedEntity as ParkingServiceEntity;
        base.Load(entity.statesAndBlockers);
        turnAroundTime = entity.turnAroundTime;
        timeSlot = m_timeSlotManager.Get(entity.timeSlotEntity);

        if (entity.deadline != DateTime.MaxValue)
        {
            CreateTimeEvent(entity.deadline);
        }
        else if (GetState() == State.Working && hasTurnAround && !cancelled)
        {
            ShowDelayedIcon(true);
        }

        passedSoftDeadline = entity.passedSoftDeadline;
    }
    #endregion
    #region State management
    private void ShowDelayedIcon(bool show)
    {
        Airliner airliner = timeSlot.airliner;
        if (airliner)
        {
            if (show)
            {
                airliner.ShowDelayedIcon();
            }
            else
            {
                airliner.HideDelayedIcon();
            }
        }
    }

    protected override void ChangeState(State state)
    {
        DataUpdated();
        switch (state)
        {
            case State.Starting:
                serviceRequested?.Invoke(ServiceType.Parking);
                TryNextState();
                break;
            case State.Done:
                serviceDelivered?.Invoke(ServiceType.Parking, 0, 1, 1);
                TryNextState();
                break;
            case State.Working:
                // The soft deadline is the outbound flight's std; the state then waits here until
                // OnDeadline runs.
                CreateTimeEvent(timeSlot.outboundFlightData.std);
                break;
            case State.NotReady:
            case State.FindExecutors:
            case State.ExecutorsAssigned:
            case State.ExecutorsReady:
                TryNextState();
                break;
            case State.Finishing:
                if (timeEvent != null)
                {
                    // Removing the timer keeps OnDeadline from firing after the service has moved
                    // on.
                    TimeManager.RemoveTimeEvent(timeEvent);
                }
                ShowDelayedIcon(false);
                TryNextState();
                break;
            default:
                break;
        }
        DataUpdated();
    }

    private void CreateTimeEvent(DateTime deadline)
    {
        timeEvent = new TimeEvent(deadline, null, OnDeadline);
        TimeManager.AddTimeEvent(timeEvent);
    }

    private void OnDeadline(TimeEvent timeEvent)
    {
        // Clearing the field first makes ShouldSwitchState return true, so the following
        // TryNextState can leave Working unless blockers hold it.
        this.timeEvent = null;
        TryNextState();
        // Still being in Working here means something kept the state from advancing.
        if (GetState() == State.Working && !cancelled)
        {
            if (!passedSoftDeadline)
            {
                passedSoftDeadline = true;
                DateTime airlinerArrivalTime = timeSlot.entity.airlinerParkingEntity.airlinerEntity.arrivedOnRampTime;
                // Example: an arrival on the ramp at time T with turnAroundTime 45 gives a second
                // deadline at T plus 45 minutes.
                CreateTimeEvent(airlinerArrivalTime.AddMinutes(turnAroundTime));
            }
            else if (hasTurnAround)
            {
                ShowDelayedIcon(true);
                ObserversManager<IAirlinerState>.ForEach((item) => item.AirlinerDelayed());
                NotificationManager.ShowWarning(NotificationData.Type.Flight, string.Format(LocalizationManager.GetLocalized("FLIGHT_IS_LATE_CAPTION"), timeSlot.sharedFlightName), LocalizationManager.GetLocalized("AIRLINER_DIDNT_GET_REQUIRED_SERVICES_MESSAGE"));
            }
        }
        else
        {
            // Reached when the state has moved past Working or the service was cancelled.
            ObserversManager<IAirlinerState>.ForEach((item) => item.AirlinerDeparturedOnTime());
        }
    }
    #endregion

    #region Managers
    private void InitManagers()
    {
        m_timeSlotManager = DependencyResolver.Get<TimeSlotsManager>();
    }
    #endregion


    /// <summary>
    /// True while external blockers are held on Finishing; this also suppresses DataUpdated in
    /// ShouldSwitchState and forbids cancelling.
    /// </summary>
    private bool hasBlockedFinishing { get => GetExternalBlockerCount(State.Finishing) != 0; }
    public override bool canBeCancelled => !hasBlockedFinishing;
    public override bool canBeCancelledVisual => !hasBlockedFinishing;

    protected override void Cancelled()
    {
        if (timeEvent != null)
        {
            TimeManager.RemoveTimeEvent(timeEvent);
            if (!hasBlockedFinishing)
            {
                // Observers hear of an on-time departure only when nothing is blocking Finishing.
                ObserversManager<IAirlinerState>.ForEach((item) => item.AirlinerDeparturedOnTime());
            }
        }
    }

    public override string ToString()
    {
        return ((string)("ParkingService progress " + progress.ToString() + " " + base.ToString()));
    }

    public override string GetBlockerInfoForState(State state)
    {
        return timeSlot.inboundFlightData.flightName + " parking:" + state.ToString();
    }
}
