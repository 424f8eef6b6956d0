/*
 * Builds and refreshes junction connection lanes. Building wraps both lanes, both endpoints, the
 * junction and the intersection point in a new ManeuverLane. Updating only moves the existing
 * lane's endpoints and ignores the intersection point passed in.
 */
using UnityEngine;

namespace TrafficSystem
{
    public class DefaultConnectionLaneBuilder : IConnectionLaneBuilder
    {
        public ManeuverLane BuildConnectionLane(Lane lane1, Lane lane2, Vector3 p0, Vector3 p1, Vector3 intersectionPoint, Junction junction)
        {
            return new ManeuverLane(lane1, lane2, p0, p1, junction, intersectionPoint);
        }

        public void UpdateConnectionLane(Junction.LaneConnections laneConnections, Vector3 intersectionPoint3d)
        {
            laneConnections.connectionLane.UpdatePoints(laneConnections.p0, laneConnections.p1);
        }
    }
}
