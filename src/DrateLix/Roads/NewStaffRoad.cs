/*
 * Builds the traffic-system road for a staff road. Two lanes are offset a quarter of minSize to
 * each side of the centre line, running in opposite directions. Saved lane data is reused when the
 * entity has it; otherwise the new lanes' data is stored on the entity so it is saved. The
 * resulting Road uses the entity id and the centre line, takes minSize as its road size, and is
 * added to the traffic system.
 */
using DrateLix.Builders;
using DrateLix.Structures;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using XNode;

namespace DrateLix.Roads
{
    public class NewStaffRoad : TrafficRoadObject
    {
        public override void GenerateTrafficSystemObjects()
        {
            int i = 0;

            var trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;
            var dir = i != 0 ? -1 : 1;

            var l1 = this.data.GetLine(this.data.minSize / 4, 90f * dir, Vector3.zero);
            var l2 = this.data.GetLine(this.data.minSize / 4, -90f * dir, Vector3.zero);

            Lane lane1, lane2;

            // Saved lane data must hold at least two entries, in lane1, lane2 order.
            if (entity.laneDatas != null)
            {
                // lane1 runs p1→p0 on the +90° offset line and lane2 runs p0→p1 on the -90° line,
                // which gives opposite directions.
                lane1 = new Lane(l1.p1, l1.p0, entity.laneDatas[0]);
                lane2 = new Lane(l2.p0, l2.p1, entity.laneDatas[1]);
            }
            else
            {
                lane1 = new Lane(l1.p1, l1.p0);
                lane2 = new Lane(l2.p0, l2.p1);

                entity.laneDatas = new Lane.LaneData[2];
                entity.laneDatas[0] = lane1.laneData;
                entity.laneDatas[1] = lane2.laneData;
            }

            this.m_tsRoad = new Road(entity.id, 0b100, this.data.targetLine, lane1, lane2);

            this.m_tsRoad.roadSize = this.data.minSize;
            this.m_tsRoad.name = this.name;

            trafficSystem.AddRoad(this.m_tsRoad, null);
        }

        public NewStaffRoad(TrafficRoadObject.TrafficRoadObjectEntity entity, TrafficRoadContent content) : base(entity, content)
        {
        }
    }
}
