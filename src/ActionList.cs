/*
 * Runs child actions one after another, acting as the delegate of whichever child is running. Run
 * starts the child at currentActionIndex. ActionHasBeenDone advances the index and starts the next
 * child, or finishes the list after the last one. A stopped child stops the whole list. The
 * serializable entity keeps the children's entities in the same order along with the index, so a
 * saved list can be rebuilt through an ActionCreator that turns each child entity back into an
 * action.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Action = DrateLix.Game.Actions.Action;

public class ActionList<T> : Action, Action.IActionDelegate
{
    #region Attributes
    List<Action> m_actions = new List<Action>();
    public IReadOnlyList<Action> actions { get { return m_actions; } }
    [Serializable]
    public class ActionListEntity : Action.ActionEntity
    {
        [Obsolete]
        public ulong actorId;
        public int currentActionIndex;
        public List<ActionEntity> actionsEntities = new List<ActionEntity>();
    }

    ActionListEntity m_entity { get { return (ActionListEntity)m_savableEntity; } }
    /// <summary>
    /// Indexes the child list directly, so reading it after the last child has finished (index
    /// equal to Count) throws.
    /// </summary>
    public override Action responder { get { return m_actions[m_entity.currentActionIndex]; } }

    #endregion

    #region Constructors
    /// <summary>
    /// Keeps the saved currentActionIndex, so a rebuilt list resumes at the child that was running
    /// when it was saved.
    /// </summary>
    public ActionList(T actor, ActionListEntity entity, ActionCreator creatorDelegate) : base(entity)
    {
        foreach (var action in entity.actionsEntities) {
            var item = creatorDelegate(actor, action);
            m_actions.Add(item);
        }


    }

    /// <summary>
    /// The caller's list object itself becomes the child list, so later changes through Then or
    /// AppendList are visible to the caller too.
    /// </summary>
    public ActionList(T actor, List<Action> actionsList) : base(new ActionListEntity())
    {
        m_actions = actionsList;
        foreach (var item in actionsList) {
            m_entity.actionsEntities.Add(item.entity);
        }
        m_entity.currentActionIndex = 0;
    }

    #endregion
    /// <summary>
    /// Adds to the end of both the child list and the entity list so they stay aligned, and returns
    /// this so calls can be chained.
    /// </summary>
    public ActionList<T> Then(Action newAction)
    {
        m_actions.Add(newAction);
        m_entity.actionsEntities.Add(newAction.entity);
        return this;
    }

    public void AppendList(List<Action> newActions)
    {
        // Inserts at the front of the children and their entities, keeping currentActionIndex on
        // the same child.
        m_actions.InsertRange(0, newActions);
        m_entity.actionsEntities.InsertRange(0, newActions.ConvertAll(item => item.entity));
        // For example, with index 1 and two actions inserted, the index becomes 3, which still
        // points at the same child.
        m_entity.currentActionIndex += newActions.Count;
    }
    #region Queue Behaviour
    public override void Run()
    {
        // An empty list only logs an error; base.Run is not called and no child starts.
        if (m_actions.Count > 0) {
            base.Run();
            var action = m_actions[m_entity.currentActionIndex];
            action.actionDelegate = this;
            action.Run();
        } else {
            Debug.LogError("There are no actions here. We have nothing to start");
        }


    }

    public override void Stop(bool quiet = false)
    {
        // The list's own stop comes first; the index check then skips the child step once every
        // child has finished and the index equals Count.
        base.Stop(quiet);
        if (m_entity.currentActionIndex < m_actions.Count) {
            m_actions[m_entity.currentActionIndex].Stop(true);
        }
    }

    public void ActionHasBeenDone(Action doneAction)
    {
        // Detaches the finished child so it no longer reports to this list before the next child
        // is started.
        doneAction.actionDelegate = null;
        m_entity.currentActionIndex++;

        if (m_entity.currentActionIndex < m_actions.Count) {
            var action = m_actions[m_entity.currentActionIndex];
            action.actionDelegate = this;
            action.Run();
        } else {
            Done();
        }
    }

    public void ActionHasBeenStopped(Action action)
    {
        action.actionDelegate = null;
        // A stopped child halts the whole sequence; the remaining children never run.
        Stop();
    }
    #endregion
    /// <summary>
    /// Per-instance registry of creators keyed by the exact runtime type of a child entity.
    /// AddCreator throws on a type that is already registered, and CreateAction throws for a type
    /// with no creator.
    /// </summary>
    public class ActionCreatorHelper
    {
        public void AddCreator(Type t, ActionCreator concreteCreator)
        {
            m_actionCreators.Add(t, concreteCreator);
        }

        public Action CreateAction(T obj, ActionEntity subActionEntity)
        {
            return m_actionCreators[subActionEntity.GetType()](obj, subActionEntity);
        }

        Dictionary<Type, ActionCreator> m_actionCreators = new Dictionary<Type, ActionCreator>();
    }
    public delegate Action ActionCreator(T actor, ActionEntity entity);
    /// <summary>
    /// Filled once for each closed T by the static constructor. Every registered creator casts the
    /// actor to IMover, so using it with a T that isn't one fails with a cast error.
    /// </summary>
    static Dictionary<Type, ActionCreator> m_actionCreators = new Dictionary<Type, ActionCreator>();

    static ActionList()
    {
        m_actionCreators.Add(typeof(ActionMove.ActionMoveEntity), (T actor, ActionEntity entity) =>
        {
            return ActionMove.Create((IMover)actor, (ActionMove.ActionMoveEntity)entity);
        });

        m_actionCreators.Add(typeof(ActionCheckPoint.ActionCheckPointEntity), (T actor, ActionEntity entity) =>
        {
            return new ActionCheckPoint((IMover)actor, (ActionCheckPoint.ActionCheckPointEntity)entity, null);
        });

        m_actionCreators.Add(typeof(ActionSecurityCheck.ActionSecurityCheckEntity), (T actor, ActionEntity entity) =>
        {
            return new ActionSecurityCheck((IMover)actor, (ActionSecurityCheck.ActionSecurityCheckEntity)entity, null);
        });

    }

    private static Action CreateAction(T actor, ActionEntity subActionEntity)
    {
        // Looks up by exact runtime type, so an entity subclass needs its own entry.
        return m_actionCreators[subActionEntity.GetType()](actor, subActionEntity);
    }
}
