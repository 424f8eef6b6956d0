/*
 * Keeps a running count of days without airliner delays in the statistics manager. Each on-time
 * departure is counted and each delay sets a flag in a per-day entity. At each day change the
 * metric goes up by one if the day had departures and no delay, and a delay sets the metric back
 * to zero at once. The entity comes from the save data or is created new, and only after that are
 * the observers registered, so callbacks always find an entity.
 */
using DrateLix.Utilities;
using System;
using DrateLix.Airliners;

/// <summary>
/// Contains information about airliner delay times
/// Monitors these times with time manager,
/// and notify using statistic manager.
/// </summary>
public class AirlinerDeadlineManager : DrateLix.Object, ISaveData, ITimeObserver, IAirlinerState
{
    /// <summary>
    /// Per-day counters, read from and written back to the save data as this same object.
    /// </summary>
    [Serializable]
    public class AirlinerDeadlineManagerEntity
    {
        public bool atLeastOneAirlinerHasBeenLate;
        public int servedAirlinersToday;
    }

    private AirlinerDeadlineManagerEntity m_entity;
    public bool AtLeastOneOfAirlinersHasBeenLateToday;
    private string kMetricName = "DaysWithoutDelay";

    /// <summary>
    /// Example: three on-time departures and no delay add one. A day with no departures leaves the
    /// metric unchanged. Any delay blocks the increment.
    /// </summary>
    public void DayChanged()
    {
        //check delayed airliners metric
        if (!m_entity.atLeastOneAirlinerHasBeenLate &&
            m_entity.servedAirlinersToday > 0)
            DependencyResolver
                .Get<StatisticsManager>()
                .IncreaseMetricBy(kMetricName, 1);

        //reset flag
        m_entity.atLeastOneAirlinerHasBeenLate = false;
        // Both counters are cleared after the check, so each day is judged on its own.
        m_entity.servedAirlinersToday = 0;
    }

    public void YearChanged(int oldYear, int newYear){ }

    public void Subscribe()
    {
        ObserversManager<ITimeObserver>.Add(this);
        ObserversManager<IAirlinerState>.Add(this);
    }

    public void Unsubscribe()
    {
        ObserversManager<ITimeObserver>.Remove(this);
        ObserversManager<IAirlinerState>.Remove(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Removing the observers here keeps both managers from calling into a destroyed object.
        Unsubscribe();
    }

    //SAVE DATA INTERFACE
    public void Loaded(SaveData saveData) { }
    public void NewGameLoaded(GameSetup gameSetup) { }
    public void LoadGame(SaveData saveData)
    {
        m_entity = saveData.deadlineManagerEntity;
        Subscribe();
    }
    public void NewGame(GameSetup gameSetup)
    {
        m_entity = new AirlinerDeadlineManagerEntity();
        Subscribe();
    }
    public void PrepareToLoadGame() { }
    public void SaveGame(SaveData saveData)
    {
        saveData.deadlineManagerEntity = m_entity;
    }

    //IAIRLINER STATE
    public void AirlinerDelayed()
    {
        // The flag stops the day-end check from adding one to the metric that was just zeroed.
        m_entity.atLeastOneAirlinerHasBeenLate = true;
        DependencyResolver
            .Get<StatisticsManager>()
            .SetMetric(kMetricName, 0);
    }

    public void AirlinerDeparturedOnTime()
    {
        ++m_entity.servedAirlinersToday;
    }
}
