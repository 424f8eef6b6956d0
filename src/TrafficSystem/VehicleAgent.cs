/*
 * Moves a vehicle along a Trip's route of lanes, where position is a distance along the current
 * lane and physics values come from IntelligentDriver. StartNextTripPart runs each time the
 * vehicle crosses into the next route lane: it releases the lane left behind, advances the trip
 * and carries any overshoot into the following lane by recursion. WillEnterNextLane runs before a
 * crossing: it can stop the vehicle, turn the current lane red, or capture the next trip part and
 * block lanes that cross a maneuver lane. Speed caps come from the nearest upcoming maneuver lane,
 * and stopping is stored as a zero-velocity limit. A trip starts with StartNewTrip or ResumeTrip
 * and ends with FinishTrip or StopTrip. VehicleAgentData and SetupWithData save and restore the
 * vehicle's state. The semi-trailer subclass drags a chain of anchor points behind the vehicle.
 */
using System;
using DrateLix.Structures;
using UnityEngine;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace TrafficSystem
{
    public class VehicleAgent : TrafficAgent, IObstacle
    {
        
        public delegate void NewTripStarted(Trip trip, string[] infos);
        public delegate void TripFinished(Trip trip);
        public delegate void WillChangeLanes(Lane from, Lane to);
        public delegate void DidChangedLanes(Lane from, Lane to);
        public delegate bool ShouldEnterNextLane(Lane nextLane);
        public delegate void HasStopped(VehicleAgent vehicleAgent);
        public delegate void TripResumed(Trip trip);

        public enum MovingDirection
        {
            forward = 0,
            backward = 1
        };

        [Serializable]
        public struct DestinationOnLane {
            public Lane.LaneId laneId;
            public float destination;
            public SerializableVector3 worldPoint;

            public static DestinationOnLane InvalidDestination =>
                new DestinationOnLane(Lane.LaneId.InvalidLane(), -1, Vector3.zero);

            public DestinationOnLane(Lane.LaneId laneId, float destination, Vector3 worldPoint) {
                this.laneId = laneId;
                this.destination = destination;
                this.worldPoint = worldPoint;
            }
        }

        [Serializable]
        public struct VelocityLimit {
            public float velocity;
            public float slowdownAcceleration;
            public DestinationOnLane slowdownDestination;
            public Lane.LaneId limitResetLane;

            public VelocityLimit(
                float velocity,
                float slowdownAcceleration,
                DestinationOnLane slowdownDestination,
                Lane.LaneId limitResetLane
            ) {
                this.velocity = velocity;
                this.slowdownAcceleration = slowdownAcceleration;
                this.slowdownDestination = slowdownDestination;
                this.limitResetLane = limitResetLane;
            }
        }

        /// <summary>
        /// ValuesScaleSqr must equal ValuesScale squared. The constructor divides acceleration
        /// values by it, for example 2 / 81 ≈ 0.0247 for maxAcceleration.
        /// </summary>
        public const float ValuesScale = 9f;
        public const float ValuesScaleSqr = 81f;

        /// <summary>
        /// Default cap of about 1.111; the constructor copies it into m_maxAllowedVelocity.
        /// </summary>
        private float m_maxVehicleVelocity = 40f / 36f;
        private float m_maxAllowedVelocity;
        private float m_velocity;

        private float m_position;
        private bool m_useVelocityLimit;
        private Trip m_trip;

        public VehicleAgent nextObstacle;
        private VelocityLimit? m_velocityLimit;
        public Lane prevLane;
        public float minBreakingDistance;
        public DateTime tripStartTime;
        private Lane m_currentAgentLane;
        public float rotationOffset;

        private TrafficSystemManager m_trafficManager;
        public TripFinished tripFinishedEvent;
        public WillChangeLanes willChangeLanes;
        public DidChangedLanes didChangedLanes;
        public ShouldEnterNextLane shouldEnterNextLane;
        public HasStopped hasStopped;

        public NewTripStarted newTripStarted;
        public TripResumed tripResumed;
        public VehicleAgentSimulationUpdateDelegate simulationUpdateDelegate;

        private bool m_willEnterNextLaneTriggered;
        private float maxLaneWaitTime = 600f;

        public float maxVehicleVelocity {
            get => m_maxVehicleVelocity;
            set => m_maxVehicleVelocity = value;
        }

        /// <summary>
        /// The active limit's velocity applies only while useVelocityLimit is set and a limit
        /// exists; otherwise the base cap is returned.
        /// </summary>
        public float maxAllowedVelocity {
            get {
                if (useVelocityLimit) {
                    var currentVelocityLimit = velocityLimit;
                    if (currentVelocityLimit.HasValue) return currentVelocityLimit.Value.velocity;
                }

                return m_maxAllowedVelocity;
            }
            set => m_maxAllowedVelocity = value;
        }

        public float velocity { get => m_velocity; set => m_velocity = value; }

        /// <summary>
        /// The stored value includes rotationOffset and the getter removes it. With an offset of 1,
        /// setting 10 stores 11, writes 11 to trip.laneProgress and reads back as 10.
        /// </summary>
        public float
            position {
            get => m_position - rotationOffset;
            set {
                m_position = value + rotationOffset;
                if (trip != null) trip.laneProgress = m_position;
            }
        }

        public float acceleration { get; set; }
        public float maxAcceleration { get; set; }
        public float maxDeceleration { get; set; }
        public float comfortDeceleration { get; set; }
        public float lightTurnVelocityLimit { get; set; }
        public float mediumTurnVelocityLimit { get; set; }
        public float hardTurnVelocityLimit { get; set; }
        public float length { get; set; }
        /// <summary>
        /// With the constructor defaults and no rotation offset this is 6.8 + 2 - 0 - 0.3 = 8.5.
        /// WillEnterNextLane compares it with the free space on the lane after a maneuver.
        /// </summary>
        public float lengthOfOccupation => length + minimumSpacing - rotationOffset - 0.3f;
        public float minimumSpacing { get; set; }

        /// <summary>
        /// Returns 0 when there is no next lane; otherwise the turn-based cap for that lane.
        /// </summary>
        public float nextLaneEnterDesiredVelocity {
            get {
                var nextLane = nextMovementLane;
                if (nextLane == null) return 0;
                return MaxAllowedVelocityForLane(nextLane);
            }
        }

        public bool needSlowDown { get; protected set; }

        public bool useVelocityLimit {
            get => m_useVelocityLimit;
            set => m_useVelocityLimit = value;
        }

        public Trip trip { get => m_trip; internal set => m_trip = value; }

        /// <summary>
        /// Stopped means a limit exists whose velocity is 0, whether or not useVelocityLimit is
        /// set. Setting true installs and enables a zero limit that has no destination. Setting
        /// false disables the limit and recomputes the next one from the route. Setting the current
        /// value again does nothing.
        /// </summary>
        public bool stopped {
            get {
                var currentVelocityLimit = velocityLimit;
                return currentVelocityLimit != null && currentVelocityLimit.Value.velocity == 0;
            }
            set {
                if (stopped == value) return;
                if (value) {
                    useVelocityLimit = true;
                    velocityLimit = new VelocityLimit(
                        0,
                        0,
                        DestinationOnLane.InvalidDestination,
                        Lane.LaneId.InvalidLane()
                    );
                }
                else {
                    useVelocityLimit = false;
                    velocityLimit = GetNextVelocityLimit();
                }
            }
        }

        public VelocityLimit? velocityLimit { get => m_velocityLimit; private set => m_velocityLimit = value; }

        /// <summary>
        /// Also stores the braking distance in minBreakingDistance, which BreakingEndPosition
        /// reads. The result is a lane position two vehicle lengths plus that distance ahead.
        /// </summary>
        protected float minimumBreakingDistance {
            get {
                minBreakingDistance = IntelligentDriver.MinimumBreakingDistance(this);
                return position + length * 2f + minBreakingDistance;
            }
        }

        public MovingDirection movingDirection { get; set; }
        public float laneWaitTime { get; set; }

        /// <summary>
        /// Moves the world position back along the heading by rotationOffset; the sign flips when
        /// the vehicle moves backward.
        /// </summary>
        public Vector3 realWorldPosition {
            get {
                var direction = movingDirection == MovingDirection.forward ? 1f : -1f;
                return worldPosition - this.direction.normalized * rotationOffset * direction;
            }
        }

        /// <summary>
        /// Becomes true once laneWaitTime reaches the 600 held in maxLaneWaitTime.
        /// </summary>
        public bool cantWaitForLane => laneWaitTime >= maxLaneWaitTime;

        /// <summary>
        /// Resolved on first use and cached in m_trafficManager.
        /// </summary>
        private TrafficSystemManager trafficManager =>
            m_trafficManager ?? (m_trafficManager =
                DrateLix.Utilities.DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem);

        public override ulong supportedTypeMask { get; protected set; }
        public bool useComplexTripCapture { get; }
        public bool willEnterNextLaneTriggered => m_willEnterNextLaneTriggered;
        public bool requireTripPartCapture { get; set; }

        public VehicleAgent(ulong supportedTypeMask, bool useComplexTripCapture = false) {
            m_maxAllowedVelocity = m_maxVehicleVelocity;
            acceleration = 0;
            maxAcceleration = 2f / ValuesScaleSqr;
            maxDeceleration = 8f / ValuesScaleSqr;
            comfortDeceleration = 3f / ValuesScaleSqr;
            lightTurnVelocityLimit = 0.8f;
            mediumTurnVelocityLimit = 0.5f;
            hardTurnVelocityLimit = 0.1f;
            minimumSpacing = 2f;
            laneWaitTime = 0;
            length = 6.8f;
            this.supportedTypeMask = supportedTypeMask;
            this.useComplexTripCapture = useComplexTripCapture;
        }

        /// <summary>
        /// Moves the vehicle onto the next route lane, with startPosition as the distance already
        /// covered past the previous lane's end. On a started trip it runs before
        /// AdvanceToNextLane, so currentMovementLane is still the lane being left. The limit-reset
        /// check and the laneUsage decrement therefore apply to that lane. On the first call it
        /// only records the start time and clears the occupation range.
        /// </summary>
        public void StartNextTripPart(float startPosition) {
            if (m_trip == null) return;
            m_willEnterNextLaneTriggered = false;
            if (m_trip.started) {
                m_occupationRange.end = 0;

                if (velocityLimit.HasValue) {
                    var limit = velocityLimit.Value;
                    if (limit.limitResetLane.IsIdOfLane(currentMovementLane)) {
                        useVelocityLimit = false;
                        velocityLimit = GetNextVelocityLimit();
                    }
                }

                ReleasePrevLane(m_trip.lastLaneReached);
                prevLane = parent as Lane;
                if (prevLane != null) {
                    prevLane.laneUsage--;
                    m_occupationRange.start = -1;
                }

                if (parent is Lane lane && lane.agents.Contains(this)) lane.RemoveTrafficAgent(this);
            }
            else {
                tripStartTime = DrateLix.Time.TimeManager.Now;
                m_occupationRange.start = 0;
                m_occupationRange.end = 0;
            }

            // The next lane is read before advancing. If the trip has none, the scan below picks
            // the first non-null route lane after the new progress, and the trip finishes if no
            // such lane is found.
            var nextLane = nextMovementLane;
            if (nextLane == null) ReleasePrevLane();

            if (!m_trip.AdvanceToNextLane(this)) {
                FinishTrip();
                return;
            }

            if (nextLane == null) {
                for (var routeIndex = m_trip.routeProgress + 1; routeIndex < m_trip.route.Length; routeIndex++) {
                    nextLane = m_trip.route[routeIndex];
                    if (nextLane != null) break;
                }

                if (nextLane == null) {
                    FinishTrip();
                    return;
                }
            }

            // A junction is handed to the manager for simulation only when the vehicle is about to
            // leave a plain lane for a maneuver lane whose junction joins roads with different
            // masks, and the vehicle is not stopped.
            if (!stopped && !(m_trip.currentMovementLane is ManeuverLane) && !m_trip.currentLaneIsLast
                && m_trip.nextMovementLane is ManeuverLane mLane && mLane.junction != null
                && mLane.junction.hasRoadsWithDifferentMasks) {
                trafficManager.AddSimulatedJunction(mLane.junction);
            }

            didChangedLanes?.Invoke(prevLane, nextLane);

            // Overshoot is carried into the next part. With span start 0, destination 20 and
            // startPosition 25, the vehicle is set to the span end, the previous lane is released,
            // and the recursion starts the next part at 5. The shouldEnterNextLane veto only marks
            // the vehicle stopped; the recursion still runs.
            var dest = m_trip.currentLaneDestination;
            startPosition += trip.currentLaneSpan.start;
            if (startPosition > dest) {
                if (shouldEnterNextLane != null && !shouldEnterNextLane.Invoke(nextMovementLane))
                    stopped = true;
                position = trip.currentLaneSpan.end;

                ReleasePrevLane();
                StartNextTripPart(startPosition - dest);
            }
            else {
                position = startPosition;
                nextLane.PositionAgent(this);
            }
        }

        /// <summary>
        /// Fires the trip's own TripFinished before the agent's tripFinishedEvent. The manager
        /// removes the agent even when there is no trip.
        /// </summary>
        public void FinishTrip() {
            ReleasePrevLane();
            if (trip != null) {
                var tempTrip = trip;
                m_currentAgentLane = trip.currentMovementLane;
                // The agent is placed where it stopped on its last lane (lanes place their agents only after a
                // batch of substeps, and it leaves the lane here); if there is no lane, at the trip end point.
                if (m_currentAgentLane != null) { m_currentAgentLane.PositionAgent(this); m_currentAgentLane.RemoveTrafficAgent(this); }
                else worldPosition = trip.endPoint;
                tempTrip.TripFinished?.Invoke(tempTrip);
                tripFinishedEvent?.Invoke(tempTrip);
            }

            trafficManager.RemoveTrafficAgent(this);
        }

        /// <summary>
        /// The order matters. Listeners see the trip before it is assigned, the vehicle is placed
        /// on the first route lane, stopped is cleared and the limit recomputed, and then
        /// StartNextTripPart(0) runs its not-started branch to stamp tripStartTime.
        /// </summary>
        public void StartNewTrip(Trip trip, string[] infos = null) {
            newTripStarted?.Invoke(trip, infos);
            this.trip = trip;
            
            trip.route[0].PositionAgent(this);
            stopped = false;
            velocityLimit = GetNextVelocityLimit();
            StartNextTripPart(0);
        }

        /// <summary>
        /// Continues a trip that is already under way without calling StartNextTripPart. It places
        /// the vehicle on the trip's current lane and takes prevLane from the lane one step back.
        /// The junction registration repeats StartNextTripPart's check, except the check that the
        /// current lane is not a maneuver lane.
        /// </summary>
        public void ResumeTrip(Trip trip) {
            tripResumed?.Invoke(trip);
            this.trip = trip;
            trip.Resume(this);

            trip.currentMovementLane.PositionAgent(this);
            prevLane = trip.GetNextMovementLane(-1);
            if (!stopped && !m_trip.currentLaneIsLast && m_trip.nextMovementLane is ManeuverLane mLane &&
                mLane.junction != null && mLane.junction.hasRoadsWithDifferentMasks) {
                trafficManager.AddSimulatedJunction(mLane.junction);
            }
        }

        /// <summary>
        /// Releases and frees the route before StopTrip clears the trip, so it must run while trip
        /// is still set.
        /// </summary>
        public void StopCurrentTrip() {
            trip?.ReleaseRoute(false, this);
            trip?.FreeRoute();
            StopTrip(trip);
        }

        /// <summary>
        /// On a started trip it force-releases the previous lane and removes the vehicle from its
        /// parent lane. The parent lane, or finalLane when there is no parent, becomes the lane
        /// reported by currentMovementLane once the trip is cleared. An occupation end above 0,
        /// which WillEnterNextLane sets after blocking, means crossing lanes of the next maneuver
        /// lane may still be blocked and are released here.
        /// </summary>
        public void StopTrip(Trip tripEx, Lane finalLane = null) {
            if (tripEx == null) return;
            if (tripEx.started) {
                ReleasePrevLane(true);

                if (parent != null) {
                    var lane = parent as Lane;
                    lane.RemoveTrafficAgent(this);
                    if (lane is ManeuverLane mLane) mLane.ReleaseIntersectedLanes();

                    lane.ReleaseAfterTrip(this);
                    m_currentAgentLane = lane;
                }
                else if (finalLane != null) {
                    m_currentAgentLane = finalLane;
                }

                if (m_occupationRange.end > 0) {
                    var currentLane = tripEx.nextMovementLane as ManeuverLane;
                    if (currentLane != null && currentLane.blockedIntersectedLanes)
                        currentLane.ReleaseIntersectedLanes();
                }
            }

            // The vehicle keeps the last lane's direction at the end point of the final route
            // entry.
            var dest = tripEx.tripData.lanes[tripEx.route.Length - 1].end;
            direction = tripEx.lastLane.GetLaneDirection(dest);
            trip = null;
        }

        public Lane previousLane => m_trip.GetNextMovementLane(-1);
        public Lane nextMovementLane {
            get {
                if (m_trip == null) Debug.LogError("Trip is null for a vehicle agent " + agentName);
                return m_trip.nextMovementLane;
            }
        }

        /// <summary>
        /// Without a trip this falls back to the lane set by FinishTrip, StopTrip, SetupWithData or
        /// ChangeAgentCurrentLane.
        /// </summary>
        public Lane currentMovementLane => m_trip == null ? m_currentAgentLane : m_trip.currentMovementLane;

        public VehicleAgent GetNextVehicleAgent(out float positionOffset) {
            return trip.FindNextVehicleAgent(out positionOffset);
        }

        /// <summary>
        /// Walks the route with a predicate that only considers lanes without a road, and builds a
        /// limit from the first lane whose turn cap is positive and differs from the base cap.
        /// needSlowDown is overwritten for every lane checked. The slowdown point lies before that
        /// lane by the distance needed to brake from the highest reachable speed, plus half the
        /// vehicle length. The limit's slowdownAcceleration is left at 0.
        /// </summary>
        public VelocityLimit? GetNextVelocityLimit() {
            VelocityLimit? nextVelocityLimit = null;
            trip?.FindNextLaneInRoute(lane => {
                if (lane == null || lane.road != null) return false;
                var laneVelocity = MaxAllowedVelocityForLane(lane);
                needSlowDown = laneVelocity > 0 && Math.Abs(laneVelocity - m_maxAllowedVelocity) > float.Epsilon;
                if (!needSlowDown) return false;

                var distanceToLane = trip.GetDistanceToLane(lane) - length / 2;
                var currentHighestVelocity = IntelligentDriver.MaximumVelocityForDistance(
                    this,
                    laneVelocity,
                    distanceToLane
                );

                var velocityChangeDistance =
                    IntelligentDriver.VelocityChangeDistance(this, currentHighestVelocity, laneVelocity);

                velocityChangeDistance = -velocityChangeDistance - length / 2;
                var dest = trip.GetDestinationOnLane(lane, velocityChangeDistance);
                if (dest.Item2 >= 0)
                    MeshClipper.DrawCross(
                        m_trip.route[dest.Item2].GetWorldPosition(dest.Item1.destination) + Vector3.up, 4, Color.magenta, 2f
                    );
                // Turns the limit on at once if the vehicle is already past the slowdown point.
                // With the point on route index 3 at 10, progress 3 with laneProgress 12 enables
                // it, progress 4 always enables it, and progress 2 leaves useVelocityLimit
                // unchanged.
                if (dest.Item2 >= 0 && trip.routeProgress >= dest.Item2) {
                    useVelocityLimit = trip.routeProgress != dest.Item2 || trip.laneProgress >= dest.Item1.destination;
                }

                nextVelocityLimit = new VelocityLimit(laneVelocity, default, dest.Item1, lane.GetLaneId());
                return true;
            }, false);

            return nextVelocityLimit;
        }

        /// <summary>
        /// Movement for each simulation step comes from simulationUpdateDelegate; when it is null,
        /// Update does nothing.
        /// </summary>
        public override void Update() {
            simulationUpdateDelegate?.Invoke();
        }

        public IObstacle AsObstacleWithOffset(float positionOffset) {
            return IntelligentDriver.CreateObstacle(position + positionOffset, velocity, maxAllowedVelocity, acceleration, 0f);
        }

        /// <summary>
        /// Uses the braking distance stored by minimumBreakingDistance. With position 18, braking
        /// distance 5 and lane destination 20, the point is 3 into the next lane. Without a next
        /// lane it is lane position 23 on the current lane.
        /// </summary>
        public Vector3 BreakingEndPosition {
            get {
                var position = this.position + minBreakingDistance;
                var lane = currentMovementLane;
                if (position > lane.destination) {
                    var distance = position - lane.destination;
                    var nextLane = nextMovementLane;
                    if (nextLane != null) return nextLane.GetWorldPosition(distance);
                }

                return lane.GetWorldPosition(position);
            }
        }

        public float ComfortSpeedChangeDistance(float startVelocity, float endVelocity)
            => IntelligentDriver.VelocityChangeDistance(this, startVelocity, endVelocity);

        /// <summary>
        /// Same spill-over into the next lane as BreakingEndPosition, but with the comfort braking
        /// distance computed on each read.
        /// </summary>
        public Vector3 ComfortBreakingEndPosition {
            get {
                var position = this.position + IntelligentDriver.MinimumComfortBreakingDistance(this);
                var lane = currentMovementLane;
                if (position > lane.destination) {
                    var distance = position - lane.destination;
                    var nextLane = nextMovementLane;
                    if (nextLane != null) return nextLane.GetWorldPosition(distance);
                }

                return lane.GetWorldPosition(position);
            }
        }

        /// <summary>
        /// Notifies the next lane once per trip part, because StartNextTripPart resets the flag. A
        /// veto from shouldEnterNextLane marks the vehicle stopped before willChangeLanes fires.
        /// </summary>
        public void WillEnterNextLane() {
            var nextLane = nextMovementLane;
            if (nextLane == null) return;
            if (!m_willEnterNextLaneTriggered) nextLane.AgentWillEnterLane(this);
            m_willEnterNextLaneTriggered = true;

            if (shouldEnterNextLane != null && !shouldEnterNextLane(nextLane)) {
                stopped = true;
                return;
            }

            willChangeLanes?.Invoke(currentMovementLane, nextLane);

            // For a maneuver lane the exit lane two steps ahead is checked. If the vehicle fits
            // that lane but not beside what already occupies it, for example 25 + 8.5 > 30, the
            // current lane turns red. If the exit is another maneuver lane, the lane three steps
            // ahead is checked instead. Green then requires the vehicle's occupation to fit behind
            // the rear of that lane's last agent. Green is left unchanged when the lane has no
            // agents.
            if (nextLane is ManeuverLane mLane) {
                var nextLaneNextLane = m_trip.GetNextMovementLane(2);
                if (nextLaneNextLane == null) return;
                var laneOccupation = lengthOfOccupation;
                if (laneOccupation <= nextLaneNextLane.destination
                    && nextLaneNextLane.laneOccupation + laneOccupation > nextLaneNextLane.destination) {
                    currentMovementLane.green = false;
                    return;
                }

                if (nextLaneNextLane is ManeuverLane) nextLaneNextLane = m_trip.GetNextMovementLane(3);

                if (nextLaneNextLane != null) {
                    var lastAgent = nextLaneNextLane.lastAgent;
                    if (lastAgent != null)
                        currentMovementLane.green =
                            laneOccupation <= lastAgent.position - lastAgent.length / 2;

                    if (!currentMovementLane.green) return;
                }

                // When the next route part is unavailable, the vehicle may still go if the exit
                // lane is on the same road it is on.
                if (!trip.isNextRoutePartAvailable
                    && nextLaneNextLane?.road != m_trip.currentMovementLane.road) {
                    currentMovementLane.green = false;
                    return;
                }

                // Crossing lanes are blocked only once the capture completes. The occupation end
                // of 1 tells StopTrip to release them.
                CaptureNextTripPart();
                if (!requireTripPartCapture) {
                    if (!mLane.blockedIntersectedLanes) mLane.BlockIntersectedLanes();
                    m_occupationRange.end = 1;
                }
            }
        }

        /// <summary>
        /// Scans from the next route index for the first lane on a road. An available road cancels
        /// the capture, and a road whose other direction is unused ends the scan. Every lane from
        /// the next index up to that lane, or to the route end, is then used for the trip.
        /// </summary>
        private void SmartLanesCapture(VehicleAgent vehicleAgent) {
            Trip trip = vehicleAgent.trip;
            Lane[] lanes = trip.route;
            int i = trip.routeProgress + 1;

            bool shouldCapture = true;
            var secondRoadLane = i;
            for (; secondRoadLane < lanes.Length; secondRoadLane++) {
                Lane lane = lanes[secondRoadLane];
                Road road = lane.road;
                if (road != null) {
                    if (road.isAvailable) {
                        shouldCapture = false;
                        break;
                    }

                    if (!road.isOtherDirectionUsed) break;
                }
            }

            if (!shouldCapture) return;

            for (int j = i; j < secondRoadLane; j++) {
                lanes[j].UseForTrip(vehicleAgent);
            }
        }

        /// <summary>
        /// Releases the previous lane once the rear, position minus half the length, has reached
        /// the current lane's start. It also releases when forced or when the current lane is
        /// shorter than half the vehicle. With length 6.8 and position 3 the rear is at -0.4, so
        /// nothing is released unless forced or the lane destination is under 3.4.
        /// </summary>
        public void ReleasePrevLane(bool forced = false) {
            if (prevLane != null
                && (position - length / 2 >= 0
                    || forced
                    || length / 2 > trip.currentLaneDestination)) {
                if (prevLane.exitingAgent == this) prevLane.exitingAgent = null;

                if (prevLane is ManeuverLane mLane) mLane.ReleaseIntersectedLanes();

                prevLane.ReleaseAfterTrip(this);
                prevLane = null;
                m_occupationRange.start = 0;
            }
        }

        public bool isRouteAvailable => m_trip.isRouteAvailable(false);

        /// <summary>
        /// Captures the route only if it is available, and returns false without capturing
        /// otherwise.
        /// </summary>
        public bool CaptureRoute() {
            if (!m_trip.isRouteAvailable(false)) return false;
            m_trip.CaptureRoute(false, this);
            return true;
        }

        public float GetDestinationForPrevLane() => m_trip.prevLaneDestination;

        /// <summary>
        /// Returns the trip's current-lane destination whatever lane is passed, or 0 without a
        /// trip.
        /// </summary>
        public float GetDestinationForLane(Lane lane) => m_trip == null ? 0f : m_trip.currentLaneDestination;

        /// <summary>
        /// Serializable snapshot of the vehicle's motion state. Lanes are stored as ids and
        /// resolved again through the manager on restore; position holds the value with
        /// rotationOffset removed.
        /// </summary>
        [Serializable]
        public struct VehicleAgentData {
            public float velocity;
            public float acceleration;
            public VelocityLimit? velocityLimit;
            public MovingDirection movingDirection;
            public Lane.LaneId currentLane;
            public float position;
            public bool willEnterNextLaneTriggered;
            public bool requireTripPartCapture;
            public Lane.LaneId prevLaneId;

            public VehicleAgentData(float velocity, float acceleration,
                                    VelocityLimit? velocityLimit,
                                    MovingDirection movingDirection,
                                    Lane.LaneId currentLane, float position,
                                    bool willEnterNextLaneTriggered,
                                    bool requireTripPartCapture,
                                    Lane.LaneId prevLaneId) {
                this.velocity = velocity;
                this.acceleration = acceleration;
                this.velocityLimit = velocityLimit;
                this.movingDirection = movingDirection;
                this.currentLane = currentLane;
                this.position = position;
                this.willEnterNextLaneTriggered = willEnterNextLaneTriggered;
                this.requireTripPartCapture = requireTripPartCapture;
                this.prevLaneId = prevLaneId;
            }
        }
        public VehicleAgentData vehicleAgentData {
            get {
                // A missing current or previous lane is saved as the invalid lane id.
                var currentLaneId = currentMovementLane?.GetLaneId() ?? Lane.LaneId.InvalidLane();

                return new VehicleAgentData(
                    velocity,
                    acceleration,
                    velocityLimit,
                    movingDirection,
                    currentLaneId,
                    position,
                    m_willEnterNextLaneTriggered,
                    requireTripPartCapture,
                    prevLane != null ? prevLane.GetLaneId() : Lane.LaneId.InvalidLane()
                );
            }
        }

        /// <summary>
        /// Restores the snapshot fields. The current lane becomes the fallback lane reported when
        /// there is no trip. prevLane is looked up only for a valid id and is otherwise cleared.
        /// </summary>
        public void SetupWithData(VehicleAgentData vehicleAgentData) {
            velocityLimit = vehicleAgentData.velocityLimit;
            velocity = vehicleAgentData.velocity;
            acceleration = vehicleAgentData.acceleration;
            m_currentAgentLane = trafficManager.GetLaneWithId(vehicleAgentData.currentLane, true);
            movingDirection = vehicleAgentData.movingDirection;
            m_willEnterNextLaneTriggered = vehicleAgentData.willEnterNextLaneTriggered;
            requireTripPartCapture = vehicleAgentData.requireTripPartCapture;
            prevLane = vehicleAgentData.prevLaneId.IsValid()
                ? trafficManager.GetLaneWithId(vehicleAgentData.prevLaneId, true)
                : null;
        }

        /// <summary>
        /// Refuses while a trip is active. Otherwise it moves the vehicle to the new lane and
        /// matches the lane's direction.
        /// </summary>
        public virtual bool ChangeAgentCurrentLane(Lane newAgentLane) {
            if (m_trip != null) return false;
            m_currentAgentLane = newAgentLane;
            direction = newAgentLane.direction;
            return true;
        }

        /// <summary>
        /// Scales the base cap, ignoring any active limit, by the maneuver's turn angle. A turn of
        /// at least 179° between two runway roads gets half the cap. From 0° to 45° the factor
        /// blends 1 to the light limit, so 22.5° gives 0.9. From 45° to 95° it blends light to
        /// medium, so 70° gives 0.65. At 95° or more the hard limit applies. A negative angle logs
        /// a warning and keeps the base cap.
        /// </summary>
        public float MaxAllowedVelocityForLane(Lane lane) {
            if (!(lane is ManeuverLane mLane)) return m_maxAllowedVelocity;

            var dirChangeAngle = mLane.directionChangeAngle;
            var laneMaxVelocity = m_maxAllowedVelocity;

            if (dirChangeAngle >= 179 && mLane.lane1?.road is RunWay && mLane.lane2?.road is RunWay) {
                return laneMaxVelocity * 0.5f;
            }

            if (dirChangeAngle >= 0 && dirChangeAngle <= 45){
                laneMaxVelocity = (Mathf.Lerp(1f, lightTurnVelocityLimit, dirChangeAngle / 45f)) * m_maxAllowedVelocity;
            } else if (dirChangeAngle > 45 && dirChangeAngle < 95) {
                laneMaxVelocity = (Mathf.Lerp(
                        lightTurnVelocityLimit,
                        mediumTurnVelocityLimit,
                        (dirChangeAngle - 45) / 50f
                    )
                ) * m_maxAllowedVelocity;
            }
            else if (dirChangeAngle >= 95) {
                laneMaxVelocity = hardTurnVelocityLimit * m_maxAllowedVelocity;
            }
            else {
                Debug.LogWarning("No desired velocity for dirAngle = " + dirChangeAngle);
            }

            return laneMaxVelocity;
        }

        /// <summary>
        /// Activates the next lane and, for a maneuver lane, its second lane as well.
        /// </summary>
        public void ForceMovementToNextLane() {
            if (trip?.nextMovementLane is Lane lane) {
                lane.isActive = true;
                if (lane is ManeuverLane mLane) mLane.lane2.isActive = true;
            }
        }

        /// <summary>
        /// In simple mode only the next lane is captured, once per trip data, and nothing is left
        /// pending. In complex mode the trip captures its next piece, and requireTripPartCapture
        /// stays set until the next lane or the whole trip data is captured.
        /// </summary>
        public void CaptureNextTripPart() {
            if (!useComplexTripCapture) {
                if (trip.tripData.nextLaneCaptured) return;
                nextMovementLane?.UseForTrip(this);
                trip.tripData.nextLaneCaptured = true;
                trip.tripData.capturedLanesCount = 1;
                requireTripPartCapture = false;
            }
            else {
                trip.CaptureNextPiece(this);
                requireTripPartCapture = !trip.nextLaneCaptured && !trip.tripData.captured;
            }
        }
    }

    /// <summary>
    /// Adds a semi-trailer modelled as three anchor points, truck, coupling and trailer wheels,
    /// kept at fixed distances from each other. Setup must run before Update, which indexes the
    /// arrays it creates.
    /// </summary>
    public class VehicleAgentWithSemiTrailer : VehicleAgent
    {
        private float[] m_anchorPointsOffsets;
        private Vector3[] m_anchorPoints;
        private float[] m_anchorPointDistances;

        public Vector3[] anchorPoints => m_anchorPoints;
        /// <summary>
        /// Points from the trailer wheels toward the coupling.
        /// </summary>
        public Vector3 semiTrailerDirection => m_anchorPoints[1] - m_anchorPoints[2];

        public VehicleAgentWithSemiTrailer(ulong supportedTypeMask, bool useComplexTripCapture) : base(
            supportedTypeMask,
            useComplexTripCapture
        ) {
        }

        /// <summary>
        /// Offsets are unsigned distances from the vehicle's world position. The distances are
        /// measured between neighbouring points, so index 0 stays 0 and is never read.
        /// </summary>
        public void Setup(Vector3 truckPoint, Vector3 semiTrailerConnectionPoint, Vector3 trailerWheelsPoint) {
            m_anchorPoints = new Vector3[3];
            m_anchorPoints[0] = truckPoint;
            m_anchorPoints[1] = semiTrailerConnectionPoint;
            m_anchorPoints[2] = trailerWheelsPoint;

            m_anchorPointsOffsets = new float[m_anchorPoints.Length];
            for (int i = 0; i < m_anchorPoints.Length; i++)
                m_anchorPointsOffsets[i] = ((m_anchorPoints[i] - worldPosition).magnitude);

            m_anchorPointDistances = new float[m_anchorPoints.Length];
            for (var i = 1; i < m_anchorPoints.Length; i++) {
                m_anchorPointDistances[i] = (m_anchorPoints[i] - m_anchorPoints[i - 1]).magnitude;
            }
        }

        /// <summary>
        /// Lays every anchor point on a straight line along the heading at its stored offset,
        /// resetting the chain after a lane change. Before Setup it does nothing.
        /// </summary>
        private void SetupAnchorPoints() {
            if (m_anchorPointsOffsets == null) return;
            var dir = direction.normalized;
            for (int i = 0; i < m_anchorPointsOffsets.Length; i++)
                m_anchorPoints[i] = worldPosition + dir * m_anchorPointsOffsets[i];
        }

        /// <summary>
        /// The first point follows the heading. Each later point is pulled toward the one before it
        /// so that the distance measured in Setup stays fixed.
        /// </summary>
        public override void Update() {
            m_anchorPoints[0] = worldPosition + direction.normalized * m_anchorPointsOffsets[0];
            for (int i = 1; i < m_anchorPoints.Length; i++) {
                m_anchorPoints[i] = Geometry.Utils.ConstrainDistance(m_anchorPoints[i], m_anchorPoints[i - 1],
                                                                     m_anchorPointDistances[i]);
            }
        }

        /// <summary>
        /// Anchor points are reset only when the base class accepted the lane change.
        /// </summary>
        public override bool ChangeAgentCurrentLane(Lane newAgentLane) {
            if (!base.ChangeAgentCurrentLane(newAgentLane)) return false;
            SetupAnchorPoints();
            return true;
        }
    }
}
