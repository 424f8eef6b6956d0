/*
 * Base for tasks that count progress toward a goal, stored in a TaskEntity that is saved and
 * loaded whole. Progress and goal are stored as absolute counts; the public values are relative to
 * the count captured at activation. Subclasses supply the count through GetUpdatedProgress and
 * hook their event sources in Subscribe and Unsubscribe. State changes are pushed to ITaskListener
 * subscribers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using DrateLix;


public abstract class Task : ITask, ISavable {

    public enum State {
        Unknown,
        Started,
        Completed,
        Archived
    }

    public Settings.TaskSettings settings { get; set; }

    /// <summary>
    /// Saved state; goal stays -1 until Activate or Reset sets it.
    /// </summary>
    [Serializable]
    protected class TaskEntity : GlobalEntity 
    {
        public State state;
        public int initialProgress;

        public int progress;
        public int goal = -1;

        public string name;

        public Dictionary<string, object> userData;
    }

    protected TaskEntity  m_entity;

    public string name { get { return m_entity.name;  } }

    public bool IsCompleted {
        get { return state == State.Completed || state == State.Archived; }
    }

    public bool IsActive {
        get { return state != State.Unknown && state != State.Archived; }
    }

    public string iconPath {
        get { return settings.iconName; }
    }

    public string description {
        get { return settings.description; }
    }

    public string longDescription {
        get { return settings.longDescription; }
    }

    public bool isSubTask {
        get { return settings.isSubTask; }
    }

    static readonly List<List<Task>> m_emptyGroup = new List<List<Task>>();
    public virtual List<List<Task>> taskGroups {
        get {
            return m_emptyGroup;
        }
    }

    /// <summary>
    /// Example: activated with the count already at 10 and settings.count 5, initialProgress is 10
    /// and goal 15, so totalProgress is 5 and a count of 13 shows progress 3.
    /// </summary>
    public int totalProgress {
        get {
            return m_entity.goal - m_entity.initialProgress;
        }
    }

    public int progress {
        get {
            return m_entity.progress - m_entity.initialProgress;
        } protected set {
            m_entity.progress = value + m_entity.initialProgress;
            UpdateState();
        }
    }

    public void Complete() {
        progress = totalProgress;
    }

    /// <summary>
    /// Moves Completed back to Started when progress falls below the goal, and Started to Completed
    /// once the goal is reached, unsubscribing at that point. Unknown and Archived are left alone.
    /// Listeners are notified on every call, whether or not anything changed.
    /// </summary>
    void UpdateState() {
        if (m_entity.state == State.Completed && m_entity.progress < m_entity.goal) {
            m_entity.state = State.Started;
        }

        if (m_entity.state == State.Started && m_entity.progress >= m_entity.goal) {
            m_entity.state = State.Completed;
            Unsubscribe();
        }

        if (OnUpdate != null)
            OnUpdate(this);
    }

    /// <summary>
    /// The new goal is relative, so it is offset by initialProgress just as progress is.
    /// </summary>
    protected void ChangeGoal(int newGoal) {
        m_entity.goal = newGoal + m_entity.initialProgress;
        UpdateState();
    }

    protected void ChangeGoal(int newProgress, int newGoal) {
        m_entity.goal = newGoal + m_entity.initialProgress;
        m_entity.progress = newProgress + m_entity.initialProgress;

        UpdateState();
    }

    /// <summary>
    /// Drops the activation baseline, so progress counts from zero toward settings.count again.
    /// </summary>
    protected void Reset() {
        m_entity.initialProgress    = 0;
        m_entity.progress           = 0;
        m_entity.goal               = settings.count;
        UpdateState();
    }

    public State state {
        get {
            return m_entity.state;
        }
    }

    public Dictionary<string, object> userData {
        get {
            if (m_entity.userData == null)
            {
                m_entity.userData = new Dictionary<string, object>();
            }
            
            return m_entity.userData;
        }
    }

    public Task( ) {
        m_entity = new TaskEntity {state = State.Unknown};
    }


    protected abstract void Subscribe ();
    protected abstract void Unsubscribe ();
    private Action<ITask> OnUpdate { get; set; }

    public void AddListener(ITaskListener subscriber) { OnUpdate += subscriber.TaskUpdated; }

    public void RemoveListener(ITaskListener subscriber) { OnUpdate -= subscriber.TaskUpdated; }

    protected abstract float GetUpdatedProgress ();

    public static string GetName(GlobalEntity globalEntity)
    {
        return (globalEntity as TaskEntity).name;
    }

    /// <summary>
    /// Only the first activation, from Unknown, captures the baseline. Since goal is settings.count
    /// above the current count, the task completes at once only when count is zero or less, and
    /// then it is never subscribed.
    /// </summary>
    public virtual void Activate ()
    {
        if (m_entity.state == State.Unknown) {
            m_entity.progress           = Mathf.RoundToInt(GetUpdatedProgress ());
            m_entity.initialProgress    = m_entity.progress;
            m_entity.goal               = settings.count + m_entity.initialProgress;

            m_entity.state              = (m_entity.progress >= m_entity.goal) ? State.Completed : State.Started;
        }
		
		if (m_entity.state != State.Completed) {
            Subscribe();
        }
    }

    /// <summary>
    /// Archives the task. A completed task is no longer subscribed, so only an unfinished one
    /// unsubscribes here.
    /// </summary>
    public virtual void Deactivate ()
    {
        bool wasntCompleted = !(m_entity.state == State.Completed);

        m_entity.state = Task.State.Archived;

        if (wasntCompleted) {
            Unsubscribe ();
        }
    }

    public virtual void PrepareToDestroy () {
        if (IsActive) {
            Unsubscribe ();
        }
    }

    /// <summary>
    /// Hooks the event sources again after loading; the ISavable Loaded overload below does
    /// nothing.
    /// </summary>
    public virtual void Loaded () {
        Subscribe();
    }

    #region ISavable implementation
    public string savableName {
        get {
            return "Task";
        }
    }

    public void Create () {
    }

    public void Loaded (GlobalEntity savedEntity) {
    }

    public ISavableBehaviorPolicy behaviorPolicy { get { return ISavableBehaviorPolicy.Default; } }
    #endregion

    /// <summary>
    /// Replaces the whole entity with the saved one. Save writes the settings name into the entity
    /// so that GetName can identify it.
    /// </summary>
    public void Load (GlobalEntity savedEntity) {
        m_entity = savedEntity as TaskEntity;
    }

    public GlobalEntity Save () {
        m_entity.name = settings.name;
        return m_entity;
    }

    public string tutorialLink {
        get {
            return settings.tutorialLink;
        }
    }

    /// <summary>
    /// One-letter codes used by ToString.
    /// </summary>
    public static string GetStateString (State state) {
        switch (state) {
            case State.Archived:
                return "a";
            case State.Completed:
                return "c";
            case State.Started:
                return "s";
            case State.Unknown:
                return "u";
            default:
                return "-";
        }
    }

    public override string ToString()
    {
        return string.Format("{0} |{1}| {2}, {3}, ({4}/{5})", name, GetStateString(state), settings.type, settings.info, m_entity.progress, m_entity.goal);
    }
}
