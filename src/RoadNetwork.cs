using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;

// RoadNetwork is a manager to help actors find roads.
// A GameObject with a component that implements IRoadNetworkAgent can connect,
// meaning two paths that were built in a line have a road path between them.
// So when an actor that calls RoadNetwork.Register is giving a destination, 
// it will ask the network if there is a road path that it can reach.

// When registering, the RoadNetworks finds other registered instances with the same target to check the connections.
// This gets all the connections to be mapped to each other.
public static class RoadNetwork
{
    /// <summary>
    /// Every registered agent appears once in m_groupByAgent, and its group is in the list under
    /// its own mask. Groups with different masks never merge.
    /// </summary>
    private static Dictionary<PathNode.Mask, List<RoadNetworkGroup>> m_groups = new Dictionary<PathNode.Mask, List<RoadNetworkGroup>>();
    
    // not sure how good or needed this lookup table is but it is an improvement on iterate throug grouppairs.
    private static Dictionary<IRoadNetworkAgent, RoadNetworkGroup> m_groupByAgent = new Dictionary<IRoadNetworkAgent, RoadNetworkGroup>();

    /// <summary>
    /// Raised with true after an agent joins a group, and with false after it is unregistered.
    /// </summary>
    public static Action<IRoadNetworkAgent, bool> RoadNetworkAgentConnectedEvent;

    // find all objects in the same group with the same PathTags.
    // for each object check for each object if there is a connection,
    // keep an index by path tags And target so we can easily combine separate groups if we register a new object that shares PathTags and Target.
    public static void Register(IRoadNetworkAgent agent)
    {
        // only find groups that have a connection, not groups where the agent just can get there by walking.
        // if we use walking to reach other groups it will cause massive performance issues.
        var groups = FindGroupsForAgent(agent);
        
        // first agent, create new group.
        if (groups.Count == 0)
        {
            // With no connected group, the agent starts its own group and then joins it through
            // the single-group branch below.
            var group = new RoadNetworkGroup(agent.roadNetworkMask);
            groups.Add(group);
            Add(group);
        }

        if (groups.Count == 1)
        {
            var group = groups[0];
            AddAgentToGroup(agent, group);
        }
        else
        {
            // More than one connected group means this agent bridges them, so all their agents
            // move into one new group. Every candidate came from the list under this mask, so the
            // merged group keeps the same mask.
            var mergedGroup = new RoadNetworkGroup(agent.roadNetworkMask);

            // merge all groups together, clean up old groups.
            for (var index = 0; index < groups.Count; index++)
            {
                var roadNetworkGroup = groups[index];
                var agents = roadNetworkGroup.GetAgents();
                var agentIx = agents.Count;
                // Walks backwards so removals keep the remaining indices valid if GetAgents
                // returns the group's live list.
                while (agentIx-- > 0)
                {
                    var roadNetworkAgent = agents[agentIx];
                    RemoveAgentFromGroup(roadNetworkAgent);
                    AddAgentToGroup(roadNetworkAgent, mergedGroup);
                }
                m_groups[agent.roadNetworkMask].Remove(roadNetworkGroup);
                roadNetworkGroup.Destroy();                
            }
            
            groups.Clear();
            
            // add the merged group.
            groups.Add(mergedGroup);
            Add(mergedGroup);
            
            // add the current agent to the mergedGroup.
            AddAgentToGroup(agent, mergedGroup);
        }

        RoadNetworkAgentConnectedEvent?.Invoke(agent, true);
    }

    /// <summary>
    /// Returns a fresh array of every registered agent, so changing the array does not touch the
    /// network.
    /// </summary>
    public static IRoadNetworkAgent[] agents
    {
        get
        {
            var agents = new IRoadNetworkAgent[m_groupByAgent.Count];
            var keyCollection = m_groupByAgent.Keys;
            keyCollection.CopyTo(agents, 0);
            return agents;
        }
    }

    private static void DebugUpdate()
    {
        foreach (var pair in m_groups)
        {
            foreach (var roadNetworkGroup in pair.Value)
            {
                Debug.Log($"mask : {pair.Key} groupId : {roadNetworkGroup.id} agents : {roadNetworkGroup.GetAgents().Count}");
            }
        }
    }

    /// <summary>
    /// During clearing or loading the maps are left as they are, so agents keep their groups.
    /// Unregistering an unknown agent does nothing and raises no event.
    /// </summary>
    public static void Unregister(IRoadNetworkAgent agent)
    {
        // no need to rebuild when we are loading or clearing, all needed info is here.
        if (Global.isClearing || Global.isLoading) return;

        var hadGroup = m_groupByAgent.TryGetValue(agent, out var group);

        if (!hadGroup)
        {
            return;
        }
        
        // first need to remove the connection for this gameobject.
        // after this, recheck the left over connections in the group.
        // if they might have a separated connection because this one connected them, 
        // check if they have a connection to another object in the group, otherwise move them to a new group.
        var newGroup = new RoadNetworkGroup(agent.roadNetworkMask);
        // If this agent was the last in its group, the group is destroyed here and the loop below
        // has nothing to check.
        RemoveAgentFromGroup(agent);
        
        var groupAgents = group.GetAgents();
        var index = 0;
        // index advances only for agents that keep a connection. A moved agent leaves groupAgents,
        // so the same index then holds the next agent, which relies on GetAgents returning the
        // live list.
        while (index < groupAgents.Count)
        {
            var otherAgent = groupAgents[index];
            // Every agent that lost its connection goes into the same new group.
            if (!group.HasConnection(otherAgent, otherAgent.roadNetworkMask))
            {
                RemoveAgentFromGroup(otherAgent);
                AddAgentToGroup(otherAgent, newGroup);
            }
            else
            {
                index++;
            }
        }

        // add the new group to the manager.
        if (newGroup.GetAgents().Count > 0)
        {
            // The new group is kept only when at least one agent moved into it.
            Add(newGroup);
        }
        else
        {
            newGroup.Destroy();
        }

        RoadNetworkAgentConnectedEvent?.Invoke(agent, false);
        
        DebugUpdate();
    }

