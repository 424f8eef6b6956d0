/*
 * Runs one handler per state of a state machine keyed by T and turns the handler's Result into
 * waiting. Done calls the finish callback at once, Wait arms a timer blocker set a number of
 * minutes ahead, Blocker waits on a given blocker, and Manual leaves advancing to the caller. When
 * a waited-on blocker changes status, the handler clears its wait, calls finish, and removes the
 * blocker from the manager. Callers use TryChangeState, then ApplyResultOfChanging. Counters and
 * blockers are saved through StateHandlerEntity and re-applied in Loaded.
 */
#region

using ExtensionMethods;
using DrateLix.Requests;
using DrateLix.Time;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

#endregion

public class StateHandler<T> : ISavable
{
    #region Types
    public delegate Result Handler();

    public enum Type
    {
        Wait,
        Blocker,
        Done,
        Manual,
    }

    public class Result
    {
        #region Fields

        public int waitDuration;
        public Type type;
        public Blocker waitingBlocker;

        #endregion

        #region Public Methods

        public static Result Done()
        {
            return new Result()
            {
                waitDuration = 0,
                type = Type.Done,
                waitingBlocker = null
            };
        }

        public static Result Wait(int duration)
        {
            return new Result()
            {
                waitDuration = duration,
                type = Type.Wait,
                waitingBlocker = null
            };
        }

        public static Result Blocked(Blocker blocker)
        {
            return new Result()
            {
                waitDuration = 0,
                type = Type.Blocker,
                waitingBlocker = blocker
            };
        }

        public static Result Manual()
        {
            return new Result()
            {
                waitDuration = 0,
                type = Type.Manual,
                waitingBlocker = null
            };
        }

        /// <summary>
        /// Wait needs a positive duration and Blocker needs a non-null blocker. Any value outside
        /// the four cases fails, and every failure logs a warning.
        /// </summary>
        public bool Validate()
        {
            bool result = false;
            switch (type)
            {
                case Type.Wait:
                    result = waitDuration > 0;
                    break;
                case Type.Blocker:
                    result = waitingBlocker != null;
                    break;
                case Type.Done:
                    result = true;
                    break;
                case Type.Manual:
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            if (!result)
                Debug.LogWarning("Handler validation failed");
            return result;
        }

        public override string ToString()
        {
            return $"{type}, {waitingBlocker}";
        }

        #endregion
    }

    [Serializable]
    public class StateHandlerEntity : GlobalEntity
    {
        /// <summary>
        /// Replaces the saved blocker, which Apply then subscribes to.
        /// </summary>
        public void HackBlockerData(Blocker newBlocker)
        {
            m_currentBlocker = newBlocker;
        }

        public StateHandlerEntity(StateHandler<T> parent)
        {
            m_handlerCounter = parent.m_handlerCounter;
            m_currentBlocker = parent.m_currentBlocker;
            m_timeBlocker = parent.m_timeBlocker;
        }

        /// <summary>
        /// Re-subscribes OnBlockerChanged only when a blocker was saved, so the parent resumes
        /// waiting on it.
        /// </summary>
        public void Apply(StateHandler<T> parent)
        {
            parent.m_handlerCounter = m_handlerCounter;
            if (m_currentBlocker != null)
            {
                parent.m_currentBlocker = m_currentBlocker;
                parent.m_currentBlocker.StatusChangedEvent += parent.OnBlockerChanged;
            }

            parent.m_timeBlocker = m_timeBlocker;
        }

        private Blocker m_currentBlocker;
        private TimeBlocker m_timeBlocker;
        private Dictionary<T, int> m_handlerCounter;
    }
    #endregion

    #region Fields
    private Dictionary<T, Handler> m_stateHandlers = new Dictionary<T, Handler>();
    private Dictionary<T, int> m_handlerCounter = new Dictionary<T, int>();

    private Action m_finish;
    private Blocker m_currentBlocker;
    private BlockersManager m_blockersManager;
    private TimeBlocker m_timeBlocker;
    private bool m_verbose;

