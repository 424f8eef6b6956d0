/*
 * Holds one set of terminal agents linked by passenger paths. A static counter issues unique ids,
 * and groupById indexes live groups until OnDestroy removes them. Add and Remove set each agent's
 * groupId to this id or to 0 and raise their events.
 */
using System;
using Pathfinding;
using UnityEngine;
using System.Collections.Generic;
using PathNode = Pathfinding.PathNode;

public class TerminalNetworkGroup : DrateLix.Object {
    public static ulong lastId = 0;
    public static Dictionary<ulong, TerminalNetworkGroup> groupById = new Dictionary<ulong, TerminalNetworkGroup>();
    public PathNode.Mask mask;

    public Action<ITerminalNetworkAgent> AddedAgentToTerminalNetworkGroup;
    public Action<ITerminalNetworkAgent> RemoveAgentToTerminalNetworkGroup;
    public Action<TerminalNetworkGroup> TerminalNetworkGroupHasBeenDestroyed;

    /// <summary>
    /// Pre-increments lastId, so the first group after a reset gets id 1.
    /// </summary>
    public TerminalNetworkGroup(PathNode.Mask mask) : this(++lastId, mask) { }

    public Color gizmoColor;
    public ulong id;
    private List<ITerminalNetworkAgent> m_agents = new List<ITerminalNetworkAgent>();

    public TerminalNetworkGroup(ulong groupId, PathNode.Mask mask) {
        this.mask = mask;

        gizmoColor = new Color(
	        UnityEngine.Random.Range(0f, 1f),
	        UnityEngine.Random.Range(0f, 1f),
	        UnityEngine.Random.Range(0f, 1f));

        id = groupId;

        groupById.Add(id, this);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        groupById.Remove(id);
        m_agents.Clear();
        TerminalNetworkGroupHasBeenDestroyed?.Invoke(this);
    }

    public List<ITerminalNetworkAgent> GetAgents() { return m_agents; }

    public void Add(ITerminalNetworkAgent agent) {
        m_agents.Add(agent);
        agent.groupId = id;

        AddedAgentToTerminalNetworkGroup?.Invoke(agent);
    }

    public void Remove(ITerminalNetworkAgent agent) {
        m_agents.Remove(agent);
        agent.groupId = 0;

        RemoveAgentToTerminalNetworkGroup?.Invoke(agent);
    }

    /// <summary>
    /// An empty group accepts any agent. Otherwise it asks the Human route for a path from the
    /// first member to the agent, always using the Passenger mask whatever mask is passed, and
    /// counts the agent as connected when a non-empty path comes back.
    /// </summary>
    public bool HasConnection(ITerminalNetworkAgent agent, PathNode.Mask mask) {
        if (m_agents.Count == 0) {
	        return true;
        }
        var route = DrateLix.Utilities.DependencyResolver.Get<RoutesManager>().Get(Pathfinding.Route.Type.Human) as Pathfinding.RouteHumans;
        
        var path = route.GetPath(
	        Pathfinding.PathInfo.Create(m_agents[0].position, agent.position, true, PathNode.Mask.Passenger),
	        Seeker.Create());
        return path != null && path.Count > 0;
    }
}
