/*
 * Extends Actor with one current Action at a time. The actor sets itself as that action's delegate
 * so it hears when the action stops or finishes. It stores the action's entity with the actor's
 * save and, when restoring, rebuilds the action through the subclass's LoadAction and runs it.
 * Animation-complete events are also forwarded to the action's responder.
 */
using DrateLix.Game.Actions;
using DrateLix.Requests;
using System;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public abstract class ActorWithAction : Actor, Action.IActionDelegate
{
    [Serializable]
    public class ActorWithActionEntity : ActorEntity
    {
        public Action.ActionEntity actionEntity;
    }

    protected Action m_action;

    public Action currentAction => m_action;

    /// <summary>
    /// A typed view over the same stored entity, cast through GetEntity.
    /// </summary>
    protected ActorWithActionEntity entity => GetEntity<ActorWithActionEntity>();

    protected override void SetupFromSave()
    {
        base.SetupFromSave();
        // The action is restored only after the base restore of savables and animator has
        // finished.
        TryLoadAction();
    }
    private void TryLoadAction()
    {
        if (entity.actionEntity == null)
            return;
        // The subclass turns the saved action entity back into a concrete Action.
        var action = LoadAction(entity.actionEntity);
        if (action == null)
        {
            Debug.LogError("Incorrect LoadAction implementation");
        }
        RunAction(action);
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        // While Global.isLoading is set, destruction leaves the current action running.
        if (!Global.isLoading)
        {
            StopCurrentAction();
        }
    }

    public override void PrepareToSave()
    {
        base.PrepareToSave();
        // With no current action the field is cleared, so an older saved action is not restored
        // later.
        if (m_action != null)
        {
            m_action.PrepareToSave();
            entity.actionEntity = m_action.entity;
        }
        else
        {
            entity.actionEntity = null;
        }
    }

    protected abstract Action LoadAction(Action.ActionEntity actionEntity);

    protected void RunAction(Action action)
    {
        // Any previous action is stopped first, so at most one action is current.
        StopCurrentAction();
        Subscribe(action);

        // m_action is set before Run, so an action that finishes inside Run and calls
        // ActionHasBeenDone correctly leaves m_action null.
        m_action = action;
        action.Run();
    }

    protected virtual void StopCurrentAction()
    {
        if (m_action != null)
        {
            // The delegate is cleared before Stop(true), so any stop notification sent through
            // actionActionDelegate does not return to this actor.
            Unsubscribe(m_action);
            m_action.Stop(true);
            m_action = null;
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

    /// <summary>
    /// Both callbacks detach the action and clear the current slot.
    /// </summary>
    public virtual void ActionHasBeenStopped(Action action)
    {
        Unsubscribe(action);
        m_action = null;
    }

    public virtual void ActionHasBeenDone(Action action)
    {
        Unsubscribe(action);
        m_action = null;
    }

    public override void AnimationCompleteEvent(string animationName)
    {
        base.AnimationCompleteEvent(animationName);
        m_action?.responder?.AnimationCompleteEvent(animationName);
    }
}