    #endregion

    #region Constructor / Initialization
    public StateHandler(Action onFinish, BlockersManager blockersManager, bool verbose = false)
    {
        m_finish = onFinish;
        m_blockersManager = blockersManager;
        m_verbose = verbose;
    }

    public void Add(T state, Handler handler)
    {
        m_stateHandlers.Add(state, handler);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Counts the state as handled before acting on the result; TryChangeState then returns Done
    /// for that state without calling its handler again.
    /// </summary>
    public void ApplyResultOfChanging(Result result, T state)
    {
        m_handlerCounter.IncrementCount(state);
        switch (result.type)
        {
            case Type.Done:
                {
                    m_finish();
                    break;
                }
            case Type.Wait:
                {
                    // The timer's result blocker becomes the current blocker, so its status change
                    // ends the wait like any other blocker.
                    var finishTime = TimeManager.Now.AddMinutes(result.waitDuration);
                    m_timeBlocker = new TimeBlocker(finishTime, $"Handler timer {finishTime}");
                    m_currentBlocker = m_timeBlocker.result;
                    m_currentBlocker.StatusChangedEvent += OnBlockerChanged;
                    break;
                }
            case Type.Blocker:
                {
                    m_currentBlocker = result.waitingBlocker;
                    m_currentBlocker.StatusChangedEvent += OnBlockerChanged;
                    break;
                }
            case Type.Manual:
                break;
        }
    }

    /// <summary>
    /// The state argument is not used; the answer depends only on whether any blocker is pending.
    /// </summary>
    public bool IsBlocked(T state)
    {
        return m_currentBlocker != null;
    }

    /// <summary>
    /// In the Wait case the current blocker is the timer's result, so both the blocker and its
    /// timer are revoked.
    /// </summary>
    public void Revoke()
    {
        if (m_currentBlocker != null)
        {
            m_currentBlocker.StatusChangedEvent -= OnBlockerChanged;
            m_currentBlocker.Revoke();
        }

        if (m_timeBlocker != null)
            m_timeBlocker.Revoke();
    }

    /// <summary>
    /// Reacts to any status change, whatever newState is. It unsubscribes and clears both blockers
    /// before calling finish, then removes the blocker from the manager by id.
    /// </summary>
    private void OnBlockerChanged(Blocker blocker, Blocker.State newState)
    {
        m_currentBlocker.StatusChangedEvent -= OnBlockerChanged;
        m_currentBlocker = null;
        m_timeBlocker = null;
        m_finish();
        m_blockersManager.RemoveById(blocker.id);
    }

    public Result TryChangeState(T state)
    {
        Result result;
        // A state already applied once is treated as finished. A state with no registered handler
        // is also treated as Done below.
        if (m_handlerCounter.GetValueOrDefault(state) > 0)
        {
            result = Result.Done();
            return result;
        }

        if (m_stateHandlers.TryGetValue(state, out var handler))
        {
            result = handler();
            if (m_verbose)
                Debug.Log($"Changed state {state} handler result {result}");
        }
        else
        {
            result = Result.Done();
            if (m_verbose)
                Debug.Log($"Changed state {state} ");
        }

        return result;
    }

    public override string ToString()
    {
        StringBuilder s = new StringBuilder();

        if (m_currentBlocker != null)
        {
            s.AppendLine("state is waiting for blocker state = " + m_currentBlocker.info);
        }
        else
        {
            s.AppendLine("state isn't blocked internally");
        }

        return s.ToString();
    }
    #endregion

    #region ISavable

    public string savableName => "StateHandler";
    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Create()
    {
    }
    public GlobalEntity Save()
    {
        return new StateHandlerEntity(this);
    }

    public void Load(GlobalEntity savedEntity)
    {
    }

    /// <summary>
    /// Load does nothing; restoring happens here by applying the saved entity's counters and
    /// blockers to this instance.
    /// </summary>
    public void Loaded(GlobalEntity savedEntity)
    {
        (savedEntity as StateHandlerEntity).Apply(this);
    }
    #endregion
}
