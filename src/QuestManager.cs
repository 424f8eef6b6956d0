/*
 * Builds task and quest objects from two settings dictionaries, links them, and drives one main
 * quest line through the game. A new game runs UpdateFromConfig, ConnectQuestsAndTasks and
 * ActivateQuests in that order. Loading runs PrepareToLoadGame, then LoadGame to rebuild quests
 * and tasks from saved entities before applying the same config and linking steps, then Loaded to
 * reattach listeners. When a quest reports completion through QuestCompleted, AcceptReward applies
 * its rewards and activates the quest named by its nextQuest setting, so m_mainQuestName, m_quests
 * and m_tasks are the state shared by all paths.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using DrateLix;
using DrateLix.Utilities;
using DrateLix.Console;
using System;
using System.Linq;
using DrateLix.Commands;
using Settings;

public class QuestManager : ISaveData, Quest.IQuestListener,  IConsoleCommandProvider {

    //Holds all tasks 
    private Dictionary<string,Task> m_tasks = new Dictionary<string,Task>();
    //Holds all quests
    private Dictionary<string,Quest> m_quests = new Dictionary<string,Quest>();

    //Contains the dictionary for quest settings.
    private Dictionary<string, Settings.QuestSettings> m_questSettings = new Dictionary<string, Settings.QuestSettings>();

    //Contains the dictionary for task settings. 
    private Dictionary<string, Settings.TaskSettings> m_taskSettings = new Dictionary<string, Settings.TaskSettings>();

    /// <summary>
    /// Key of the current main quest in m_quests; null or empty means no quest line is running. It
    /// is set by ActivateQuests, AcceptReward, LoadGame and Loaded.
    /// </summary>
    private string m_mainQuestName;

    /// <summary>
    /// Receivers of MainQuestUpdated: true is sent on a new game, when AcceptQuest runs and when a
    /// quest line ends; false is sent after Loaded.
    /// </summary>
    private List<Listener> m_listeners = new List<Listener>();

    public interface Listener {
        void MainQuestUpdated(bool newQuestTree);
    }

    //Reference to lock manager. Used to trigger events when items are unlocked
    private LockManager m_lockManager;

    //Reference to UI controller 
    private UIController m_uiController;

    private CommandManager m_commandManager;

    private Reward.Manager m_rewardManager;

    private GlobalSettingsManager m_settingsManager;

    /// <summary>
    /// Returns all tasks
    /// </summary>
    public Dictionary<string, Task> tasks {
        // Hands out the manager's own dictionary, so callers that add or remove entries change the
        // manager's task set.
        get { return m_tasks; }
    }

    /// <summary>
    /// Retrieves the task with the name, or a nul if there is no such
    /// </summary>
    /// <param name="taskName"></param>
    /// <returns></returns>
    public ITask GetTask(string taskName) {
        Task task;
        // TryGetValue leaves task as null for an unknown name, which is what gets returned; a null
        // name throws from the dictionary.
        m_tasks.TryGetValue(taskName, out task);
        return task;
    }

    /// <summary>
    /// Returns current quest
    /// </summary>
    /// <returns></returns>
    public Quest GetCurrentQuest() {
        Quest quest;
        // The emptiness check comes first because a null key would make TryGetValue throw.
        if (!string.IsNullOrEmpty(m_mainQuestName) && m_quests.TryGetValue(m_mainQuestName, out quest)) {
            return quest;
        }
        return null;
    }

    private void OnFeature(string lockerName, bool unlocked) {

    }

    /// <summary>
    /// Constructor of the quest manager 
    /// </summary>
    /// <param name="taskConfig">Settings name for the tasks</param>
    /// <param name="questConfig">Settings name for the quests</param>
    public QuestManager( string taskConfig, string questConfig ) {

        // Each task's taskGroups lists other task ids; every id found there gets its settings
        // flagged isSubTask, e.g. task A with groups [[B, C]] marks B and C. Unknown ids are only
        // logged.
        m_taskSettings = SettingsProvider.Get<Dictionary<string, Settings.TaskSettings>>(taskConfig);

        foreach( var ts in m_taskSettings ) {
            for( int i = 0; i < ts.Value.taskGroups.Count; i++ ) {
                var taskGroup = ts.Value.taskGroups[i];
                for( int j = 0; j < taskGroup.Count; j++ ) {
                    var subTaskId = taskGroup[j];
                    Settings.TaskSettings subTaskSettings;
                    if( m_taskSettings.TryGetValue(subTaskId, out subTaskSettings) ) {
                        subTaskSettings.isSubTask = true;
                    } else {
                        Debug.LogError("Wrong SubTaskId = " + subTaskId);
                    }
                }
            }
        }

        m_questSettings = SettingsProvider.Get<Dictionary<string, Settings.QuestSettings>>(questConfig);

        m_lockManager = DependencyResolver.Get<LockManager>(true);
        m_uiController = DependencyResolver.Get<UIController>(true);
        m_commandManager = DependencyResolver.Get<CommandManager>(true);
        m_rewardManager = DependencyResolver.Get<Reward.Manager>(true);
        m_settingsManager = DependencyResolver.Get<GlobalSettingsManager>(true);
        // The lock manager must be resolved above before this callback can be registered on it.
        m_lockManager.AddLockerListener(LockManager.kFeatureCategory, OnFeature);
    }

    /// <summary>
    /// Accepts a quest. Closes the mail window. Unlocks items for that quest
    /// </summary>
    /// <param name="questName"></param>
    public void AcceptQuestInternal( string questName ) {
        // Unlocking runs only while a main quest name is set, and it uses the passed questName; an
        // unknown name makes the indexer in UnlockItemsForQuest throw.
        m_uiController.windowManager.CloseWindowWithName( "MailWindow", true );
        if( !string.IsNullOrEmpty( m_mainQuestName ) ) {
            UnlockItemsForQuest( questName );
        }
    }

    /// <summary>
    /// Accepts current quest
    /// </summary>
    public void AcceptQuest() {
        // Wraps the current main quest name in a command and runs it through the command manager,
        // then notifies listeners with true.
        var command = new AcceptQuestCommand( m_mainQuestName );
        m_commandManager.ExecuteCommand( command );
        ShowQuestWindow();
    }

    public bool CanAcceptReward(string questName) {
        // Throws KeyNotFoundException for a name not in m_quests.
        return m_quests[questName].isCompleted;
    }
    
    public void AcceptReward(string questName) {
        // Any exception, including an unknown questName, is logged here instead of propagating.
        try {
            Quest currentQuest = m_quests[questName];
            if ( currentQuest.isCompleted ) {
                // mark rewards as applied
                currentQuest.ApplyRewards();

                // The main quest moves on before the lookup; if nextQuest names no loaded quest,
                // the name stays set but GetCurrentQuest returns null.
                m_mainQuestName = currentQuest.settings.nextQuest;
                // if more quests in the tree then show mail window and continue
                if ( !string.IsNullOrEmpty( m_mainQuestName ) && m_quests.TryGetValue( m_mainQuestName, out currentQuest ) ) {
                    currentQuest.Activate( this );
                    ShowMailWindow();
                    // Activate skips tasks already completed, so completion is checked at once; an
                    // all-done or task-less quest completes here, calls QuestCompleted and
                    // re-enters AcceptReward, so one call can advance several quests.
                    currentQuest.TryCheckCompletion( false );
                } else {
                // if no quests left in the tree then notify listeners and disable the quest button
                    m_listeners.ForEach(x => x.MainQuestUpdated(true));
                    m_uiController.DisableQuestButton();
                }
            }
        } catch (Exception e) {
            Debug.LogError($"Failed in QuestManager AcceptReward. questName {questName}. exception {e}");
        }
    }

    public bool CanStartQuest(string questName) {
        // Only Started counts; Completed and Rewarded quests return false.
        return m_quests[questName].state == Quest.State.Started;
    }

    /// <summary>
    /// Unlocks items based on lockedItemsOption of the quest
    /// </summary>
    /// <param name="questName"></param>
    public void UnlockItemsForQuest( string questName ) {
        // Each entry of the quest's lockedItems is unlocked by its category and name.
        foreach( Settings.LockedFeaturesSettings item in m_quests[questName].settings.lockedItems ) {
            m_lockManager.UnlockItem(item.category, item.name);
        }
    }

    /// <summary>
    /// Called when new game is created
    /// </summary>
    /// <param name="gameSetup"></param>
    public void NewGame(GameSetup gameSetup) {
        // Order matters: settings must be applied before tasks and rewards are linked, and links
        // must exist before activation checks task completion.
        UpdateFromConfig( gameSetup.mode );
        ConnectQuestsAndTasks();
        ActivateQuests();
        m_listeners.ForEach(x => x.MainQuestUpdated(true));
    }
    
    public void SaveGame(SaveData saveData) {
        List<object> savedTasks = new List<object>();
        foreach( Task v in  m_tasks.Values ) {
            // Each task and quest contributes its save entity; LoadGame reads back the same
            // "Tasks" and "Quests" keys.
            savedTasks.Add( v.Save() );
        }
        saveData.pile[ "Tasks" ] = savedTasks;

        List<object> savedQuests = new List<object>();
        foreach( Quest v in m_quests.Values ) {
            savedQuests.Add( v.Save() );
        }
        saveData.pile[ "Quests" ] = savedQuests;
    }

    public void PrepareToLoadGame() {
        // Will be updated when game is loaded
        m_mainQuestName = string.Empty;
        m_quests.Clear();
        foreach( var t in m_tasks.Values ) {
            // Tasks get PrepareToDestroy before the dictionary is emptied so they can release what
            // they hold.
            t.PrepareToDestroy();
        }
        m_tasks.Clear();
    }

    public void LoadGame(SaveData saveData) {

        var assembly = typeof(QuestManager).Assembly;
        List<GlobalEntity> quests;
        List<object> od;
        if( saveData.pile.TryGetValue( "Quests", out od ) ) {
            quests = od.ConvertAll( x => x as GlobalEntity );
        } else {
            Debug.LogWarning( "no quest data" );
            quests = new List<GlobalEntity>();
        }

        foreach( GlobalEntity savedEntity in quests ) {
            // Built without an entity; Load must supply it before name is read, since name reads
            // from the entity.
            Quest quest = new Quest( false );
            quest.Load( savedEntity );
            // Dictionary.Add throws if two saved quests share a name.
            m_quests.Add( quest.name, quest );
        }

        List<GlobalEntity> tasks;
        if( saveData.pile.TryGetValue( "Tasks", out od ) ) {
            tasks = od.ConvertAll( x => x as GlobalEntity );
        } else {
            Debug.LogWarning( "no tasks data" );
            tasks = new List<GlobalEntity>();
        }

        foreach( GlobalEntity savedEntity in tasks ) {
            // The task's type comes from the current settings, not the save, so a task whose name
            // is no longer configured is skipped.
            string taskName = Task.GetName( savedEntity );

            Settings.TaskSettings taskSettings;
            if( !m_taskSettings.TryGetValue( taskName, out taskSettings ) ) {
                Debug.LogWarning( $" Can't find settings for task:{taskName} skipping the task it could cause problems when loading the quests" );
                continue;
            }
            string typeName = taskSettings.type;
            Task task = CreateTask( assembly, typeName );

            if( task != null ) {
                task.Load( savedEntity );
                m_tasks.Add( task.name, task );
            }
        }

        // Applying config after loading adds quests configured for this mode but absent from the
        // save, drops loaded quests configured for another mode, and refreshes settings on
        // everything kept.
        UpdateFromConfig( saveData.gameMode );
        ConnectQuestsAndTasks();

        // If several quests are Started, the last one enumerated becomes the main quest.
        foreach( Quest quest in m_quests.Values ) {
            if( quest.state == Quest.State.Started ) {
                m_mainQuestName = quest.name;
            }
        }

        if( string.IsNullOrEmpty(m_mainQuestName) ) {
            // No Started quest means the quest line is finished or never began, so the quest
            // button is turned off.
            m_uiController.DisableQuestButton();
        }
    }

    private void UpdateFromConfig( string gameMode ) {

        var assembly = typeof(QuestManager).Assembly;

        foreach( var kvp in m_questSettings ) {
            // Example: a quest configured with mode "hard" in a "normal" game mismatches, so it is
            // never created and is removed if the save held it.
            bool configModeMissmatchInspector = kvp.Value.mode != gameMode;
            bool questAlreadyLoaded = m_quests.ContainsKey(kvp.Key);

            if( configModeMissmatchInspector == false && questAlreadyLoaded == false ) { // Exists in config file, not loaded
                var quest = new Quest(true);
                m_quests.Add(kvp.Key, quest);
            }
            else if( configModeMissmatchInspector == true && questAlreadyLoaded == true ) { // Doesn't exists in config file, but loaded
                m_quests.Remove(kvp.Key);
            }

            /* Saving the config into the quest instance */
            if( configModeMissmatchInspector == false ) {
                // Settings are applied to every quest configured for this mode, whether just
                // created or loaded.
                m_quests[kvp.Key].ApplySettings(kvp.Value);
            }
        }

        foreach( var kvp in m_taskSettings ) {
            Task task;
            // Missing tasks are created from their configured type; existing ones keep loaded
            // state but take the current settings. A type that can't be created leaves no entry.
            if( !m_tasks.TryGetValue( kvp.Key, out task ) ) {
                Task newTask = CreateTask( assembly, kvp.Value.type );
                if( newTask != null ) {
                    m_tasks.Add( kvp.Key, newTask );
                    newTask.settings = kvp.Value;
                }
            } else {
                task.settings = kvp.Value;
            }
        }
    }

    /// <summary>
    /// Adds the tasks and rewards from the settings to every quest
    /// </summary>
    private void ConnectQuestsAndTasks() {
        // Add tasks to the quests
        foreach( Quest quest in m_quests.Values ) {
            // A quest loaded from a save whose name matches no config entry has no settings and
            // gets no tasks or rewards.
            if( quest.settings == null ) {
                Debug.LogError( "No settings for quest " + quest.name );
                continue;
            }

            foreach( string taskName in quest.settings.tasksNames ) {
                if( m_tasks.ContainsKey( taskName ) ) {
                    // The same Task instance from m_tasks is added, so a task named by several
                    // quests is shared between them.
                    quest.AddTask( m_tasks[ taskName ] );
                } else {
                    Debug.LogError( "there is no loadeded task with name " + taskName );
                }
            }
            
            foreach(string rewardName in quest.settings.rewards) {
                // Rewards are looked up by name in the reward manager; unknown names are only
                // logged.
                Reward reward = m_rewardManager.GetReward(rewardName);
                if(reward != null) {
                    quest.AddReward(reward);
                }
                else {
                    Debug.LogError("there is no loadeded reward with name " + rewardName);
                }
            }
        }
    }
    
    /// <summary>
    /// Calls Loaded for every started quest and makes it the main quest
    /// </summary>
    /// <param name="saveData"></param>
    public void Loaded(SaveData saveData) {
        foreach( var kvp in m_quests ) {
            if( kvp.Value.state == Quest.State.Started ) {
                m_mainQuestName = kvp.Key;
                // Reattaches the manager as quest listener and the quest as task listener, which a
                // loaded quest lacks, then lets each task run its own Loaded step.
                kvp.Value.Loaded(this);
             }
        }
        // false tells listeners the main quest was restored rather than newly started.
        m_listeners.ForEach(x => x.MainQuestUpdated(false));
    }

    public void NewGameLoaded( GameSetup gameSetup ) {
    }

    /// <summary>
    /// Activates every quest that is in unknown state and is auto start.
    /// </summary>
    private void ActivateQuests() {
        foreach( var kvp in m_quests ) {
            bool autoStart = kvp.Value.settings.autoStart;
            // Only quests never started that are marked autoStart begin here; each one becomes the
            // main quest, so the last enumerated wins.
            if( kvp.Value.state == Quest.State.Unknown && autoStart ) {
                m_mainQuestName = kvp.Key;
                kvp.Value.Activate(this);
                ShowMailWindow();
                // Same immediate check as in AcceptReward, so an auto-started quest with all tasks
                // already done is rewarded right away.
                kvp.Value.TryCheckCompletion( false );
            }
        }
    }

    /// <summary>
    /// creates a new task based on task type
    /// </summary>
    /// <param name="typeName"></param>
    /// <returns></returns>
    private Task CreateTask( Assembly assembly, string typeName ) {
        Task task = null;
        try {
            // An unknown type name makes GetType return null and CreateInstance throw, which is
            // logged; a type not derived from Task yields null through as. Both cases return null.
            task = Activator.CreateInstance( assembly.GetType( typeName ) ) as Task;
        }catch( Exception e ) {
            Debug.LogError( "Exception when creating a task with a type " + typeName + " " + e.Message );
        }

        return task;
    }

    /// <summary>
    /// Called when main quest is completed
    /// </summary>
    /// <param name="name"></param>
    public void QuestCompleted( string name ) {
        // The name argument is not read; rewards always go to whatever quest is currently the main
        // quest.
        AcceptReward( m_mainQuestName );
    }

    /// <summary>
    /// Call open mail window
    /// </summary>
    private void ShowMailWindow() {
        m_uiController.ToggleMailWindow();
    }

    /// <summary>
    /// Notifies listeners that the main quest was updated
    /// </summary>
    private void ShowQuestWindow() {
        m_listeners.ForEach(x => x.MainQuestUpdated(true));
    }

    public void AddListener( Listener listener ) {
        m_listeners.Add( listener );
    }

    public void AddConsoleCommands( ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager ) {
        
        interpreter.AddGroup("Tasks");

        interpreter.AddCommand("list_tasks", () => {
            // Only tasks reporting IsActive are printed.
            m_tasks.Values.Where( x => x.IsActive ).ToList().ForEach(x => Debug.Log( $"{x.settings.name} {x}" ));
        }, "print all active tasks" );

        interpreter.AddCommand("list_quests", () => {
            m_quests.Values.ToList().ForEach( x => Debug.Log( x.ToString() ) );
        }, "print all quests" );

        interpreter.AddCommand<string>("complete_task", (taskName) => {
            Task task;
            if (m_tasks.TryGetValue(taskName, out task)) {
                task.Complete();
            } else {
                Debug.LogWarning("can't find task with the name " + taskName);
            }
        }, "finishes an active task with name", interpreter.ListCompletion(() => m_tasks.Values.ToList().ConvertAll(x => x.settings.name)));

        // Takes no argument; it force-completes the current main quest, which then rewards and
        // advances through QuestCompleted.
        interpreter.AddCommand("complete_quest", () => {
            Quest questToComplete;
            if (string.IsNullOrEmpty( m_mainQuestName ) ) {
                Debug.LogWarning( "no quest is currently active" );
            } else if ( m_quests.TryGetValue(m_mainQuestName, out questToComplete)) {
                questToComplete.Complete();
            } else {
                Debug.LogWarning( "can't find main quest "+m_mainQuestName );
            }
        }, "finishes an active quest with name");

        interpreter.AddCommand("complete_game", () => {
            // Each forced completion moves m_mainQuestName to the next quest via AcceptReward; the
            // loop ends when nextQuest is empty, or breaks when the name has no loaded quest.
            while (string.IsNullOrEmpty( m_mainQuestName) == false) {
                Quest questToComplete;
                if (m_quests.TryGetValue(m_mainQuestName, out questToComplete)) {
                    questToComplete.Complete();
                } else {
                    Debug.LogWarning( "can't find main quest " + m_mainQuestName );
                    break;
                } 
            }
        }, "finishes current quest line");
    }

    public Task AddTaskFromSettings(Settings.TaskSettings taskSettings) {

        var assembly = typeof(QuestManager).Assembly;

        Task task = CreateTask( assembly, taskSettings.type );
        task.settings = taskSettings;

        // Settings are registered only under a new name, so a repeated name keeps the first
        // settings entry.
        if( !m_taskSettings.ContainsKey(taskSettings.name)) {
            m_taskSettings.Add(taskSettings.name, taskSettings);
        }

        // The task is stored under its settings name but not linked to any quest; Add throws if
        // that name is already present.
        m_tasks.Add( taskSettings.name, task );

        return task;
    }

}
