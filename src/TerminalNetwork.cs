/*
 * Keeps terminal agents in groups joined by passenger paths, using one dictionary from mask to
 * group list and one from agent to its group. Register merges every group the new agent reaches
 * into one. Unregister splits off the members that no longer reach the group's first agent. Both
 * go through AddAgentToGroup and RemoveAgentFromGroup, which keep the two dictionaries and each
 * agent's groupId in step and destroy groups that become empty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Pathfinding;
using DrateLix.Builders;
using UnityEngine;
using PathNode = Pathfinding.PathNode;

public static class TerminalNetwork {
    [Serializable]
    public class AgentEntity : GlobalEntity {
        public ulong groupId;
    }

    public static Action<ITerminalNetworkAgent, bool> TerminalNetworkAgentConnectedEvent;

    public static void Register(ITerminalNetworkAgent agent) {
        var groups = FindGroupsForAgent(agent);
        // With no reachable group a fresh one is made, which leaves exactly one group for the
        // single-group branch below.
        if (groups.Count == 0) {
            var group = new TerminalNetworkGroup(agent.mask);
            groups.Add(group);
            Add(group);
        }

        if (groups.Count == 1) {
            var group = groups[0];
            AddAgentToGroup(agent, group);
        } else {
            // When several groups are reachable they are merged. For example, if the new agent
            // reaches groups 3 and 5, their agents move into a new group, 3 and 5 are dropped, and
            // the new agent joins the merged group.
            var newGroup = new TerminalNetworkGroup(agent.mask);
            for (int i = 0; i < groups.Count; ++i) {
                var group = groups[i];
                var groupAgents = group.GetAgents();
                // Walks backwards because each RemoveAgentFromGroup deletes from the very list
                // being walked. Removing before adding is also needed, since m_groupByAgent.Add
                // throws if the agent is still mapped.
                for (int j = groupAgents.Count - 1; j >= 0; --j) {
                    var groupAgent = groupAgents[j];
                    RemoveAgentFromGroup(groupAgent);
                    AddAgentToGroup(groupAgent, newGroup);
                }
                m_groups[agent.mask].Remove(group);
                group.Destroy();
            }
            groups.Clear();
            groups.Add(newGroup);
            Add(newGroup);
            AddAgentToGroup(agent, newGroup);
        }
        TerminalNetworkAgentConnectedEvent?.Invoke(agent, true);
    }

    public static ITerminalNetworkAgent[] agents
    {
        get
        {
            var returnVariable = new ITerminalNetworkAgent[m_groupByAgent.Count];
            m_groupByAgent.Keys.CopyTo(returnVariable, 0);
            return returnVariable;
        }
    }

    private static void DebugUpdate() {
        foreach (var type in m_groups) {
            foreach (var group in type.Value) {
                Debug.Log($"mask : {type.Key} groupId : {group.id} agents : {group.GetAgents().Count}");
            }
        }
    }

    public static void Unregister(ITerminalNetworkAgent agent) {
        // Skips all regrouping while the game is clearing or loading.
        if (Global.isClearing || Global.isLoading) {
            return;
        }
        if (!m_groupByAgent.TryGetValue(agent, out var group)) {
            return;
        }
        // Made before it is known whether anything splits off, so it takes an id even when it ends
        // up destroyed.
        var newGroup = new TerminalNetworkGroup(agent.mask);

        RemoveAgentFromGroup(agent);
        var agents = group.GetAgents();
        // The index only advances when an agent stays, because moving one shrinks the list. Each
        // remaining agent is tested against the group's first member, and every agent that fails
        // goes into the same single new group.
        for (int cur = 0; cur < agents.Count; ) {
            var ag = agents[cur];
            if (!group.HasConnection(ag, ag.mask)) {
                RemoveAgentFromGroup(ag);
                AddAgentToGroup(ag, newGroup);
                continue;
            }
            cur++;
        }

        // A group left empty by the removal has no agents to test, so newGroup stays empty and is
        // destroyed here.
        if (newGroup.GetAgents().Count > 0) {
            Add(newGroup);
        } else {
            newGroup.Destroy();
        }
        TerminalNetworkAgentConnectedEvent?.Invoke(agent, false);
        DebugUpdate();
    }

    private static void Add(TerminalNetworkGroup group) {
        if (!m_groups.TryGetValue(group.mask, out var groups)) {
            groups = new List<TerminalNetworkGroup>();
            m_groups.Add(group.mask, groups);
        }

        groups.Add(group);
    }

    private static List<TerminalNetworkGroup> FindGroupsForAgent(ITerminalNetworkAgent agent) {
        var returnVariable = new List<TerminalNetworkGroup>();
        if (m_groups.TryGetValue(agent.mask, out var groups)) {
            for (int i = 0; i < groups.Count; ++i) {
                var group = groups[i];
                if (group.HasConnection(agent, agent.mask)) {
                    returnVariable.Add(group);
                }
            }
        }
        return returnVariable;
    }

    public static TerminalNetworkGroup FindGroupForAgent(ITerminalNetworkAgent agent) {
        var groups = FindGroupsForAgent(agent);
        return (groups.Count > 0) ? groups[0] : null;
    }

    /// <summary>
    /// Uses a path check rather than the stored mapping, and counts the members of the first
    /// connected group, including the agent itself if it belongs to it.
    /// </summary>
    public static bool CheckIfAgentNotAlone(ITerminalNetworkAgent agent) {
        var group = FindGroupForAgent(agent);
        return (group != null && group.GetAgents().Count > 1);
    }

    private static void AddAgentToGroup(ITerminalNetworkAgent agent, TerminalNetworkGroup group) {
        group.Add(agent);
        m_groupByAgent.Add(agent, group);
    }

    private static void RemoveAgentFromGroup(ITerminalNetworkAgent agent) {
        // Throws KeyNotFoundException for an agent that was never added.
        var group = m_groupByAgent[agent];
        group.Remove(agent);
        m_groupByAgent.Remove(agent);
        if (group.GetAgents().Count == 0) {
            m_groups[agent.mask].Remove(group);
            group.Destroy();
        }
    }

    /// <summary>
    /// Returns false when either agent is not registered; otherwise it compares group references.
    /// </summary>
    public static bool CheckIfObjectsInTheSameGroup(ITerminalNetworkAgent terminalNetworkAgent1, ITerminalNetworkAgent terminalNetworkAgent2) {
        if (!m_groupByAgent.TryGetValue(terminalNetworkAgent1, out var terminalNetworkGroup)) {
            return false;
        }
        if (!m_groupByAgent.TryGetValue(terminalNetworkAgent2, out var terminalNetworkGroup2)) {
            return false;
        }
        return terminalNetworkGroup == terminalNetworkGroup2;
    }

    public static bool CheckIfObjectsInTheSameGroup(GameObject gameObject1, GameObject gameObject2) {
        return true;
    }

    public static void Clear() {
        m_groups.Clear();
        m_groupByAgent.Clear();
        // Resetting to 0 makes the next group id 1.
        TerminalNetworkGroup.lastId = 0;
        TerminalNetworkGroup.groupById.Clear();
    }

    public static void ClearAll() {
        Clear();
        TerminalNetworkAgentConnectedEvent = null;
    }

    public static void ShowTerminalGroupsGizmos() {
        foreach (var type in m_groups) {
            foreach (var group in type.Value) {
                Gizmos.color = group.gizmoColor;
                foreach (var agent in group.GetAgents()) {
                    var meshObject = agent as IMeshObject;
                    if (meshObject != null) {
                        Gizmos.DrawMesh(meshObject.mesh);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Persisting the counter lets groups created after loading continue from the saved id instead
    /// of restarting from a lower value.
    /// </summary>
    public static void Save(SaveData saveData) {
        saveData.lastTerminalNetworkGroupId = TerminalNetworkGroup.lastId;
    }

    public static void Load(SaveData saveData) {
        TerminalNetworkGroup.lastId = saveData.lastTerminalNetworkGroupId;
    }

    private static Dictionary<PathNode.Mask, List<TerminalNetworkGroup>> m_groups = new Dictionary<PathNode.Mask, List<TerminalNetworkGroup>>();
    private static Dictionary<ITerminalNetworkAgent, TerminalNetworkGroup> m_groupByAgent = new Dictionary<ITerminalNetworkAgent, TerminalNetworkGroup>();
}
