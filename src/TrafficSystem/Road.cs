/*
 * Models a road as a base line from p0 to p1 that owns its lanes, and keeps lane ends, junction
 * links and the cached direction in step when either end moves. Every constructor points each lane
 * back at the road through lane.road. Setting roadBaseLine tells the junctions at a moved end's
 * old and new points to drop or add the road. SetRoadStart and SetRoadEnd instead move one end and
 * shift the lane ends sideways by a quarter of roadSize. GetData and RoadData.CreateObject form
 * the save and load round trip, and Simulate and DrawDebugInfo pass through to each lane.
 */
using System.Collections.Generic;
using Geometry;
using Newtonsoft.Json;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace TrafficSystem
{
    public class Road : TrafficAgentsParent
    {
        /// <summary>
        /// SetRoadStart and SetRoadEnd offset lanes by a quarter of this value; TaxiWay and RunWay
        /// override the getter to return 0, which leaves their lanes on the base line.
        /// </summary>
        public virtual float roadSize
        {
            get => m_roadSize;
            set => m_roadSize = value;
        }

        /// <summary>
        /// The default of 10 places lanes 2.5 units to either side of the base line.
        /// </summary>
        private float m_roadSize = 10;
        
        private ulong m_id; 
        public ulong id { get { return m_id; } }

        
        /// <summary>
        /// Protected so that subclasses such as TaxiWay can walk m_lanes directly.
        /// </summary>
        protected List<Lane> m_lanes;
        public List<Lane> lanes { get { return m_lanes; } private set { m_lanes = value;}}

        private Line m_roadBaseLine;
        public Line roadBaseLine
        {
            get { return m_roadBaseLine; }
            // Only an end that moved by more than 0.01 units (squared distance 0.0001) is reported
            // to the junctions, and the old points are passed explicitly. The cached direction and
            // angle are cleared after the assignment. Lane endpoints are not touched here.
            set
            {
                var tSys = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
                if ((m_roadBaseLine.p0 - value.p0).sqrMagnitude > 0.0001f)
                {
                    RoadLinePointChanged(tSys, m_roadBaseLine.p0, value.p0);
                }
                if ((m_roadBaseLine.p1 - value.p1).sqrMagnitude > 0.0001f)
                {
                    RoadLinePointChanged(tSys, m_roadBaseLine.p1, value.p1);
                }
                m_roadBaseLine = value;
                m_roadDirection = null;
                m_directionAngle = null;
            }
        }

        public Line startLine;
        public Line endLine;

        /// <summary>
        /// Cached from the base line on first read and cleared when the base line is set or one of
        /// its ends moves; the same holds for m_directionAngle.
        /// </summary>
        private Vector3? m_roadDirection;

        /// <summary>
        /// Unit vector from p0 to p1; for a zero-length base line Unity's normalized gives the zero
        /// vector.
        /// </summary>
        public Vector3 direction
        {
            get
            {
                if (!m_roadDirection.HasValue)
                {
                    m_roadDirection = (m_roadBaseLine.p1 - m_roadBaseLine.p0).normalized;
                }
                return m_roadDirection.Value;
            }
        }

        /// <summary>
        /// Recomputed on each read; unlike direction, it is not cached.
        /// </summary>
        public float length => (m_roadBaseLine.p1 - m_roadBaseLine.p0).magnitude;
        
        private float? m_directionAngle;
        /// <summary>
        /// The raw angle is cached as a float and rounded only on read; for example 359.6 rounds to
        /// 360 and then becomes 0 through the modulo. A negative angle keeps its sign under C#'s %.
        /// </summary>
        public int directionAngle
        {
            get
            {
                if (!m_directionAngle.HasValue)
                {
                    m_directionAngle = MathHelper.GetAngle(m_roadBaseLine.p0, m_roadBaseLine.p1);
                }
                return Mathf.RoundToInt(m_directionAngle.Value) % 360;
            }
        }

        public Road prevLinkedRoad { get; internal set; }
        public Road nextLinkedRoad { get; internal set; }
        
        /// <summary>
        /// Fixed at construction; StaffRoad passes 4 and TaxiWay passes 2.
        /// </summary>
        public ulong typeMask { get; private set; }

        /// <summary>
        /// Always true on a plain road; TaxiWay bases it on its lanes' isActive flags.
        /// </summary>
        public virtual bool isAvailable => true;
        public virtual bool isOtherDirectionUsed => false;

        /// <summary>
        /// Default weight of 1; RunWay overrides the getter to return 7.
        /// </summary>
        private float m_pathWeight = 1;
        public virtual float pathWeight
        {
            get => m_pathWeight;
            set => m_pathWeight = value;
        }

        public virtual Color roadColor { get; set; }
        
        /// <summary>
        /// Raised once at the end of ClipLanesWithPolygon, after every lane has been reset or
        /// clipped.
        /// </summary>
        public System.Action<Road> hasBeenClipped;

        /// <summary>
        /// Null lanes are skipped, so the list ends up with 0, 1 or 2 entries. Only this
        /// constructor sets roadColor; the array constructor leaves it at default(Color).
        /// </summary>
        public Road(ulong id, ulong typeMask, Line roadBaseLine, Lane lane1, Lane lane2)
        {
            m_id = id;
            this.typeMask = typeMask;
            m_roadBaseLine = roadBaseLine;
            roadColor = Color.white;
            
            lanes = new List<Lane>();
            if (lane1 != null)
            {
                lanes.Add(lane1);
                lane1.road = this;    
            }

            if (lane2 != null)
            {
                lanes.Add(lane2);
                lane2.road = this;    
            }
        }

        /// <summary>
        /// A null or empty array gives an empty list; otherwise the lanes are copied in order and
        /// each one gets this road as its owner.
        /// </summary>
        public Road(ulong id, ulong typeMask, Line roadBaseLine, Lane[] lanes)
        {
            m_id = id;
            this.typeMask = typeMask;
            m_roadBaseLine = roadBaseLine;
            
            if (lanes == null || lanes.Length == 0)
            {
                this.lanes = new List<Lane>();
                return;
            }
            
            this.lanes = new List<Lane>(lanes.Length);
            this.lanes.AddRange(lanes);
            this.lanes.ForEach(l => l.road = this);
        }
        
        /// <summary>
        /// Returns -1 when the lane is not on this road.
        /// </summary>
        public int GetIndexOfLane(Lane lane)
        {
            return lanes.IndexOf(lane);
        }

        /// <summary>
        /// On a plain road every lane is available; TaxiWay allows a lane only when no other lane
        /// is active.
        /// </summary>
        public virtual bool isLaneAvailable(Lane lane) => true;

        /// <summary>
        /// Chains to the array constructor with null to get an empty list, then rebuilds the lanes
        /// from lanesData. m_pathWeight is written directly, so the virtual pathWeight setter is
        /// not called.
        /// </summary>
        private Road(RoadData roadData): this(roadData.id, roadData.typeMask, new Line(roadData.startPoint, roadData.endPoint), null)
        {
            name = roadData.name;
            roadSize = roadData.width;
            m_pathWeight = roadData.pathWeight;
            roadColor = roadData.color;
            lanes = new List<Lane>(roadData.lanesData.Count);
            foreach (var laneData in roadData.lanesData)
            {
                var lane = laneData.CreateLane();
                lanes.Add(lane);
                lane.road = this;
            }
        }

        /// <summary>
        /// A null drawSettings draws everything. The road arrow is raised 2 units above the base
        /// line. Lanes whose direction has a positive dot product with the road's are recoloured
        /// green before drawing, and that colour stays on the lane afterwards.
        /// </summary>
        public override void DrawDebugInfo(TrafficSystemManager.DebugDrawSettings drawSettings = null, float duration = 5, float yOffset = 0)
        {
            var direction = this.direction;
            if (drawSettings == null || drawSettings.drawRoads)
            {
                DrawArrow.Solid(m_roadBaseLine.p0 + Vector3.up * 2, m_roadBaseLine.p1 - m_roadBaseLine.p0,
                    roadColor, roadColor, 2f, 20f);
            }

            if (drawSettings == null || drawSettings.drawLanes)
            {
                for (var i = 0; i < lanes.Count; i++)
                {
                    var lane = lanes[i];
                    if (Vector3.Dot(lane.direction, direction) > 0)
                    {
                        lane.laneColor = Color.green;
                    }

                    lane.DrawDebugInfo(drawSettings, duration, yOffset);
                }
            }
        }
        
        /// <summary>
        /// Reads lanes by index on each step, so a list that changes mid-enumeration is seen at its
        /// current count.
        /// </summary>
        public override IEnumerable<Lane> getLanes()
        {
            for (int i = 0; i < lanes.Count; i++)
            {
                yield return lanes[i];
            }
        }

        /// <summary>
        /// The agent's parent is first set to the road. A VehicleAgent then has it replaced by the
        /// forward lane and is added to that lane's agents. Every agent is placed at the forward
        /// lane's start point.
        /// </summary>
        public void AddTrafficAgent(TrafficAgent trafficAgent)
        {
            trafficAgent.parent = this;

            var lane = LaneWithRoadDirection();

            if (trafficAgent is VehicleAgent vAgent)
            {
                trafficAgent.parent = lane;
                lane.agents.Add(vAgent);
            }
            trafficAgent.worldPosition = lane.startPoint;
        }

        /// <summary>
        /// With a null polygon the lanes are reset rather than clipped. startLineTouches is true
        /// when polygonBasePoint sits on p0. A lane is reset with Reset(true) when its
        /// direction-matches-road result equals startLineTouches, otherwise with Reset(false,
        /// true). Example: with the base point at p0, the forward lane gets Reset(true) and the
        /// opposite lane gets Reset(false, true).
        /// </summary>
        public void ClipLanesWithPolygon(Vector3 polygonBasePoint, IList<Vector2> polygon)
        {
            var startLineTouches =  (roadBaseLine.p0 - polygonBasePoint).sqrMagnitude < 0.0001f;
            
            for (var i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                if (polygon == null)
                {
                    if (((lane.direction - direction).sqrMagnitude < 0.0001f) == startLineTouches)
                    {
                        lane.Reset(true);
                    }
                    else
                    {
                        lane.Reset(false, true);
                    }
                }
                else
                {
                    lane.ClipWithPolygon(polygonBasePoint, polygon);
                }
            }
            hasBeenClipped?.Invoke(this);
        }

        /// <summary>
        /// True when the junction lies within 0.1 units (squared distance 0.01) of either end.
        /// </summary>
        public bool ConnectsToJunction(Junction newJunction)
        {
            return (newJunction.junctionPosition - m_roadBaseLine.p0).sqrMagnitude < 0.01f ||
                   (newJunction.junctionPosition - m_roadBaseLine.p1).sqrMagnitude < 0.01f;
        }

        /// <summary>
        /// A degenerate road whose ends coincide is handled by comparing the junction with p0.
        /// Otherwise the segment test runs with its default tolerance.
        /// </summary>
        public bool ContainsJunction(Junction newJunction)
        {
            if ((m_roadBaseLine.p0 - m_roadBaseLine.p1).sqrMagnitude <= float.Epsilon)
            {
                return (m_roadBaseLine.p0 - newJunction.junctionPosition).sqrMagnitude <= float.Epsilon;
            }
            return Utils.IsPointOnLineSegment(m_roadBaseLine.p0, m_roadBaseLine.p1, newJunction.junctionPosition);
        }
        
        public bool ContainsPoint(Vector3 point, float epsilon = 0.05f)
        {
            // Within epsilon of an end counts too: a building placed onto a road's end lands off it by rounding.
            return Utils.IsPointOnLineSegment(m_roadBaseLine.p0, m_roadBaseLine.p1, point, epsilon)
                || Vector3.Distance(point, m_roadBaseLine.p0) <= epsilon || Vector3.Distance(point, m_roadBaseLine.p1) <= epsilon;
        }
        
        /// <summary>
        /// Returns the first lane whose direction matches the road's within squared 0.00001, or
        /// null when none does.
        /// </summary>
        public Lane LaneWithRoadDirection()
        {
            Lane result;
            var direction = this.direction;
            for (var index = 0; index < lanes.Count; index++)
            {
                result = lanes[index];
                if ((direction - result.direction).sqrMagnitude < 0.00001f)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first lane that does not match the road's direction; this can be any
        /// non-matching direction, not only the exact opposite.
        /// </summary>
        public Lane LaneWithNonRoadDirection()
        {
            Lane result;
            var direction = this.direction;
            for (var index = 0; index < lanes.Count; index++)
            {
                result = lanes[index];
                if ((direction - result.direction).sqrMagnitude > 0.00001f)
                {
                    return result;
                }
            }

            return null;
        }

        public override void Simulate(float dt, bool doLogic)
        {
            for (var i = 0; i < lanes.Count; i++)
            {
                lanes[i].Simulate(dt, doLogic);
            }
        }

        /// <summary>
        /// The direction is captured before p0 moves, so lanes are sorted by the old direction.
        /// Clearing the caches makes directionAngle use the new line. Forward lanes get a new start
        /// at angle-90 and the others a new end at angle+90, each roadSize/4 from p0. Example:
        /// roadSize 10 gives 2.5. Junctions are not notified here.
        /// </summary>
        public void SetRoadStart(Vector3 newRoadStart)
        {
            var roadDirection = direction;
            m_roadBaseLine.p0 = newRoadStart;
            m_roadDirection = null;
            m_directionAngle = null;

            var horizontalShift = roadSize / 4;
            var angle = directionAngle;
            for (var i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                if ((lane.direction - roadDirection).sqrMagnitude < 0.0001f)
                {
                    Vector3 startPoint;
                    if (horizontalShift != 0)
                    {
                        startPoint = MathHelper.PointOnCircle(horizontalShift, angle - 90, m_roadBaseLine.p0);
                    }
                    else
                    {
                        startPoint = m_roadBaseLine.p0;
                    }
                    lane.SetLaneStart(startPoint);
                }
                else
                {
                    Vector3 endPoint;
                    if (horizontalShift != 0)
                    {
                        endPoint = MathHelper.PointOnCircle(horizontalShift, angle + 90, m_roadBaseLine.p0);
                    }
                    else
                    {
                        endPoint = m_roadBaseLine.p0;
                    }
                    lane.SetLaneEnd(endPoint);
                }
            }
        }

        /// <summary>
        /// Mirrors SetRoadStart at p1, with forward lanes moving their end and the others their
        /// start. The angle comes straight from MathHelper.GetAngle, unrounded, whereas
        /// SetRoadStart uses the rounded directionAngle.
        /// </summary>
        public void SetRoadEnd(Vector3 newRoadEnd)
        {
            var roadDirection = direction;
            m_roadBaseLine.p1 = newRoadEnd;
            m_roadDirection = null;
            m_directionAngle = null;

            var horizontalShift = roadSize / 4;
            var angle = MathHelper.GetAngle(m_roadBaseLine.p0, m_roadBaseLine.p1);
            for (var i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                if ((lane.direction - roadDirection).sqrMagnitude < 0.0001f)
                {
                    Vector3 endPoint;
                    if (horizontalShift != 0)
                    {
                        endPoint = MathHelper.PointOnCircle(horizontalShift, angle - 90, m_roadBaseLine.p1);
                    }
                    else
                    {
                        endPoint = m_roadBaseLine.p1;
                    }
                    lane.SetLaneEnd(endPoint);
                }
                else
                {
                    Vector3 endPoint;
                    if (horizontalShift != 0)
                    {
                        endPoint = MathHelper.PointOnCircle(horizontalShift, angle + 90, m_roadBaseLine.p1);
                    }
                    else
                    {
                        endPoint = m_roadBaseLine.p1;
                    }
                    lane.SetLaneStart(endPoint);
                }
            }
        }
        
        /// <summary>
        /// Needs at least one lane because lanes[0] is read, and clones only the first two lanes.
        /// Subclasses are built through their (id, line, lane1, lane2) constructors, so their
        /// typeMask comes from those constructors. roadColor is not copied.
        /// </summary>
        public Road Clone()
        {
            var roadType = GetType();
            
            var firstLane = lanes[0].Clone();
            var secondLane = lanes.Count > 1 ? lanes[1].Clone() : null;
            
            Road newRoad;
            if (roadType == typeof(Road))
            {
                newRoad = new Road(m_id, typeMask, m_roadBaseLine, firstLane, secondLane);
            }
            else
            {
                newRoad = (Road) System.Activator.CreateInstance(roadType, m_id, m_roadBaseLine, firstLane, secondLane);
            }

            firstLane.road = newRoad;
            if (secondLane != null)
            {
                secondLane.road = newRoad;
            }

            newRoad.name = name != null ? name + "(Cloned)" : "(Cloned)";
            newRoad.roadSize = roadSize;
            newRoad.pathWeight = pathWeight;
            return newRoad;
        }

        /// <summary>
        /// Both lookups use a 0.00001 tolerance, and either junction may be absent. The road leaves
        /// the junction at the old point and joins the one at the new point.
        /// </summary>
        public void RoadLinePointChanged(TrafficSystemManager ts, Vector3 oldPoint, Vector3 newPoint)
        {
            var oldJunction = ts.GetJunctionAtPoint(oldPoint, 0.00001f);
            oldJunction?.RemoveConnectedRoad(ts, this);
            
            var newJunction = ts.GetJunctionAtPoint(newPoint, 0.00001f);
            newJunction?.AddConnectedRoad(ts, this);
        }

        /// <summary>
        /// Increments laneLoad; ReleaseLaneAfterTrip decrements it, and TaxiWay clears isActive
        /// once the load falls to 0.
        /// </summary>
        public virtual void UseLaneForTrip(Lane lane)
        {
            lane.isActive = true;
            lane.laneLoad++;
        }
        public virtual void ReleaseLaneAfterTrip(Lane lane)
        {
            lane.isActive = true;
            lane.laneLoad--;
        }

        public override bool GetNearestPoint(Vector3 worldPoint, out Vector3 nearestPoint)
        {
            return Utils.GetClosestPointOnLineSegment(roadBaseLine.p0, roadBaseLine.p1, worldPoint, out nearestPoint);
        }
        
        /// <summary>
        /// Gives the same projection onto the base line as GetNearestPoint.
        /// </summary>
        public bool NearestPointOnRoad(Vector3 worldPoint, out Vector3 pointOnLane)
        {
            return Utils.GetClosestPointOnLineSegment(roadBaseLine.p0, roadBaseLine.p1, worldPoint, out pointOnLane);
        }

        public override object GetData()
        {
            return new RoadData(this);
        }

        /// <summary>
        /// Returns the first lane other than the given one. On a single-lane road that is the given
        /// lane itself, and for a lane not on this road it is lanes[0].
        /// </summary>
        public Lane GetOppositeTo(Lane lane)
        {
            for (var i = 0; i < lanes.Count; i++)
            {
                var connectedLane = lanes[i];
                if (connectedLane != lane)
                    return connectedLane;
            }

            return lane;
        }
        
        /// <summary>
        /// JSON snapshot of a road; the private parameterless constructor is for Newtonsoft
        /// deserialization.
        /// </summary>
        [System.Serializable]
        private class RoadData : IObjectCreator
        {
            public string name;

            public float width;

            public ulong id;

            public ulong typeMask;

            public float pathWeight;
            
            public SerializableColor color;
            
            public SerializableVector3 startPoint;

            public SerializableVector3 endPoint;

            public List<Lane.FullLaneDataProvider> lanesData;

            [JsonConstructor]
            private RoadData()
            {
            }
            
            public RoadData(Road road)
            {
                name = road.name;
                width = road.roadSize;
                id = road.id;
                typeMask = road.typeMask;
                pathWeight = road.pathWeight;
                color = road.roadColor;
                startPoint = road.roadBaseLine.p0;
                endPoint = road.roadBaseLine.p1;
                lanesData = new List<Lane.FullLaneDataProvider>(road.lanes.Count);

                foreach (var lane in road.lanes)
                {
                    lanesData.Add(lane.fullLaneData);
                }
            }

            /// <summary>
            /// A road created after this call carries id 0.
            /// </summary>
            public void ResetObjectId()
            {
                id = 0;
            }

            /// <summary>
            /// Builds the road through the private RoadData constructor and registers it with the
            /// manager before returning it.
            /// </summary>
            public TrafficAgentsParent CreateObject(TrafficSystemManager tsm)
            {
                var road = new Road(this);
                tsm.AddRoad(road);
                return road;
            }
        }
    }
}
