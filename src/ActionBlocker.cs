/*
 * Makes an action wait on a blocker from BlockersManager: the action finishes when the blocker
 * reports Finished and stops on any other status change. It can be rebuilt from a serializable
 * entity that holds only the blocker id, or built around a Blocker directly. Either way it
 * subscribes to StatusChangedEvent, and Stop removes that subscription.
 */
using DrateLix.Game.Actions;
using DrateLix.Requests;
using DrateLix.Utilities;
using System;
using Action = DrateLix.Game.Actions.Action;

public class ActionBlocker : Action
{
    /// <summary>
    /// Falls back to the stored id when no blocker was kept, which happens when the id was not
    /// found or the blocker had already completed at load time.
    /// </summary>
    public ulong blockerId { get { return m_blocker != null ? m_blocker.id : m_blockerId; } }
    Blocker m_blocker;
    ulong m_blockerId;

    public static ActionBlocker Create(ActionBlockerEntity entity)
    {
        return new ActionBlocker(entity);
    }

    #region Constructors 

    [Serializable]
    public class ActionBlockerEntity : ActionEntity
    {
        public ulong blockerId;
        public ActionBlockerEntity(ulong blockerId)
        {
            this.blockerId = blockerId;
        }
    }

    ActionBlocker(ActionBlockerEntity entity) : base(entity)
    {
        m_blockerId = entity.blockerId;
        DependencyResolver.Get<BlockersManager>(true).TryGet(entity.blockerId, out Blocker blocker);
        // A missing or already completed blocker leaves m_blocker null and unsubscribed, so Run
        // completes the action at once.
        if (blocker == null || blocker.completed) {
            return;
        }

        blocker.StatusChangedEvent += OnBlockerStatusChanged;
        m_blocker = blocker;
    }

    public static ActionBlocker Create(Blocker blocker)
    {
        return new ActionBlocker(blocker);
    }

    ActionBlocker(Blocker blocker) : base(new ActionBlockerEntity(blocker.id))
    {
        m_blocker = blocker;
        m_blocker.StatusChangedEvent += OnBlockerStatusChanged;
    }
    #endregion

    public override void Run()
    {
        base.Run();
        if(m_blocker == null || m_blocker.completed) {
            Done();
        }
       

    }

    public override void Stop(bool quiet = false)
    {
        if (m_blocker != null  && !m_blocker.completed) {
            m_blocker.StatusChangedEvent -= OnBlockerStatusChanged;
        }

        base.Stop(quiet);
    }

    public void OnBlockerStatusChanged(Blocker blocker, Blocker.State newState) {
        if(newState == Blocker.State.Finished) {
            Done();
        } else {
            // Any state other than Finished ends the action through Stop instead of Done.
            Stop();
        }
    }
}
