/*
 * Ticks every queued action once per game update, using two pooled lists that swap roles each
 * frame. Actions passed to Run wait in m_newActions and join the active list at the start of the
 * next update. Actions still running are updated and copied into the spare pool. Finished, stopped
 * or stop-requested actions are set aside and released at the start of the following update. An
 * optional callback is told whether any actions exist, but only when that answer changes or a
 * refresh is forced. The constructor registers the manager as Action's internal manager and
 * Destroy clears it.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Actions;
using DrateLix.Utilities;
using Action = DrateLix.Game.Actions.Action;

public class ActionManager : IGameUpdate
{

    /// <summary>
    /// Both pools are pre-sized to kActionPoolSize, so moving survivors between them each frame
    /// normally needs no new allocation.
    /// </summary>
    readonly List<Action>[] m_pools = new List<Action>[2];
    int m_currentPool = 0;

    readonly List<Action> m_newActions = new List<Action>();
    List<Action> m_actions;
    readonly List<Action> m_removedAction = new List<Action>();

    const int kActionPoolSize = 300;

    private readonly Action<bool> m_disableFastForwardCallback;
    bool m_hasActionsTemp = false;


    public ActionManager(Action<bool> disableFastForward = null)
    {
        m_disableFastForwardCallback = disableFastForward;
        Action.internalActionManager = this;
        m_pools[0] = new List<Action>(kActionPoolSize);
        m_pools[1] = new List<Action>(kActionPoolSize);
        m_currentPool = 0;
        m_actions = m_pools[m_currentPool];
    }

    public void Run(Action action)
    {
        if (action != null) {
            m_newActions.Add(action);
        }
        // Always reports true, even for a null action; the callback fires only if the last
        // reported value was false.
        TriggerNoActionsCallback(true);
    }

    public void GameUpdate()
    {
        // Release runs one update after removal, so actions removed in the previous update are
        // released here.
        m_removedAction.ForEach(x => x.Release());
        m_removedAction.Clear();

        // Actions queued by Run during the loop below go to m_newActions, not to the list being
        // iterated, and are picked up next update.
        m_actions.AddRange(m_newActions);
        m_newActions.Clear();

        int bufferPool = m_currentPool == 0 ? 1 : 0;

        foreach (var action in m_actions) {
            var currentState = action.GetState();
            if (currentState == Action.State.ShouldStop) {
                action.Stop();
                m_removedAction.Add(action);
            } else if (currentState == Action.State.Done || currentState == Action.State.Stopped) {
                m_removedAction.Add(action);
            } else if (currentState == Action.State.Released) {
                UnityEngine.Debug.Log("Action have been released but is still in the list");
            } else {
                action.Update();
                m_pools[bufferPool].Add(action);
            }
        }

        // Empties the old pool only after the loop, then makes the pool holding the survivors
        // current.
        m_actions.Clear();
        m_actions = m_pools[bufferPool];
        m_currentPool = bufferPool;

        UpdateTrigger();
    }

    public void Reset()
    {
        m_removedAction.ForEach(x => x.Release());
        m_newActions.ForEach(x => x.Release());
        m_actions.ForEach(x => x.Release());
        m_removedAction.Clear();
        m_newActions.Clear();
        m_actions.Clear();
    }

    bool HasActions()
    {
        return m_actions.Count != 0 || m_newActions.Count != 0;
    }

    private void UpdateTrigger()
    {
        TriggerNoActionsCallback(HasActions());
    }

    public void UpdateFastForward()
    {
        // Clearing the last reported value and forcing the call makes the callback receive the
        // current state even if it did not change.
        m_hasActionsTemp = false;
        TriggerNoActionsCallback(HasActions(), true);
    }

    private void TriggerNoActionsCallback(bool hasActions, bool force = false)
    {
        if (force || hasActions != m_hasActionsTemp) {
            m_disableFastForwardCallback?.Invoke(hasActions);
            m_hasActionsTemp = hasActions;
        }
    }

    internal void Destroy()
    {
        Action.internalActionManager = null;
    }
}
