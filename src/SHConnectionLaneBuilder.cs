/*
 * Builds and reshapes the curve that joins one lane to another across a junction.
 * BuildConnectionLane makes a new ManeuverLane whose two control points sit the same fraction t of
 * the way from each end point toward the intersection point, with t taken from the two lanes'
 * lines. UpdateConnectionLane refreshes the lane spans first. It then redoes the same t-based
 * placement when a curve already exists and the lanes intersect. Otherwise it offsets the control
 * points for a turn-around, or passes only the end points.
 */
using TrafficSystem;
using UnityEngine;
using DrateLix.Builders;
using Geometry;

public class SHConnectionLaneBuilder : IConnectionLaneBuilder {
    public ManeuverLane BuildConnectionLane(Lane lane1, Lane lane2, Vector3 p0, Vector3 p1, Vector3 intersectionPoint, Junction junction) {
        // When destination is 0, a line is built from startPoint along GetLaneDirection(0f) rather
        // than taken from GetLine.
        var line1 = lane1.destination != 0 ? lane1.GetLine() : new Line(lane1.startPoint, lane1.startPoint + lane1.GetLaneDirection(0f));
        var line2 = lane2.destination != 0 ? lane2.GetLine() : new Line(lane2.startPoint, lane2.startPoint + lane2.GetLaneDirection(0f));

        // line1 is reversed before t is taken.
        var t = LineDataHelper.GetTForLines(line1.Inverse(), line2);

        // Both control points use the same t, e.g. t = 0.5 puts c0 midway between p0 and
        // intersectionPoint, and c1 midway between p1 and intersectionPoint.
        var c0 = Vector3.Lerp(p0, intersectionPoint, t);
        var c1 = Vector3.Lerp(p1, intersectionPoint, t);

        return new ManeuverLane(lane1, lane2, p0, p1, junction, c0, c1);
    }

    public void UpdateConnectionLane(Junction.LaneConnections laneConnections, Vector3 intersectionPoint3d) {

        // Spans are refreshed before maneuverStart and maneuverEnd are read below.
        laneConnections.UpdateLaneSpans();

        // Needs both an existing curve and intersecting lanes, otherwise the turn-around or
        // end-point-only update runs.
        if (laneConnections.connectionLane.bezierCurves != null && laneConnections.lanesRelation == LineRelation.Intersects) {

            var lane1 = laneConnections.lane1;
            var lane2 = laneConnections.lane2;
            var line1 = lane1.destination != 0 ? lane1.GetLine() : new Line(lane1.startPoint, lane1.startPoint + lane1.GetLaneDirection(0f));
            var line2 = lane2.destination != 0 ? lane2.GetLine() : new Line(lane2.startPoint, lane2.startPoint + lane2.GetLaneDirection(0f));
            var t = LineDataHelper.GetTForLines(line1.Inverse(), line2);

            var c0 = Vector3.Lerp(laneConnections.maneuverStart, intersectionPoint3d, t);
            var c1 = Vector3.Lerp(laneConnections.maneuverEnd, intersectionPoint3d, t);

            laneConnections.connectionLane.UpdatePoints(laneConnections.maneuverStart, laneConnections.maneuverEnd, c0, c1);
        }
        else {
            if (laneConnections.isTurnAround) {
                var delta = Vector3.zero;
                var normal = Vector3.zero;

                if (laneConnections.p0 != laneConnections.p1) {
                    // With distinct p0 and p1, both control points shift by the same ground-plane
                    // normal of p0 - p1 divided by 1.5, and normal stays zero.
                    delta = ((laneConnections.p0 - laneConnections.p1).v2Fromv3().NormalForVector(false).v3Fromv2(0f) / 1.5f);
                } else {
                    var currentRoadSize = 1f;

                    var t = laneConnections.junction;

                    // A junction override of the turn-around width wins over lane1's road size.
                    if (t.turnAroundWidth != null && t.turnAroundWidth.IsOverrided) {
                        currentRoadSize = t.turnAroundWidth.overridedValue;
                    }
                    else {
                        currentRoadSize = laneConnections.lane1.road.roadSize;
                    }

                    // E.g. a road size of 3 moves both control points 2 times lane1.direction
                    // forward.
                    delta = (laneConnections.lane1.direction * currentRoadSize / 1.5f);
                    // The side offset is subtracted at the start and added at the end, spreading
                    // the control points apart.
                    normal = (laneConnections.lane1.direction.v2Fromv3().NormalForVector(true).v3Fromv2(0f) * currentRoadSize);
                }
                laneConnections.connectionLane.UpdatePoints(laneConnections.maneuverStart, laneConnections.maneuverEnd, laneConnections.maneuverStart + delta - normal, laneConnections.maneuverEnd + delta + normal);
            } else {
                laneConnections.connectionLane.UpdatePoints(laneConnections.maneuverStart, laneConnections.maneuverEnd);
            }
        }
    }
}
