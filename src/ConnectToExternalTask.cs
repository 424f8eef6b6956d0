/*
 * Measures how many road-staff actors of the configured types are linked to the external supply
 * network. settings.info is split on commas into trimmed ids, and UpdateInfo counts the matching
 * agents and the ones ExternalRoadsLoader reports as connected. Activate seeds progress and the
 * goal from that count, and every later road-network connection event recounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using DrateLix.Utilities;
using static UnityEngine.Mathf;

public class ConnectToExternalTask : Task
{
    List<string> m_actorIds;

    public override void Activate()
    {
        // The ids are parsed before base.Activate so that UpdateInfo below has them; for example,
        // "a, b" becomes the ids a and b.
        m_actorIds = settings.info.Split(',').ToList().ConvertAll(x => x.Trim());
        base.Activate();
        
        var (current, total) = UpdateInfo(m_actorIds);
        progress = current;
        // Max keeps the goal at least 1 when no matching actors exist yet.
        ChangeGoal(Max(1, total));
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

    void ConnectedEvent(IRoadNetworkAgent agent, bool a)
    {
        var (current, total) = UpdateInfo(m_actorIds);
        ChangeGoal(current, Max(1, total));
    }

    (int, int) UpdateInfo(List<string> ids)
    {
        var connectedActors = 0;
        var actorsTotal = 0;

        var agents = RoadNetwork.agents;
        var extLoader = DependencyResolver.Get<ExternalRoadsLoader>();
        
        foreach (var agent in agents)
        {
            // Only agents carrying the RoadStaff bit are considered. The total counts every
            // matching actor, and the connected count is the subset linked to the supply network,
            // so 3 matching actors with 2 linked return (2, 3).
            if ((agent.roadNetworkMask & PathNode.Mask.RoadStaff) != 0)
            {
                var actorAgent = agent as IRoadNetworkActorAgent;
                if (actorAgent != null && ids.Contains(actorAgent.settingsId))
                {
                    ++actorsTotal;
                    if (extLoader.IsFacilityConnectedToSupplyNetwork(agent))
                    {
                        ++connectedActors;
                    }
                }
            }
        }

        return (connectedActors, actorsTotal);
    }
}
