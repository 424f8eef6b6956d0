/*
 * Base for actions that run one nested action at a time and react when it finishes or stops. It
 * registers itself as the child's delegate, so the child's Done or Stop comes back through
 * ActionHasBeenDone or ActionHasBeenStopped to the overridable Nested hooks. The child's entity is
 * kept in this action's entity. On a resumed Run, LoadFromSave asks the subclass's LoadAction to
 * rebuild and run the child before SetupFromSave. Stopping, finishing or destroying the parent
 * stops the child quietly.
 */
using System;
using DrateLix.Utilities;

namespace DrateLix.Game.Actions
{
    abstract public class ActionWithAction : Action, Action.IActionDelegate
    {
        #region Entity
        [Serializable]
        public class ActionWithActionEntity : ActionEntity
        {
            public ActionEntity nestedActionEntity;

            public override void Reset()
            {
                base.Reset();
                nestedActionEntity = null;
            }
        }

        #endregion

        #region Properties

        protected ActionWithActionEntity entity
        {
            get => GetEntity<ActionWithActionEntity>();
            set => base.entity = value;
        }

        protected Action m_nestedAction;
        protected abstract Action LoadAction(ActionEntity actionEntity);

        /// <summary>
        /// Keeps the saved nested entity in step with the current child.
        /// </summary>
        public Action nestedAction
        {
            get => m_nestedAction;
            set
            {
                m_nestedAction = value;
                entity.nestedActionEntity = value?.entity;
            }
        }

        /// <summary>
        /// Resolves to the innermost running nested action, or to this one when there is none.
        /// </summary>
        public override Action responder => m_nestedAction?.responder ?? this;
        #endregion

        #region Setup
        public ActionWithAction(ActionWithActionEntity entity) : base(entity)
        {
        }

        public override void Run()
        {
            // State is read before base.Run changes it; Unknown means a first run.
            bool isNew = entity.state == State.Unknown;
            base.Run();
            if(isNew)
                SetupAsNew();
            else
            {
                LoadFromSave();
                SetupFromSave();
            }
        }

        public virtual void Reset()
        {
            m_nestedAction = null;
        }

        protected virtual void SetupAsNew() {}
        protected virtual void SetupFromSave()
        {
        }

        protected virtual bool LoadFromSave()
        {
            if (entity.nestedActionEntity != null)
            {
                var action = LoadAction(entity.nestedActionEntity);
                if (action == null)
                    UnityEngine.Debug.LogError("Incorrect LoadAction implementation");
                RunAction(action);
                return true;
            }
            return false;
        }
        #endregion

        #region Update
        protected override void OnDestroy()
        {
            base.OnDestroy();
            StopNestedAction();
        }

        /// <summary>
        /// Any current child is stopped first, so only one runs. The subscription comes before Run,
        /// so a child that finishes inside Run still reports back.
        /// </summary>
        protected virtual void RunAction(Action action)
        {
            if(m_nestedAction != null)
                StopNestedAction();
            Subscribe(action);
            nestedAction = action;
            action.Run();
        }

        #endregion

        public override void Stop(bool quiet = false)
        {
            StopNestedAction();
            base.Stop(quiet);
        }
        
        protected override void Done()
        {
            StopNestedAction();
            base.Done();
        }

        /// <summary>
        /// Clears the field and unsubscribes before stopping, so the child's stop does not come
        /// back through the delegate and stop the parent.
        /// </summary>
        protected void StopNestedAction()
        {
            if (m_nestedAction != null)
            {
                Action action = m_nestedAction;
                m_nestedAction = null;
                Unsubscribe(action);
                action.Stop(true);
            }
        }

        /// <summary>
        /// Lets the child prepare its own entity first, then records it.
        /// </summary>
        public override void PrepareToSave()
        {
            if (m_nestedAction != null)
            {
                m_nestedAction.PrepareToSave();
                entity.nestedActionEntity = m_nestedAction.entity;
            }
            else
            {
                entity.nestedActionEntity = null;
            }
        }

        protected void Subscribe(Action action)
        {
            action.actionDelegate = this;
        }

        protected void Unsubscribe(Action action)
        {
            action.actionDelegate = null;
        }

        public void ActionHasBeenStopped(Action action)
        {
            NestedActionHasBeenStopped(action);
        }

        public void ActionHasBeenDone(Action action)
        {
            NestedActionHasBeenDone(action);
        }

        /// <summary>
        /// Overrides call the base so the child is unsubscribed and cleared before their own
        /// handling.
        /// </summary>
        protected virtual void NestedActionHasBeenStopped(Action action)
        {
            Unsubscribe(action);
            nestedAction = null;
        }

        protected virtual void NestedActionHasBeenDone(Action action)
        {
            Unsubscribe(action);
            nestedAction = null;
        }

        public override void AnimationCompleteEvent(string animationName)
        {
            base.AnimationCompleteEvent(animationName);
           
             m_nestedAction?.AnimationCompleteEvent(animationName);
        }
    }
}
