/*
 * Builds the traffic-system road for a runway: two reversible lanes running in opposite directions
 * along the target line, wrapped in a RunWay and added to the shared traffic system.
 */
using DrateLix.Builders.Terminals;
using TrafficSystem;
using UnityEngine;
using DrateLix.Utilities;
using Pathfinding;

namespace DrateLix.Roads
{
    public class RunWayRoad : TrafficRoadObject
    {

        public override void GenerateTrafficSystemObjects()
        {
            var trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;
            Lane a, b;
            // Saved lane data is reused from slots 0 and 1; otherwise the fresh lanes' data is
            // stored there so PrepareToSave can overwrite both slots by index.
            if (entity.laneDatas != null)
            {
                a = new ReversibleLane(data.targetLine.p0, data.targetLine.p1, entity.laneDatas[0]);
                b = new ReversibleLane(data.targetLine.p1, data.targetLine.p0, entity.laneDatas[1]);
            }
            else
            {
                a = new ReversibleLane(data.targetLine.p0, data.targetLine.p1);
                b = new ReversibleLane(data.targetLine.p1, data.targetLine.p0);
                entity.laneDatas = new Lane.LaneData[2];
                entity.laneDatas[0] = a.laneData;
                entity.laneDatas[1] = b.laneData;
            }
            
            // The road takes the entity's id, so later lookups by id find it.
            m_tsRoad = new RunWay(entity.id, data.targetLine, a, b);
            m_tsRoad.name = name;
            trafficSystem.AddRoad(m_tsRoad);
        }
        public RunWayRoad(TrafficRoadObjectEntity entity, TrafficRoadContent content) : base(entity, content)
        {
        }
    }
}
