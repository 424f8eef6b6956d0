using System.Collections.Generic;
using UnityEngine;
using DrateLix;
using Settings;

/// <summary>
/// Quest is a container with a list of tasks. When all tasks are completed the quest is completed
/// </summary>
public class Quest : ISavable, ITaskListener {

    // Contains the data that need to be saved during save game
    [System.Serializable]
    class QuestEntity : GlobalEntity {
        //Stores the state of the quest
        public State state;

        //Name of the quest is taken from the settings
        public string name;
    }

    /// <summary>
    /// List of quest states 
    /// </summary>
    public enum State {
        /// <summary>
        /// Declared order is not the lifecycle order. Activate sets Started, TryCheckCompletion
        /// sets Completed, and ApplyRewards sets Rewarded after that. Unknown is the default value
        /// of a new entity.
        /// </summary>
        Unknown, Started, Rewarded, Completed
    }

    public interface IQuestListener {
        void QuestCompleted( string name );
    }

    //Name of the quest that is taken from the settings
    public string name {
        get {
            return m_entity.name;
        }
    }

    //Returns the quest state
    public State state {
        get {
            return m_entity.state;
        }
    }

    //List of tasks 
    private List<ITask> m_tasks = new List<ITask>();

    //List of rewards 
    private List<IReward> m_rewards = new List<IReward>();

    //Save data of the quest 
    private QuestEntity m_entity;

    private IQuestListener m_listener;

    private Settings.QuestSettings m_settings;

    public Settings.QuestSettings settings {
        get { return m_settings; }
    }

    /// <summary>
    /// Creates an entity for the quest that contains save data. Temporary
    /// </summary>
    /// <param name="createEntity"></param>
    public Quest( bool createEntity ) {
        // With false, m_entity stays null until Load, so ApplySettings, Activate and the state
        // getter must not run before Load.
        if( createEntity ) {
            m_entity = new QuestEntity();
        }
    }

    /// <summary>
    /// Applys quest settings
    /// </summary>
    /// <param name="questSettings"></param>
    public void ApplySettings( Settings.QuestSettings questSettings ) {
        m_settings = questSettings;
        // The name is copied into the save data because QuestManager.LoadGame keys restored quests
        // by this name.
        m_entity.name = m_settings.name;
    }

    public void ApplyRewards() {
        foreach( IReward reward in m_rewards ) {
            reward.Apply();
        }
        // Leaving Completed here makes isCompleted false, so QuestManager.AcceptReward cannot
        // apply the same rewards twice.
        m_entity.state = State.Rewarded;
    }


    /// <summary>
    /// Returns all tasks
    /// </summary>
    public List<ITask> tasks {
        get { return m_tasks; }
    }

    /// <summary>
    /// Returns all rewards
    /// </summary>
    public List<IReward> rewards {
        get { return m_rewards; }
    }

    /// <summary>
    /// Adds a rewards
    /// </summary>
    /// <param name="reward"></param>
    public void AddReward( IReward reward ) {
        m_rewards.Add( reward );
    }

    /// <summary>
    /// Adds a task
    /// </summary>
    /// <param name="task"></param>
    public void AddTask( ITask task ) {
        m_tasks.Add( task );
    }

    /// <summary>
    /// Sets state to started, activates every task that is not completed yet and listens to all tasks
    /// </summary>
    public void Activate( IQuestListener listener = null ) {
        m_listener = listener;
        m_entity.state = State.Started;
        foreach( ITask task in m_tasks ) {
            // Tasks that are already done are not reactivated, but they are still listened to so
            // that completion checks see every task.
            if( task.IsCompleted == false ) {
                task.Activate();
            }
            task.AddListener(this);
        }
    }

    /// <summary>
    /// Calls the Loaded method for each task
    /// </summary>
    public void Loaded( IQuestListener listener ) {
        m_listener = listener;
        foreach( ITask t in m_tasks ) {
            // The listener is attached before t.Loaded so that updates raised while a task
            // restores reach this quest.
            t.AddListener(this);
            t.Loaded();
        }
    }

    /// <summary>
    /// returns true if the quest is copleted. note that other tasks can be retreived in this case
    /// </summary>
    public bool isCompleted {
        get {
            return state == State.Completed;
        }
    }

    /// <summary>
    /// Forcefully complets the task
    /// </summary>
    public void Complete() {
        TryCheckCompletion(true);
    }

    /// <summary>
    /// Iterate thru all tasks and check for completion. If quest is forcefully completed then all tasks are forcefully ended
    /// </summary>
    /// <param name="forceCompletion"></param>
    public void TryCheckCompletion( bool forceCompletion = false ) {
        bool allTasksCompleted = true;
        // When forced, the per-task check is skipped and allTasksCompleted stays true. A quest
        // with no tasks also completes on the first check.
        if( forceCompletion == false ) {
            foreach( ITask t in m_tasks ) {
                allTasksCompleted &= t.IsCompleted;
            }
        }
        if( allTasksCompleted ) {
            Debug.Log( "Quest completed" );
            // State must be Completed before the listener runs, because QuestManager.AcceptReward
            // acts only when isCompleted is true. The listener can activate the next quest before
            // these tasks are detached below.
            m_entity.state = State.Completed;
            m_listener?.QuestCompleted(settings.name);
            foreach( ITask t in m_tasks ) {
                t.RemoveListener(this);
                t.Deactivate();
            }
        }
    }

    public string savableName {
        get { return "Quest"; }
    }

    public void Create() {

    }

    public GlobalEntity Save() {
        return m_entity;
    }

    /// <summary>
    /// This overload does nothing. Quests are hooked up again through Loaded(IQuestListener).
    /// </summary>
    public void Loaded( GlobalEntity savedEntity ) {
    }

    public ISavableBehaviorPolicy behaviorPolicy {
        get {
            return ISavableBehaviorPolicy.Default;
        }
    }

    public void Load( GlobalEntity savedEntity ) {
        // If the saved entity is not a QuestEntity, m_entity becomes null.
        m_entity = savedEntity as QuestEntity;
    }

    public override string ToString() {
        // The name is right-aligned in 15 characters and the state in 7. For example, "Intro"
        // becomes ten spaces plus "Intro". "Rewarded" has 8 characters, so it overflows the width
        // and is not cut.
        return string.Format("{0,15} {1,7}", settings.name, state);
    }

    public void TaskUpdated( ITask task ) {
        TryCheckCompletion();
    }
}
