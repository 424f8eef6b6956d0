/*
 * Tracks research items whose cost is fixed when they start and whose progress grows with game
 * time from the finance manager's free workflow. Research holds the state of one item and notifies
 * its listeners. Manager builds Research objects from settings on a new game, or from saved
 * ResearchEntity snapshots on load, and keeps at most one research current. Starting goes through
 * StartResearchCommand, which checks state and prerequisite locks and then schedules a repeating
 * time event that advances progress in daytime. On completion the rewards are applied, the
 * research's lock entry is unlocked and every research is notified again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settings;
using DrateLix;
using DrateLix.Time;

/// <summary>
/// One research item: its settings plus its state, its progress and the cost fixed when it was last
/// started; only the nested Manager changes these.
/// </summary>
public class Research
{
    public enum State {
        Available,
        InProgress,
        Paused,
        Done
    };

    public Settings settings;

    /// <summary>
    /// Fraction of the fixed cost already done, e.g. progress 30 of fixedCost 120 gives 0.25; it
    /// returns 0 until a cost has been fixed, which avoids dividing by zero.
    /// </summary>
    public float relativeProgress {
        get {
            if (fixedCost != 0f)
                return progress / fixedCost;
            return 0f;
        }
    }

    public float fixedCost { get; private set; }
    public float progress  { get; private set; }
    public State state     { get; private set; }

    /// <summary>
    /// Filled from settings.prerequisites when a saved or default entity is applied;
    /// StartResearchCommand checks each entry against the lock manager.
    /// </summary>
    private List<LockedFeaturesSettings> m_prerequisites = new List<LockedFeaturesSettings>();
    private List<Action<Research>> m_listenersList = new List<Action<Research>>();

    /// <summary>
    /// Private, so Research objects come only from Manager, in NewGame or LoadGame.
    /// </summary>
    private Research(Settings settings) {
        this.settings = settings;
    }

    public void AddListener(Action<Research> dlg) {
        m_listenersList.Add(dlg);
    }

    public void RemoveListener(Action<Research> dlg) {
        m_listenersList.Remove(dlg);
    }

    /// <summary>
    /// Invokes every registered listener with this research; Manager calls it after state or
    /// progress changes.
    /// </summary>
    private void DataUpdated() {
        m_listenersList.ForEach(x => x(this));
    }

    /// <summary>
    /// Parsed data for one research; keyName points the settings loader at the Id column.
    /// </summary>
    public class Settings : ISettings
    {
        public string keyName { get { return "Id"; } }

        [Parse] public List<string> prerequisites {get; private set;}

        [Parse] public List<string> rewards;

        [Parse, ObjectIdKey] public string id;
        [Parse, LocalizationManager.LocalizedString(null)] public string name;
        [Parse, LocalizationManager.LocalizedString(null)] public string description;
        [Parse, LocalizationManager.LocalizedString(null)] public string afterResearchDescription;

        [Parse] public string category;

        [Parse] public int x;
        [Parse] public int y;
        [Parse] public int year;

        [Parse] public float cost;

        public Settings() {}

        /// <summary>
        /// Builds settings in code: the name falls back to the id, and the description is the
        /// localized prefix followed by the id.
        /// </summary>
        public Settings(string id, List<string> prerequisites, int cost, List<string> rewards) {
            this.id             = id;
            name                = id;
            description         = LocalizationManager.GetLocalized("RESEARCH_DESCRIPTION_FOR") + id;
            this.prerequisites  = prerequisites;
            this.cost           = cost;
            this.rewards        = rewards;
        }

        /// <summary>
        /// Cost rounded to the nearest integer; this is the base value fed into
        /// Manager.UpdatedCost.
        /// </summary>
        public int realCost { get { return (int) UnityEngine.Mathf.Round(cost); } }

        public void LoadFromJson( Dictionary<string, object> dict ) { SettingsHelper.LoadFromJson(this, dict); }
        public Dictionary<string, object> SaveToJson() { return SettingsHelper.SaveToJson(this); }
    }

    /// <summary>
    /// Owns all Research objects and the current research, saves and loads them, and drives the
    /// timed progress updates.
    /// </summary>
    public class Manager : ISaveData, IConsoleCommandProvider, ITimeObserver
    {
        /// <summary>
        /// Reference year for UpdatedCost; it is set on new game and load, then kept current by
        /// YearChanged.
        /// </summary>
        private int m_currentYear;

        /// <summary>
        /// Set to 2 / yearsPerDay in NewGame and LoadGame, so costs scale with how fast years pass.
        /// </summary>
        private float             m_constCoefficient;
        private readonly float    m_researchYearDiscount;
        private readonly float    m_researchYearMarkup;

        /// <summary>
        /// Scales a base cost by the gap between the research year and the current year, as a
        /// percentage per year: earlier years use the discount factor and later years the markup.
        /// Example: cost 100, year 25 ahead, markup 2 and coefficient 2 give mod 1 + 25/100*2 =
        /// 1.5, so 100*1.5*2 = 300. A factor of 0 leaves mod at 1. Mod never drops below 0.5. When
        /// the manager is built without a settings path, both factors stay 0.
        /// </summary>
        public int UpdatedCost(int cost, int year)
        {
            var dy      = year - m_currentYear;
            var discount = dy < 0 ? m_researchYearDiscount : m_researchYearMarkup;
            var mod     = (discount == 0f) ? 1f : (1f + dy / 100f * discount);
            mod         = UnityEngine.Mathf.Max(mod, 0.5f);
            return (int) (UnityEngine.Mathf.Floor (cost * mod * m_constCoefficient));
        }

        public List<Research> researches { get { return m_researches; } }

        private List<Research> m_researches = new List<Research>();
        private Dictionary <string, Research.Settings> m_researchSettings = new Dictionary<string, Settings>();

        /// <summary>
        /// Setting this raises currentResearchChanged with the previous and the new value; writing
        /// m_currentResearch directly skips that event.
        /// </summary>
        internal Research currentResearch {
            get {
                return m_currentResearch;
            }
            set {
                var prev = m_currentResearch;
                m_currentResearch = value;

                if (currentResearchChanged != null)
                    currentResearchChanged(prev, m_currentResearch);
            }
        }

        /// <summary>
        /// Delay handed to the time manager between progress ticks, in the time manager's units.
        /// </summary>
        const float UpdateInterval              = 1.0f;

        /// <summary>
        /// Starts or resumes a research. The research id is serialized; the manager reference is
        /// not, and the parameterless constructor resolves it again.
        /// </summary>
        [Serializable]
        public class StartResearchCommand : DrateLix.Commands.ICommand
        {
            private string m_researchId;

            [NonSerialized] 
            private Manager m_researchManager;

            public StartResearchCommand() {
                m_researchManager = DrateLix.Utilities.DependencyResolver.Get<Manager>(true);
            }
            
            public StartResearchCommand(Manager manager) {
                m_researchManager = manager;
            }

            public void SetResearch(string researchId) {
                m_researchId = researchId;
            }

            /// <summary>
            /// Blocker codes: 2 when the research is already in progress, 3 when it is done, and 1
            /// when a prerequisite is still locked. Available and Paused research pass once all
            /// prerequisites are available.
            /// </summary>
            public bool CanBeDone(DrateLix.Commands.IBlackBoard commandBoard, out DrateLix.Commands.CommandBlocker reason)
            {
                var research = m_researchManager.GetResearch (m_researchId);

                switch(research.state) {
                    case State.InProgress:
                        reason = new DrateLix.Commands.CommandBlocker(2, "AlreadyStarted");
                        return false;

                    case State.Done:
                        reason = new DrateLix.Commands.CommandBlocker(3, "Done");
                        return false;

                    default:
                        foreach (var preReq in research.m_prerequisites)
                        {
                            if (!m_researchManager.m_lockManager.IsItemAvailable(preReq.category, preReq.name))
                            {
                                reason = new DrateLix.Commands.CommandBlocker(1, "Not all requisites are met for " + m_researchId+": " + preReq.rawName);
                                return false;
                            }
                        }

                        reason = DrateLix.Commands.CommandBlocker.NoBlockers;
                        return true;
                }
            }

            /// <summary>
            /// Schedules the first progress tick, marks the research in progress and pauses the
            /// previous current research unless it is done. The previous research has to be read
            /// before currentResearch is reassigned. The cost is fixed again from the current year
            /// on every start, a resume included, while progress is kept. Resetting m_lastTimestamp
            /// at the end keeps time from before the start out of the first tick.
            /// </summary>
            public void Execute(DrateLix.Commands.IBlackBoard commandBoard) {
                m_researchManager.m_timeManager.AddEvent(UpdateInterval, m_researchManager.UpdateResearchEvent);
                var research = m_researchManager.GetResearch (m_researchId);
                research.state = State.InProgress;

                var prev = m_researchManager.m_currentResearch;
                if (prev != null && prev.state != State.Done)
                {
                    // pause previous research
                    prev.state = State.Paused;
                    prev.DataUpdated();
                }

                research.fixedCost = m_researchManager.UpdatedCost(research.settings.realCost, research.settings.year);
                m_researchManager.currentResearch = research;

                research.DataUpdated();
                m_researchManager.m_lastTimestamp = m_researchManager.m_timeManager.now;
            }

            public void UpdateData(DrateLix.Commands.IBlackBoard commandBoard) {
            }
        }

        /// <summary>
        /// Serializable snapshot of one research for save data; the parameterless form is the
        /// default state for a new game.
        /// </summary>
        [Serializable]
        private class ResearchEntity {
            public string researchId       { get; private set; }
            private readonly State  m_state;
            private readonly float  m_progress;
            private readonly float  m_fixedCost;

            public ResearchEntity() {
                m_state    = State.Available;
            }

            public ResearchEntity(Research research) {
                m_state        = research.state;
                m_progress     = research.progress;
                m_fixedCost    = research.fixedCost;
                researchId     = research.settings.id;
            }

            /// <summary>
            /// Copies the snapshot into the research and builds its prerequisite entries from the
            /// settings ids in the manager's game mode, so m_mode must be set first, as NewGame and
            /// LoadGame do. Each call appends to the prerequisite list, so applying twice to one
            /// research duplicates entries.
            /// </summary>
            public void Apply(Research research, Manager manager) {
                research.progress   = m_progress;
                research.fixedCost  = m_fixedCost;
                research.state      = m_state;

                if (research.settings.prerequisites != null)
                {
                    foreach (var predId in research.settings.prerequisites)
                    {
                        research.m_prerequisites.Add(LockedFeaturesSettings.Create(predId, manager.m_mode));
                    }
                }
            }
        }

        private DrateLix.Time.TimeManager   m_timeManager;
        private DrateLix.Commands.CommandManager m_commandManager;
        private Reward.Manager              m_rewardManager;
        private LockManager                 m_lockManager;
        private FinanceManager              m_financeManager;
        private Research                    m_currentResearch;

        /// <summary>
        /// Game time of the last progress update; UpdateResearchProgress measures elapsed minutes
        /// from here.
        /// </summary>
        private System.DateTime             m_lastTimestamp;

        /// <summary>
        /// Applied to every research in NewGame, giving state Available with zero progress and zero
        /// fixed cost.
        /// </summary>
        private ResearchEntity              m_defaultEntity = new ResearchEntity();

        /// <summary>
        /// Reused by CanStartResearch and replaced after every StartResearch.
        /// </summary>
        private StartResearchCommand        m_unlockCurrentCommand;

        /// <summary>
        /// Receives the previous and the new current research; globalInfoHasChanged is raised on
        /// each year change.
        /// </summary>
        public Action<Research, Research>   currentResearchChanged;
        public Action                       globalInfoHasChanged;

        string m_mode;
        /// <summary>
        /// Resolves the time, command, reward and finance managers from the dependency resolver,
        /// then creates the reusable start command.
        /// </summary>
        public Manager(LockManager lockManager) {
            m_timeManager     = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Time.TimeManager>(true);
            m_commandManager  = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Commands.CommandManager>(true);
            m_rewardManager   = DrateLix.Utilities.DependencyResolver.Get<Reward.Manager>(true);
            m_lockManager     = lockManager;
            m_financeManager  = DrateLix.Utilities.DependencyResolver.Get<FinanceManager>(true);
            Setup();
        }

        /// <summary>
        /// Also loads the research settings table from settingsPath, replacing the empty
        /// dictionary, and reads the yearly discount and markup factors from the global settings.
        /// </summary>
        public Manager(string settingsPath, LockManager manager) : this (manager){
            m_researchSettings = DrateLix.SettingsProvider.Get<Dictionary<string, Research.Settings>>(settingsPath);

            GlobalSettingsManager gsm = DrateLix.Utilities.DependencyResolver.Get<GlobalSettingsManager>(true);
            m_researchYearDiscount = gsm.researchYearDiscount;
            m_researchYearMarkup = gsm.researchYearMarkup;

        }

        void Setup() {
            m_unlockCurrentCommand = new StartResearchCommand(this);
        }

        /// <summary>
        /// Checks whether a research could start now without running it; the tuple carries the
        /// blocker's reason id and description.
        /// </summary>
        public (bool allowed, int readonCode, string description) CanStartResearch(string researchName) {
            m_unlockCurrentCommand.SetResearch (researchName);
            DrateLix.Commands.CommandBlocker blocker;

            return (m_commandManager.CheckCommand (m_unlockCurrentCommand, out blocker), blocker.reasonId, blocker.description);
        }

        /// <summary>
        /// The command manager checks the command before running it. A fresh command then replaces
        /// the used one, so later SetResearch calls never change the instance that was handed to
        /// CheckAndExecute.
        /// </summary>
        public void StartResearch(string researchName) {
            m_unlockCurrentCommand.SetResearch (researchName);
            m_commandManager.CheckAndExecute (m_unlockCurrentCommand);

            m_unlockCurrentCommand = new StartResearchCommand (this);
        }

        /// <summary>
        /// Registers settings only; NewGame later builds a Research from them. Dictionary.Add
        /// throws on a duplicate id.
        /// </summary>
        public void AddResearch( Research.Settings settings ){
            m_researchSettings.Add(settings.id, settings);
        }

        /// <summary>
        /// Linear search by settings id; returns null when no research matches.
        /// </summary>
        public Research GetResearch (string researchId) {
            return m_researches.Find(x => x.settings.id == researchId);
        }

        /// <summary>
        /// Adds progress for the minutes since the last update. Free workflow, clamped at zero, is
        /// the points earned per game day, and dividing minutes by 1440 turns them into days: a
        /// workflow of 48 over 30 minutes adds 48 * 30 / 1440 = 1 point. Once progress exceeds the
        /// fixed cost it is clamped, the current research is cleared through the setter and its
        /// rewards are applied, and then every research is notified. Otherwise only the current one
        /// is notified.
        /// </summary>
        void UpdateResearchProgress(System.DateTime time)
        {
            if (m_currentResearch != null)
            {
                float dt       = (float) (time - m_lastTimestamp).TotalMinutes;
                m_lastTimestamp  = time;

                var progressAvailable = UnityEngine.Mathf.Max(0f, m_financeManager.freeWorkflow);
                m_currentResearch.progress  += progressAvailable * dt / 1440.0f /*researchPointsPerDay*/;

                if (m_currentResearch.progress > m_currentResearch.fixedCost)
                {
                    m_currentResearch.progress = m_currentResearch.fixedCost;

                    var finishedResearch = m_currentResearch;
                    currentResearch = null;
                    ResearchFinished(finishedResearch);

                    //manually update all researches because some of them might become available
                    foreach (var research in researches) {
                        research.DataUpdated ();
                    }
                }
                else
                {
                    m_currentResearch.DataUpdated();
                }
            }
        }

        /// <summary>
        /// Applies each reward by id and logs a warning when the reward is missing or its Apply
        /// returns false. It then unlocks the research's own lock entry and marks the research
        /// done.
        /// </summary>
        void ResearchFinished (Research finishedResearch)
        {
            foreach (var rewardId in finishedResearch.settings.rewards)
            {
                var reward = m_rewardManager.GetReward (rewardId);
                if (reward == null || !reward.Apply())
                {
                    UnityEngine.Debug.LogWarning(string.Format("failed to apply reward {1} for research {0}", finishedResearch.settings.id, rewardId));
                }
            }
            m_lockManager.UnlockItem("Research", finishedResearch.settings.id);
            finishedResearch.state = State.Done;
        }

        /// <summary>
        /// Repeating tick. At night the timestamp moves forward, so night time never counts toward
        /// progress. A new tick is scheduled only while a research is current, so the chain stops
        /// once that research finishes or is cleared.
        /// </summary>
        private void UpdateResearchEvent(DrateLix.Time.TimeEvent timeEvent)
        {
            if (DayNight.nightTime)
            {
                m_lastTimestamp = m_timeManager.now;

                //in case they set to pause but didn't apply yet
                if (m_currentResearch != null)
                    m_currentResearch.DataUpdated();
            }
            else
            {
                UpdateResearchProgress(m_timeManager.now);
            }

            if (m_currentResearch != null) {
                m_timeManager.AddEvent(UpdateInterval, UpdateResearchEvent);
            }
        }

        /// <summary>
        /// Runs after save data is applied: it restarts time measurement from now, makes the first
        /// in-progress research current and restarts the tick chain for it.
        /// </summary>
        public void Loaded (SaveData saveData)
        {
            m_lastTimestamp = m_timeManager.now;

            // Clearing the field directly makes the setter report null as the previous research.
            m_currentResearch = null;
            currentResearch = m_researches.Find(x => x.state == State.InProgress);
            if (m_currentResearch != null)
            {
                m_timeManager.AddEvent(UpdateInterval, UpdateResearchEvent);

                if (currentResearchChanged != null)
                    currentResearchChanged(null, m_currentResearch);
            }
        }

        /// <summary>
        /// Rebuilds the researches from the saved snapshots. The year, coefficient and mode are set
        /// first because ResearchEntity.Apply and later cost calculations use them. Snapshots whose
        /// id has no settings are dropped with a warning.
        /// </summary>
        public void LoadGame(SaveData saveData) {
            m_currentYear = m_timeManager.year;
            m_constCoefficient = 2.0f / m_timeManager.yearsPerDay;

            m_mode = saveData.gameMode;
            
            foreach (ResearchEntity researchEntity in saveData.pile["Research"])
            {
                if (m_researchSettings.TryGetValue(researchEntity.researchId, out Research.Settings setting))
                {
                    var research = new Research(m_researchSettings[researchEntity.researchId]);
                    researchEntity.Apply(research, this);
                    m_researches.Add (research);
                }
                else
                {
                    UnityEngine.Debug.LogWarning("failed to load settings for "+ researchEntity.researchId);
                }
            }
        }

        /// <summary>
        /// Locks each research under "Research" and creates one Research per settings entry in the
        /// default state; ResearchFinished later unlocks the same entry.
        /// </summary>
        public void NewGame(GameSetup gameSetup) {
            m_mode = gameSetup.mode;
            m_currentYear = gameSetup.startDate.Year;
            m_constCoefficient = 2.0f / gameSetup.yearsPerDay;

            if (m_lockManager != null)
            {
                // Каждое исследование будет заблочено с идентификатором равным название исследования
                foreach (string researchId in m_researchSettings.Keys)
                {
                    m_lockManager.LockItem("Research", researchId);
                }
            }

            // Настройки у всех по умолчанию
            foreach ( var researchSetting in m_researchSettings.Values )
            { 
                var research = new Research(researchSetting);
                m_defaultEntity.Apply(research, this);
                m_researches.Add(research);
            }
        }

        /// <summary>
        /// With notifications muted, finishes every research whose year is before the start year,
        /// or all of them when the setup unlocks researches. It then raises currentResearchChanged
        /// with nulls so listeners refresh.
        /// </summary>
        public void NewGameLoaded(GameSetup gameSetup) {
            NotificationManager.TemporaryTurnOff(true);

            m_lastTimestamp = m_timeManager.now;

            if (gameSetup.unlockedResearches) {
                FinishAllUpTo(System.DateTime.MaxValue);
            } else {
                FinishAllUpTo(gameSetup.startDate);
            }

            if (currentResearchChanged != null) {
                currentResearchChanged(null, null);
            }

            NotificationManager.TemporaryTurnOff(false);
        }

        /// <summary>
        /// Empties the list so LoadGame does not append to the researches of a previous game.
        /// </summary>
        public void PrepareToLoadGame() {
            m_researches.Clear ();
        }

        public void SaveGame(SaveData saveData) {
            saveData.pile["Research"] = m_researches.ConvertAll(x => (object)new ResearchEntity(x));            
        }

        /// <summary>
        /// Force-finishes each unfinished research whose year is strictly before the year of
        /// ffTime; a time in year Y finishes researches up to year Y - 1.
        /// </summary>
        public void FinishAllUpTo(DateTime ffTime) {
            var timeYear = m_timeManager.GetYear(ffTime);

            foreach(var research in m_researches) {
                if (research.state != State.Done && research.settings.year < timeYear) {
                    ForceResearchFinish (research);
                }
            }
        }

        public void ForceResearchFinish(string researchId) {
            var research = GetResearch (researchId);
            if (research != null) {
                ForceResearchFinish (research);
            }
        }

        /// <summary>
        /// Marks the research done, with its raw settings cost as both fixed cost and progress,
        /// clears it as current if needed and applies its rewards. With silent set it skips the
        /// notification, so a caller can notify after a batch.
        /// </summary>
        void ForceResearchFinish (Research research, bool silent = false) {
            research.state      = State.Done;
            research.fixedCost  = research.settings.cost;
            research.progress   = research.fixedCost;
            if (research == m_currentResearch)
                currentResearch = null;
            ResearchFinished (research);

            if(!silent)
                research.DataUpdated ();
        }

        /// <summary>
        /// Debug console commands that finish research by day offset from Global.Epoch, all at
        /// once, or by id; the bulk commands mute notifications.
        /// </summary>
        public void AddConsoleCommands (DrateLix.Console.ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager) {

            interpreter.AddGroup ("Researches");

            interpreter.AddCommand<int> ("rfinish_day", 
                day => {
                    NotificationManager.TemporaryTurnOff (true);
                    FinishAllUpTo (Global.Epoch.AddDays(day));
                    NotificationManager.TemporaryTurnOff (false);
                }, "finish all research until day x");

            interpreter.AddCommand ("rfinish_all", 
                () => {
                    NotificationManager.TemporaryTurnOff (true);
                    var unfinished = m_researches.Where (x => x.state != State.Done).ToList();
                    // Every research is finished before any listener is notified, so listeners
                    // only see the final states.
                    unfinished.ForEach(x => ForceResearchFinish(x, true));
                    unfinished.ForEach(x => x.DataUpdated());
                    NotificationManager.TemporaryTurnOff (false);
                }, "finish all unfinished researches");

            interpreter.AddCommand<string> ("rfinish", 
                (string name) => {
                    var research = m_researches.FirstOrDefault(x => x.settings.id == name);
                    if (research == null)
                    {
                        UnityEngine.Debug.LogError ("couldn't find a research " + name);
                        return;
                    }

                    if (research.state == State.Done)
                    {
                        UnityEngine.Debug.LogError("research "+name+ " is already finished");
                        return;
                    }

                    ForceResearchFinish(research);
                }, "finish a research with a name",
                interpreter.ListCompletion(() => m_researches.Where (x => x.state != State.Done).ToList().ConvertAll(x=>x.settings.id) ));
        }

        public void DayChanged() {
        }

        /// <summary>
        /// Researches started from now on are costed against the new year; a running research keeps
        /// its fixed cost.
        /// </summary>
        public void YearChanged(int oldYear, int newYear) {
            m_currentYear = newYear;

            if (globalInfoHasChanged != null)
                globalInfoHasChanged();
        }
    }
}
