/*
 * Reads history events from configuration, groups them by calendar date into HistoryEvent objects,
 * and schedules each future group on the TimeManager so that, when its timer fires, it locks or
 * unlocks features through LockManager. On a new game, events already in the past are executed at
 * once with notifications turned off. After a load, only future events are scheduled, and past
 * lock state comes from the save through LockManager. m_lockerEvents holds the pending events in
 * time order, and PrepareToLoadGame unsubscribes and clears them. The set_day console command
 * moves forward by executing the pending events up to the target date before it changes the time.
 */
using ExtensionMethods;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Settings;


public class HistoryManager : ISaveData, IConsoleCommandProvider
{
    #region Classes
    /// <summary>
    /// All locks and unlocks that fall on one date. Execute applies the locks first and then the
    /// unlocks, so a feature that is both locked and unlocked on the same date ends up unlocked.
    /// </summary>
    public class HistoryEvent
    {  
        public enum Type
        {
            Lock,
            Unlock
        }
        /// <summary>
        /// Holds only the type of the entry parsed last; AddSettings uses it to pick the list for
        /// that entry.
        /// </summary>
        Type m_type;
        /// <summary>
        /// Handle returned by TimeManager.AddEvent and passed back to RemoveEvent; it is null until
        /// Subscribe has run.
        /// </summary>
        TimeEvent m_event;

        /// <summary>
        /// Read from the subscribed timer, so it is only valid after Subscribe; the ordering in
        /// CreateEventTimers and ResolveLockersTo depends on it.
        /// </summary>
        public DateTime time => m_event.time;

        List<LockedFeature> m_lockedItemSettings = new List<LockedFeature>();
        List<LockedFeature> m_unlockedItemSettings = new List<LockedFeature>();

        public void Subscribe(TimeManager manager, TimeSpan delay)
        {
            // AddEvent takes the delay in minutes as a float, so a delay of 2 days becomes 2880.
            m_event = manager.AddEvent((float)delay.TotalMinutes, OnTimer);
        }
        public void Unsubscribe(TimeManager manager)
        {
            manager.RemoveEvent(m_event);
        }

        public bool Contains(string featureName)
        {
            // Matches rawName, the unparsed data string from settings, in either list; the
            // find_event command uses this.
            return m_lockedItemSettings.FindIndex((x) => x.rawName == featureName) != -1 || m_unlockedItemSettings.FindIndex((x) => x.rawName == featureName) != -1;
        }

        public void Execute()
        {
            // LockManager is resolved each time the event runs rather than stored.
            LockManager lockManager = DependencyResolver.Get<LockManager>(true);
            foreach (var item in m_lockedItemSettings)
            {
                lockManager.LockItem(item.category, item.name);
            }

            foreach (var item in m_unlockedItemSettings)
            {
                lockManager.UnlockItem(item.category, item.name);
            }
        }

        void OnTimer(TimeEvent evt)
        {
            Execute();
        }

        public void AddSettings(HistorySettings.Event eventSettings)
        {
            // Only the member names Lock and Unlock (or their numeric values) parse. An entry with
            // no Type gets the default "Locker" from HistorySettings, which does not parse, so it
            // is skipped with a warning.
            if (!Enum.TryParse(eventSettings.type, out m_type))
            {
                UnityEngine.Debug.LogWarning("event has a wrong type. ignored" + eventSettings.ToString());
                return;
            }

            // Every parsed type other than Lock goes into the unlock list.
            if (m_type == Type.Lock)
            {
                m_lockedItemSettings.Add(LockedFeature.Create(eventSettings.data));
            }
            else
            {
                m_unlockedItemSettings.Add(LockedFeature.Create(eventSettings.data));
            }
        }
    }

    class HistoryEventComparer : IComparer<HistoryManager.HistoryEvent>
    {

        public int Compare(HistoryEvent x, HistoryEvent y)
        {
            return x.time.CompareTo(y.time);
        }
    }

