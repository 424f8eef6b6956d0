/*
 * Pairs a route's path info with a trip, holding both together as one plain value.
 */
using UnityEngine;
using TrafficSystem;

namespace TrafficSystem {
public struct TripInfo {
    public TrafficRoute.TrafficPathInfo pathInfo;
    public Trip trip;
    public TripInfo(TrafficRoute.TrafficPathInfo pathInfo, Trip trip) {
        this.pathInfo = pathInfo;
        this.trip = trip;
    }
}

}
