/*
 * Tracks how many operations and landed slots each time-of-day zone allows, adjusted by named
 * effects that are switched on and off through a lock listener or console commands. Zone settings
 * are loaded once and sorted by start time, and each effect's per-zone deltas are indexed by a
 * parsed EffectName, which is a prefix plus a trailing numeric level. ApplyEffectInternal keeps at
 * most one active effect per prefix; weaker ones wait in shadow lists and are promoted when the
 * active one ceases. Every apply or cease recalculates all zones and pushes the current zone's
 * OpInfo to registered IListener observers. NewGame or LoadGame must run first: they set the
 * current zone and start a chain of timers, each firing at a zone's end, re-reading the clock and
 * scheduling the next.
 */
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class OperationalManager : ISaveData, IConsoleCommandProvider
{
    /// <summary>
    /// Zone name that sets DayNight.nightTime whenever it becomes current; it is also a key of the
    /// localization map.
    /// </summary>
    private const string kNightId = "Night";
    /// <summary>
    /// Used both as the lock listener tag and as the save key for the active effect list.
    /// </summary>
    private const string lockerTag = "OperationalEffect";
    private const string ShadowedEffectTag = "ShadowedOperationalEffect";

    /// <summary>
    /// Zone key to settings. RecalculateOps keys its result by each setting's name, so lookups by
    /// key, such as in opstat, find entries only when a setting's name equals its key.
    /// </summary>
    public Dictionary<string, TimeSlotsZoneSettings> timeSlotSettings;
    /// <summary>
    /// The same settings sorted by startTime; this index order drives the slot searches, the index
    /// arithmetic in GetZonesForRange and GetTimeZone.
    /// </summary>
    private readonly List<TimeSlotsZoneSettings> m_orderedSlots;

    /// <summary>
    /// Effects counted by RecalculateOps.
    /// </summary>
    private HashSet<EffectName> m_activeEffects = new HashSet<EffectName>();
    /// <summary>
    /// Prefix to effects waiting behind the active one of that prefix, sorted highest level first
    /// so CeaseEffect can promote the head.
    /// </summary>
    private Dictionary<string, List<EffectName>> m_shadowed = new Dictionary<string, List<EffectName>>();

    /// <summary>
    /// Effect to (zone key to deltas): index 0 adds to maxOps, index 1 to maxLanded.
    /// </summary>
    private readonly Dictionary<EffectName, Dictionary<string, int[]>> m_effects =
        new Dictionary<EffectName, Dictionary<string, int[]>>();

    /// <summary>
    /// Raw effect names from the settings, each mapped to one shared EffectName; names not listed
    /// here are rejected by ApplyEffect and CeaseEffect.
    /// </summary>
    private readonly Dictionary<string, EffectName> m_rawToEffect = new Dictionary<string, EffectName>();

    private Dictionary<string, OpInfo> m_currentSetup = new Dictionary<string, OpInfo>();
    /// <summary>
    /// Zone the clock is in, or one forced from the console; null until NewGame or LoadGame sets
    /// it.
    /// </summary>
    private string m_currentTimeZone;

    private readonly LockManager m_lockManager;

    /// <summary>
    /// Zone keys in startTime order, fixed at construction.
    /// </summary>
    public List<string> timeZoneList { get; }

    public struct OpInfo
    {
        /// <summary>
        /// maxOps and maxLanded are totals after effects, clamped at zero by RecalculateOps;
        /// GetOperations instead stores a single effect's raw deltas here.
        /// </summary>
        public int maxOps;
        public int maxLanded;
        // amount of additional operations
        public int effects;

        /// <summary>
        /// Change of maxLanded from the base after clamping, so it can be negative: base 3 with a
        /// delta of -5 gives maxLanded 0 and landedEffects -3.
        /// </summary>
        public int landedEffects;

        public OpInfo(int maxOps, int maxLanded, int effects, int landedEffects)
        {
            this.maxOps = maxOps;
            this.maxLanded = maxLanded;
            this.effects = effects;
            this.landedEffects = landedEffects;
        }

        /// <summary>
        /// Returned by GetBaseOps for a null or empty zone name.
        /// </summary>
        public static OpInfo Zero = new OpInfo(0, 0, 0, 0);
    }

    /// <summary>
    /// Observers registered with ObserversManager; each receives the current zone's OpInfo after a
    /// recalculation, or cheat values from the console.
    /// </summary>
    public interface IListener
    {
        void OperationsChanged(OpInfo info);
    }

    public OperationalManager(LockManager lockManager, string timeSlotsSettingsPath)
    {
        timeSlotSettings = SettingsProvider.Get<Dictionary<string, TimeSlotsZoneSettings>>(timeSlotsSettingsPath);

        m_orderedSlots = new List<TimeSlotsZoneSettings>(timeSlotSettings.Values.OrderBy(x => x.startTime));

        m_lockManager = lockManager;
        m_lockManager.AddLockerListener(lockerTag, OnOperationUnlocked);

        foreach (var kvp in timeSlotSettings)
        {
            foreach (var effectsKvp in kvp.Value.operationalEffects)
            {
                // One EffectName per raw name, shared by every zone that lists it.
                if (!m_rawToEffect.TryGetValue(effectsKvp.Key, out var effect))
                {
                    effect = new EffectName(effectsKvp.Key);
                    m_rawToEffect.Add(effectsKvp.Key, effect);
                }

                // Collects this zone's deltas under the effect; an effect missing from some zone
                // makes RecalculateOps log an error for that zone.
                m_effects.GetOrCreate(effect).Add(kvp.Key, effectsKvp.Value);
            }
        }

        timeZoneList = timeSlotSettings
            .ToList().OrderBy(x => x.Value.startTime)
            .Select(x => x.Key)
            .ToList();

        // Replaces the empty map from the field initializer; zones without an entry are shown by
        // their raw name.
        m_timeZoneKeyMap = new Dictionary<string, string>
        {
            {"Day", "HelpWindow_DayEvening_Text (TMP)_Text"},
            {"Evening", "HelpWindow_DayEvening_Text (TMP) (1)_Text"},
            {"Morning", "HelpWindow_MorningNight_Text (TMP)_Text"},
            {kNightId, "HelpWindow_MorningNight_Text (TMP) (1)_Text"},
        };
    }

    /// <summary>
    /// Returns every zone a minute range touches, walking slot indices from the slot holding min to
    /// the slot holding max. Indices are shifted by whole days so a range can wrap past midnight:
    /// with slots starting at 360, 720, 1080 and 1320 (the last lasting 480) and a 1440-minute day,
    /// the range 1200–1840 finds min in slot 2 today and max in slot 0 tomorrow (index 4), giving
    /// slots 2, 3 and 0.
    /// </summary>
    public HashSet<string> GetZonesForRange(IntRange range)
    {
        var result = new HashSet<string>();
        var totalSlots = m_orderedSlots.Count;

        // Maps an index shifted by one day either way back into 0..totalSlots-1, so -1 becomes the
        // last slot and totalSlots becomes 0.
        int ConvertToRealIndex(int x)
        {
            if (x < 0)
            {
                return x + totalSlots;
            }

            if (x < totalSlots)
            {
                return x;
            }

            return x - totalSlots;
        }

        // Tries yesterday first so early-morning minutes land in a slot that began the day before:
        // with the slots above, min 100 falls in yesterday's slot 3 (-120..360) and becomes index
        // -1.
        var offsetDays = -1;
        var minIdx = GetSlotIndexStart(range.min, offsetDays * TimeSlotsZoneSettings.kMinutesInDay);
        if (minIdx < 0)
        {
            offsetDays++;
            minIdx = GetSlotIndexStart(range.min, offsetDays * TimeSlotsZoneSettings.kMinutesInDay);
            if (minIdx < 0)
            {
                Debug.LogError($"min value can't be found in the slots {range.min}");
                return result;
            }
        }

        minIdx += offsetDays * totalSlots;
        // Max is searched from min's day offset and then up to two later days, so a max past a day
        // boundary is given as a larger minute count.
        var maxIdx = GetSlotIndexEnd(range.max, offsetDays * TimeSlotsZoneSettings.kMinutesInDay);
        if (maxIdx < 0)
        {
            offsetDays++;
            maxIdx = GetSlotIndexEnd(range.max, offsetDays * TimeSlotsZoneSettings.kMinutesInDay);
            if (maxIdx < 0)
            {
                offsetDays++;
                maxIdx = GetSlotIndexEnd(range.max, offsetDays * TimeSlotsZoneSettings.kMinutesInDay);
                if (maxIdx < 0)
                {
                    Debug.LogError($"max value can't be found in the slots {range.max} offset: 1140");
                    return result;
                }
            }
        }

        maxIdx += offsetDays * totalSlots;
        // A boundary value puts min after max because Start uses [start, end) and End uses (start,
        // end]: min = max = 720 gives Start slot 1 and End slot 0, and only slot 1 is returned.
        if (minIdx > maxIdx)
        {
            if (range.min == range.max)
            {
                result.Add(m_orderedSlots[ConvertToRealIndex(minIdx)].name);
            }
            else
            {
                Debug.LogError($"wrong configuration for values {range}");
            }

            return result;
        }

        for (var idx = minIdx; idx <= maxIdx; idx++)
        {
            result.Add(m_orderedSlots[ConvertToRealIndex(idx)].name);
        }

        return result;
    }

    /// <summary>
    /// Index of the first slot whose span [start, end), shifted by offset, contains time, or -1 if
    /// none does.
    /// </summary>
    private int GetSlotIndexStart(int time, int offset)
    {
        var index = -1;
        for (var i = 0; i < m_orderedSlots.Count; i++)
        {
            var timeZone = m_orderedSlots[i];
            if (timeZone.startTime + offset <= time && time < timeZone.startTime + timeZone.duration + offset)
            {
                index = i;
                break;
            }
        }

        return index;
    }

    /// <summary>
    /// Same search as GetSlotIndexStart over (start, end], so a range ending exactly on a slot
    /// boundary counts only the earlier slot.
    /// </summary>
    private int GetSlotIndexEnd(int time, int offset)
    {
        var index = -1;
        for (var i = 0; i < m_orderedSlots.Count; i++)
        {
            var timeZone = m_orderedSlots[i];
            if (timeZone.startTime + offset < time && time <= timeZone.startTime + timeZone.duration + offset)
            {
                index = i;
                break;
            }
        }

        return index;
    }

    /// <summary>
    /// Lock callback for lockerTag; the locker name is used as the raw effect name.
    /// </summary>
    private void OnOperationUnlocked(string lockerName, bool unlocked)
    {
        if (unlocked)
        {
            ApplyEffect(lockerName);
        }
        else
        {
            CeaseEffect(lockerName);
        }
    }

    /// <summary>
    /// Drops one shadowed copy of the effect, then, if the effect was active, promotes the highest
    /// shadowed effect of its prefix. Returns false only for unknown names; a known name always
    /// triggers recalculation and notification, even when nothing changed.
    /// </summary>
    public bool CeaseEffect(string effect)
    {
        if (!m_rawToEffect.TryGetValue(effect, out var effectName))
        {
            Debug.LogError("there is no effect with a name " + effect);
            return false;
        }

        if (m_shadowed.TryGetValue(effectName.prefix, out var shadowed))
        {
            shadowed.Remove(effectName);
        }

        if (m_activeEffects.Contains(effectName))
        {
            m_activeEffects.Remove(effectName);

            if (m_shadowed.TryGetValue(effectName.prefix, out shadowed))
            {
                if (shadowed.Count > 0)
                {
                    // The head is the highest level because the shadow list is kept sorted in
                    // descending order.
                    m_activeEffects.Add(shadowed.First());
                    shadowed.RemoveAt(0);
                }
            }
        }

        NotifyListenters();

        return true;
    }

    /// <summary>
    /// Unknown names log an error, return false and change nothing.
    /// </summary>
    public bool ApplyEffect(string effect)
    {
        if (!m_rawToEffect.TryGetValue(effect, out var effectName))
        {
            Debug.LogError("there is no effect with a name " + effect);
            return false;
        }

        ApplyEffectInternal(effectName);

        NotifyListenters();

        return true;
    }

    /// <summary>
    /// Compares the candidate with the active effect of its prefix: a strictly lower active effect
    /// is shadowed and replaced, while an equal or higher one stays and the candidate is shadowed.
    /// Example: with Lane1 active, applying Lane3 makes Lane3 active and leaves [Lane1] shadowed;
    /// applying Lane2 next gives [Lane2, Lane1].
    /// </summary>
    private void ApplyEffectInternal(EffectName pretendent)
    {
        var keepPretendent = pretendent;
        EffectName rejectedEffect = null;

        foreach (var activeEffect in m_activeEffects)
        {
            if (activeEffect.HasSamePrefix(pretendent))
            {
                var shadowed = m_shadowed.GetOrCreate(pretendent.prefix);

                if (activeEffect.level < pretendent.level)
                {
                    shadowed.Add(activeEffect);
                    rejectedEffect = activeEffect;
                }
                else
                {
                    // we have already active effect the same level or higher
                    shadowed.Add(pretendent);
                    rejectedEffect = null;
                    keepPretendent = null;
                }

                shadowed.Sort(EffectName.Comparator);

                // ApplyEffectInternal never activates a second effect with the same prefix, so the
                // first match decides.
                break;
            }
        }

        // The set is changed only after the loop, because a HashSet cannot be modified while it is
        // being enumerated.
        if (rejectedEffect != null)
        {
            m_activeEffects.Remove(rejectedEffect);
        }

        if (keepPretendent != null)
        {
            // if it is the same effect with a smaller level - we will just ignore it
            m_activeEffects.Add(keepPretendent);
        }
    }

    /// <summary>
    /// Needs m_currentTimeZone to be set by NewGame or LoadGame; a null key makes the dictionary
    /// indexer throw.
    /// </summary>
    private void NotifyListenters()
    {
        m_currentSetup = RecalculateOps();
        var currentTimeSetup = m_currentSetup[m_currentTimeZone];
        ObserversManager<IListener>.ForEach(x => x.OperationsChanged(currentTimeSetup));
    }

    public List<string> GetZones()
    {
        return timeSlotSettings.Keys.ToList();
    }

    public OpInfo GetCurrentBaseOps()
    {
        return GetBaseOps(m_currentTimeZone);
    }

    /// <summary>
    /// Returns the recalculated totals, including active effects, not the raw settings; an unknown
    /// zone logs an error and yields an all-zero OpInfo.
    /// </summary>
    public OpInfo GetBaseOps(string zoneName)
    {
        if (string.IsNullOrEmpty(zoneName))
        {
            Debug.LogError("no info for zone " + zoneName);
            return OpInfo.Zero;
        }

        if (!m_currentSetup.TryGetValue(zoneName, out var info))
        {
            Debug.LogError("no info for zone " + zoneName);
        }

        return info;
    }

    /// <summary>
    /// For each zone, adds every active effect's deltas to the base values, then clamps at zero.
    /// The clamp comes after summing, so a negative delta can be offset by another effect: base 4
    /// with deltas -6 and +3 gives maxOps 1 and effects -3.
    /// </summary>
    private Dictionary<string, OpInfo> RecalculateOps()
    {
        // in theory if we apply active effects literally, instead of a batch, we will have the same values
        var result = new Dictionary<string, OpInfo>();
        foreach (var kvp in timeSlotSettings)
        {
            var value = kvp.Value;
            var maxOps = value.baseOps;
            var maxLanded = value.baseLanded;

            foreach (var activeEffect in m_activeEffects)
            {
                if (!m_effects.TryGetValue(activeEffect, out var slotsEffect))
                {
                    Debug.LogError($"there is no settings for effect '{activeEffect}");
                    continue;
                }

                if (!slotsEffect.TryGetValue(kvp.Key, out var effect))
                {
                    Debug.LogError($"can't find effect '{activeEffect}' for '{kvp.Key}'");
                    continue;
                }

                maxOps += effect[0];
                maxLanded += effect[1];
            }

            maxOps = Mathf.Max(0, maxOps);
            maxLanded = Mathf.Max(0, maxLanded);

            // Keyed by the setting's name, not by the dictionary key.
            result[value.name] = new OpInfo(
                maxOps,
                maxLanded,
                maxOps - value.baseOps,
                maxLanded - value.baseLanded);
        }

        return result;
    }

    /// <summary>
    /// Preview of one effect on its own: every field holds that effect's raw deltas for the zone,
    /// without base values. An unknown effect name yields an empty dictionary.
    /// </summary>
    public Dictionary<string, OpInfo> GetOperations(string effect)
    {
        var result = new Dictionary<string, OpInfo>();

        if (m_rawToEffect.TryGetValue(effect, out var effectName))
        {
            foreach (var kvp in timeSlotSettings)
            {
                var value = kvp.Value;
                var valueChange = m_effects[effectName][kvp.Key];
                result[value.name] = new OpInfo(valueChange[0], valueChange[1], valueChange[0], valueChange[1]);
            }
        }

        return result;
    }

    /// <summary>
    /// Clears effects, sets the zone and starts the timer chain without notifying listeners.
    /// </summary>
    public void NewGame(GameSetup gameSetup)
    {
        m_activeEffects.Clear();
        m_shadowed = new Dictionary<string, List<EffectName>>();
        m_currentSetup = RecalculateOps();

        m_currentTimeZone = FindCurrentTimeZone();
        DayNight.nightTime = m_currentTimeZone == kNightId;
        SetTimerFor(m_currentTimeZone);
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    /// <summary>
    /// Active effects are saved as EffectName objects; the shadow dictionary is saved as a single
    /// object.
    /// </summary>
    public void SaveGame(SaveData saveData)
    {
        saveData.pile[lockerTag] = m_activeEffects.Select(x => (object)x).ToList();
        saveData.pileOfSingles[ShadowedEffectTag] = m_shadowed;
    }

    public void PrepareToLoadGame()
    {
    }

    /// <summary>
    /// Shadow lists are restored as saved rather than rebuilt.
    /// </summary>
    public void LoadGame(SaveData saveData)
    {
        if (saveData.pileOfSingles.TryGetValue(ShadowedEffectTag, out var tmpShadowed))
        {
            m_shadowed = tmpShadowed as Dictionary<string, List<EffectName>>;
        }

        if (saveData.pile.TryGetValue(lockerTag, out var effects))
        {
            m_activeEffects = new HashSet<EffectName>();
            foreach (var rawEffect in effects)
            {
                // EffectName entries are added as they are, while strings pass through
                // ApplyEffectInternal and its shadowing rules. Names unknown to the settings are
                // not rejected here; RecalculateOps logs and skips them.
                if (rawEffect is EffectName effectName)
                {
                    // settings for this build
                    m_activeEffects.Add(effectName);
                }
                else if (rawEffect is string raw)
                {
                    // settings from the save file
                    ApplyEffectInternal(new EffectName(raw));
                }
            }
        }

        m_currentSetup = RecalculateOps();
        m_currentTimeZone = FindCurrentTimeZone();
        DayNight.nightTime = m_currentTimeZone == kNightId;
        SetTimerFor(m_currentTimeZone);
    }

    public void Loaded(SaveData saveData)
    {
    }

    private string FindCurrentTimeZone()
    {
        // TimeManager.Now as whole minutes since midnight, with the fraction truncated.
        var now = (int) TimeManager.Now.TimeOfDay.TotalMinutes;
        var timeZone = GetTimeZone(now);
        if (string.IsNullOrEmpty(timeZone))
        {
            Debug.LogError("can not find current time zone for time " + now + " timeSlots count " + timeSlotSettings.Count);
        }

        return timeZone;
    }

    /// <summary>
    /// Returns the last slot whose start is at or before the given minute. A minute before the
    /// first start falls in the last slot, which wraps past midnight: with slots starting at 360
    /// and 1320, minute 100 gives the 1320 slot.
    /// </summary>
    public string GetTimeZone(int minutesFromMidnight)
    {
        var current = m_orderedSlots.Last().name;
        for (var i = 0; i < m_orderedSlots.Count; i++)
        {
            var zone = m_orderedSlots[i];
            if (zone.startTime > minutesFromMidnight)
            {
                return current;
            }

            current = zone.name;
        }

        return m_orderedSlots.Last().name;
    }

    public string GetTimeZoneLocalized(int minutesFromMidnight)
    {
        var timeZone = GetTimeZone(minutesFromMidnight);
        return GetTimeZoneLocalized(timeZone);
    }

    public bool HasOperations()
    {
        // Uses the current zone's total after effects, so effects can switch operations on or off.
        return GetCurrentBaseOps().maxOps != 0;
    }
    
    Dictionary<string, string> m_timeZoneKeyMap = new Dictionary<string, string>();
    public string GetTimeZoneLocalized(string timeZone)
    {
        if (m_timeZoneKeyMap.ContainsKey(timeZone))
        {
            return LocalizationManager.GetLocalized(m_timeZoneKeyMap[timeZone], timeZone);
        }

        return timeZone;
    }

    /// <summary>
    /// Schedules one event at the end of the given zone; its handler, OnTimeChanged, schedules the
    /// next one, forming the chain.
    /// </summary>
    private void SetTimerFor(string time)
    {
        if (timeSlotSettings.TryGetValue(time, out var zone))
        {
            // can't use m_currentTimeZone as it might change due to effects
            var now = (float) TimeManager.Now.TimeOfDay.TotalMinutes;
            // When the zone has not started by now today, it started yesterday and crosses
            // midnight. Example: start 1320, duration 480, now 100 gives 1800 - 1540 = 260
            // minutes.
            var endTime = zone.startTime + zone.duration;
            var duration = zone.startTime <= now ? endTime - now : endTime - (now + TimeSlotsZoneSettings.kMinutesInDay);
            // Keeps the delay positive when the zone has already ended, so the event still fires
            // and the chain continues.
            duration = Mathf.Max(duration, 0.1f);
            TimeManager.AddTimeEvent(new TimeEvent(TimeManager.Now.AddMinutes(duration), zone.name, OnTimeChanged));
        }
        else
        {
            Debug.LogError("not settings for this time of the day " + time);
        }
    }

    /// <summary>
    /// Re-reads the clock instead of stepping to the next slot, so a zone forced from the console
    /// is corrected when the pending timer fires.
    /// </summary>
    private void OnTimeChanged(TimeEvent timeEvent)
    {
        var newTimeZone = FindCurrentTimeZone();
        SetupCurrentTimeZone(newTimeZone);
    }

    /// <summary>
    /// noTimers lets the console force a zone while the timer already pending still fires on its
    /// own schedule.
    /// </summary>
    private void SetupCurrentTimeZone(string newTimeZone, bool noTimers = false)
    {
        Debug.Log($"this time of the day has changed from {m_currentTimeZone} to {newTimeZone}");

        m_currentTimeZone = newTimeZone;
        DayNight.nightTime = m_currentTimeZone == kNightId;
        NotifyListenters();

        if (!noTimers)
        {
            SetTimerFor(m_currentTimeZone);
        }
    }

    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        interpreter.AddGroup("Operations");

        interpreter.AddCommand("opstat", () =>
            {
                Debug.Log("active effects:");
                foreach (var effect in m_activeEffects)
                {
                    Debug.LogFormat("{0}",effect);
                }

                Debug.Log("current info:");
                // Argument 7, the current-zone marker, prints first; runwayInterval is 15 divided
                // by maxOps, so 5 operations give 3, and ∞ is shown when there are none.
                var format = "{7,2} {0,12} {1,10} {2,10} {3,10} {4,10} {5,10} {6,6}";
                Debug.LogFormat(format, "Name", "startTime", "baseOps", "baseLanded", "maxOps", "maxLanded", "runwayInterval", "_");
                foreach (var tz in timeZoneList)
                {
                    var timezone = timeSlotSettings[tz];
                    var opInfo = m_currentSetup[tz];
                    Debug.LogFormat(format,
                        timezone.name, timezone.startTime, timezone.baseOps, timezone.baseLanded,
                        opInfo.maxOps, opInfo.maxLanded, opInfo.maxOps != 0 ? (15f / opInfo.maxOps).ToString() : "∞", tz == m_currentTimeZone ? "+" : " ");
                }
            },
            "show operational info");

        interpreter.AddCommand("list_effect", () =>
            {
                m_effects.Keys.ToList().ForEach(x =>
                {
                    Debug.LogFormat("{1,2} {0}", x, m_activeEffects.Contains(x) ? "+" : " ");
                });
            },
            "list effect");

        // Completion lists names through EffectName.ToString, so level 0 effects appear without a
        // number.
        interpreter.AddCommand<string>("apply_effect", (effectName) => { ApplyEffect(effectName); },
            "apply operational effect",
            interpreter.ListCompletion(() => { return m_effects.Keys.ToList().ConvertAll(x => x.ToString()); }));

        interpreter.AddCommand<string>("cease_effect", (effectName) => { CeaseEffect(effectName); },
            "apply operational effect",
            interpreter.ListCompletion(() => { return m_effects.Keys.ToList().ConvertAll(x => x.ToString()); }));

        interpreter.AddCommand<string>("force_op_time", (x) => { SetupCurrentTimeZone(x, true); },
            "force setup time zone timers remain unchanged",
            interpreter.ListCompletion(() => { return timeSlotSettings.Keys.ToList(); }));

        // Sends the values straight to listeners without changing m_currentSetup, so the next
        // recalculation replaces them.
        interpreter.AddCommand<int, int>("cheat_ops", (maxOps, maxLanded) =>
            {
                ObserversManager<IListener>.ForEach(x => x.OperationsChanged(new OpInfo(maxOps, maxLanded, 0, 0)));
            },
            "force setup  max operations and max landed");
    }

    /// <summary>
    /// Raw effect name split into a prefix and a trailing numeric level. Equality is by value, so
    /// instances restored from a save match the keys built from the settings.
    /// </summary>
    [System.Serializable]
    public class EffectName
    {
        public readonly string prefix;
        public readonly int level;

        /// <summary>
        /// Scans back over trailing numeric characters: Lane12 gives prefix Lane and level 12, Lane
        /// gives level 0, and an all-digit name gives an empty prefix. char.IsNumber also accepts
        /// non-ASCII numerals; if int.TryParse rejects the digits, the level is 0 and an error is
        /// logged.
        /// </summary>
        public EffectName(string raw)
        {
            var n = raw.Length;
            do
            {
                if (!char.IsNumber(raw, n - 1))
                {
                    break;
                }

                n--;
            } while (n > 0);

            if (n == raw.Length)
            {
                // no level - means zero
                prefix = raw;
                level = 0;
                return;
            }

            prefix = raw.Substring(0, n);
            var number = raw.Substring(n, raw.Length - n);
            if (!int.TryParse(number, out level))
            {
                Debug.LogError("failed to parse" + number);
            }
        }

        public bool HasSamePrefix(EffectName other)
        {
            return other.prefix.Equals(prefix);
        }

        /// <summary>
        /// Compares levels only; the prefix is not checked.
        /// </summary>
        public bool HigherThan(EffectName other)
        {
            return level > other.level;
        }

        public override string ToString()
        {
            // Level 0 prints the prefix alone, so Lane0 and Lane print the same and are equal.
            if (level == 0)
            {
                return prefix;
            }

            return $"{prefix}{level}";
        }

        public override bool Equals(object obj)
        {
            // Requires the same runtime type on both sides.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj is EffectName other)
            {
                if (!prefix.Equals(other.prefix))
                {
                    return false;
                }

                return level.Equals(other.level);
            }

            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same two fields that Equals compares, so HashSet and Dictionary
                // lookups work on separate instances.
                return prefix.GetHashCode() ^ level.GetHashCode();
            }
        }

        // for sort from high level to low
        public static int Comparator(EffectName x, EffectName y)
        {
            // Equal levels compare as equal regardless of prefix, and a higher level sorts first:
            // levels 1, 3, 2 sort to 3, 2, 1.
            if (x.level == y.level)
            {
                return 0;
            }

            return x.level > y.level ? -1 : 1;
        }
    }
}
