/*
 * Holds two road-network tasks. ConnectToRoadNetworkTask2 recounts road-staff actors whose ids
 * appear in the comma-separated settings.info, both on activation and on every connection event,
 * grouping them by network group. ConnectToRoadNetworkTask adds one for each connection event of
 * an actor whose id equals settings.info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using DrateLix.Utilities;
using static UnityEngine.Mathf;

public class ConnectToRoadNetworkTask2 : Task
{
    List<string> m_actorIds;

    public override void Activate()
    {
        m_actorIds = settings.info.Split(',').ToList().ConvertAll(x => x.Trim());
        base.Activate();
        
        var (current, total) = UpdateInfo(m_actorIds);
        ChangeGoal(current, Max(1, total));
    }

    protected override float GetUpdatedProgress()
    {
        return 0f;
    }

    protected override void Subscribe()
    {
        m_actorIds = settings.info.Split(',').ToList().ConvertAll(x => x.Trim());
        RoadNetwork.RoadNetworkAgentConnectedEvent += ConnectedEvent;
    }

    protected override void Unsubscribe() => RoadNetwork.RoadNetworkAgentConnectedEvent -= ConnectedEvent;

    void ConnectedEvent(IRoadNetworkAgent agent, bool connected)
    {
        var (current, total) = UpdateInfo(m_actorIds);
        ChangeGoal(current, Max(1, total));
    }

    (int, int) UpdateInfo(List<string> ids)
    {
        var connectedActors = 0;

        var agents = RoadNetwork.agents;
        // Each listed id starts in remainedIds and is removed once a matching actor is found, so
        // every listed id with no placed actor still adds one to the goal.
        var remainedIds = new HashSet<string>(m_actorIds);
        var actorsPerGroup = new Dictionary<ulong, int>();

        foreach (var agent in agents)
        {
            if ((agent.roadNetworkMask & PathNode.Mask.RoadStaff) != 0)
            {
                var actorAgent = agent as IRoadNetworkActorAgent;
                if (actorAgent != null && ids.Contains(actorAgent.settingsId))
                {
                    remainedIds.Remove(actorAgent.settingsId);
                    ++connectedActors;
                    int actors = 0;
                    // TryGetValue leaves actors at 0 for a group not seen before, so the first
                    // actor in a group stores 1.
                    actorsPerGroup.TryGetValue(agent.groupId, out actors);
                    actorsPerGroup[agent.groupId] = ++actors;
                }
            }
        }

        var maxActorsInAGroup = actorsPerGroup.Count == 0 ? 0 : actorsPerGroup.Values.Max();
        
        // Progress is the largest group's size. For example, ids a,b,c with actors a and b in
        // group 1, another a in group 2, and no c give (2, 3 + 1) = (2, 4).
        return (maxActorsInAGroup, connectedActors + remainedIds.Count);
    }
}


public class ConnectToRoadNetworkTask : Task
{
    protected override float GetUpdatedProgress()
    {
        return 0f;
    }
    
    protected override void Subscribe() => RoadNetwork.RoadNetworkAgentConnectedEvent += ConnectedEvent;

    void ConnectedEvent(IRoadNetworkAgent agent, bool connected)
    {
        // Only events with connected true count, so the same actor connecting again adds again.
        if (agent is IRoadNetworkActorAgent actor && actor.settingsId == settings.info && connected)
        {
            progress++;
        }
    }

    protected override void Unsubscribe() => RoadNetwork.RoadNetworkAgentConnectedEvent -= ConnectedEvent;
}
