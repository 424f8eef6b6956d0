/*
 * Steps a service through the values of T in the order Enum.GetValues returns them, keeping all
 * progress in one StatesEntity so Save can hand it out and Load can swap it in whole. The subclass
 * drives it by calling TryNextState, which moves at most one state forward. If blockers are still
 * waiting for the next state, readyForNext is set and every status change of a subscribed blocker
 * retries the step. Other services wait on this one through the blockers GetStateBlocker and
 * GetCancelledContraint hand out, and can stop it through AddCancellingConstraint. Cancel and
 * Abort both end the walk for good by setting cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Requests;
using UnityEngine;

/// <summary>
/// Walks the values of T in order. A state is entered only when the service asks for it
/// (ShouldSwitchState) and no blocker added for that state is still waiting; its state blocker
/// completes once ChangeState has run. Cancel cancels the state blockers not yet reached.
/// </summary>
public abstract class StatesWithBlockers<T> : ISavable where T : struct, IComparable, IConvertible
{
    /// <summary>
    /// blockers are added by the subclass and externalBlockers by other callers; both are keyed by
    /// the state they hold back, and only external ones are counted by GetExternalBlockerCount and
    /// TryFetchExternalBlockersFor.
    /// </summary>
    [Serializable]
    private class StatesEntity : GlobalEntity
    {
        public T state;
        public bool cancelled;
        /// <summary>
        /// True only while ShouldSwitchState agreed but blockers for the next state were still
        /// waiting; OnBlockerChanged retries only in this case.
        /// </summary>
        public bool readyForNext;
        public Dictionary<T, List<Blocker>> blockers = new Dictionary<T, List<Blocker>>();
        public Dictionary<T, List<Blocker>> externalBlockers = new Dictionary<T, List<Blocker>>();
        /// <summary>
        /// One blocker per state, made on first request by GetStateBlocker, completed when that
        /// state is entered and cancelled by Cancel if still waiting.
        /// </summary>
        public Dictionary<T, Blocker> stateBlockers = new Dictionary<T, Blocker>();
        /// <summary>
        /// Kept so StopTimers can revoke every timer and Save can drop the ones that already fired.
        /// </summary>
        public List<TimeBlocker> timeBlockers = new List<TimeBlocker>();
        public List<Blocker> cancellingConstraints = new List<Blocker>();
        public Blocker cancelledConstraint;
    }

    /// <summary>
    /// The index of the current state in this array is its position in the walk; the last entry
    /// means finished.
    /// </summary>
    private static readonly T[] s_states = (T[])Enum.GetValues(typeof(T));

    protected BlockersManager m_blockersManager;
    private StatesEntity m_entity;

    protected StatesWithBlockers(BlockersManager blockersManager)
    {
        m_blockersManager = blockersManager;
        m_entity = new StatesEntity();
    }

    /// <summary>
    /// Load casts the entity and listens to its blockers again unless it was saved cancelled.
    /// </summary>
    protected StatesWithBlockers(GlobalEntity entity, BlockersManager blockersManager)
    {
        m_blockersManager = blockersManager;
        Load(entity);
    }

    public Action updateEvent { get; set; }
    public bool cancelled => m_entity.cancelled;
    /// <summary>
    /// With values A, B, C, finished is true only while the state is C: its index 2 equals 3 - 1.
    /// </summary>
    public bool finished => Array.IndexOf(s_states, GetState()) == s_states.Length - 1;
    public bool readyForNext => m_entity.readyForNext;
    /// <summary>
    /// Counts internal and external blockers of every state, including ones already finished or
    /// cancelled.
    /// </summary>
    public int totalBlockersCount => all.Count();

    /// <summary>
    /// Only blockers still waiting for the state right after the current one; empty once the last
    /// state is reached.
    /// </summary>
    public List<Blocker> unresolvedBlockers
    {
        get { return TryGetNext(out var next) ? WaitingFor(next).ToList() : new List<Blocker>(); }
    }

    private IEnumerable<Blocker> all => m_entity.blockers.Values.Concat(m_entity.externalBlockers.Values).SelectMany(x => x);

    public T GetState()
    {
        return m_entity.state;
    }

    public abstract string GetBlockerInfoForState(T state);
    protected abstract bool ShouldSwitchState();
    protected abstract void ChangeState(T state);
    protected abstract void Cancelled();

    protected virtual void Aborted()
    {
    }

    /// <summary>
    /// Enters the current state without advancing; a new entity starts at default(T).
    /// </summary>
    public virtual void Start()
    {
        Enter(GetState());
    }

    /// <summary>
    /// Trace from A with next B: ShouldSwitchState false clears readyForNext; true with a waiting
    /// blocker sets readyForNext and raises updateEvent; true with none sets state to B and enters
    /// it.
    /// </summary>
    protected void TryNextState()
    {
        if (cancelled || !TryGetNext(out var next))
            return;
        if (!ShouldSwitchState())
        {
            m_entity.readyForNext = false;
            return;
        }
        m_entity.readyForNext = WaitingFor(next).Any();
        if (m_entity.readyForNext)
            DataUpdated();
        else
        {
            m_entity.state = next;
            Enter(next);
        }
    }

    private void Enter(T state)
    {
        ChangeState(state);
        // Completed after ChangeState, so those waiting for this state see its work done.
        if (m_entity.stateBlockers.TryGetValue(state, out var blocker) && blocker.state == Blocker.State.Waiting)
            m_blockersManager.Complete(blocker);
        DataUpdated();
    }

    /// <summary>
    /// Example: at the last of three values i is 3, so next is default(T) and the result is false.
    /// </summary>
    private bool TryGetNext(out T next)
    {
        int i = Array.IndexOf(s_states, GetState()) + 1;
        next = i < s_states.Length ? s_states[i] : default(T);
        return i < s_states.Length;
    }

    private IEnumerable<Blocker> WaitingFor(T state)
    {
        return Waiting(m_entity.blockers, state).Concat(Waiting(m_entity.externalBlockers, state));
    }

    /// <summary>
    /// Finished or cancelled blockers no longer hold a state back.
    /// </summary>
    private static IEnumerable<Blocker> Waiting(Dictionary<T, List<Blocker>> blockers, T state)
    {
        return blockers.TryGetValue(state, out var list) ? list.Where(x => x.state == Blocker.State.Waiting) : Enumerable.Empty<Blocker>();
    }

    protected void DataUpdated()
    {
        updateEvent?.Invoke();
    }

    #region Blockers
    /// <summary>
    /// Example at state B: asking for A or B returns a completed blocker that is not stored; asking
    /// for C stores one and later calls return that same blocker.
    /// </summary>
    public Blocker GetStateBlocker(T state)
    {
        if (!m_entity.stateBlockers.TryGetValue(state, out var blocker))
        {
            // A state already reached, or one a cancelled service never reaches, holds nobody.
            if (cancelled || state.CompareTo(GetState()) <= 0)
                return m_blockersManager.CreateCompletedBlocker();
            blocker = m_entity.stateBlockers[state] = m_blockersManager.CreateBlocker(GetBlockerInfoForState(state));
        }
        return blocker;
    }

    public void AddBlockerForState(T state, Blocker blocker)
    {
        Add(m_entity.externalBlockers, state, blocker);
    }

    protected void AddBlockerForStateInternal(T state, Blocker blocker)
    {
        Add(m_entity.blockers, state, blocker);
    }

    public Blocker AddTimeBlocker(T state, DateTime time)
    {
        return AddTimeBlocker(m_entity.externalBlockers, state, time);
    }

    protected Blocker AddTimeBlockerInternal(T state, DateTime time)
    {
        return AddTimeBlocker(m_entity.blockers, state, time);
    }

    /// <summary>
    /// The timer's result blocker gates the state and is returned; its info reads the state's info
    /// plus " at " and the time.
    /// </summary>
    private Blocker AddTimeBlocker(Dictionary<T, List<Blocker>> blockers, T state, DateTime time)
    {
        var timeBlocker = new TimeBlocker(time, GetBlockerInfoForState(state) + " at " + time);
        m_entity.timeBlockers.Add(timeBlocker);
        Add(blockers, state, timeBlocker.result);
        return timeBlocker.result;
    }

    /// <summary>
    /// Each added blocker is listened to at once, so its status changes can retry TryNextState.
    /// </summary>
    private void Add(Dictionary<T, List<Blocker>> blockers, T state, Blocker blocker)
    {
        if (!blockers.TryGetValue(state, out var list))
            blockers[state] = list = new List<Blocker>();
        list.Add(blocker);
        blocker.StatusChangedEvent += OnBlockerChanged;
    }

    public int GetExternalBlockerCount(T state)
    {
        return Waiting(m_entity.externalBlockers, state).Count();
    }

    /// <summary>
    /// Appends to result without clearing it and reports whether anything was appended.
    /// </summary>
    public bool TryFetchExternalBlockersFor(T state, List<Blocker> result)
    {
        int count = result.Count;
        result.AddRange(Waiting(m_entity.externalBlockers, state));
        return result.Count > count;
    }

    /// <summary>
    /// Both blocker lists are emptied, so the next TryNextState finds nothing waiting;
    /// Subscribe(false) also stops listening to cancelling constraints, while state and time
    /// blockers stay.
    /// </summary>
    public void UnlockAll()
    {
        Subscribe(false);
        m_entity.blockers.Clear();
        m_entity.externalBlockers.Clear();
    }

    /// <summary>
    /// Reacts to any status change; TryNextState rechecks what is still waiting, so a change that
    /// leaves blockers waiting only sets readyForNext again.
    /// </summary>
    private void OnBlockerChanged(Blocker blocker, Blocker.State newState)
    {
        if (m_entity.readyForNext)
            TryNextState();
    }

    /// <summary>
    /// Every handler is removed before it is added back, so calling with true more than once still
    /// leaves one subscription per blocker.
    /// </summary>
    private void Subscribe(bool on)
    {
        foreach (var blocker in all)
        {
            blocker.StatusChangedEvent -= OnBlockerChanged;
            if (on)
                blocker.StatusChangedEvent += OnBlockerChanged;
        }
        foreach (var blocker in m_entity.cancellingConstraints)
        {
            blocker.StatusChangedEvent -= OnCancellingConstraint;
            if (on)
                blocker.StatusChangedEvent += OnCancellingConstraint;
        }
    }
    #endregion

    #region Cancelling
    /// <summary>
    /// Completed when this service is cancelled.
    /// </summary>
    public Blocker GetCancelledContraint()
    {
        // Made once and reused; named after the current state's info at the moment it is first
        // asked for.
        if (cancelled)
            return m_blockersManager.CreateCompletedBlocker();
        return m_entity.cancelledConstraint ?? (m_entity.cancelledConstraint = m_blockersManager.CreateBlocker("cancelled " + GetBlockerInfoForState(GetState())));
    }

    /// <summary>
    /// The service is cancelled once the given blocker completes.
    /// </summary>
    public void AddCancellingConstraint(Blocker blocker)
    {
        m_entity.cancellingConstraints.Add(blocker);
        blocker.StatusChangedEvent += OnCancellingConstraint;
    }

    /// <summary>
    /// Only a finished constraint cancels; PrepareToCancel runs first so a subclass override can
    /// act before Cancel.
    /// </summary>
    private void OnCancellingConstraint(Blocker blocker, Blocker.State newState)
    {
        if (newState != Blocker.State.Finished)
            return;
        PrepareToCancel();
        Cancel();
    }

    /// <summary>
    /// Stops listening to every blocker, so what others cancel next moves this service no more.
    /// </summary>
    public virtual void PrepareToCancel()
    {
        Subscribe(false);
    }

    /// <summary>
    /// Does nothing once cancelled or at the last state. Cancelled runs after timers stop and
    /// before any blocker handed out by this service is completed or cancelled.
    /// </summary>
    public void Cancel()
    {
        if (cancelled || finished)
            return;
        Subscribe(false);
        m_entity.cancelled = true;
        StopTimers();
        Cancelled();
        // Services cancelled with this one go first, so the state blockers cancelled next move none of them on.
        if (m_entity.cancelledConstraint != null)
            m_blockersManager.Complete(m_entity.cancelledConstraint);
        foreach (var blocker in m_entity.stateBlockers.Values.ToList())
        {
            if (blocker.state == Blocker.State.Waiting)
                m_blockersManager.Cancel(blocker);
        }
        DataUpdated();
    }

    /// <summary>
    /// Drops the service without cancelling anything it holds: timers stop and its blockers leave the manager.
    /// </summary>
    public void Abort()
    {
        Subscribe(false);
        m_entity.cancelled = true;
        StopTimers();
        foreach (var blocker in m_entity.stateBlockers.Values)
            m_blockersManager.RemoveById(blocker.id);
        Aborted();
    }

    /// <summary>
    /// Revoked timers are also dropped from the entity, so a later Save holds none of them.
    /// </summary>
    private void StopTimers()
    {
        m_entity.timeBlockers.ForEach(x => x.Revoke());
        m_entity.timeBlockers.Clear();
    }
    #endregion

    #region ISavable
    public abstract string savableName { get; }
    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public virtual void Create()
    {
    }

    public virtual GlobalEntity Save()
    {
        // A fired timer would fire again once loaded.
        m_entity.timeBlockers.RemoveAll(x => x.result.state != Blocker.State.Waiting);
        // The live entity is returned, so later changes to this service show in it.
        return m_entity;
    }

    /// <summary>
    /// Blocker events are not saved, so the service listens to its blockers again.
    /// </summary>
    public virtual void Load(GlobalEntity savedEntity)
    {
        // The entity must be a StatesEntity; a cancelled one is not listened to again because
        // Cancel had stopped listening.
        m_entity = (StatesEntity)savedEntity;
        if (!cancelled)
            Subscribe(true);
    }

    public virtual void Loaded(GlobalEntity savedEntity)
    {
    }
    #endregion

    /// <summary>
    /// One label per state with the info of its waiting blockers, the current state in the selected
    /// style; returns the size of the vertical group just ended.
    /// </summary>
    public Vector2 ShowStates(GUISkin skin, CustomStyles styles)
    {
        GUILayout.BeginVertical();
        foreach (var state in s_states)
        {
            var waiting = WaitingFor(state).Select(x => x.info);
            GUILayout.Label($"{state} {string.Join(", ", waiting)}", state.Equals(GetState()) ? styles.kLabelSelectedStyle : styles.kLabelStyle);
        }
        GUILayout.EndVertical();
        return GUILayoutUtility.GetLastRect().size;
    }

    public override string ToString()
    {
        // Lists only the blockers for the next state, as unresolvedBlockers does.
        return $"{GetState()}{(cancelled ? " cancelled" : "")} waits for: {string.Join("; ", unresolvedBlockers)}";
    }
}
