/*
 * Schedules one-shot deadline timers, each tied to a state value and an offset in minutes from a
 * start time, and runs a callback when a timer expires while the polled state still compares
 * greater than that timer's state. SetupDeadlines registers a TimeEvent with TimeManager for each
 * entry whose state is below the current state. OnDeadLineTimer checks the state again through
 * m_getState and, on a hit, removes the other pending timers. Only the timeout list and the start
 * time are saved, so Loaded has to rebuild the timers after Load restores those two fields.
 */
using System;
using System.Collections.Generic;
using DrateLix.Time;

public class DeadLineHandler<T> : ISavable where T : struct, IComparable, IConvertible
{
    public string savableName { get { return "DeadLineHandler"; } }
    public ISavableBehaviorPolicy behaviorPolicy { get { return ISavableBehaviorPolicy.Default; } }
    private DateTime m_startTime;

    /// <summary>
    /// Each entry pairs a state with minutes after m_startTime; for example (state, 30) becomes a
    /// timer 30 minutes after the start time.
    /// </summary>
    private List<(T state, int minutes)> m_timeouts = new List<(T state, int minutes)>();
    private Func<T> m_getState;
    private Action<T> m_onDeadLine;


    private List<TimeEvent> m_activeDeadLineTimers = new List<TimeEvent>();

    public DeadLineHandler(Func<T> getState, Action<T> onDeadLine)
    {
        m_getState = getState;
        m_onDeadLine = onDeadLine;
    }

    public DeadLineHandler(Func<T> getState, Action<T> onDeadLine, List<(T state, int minutes)> timeouts, DateTime startTime) : this(getState, onDeadLine)
    {
        SetupDeadlines(timeouts, startTime);
    }

    public void SetupDeadlines(List<(T state, int minutes)> timeouts, DateTime startTime)
    {
        m_timeouts = timeouts;
        m_startTime = startTime;
        foreach (var (state, minutes) in timeouts)
        {
            // Entries whose state is not below the current state get no timer at all.
            if (m_getState().CompareTo(state) > 0)
            {
                // The state travels as the event's user data, so OnDeadLineTimer can recover it by
                // a cast.
                var timeEvent = new TimeEvent(startTime.AddMinutes(minutes), state, OnDeadLineTimer);
                TimeManager.AddTimeEvent(timeEvent);
                m_activeDeadLineTimers.Add(timeEvent);
            }
        }
    }

    public void OnDeadLineTimer(TimeEvent timeEvent)
    {
        T state = (T)timeEvent.userData;
        m_activeDeadLineTimers.Remove(timeEvent);
        // If the state no longer compares greater, only this timer is dropped and the other timers
        // stay scheduled.
        if (m_getState().CompareTo(state) > 0)
        {
            // Removing the remaining timers before invoking the callback means at most one
            // deadline callback fires per setup.
            m_activeDeadLineTimers.ForEach(x => TimeManager.RemoveTimeEvent(x));
            m_onDeadLine(state);
            m_activeDeadLineTimers.Clear();
        }
    }

    #region Save/Load/Create
    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        return new OutboundTerminalServiceOldEntity(this);
    }

    public void Load(GlobalEntity savedEntity)
    {
        (savedEntity as OutboundTerminalServiceOldEntity).Apply(this);
    }

    public void Loaded(GlobalEntity savedEntity)
    {
        // TimeEvents are not part of the saved data, so the timers are recreated from the restored
        // list and start time.
        SetupDeadlines(m_timeouts, m_startTime);
    }

    public class OutboundTerminalServiceOldEntity : GlobalEntity
    {
        public List<(T state, int minutes)> m_timeouts;
        public DateTime m_startTime;
        public OutboundTerminalServiceOldEntity(DeadLineHandler<T> parent)
        {
            m_timeouts = parent.m_timeouts;
            m_startTime = parent.m_startTime;
        }
        public void Apply(DeadLineHandler<T> parent)
        {
            parent.m_timeouts = m_timeouts;
            parent.m_startTime = m_startTime;
        }
    }
    #endregion
}
