using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Pathfinding;
using DrateLix.Utilities;
using UnityEngine;
using PathNode = Pathfinding.PathNode;

public static class RoadNetwork {
    [Serializable]
    public class AgentEntity : GlobalEntity {
        public ulong groupId;
    }

    public static Action<IRoadNetworkAgent, bool> RoadNetworkAgentConnectedEvent;

    public static void Register(IRoadNetworkAgent agent) {
        var groups = FindGroupsForAgent(agent);
        if (groups.Count == 0) {
            var group = new RoadNetworkGroup(agent.roadNetworkMask);
            groups.Add(group);
            Add(group);
        }

        if (groups.Count == 1) {
            var group = groups[0];
            AddAgentToGroup(agent, group);
        } else {
            var newGroup = new RoadNetworkGroup(agent.roadNetworkMask);
            for (int i = 0; i < groups.Count; ++i) {
                var group = groups[i];
                var groupAgents = group.GetAgents();
                for (int j = groupAgents.Count - 1; j >= 0; --j) {
                    var groupAgent = groupAgents[j];
                    RemoveAgentFromGroup(groupAgent);
                    AddAgentToGroup(groupAgent, newGroup);
                }
                m_groups[agent.roadNetworkMask].Remove(group);
                group.Destroy();
            }
            groups.Clear();
            groups.Add(newGroup);
            Add(newGroup);
            AddAgentToGroup(agent, newGroup);
        }
        RoadNetworkAgentConnectedEvent?.Invoke(agent, true);
    }

#if UNITY_EDITOR || APPLICATION_DEVELOPMENT
    public static IRoadNetworkAgent[] agents
    {
        get
        {
            var returnVariable = new IRoadNetworkActorAgent[m_groupByAgent.Count];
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
#endif

    public static void Unregister(IRoadNetworkAgent agent, bool processSplit = true) {
        if (Global.isClearing || Global.isLoading) {
            return;
        }
        if (!m_groupByAgent.TryGetValue(agent, out var group)) {
            return;
        }
        var newGroup = new RoadNetworkGroup(agent.roadNetworkMask);

        RemoveAgentFromGroup(agent);
        if (processSplit) {
            var agents = group.GetAgents();
            for (int cur = 0; cur < agents.Count; ) {
                var ag = agents[cur];
                if (!group.HasConnection(ag, ag.roadNetworkMask)) {
                    RemoveAgentFromGroup(ag);
                    AddAgentToGroup(ag, newGroup);
                    continue;
                }
                cur++;
            }

            if (newGroup.GetAgents().Count > 0) {
                Add(newGroup);
            } else {
                newGroup.Destroy();
            }
            RoadNetworkAgentConnectedEvent?.Invoke(agent, false);
        }
    }

    private static void Add(RoadNetworkGroup group) {
        if (!m_groups.TryGetValue(group.mask, out var groups)) {
            groups = new List<RoadNetworkGroup>();
            m_groups.Add(group.mask, groups);
        }

        groups.Add(group);
    }

    private static List<RoadNetworkGroup> FindGroupsForAgent(IRoadNetworkAgent agent) {
        var returnVariable = new List<RoadNetworkGroup>();
        if (m_groups.TryGetValue(agent.roadNetworkMask, out var groups)) {
            for (int i = 0; i < groups.Count; ++i) {
                var group = groups[i];
                if (group.HasConnection(agent, agent.roadNetworkMask)) {
                    returnVariable.Add(group);
                }
            }
        }
        return returnVariable;
    }

    public static RoadNetworkGroup FindGroupForAgent(IRoadNetworkAgent agent) {
        var groups = FindGroupsForAgent(agent);
        return (groups.Count > 0) ? groups[0] : null;
    }

    public static bool CheckIfAgentNotAlone(IRoadNetworkAgent agent) {
        var group = FindGroupForAgent(agent);
        return (group != null && group.GetAgents().Count > 1);
    }

    private static void AddAgentToGroup(IRoadNetworkAgent agent, RoadNetworkGroup group) {
        group.Add(agent);
        m_groupByAgent.Add(agent, group);
    }

    private static void RemoveAgentFromGroup(IRoadNetworkAgent agent) {
        var group = m_groupByAgent[agent];
        group.Remove(agent);
        m_groupByAgent.Remove(agent);
        if (group.GetAgents().Count == 0) {
            m_groups[agent.roadNetworkMask].Remove(group);
            group.Destroy();
        }
    }

    public static bool CheckIfObjectsInTheSameGroup(IRoadNetworkAgent roadNetworkActorAgent1, IRoadNetworkAgent roadNetworkActorAgent2) {
        if (!m_groupByAgent.TryGetValue(roadNetworkActorAgent1, out var roadNetworkGroup)) {
            return false;
        }
        if (!m_groupByAgent.TryGetValue(roadNetworkActorAgent2, out var roadNetworkGroup2)) {
            return false;
        }
        return roadNetworkGroup == roadNetworkGroup2;
    }

    public static bool CheckIfObjectsInTheSameGroup(GameObject gameObject1, GameObject gameObject2) {
        return true;
    }

    public static void Clear() {
        m_groups.Clear();
        m_groupByAgent.Clear();
        RoadNetworkGroup.lastId = 0;
        RoadNetworkGroup.groupById.Clear();
    }

    public static void ClearAll() {
        Clear();
        RoadNetworkAgentConnectedEvent = null;
    }

    public static void ShowRoadGroupsGizmos() {
        foreach (var type in m_groups) {
            foreach (var group in type.Value) {
                Gizmos.color = group.gizmoColor;
                foreach (var agent in group.GetAgents()) {
                    var meshObject = agent as DrateLix.Builders.IMeshObject;
                    if (meshObject != null) {
                        Gizmos.DrawMesh(meshObject.mesh);
                    }
                }
            }
        }
    }

    public static void Save(SaveData saveData) {
        saveData.lastRoadNetworkGroupId = RoadNetworkGroup.lastId;
    }

    public static void Load(SaveData saveData) {
        RoadNetworkGroup.lastId = saveData.lastRoadNetworkGroupId;
    }

    private static Dictionary<PathNode.Mask, List<RoadNetworkGroup>> m_groups = new Dictionary<PathNode.Mask, List<RoadNetworkGroup>>();
    private static Dictionary<IRoadNetworkAgent, RoadNetworkGroup> m_groupByAgent = new Dictionary<IRoadNetworkAgent, RoadNetworkGroup>();
}
