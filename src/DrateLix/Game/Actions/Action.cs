/*
 * Base unit of game work whose lifecycle state lives in a serializable entity, so an action's
 * progress can be saved and restored. Run marks the action in progress once and hands it to a
 * shared static manager. A subclass finishes by calling Done, which records the Done state and
 * notifies both the delegate and the done callback. Stop moves an active action to Stopped and
 * notifies the delegate unless quiet. Release clears the run flag and drops the entity, after
 * which GetState reports Released.
 */
namespace DrateLix.Game.Actions
{
    using System;


    [Serializable]
    public class Action : SavableObject, IAnimation
    {
        /// <summary>
        /// Shared by every action and bumped in each constructor, so it hands out sequential
        /// numbers across all actions.
        /// </summary>
        public static int counter;

        public int number;

        /// <summary>
        /// The setter writes both the base entity and the typed field, so the two never disagree.
        /// </summary>
        public ActionEntity entity
        {
            get
            {
                return m_selfEntity;
            }
            set 
            {
                base.entity = value;
                m_selfEntity = value;
            }
        }
        private ActionEntity m_selfEntity = null;

        /// <summary>
        /// Set by the first Run. It blocks a second Run and makes Stop ignore actions that were
        /// never run or were released.
        /// </summary>
        private bool m_hasBeenAdded = false;

        /// <summary>
        /// When this is null, Run still sets InProgress but nothing schedules the action.
        /// </summary>
        public static ActionManager internalActionManager;

        #region Serialization

        [Serializable]
        public class ActionEntity : SavableObject.SavableObjectEntity
        {
            public State state = State.Unknown;

            public int contextId = 0;

            public virtual void Reset()
            {
                state = State.Unknown;
            }

            public virtual void Release()
            {
                contextId = 0;
            }
        }

        #endregion

        public interface IActionDelegate
        {
            void ActionHasBeenStopped(Action action);
            void ActionHasBeenDone(Action action);
        }

        public enum State
        {
            Unknown = 0,
            InProgress,
            Done,
            Stopped, /// Currently being stopped. It means that a stop method has been called.
            ShouldStop,
            Released,
        }

        public virtual Action responder
        {
            get { return this; }
        }

        public IActionDelegate actionDelegate
        {
            get;
            set;
        }
        
        public System.Action<Action> ActionHasBeenDoneEvent
        {
            get;
            internal set;
        }

        /// <summary>
        /// Once Release has cleared the entity, this reports Released instead of reading a stored
        /// state.
        /// </summary>
        public State GetState()
        {
            if (m_selfEntity != null)
            {
                return m_selfEntity.state;
            }

            return State.Released;
        }

        public Action (ActionEntity entity) : base(entity)
        {
            // Post-increment, so the first action created gets number 0.
            this.number = Action.counter++;
            m_selfEntity = entity;
        }

        /// <summary>
        /// Requires a live entity: after Release, m_selfEntity is null and this throws.
        /// </summary>
        protected void SetState(State state)
        {
            m_selfEntity.state = state;
        }

        protected override void OnDestroy ()
        {
            base.OnDestroy();

            // Dropping the delegate means a destroyed action sends no further stop or done
            // notifications.
            actionDelegate = null;
        }

        private void ActionHasBeenStopped()
        {
            if (actionDelegate != null)
            {
                actionDelegate.ActionHasBeenStopped(this);
            }
        }

        private void ActionHasBeenDone()
        {
            if (actionDelegate != null)
            {
                actionDelegate.ActionHasBeenDone(this);
            }

            if (ActionHasBeenDoneEvent != null)
            {
                ActionHasBeenDoneEvent(this);
            }
        }

        #region Action

        public virtual void Run()
        {
            if (!m_hasBeenAdded)
            {
                m_hasBeenAdded = true;
                    
                SetState(State.InProgress);
                if (Action.internalActionManager != null)
                {
                    Action.internalActionManager.Run(this);
                }
            }
            else
            {
                UnityEngine.Debug.LogError("trying to run an action that already has been ran");
            }
        }

        public virtual void Stop(bool quiet = false)
        {
            if (m_selfEntity == null || !m_hasBeenAdded) { return; }

            // Only active or pending states can be stopped. Done, Stopped or Released only log a
            // warning and notify nobody.
            if (m_selfEntity.state == State.InProgress || m_selfEntity.state == State.Unknown ||
                m_selfEntity.state == State.ShouldStop)
            {
                SetState(State.Stopped);
                if ( !quiet )
                {
                    ActionHasBeenStopped();
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning("shouldn't have called that");
            }
        }

        public virtual void Update()
        {
        }

        public virtual void PrepareToSave()
        {
        }

        public virtual void Release()
        {
            // Resetting the flag and entity makes later Stop calls return early and GetState
            // report Released.
            m_hasBeenAdded = false;

            m_selfEntity = null;
        }

        #endregion Action

        protected virtual void Done()
        {
            // The state is set before notifying, so listeners already see Done.
            SetState(State.Done);
            ActionHasBeenDone();
        }

        public virtual void AnimationCompleteEvent(string animationName)
        {
        }
    }
}
