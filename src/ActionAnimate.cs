/*
 * Plays an animator trigger on an actor and finishes when the actor reports the named animation
 * event. Run registers the event callback on every run but fires the trigger only when the action
 * starts fresh, so a resumed action waits for the event without restarting the animation. Stop and
 * Done both unregister the callback, so it never outlives the action.
 */
using DrateLix.Game.Actions;
using DrateLix.Time;
using UnityEngine;

public class ActionAnimate : Action
{
    private Actor m_actor;

    [System.Serializable]
    public class ActionAnimateEntity : ActionEntity
    {
        public string eventName, triggerName;

        public ActionAnimateEntity(string eventName, string triggerName)
        {
            this.eventName = eventName;
            this.triggerName = triggerName;
        }
    }

    public ActionAnimateEntity entity => GetEntity<ActionAnimateEntity>();

    public static ActionAnimate Create(Actor actor, string eventName, string triggerName)
    {
        var entity = new ActionAnimateEntity(eventName, triggerName);
        return new ActionAnimate(actor, entity);
    }

    public static ActionAnimate Create(Actor actor, ActionAnimateEntity entity)
    {
        return new ActionAnimate(actor, entity);
    }

    public override void Run()
    {
        // Captured before base.Run so the check sees the state as it was on entry. Unknown means
        // the action had not run yet, and only that case fires the trigger.
        var newAction = entity.state == State.Unknown;
        base.Run();

        m_actor.AddAnimatorCallback(entity.eventName, ActorAnimationCallback);

        if(newAction)
        {
            m_actor.animator.SetTrigger(entity.triggerName);
        }
    }

    public override void Stop(bool quiet = false)
    {
        m_actor.RemoveAnimatorCallback(entity.eventName, ActorAnimationCallback);
        base.Stop(quiet);
    }

    protected override void Done()
    {
        m_actor.RemoveAnimatorCallback(entity.eventName, ActorAnimationCallback);
        base.Done();
    }

    /// <summary>
    /// Ends the action when the event arrives; Done then unregisters this same callback.
    /// </summary>
    protected void ActorAnimationCallback()
    {
        Done();
    }

    public ActionAnimate(Actor actor, ActionAnimateEntity entity) : base(entity)
    {
        this.m_actor = actor;
    }
}
