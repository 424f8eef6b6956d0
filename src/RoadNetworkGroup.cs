/*
 * Holds one connected set of road agents that share a path mask. Each group gets a unique id from
 * a static counter and is indexed by it in groupById until OnDestroy. Add and Remove keep each
 * agent's groupId in step and raise events.
 */
using System;
using Pathfinding;
using UnityEngine;
using System.Collections.Generic;
using PathNode = Pathfinding.PathNode;

public class RoadNetworkGroup : DrateLix.Object {
    public static ulong lastId = 0;
    public static Dictionary<ulong, RoadNetworkGroup> groupById = new Dictionary<ulong, RoadNetworkGroup>();
    public PathNode.Mask mask;

    public Action<IRoadNetworkAgent> AddedAgentToRoadNetworkGroup;
    public Action<IRoadNetworkAgent> RemoveAgentToRoadNetworkGroup;
    public Action<RoadNetworkGroup> RoadNetworkGroupHasBeenDestroyed;

    /// <summary>
    /// Pre-increments lastId, so after a reset to 0 the first group gets id 1 and 0 can mean no
    /// group.
    /// </summary>
    public RoadNetworkGroup(PathNode.Mask mask) : this(++lastId, mask) { }

    public Color gizmoColor;
    public ulong id;
    private List<IRoadNetworkAgent> m_agents = new List<IRoadNetworkAgent>();

    public RoadNetworkGroup(ulong groupId, PathNode.Mask mask) {
        this.mask = mask;

        gizmoColor = new Color(
	        UnityEngine.Random.Range(0f, 1f),
	        UnityEngine.Random.Range(0f, 1f),
	        UnityEngine.Random.Range(0f, 1f));

        id = groupId;

        // Dictionary.Add throws on a repeated id, so lastId must never be set below an id still in
        // use.
        groupById.Add(id, this);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        groupById.Remove(id);
        m_agents.Clear();
        RoadNetworkGroupHasBeenDestroyed?.Invoke(this);
    }

    public List<IRoadNetworkAgent> GetAgents() { return m_agents; }

    public void Add(IRoadNetworkAgent agent) {
        m_agents.Add(agent);
        agent.groupId = id;

        AddedAgentToRoadNetworkGroup?.Invoke(agent);
    }

    public void Remove(IRoadNetworkAgent agent) {
        m_agents.Remove(agent);
        agent.groupId = 0;

        RemoveAgentToRoadNetworkGroup?.Invoke(agent);
    }

    /// <summary>
    /// An empty group accepts any agent. Otherwise the agent counts as connected when the Roads
    /// route links the first member's position to its position within the agent's search radius.
    /// </summary>
    public bool HasConnection(IRoadNetworkAgent agent, PathNode.Mask mask) {
	    if (m_agents.Count == 0) {
		    return true;
	    }
        var route = DrateLix.Utilities.DependencyResolver.Get<RoutesManager>().Get(Pathfinding.Route.Type.Roads);
        var pathInfo = Pathfinding.PathInfo.Create(m_agents[0].position, agent.position, false, mask);
        return Seeker.CheckConnectionBetweenPoints(route, pathInfo, agent.searchRadius);
    }
}
