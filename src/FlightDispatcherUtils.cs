/*
 * Builds airliner taxi trips over the traffic-system route network, from a runway touchdown point
 * to a parking and from a parking to a runway departure point. It also has helpers to capture or
 * release a trip's lanes and to check whether an airplane type can be received. Paths come from
 * TrafficSystemManagerSystem.FindPath with a Seeker, and the resulting connection lists become
 * lane arrays wrapped in a Trip. GetTripToParking also rebuilds routes that leave a runway through
 * an exit and come back onto the same road, and logs each route it builds to the shared
 * tripsDebugger.
 */
using Pathfinding;
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Settings;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using DrateLix.Structures;
using DrateLix.Airliners;
using DrateLix.Game.Actions;

public static class FlightDispatcherUtils
{
    /// <summary>
    /// Returns false when no traffic-system route is registered; otherwise asks the Seeker whether
    /// the two points are connected for airliners within maxRouteLength.
    /// </summary>
    public static bool CheckConnectionWithAirlinersParking(Vector3 from, Vector3 to,
        float maxRouteLength = 2f)
    {
        var trafficRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.TrafficSystem);

        var pathInfo = PathInfo.Create(from, to, false, PathNode.Mask.Airliners);
        return trafficRoute != null && Seeker.CheckConnectionBetweenPoints(trafficRoute, pathInfo, maxRouteLength);
    }


    /// <summary>
    /// Shared by all callers; GetTripToParking adds the original route and each detour it builds
    /// here, with a description.
    /// </summary>
    public static TripsDebugger tripsDebugger = new TripsDebugger(20);

    /// <summary>
    /// Captures the route for the agent, then marks it as used; UnblockPath releases the captured
    /// lanes and frees the route again.
    /// </summary>
    public static void BlockPath(Trip trip, ulong blocker, TrafficAgent ta)
    {
        trip.CaptureRoute(true, ta);
        trip.RouteIsUsed();
    }

    /// <summary>
    /// Captures only the next piece of the route as if the trip were at its start, then counts the
    /// lanes before the runway exit lane as already captured.
    /// </summary>
    public static void CapturePathForArrivingAirliner(Trip trip, Lane runwayExitLane, ulong blocker, TrafficAgent ta)
    {
        trip.RouteIsUsed();

        // Counts the lanes ahead of the exit lane, less one: with the exit lane at route index 5
        // the count is 4, and with no exit lane it is 0.
        var capturedLanesCount = runwayExitLane == null ? 0 : Array.IndexOf(trip.route, runwayExitLane) - 1;
        var routeProgress = trip.tripData.routeProgress;

        // routeProgress is zeroed so that CaptureNextPiece works from the route start, then
        // restored so the trip's real progress is unchanged.
        trip.tripData.routeProgress = 0;
        trip.CaptureNextPiece(ta);
        trip.tripData.routeProgress = routeProgress;

        trip.tripData.capturedLanesCount += capturedLanesCount;
    }

    public static void UnblockPath(Trip trip, ulong blocker, TrafficAgent ta)
    {
        trip.ReleaseCapturedLanes(ta);
        trip.FreeRoute();
    }
    
    /// <summary>
    /// At the junction at the end of the landing lane, searches from each non-runway lane leaving
    /// it to the parking's inbound taxiway, and keeps the shortest path whose lanes are available.
    /// The chosen list is prefixed with the landing lane, the maneuver lane and the lane after the
    /// runway. The result is null if there is no junction or no available path.
    /// </summary>
    private static List<PathPoint.Connection> GetShortestTripFromNextJunction(Route route,Lane landingLane,AirlinerParking parking)
    {
        List<PathPoint.Connection> cnlistSelected = null;
        var junction = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem
            .GetJunctionAtPoint(landingLane.originalEndPoint);
        float minDist = float.MaxValue;
        if (junction != null)
        {
            // Finding all junction sqares that are pointing to associated runway and looking for shorter routes from there
            for (int i = 0; i < junction.laneConnections.Count; i++)
            {
                Junction.LaneConnections laneConnection = junction.laneConnections[i];
                if (laneConnection.lane1 == landingLane)
                {
                    if (laneConnection.lane2.road.GetType() != typeof(RunWay))
                    {
                        var laneAfterRW = laneConnection.lane2;

                        var pathInfo2 = TrafficRoute.TrafficPathInfo.Create(Vector3.Lerp(laneAfterRW.startPoint,laneAfterRW.endPoint,.5f), parking.transform.position, false,
                            PathNode.Mask.Airliners,
                            laneAfterRW, parking.inBoundTaxiWay.road.lanes[0]);
                        Seeker seeker = Seeker.Create();
                        var cnlist = TrafficSystemManagerSystem
                            .FindPath(seeker, route, pathInfo2);
                        seeker.Release();
                        if (cnlist != null)
                        {
                            float currentLength = Trip.Utils.GetTripLength(cnlist);
                            // With >=, a later connection wins a tie; lengths are measured before
                            // the three leading lanes are inserted.
                            if(minDist >= currentLength)
                            {
                                if (Trip.Utils.IsAvailable(cnlist))
                                {
                                    DependencyResolver.Get<TrafficSystemManagerSystem>().highlightedLane = laneAfterRW;
                                    cnlistSelected = cnlist;
                                    minDist = currentLength;
                                    cnlistSelected.Insert(0, new PathPoint.Connection(null, laneAfterRW, ConnectionType.Lane));
                                    cnlistSelected.Insert(0, new PathPoint.Connection(null, (Lane)laneConnection.connectionLane, ConnectionType.Maneuver));
                                    cnlistSelected.Insert(0, new PathPoint.Connection(null, laneConnection.lane1, ConnectionType.Lane));
                                }
                            }
                        }
                    }
                }
            }
        }
        return cnlistSelected;
    }

    /// <summary>
    /// Returns false when the route passes a runway exit lane and later a runway entry lane on the
    /// same road as the last exit seen, and reports both indices. For example, an exit at 4 and a
    /// same-road entry at 6 give false, 4 and 6. On true the entry index stays -1, though an exit
    /// index may be set.
    /// </summary>
    private static bool IsTripRouteValid(List<PathPoint.Connection> tripRoute, out int runwayExitLaneIndex,
        out int runwayEntryLaneIndex)
    {
        runwayExitLaneIndex = -1;
        runwayEntryLaneIndex = -1;
        for (int i = 0; i < tripRoute.Count; i++)
        {
            var currentLane = tripRoute[i].connectionLane;
            if (currentLane.name == DrateLix.Roads.RunwayExit.RunwayExitLaneName)
            {
                runwayExitLaneIndex = i;
            }
            else if (currentLane.name == DrateLix.Roads.RunwayExit.RunwayEntryLaneName && runwayExitLaneIndex != -1 &&
                     tripRoute[runwayExitLaneIndex].connectionLane.road.id == currentLane.road.id)
            {
                runwayEntryLaneIndex = i;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the trip from the point where the airliner is ready to taxi after landing to the
    /// parking. If the found route exits and re-enters the runway, it keeps the lanes before the
    /// exit and turns back onto the runway at the next junction. It then searches on to
    /// runwayExitLane and repeats until the route is valid, and finally appends the rest of the
    /// original route.
    /// </summary>
    public static TripInfo GetTripToParking(IRunway runway, Settings.AirplaneSettings.AirplaneType airplaneType,
        AirlinerParking parking,Airliner airliner)
    {
        
        // getting lading point
        Vector3 landingStartPoint = runway.GetLandingStartPoint(1000);
        // Points from the runway touchdown point toward the landing start point, flattened to the
        // ground plane. Lane directions are later matched against it within a squared tolerance of
        // 0.0001.
        Vector3 flatLandingDirection = (landingStartPoint - runway.touchDownPoint).normalized;
        flatLandingDirection.y = 0;
        var markerOrientation = Quaternion.LookRotation(flatLandingDirection, Vector3.up);

        // Moves to where the airplane is ready to taxi, then shifts by the airliner's touchdown
        // offset rotated to the landing heading and by its agent's rotation offset.
        Vector3 touchDownPoint = ActionLanding.ReadyForTaxiPoint(landingStartPoint, runway.touchDownPoint, airplaneType);
        touchDownPoint -= (markerOrientation * airliner.touchDownPoint +
                                    flatLandingDirection * airliner.GetComponent<VehicleAgentProxy>().rotationOffset);
        var trafficRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.TrafficSystem);


        var tsmd = DependencyResolver.Get<TrafficSystemManagerSystem>();

        RunWay runWayRoad = null;
        float minDist = float.MaxValue;
        Lane landingLane = null;
        // If a runway road contains the point but none of its lanes do, the junction at the nearer
        // base-line end is searched for a runway-to-runway connection lane in the landing
        // direction. Unless such a lane is found, the road's 2D distance is tracked to find the
        // nearest road.
        tsmd.trafficSystem.GetTrafficAgentsParentByType<RunWay>(rwr =>
        {
            if (rwr.ContainsPoint(touchDownPoint))
            {
                Vector3 baseLinePoint = rwr.roadBaseLine.p0;
                if ((rwr.roadBaseLine.p0 - touchDownPoint).sqrMagnitude > (rwr.roadBaseLine.p1 - touchDownPoint).sqrMagnitude)
                {
                    baseLinePoint = rwr.roadBaseLine.p1;
                }
                var landingPointOnLaneFound = false;
                foreach (var lane in rwr.lanes)
                {
                    if (lane.IsPointOnLane(touchDownPoint))
                    {
                        landingPointOnLaneFound = true;
                        break;
                    }
                }
                if (!landingPointOnLaneFound)
                {
                    var junction = tsmd.trafficSystem.GetJunctionAtPoint(baseLinePoint);
                    if (junction != null)
                    foreach (var cp in junction.laneConnections)
                    {
                        if ( (cp.lane1.road == rwr && cp.lane2.road is RunWay) ||
                             (cp.lane2.road == rwr && cp.lane1.road is RunWay))
                        {
                            if ((cp.connectionLane.direction - flatLandingDirection).sqrMagnitude < .0001f)
                            {
                                landingLane = cp.connectionLane;
                                // Leaves this road's callback at once, so the road takes no part
                                // in the nearest-road fallback.
                                return false;
                            }
                        }
                    }
                }
            }

            Vector2 closest;
            if (Geometry.Utils.GetClosestPointOnLineSegment(rwr.roadBaseLine.p0.ToV2(), rwr.roadBaseLine.p1.ToV2(), touchDownPoint.ToV2(), out closest))
            {
                var cdist = (touchDownPoint.ToV2() - closest).sqrMagnitude;
                if (minDist >= cdist)
                {
                    runWayRoad = rwr;
                    minDist = cdist;
                }
            }

            return false;
        });

        // seems like we didn't get satusfied, let us crutch it
        if (runWayRoad != null && landingLane == null)
        {
            // Falls back to a lane of the nearest road that runs in the landing direction;
            // landingLane stays null if none matches.
            for (int i = 0; i < runWayRoad.lanes.Count; i++)
            {
                if ((runWayRoad.lanes[i].direction - flatLandingDirection).sqrMagnitude < .0001f)
                {
                    landingLane = runWayRoad.lanes[i];
                    break;
                }
            }
        }

        // buidlig route to parking
        List<PathPoint.Connection> tripRoute = null;
        
        // The path is pinned to start on the landing lane and to end on the first lane of the
        // parking's inbound taxiway.
        var pathInfo = TrafficRoute.TrafficPathInfo.Create(touchDownPoint, parking.transform.position, false, PathNode.Mask.Airliners,
            landingLane, parking.inBoundTaxiWay.road.lanes[0]);
        
        var seeker = Seeker.Create();
        if (tripRoute == null)
        {
            tripRoute = TrafficSystemManagerSystem.FindPath(seeker, trafficRoute, pathInfo);
        }

        
        if (tripRoute == null)
        {
            return new TripInfo(pathInfo, null);
        }
        else
        {
            int exitLaneIndex = -1;
            Lane runwayExitLane = null;

            var lanes = new List<Lane>();

            // finalRoutePath keeps the first route found; runwayExitLane and the tail appended on
            // success come from it, while tripRoute is replaced by each detour.
            var finalRoutePath = tripRoute;
            
            tripsDebugger.AddTripWithDescription(tsmd.BuildTrip(pathInfo,tripRoute),"original route");
            int routeNumber = 1;
            while (true)
            {
                int exitBouncingIndex = -1;
                int entryBouncingIndex = -1;
                var is_success = IsTripRouteValid(tripRoute,out exitBouncingIndex,out entryBouncingIndex);
                // Only the first failing check sets runwayExitLane, to the lane two places after
                // the re-entry lane in the original route; for example, an entry at 6 makes
                // exitLaneIndex 8.
                if (runwayExitLane == null && !is_success)
                {
                    exitLaneIndex = entryBouncingIndex + 2;
                    runwayExitLane = finalRoutePath[exitLaneIndex].connectionLane;
                }
                // A valid route is copied whole. Otherwise copying stops before the lane that
                // precedes the exit: an exit index of 4 copies indices 0 to 2.
                var routeEnd = is_success ? tripRoute.Count : exitBouncingIndex - 1 /*TaxiWay before exit*/;
                for (int r = 0; r < routeEnd; r++)
                {
                    lanes.Add(tripRoute[r].connectionLane);
                }

                if (is_success)
                {
                    if (runwayExitLane == null) break;
                    // If the lanes already end on runwayExitLane, the index is advanced so that
                    // lane is not added twice before the original tail is appended.
                    if (runwayExitLane == lanes[lanes.Count-1]) exitLaneIndex ++;
                    //at this point we going to add exit points with exit junction
                    for (int r = exitLaneIndex; r < finalRoutePath.Count; r ++)
                    {
                        lanes.Add(finalRoutePath[r].connectionLane);
                    }

                    break;
                }

                // The detour turns at the junction at the end of the last kept lane, onto the
                // first connection whose outgoing lane lies on a runway road.
                Lane bounceInLane = lanes[lanes.Count-1];
                Lane bounceOutLane = null; 
                Junction junction = tsmd.trafficSystem.GetJunctionAtPoint(bounceInLane.originalEndPoint);
                
                if (junction == null) break; // something is very wrong - we have to break

                Junction.LaneConnections bounceConnection = null;
                for (int j = 0; j < junction.laneConnections.Count; j++)
                {
                    Junction.LaneConnections laneConnection = junction.laneConnections[j];
                    if (laneConnection.lane1 == bounceInLane)
                    {
                        if (laneConnection.lane2.road.GetType() == typeof(RunWay))
                        {
						    // sometimes we have lanes going out of the runway
						    // I case of such twisted lane picking right one.
                            bounceConnection = laneConnection;
                            bounceOutLane = laneConnection.lane2; 
                            break;
                        }
                    }
                }

                if (bounceOutLane == null) break; // Same shit
                // Searches from that runway lane to the start of runwayExitLane. The maneuver lane
                // and the runway lane are appended now, and the new route is checked again on the
                // next pass.
                var bouncePathInfo = TrafficRoute.TrafficPathInfo.Create(bounceOutLane.startPoint,runwayExitLane.startPoint, false, PathNode.Mask.Airliners,
                    bounceOutLane , runwayExitLane);
                tripRoute = TrafficSystemManagerSystem.FindPath(seeker, trafficRoute, bouncePathInfo);

                if (tripRoute == null) break;
                tripsDebugger.AddTripWithDescription(tsmd.BuildTrip(bouncePathInfo, tripRoute),$@"Route path {routeNumber++}") ;
                lanes.Add(bounceConnection.connectionLane);
                lanes.Add(bounceOutLane);
            }

            var landAsArray = lanes.ToArray();
        
            // End progress is measured on the last lane toward the parking position; start
            // progress stays 0 unless the start point lies on the first lane.
            var endRoadProg= landAsArray[landAsArray.Length-1].GetDestinationForPoint(pathInfo.toPosition);
            var startRoadProg = 0f;
            if (landAsArray[0].IsPointOnLane(pathInfo.fromPosition))
                startRoadProg = landAsArray[0].GetDestinationForPoint(pathInfo.fromPosition);
                
            Trip trip = new Trip(landAsArray, -1, startRoadProg, endRoadProg);
            seeker.Release();
            return new TripInfo(pathInfo, trip);
        }
    }

    /// <summary>
    /// Picks the runway road whose base line is nearest in 2D to the departure point and targets
    /// lane 1 when lane 0 runs in the runway's direction, else lane 0. The start is the parked
    /// airliner if there is one, else the parking, on the outbound taxiway's first lane.
    /// </summary>
    public static TrafficRoute.TrafficPathInfo GetTrafficPathInfoForRunway(IRunway runway,
        AirlinerParking parking, Airliner airliner)
    {
        var departurePoint = runway.GetDeparturePoint(airliner);

        var tsmd = DependencyResolver.Get<TrafficSystemManagerSystem>();
        RunWay runWayRoad = null;
        float minDist = float.MaxValue;
        tsmd.trafficSystem.GetTrafficAgentsParentByType<RunWay>(rwr =>
        {
            Vector2 closest = Geometry.Utils.GetClosestPointOnLineSegment(rwr.roadBaseLine.p0.ToV2(), rwr.roadBaseLine.p1.ToV2(), departurePoint.ToV2());
            var cdist = (departurePoint.ToV2() - closest).sqrMagnitude;
            if (minDist >= cdist)
            {
                runWayRoad = rwr;
                minDist = cdist;
            }

            return false;
        });

        Lane destLane = null;
        if (runWayRoad != null)
        {
            if ((runWayRoad.lanes[0].direction - runway.direction).sqrMagnitude < .0001f)
                destLane = runWayRoad.lanes[1];
            else
            {
                destLane = runWayRoad.lanes[0];
            }
        }

        var fromPosition = parking.airliner != null
            ? parking.airliner.transform.position
            : parking.transform.position;
        var pathInfo = TrafficRoute.TrafficPathInfo.Create(fromPosition, departurePoint, false, PathNode.Mask.Airliners,
            parking.outBoundTaxiWay.road.lanes[0],destLane);
        return pathInfo;
    }

    /// <summary>
    /// Builds a Trip from the found path's lanes; the end progress uses the last connection's point
    /// rather than the departure point.
    /// </summary>
    public static TripInfo GetTripToRunway(IRunway runway,
        AirlinerParking parking, Airliner airliner)
    {
        var trafficRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.TrafficSystem);

        var pathInfo = GetTrafficPathInfoForRunway(runway, parking, airliner);
        Seeker seeker = Seeker.Create();
        var tripRoute = TrafficSystemManagerSystem.FindPath(seeker, trafficRoute, pathInfo);
        seeker.Release();
        if (tripRoute == null)
        {
            return new TripInfo(pathInfo, null);
        }
        else
        {
            Lane[] lanes = new Lane[tripRoute.Count];
            
            for (var i = 0; i < tripRoute.Count; i++)
            {
                lanes[i] = tripRoute[i].connectionLane;
                
            }
        
            var endRoadProg= lanes[lanes.Length-1].GetDestinationForPoint(tripRoute[tripRoute.Count-1].connectedPoint.position);
            var startRoadProg = 0f;
            if (lanes[0].IsPointOnLane(pathInfo.fromPosition))
                startRoadProg = lanes[0].GetDestinationForPoint(pathInfo.fromPosition);
            Trip trip = new Trip(lanes,-1,startRoadProg,
                endRoadProg);
            return new TripInfo(pathInfo, trip);
        }
    }

    /// <summary>
    /// True when any airliner parking reports support for the type; false when the manager returns
    /// no list.
    /// </summary>
    public static bool HasRampForAirplaneType(Settings.AirplaneSettings.AirplaneType airplaneType)
    {
        var parkings = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(AirlinerParking));
        if (parkings == null)
            return false;
        var tmp = parkings.ConvertAll(x => x as AirlinerParking);
        if (tmp == null)
            return false;

        foreach (var airlinerParking in tmp)
        {
            if (airlinerParking.IsSupportingAirplane(airplaneType))
            {
                return true;
            }
        }

        return false;
    }

    public enum ReceiveResult
    {
        None = 0x0,
        HasRunway = 0x1,
        HasRamp = 0x2,
        HasBoth = HasRunway | HasRamp
    }

    /// <summary>
    /// The NoRWYRampCheck toggle skips both checks and returns HasBoth. Otherwise a working arrival
    /// runway sets HasRunway and a supporting parking sets HasRamp; for example, a runway but no
    /// ramp gives HasRunway (1).
    /// </summary>
    public static ReceiveResult CanReceiveAirplaneType(Settings.AirplaneSettings.AirplaneType airplaneType)
    {
        if (Global.featureToggles.HasFlag(Global.FeatureToggle.NoRWYRampCheck))
            return ReceiveResult.HasBoth;
        
        var rwm = DependencyResolver.Get<RunwaysManager>();
        var result = ReceiveResult.None;
        
        if (rwm.GetWorkingForPlaneType(NewRunWay.Direction.Arrival, airplaneType).Count != 0)
        {
            result |= ReceiveResult.HasRunway;
        }

        if (HasRampForAirplaneType(airplaneType))
        {
            result |= ReceiveResult.HasRamp;
        }

        return result;
    }
}