    private static void Add(RoadNetworkGroup group)
    {
        if (!m_groups.TryGetValue(group.mask, out var groups))
        {
            groups = new List<RoadNetworkGroup>();
            m_groups.Add(group.mask, groups);
        }

        groups.Add(group);
    }

    /// <summary>
    /// Only groups under the agent's own mask are checked, and only through HasConnection. An empty
    /// list means no connected group.
    /// </summary>
    private static List<RoadNetworkGroup> FindGroupsForAgent(IRoadNetworkAgent agent)
    {
        var connectedGroups = new List<RoadNetworkGroup>();

        if (m_groups.TryGetValue(agent.roadNetworkMask, out var groups))
        {
            for (var ix = 0; ix < groups.Count; ix++)
            {
                var group = groups[ix];

                // only find groups that contain a connection.
                // it is not enough to be in the same group, that one could have been found by walking.
                if (group.HasConnection(agent, agent.roadNetworkMask))
                {
                    connectedGroups.Add(group);
                }
            }
        }

        return connectedGroups;
    }

    public static RoadNetworkGroup FindGroupForAgent(IRoadNetworkAgent agent)
    {
        var groups = FindGroupsForAgent(agent);
        return groups.Count <= 0 ? null : groups[0];
    }

    public static bool CheckIfAgentNotAlone(IRoadNetworkAgent agent)
    {
        var group = FindGroupForAgent(agent);

        // True only when the agent's group holds at least one other agent.
        return group != null && group.GetAgents().Count > 1;
    }

    /// <summary>
    /// Dictionary.Add throws if the agent already has a group, so an agent must be removed before
    /// it is added again.
    /// </summary>
    private static void AddAgentToGroup(IRoadNetworkAgent agent, RoadNetworkGroup group)
    {
        group.Add(agent);
        m_groupByAgent.Add(agent, group);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unregistered agent. A group emptied here is dropped from
    /// m_groups and destroyed.
    /// </summary>
    private static void RemoveAgentFromGroup(IRoadNetworkAgent agent)
    {
        var group = m_groupByAgent[agent];
        group.Remove(agent);
        m_groupByAgent.Remove(agent);
        if (group.GetAgents().Count == 0)
        {
            m_groups[agent.roadNetworkMask].Remove(group);
            group.Destroy();
        }
    }

    public static bool CheckIfObjectsInTheSameGroup(IRoadNetworkAgent roadNetworkAgent1, IRoadNetworkAgent roadNetworkAgent2)
    {
        // Returns false when either agent is unregistered.
        if (!m_groupByAgent.TryGetValue(roadNetworkAgent1, out var group1)) return false;
        if (!m_groupByAgent.TryGetValue(roadNetworkAgent2, out var group2)) return false;
        
        return group1 == group2;
    }

    public static bool CheckIfObjectsInTheSameGroup(GameObject gameObject1, GameObject gameObject2)
    {
        // Both objects need an IRoadNetworkAgent in their hierarchy, because a null agent would
        // make the dictionary lookup throw.
        var agent1 = gameObject1.GetComponentInChildren<IRoadNetworkAgent>();
        var agent2 = gameObject2.GetComponentInChildren<IRoadNetworkAgent>();

        return CheckIfObjectsInTheSameGroup(agent1, agent2);
    }

    public static void Clear()
    {
        m_groups.Clear();
        m_groupByAgent.Clear();

        // Group ids restart from 0 after clearing.
        RoadNetworkGroup.lastId = 0;
        RoadNetworkGroup.groupById.Clear();
    }
    
    public static void ClearAll()
    {
        Clear();
        // ClearAll also drops every subscriber of the connection event.
        RoadNetworkAgentConnectedEvent = null;
    }

    public static void ShowRoadGroupsGizmos()
    {
        foreach (var pair in m_groups)
        {
            foreach (var group in pair.Value)
            {
                // Gizmos draw only from a gizmo callback such as OnDrawGizmos. Only agents that
                // are IMeshObject are shown.
                Gizmos.color = group.gizmoColor;
                foreach (var roadNetworkAgent in group.GetAgents())
                {
                    if (roadNetworkAgent is DrateLix.Builders.IMeshObject mo)
                    {
                        if (mo != null)
                            Gizmos.DrawMesh(mo.mesh);
                    }
                }
            }
        }
    }

    [Serializable]
    public class AgentEntity : GlobalEntity
    {
        public ulong groupId;
    }

    public static void Save(SaveData saveData)
    {
        // The group id counter is persisted so ids created after a load continue from the saved
        // value.
        saveData.lastRoadNetworkGroupId = RoadNetworkGroup.lastId;
    }

    public static void Load(SaveData saveData)
    {
        RoadNetworkGroup.lastId = saveData.lastRoadNetworkGroupId;
    }
}