    #endregion
    HistorySettings m_settings;

    TimeManager m_timeManager;

    /// <summary>
    /// Pending, subscribed events in ascending time order; executed events are removed.
    /// </summary>
    List<HistoryEvent> m_lockerEvents = new List<HistoryEvent>();

    public HistoryManager(TimeManager timeManager)
    {
        // Configuration is read once, when the manager is constructed.
        m_settings = HistorySettings.CreateFromDict(SettingsProvider.Get<List<object>>(SettingsProvider.HistoryEventsConfig));
        m_timeManager = timeManager;
    }

    public void Loaded(SaveData saveData)
    {
        CreateEventTimers(saveData.gameMode,true, m_settings.eventSettings);
    }

    public void CreateEventTimers(string mode, bool onlyFuture, List<HistorySettings.Event> eventSettingsList)
    {
        TimeManager timeManager = DependencyResolver.Get<TimeManager>(true);
        GlobalSettingsManager globalSettingsManager = DependencyResolver.Get<GlobalSettingsManager>(true);
        // Keyed by event date, so all settings for the same year share one HistoryEvent.
        Dictionary<DateTime, HistoryEvent> lockerEvents = new Dictionary<DateTime, HistoryEvent>();
        foreach (var eventSettings in eventSettingsList)
        {
            // The mode must appear exactly in the entry's modes. An entry with a year at or after
            // finalYear is dropped; with finalYear 2000, the years 2000 and later never run.
            if (!eventSettings.modes.Contains(mode))
                continue;
            if (eventSettings.year >= globalSettingsManager.finalYear)
                continue;

            DateTime eventTime = timeManager.FromYear(eventSettings.year);
            var lockerEvent = lockerEvents.GetOrCreate(eventTime);
            lockerEvent.AddSettings(eventSettings);
        }

        // Keys ascend, so the branches below can keep m_lockerEvents sorted without re-sorting it.
        var sortedEvents = lockerEvents.OrderBy((x) => x.Key);
        new HistoryEventComparer();
        // Each new event is inserted before the first existing event with a later time. Because
        // the keys ascend, the search resumes at the last insert point. For example, with existing
        // [1950, 1970], a new 1960 is inserted at index 1, and a later 1980 finds nothing from
        // there (-1) and is appended at Count.
        if (m_lockerEvents.Count > 0)
        {
            int start = 0;
            foreach (var lockerEvent in sortedEvents)
            {
                // A delta of exactly zero counts as future: the event is scheduled rather than
                // executed.
                TimeSpan delta = lockerEvent.Key - TimeManager.Now;
                start = m_lockerEvents.FindIndex(start, (x) => x.time > lockerEvent.Key);
                if (start < 0)
                    start = m_lockerEvents.Count;

                if (delta >= TimeSpan.Zero)
                {
                    lockerEvent.Value.Subscribe(m_timeManager, delta);
                    m_lockerEvents.Insert(start, lockerEvent.Value);
                }
                else
                {
                    // A past event runs at once only when onlyFuture is false (new game);
                    // otherwise it is dropped.
                    if (!onlyFuture)
                        lockerEvent.Value.Execute();
                }

            }
        }
        else
        {
            // With no existing events, the sorted keys can simply be appended.
            foreach (var lockerEvent in sortedEvents)
            {
                TimeSpan delta = lockerEvent.Key - TimeManager.Now;
                if (delta >= TimeSpan.Zero)
                {
                    lockerEvent.Value.Subscribe(m_timeManager, delta);
                    m_lockerEvents.Add(lockerEvent.Value);
                }
                else
                {
                    if (!onlyFuture)
                        lockerEvent.Value.Execute();
                }
            }
        }
    }

    public void LoadGame(SaveData saveData)
    {

    }

    public void NewGame(GameSetup gameSetup)
    {

    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
        // Past events run here (onlyFuture is false), between the two TemporaryTurnOff calls.
        NotificationManager.TemporaryTurnOff(true);
        CreateEventTimers(gameSetup.mode,false, m_settings.eventSettings);
        NotificationManager.TemporaryTurnOff(false);
    }

