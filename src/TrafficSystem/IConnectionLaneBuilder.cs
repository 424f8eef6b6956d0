/*
 * Builds and refreshes the maneuver lane that joins two lanes at a junction, given its end points
 * and intersection point.
 */
using Vector3 = UnityEngine.Vector3;

namespace TrafficSystem
{
    public interface IConnectionLaneBuilder
    {
        ManeuverLane BuildConnectionLane(Lane lane1, Lane lane2, Vector3 p0, Vector3 p1, Vector3 intersectionPoint,
            Junction junction);

        void UpdateConnectionLane(Junction.LaneConnections laneConnections, Vector3 intersectionPoint3d);
    }
}
