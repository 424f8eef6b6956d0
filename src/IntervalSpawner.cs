/*
 * Schedules flight spawns by minute of day. Groups are bucketed into TimeGroups kept sorted by
 * time, and Start queues one TimeEvent, carrying the TimeGroup as user data, for each time still
 * ahead of now. When an event fires, TimeHasCome passes each group's flight names to the callback
 * if all of that group's conditions hold against the statistics manager. Start queues only the
 * groups added before it is called.
 */
using System.Collections.Generic;
using System;
using DrateLix.Time;
using Settings;

public class IntervalSpawner
{
    class TimeGroup : IComparable<TimeGroup>
    {
        public int appearTime;
        public List<Group> groups;
        public TimeGroup(int appearTime, List<Group> groups)
        {
            this.appearTime = appearTime;
            this.groups = groups;
        }
        public int CompareTo(TimeGroup other)
        {
            return appearTime.CompareTo(other.appearTime);
        }

        internal void Add(Group newGroup)
        {
            groups.Add(newGroup);
        }
    }

    readonly StatisticsManager m_statistics;
    readonly Action<List<string>> m_callback;
    List<TimeGroup> m_groupedByTime = new List<TimeGroup>();
    /// <summary>
    /// Reused search key for BinarySearch in AddGroup; only its appearTime is set before each
    /// search.
    /// </summary>
    TimeGroup m_searchProbe = new TimeGroup(1, null);
    

    public IntervalSpawner(StatisticsManager statistics, Action<List<string>> callback)
    {
        m_statistics = statistics;
        m_callback = callback;
    }
    public void AddGroup(Group newGroup)
    {
        m_searchProbe.appearTime = newGroup.m_spawnTime;
        // With times 600 and 800 stored, adding 700 finds no match and BinarySearch returns ~1.
        // Its complement inserts a new TimeGroup at index 1, which keeps the list sorted; a time
        // that is found gets the group appended instead.
        int i = m_groupedByTime.BinarySearch(m_searchProbe);
        if (i < 0)
        {
            i = ~i;
            m_groupedByTime.Insert(i, new TimeGroup(newGroup.m_spawnTime, new List<Group>() { newGroup }));
        }
        else
            m_groupedByTime[i].Add(newGroup);
    }

    public void Start(DateTime now, Action<TimeEvent> timeAdder)
    {
        foreach (var group in m_groupedByTime)
        {
            // Minute of day: at 10:30 it is 630, so a group at 700 is queued for 11:40, while one
            // at 630 or earlier is skipped.
            if ((now - now.Date).TotalMinutes < group.appearTime)
            {
                timeAdder.Invoke(new TimeEvent(now.Date.AddMinutes((double)group.appearTime), group, TimeHasCome));
            }
        }
    }
    public class Group : ISettings
    {
        public int m_spawnTime;
        public int m_priority;
        public string keyName { get; private set; }
        public List<string> m_names;
        public List<Condition> m_conditions = new List<Condition>();

        public Group()
        {
            m_names = new List<string>();
            m_spawnTime = -1;
            m_priority = -1;
        }
        public Group(int minutes, List<string> list)
        {
            m_names = list;
            m_spawnTime = minutes;
            m_priority = 0;
        }
        public void LoadFromJson(Dictionary<string, object> dict)
        {

            m_spawnTime = SettingsHelper.GetInt(dict, "SpawnTime", 700);
            m_names = SettingsHelper.GetStringList(dict, "Flights");
            m_priority = SettingsHelper.GetInt(dict, "Priority", 0);
            m_conditions = SettingsHelper.GetStringList(dict, "Conditions", false).ConvertAll(x => Condition.FromString(x));
            // Spawn time and priority are joined as text, so the defaults 700 and 0 give "7000".
            keyName = m_spawnTime.ToString() + m_priority.ToString();
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    private void TimeHasCome(TimeEvent timeEvent)
    {
        TimeGroup timeGroup = timeEvent.userData as TimeGroup;
        for (int i = 0; i < timeGroup.groups.Count; i++)
        {
            var group = timeGroup.groups[i];
            if (ConditionsAreMet(group.m_conditions))
            {
                m_callback.Invoke(group.m_names);
            }
        }
    }
    /// <summary>
    /// An empty list passes; checking stops at the first false condition.
    /// </summary>
    private bool ConditionsAreMet(List<Condition> conditions)
    {
        foreach (var condition in conditions)
            if (!condition.CheckIfItIsTrue(m_statistics))
            {
                return false;
            }
        return true;
    }

}
