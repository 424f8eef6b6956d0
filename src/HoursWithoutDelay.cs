/*
 * Counts consecutive game hours without an airliner delay. A start time kept in userData drives a
 * TimeManager event one hour later; when it fires, progress rises by one and, unless the task is
 * completed, the next hour is scheduled from now. An airliner delay resets progress to zero and
 * restarts the hour.
 */
using System;
using Newtonsoft.Json;
using DrateLix.Airliners;
using DrateLix.Time;
using DrateLix.Utilities;


public class HoursWithoutDelay : Task, IAirlinerState
{
    const string kStartTime = "StartTime";

    [field: NonSerialized]
    public DateTime startTime { get; set; }
    TimeEvent m_timeEvent;

    public override void Activate()
    {
        UpdateStartTime();
        base.Activate();
    }

    protected override void Subscribe()
    {
        ObserversManager<IAirlinerState>.Add(this);
        SubscribeToNextDay();
    }

    protected override void Unsubscribe()
    {
        ObserversManager<IAirlinerState>.Remove(this);
        StopTimer();
    }

    void SubscribeToNextDay()
    {
        StopTimer();

        // The start time is read from userData, not from the NonSerialized startTime property, and
        // StopTimer above keeps at most one hour event pending.
        startTime = (DateTime)userData[kStartTime];
        m_timeEvent = new TimeEvent(startTime.AddHours(1), null, HoursPassed);
        TimeManager.AddTimeEvent(m_timeEvent);
    }

    void StopTimer()
    {
        if (m_timeEvent != null)
        {
            TimeManager.RemoveTimeEvent(m_timeEvent);
            m_timeEvent = null;
        }
    }

    void UpdateStartTime()
    {
        userData[kStartTime] = TimeManager.Now;
    }

    protected override float GetUpdatedProgress()
    {
        return 0;
    }

    public void HoursPassed(TimeEvent timeEvent)
    {
        // The fired event is dropped first so that StopTimer inside SubscribeToNextDay does not
        // try to remove it.
        m_timeEvent = null;
        progress++;

        if (state != State.Completed)
        {
            UpdateStartTime();
            SubscribeToNextDay();
        }
    }

    public void AirlinerDelayed()
    {
        progress = 0;
        UpdateStartTime();
        SubscribeToNextDay();
    }

    public void AirlinerDeparturedOnTime()
    {
    }
}
