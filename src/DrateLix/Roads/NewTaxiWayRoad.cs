/*
 * Builds the traffic-system taxiway for a taxiway road. Two reversible lanes share the centre line
 * in opposite directions, p0→p1 and p1→p0. Saved lane data is reused when present; otherwise the
 * new data is written to the entity for saving. The lanes are wrapped in a TaxiWay, named after
 * the road and added to the traffic system.
 */
using DrateLix.Builders;
using DrateLix.Structures;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using XNode;

namespace DrateLix.Roads
{
    public class NewTaxiWayRoad : TrafficRoadObject
    {
        public override void GenerateTrafficSystemObjects()
        {
            var trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;

            Lane lane1, lane2;

            // Index 0 is the p0→p1 lane and index 1 the reverse, matching the order written below.
            if (entity.laneDatas != null)
            {
                lane1 = new ReversibleLane(this.data.targetLine.p0, this.data.targetLine.p1, entity.laneDatas[0]);
                lane2 = new ReversibleLane(this.data.targetLine.p1, this.data.targetLine.p0, entity.laneDatas[1]);
            }
            else
            {
                lane1 = new ReversibleLane(this.data.targetLine.p0, this.data.targetLine.p1);
                lane2 = new ReversibleLane(this.data.targetLine.p1, this.data.targetLine.p0);

                entity.laneDatas = new Lane.LaneData[2];
                entity.laneDatas[0] = lane1.laneData;
                entity.laneDatas[1] = lane2.laneData;
            }

            this.m_tsRoad = new TaxiWay(entity.id, this.data.targetLine, lane1, lane2);
            this.m_tsRoad.name = this.name;

            trafficSystem.AddRoad(this.m_tsRoad, null);
        }

        public NewTaxiWayRoad(TrafficRoadObject.TrafficRoadObjectEntity entity, TrafficRoadContent content) : base(entity, content)
        {
        }
    }
}
