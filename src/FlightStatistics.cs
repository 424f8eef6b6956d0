/*
 * Records the outcome of one flight visit: its ramp, its start times, its duration, its income and
 * its penalties. A flight is created either as cancelled, with only a penalty, or as served,
 * starting InProgress with its estimated income taken from FlightSettings.averageHandlingReward.
 * Later, UpdateInfo refreshes the income and duration and resolves the final state.
 */
using System;
using UnityEngine;

[Serializable]
public class FlightStatistics
{
    public string flightId;
    public ulong rampEntityId;
    public int estimatedStartTime;
    public int actualStartTime;

    public int estimatedDuration;
    public int actualDuration;

    public int day;
    public State state;

    public int income;
    public int incomeEstimated;
    public float penalties;

    /// <summary>
    /// The estimated and actual values are equal, and income stays 0.
    /// </summary>
    public static FlightStatistics CreateCanceled(Settings.FlightSettings flightSettings, ulong rampId, int start, float penalty)
    {
        return new FlightStatistics
        {
            flightId = flightSettings.flightId,
            rampEntityId = rampId,
            estimatedStartTime = start,
            actualStartTime = start,

            estimatedDuration = flightSettings.turnAroundTime,
            actualDuration = flightSettings.turnAroundTime,

            day = DrateLix.Time.TimeManager.DaysSinceBeginning(),
            state = State.Cancelled,
            penalties = penalty
        };
    }

    public static FlightStatistics CreateServed(Settings.FlightSettings flightSettings, float money, ulong rampId, int start, int actualStart)
    {
        var result = new FlightStatistics
        {
            flightId = flightSettings.flightId,
            rampEntityId = rampId,
            estimatedStartTime = start,
            actualStartTime = actualStart,

            estimatedDuration = flightSettings.turnAroundTime,
        };
        // The actual duration starts equal to the estimate until UpdateInfo reports the real
        // value.
        result.actualDuration = result.estimatedDuration;

        result.income = Mathf.FloorToInt(money);
        result.incomeEstimated = Mathf.FloorToInt(flightSettings.averageHandlingReward);

        result.day = DrateLix.Time.TimeManager.DaysSinceBeginning();
        result.state = State.InProgress;

        return result;
    }

    /// <summary>
    /// Accounts money, perf and penalty, state on delay and done
    /// </summary>
    public void UpdateInfo(Settings.FlightSettings flightSettings, float money, int delay, int duration, float penalty, bool isDone)
    {
        // Normal and Delayed are final states; once either is reached, later updates are ignored.
        if (state == State.Delayed || state == State.Normal)
            return;

        income = Mathf.FloorToInt(money);
        actualDuration = duration;

        if (isDone)
        {
            // Penalties are stored only when the flight is done, and any positive delay makes the
            // final state Delayed.
            penalties = penalty;
            if (delay > 0)
                state = State.Delayed;
            else
                state = State.Normal;
        }
        else if (state == State.InProgress)
        {
            // A flight with a zero turnaround time is not marked as delayed while in progress.
            if(flightSettings.turnAroundTime != 0 && delay > 0 )
                state = State.InProgressDelayed;
        }
    }

    public enum State
    {
        Normal,
        Cancelled,
        Delayed,
        NotScheduled,
        InProgress,
        InProgressDelayed
    }
}