    public void PrepareToLoadGame()
    {
        // Each timer is removed before the list is cleared, so no old event can fire after the
        // load.
        foreach (var lockerEvent in m_lockerEvents)
        {
            lockerEvent.Unsubscribe(m_timeManager);
        }
        m_lockerEvents.Clear();
    }

    public void SaveGame(SaveData saveData)
    {
        
    }

    /// <summary>
    /// Runs the events in the window (from, to]: an event exactly at from is excluded and one
    /// exactly at to is included. ToList is required because the loop removes items from
    /// m_lockerEvents.
    /// </summary>
    public void ResolveLockersTo(DateTime from, DateTime to)
    {
        var toBeExecutedEvents = m_lockerEvents.OrderBy((x) => x.time).Where((x) => x.time <= to && x.time > from).ToList();
        foreach (var item in toBeExecutedEvents)
        {
            // Unsubscribing before Execute prevents the timer from running the same event a second
            // time.
            item.Unsubscribe(m_timeManager);
            item.Execute();
            m_lockerEvents.Remove(item);
        }
    }

    [System.Serializable]
    public sealed class SetDayCommand : ICommand
    {
        private int daysToSkip;

        public SetDayCommand(int days)
        {
            daysToSkip = days;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            var timeManager = DependencyResolver.Get<TimeManager>(true);

            // Refuses any target on or before the current time, so the command only moves forward.
            if (TimeManager.StartingDate.AddDays(daysToSkip) <= TimeManager.Now)
            {
                reason = new CommandBlocker(CommandBlocker.Reason.WrongState,
                    "specify the day in the future");
                return false;
            }

            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            NotificationManager.TemporaryTurnOff(true);
            var timeManager = DependencyResolver.Get<TimeManager>(true);
            var historyManager = DependencyResolver.Get<HistoryManager>(true);
            DateTime newDate = TimeManager.StartingDate.AddDays(daysToSkip);
            // A failure in the SentrySdk breadcrumb is swallowed so that it cannot stop the skip.
            try
            {
                SentrySdk.AddBreadcrumb($"set_day {daysToSkip} was used in this session. TimeManager.Now {TimeManager.Now}");
            }
            catch (Exception e)
            {

            }
            // Runs while Now still holds the old date, so the (Now, newDate] window covers exactly
            // the skipped span.
            historyManager.ResolveLockersTo(TimeManager.Now, newDate);

            DependencyResolver.Get<Research.Manager>(true).FinishAllUpTo(newDate);


            // Time changes only after history events and research have been brought up to newDate.
            timeManager.SetTime(newDate, false);
            DependencyResolver.Get<FinanceManager>(true).ResetDailyPendings();
            ScreenNotifications.ResetAll();

            DependencyResolver.Get<ContractsManager>(true).RestartFlights(newDate);

            NotificationManager.TemporaryTurnOff(false);
        }

        public void UpdateData(IBlackBoard commandBoard)
        { }
    }

    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        // The command first goes through commandManager.CheckCommand; on refusal the blocker is
        // logged and nothing runs.
        interpreter.AddCommand<int>("set_day", (day) =>
        {
            var command = new SetDayCommand(day);
            if (commandManager.CheckCommand(command, out CommandBlocker blocker))
                commandManager.ExecuteCommand(command);
            else
                Debug.LogWarning(blocker);
        }, "set_day <day_number>: ffast forward to the day with locking and unlocking all the stuff along the way. Works only in forward directions");

        interpreter.AddCommand<string>("find_event", (eventData) =>
        {
            // Searches only pending events, so events that have already executed are not listed.
            m_lockerEvents.Where(x => x.Contains(eventData)).ToList().ForEach(x => Debug.Log($" has event in {x.time}"));
        }, "find_event <event_name> shows when the event with the name is triggered");
    }
}
