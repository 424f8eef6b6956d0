/*
 * Runs the game clock as one instance reached through static members. Each update turns real
 * seconds into game seconds using stepPerSecond and the current time scale, advances the current
 * time, and raises day and year events. Pending TimeEvents sit in a sorted list: after the date
 * events fire, each due event is removed and its callback run, and only then do the late day and
 * year events fire. SetSpeedX applies speed locks, remembers the speed to resume and the speed
 * before fast forward, and notifies pause, resume and scale listeners. Save data stores the setup,
 * the current time and the TimeEvent order counter, but not the pending events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Time;

namespace DrateLix.Time
{
    public sealed class TimeManager : IGameUpdate, ISaveData, IConsoleCommandProvider
    {
        /// <summary>
        /// The first day and year events fire before due time events run; the late pair fires after
        /// them in the same update.
        /// </summary>
        public event Action<int, int> yearChanged;
        public event Action<int, int> dayChanged;
        public event Action<int, int> lateDayChangedEvent;
        public event Action<int, int> lateYearChangedEvent;
        public event Action pausedEvent;
        public event Action resumedEvent;
        public event Action<SpeedType, float> speedHasChangedEvent;
        public event Action<SpeedType, bool> speedLockedEvent;

        /// <summary>
        /// Command form of SetSpeedX that never blocks and only warns when the requested speed is
        /// already current.
        /// </summary>
        [Serializable]
        public sealed class SetSpeedCommand : ICommand
        {
            SpeedType m_speed;

            public SetSpeedCommand(SpeedType speed)
            {
                m_speed = speed;
            }

            public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
            {
                if( m_speed == TimeManager.speedType )
                    Debug.LogWarning("setting the same speed twice");
                reason = CommandBlocker.NoBlockers;
                return true;
            }

            public void Execute(IBlackBoard commandBoard)
            {
                TimeManager.m_instance.SetSpeedX(m_speed);
            }

            public void UpdateData(IBlackBoard commandBoard)
            { }
        }

        /// <summary>
        /// Command form of ResumeX(true); it warns if time is not paused but is always allowed.
        /// </summary>
        [Serializable]
        public sealed class ResumeTime : ICommand
        {
            public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
            {
                if( TimeManager.speedType != SpeedType.Pause )
                    Debug.LogWarning("should be on pause in order to resume");

                reason = CommandBlocker.NoBlockers;
                return true;
            }

            public void Execute(IBlackBoard commandBoard)
            {
                TimeManager.m_instance.ResumeX(true);
            }

            public void UpdateData(IBlackBoard commandBoard)
            { }
        }

        /// <summary>
        /// Target of every static member; each constructed instance replaces it.
        /// </summary>
        private static TimeManager m_instance;

        private float m_dayDurationInMins;
        private DateTime m_startDate;
        private DateTime m_startDateTime;
        private DateTime m_now;
        private DateTime m_today;
        private float m_deltaTime;
        /// <summary>
        /// Game seconds per real second at time scale 1; the constructor sets it to 1 and Setup
        /// sets it to speedRate.
        /// </summary>
        private float m_stepPerSecond;
        private SpeedType m_speedType;
        private bool m_isPaused;
        private float m_timeScale;

        private Dictionary<SpeedType, float> m_timeSpeeds;

        /// <summary>
        /// Speed that ResumeX returns to; SetSpeedX records each non-pause speed here.
        /// </summary>
        private SpeedType m_previousSpeed;
        /// <summary>
        /// Speed in effect before SpeedOfLight was chosen, used by StopFastForward.
        /// </summary>
        private SpeedType m_speedBeforeSpeadOfLight;
        private float m_yearsPerDay;
        private int m_currentYear;
        private int m_startYear;

        private float m_speedRate;

        /// <summary>
        /// Pending events kept in BinarySearch order; UpdateSeconds takes them from the end, so the
        /// soonest must sort last under TimeEvent's comparison.
        /// </summary>
        List<TimeEvent> m_timeHolders = new List<TimeEvent>();

        public static DateTime Today { get { return m_instance.m_today; } }
        public static DateTime Now { get { return m_instance.m_now; } }
        public static DateTime MaxValue { get { return DateTime.MaxValue; } }

        public static int DaysSinceBeginning()
        {
            return m_instance.daysSinceBegining;
        }

        public static float deltaTime { get { return m_instance.m_deltaTime; } }
        public static SpeedType speedType { get { return m_instance.m_speedType; } }
        public static bool isPaused { get { return m_instance.m_isPaused; } }
        public static float timeScale { get { return m_instance.m_timeScale; } }
        public static DateTime StartingDate { get { return m_instance.m_startDate; } }
        public static DateTime StartingDateTime { get { return m_instance.m_startDateTime; } }
        public static int CurrentYear { get { return m_instance.m_currentYear; } }


        /// <summary>
        /// Per-speed lock flags; a missing key counts as unlocked.
        /// </summary>
        private Dictionary<SpeedType, bool> m_lockedTimeSpeed = new Dictionary<SpeedType, bool>();
        /// <summary>
        /// When false, LockSpeed changes nothing and no speed reads as locked; the stored flags
        /// stay in place for when locking is enabled again.
        /// </summary>
        private bool m_lockEnabled = true;

        /// <summary>
        /// Names currently asking to lock fast forward, followed by names whose requests are
        /// ignored.
        /// </summary>
        HashSet<string> m_fastForwardLockers = new HashSet<string>();
        HashSet<string> m_ignoreFFLockers = new HashSet<string>();
        /// <summary>
        /// Each name that created a locker, offered as completions for add_ff_ignore_lock.
        /// </summary>
        List<string> m_possibleLockers = new List<string>();

        private Rule m_lockRule;
        
        private TimeManager()
        {
            Debug.LogError("who did it?");
        }

        /// <summary>
        /// Defaults to one game second per real second: 86400 / 60 gives a 1440-minute day, and 1 /
        /// 1440 * 1440 gives stepPerSecond 1. m_secondsPerDay is static, so it is initialized
        /// before this constructor runs even though it is declared further down.
        /// </summary>
        public TimeManager(Dictionary<SpeedType, float> speeds)
        {
            m_startDateTime = DateTime.MinValue;
            m_startDate = m_startDateTime.Date;

            float noTimeConstant = 1.0f;

            m_yearsPerDay = 0.0f;

            m_dayDurationInMins = m_secondsPerDay / (noTimeConstant * 60.0f);

            m_timeSpeeds = speeds;

            m_stepPerSecond = 1 / m_dayDurationInMins * 60.0f * 24.0f;
            if( m_instance != null )
                Debug.LogWarning("two initializations of timemanager");
            m_instance = this;
        }

        #region Accessors
        public static int GetDaysOffsetForTime(TimeSpan deliveryTime, int forbiddenSpan)
        {
            return GetDaysOffsetForTime( m_instance.m_now.TimeOfDay, deliveryTime, forbiddenSpan);
        }

        /// <summary>
        /// Returns the number of whole days to add so that deliveryTime falls at least
        /// forbiddenSpan hours after now; the hour gap minus the span is floored in 24-hour steps.
        /// Example: now 20:00, delivery 10:00, span 2 gives -12, and floor(-0.5) = -1, so the
        /// result is 1 day. Now 8:00 with the same delivery and span gives 0. A span longer than a
        /// day can give 2 or more.
        /// </summary>
        public static int GetDaysOffsetForTime(TimeSpan now, TimeSpan deliveryTime, int forbiddenSpan)
        {
            if( deliveryTime < TimeSpan.Zero || deliveryTime >= TimeSpan.FromDays(1.0) )
            {
                throw new ArgumentException("delivery time should be in range [0, 24) hours");
            }

            if( now < TimeSpan.Zero || now >= TimeSpan.FromDays(1.0) )
            {
                throw new ArgumentException("now should be in range [0, 24) hours");
            }

            double offsetForNow = (deliveryTime - now).TotalHours - forbiddenSpan;

            if( offsetForNow >= 0.0 )
                return 0;

            return -(int)Math.Floor(offsetForNow / 24.0);
        }

        /// <summary>
        /// Assigns speeds in the order Enum.GetValues returns, starting at 1 and multiplying by 8
        /// each step, so the first four values get 1, 8, 64 and 512.
        /// </summary>
        public static Dictionary<SpeedType, float> GetDefaultSpeed()
        {
            Dictionary<SpeedType, float> defaultSpeeds = new Dictionary<SpeedType, float>();

            float initialSpeed = 1.0f;
            float multiplyer = 8.0f;

            SpeedType[] speedTypes = (SpeedType[])Enum.GetValues(typeof(SpeedType));
            
            foreach(SpeedType speedType in speedTypes)
            {
                defaultSpeeds.Add(speedType, initialSpeed);
                initialSpeed *= multiplyer;
            }

            return defaultSpeeds;
        }

        /// <summary>
        /// Time elapsed since midnight of the start date plus the given number of days.
        /// </summary>
        public static TimeSpan TimePassedSince(int day)
        {
            return m_instance.m_now - m_instance.m_startDate.AddDays(day);
        }

        /// <summary>
        /// Converts real seconds to game minutes at time scale 1: with stepPerSecond 60, 10 real
        /// seconds become 10 game minutes. ConvertFromInternalDuration is the inverse.
        /// </summary>
        public static float ConvertToInternalDuration(float unityDuration)
        {
            return m_instance.m_stepPerSecond * unityDuration / 60.0f;
        }

        public static float ConvertFromInternalDuration(float internalDuration)
        {
            return internalDuration / m_instance.m_stepPerSecond * 60.0f;
        }

        /// <summary>
        /// The delay is in game minutes from the current time; the callback is stored exactly as
        /// given.
        /// </summary>
        public static TimeEvent AddTimeEvent(float delayInMinutes,
            TimeEventCallback callback)
        {
            return m_instance.AddEvent(new TimeEvent(m_instance.m_now.AddMinutes(delayInMinutes),
                null, callback));
        }

        public static TimeEvent AddTimeEvent(TimeEvent timeEvent)
        {
            return m_instance.AddEvent(timeEvent);
        }

        public static void RemoveTimeEvent(TimeEvent timeEvent)
        {
            m_instance.RemoveEvent(timeEvent);
        }

        public static void SetSpeed( SpeedType speedType, bool forceNotify = false )
        {
            m_instance.SetSpeedX(speedType, forceNotify);
        }

        public static float GetTimeScaleForSpeed( SpeedType type )
        {
            return m_instance.GetScaleForSpeed(type);
        }

        public static void SetTimeScale(float timeScale)
        {
            m_instance.SetScale(timeScale);
        }

        /// <summary>
        /// Equals stepPerSecond, since 1440 divided by the day length in minutes is the same
        /// expression.
        /// </summary>
        public float realSecondDuration { get { return 24.0f * 60.0f / m_dayDurationInMins; } }

        public DateTime StartDateTime { get { return m_startDateTime; } }

        public DateTime now { get { return m_now; } }
        public DateTime today { get { return m_today; } }

        public int year { get { return m_currentYear; } }

        public float yearsPerDay { get { return m_yearsPerDay; } }

        /// <summary>
        /// Years advance by yearsPerDay for each game day since the start. Example: yearsPerDay 0.5
        /// and 3 days after the start gives floor(1.5) = 1, so the start year plus 1. FromYear goes
        /// the other way and converts the year difference back into days after the start date.
        /// </summary>
        public int GetYear(DateTime date)
        {
            return Mathf.FloorToInt((float)(date - m_startDateTime).TotalDays * m_yearsPerDay) + m_startYear;
        }

        public DateTime FromYear(int year)
        {
            int dYear = year - m_startYear;
            return m_startDate.AddDays(dYear / m_yearsPerDay);
        }

        public int daysSinceBegining { get { return (int)(m_today - m_startDate).TotalDays; } }

        //in days
        public float historySpeedCorrection { get { return 2.0f / m_yearsPerDay; } }
        #endregion

        /// <summary>
        /// Both overloads turn real seconds into game seconds using stepPerSecond and the current
        /// scale; the second takes the real delta from the caller instead of Unity's frame time.
        /// </summary>
        public void GameUpdate()
        {
            UpdateSeconds(m_stepPerSecond * UnityEngine.Time.deltaTime * m_timeScale);
        }

        public void GameUpdate(float dt)
        {
            UpdateSeconds(m_stepPerSecond * dt * m_timeScale);
        }

        //update time seconds of game time
        public void UpdateSeconds(float deltaSeconds)
        {
            // The day check compares the day of the month before and after the step, raises
            // dayChanged, then moves today forward by one day.
            m_deltaTime = deltaSeconds;
            int preDay = m_now.Day;
            m_now = m_now.AddSeconds(m_deltaTime);
            int postDay = m_now.Day;
            if( preDay != postDay )
            {
                if( dayChanged != null )
                    dayChanged(preDay, postDay);
                m_today = m_today.AddDays(1);
            }

            int year = 0;
            int prevYear = 0;
            // With yearsPerDay at 0, no year is tracked and both values stay 0, so neither year
            // event fires.
            if( m_yearsPerDay != 0 )
            {
                TimeSpan span = m_now - m_startDateTime;

                year = (int)Math.Floor(span.TotalDays * m_yearsPerDay) + m_startYear;
                prevYear = m_currentYear;
                if( year != prevYear )
                {
                    m_currentYear = year;
                    if( yearChanged != null )
                        yearChanged(prevYear, year);
                }
            }


            // Re-reads the last entry on each pass, so callbacks may add or remove events; the
            // loop stops at the first event that is not yet due.
            while(m_timeHolders.Count > 0)
            {
                TimeEvent nextEvent = m_timeHolders.Last();

                if(nextEvent.time <= m_now)
                {
                    m_timeHolders.Remove(nextEvent);
                    nextEvent.callback(nextEvent);
                    continue;
                }
                break;
            }

            // Late events fire after the due callbacks, so their listeners see the state those
            // callbacks left behind.
            if( preDay != postDay )
            {
                if( lateDayChangedEvent != null )
                    lateDayChangedEvent(preDay, postDay);
            }

            if( year != prevYear )
            {
                if( lateYearChangedEvent != null )
                    lateYearChangedEvent(prevYear, year);
            }
        }

        /// <summary>
        /// Acts only during SpeedOfLight. It returns to the earlier speed, or to Slow if that speed
        /// was Pause or SpeedOfLight, and forces notification.
        /// </summary>
        public void StopFastForward()
        {
            if( m_speedType == SpeedType.SpeedOfLight )
            {
                if( m_speedBeforeSpeadOfLight == SpeedType.Pause ||
                    m_speedBeforeSpeadOfLight == SpeedType.SpeedOfLight )
                    SetSpeed(SpeedType.Slow, true);
                else 
                    SetSpeed(m_speedBeforeSpeadOfLight, true);
            }
        }

        //delayInMinutes - minutes
        public TimeEvent AddEvent(float delayInMinutes, 
            TimeEventCallback callback = null)
        {
            // A null callback becomes a no-op because UpdateSeconds invokes callbacks without
            // checking for null.
            return AddEvent(new TimeEvent( m_now.AddMinutes(delayInMinutes),
                null, callback ?? (e => { })));
        }

        public TimeEvent AddEvent(TimeEvent timeEvent)
        {
            // BinarySearch returns the bitwise complement of the insertion point when no equal
            // entry exists; ~ turns it back into that index.
            int index = m_timeHolders.BinarySearch( timeEvent );
            if( index < 0 )
                index = ~index;

            m_timeHolders.Insert(index, timeEvent);
            return timeEvent;
        }

        public void RemoveEvent(TimeEvent timeEvent)
        {
            m_timeHolders.Remove(timeEvent);
        }

        /// <summary>
        /// Moves the clock without raising day events; today becomes midnight of the new date.
        /// yearChanged fires only when silent is false and the computed year differs.
        /// </summary>
        public void SetTime(DateTime dateTime, bool silent = false)
        {
            m_now = dateTime;
            m_today = new DateTime(m_now.Year, m_now.Month, m_now.Day);
            int preYear = m_currentYear;
            m_currentYear = GetYear(m_now);
            if( !silent )
            {
                if( preYear != m_currentYear )
                    if( yearChanged != null )
                        yearChanged(preYear, m_currentYear);
            }
        }

        public void SetSpeedX(SpeedType speedType, bool forceNotify = false)
        {
            // A locked speed falls back to Slow instead of being refused.
            if( IsSpeedLocked(speedType))
                speedType = SpeedType.Slow;

            if( ( m_speedType != speedType ) || forceNotify )
            {
                if( speedType == SpeedType.SpeedOfLight )
                    m_speedBeforeSpeadOfLight = m_speedType;
                m_speedType = speedType;
                // m_timeScale is taken from the table, then SetTimeScale passes it to SetScale,
                // which raises speedHasChangedEvent.
                m_timeScale = m_timeSpeeds[speedType];

                SetTimeScale(timeScale);

                // Pause zeroes deltaTime until the next update; any other speed is recorded for
                // ResumeX.
                if( m_speedType == SpeedType.Pause )
                {
                    m_isPaused = true;
                    m_deltaTime = 0.0f;
                    if( pausedEvent != null )
                        pausedEvent();
                }
                else
                {
                    m_previousSpeed = m_speedType;
                    m_isPaused = false;
                    if( resumedEvent != null )
                        resumedEvent();
                }
            }
            else
                m_previousSpeed = m_speedType;
        }

        public float GetScaleForSpeed(SpeedType type)
        {
            return m_timeSpeeds[type];
        }

        public void SetScale( float timeScale )
        {
            m_timeScale = timeScale;


            if( speedHasChangedEvent != null )
                speedHasChangedEvent(m_speedType, m_timeScale);
        }

        /// <summary>
        /// With true, a remembered Pause becomes Slow, so resuming always unpauses; with false, the
        /// remembered speed is applied as it is.
        /// </summary>
        public void ResumeX( bool unpauseIfOnPause = true )
        {
            if( unpauseIfOnPause )
            {
                if( m_previousSpeed == SpeedType.Pause )
                    m_previousSpeed = SpeedType.Slow;
            }
            SetSpeedX(m_previousSpeed);
        }


        public void SetLockerRule( Rule rule )
        {
            m_lockRule = rule;
        }

        /// <summary>
        /// Registers the name and returns a switch for it. Calling the switch with true adds the
        /// name unless it is on the ignore list; false removes it. The lock rule then evaluates the
        /// active names, and if LockSpeed reports SpeedOfLight as locked, fast forward stops.
        /// SetLockerRule must be called before the switch runs.
        /// </summary>
        public Action<bool> FastForwardLocker(string name)
        {
            m_possibleLockers.Add(name);
            return (bool shouldLock) =>
            {
                if( shouldLock && !m_ignoreFFLockers.Contains(name))
                    m_fastForwardLockers.Add(name);
                else
                    m_fastForwardLockers.Remove(name);

                TimeManager manager = DependencyResolver.Get<TimeManager>();

                if( manager.LockSpeed(SpeedType.SpeedOfLight, m_lockRule.Eval(m_fastForwardLockers) ) )
                    manager.StopFastForward();
            };
        }


        /// <summary>
        /// Returns the new locked value, or false with nothing changed when locking is disabled.
        /// </summary>
        public bool LockSpeed(SpeedType speed, bool locked)
        {
            if( m_lockEnabled )
            {
                m_lockedTimeSpeed[speed] = locked;
                if( speedLockedEvent != null )
                    speedLockedEvent(speed, locked);

                return locked;
            }

            return false;
        }

        /// <summary>
        /// A speed counts as locked only when locking is enabled, a flag exists for it and that
        /// flag is true.
        /// </summary>
        public bool IsSpeedLockedX(SpeedType speed)
        {
            bool locked = false;
            return m_lockEnabled && m_lockedTimeSpeed.TryGetValue(speed, out locked ) && locked;
        }

        /// <summary>
        /// Marks each speed in the scale table as unlocked.
        /// </summary>
        private void SetupLockedTimeSpeeds()
        {
            foreach( var kp in m_timeSpeeds )
            {
                m_lockedTimeSpeed[kp.Key] = false;
            }
        }


        public static bool LockTimeSpeed( SpeedType speed, bool locked )
        {
            return m_instance.LockSpeed(speed, locked);
        }

        public static bool IsSpeedLocked( SpeedType speed )
        {
            return m_instance.IsSpeedLockedX(speed);
        }

        static readonly int m_secondsPerDay = 60 * 60 * 24;


        public static void Pause()
        {
            m_instance.SetSpeedX(SpeedType.Pause);
        }

        public static void TogglePause(bool pause)
        {
            if( pause )
            {
                m_instance.SetSpeedX(SpeedType.Pause);
            }
            else
            {
                m_instance.ResumeX(true);
            }
        }

        public static void Resume( bool unpauseIfOnPause = true )
        {
            m_instance.ResumeX(unpauseIfOnPause);
        }

        /// <summary>
        /// speedRate is game seconds per real second: 86400 / (speedRate * 60) gives the day length
        /// in real minutes, and stepPerSecond works out to speedRate. Example: speedRate 60 gives a
        /// 24-minute day.
        /// </summary>
        public void Setup(DateTime startDateTime, float speedRate, float yearsPerDay)
        {
            this.m_startDateTime = startDateTime;
            this.m_startDate = m_startDateTime.Date;
            m_startYear = m_startDateTime.Year;
            m_yearsPerDay = yearsPerDay;

            m_speedRate = speedRate;
            m_dayDurationInMins = m_secondsPerDay / (this.m_speedRate * 60.0f);

            m_stepPerSecond = 1 / m_dayDurationInMins * 60.0f * 24.0f;
        }

        /// <summary>
        /// Resets the locks, applies the setup, sets the start time (which may raise yearChanged)
        /// and starts paused.
        /// </summary>
        public void NewGame(GameSetup gameSetup)
        {
            SetupLockedTimeSpeeds();

            Setup(gameSetup.startDate, gameSetup.speedRate, gameSetup.yearsPerDay);
            SetTime(gameSetup.startDate);
            SetSpeed(SpeedType.Pause);
        }


        /// <summary>
        /// Save snapshot; m_startDate holds the full start date and time, and the TimeEvent order
        /// counter is saved so it continues from that value after a load.
        /// </summary>
        [Serializable]
        private class Data
        {
            float m_speedRate;
            float m_yearsPerDay;
            DateTime m_startDate;
            DateTime m_gameTime;
            ulong m_timeEventOrder;

            public Data(TimeManager manager)
            {
                m_speedRate = manager.m_speedRate;
                m_yearsPerDay = manager.m_yearsPerDay;
                m_startDate = manager.m_startDateTime;
                m_yearsPerDay = manager.m_yearsPerDay;
                m_gameTime = manager.m_now;
                m_timeEventOrder = TimeEvent.globalOrder;
            }

            /// <summary>
            /// Setup must come first because SetTime computes the year from the start date and the
            /// years per day.
            /// </summary>
            public void Apply(TimeManager manager)
            {
                manager.Setup(m_startDate, m_speedRate, m_yearsPerDay);
                manager.SetTime(m_gameTime, true);
                TimeEvent.globalOrder = m_timeEventOrder;
            }
        }

        public void SaveGame(SaveData saveData)
        {
            saveData.pileOfSingles["Time"] = new Data(this);
        }

        /// <summary>
        /// Pending events and lock flags are dropped here; LoadGame rebuilds the flags but does not
        /// restore any events.
        /// </summary>
        public void PrepareToLoadGame()
        {
            m_timeHolders.Clear();
            m_lockedTimeSpeed.Clear();
        }

        public void LoadGame(SaveData saveData)
        {
            object data;
            // Without a Time entry, the defaults of a new GameSetup are used together with the
            // save's gameTime.
            if( saveData.pileOfSingles.TryGetValue("Time", out data))
            {
                (data as Data).Apply(this);
            }
            else
            {
                GameSetup setup = new GameSetup();

                Setup(setup.startDate, setup.speedRate, setup.yearsPerDay);
                SetTime(saveData.gameTime, true);
            }

            SetupLockedTimeSpeeds();

            // With Pause remembered, Resume(true) after a load starts at Slow.
            m_previousSpeed = SpeedType.Pause;
        }

        public void Loaded(SaveData saveData)
        {
            // Forced so that pause listeners are notified even if the speed was already Pause.
            SetSpeed(SpeedType.Pause, true);
        }

        public void NewGameLoaded(GameSetup gameSetup)
        { }

        public void AddConsoleCommands( ConsoleInterpreter interpreter, Commands.CommandManager commandManager)
        {
            interpreter.AddGroup("Time");

            // Writes the scale directly, so no speedHasChangedEvent is raised and the speed type
            // stays the same.
            interpreter.AddCommand<float>("time_scale", (scale) =>
            {
                m_timeScale = scale;
            }, "change time speed 2-64");

            interpreter.AddCommand("ff", () =>
            {
                SetSpeed(SpeedType.SpeedOfLight);
            }, "fast forward x hours at very high speed");

            // Parses yyyy.MM.dd and keeps the current time of day; it goes through SetTime, so
            // yearChanged may fire.
            interpreter.AddCommand<string>("set_date", (date) =>
            {
                DateTime newDate = DateTime.ParseExact(date, "yyyy.MM.dd", CultureInfo.CurrentCulture);
                newDate = newDate.AddSeconds(m_now.TimeOfDay.TotalSeconds);
                SetTime(newDate);
            }, "set date yyyy.MM.dd");

            interpreter.AddCommand<string>("set_time", (time) =>
            {
                // An hour past 23 does not parse; exactly a day (1.00:00) passes this check and lands
                // on the next midnight.
                if( !TimeSpan.TryParse(time, out TimeSpan newTime) || newTime.TotalHours > 24.0 )
                {
                    Debug.Log("Wrong format, use hh:mm");
                    return;
                }

                // The parsed span is added to midnight of the current date.
                DateTime newDate = m_now.Date.AddSeconds(newTime.TotalSeconds);
                SetTime(newDate);
            }, "set time hh:mm");

            // Names are trimmed. This affects only later lock requests and leaves a lock that is
            // already active in place.
            interpreter.AddCommand<string>("add_ff_ignore_lock", (val) =>
            {
                m_ignoreFFLockers.Add(val.Trim());
            }, "add ff ignore lock", 
            interpreter.ListCompletion(()=> { return m_possibleLockers; }));

            interpreter.AddCommand("list_ff_lock", () => 
            {
                m_fastForwardLockers.ToList().ForEach(x=>Debug.Log(x));
            }, "list all active locks for fast forward");

            // false turns off all lock checks; the stored flags are kept.
            interpreter.AddCommand<bool>("set_ff_lock", (val) =>
            {
                m_lockEnabled = val;
            }, "disable or enable ff locking");

            interpreter.AddCommand("now", () => 
            {
                Debug.Log(m_now.ToString());
            }, "print current date");
        }
    }
}
