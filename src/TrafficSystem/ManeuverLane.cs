/*
 * Models the path a vehicle takes through a junction from lane1 into lane2, as either a plain
 * straight segment or a chain of quadratic, cubic and arc curves. The constructors call Init. For
 * curved lanes, Init runs GenerateBezier, which builds m_bezierCurves, samples them into
 * bezierPath and accumulates destination from the sampled points. Position queries turn a distance
 * along the lane into a curve index and a local parameter through GetScalarAndCurveIndex, while
 * distance and hit tests walk bezierPath in 2D. Crossing maneuver lanes are linked in both
 * directions, so a lane can deactivate its partners while it holds agents and reactivate them
 * afterwards. Agents added or removed here also change lane2's occupation.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using Geometry;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrafficSystem
{
    public class ManeuverLane : Lane
    {
        /// <summary>
        /// Serializable snapshot of a maneuver lane's geometry and lane data; CreateLane rebuilds a
        /// lane from it with no junction attached. pointsCount holds the number of control points,
        /// 1 or 2.
        /// </summary>
        [Serializable]
        public struct FullLaneData : FullLaneDataProvider
        {
            public LaneData laneData;
            public SerializableVector3 startPoint;
            public SerializableVector3 endPoint;
            public SerializableVector3 controlPoint1;
            public SerializableVector3 controlPoint2;
            public int pointsCount;
            public bool straightLine;
            public int directionChangeAngle;
            /// <summary>
            /// Presence of the second control point is read from pointsCount and not from
            /// controlPoint2, which is left at zero when absent.
            /// </summary>
            public bool hasControlPoint2 => pointsCount == 2;

            public FullLaneData(Vector3 startPoint,Vector3 endPoint, SerializableVector3 controlPoint1, SerializableVector3? controlPoint2, bool straightLine, LaneData laneData, int directionChangeAngle)
            {
                this.startPoint = startPoint;
                this.endPoint = endPoint;
                this.controlPoint1 = controlPoint1;
                // A struct constructor must assign every field, so controlPoint2 starts at zero
                // and pointsCount at 1; both are raised only when a second control point is given.
                this.controlPoint2 = Vector3.zero;
                this.pointsCount = 1;
                if (controlPoint2.HasValue)
                {
                    this.controlPoint2 = controlPoint2.Value;
                    this.pointsCount++;
                }
                this.straightLine = straightLine;
                this.laneData = laneData;
                this.directionChangeAngle = directionChangeAngle;
            }

            public Lane CreateLane()
            {
                // Because the junction is null, a rebuilt turnaround can never take the
                // extended-turnaround branch in GenerateDoubleBezier; lane1 and lane2 are resolved
                // from ids when the private constructor assigns laneData.
                return new ManeuverLane(this, null);
            }

            public LaneData GetLaneData()
            {
                return laneData;
            }
        }


        protected bool m_straightLine;
        protected Vector3 m_controlPoint1;
        /// <summary>
        /// Null for straight lanes and for curves with one control point, which GenerateBezier
        /// builds as a single quadratic.
        /// </summary>
        protected Vector3? m_controlPoint2;

        /// <summary>
        /// Sampled points of the curves; null for straight lanes, which makes most overrides below
        /// fall back to the base Lane geometry.
        /// </summary>
        private Vector3[] m_bezierPath;
        protected Bezier3D[] m_bezierCurves;

        
        
        /// <summary>
        /// Other maneuver lanes whose paths cross this one; AddIntersectedLane keeps the link
        /// present on both sides.
        /// </summary>
        protected List<ManeuverLane> m_intersectsLanes;

        private Lane m_lane1;
        private Lane m_lane2;
        private Junction m_junction;
        private int m_directionChangeAngle;

        public Vector3 controlPoint1 => m_controlPoint1;
        public Vector3? controlPoint2 => m_controlPoint2;
        public Vector3[] bezierPath
        {
            get => m_bezierPath;
            protected set => m_bezierPath = value;
        }
        public Bezier3D[] bezierCurves => m_bezierCurves;

        public List<ManeuverLane> intersectedLanes => m_intersectsLanes;

        /// <summary>
        /// Setting a non-null lane also writes its id into m_fullLaneId so the link survives
        /// serialization; assigning null leaves the stored id untouched.
        /// </summary>
        public Lane lane1
        {
            get => m_lane1;
            private set
            {
                m_lane1 = value;
                if(m_lane1 != null)
                    m_fullLaneId.SetId(m_lane1);
            }
        }

        public Lane lane2
        {
            get => m_lane2;
            private set
            {
                m_lane2 = value;
                if(m_lane2 != null)
                    m_fullLaneId.SetId2(m_lane2);
            }
        }

        public Junction junction { get => m_junction; private set => m_junction = value; }
        public int directionChangeAngle => m_directionChangeAngle;

        /// <summary>
        /// The getter builds a fresh LaneData on every read.
        /// </summary>
        public override LaneData laneData
        {
            get { return new LaneData(GetLaneId(), green, m_isActive, laneLoad, laneUsage, laneOccupation); }
            // The setter resolves both lanes by id through the traffic system manager, so those
            // lanes must already be registered there. A negative laneLoad is stored as 0 and flags
            // recalculation: for example, -1 gives laneLoad 0 and recalculateLaneLoad true.
            set
            {
                TrafficSystemManager trafficSystem =
                    DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;

                lane1 = trafficSystem.GetLaneWithId(value.laneId.GetId());
                lane2 = trafficSystem.GetLaneWithId(value.laneId.GetId2());

                green = value.green;
                m_isActive = value.isActive;
                laneLoad = Mathf.Max(0, value.laneLoad);
                recalculateLaneLoad = value.laneLoad < 0;
                laneUsage = value.laneUsage;
                laneOccupation = value.laneOccupation;
            }
        }
        /// <summary>
        /// Packs the current geometry; a null m_controlPoint2 becomes pointsCount 1 in the
        /// snapshot.
        /// </summary>
        public override FullLaneDataProvider fullLaneData
        {
            get
            {
                Vector3 startPoint = this.startPoint;
                Vector3 endPoint = this.endPoint;
                SerializableVector3 controlPoint1 = this.m_controlPoint1;
                SerializableVector3? controlPoint2 = this.m_controlPoint2;

                return new FullLaneData(startPoint, endPoint, controlPoint1, controlPoint2, m_straightLine, laneData,
                    m_directionChangeAngle);
            }
        }

        private bool m_isActive = true;
        public override bool isActive
        {
            // Independent lanes count as active. Otherwise the lane needs its own flag plus either
            // an active lane2 or an available lane2 road; this reads m_lane2 directly, so lane2 is
            // expected to be set.
            get => isIndependent || (m_isActive && (m_lane2.isActive || (m_lane2.road != null && m_lane2.road.isAvailable)));
            set
            {
                m_isActive = value;
            }
        }

        /// <summary>
        /// Reads lane1's road, so both lane1 and its road must exist.
        /// </summary>
        public override ulong typeMask => lane1.road.typeMask;

        public bool blockedIntersectedLanes => m_blockedIntersectedLanes;

        /// <summary>
        /// Straight maneuver: no curves are built, bezierPath stays null and the direction change
        /// angle is 0. m_fullLaneId is created before the lane setters run because they write into
        /// it.
        /// </summary>
        public ManeuverLane(Lane lane1, Lane lane2, Vector3 p0, Vector3 p1, Junction junction) : base(p0, p1, false)
        {
            this.m_straightLine = true;
            m_fullLaneId = new LaneId();
            this.m_junction = junction;
            this.lane1 = lane1;
            this.lane2 = lane2;
            m_directionChangeAngle = 0;
            Init();
        }

        /// <summary>
        /// The direction change angle is the unsigned angle between the lanes' directions, in whole
        /// degrees: perpendicular lanes give 90, and opposite lanes give 180.
        /// </summary>
        public ManeuverLane(Lane lane1, Lane lane2, Vector3 p0, Vector3 p1, Junction junction,
            Vector3 controlPoint1, Vector3? controlPoint2 = null) : base(p0, p1, false)
        {
            this.m_straightLine = false;
            m_fullLaneId = new LaneId();
            this.m_junction = junction;
            this.lane1 = lane1;
            this.lane2 = lane2;
            m_directionChangeAngle = Mathf.RoundToInt(Vector3.Angle(lane1.direction, lane2.direction));

            Init(controlPoint1, controlPoint2);
        }

        /// <summary>
        /// Deserialization path: the stored id is kept so SetupLanesReferences can resolve lanes
        /// later. laneData is assigned after the geometry is built, and that setter also looks up
        /// lane1 and lane2.
        /// </summary>
        private ManeuverLane(FullLaneData fullLaneData, Junction junction) : base(fullLaneData.startPoint, fullLaneData.endPoint, false)
        {
            this.m_junction = junction;
            this.m_fullLaneId = fullLaneData.laneData.laneId;
            
            Vector3? controlPoint2 = null;
            if (fullLaneData.hasControlPoint2)
            {
                controlPoint2 = fullLaneData.controlPoint2;
            }

            m_straightLine = fullLaneData.straightLine;
            if (m_straightLine)
                Init();
            else
            {
                Init(fullLaneData.controlPoint1, controlPoint2);
            }

            laneData = fullLaneData.laneData;
            m_directionChangeAngle = fullLaneData.directionChangeAngle;
        }

        /// <summary>
        /// Fills only references that are still null; call it after every lane it refers to has
        /// been registered with the manager.
        /// </summary>
        public void SetupLanesReferences()
        {
            TrafficSystemManager trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;

            lane1 ??= trafficSystem.GetLaneWithId(m_fullLaneId.GetId());
            lane2 ??= trafficSystem.GetLaneWithId(m_fullLaneId.GetId2());
        }

        /// <summary>
        /// Shared setup for both kinds of lane: a fresh intersection list, no sampled path and a
        /// red debug colour.
        /// </summary>
        private void Init()
        {
            m_intersectsLanes = new List<ManeuverLane>();

            this.bezierPath = null;
            laneColor = Color.red;
        }

        /// <summary>
        /// Init runs first because it clears bezierPath, which GenerateBezier then fills.
        /// </summary>
        private void Init(Vector3 controlPoint1, Vector3? controlPoint2)
        {
            Init();
            this.m_controlPoint1 = controlPoint1;
            this.m_controlPoint2 = controlPoint2;
            GenerateBezier(controlPoint1, controlPoint2);
        }

        /// <summary>
        /// Adding to the partner calls back into this lane, which stops at the Contains check, so
        /// both sides end up with one entry each. Returns false when the lane was already listed.
        /// </summary>
        public bool AddIntersectedLane(ManeuverLane lane)
        {
            if (m_intersectsLanes.Contains(lane)) return false;

            m_intersectsLanes.Add(lane);
            lane.AddIntersectedLane(this);
            return true;
        }

        /// <summary>
        /// Clears only this side; partner lanes keep their reference to this lane.
        /// </summary>
        public void ClearIntersectedLanes()
        {
            m_intersectsLanes.Clear();
        }

        /// <summary>
        /// Used for turnarounds (start equals end, two control points) when the junction supplies
        /// an extended setup. Builds a cubic out to an arc, the arc itself, and a cubic back to the
        /// end. turnBackPoint is the 0.5 point of the control-point line, shifted by the setup
        /// offset rotated into lane1's heading. The two arc ends lie lengthScalar either side of it
        /// along that line, where lengthScalar is the distance from startPoint to that 0.5 point;
        /// for a start 10 units away, the arc ends are 10 units each side of turnBackPoint.
        /// </summary>
        private Bezier3D[] GenerateExtendedTurnAround(Vector3 controlPoint, Vector3 controlPoint2)
        {
            Junction.ExtendedTurnAroundSetup extendedTurnAroundSetup = this.m_junction.extendedTurnAroundSetup;

            Line centrePointLine = new Line(controlPoint, controlPoint2);
            
            Vector3 turnBackPoint = Quaternion.LookRotation(lane1.direction, Vector3.up) * extendedTurnAroundSetup.offset.ToV3() + centrePointLine.GetPoint(0.5f);

            Line turnBackLine = new Line(this.startPoint,centrePointLine.GetPoint(0.5f));
            float lengthScalar = turnBackLine.length;

            
            
            Vector3 arcTurnBackPoint = turnBackPoint + centrePointLine.GetNormalizedVector() * lengthScalar;
            Vector3 arcTurnBackPoint2 = turnBackPoint - centrePointLine.GetNormalizedVector() * lengthScalar;

            // The inbound and outbound mid-point scalars choose where along the start-to-centre
            // line the outer control points of the two cubics sit.
            Vector3 turnBackCp = turnBackLine.GetPoint(extendedTurnAroundSetup.inboundRoadMidPointScalar);
            Vector3 turnBackCp2 = turnBackLine.GetPoint(extendedTurnAroundSetup.outboundRoadMidPointScalar);

            
            ArcCurve3D turnBackArc = new ArcCurve3D(turnBackPoint,turnBackLine.length, arcTurnBackPoint, arcTurnBackPoint2, false);

            // The inner control points are pushed from each arc end along the start-to-centre
            // direction, scaled by the inbound and outbound road scalars.
            Vector3 carMidTurnControl = arcTurnBackPoint + turnBackLine.GetNormalizedVector() * lengthScalar * extendedTurnAroundSetup.inboundRoadScalar;
            Vector3 carMidTurnControl2 = arcTurnBackPoint2 + turnBackLine.GetNormalizedVector() * lengthScalar * extendedTurnAroundSetup.outboundRoadScalar;
            
            return new Bezier3D[]
            {
                new CubicBezier3D(startPoint,turnBackCp,carMidTurnControl,arcTurnBackPoint),
                turnBackArc,
                new CubicBezier3D(arcTurnBackPoint2,carMidTurnControl2,turnBackCp2,endPoint)
            };
        }
        
        /// <summary>
        /// Default turnaround: a quadratic from the start to influencePoint1, an arc centred on the
        /// 0.5 point of the control-point line, then a quadratic from influencePoint2 to the end.
        /// Both quadratics share turnBackCp1, the 0.15 point of the start-to-centre line.
        /// </summary>
        private Bezier3D[] GenerateDoubleBezier(Vector3 controlPoint, Vector3 controlPoint2)
        {
            if (m_junction?.extendedTurnAroundSetup != null)
            {
                return GenerateExtendedTurnAround(controlPoint, controlPoint2);
            }
            
            Line midPointLine = new Line(controlPoint, controlPoint2);
            
            Vector3 midPointLineInfluencePoint1 = midPointLine.GetPoint(0.25f);
            Vector3 midPointLineInfluencePoint2 = midPointLine.GetPoint(0.75f);
            
            Line turnAroundOutboundLine = new Line(startPoint, midPointLine.GetPoint(0.5f));
            Line influencePointsLine1 = new Line(startPoint, midPointLineInfluencePoint1);
            Line influencePointsLine2 = new Line(startPoint, midPointLineInfluencePoint2);
            
            // Each influence point is the halfway point from the start to the 0.25 or 0.75 point
            // of the control-point line, and the arc radius is the distance from the centre to
            // influencePoint1.
            Vector3 influencePoint1 = influencePointsLine1.GetPoint(0.5f);
            Vector3 influencePoint2 = influencePointsLine2.GetPoint(0.5f);
            
            
            Vector3 turnBackCp1 = turnAroundOutboundLine.GetPoint(0.15f);
            
            ArcCurve3D turnBackArc = new ArcCurve3D(turnAroundOutboundLine.p1, (turnAroundOutboundLine.p1 - influencePoint1).magnitude,influencePoint1,influencePoint2, false);
            
            return new Bezier3D[]
            {
                new QuadraticBezier3D(startPoint, turnBackCp1, influencePoint1),
                turnBackArc,
                new QuadraticBezier3D(influencePoint2, turnBackCp1, endPoint)
            };
        }

        /// <summary>
        /// With one control point it builds a quadratic; with two and distinct ends, a cubic; with
        /// two and equal ends, a three-piece turnaround. It then samples the curves into bezierPath
        /// and recomputes destination.
        /// </summary>
        private void GenerateBezier(Vector3 controlPoint, Vector3? controlPoint2 = null)
        {
            if (controlPoint2 == null)
            {
                m_bezierCurves = new[] {new QuadraticBezier3D(startPoint, controlPoint, endPoint)};
            }
            else
            {
                if (startPoint == endPoint)
                {
                    m_bezierCurves = GenerateDoubleBezier(controlPoint, controlPoint2.Value);
                }

                else
                {
                    m_bezierCurves = new[] {new CubicBezier3D(startPoint, controlPoint, controlPoint2.Value, endPoint)};
                }
            }


            // Reset because UpdatePoints regenerates the curves on an existing lane.
            destination = 0;
            if (m_bezierCurves.Length == 1)
            {
                Bezier3D curve = m_bezierCurves[0];
                // The single curve is sampled into the static m_cachePoints buffer, which holds
                // 10,240 points and is shared by all instances. The returned count c selects the
                // part that is copied into this lane's own array.
                int c = curve.GenerateEvenlySpacedPath(0.2f, curve.OptimalDivisions(), ManeuverLane.m_cachePoints);
                m_bezierPath = new Vector3[c];
                Array.Copy(ManeuverLane.m_cachePoints, m_bezierPath, c);
                for (int i = 0; i < c; i++)
                {
                    if (i >= 2)
                    {
                        this.destination += (bezierPath[i - 1] - bezierPath[i - 2]).magnitude;
                    }
                }
                return;
            }

            
            // Only a capacity hint for the list: each curve's OptimalDivisions plus 1.
            int length = 0;
            for (int i = 0; i < m_bezierCurves.Length; i++)
            {
                length += m_bezierCurves[i].OptimalDivisions()+1;
            }

            List<Vector3> points = new List<Vector3>(length);
            
            for (int i = 0; i < m_bezierCurves.Length; i++)
            {
                // Arcs add their precomputed path points and their arc length. Other curves add
                // the distance between each new point and the point before it in the combined
                // list, which includes the join from the previous curve.
                if (m_bezierCurves[i] is ArcCurve3D arcCurve)
                {
                    points.AddRange(arcCurve.curvePath);
                    destination += arcCurve.GetArcLength();
                    continue;
                }
                foreach (Vector3 vector3 in m_bezierCurves[i].GenerateEvenlySpacedPath(0.2f, m_bezierCurves[i].OptimalDivisions()))
                {
                    points.Add(vector3);
                    if (points.Count >= 2)
                    {
                        this.destination += (points[^ 1] - points[^2]).magnitude;
                    }
                }
            }

            this.bezierPath = points.ToArray();
        }

        private bool m_blockedIntersectedLanes = false;
        /// <summary>
        /// Recolours this lane on every call, but deactivates partners only on the first call after
        /// a release; it clears each partner's own active flag.
        /// </summary>
        public void BlockIntersectedLanes()
        {
            this.laneColor = Color.magenta;
            
            if(m_blockedIntersectedLanes) return;
            
            this.m_blockedIntersectedLanes = true;

            for (int i = 0; i < m_intersectsLanes.Count; i++)
            {
                m_intersectsLanes[i].laneColor = Color.black;
                
                m_intersectsLanes[i].isActive = false;
            }
            
            
        }

        /// <summary>
        /// Does nothing while this lane still holds agents or is not blocked. Otherwise it restores
        /// the colours, reactivates the partners and sets each partner's lane1 green, so every
        /// partner needs lane1 set.
        /// </summary>
        public void ReleaseIntersectedLanes()
        {
            if (m_agents.Count > 0)
            {
                return;
            }
            if(!m_blockedIntersectedLanes) return;
            
            
            this.laneColor = Color.red;
            
            for (int i = 0; i < m_intersectsLanes.Count; i++)
            {
                m_intersectsLanes[i].laneColor = Color.red;
                m_intersectsLanes[i].isActive = true;
                m_intersectsLanes[i].lane1.green = true;
            }

            this.m_blockedIntersectedLanes = false;
        }

        /// <summary>
        /// ModifyLane moves the end points first, so the rebuilt curves start and end at the new
        /// positions; straight lanes keep a null bezierPath.
        /// </summary>
        public void UpdatePoints(Vector3 p0, Vector3 p1)
        {
            ModifyLane(p0,p1);
            
            if(!m_straightLine)
                GenerateBezier(m_controlPoint1, m_controlPoint2);
        }

        /// <summary>
        /// A curved lane stays curved. A straight lane stays straight only when both end points and
        /// both control points coincide, and a null cp2 makes the last comparison false, which
        /// turns the lane curved.
        /// </summary>
        public void UpdatePoints(Vector3 p0, Vector3 p1, Vector3 cp1, Vector3? cp2)
        {
            m_controlPoint1 = cp1;
            m_controlPoint2 = cp2;

            if (m_straightLine)
            {
                m_straightLine = p0 == p1 && p0 == m_controlPoint1 && m_controlPoint1 == m_controlPoint2;
            }
            
            this.UpdatePoints(p0,p1);
        }

        /// <summary>
        /// Skips lanes filtered out by the settings or lacking lane1. Without a sampled path, a
        /// zero-length lane gets a short arrow centred on its start along lane1's direction, and
        /// any other lane gets an arrow from start to end. Curved lanes draw the polyline with an
        /// arrowhead on its last segment.
        /// </summary>
        public override void DrawDebugInfo(TrafficSystemManager.DebugDrawSettings drawSettings = null, float duration = 5f, float yOffset = 0f)
        {
            if(drawSettings != null && !drawSettings.ShouldDrawLane(this))
                return;
            
            if(lane1 == null)
                return;
            
            Vector3 offset = Vector3.up * yOffset;
            
            if (bezierPath == null || bezierPath.Length == 1)
            {
                if(destination == 0)
                    DrawArrow.Solid(startPoint - lane1.direction * 0.25f + offset,lane1.direction*0.5f, laneColor, 0.5f, 20);
                else
                    DrawArrow.Solid(startPoint+offset, endPoint-startPoint, laneColor, 0.5f, 20);
                
                return;
            }
            
            InGameHandles.DrawPolylineLine(bezierPath,laneColor,offset);

            int lengthMinusOne = bezierPath.Length - 1;
            
            DrawArrow.Solid(bezierPath[lengthMinusOne - 1] + offset, bezierPath[lengthMinusOne] - bezierPath[lengthMinusOne - 1], laneColor, 0.75f, 20);
        }
        

        /// <summary>
        /// Gives each curve an equal share of destination, whatever its own length. With
        /// destination 30 and three curves, position 15 gives 1.5, so curve 1 at parameter 0.5.
        /// Position 33 gives curve 2 at 1.3, because only the index is clamped. A zero destination
        /// maps to curve 0 at 0.
        /// </summary>
        private float GetScalarAndCurveIndex(float positionOnPath, out int curveIndex)
        {
            if (destination == 0)
            {
                curveIndex = 0;
                return 0;
            }
            
            float scalar = (positionOnPath / destination) * m_bezierCurves.Length;
            curveIndex = Mathf.Clamp(Mathf.FloorToInt(scalar), 0, m_bezierCurves.Length - 1);
            scalar -= curveIndex;

            return scalar;
        }
        
        public override Vector3 GetLaneDirection(float positionOnLane)
        {
            if (m_bezierCurves == null)
            {
                // A straight lane with length uses the base direction; a zero-length one uses the
                // halfway blend of lane1's and lane2's directions, which is not normalized.
                if (destination > float.Epsilon)
                    return direction;

                return Vector3.Lerp(lane1.direction, lane2.direction, 0.5f);
            }
            
            
            
            int curveIndex;
            float scalar = GetScalarAndCurveIndex(positionOnLane, out curveIndex);
            
            return m_bezierCurves[curveIndex].GetPointDirection(scalar);
        }

        public override Vector3 GetWorldPosition(float positionOnLane)
        {
            if (m_bezierCurves == null)
            {
                // Straight lanes move linearly from startPoint along the base direction.
                return startPoint + direction * positionOnLane;
            }
            
            int curveIndex;
            float scalar = GetScalarAndCurveIndex(positionOnLane, out curveIndex);
            
            return m_bezierCurves[curveIndex].GetPoint(scalar);
        }

        /// <summary>
        /// No separate unclamped handling: past the end, GetScalarAndCurveIndex already yields a
        /// parameter above 1 on the last curve.
        /// </summary>
        public override Vector3 GetUnclampedWorldPosition(float positionOnLane)
        {
            return GetWorldPosition(positionOnLane);
        }

        public override Vector3[] lanePath
        {
            get
            {
                if (bezierPath == null)
                    return base.lanePath;

                return bezierPath;
            }
        }

        /// <summary>
        /// A negative start means 0 and a negative end means the full destination. Each curve
        /// between the start and end curves adds a 20-division fragment, partial only on the first
        /// and last curve, so an end on an earlier curve than the start gives an empty array.
        /// </summary>
        public override Vector3[] GetLanePath(float startDestination, float endDestination)
        {
            if (bezierPath == null)
            {
                return base.GetLanePath(startDestination, endDestination);
            }

            const int pathDivisions = 20;
            var points = new List<Vector3>((pathDivisions+1) * m_bezierCurves.Length);

            if(startDestination < 0)
                startDestination = 0;
            if(endDestination < 0)
                endDestination = destination;
            
            int startingPathIndex;
            int endingPathIndex;

            float pathNormalizedStartValue = GetScalarAndCurveIndex(startDestination, out startingPathIndex);
            float pathNormalizedEndValue = GetScalarAndCurveIndex(endDestination, out endingPathIndex);

            for (var i = startingPathIndex; i <= endingPathIndex; i++)
            {
                float minV = (i == startingPathIndex ? pathNormalizedStartValue : 0f);
                float maxV = (i == endingPathIndex ? pathNormalizedEndValue : 1f);

                var fragment = m_bezierCurves[i].GeneratePathFragment(minV, maxV, pathDivisions);
                foreach (var orientedPoint in fragment)
                {
                    points.Add(orientedPoint.position);
                }
            }

            return points.ToArray();
        }

        /// <summary>
        /// Returns -1 when the point is off the lane. Otherwise it projects the point onto every 2D
        /// segment of bezierPath and returns the accumulated 2D path length up to the nearest
        /// projection; segments with no projection still add their length.
        /// </summary>
        public override float GetDestinationForPoint(Vector3 pointOnLane, bool clamp, out bool positionIsOnLane)
        {
            if (bezierPath == null)
                return base.GetDestinationForPoint(pointOnLane, clamp, out positionIsOnLane);

            positionIsOnLane = IsPointOnLane(pointOnLane);

            if (positionIsOnLane)
            {
                var p = pointOnLane.v2Fromv3();
                var minDist = float.MaxValue;
                float pathTravelAcc = 0f;
                float destination = 0f;
                for (var i = 1; i < bezierPath.Length; i++)
                {
                    if (Utils.GetClosestPointOnLineSegment(bezierPath[i - 1].v2Fromv3(), bezierPath[i].v2Fromv3(), p, out var pointOnSegment))
                    {
                        var sqrDist = (p - pointOnSegment).sqrMagnitude;
                        if (minDist > sqrDist)
                        {
                            destination =
                                pathTravelAcc + (pointOnSegment - bezierPath[i - 1].v2Fromv3()).magnitude;
                            minDist = sqrDist;
                        }
                    }

                    pathTravelAcc += (bezierPath[i].v2Fromv3() - bezierPath[i - 1].v2Fromv3()).magnitude;
                }

                return destination;
            }

            return -1f;
        }

        public override float GetUnclampedDestinationForPoint(Vector3 pointOnLane, bool clamp, out bool positionIsOnLane)
        {
            return GetDestinationForPoint(pointOnLane, clamp, out positionIsOnLane);
        }

        public override bool NearestPointOnLane(Vector3 worldPoint, out Vector3 pointOnLane)
        {
            if (m_bezierCurves == null)
                return base.NearestPointOnLane(worldPoint, out pointOnLane);

            // The nearest point is found on the polyline in 2D through the ToV2 adapter, and the
            // height of the query point is kept, so the curved branch always reports success.
            pointOnLane = Utils.GetClosestPointOnPolyline(m_bezierPath, worldPoint.ToV2(), new Utils.PointAdapter<Vector3, Vector2>(
                        v3 =>
                        {
                            return v3.ToV2();
                        }), false).ToV3();
            pointOnLane.y = worldPoint.y;

            return true;
        }

        /// <summary>
        /// Straight lanes test one segment with a 0.001 tolerance; curved lanes test each sampled
        /// segment with the wider 0.008 tolerance and stop at the first hit.
        /// </summary>
        public override bool IsPointOnLane(Vector3 pointOnLane)
        {
            //adding an extra margin of error 
            const double errorMargin = 0.008;

            if (bezierPath == null)
            {
                var p1 = startPoint.v2Fromv3();
                var p2 = endPoint.v2Fromv3();
                var pp = pointOnLane.v2Fromv3();
                return Utils.IsPointOnLineSegment(p1, p2, pp, 0.001);
            }
            
            for (var i = 1; i < bezierPath.Length; i++)
            {
                var p1 = bezierPath[i - 1].v2Fromv3();
                var p2 = bezierPath[i].v2Fromv3();
                var pp = pointOnLane.v2Fromv3();
                if (Utils.IsPointOnLineSegment(p1, p2, pp, errorMargin))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Scratch buffer shared by every instance, used only while GenerateBezier samples a single
        /// curve.
        /// </summary>
        private static Vector3[] m_cachePoints = new Vector3[10 * 1024];

        public override void AddTrafficAgent(TrafficAgent trafficAgent, float positionOnLane = -1, bool increaseOccupation = true)
        {
            base.AddTrafficAgent(trafficAgent, positionOnLane, increaseOccupation);

            // Occupation is added to lane2 only when increaseOccupation is set; the agent's
            // occupation length is read through a cast to VehicleAgent.
            if ( m_lane2 != null & increaseOccupation) 
                m_lane2.laneOccupation += (trafficAgent as VehicleAgent).lengthOfOccupation;
        }

        public override void RemoveTrafficAgent(VehicleAgent vehicleAgent)
        {
            base.RemoveTrafficAgent(vehicleAgent);

            // Takes the agent's occupation length back off lane2 whenever lane2 is set.
            if (m_lane2 != null )
                m_lane2.laneOccupation -= vehicleAgent.lengthOfOccupation;
        }
    }
}
