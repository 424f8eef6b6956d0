/*
 * Runs a traffic simulation inside a Unity scene and exposes it to the rest of the game. Awake
 * creates the TrafficSystemManager and its connection-lane builder from serialized type
 * references. FixedUpdate then advances agents several steps per physics tick, and OnRenderObject
 * draws debug lanes and highlight meshes every frame. Route requests go through the TrafficRoute
 * graph: FindPath or GetPath turns its path points into PathPoint.Connection lists, and BuildTrip
 * turns those into a Trip of LaneSpans that StartTripForAgent hands to an agent. Highlight state
 * is a single lane, a single junction, a single trip and id-keyed trips; meshes are built when
 * that state is set and redrawn each frame with the shared static lineMaterial.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ClipperLib;
using ExtensionMethods;
using Geometry;
using Pathfinding;
using Settings;
using DrateLix;
using DrateLix.Attributes;
using DrateLix.Game.Staff;
using DrateLix.Roads;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace TrafficSystem
{
    using TSPathNode = PathNode;

    public class TrafficSystemManagerSystem : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every instance and by HighlightedObject, which uses it when
        /// given no material. Whichever of CreateLineMaterial or CreateHighlightedLaneMaterial runs
        /// first decides what it holds, and later calls leave it as it is.
        /// </summary>
        static protected Material lineMaterial;

        /// <summary>
        /// Concrete TrafficSystemManager subtype that Awake builds with Activator.CreateInstance,
        /// so it needs a public parameterless constructor.
        /// </summary>
        [SerializeField]
        [TypeReferences.ClassExtends(typeof(TrafficSystemManager), false)]
        private TypeReferences.ClassTypeReference m_trafficSystemType;
        /// <summary>
        /// IConnectionLaneBuilder implementation that Awake creates and assigns to the new traffic
        /// system before anything else uses it.
        /// </summary>
        [SerializeField]
        [TypeReferences.ClassImplements(typeof(IConnectionLaneBuilder))]
        private TypeReferences.ClassTypeReference m_connectionLaneBuilder;

        public bool drawDebugGizmos = false;

        /// <summary>
        /// Handed unchanged to every DrawDebugInfo call in OnDrawGizmos_InGame; its flags choose
        /// what is drawn.
        /// </summary>
        [SerializeField]
        [ConditionalField(nameof(drawDebugGizmos), true)]
        private TrafficSystemManager.DebugDrawSettings m_drawSettings;
        public TrafficSystemManager.DebugDrawSettings drawSettings { get { return m_drawSettings; } }

        /// <summary>
        /// Built in Awake with this manager and the same cursor object passed for both cursor
        /// arguments, then registered with Tool.
        /// </summary>
        private AgentSpawnTool m_agentSpawnTool = null;
        [SerializeField]
        private TrafficRoute m_route;

        [SerializeField]
        private GameObject m_spawnToolCursor;

        public TrafficSystemManager trafficSystem { get; private set; }

        private Mesh m_highlightedTripMesh = null;

        public Color highlightedTripColor = Color.white;

        private Trip m_highlightedTrip = null;

        /// <summary>
        /// Trips highlighted by outside callers, keyed by an id those callers choose. Each value
        /// owns a generated mesh, which SetHighlightForTrip destroys when the highlight is turned
        /// off. OnRenderObject draws each of them in red.
        /// </summary>
        private Dictionary<ulong, HighlightedTrip> m_highlightedTrips = null;

        [SerializeField]
        private Material m_highlightedLaneMaterial;
        [SerializeField]
        private Material m_highlightedJunctionMaterial;
        /// <summary>
        /// Draw list for the highlighted lane. For a ManeuverLane it holds the intersected lanes
        /// first and the lane itself last; otherwise it holds only the lane. Rebuilt each time
        /// highlightedLane changes to a non-null lane.
        /// </summary>
        IHighlightedObject[] m_highlightedLanes = null;
        private Lane m_highlightedLane = null;
        IHighlightedObject m_highlightedJunctionObject = null;
        /// <summary>
        /// One outline per laneConnections entry of the highlighted junction, in the same order. A
        /// slot stays null when no outline polygon could be produced for that lane.
        /// </summary>
        IHighlightedObject[] m_highlightedJunctionLanes = null;
        private Junction m_highlightedJunction = null;

        /// <summary>
        /// Copied from the traffic system at the end of each FixedUpdate that gets past its early
        /// returns, so the inspector shows the current value.
        /// </summary>
        [SerializeField]
        [ShowOnly]
        private int simulatedLanesCount;


        [SerializeField]
        [ShowOnly]
        private int simulatedJunctionsCount;

        /// <summary>
        /// Inspector button bound to the parameterless SaveTrafficBinary, which writes a Base64
        /// text file named after m_trafficBinaryName.
        /// </summary>
        [SerializeField]
        [InspectorButton(nameof(SaveTrafficBinary), AlignToRight = true)]
        private bool m_dumpTrafficBinary;
        [SerializeField]
        private string m_trafficBinaryName = "externalRoads";

        /// <summary>
        /// Number of traffic agent parents, counted from index 0, that the debug draw skips unless
        /// drawExternalLanes is set. It is a snapshot taken by
        /// SetupExternalTrafficAgentParentsCount.
        /// </summary>
        private int m_externaTrafficAgentParentsCount = 0;

        private Camera m_cachedMainCamera;

        /// <summary>
        /// Start and end positions of the most recent path request, written by both GetPath
        /// overloads and by GetRoute.
        /// </summary>
        protected Vector3[] m_lastTrip = new Vector3[2] { Vector3.zero, Vector3.zero };
        /// <summary>
        /// Set to false by RegenerateRoute after a build. Until something sets it back to true,
        /// later RegenerateRoute calls keep the existing nodes.
        /// </summary>
        public bool needToRebuildRoute { get; set; } = true;
        /// <summary>
        /// Rebuilds the navigation graph lazily on first access. An empty node list triggers
        /// RegenerateRoute, but that call only rebuilds while needToRebuildRoute is true.
        /// </summary>
        public TrafficRoute trafficRoute
        {
            get
            {
                if (m_route != null && m_route.nodes.Count == 0)
                    RegenerateRoute();

                return m_route;
            }
        }

        /// <summary>
        /// Multiplies Time.fixedDeltaTime to give the step length used in FixedUpdate. A value of 2
        /// makes each simulation step twice as long.
        /// </summary>
        private float m_timeSpeedRate = 1;
        protected float timeSpeedRate { 
            get { return m_timeSpeedRate; }
            set
            {
                m_timeSpeedRate = value;
            }
        }

        /// <summary>
        /// When false, FixedUpdate returns at once: agents neither move nor get repositioned, and
        /// the inspector counters stop refreshing.
        /// </summary>
        private bool m_shouldUpdate = true;
        public bool shouldUpdate {
            get
            {
                return m_shouldUpdate;
            }
            set
            {
                m_shouldUpdate = value;
            }
        }

        public Trip highlightedTrip
        {
            get
            {
                return m_highlightedTrip;
            }
            set
            {
                // The mesh is rebuilt when a different trip is set, or when the same trip now has
                // a different lastLaneDestination. Going from null to a trip stops at the first
                // test, so the null current trip is never dereferenced.
                if (m_highlightedTrip != value || (value != null && m_highlightedTrip.lastLaneDestination != value.lastLaneDestination))
                {
                    m_highlightedTrip = value;
                    highlightedTripColor = Color.white;
                    GenerateHighlightedTripMesh_Arrows();
                }
            }
        }

        /// <summary>
        /// Order matters here. The traffic system must exist before its builder is assigned.
        /// CreateHighlightedLaneMaterial runs before any render callback, so lineMaterial becomes
        /// the serialized highlight material rather than the built-in fallback.
        /// </summary>
        protected virtual void Awake()
        {
            m_cachedMainCamera = Camera.main;
            trafficSystem = Activator.CreateInstance(m_trafficSystemType) as TrafficSystemManager;
            trafficSystem.connectionLaneBuilder = Activator.CreateInstance(m_connectionLaneBuilder) as IConnectionLaneBuilder;

            m_agentSpawnTool = new AgentSpawnTool(this, m_spawnToolCursor, m_spawnToolCursor);
            Tool.RegisterTool(m_agentSpawnTool);

            CreateHighlightedLaneMaterial();

            m_highlightedTrips = new Dictionary<ulong, HighlightedTrip>();
        }

        /// <summary>
        /// Looks the road up by id and removes it. An unknown id only logs a message and changes
        /// nothing.
        /// </summary>
        private void RemoveRoadWithId(ulong roadId)
        {
            Road road = trafficSystem.GetRoadById(roadId);
            if (road == null)
            {
                UnityEngine.Debug.Log("Traffic Road with Id = " + roadId.ToString() + " not found");
                return;
            }
            trafficSystem.RemoveRoad(road);
        }

        private void RemoveJunction(Vector3 junctionPosition)
        {
            trafficSystem.RemoveJunction(junctionPosition);
        }

        

        /// <summary>
        /// Fallback material for GL drawing. It does anything only when lineMaterial is still
        /// unset, so after Awake has assigned the highlight material it returns at once.
        /// </summary>
        static void CreateLineMaterial()
        {
            if (!lineMaterial)
            {
                // Unity has a built-in shader that is useful for drawing
                // simple colored things.
                lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
                lineMaterial.hideFlags = HideFlags.HideAndDontSave;
                // Turn on alpha blending
                lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Turn backface culling off
                lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                // Turn off depth writes
                lineMaterial.SetInt("_ZWrite", 0);
            }
        }

        /// <summary>
        /// Assigns the serialized material itself, not a copy, to the static field. The culling and
        /// depth-write changes are therefore made on that shared material object.
        /// </summary>
        private void CreateHighlightedLaneMaterial()
        {
            if (!lineMaterial)
            {
                lineMaterial = m_highlightedLaneMaterial;
                lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                lineMaterial.SetInt("_ZWrite", 0);
            }
        }
        /// <summary>
        /// Draws one GL line from the lane's start point to its end point in laneColor. It returns
        /// without drawing whenever highlightedLane is null, whatever lane is passed in. GL
        /// immediate calls like these only show when made from a render callback such as
        /// OnRenderObject.
        /// </summary>
        void DrawLane(Lane lane)
        {
            if (highlightedLane == null)
                return;

            CreateLineMaterial();
            // Apply the line material
            lineMaterial.SetPass(0);

            GL.Begin(GL.LINES);
            GL.Color(lane.laneColor);
            GL.Vertex(lane.startPoint);
            GL.Vertex(lane.endPoint);
            GL.End();
        }

        /// <summary>
        /// Extrudes a polyline into a flat ribbon with two vertices per point and two triangles per
        /// segment. Three points, for example, give 6 vertices and 12 triangle indices. roadWidth
        /// sets the ribbon's width. When laneMeshDatas is given, each vertex is tinted from the
        /// direction of the lane its point belongs to; otherwise every vertex is white.
        /// </summary>
        public static Mesh GenerateMeshForPath(IList<Vector3> points, float roadWidth, float roadLength, float segmentLength, List<Trip.Utils.LaneMeshData> laneMeshDatas)
        {
            var myVertices = new Vector3[points.Count * 2];
            var colors = new Color[points.Count * 2];
            var uvCoordinates = new Vector2[myVertices.Length];

            var myTriangles = new int[2 * (points.Count - 1) * 3];   // 2 separate triangles for each road profile segment

            int vertexCounter = 0, trianglesCounter = 0;

            float roadSegmentLength = 0, prevRoadSegmentLength = 0;

            
            bool isWithDebugInfo = laneMeshDatas != null;

            int laneMeshDataCounter = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var roadSegmentDirection = Vector2.zero;

                // Adds the outgoing and incoming segment directions and normalizes the sum.
                // Interior points get the bisector of their two segments, so the ribbon bends
                // without pinching, while the end points use their single segment.
                if (i < points.Count - 1)
                {
                    roadSegmentDirection += Utils.v2Fromv3(points[(i + 1) % points.Count]) - Utils.v2Fromv3(points[i]);
                }

                if (i > 0)
                {

                    roadSegmentDirection += Utils.v2Fromv3(points[i]) - Utils.v2Fromv3(points[(i - 1 + points.Count) % points.Count]);
                }
                roadSegmentDirection.Normalize();

                // Perpendicular to the direction in the horizontal plane. The two vertices sit
                // half the width to either side of the point.
                Vector2 normalVectorToRoadSegment = new Vector2(-roadSegmentDirection.y, roadSegmentDirection.x);

                // road vertices for the current point
                myVertices[vertexCounter + 0] = points[i] + Utils.v3Fromv2(normalVectorToRoadSegment * roadWidth * 0.5f, 0);
                myVertices[vertexCounter + 1] = points[i] - Utils.v3Fromv2(normalVectorToRoadSegment * roadWidth * 0.5f, 0);
                

                Color laneColor = Color.white;
                // Maps each direction component from -1..1 to 0..1. A lane pointing along +x,
                // direction (1,0,0), is tinted (1, 0.5, 0.5).
                if (isWithDebugInfo)
                {
                    var laneMeshData = laneMeshDatas[laneMeshDataCounter];
                    // Moves to the next lane entry once the point index passes the current entry's
                    // max. It advances one entry per point, so consecutive entries are expected to
                    // each cover at least one point.
                    if (i > laneMeshData.vertices.max)
                    {
                        laneMeshData = laneMeshDatas[++laneMeshDataCounter];
                    }

                    Vector3 colorDirection = laneMeshData.lane.direction;

                    laneColor = new Color((colorDirection.x + 1) / 2, (colorDirection.y + 1) / 2, (colorDirection.z + 1) / 2);
                }

                colors[vertexCounter] = laneColor;
                colors[vertexCounter + 1] = laneColor;

                // Accumulates the length of each side edge separately. On curves the inner and
                // outer sides differ in length.
                if (vertexCounter > 0)
                {
                    roadSegmentLength += (myVertices[vertexCounter - 2] - myVertices[vertexCounter + 0]).magnitude;
                    prevRoadSegmentLength += (myVertices[vertexCounter - 1] - myVertices[vertexCounter + 1]).magnitude;
                }
                // Despite its name, this takes the smaller of the two side lengths. The V
                // coordinate is that length divided by segmentLength: with segmentLength 3, a
                // point 6 units along gets V = 2, so the texture repeats every 3 units.
                float longest = roadSegmentLength > prevRoadSegmentLength ? prevRoadSegmentLength : roadSegmentLength;
                uvCoordinates[vertexCounter] = new Vector2(0, longest / segmentLength);
                uvCoordinates[vertexCounter + 1] = new Vector2(1, longest / segmentLength);

                // 2 new triangles per step
                if (i < points.Count - 1)
                {
                    // The quad between point i and point i+1 uses vertices v, v+1, v+2 and v+3,
                    // split into triangles (v, v+2, v+1) and (v+1, v+2, v+3). This branch is
                    // skipped for the last point, so the modulo never wraps here.
                    myTriangles[trianglesCounter] = vertexCounter;
                    myTriangles[trianglesCounter + 1] = (vertexCounter + 2) % myVertices.Length;
                    myTriangles[trianglesCounter + 2] = vertexCounter + 1;

                    myTriangles[trianglesCounter + 3] = vertexCounter + 1;
                    myTriangles[trianglesCounter + 4] = (vertexCounter + 2) % myVertices.Length;
                    myTriangles[trianglesCounter + 5] = (vertexCounter + 3) % myVertices.Length;
                }

                vertexCounter += 2;
                trianglesCounter += 3 * 2;
            }

            return new Mesh()
            {
                vertices = myVertices,
                triangles = myTriangles,
                uv = uvCoordinates,
                colors = colors
            };
        }

        /// <summary>
        /// Same ribbon as the overload above, with two additions: vertices are coloured by how far
        /// the trip has progressed, and the lane ranges in laneMeshDatas are rewritten in place.
        /// Each range goes in compared against point indices and comes out as a range of mesh
        /// vertex indices, which UpdateTripMesh later recolours.
        /// </summary>
        public static Mesh GenerateMeshForPath(IList<Vector3> points, Trip trip, float roadWidth, float roadLength, float segmentLength, List<Trip.Utils.LaneMeshData> laneMeshDatas)
        {
            var myVertices = new Vector3[points.Count * 2];
            var colors = new Color[points.Count * 2];
            var uvCoordinates = new Vector2[myVertices.Length];

            var myTriangles = new int[2 * (points.Count - 1) * 3];   // 2 separate triangles for each road profile segment

            int vertexCounter = 0, trianglesCounter = 0;

            float roadSegmentLength = 0, prevRoadSegmentLength = 0;

            bool isWithDebugInfo = laneMeshDatas != null;

            int laneMeshDataCounter = 0;
            int assignedCounter = 0;


            for (var i = 0; i < points.Count; i++)
            {
                var roadSegmentDirection = Vector2.zero;

                if (i < points.Count - 1)
                {
                    roadSegmentDirection += Utils.v2Fromv3(points[(i + 1) % points.Count]) - Utils.v2Fromv3(points[i]);
                }

                if (i > 0)
                {

                    roadSegmentDirection += Utils.v2Fromv3(points[i]) - Utils.v2Fromv3(points[(i - 1 + points.Count) % points.Count]);
                }
                roadSegmentDirection.Normalize();

                Vector2 normalVectorToRoadSegment = new Vector2(-roadSegmentDirection.y, roadSegmentDirection.x);

                // road vertices for the current point
                myVertices[vertexCounter + 0] = points[i] + Utils.v3Fromv2(normalVectorToRoadSegment * roadWidth * 0.5f, 0);
                myVertices[vertexCounter + 1] = points[i] - Utils.v3Fromv2(normalVectorToRoadSegment * roadWidth * 0.5f, 0);
                

                Color laneColor = Color.white;
                if (isWithDebugInfo)
                {
                    Trip.Utils.LaneMeshData laneMeshData = laneMeshDatas[laneMeshDataCounter];
                    // When point i leaves the current lane, the entry's range becomes (first
                    // vertex of this lane, current vertex index) and is written back into the
                    // list. For example, if the first lane ends at point 4, then at i = 5 its
                    // range becomes (0, 10).
                    if (i > laneMeshData.vertices.max)
                    {
                        laneMeshData.vertices = new Geometry.Utils.Range<int>(assignedCounter, vertexCounter);
                        laneMeshDatas[laneMeshDataCounter] = laneMeshData;
                        
                        laneMeshData = laneMeshDatas[++laneMeshDataCounter];

                        assignedCounter = vertexCounter;
                    }

                    // Lanes behind routeProgress stay white. The current lane is green, and so are
                    // the captured lanes ahead of it when nextLaneCaptured is set. Every other
                    // lane ahead is orange (1, 0.46, 0).
                    int laneCounter = laneMeshData.laneIndexInRoute;

                    if (laneCounter >= trip.routeProgress)
                    {
                        if (laneCounter == trip.routeProgress || (trip.nextLaneCaptured && laneCounter > trip.routeProgress && laneCounter <= trip.routeProgress + trip.tripData.capturedLanesCount))
                        {
                            laneColor = Color.green;
                        }
                        else 
                        {
                            laneColor = new Color(1f, 0.46f, 0f);
                        }
                    }
                }


                colors[vertexCounter] = laneColor;
                colors[vertexCounter + 1] = laneColor;

                if (vertexCounter > 0)
                {
                    roadSegmentLength += (myVertices[vertexCounter - 2] - myVertices[vertexCounter + 0]).magnitude;
                    prevRoadSegmentLength += (myVertices[vertexCounter - 1] - myVertices[vertexCounter + 1]).magnitude;
                }
                float longest = roadSegmentLength > prevRoadSegmentLength ? prevRoadSegmentLength : roadSegmentLength;
                uvCoordinates[vertexCounter] = new Vector2(0, longest / segmentLength);
                uvCoordinates[vertexCounter + 1] = new Vector2(1, longest / segmentLength);

                // 2 new triangles per step
                if (i < points.Count - 1)
                {
                    myTriangles[trianglesCounter] = vertexCounter;
                    myTriangles[trianglesCounter + 1] = (vertexCounter + 2) % myVertices.Length;
                    myTriangles[trianglesCounter + 2] = vertexCounter + 1;

                    myTriangles[trianglesCounter + 3] = vertexCounter + 1;
                    myTriangles[trianglesCounter + 4] = (vertexCounter + 2) % myVertices.Length;
                    myTriangles[trianglesCounter + 5] = (vertexCounter + 3) % myVertices.Length;
                }

                vertexCounter += 2;
                trianglesCounter += 3 * 2;
            }


            // The last lane is never closed inside the loop, so its range is set here to run up to
            // the final vertex index.
            if (isWithDebugInfo)
            {
                Trip.Utils.LaneMeshData laneMeshData = laneMeshDatas[laneMeshDataCounter];
                laneMeshData.vertices = new Geometry.Utils.Range<int>(assignedCounter, myVertices.Length - 1);
                laneMeshDatas[laneMeshDataCounter] = laneMeshData;
            }

            return new Mesh()
            {
                vertices = myVertices,
                triangles = myTriangles,
                uv = uvCoordinates,
                colors = colors
            };
        }

        /// <summary>
        /// Recolours an existing trip mesh without rebuilding its geometry. It relies on the vertex
        /// ranges that the trip overload of GenerateMeshForPath stored in laneMeshDatas. Call it
        /// after the trip's progress or captured lanes change.
        /// </summary>
        public static void UpdateTripMesh(Mesh tripMesh, Trip trip, IList<Trip.Utils.LaneMeshData> laneMeshDatas)
        {
            Color[] colors = new Color[tripMesh.vertexCount];

            // While the next lane is not yet captured, this many lanes ahead of routeProgress are
            // painted red to show the pending capture. Once it is captured, the count stays 0 and
            // the green rule applies.
            int laneCaptureLength = 0;
            if (!trip.nextLaneCaptured)
            {
                laneCaptureLength = trip.GetNextLanesToCaptureCount();
            }

            foreach (var laneMeshData in laneMeshDatas)
            {
                var laneMeshDataTemp = laneMeshData;
                Color laneColor = Color.white;
                int laneCounter = laneMeshDataTemp.laneIndexInRoute;

                if (laneCounter >= trip.routeProgress)
                {
                    if (!trip.nextLaneCaptured && laneCounter > trip.routeProgress && laneCounter <= trip.routeProgress + laneCaptureLength)
                    {
                        laneColor = Color.red;
                    }
                    else if (laneCounter == trip.routeProgress || (trip.nextLaneCaptured && laneCounter > trip.routeProgress && laneCounter <= trip.routeProgress + trip.tripData.capturedLanesCount))
                    {
                        laneColor = Color.green;
                    }
                    else
                    {
                        laneColor = new Color(1f, 0.46f, 0f);
                    }
                }

                // Writes the colour over the entry's stored vertex range. Vertices outside every
                // range keep the array's default colour, (0,0,0,0).
                for (int i = laneMeshDataTemp.vertices.min; i < laneMeshDataTemp.vertices.max; i++)
                {
                    colors[i] = laneColor;
                }
            }

            tripMesh.colors = colors;
        }

        /// <summary>
        /// Debug drawing called from OnRenderObject. It first updates InGameHandles' frustum
        /// culling from the camera cached in Awake, then draws per the settings in m_drawSettings.
        /// </summary>
        private void OnDrawGizmos_InGame()
        {
            if (!drawDebugGizmos || trafficSystem == null)
                return;


            InGameHandles.UpdateFrustumCulling(m_cachedMainCamera);
            // Traffic agent parents are drawn unless independent lanes are both enabled and set to
            // be drawn alone.
            if (!m_drawSettings.drawIndependentLanes || !m_drawSettings.onlyIndependentLanes)
            {
                if (m_drawSettings.drawLanes || m_drawSettings.drawJunctions || m_drawSettings.drawRoads)
                    for (int i = m_drawSettings.drawExternalLanes ? 0 : m_externaTrafficAgentParentsCount; i < trafficSystem.m_trafficAgentParents.Count; i++)
                    {
                        var trafficAgentParent = trafficSystem.m_trafficAgentParents[i];
                        trafficAgentParent.DrawDebugInfo(m_drawSettings, 0.016f);
                    }
            }

            if (m_drawSettings.drawIndependentLanes)
            {
                for (int i = 0; i < trafficSystem.independentLanes.Count; i++)
                {
                    var lane = trafficSystem.independentLanes[i];
                    lane.DrawDebugInfo(m_drawSettings, 0.016f, 2);
                }
            }
        }

        /// <summary>
        /// Number of simulation steps per FixedUpdate. Subclasses can override it, and returning 0
        /// pauses the simulation.
        /// </summary>
        protected virtual int GetTimeScale() { return 12; }

        /// <summary>
        /// Each physics tick runs GetTimeScale() agent updates, each of length fixedDeltaTime times
        /// the rate. With a 0.02 s fixed step, rate 1 and the default 12 steps, agents advance 0.24
        /// s per tick. World positions are pushed once, after all the steps.
        /// </summary>
        private void FixedUpdate()
        {
            if (!m_shouldUpdate)
                return;

            int timeScale = GetTimeScale();

            if (timeScale == 0)
                return;

            float deltaTime = Time.fixedDeltaTime * m_timeSpeedRate;

            for (int i = 0; i < timeScale; i++)
            {
                trafficSystem.UpdateAgents(deltaTime);
            }

            trafficSystem.UpdateAgentsPositions();

            simulatedLanesCount = trafficSystem.simulatedLanesCount;
            simulatedJunctionsCount = trafficSystem.simulatedJunctionsCount;
        }

        /// <summary>
        /// Records the current parent count as the external block. Call it after the external
        /// parents are loaded and before any others are added, or the boundary lands in the wrong
        /// place.
        /// </summary>
        public void SetupExternalTrafficAgentParentsCount()
        {
            m_externaTrafficAgentParentsCount = trafficSystem.m_trafficAgentParents.Count;
        }

        /// <summary>
        /// Clears the route's nodes and refills them from the traffic system's navigation
        /// connections. It does nothing while needToRebuildRoute is false, and clears that flag
        /// after each build.
        /// </summary>
        public void RegenerateRoute()
        {
            if (!needToRebuildRoute)
                return;

            if (m_route.nodes.Count != 0)
                m_route.nodes.Clear();

            List<PathPoint> pathPoints = trafficSystem.GenerateNavigationConnections();

            Debug.Log($"Route contains {pathPoints.Count} path points");

            m_route.AddNodes(pathPoints);
            needToRebuildRoute = false;
        }

        /// <summary>
        /// Turns consecutive graph path points into the connections between them. For each pair it
        /// takes, in list order, the first connection that either lands exactly on the next point
        /// or, via HasConnectionToPoint, passes through it; a partial match yields a new Connection
        /// ending at that point. A pair with no match adds nothing, so the result can be shorter
        /// than the path.
        /// </summary>
        public static List<PathPoint.Connection> BuildTripRoute(List<NodeInfo> pathPoints)
        {
            var connections = new List<PathPoint.Connection>();

            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                var tsrPathNode = pathPoints[i].pathNode as TrafficRoute.TSRPathNode;
                var pathPointConnections = tsrPathNode.pathPointConnection.connections;


                for (int j = 0; j < pathPointConnections.Count; j++)
                {
                    var connection = pathPointConnections[j];
                    // The exact-position test and the pass-through test are checked for each
                    // connection in turn. An earlier connection that only passes through the next
                    // point is therefore chosen over a later exact match.
                    if (connection.connectedPoint.position == pathPoints[i + 1].position)
                    {

                        connections.Add(tsrPathNode.pathPointConnection.connections[j]);
                        break;
                    }
                    else if (connection.HasConnectionToPoint(pathPoints[i + 1].position))
                    {
                        connections.Add(new PathPoint.Connection(connection, pathPoints[i + 1].position));
                        break;
                    }
                }

            }

            return connections;
        }

        /// <summary>
        /// Searches the route with a fresh Seeker, released right after the query, then converts
        /// path points to connections using the same pairing as BuildTripRoute. Returns null when
        /// the route finds no path. drawPath is not read.
        /// </summary>
        protected List<PathPoint.Connection> GetPath(TrafficRoute.TrafficPathInfo pathInfo, bool drawPath = false)
        {
            var seeker = Seeker.Create();
            var pathPoints = m_route.GetPath(pathInfo, seeker);
            seeker.Release();

            if (pathPoints == null)
            {
                Debug.Log("No Path");
                return null;
            }

            Debug.Log($"path length = {pathPoints.Count}");

            var connections = new List<PathPoint.Connection>();
            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                var tsrPathNode = pathPoints[i].pathNode as TrafficRoute.TSRPathNode;
                var pathPointConnections = tsrPathNode.pathPointConnection.connections;

                for (int j = 0; j < pathPointConnections.Count; j++)
                {
                    var connection = pathPointConnections[j];
                    if (connection.connectedPoint.position == pathPoints[i + 1].position)
                    {
                        connections.Add(tsrPathNode.pathPointConnection.connections[j]);
                        break;
                    }
                    else if (connection.HasConnectionToPoint(pathPoints[i + 1].position))
                    {
                        connections.Add(new PathPoint.Connection(connection, pathPoints[i + 1].position));
                        break;
                    }
                }
            }

            // If the path stops short of the requested destination, a final connection on the end
            // lane at toPosition is appended.
            if (connections.Count > 0 && connections[connections.Count - 1].connectedPoint.position != (Vector3)pathInfo.toPosition && pathInfo.endLane != null)
                connections.Add(new PathPoint.Connection(new PathPoint(pathInfo.toPosition, pathInfo.endLane), pathInfo.endLane, ConnectionType.Lane));

            m_lastTrip[0] = pathInfo.fromPosition;
            m_lastTrip[1] = pathInfo.toPosition;

            return connections;
        }

        /// <summary>
        /// Same as the PathInfo overload, but it builds the PathInfo itself and goes through
        /// trafficRoute, which can trigger a rebuild of the graph first. No end-lane connection is
        /// appended, because a plain PathInfo carries no lanes.
        /// </summary>
        protected List<PathPoint.Connection> GetPath(Vector3 startPoint, Vector3 endPoint, TSPathNode.Mask mask, bool drawPath = false)
        {
            var navigation = this.trafficRoute;

            var pathInfo = PathInfo.Create((DrateLix.Structures.SerializableVector3)startPoint, (DrateLix.Structures.SerializableVector3)endPoint, needFullPathToPoint: true, mask: mask);

            var seeker = Seeker.Create();
            var pathPoints = navigation.GetPath(pathInfo, seeker);

            seeker.Release();

            if (pathPoints == null)
            {
                Debug.Log("No Path");
                return null;
            }

            Debug.Log("path length = " + pathPoints.Count.ToString());

            var connections = new List<PathPoint.Connection>();
            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                var tsrPathNode = pathPoints[i].pathNode as TrafficRoute.TSRPathNode;
                var pathPointConnections = tsrPathNode.pathPointConnection.connections;

                for (int j = 0; j < pathPointConnections.Count; j++)
                {
                    var connection = pathPointConnections[j];
                    if (connection.connectedPoint.position == pathPoints[i + 1].position)
                    {
                        connections.Add(tsrPathNode.pathPointConnection.connections[j]);
                        break;
                    }
                    else if (connection.HasConnectionToPoint(pathPoints[i + 1].position))
                    {
                        connections.Add(new PathPoint.Connection(connection, pathPoints[i + 1].position));
                        break;
                    }
                }
            }



            m_lastTrip[0] = startPoint;
            m_lastTrip[1] = endPoint;

            return connections;
        }

        /// <summary>
        /// Wraps the points and mask in a PathInfo that asks for the full path to the point, then
        /// delegates to the overload below.
        /// </summary>
        public static List<PathPoint.Connection> FindPath(Seeker seeker, Pathfinding.Route route, Vector3 startPoint, Vector3 endPoint, TSPathNode.Mask mask)
        {
            var pathInfo = PathInfo.Create((DrateLix.Structures.SerializableVector3)startPoint, (DrateLix.Structures.SerializableVector3)endPoint, needFullPathToPoint: true, mask: mask);

            return FindPath(seeker, route, pathInfo);
        }

        /// <summary>
        /// Static path search usable with any Route and Seeker, which the caller owns and releases.
        /// Returns null when no path exists, and an empty list when the pairing step matched
        /// nothing. drawPath and silent are not read.
        /// </summary>
        public static List<PathPoint.Connection> FindPath(Seeker seeker, Pathfinding.Route route, PathInfo pathInfo, bool drawPath= false, bool silent = false)
        {
            var pathPoints = route.GetPath(pathInfo, seeker);

            if (pathPoints == null)
            {
                return null;
            }

            // Only a TrafficRoute.TrafficPathInfo has start and end lanes; a plain PathInfo, as the
            // overload above builds, gets none added.
            TrafficRoute.TrafficPathInfo trafficInfo = pathInfo as TrafficRoute.TrafficPathInfo;

            var pathConnections = new List<PathPoint.Connection>();

            // A one-point path means start and end share a node. The result is then a single
            // connection on the start lane at fromPosition, or on a null lane when pathInfo is not
            // a TrafficPathInfo.
            if (pathPoints.Count == 1)
            {
                pathConnections.Add(new PathPoint.Connection(new PathPoint(pathInfo.fromPosition, trafficInfo?.startLane), trafficInfo?.startLane, ConnectionType.Lane));
            }
            else 
            {
                for (int i = 0; i < pathPoints.Count - 1; i++)
                {
                    var tsrPathNode = pathPoints[i].pathNode as TrafficRoute.TSRPathNode;
                    var pathPointConnections = tsrPathNode.pathPointConnection.connections;

                    bool isConnected = false;
                    // Unlike GetPath, every connection is first checked for an exact landing on
                    // the next point; only if none lands there does a second pass look for one
                    // that passes through it.
                    for (int j = 0; j < pathPointConnections.Count; j++)
                    {
                        if (pathPointConnections[j].connectedPoint.position == pathPoints[i + 1].position)
                        {
                            pathConnections.Add(tsrPathNode.pathPointConnection.connections[j]);
                            isConnected = true;
                            break;
                        }
                    }

                    if (!isConnected)
                        for (int j = 0; j < pathPointConnections.Count; j++)
                        {

                            var connection = pathPointConnections[j];
                            if (connection.HasConnectionToPoint(pathPoints[i + 1].position))
                            {
                                pathConnections.Add(new PathPoint.Connection(connection, pathPoints[i + 1].position));
                                break;
                            }
                        }
                }
            }

            if (pathConnections.Count == 0)
                return pathConnections;

            // Makes sure the list begins on the requested start lane by putting a connection on
            // that lane, at the first path point, in front of the rest.
            if (trafficInfo != null && trafficInfo.startLane != null && pathConnections[0].connectionLane != trafficInfo.startLane)
            {
                pathConnections.Insert(0, new PathPoint.Connection(new PathPoint(pathPoints[0].position, trafficInfo.startLane), trafficInfo.startLane, ConnectionType.Lane));
            }

            if (trafficInfo != null && trafficInfo.endLane != null && pathConnections[pathConnections.Count - 1].connectionLane != trafficInfo.endLane)
                pathConnections.Add(new PathPoint.Connection(new PathPoint(pathInfo.toPosition, trafficInfo.endLane), trafficInfo.endLane, ConnectionType.Lane));

            return pathConnections;
        }

        /// <summary>
        /// Maps a mask to the road type ids used by the random-route helpers, with Airliners
        /// checked before RoadStaff. Any other mask returns null, and GetRoadNames calls Contains
        /// on the result, so it needs one of those two bits.
        /// </summary>
        private List<TypeId> RoadTypesForMask(PathNode.Mask mask)
        {
            List<TypeId> roadTypes = null;

            if ((mask & PathNode.Mask.Airliners) != 0)
            {
                roadTypes = new List<TypeId>()
                {
                    "TaxiWayBig",
                    "TaxiWaySmall"
                };
            }
            else if ((mask & PathNode.Mask.RoadStaff) != 0)
            {
                roadTypes = new List<TypeId>()
                {
                    "StaffRoad",
                    "StaffRoadGrass"
                };
            }

            return roadTypes;
        }

        /// <summary>
        /// Names a road object plus which end of its base line to use: p0 when useStartPoint is
        /// true, p1 otherwise.
        /// </summary>
        public struct RoadPointDesc
        {
            public string roadObjectName;
            public bool useStartPoint;

            public RoadPointDesc(string roadObjectName, bool useStartPoint)
            {
                this.roadObjectName = roadObjectName;
                this.useStartPoint = useStartPoint;
            }

            public override string ToString()
            {
                return $"{roadObjectName}({(useStartPoint ? "start" : "end")})";
            }
        }

        /// <summary>
        /// Lists every line object, from the NewRoadBuilderManager resolved through
        /// DependencyResolver, whose type id matches the mask's road types. Every entry points at
        /// the road's start point.
        /// </summary>
        public RoadPointDesc[] GetRoadNames(PathNode.Mask mask)
        {
            var roadTypes = RoadTypesForMask(mask);

            var lineObjects = DependencyResolver.Get<NewRoadBuilderManager>(true).lineObjects;

            List<RoadPointDesc> roadPointDescs = new List<RoadPointDesc>(lineObjects.Count);

            for (int i = 0; i < lineObjects.Count; i++)
            {
                var lineObject = lineObjects[i];

                if (roadTypes.Contains(lineObject.typeId))
                {
                    roadPointDescs.Add(new RoadPointDesc(lineObject.name, true));
                }
            }

            return roadPointDescs.ToArray();
        }

        /// <summary>
        /// Picks a start road (the given one, or a random one), then keeps drawing random roads
        /// until one has a different name. It routes between the chosen ends of the two base lines.
        /// The draw loop only ends once roadNames holds a name other than the start's.
        /// </summary>
        public List<PathPoint.Connection> GetRandomRoute(RoadPointDesc[] roadNames, PathNode.Mask mask, RoadPointDesc? firstRoadSegment = null)
        {
            RoadPointDesc? fromRoadPosition = firstRoadSegment != null ? firstRoadSegment.Value : roadNames[UnityEngine.Random.Range(0, roadNames.Length)];

            var fromRoadObject = trafficSystem.GetRoadByName(fromRoadPosition.Value.roadObjectName);

            RoadPointDesc toRoad = fromRoadPosition.Value;
            while (fromRoadPosition.Value.roadObjectName == toRoad.roadObjectName)
                toRoad = roadNames[UnityEngine.Random.Range(0, roadNames.Length)];

            var toRoadObject = trafficSystem.GetRoadByName(toRoad.roadObjectName);

            Debug.Log($"Searching Road from {fromRoadPosition.Value} to {toRoad}");

            var startPoint = fromRoadPosition.Value.useStartPoint ? fromRoadObject.roadBaseLine.p0 : fromRoadObject.roadBaseLine.p1;
            var endPoint = toRoad.useStartPoint ? toRoadObject.roadBaseLine.p0 : toRoadObject.roadBaseLine.p1;

            return GetPath(startPoint, endPoint, mask, true);
        }

        /// <summary>
        /// Repeatedly draws a random road and takes whichever end of its base line is farther from
        /// startPoint, until that end differs from startPoint. It then routes there.
        /// </summary>
        public List<PathPoint.Connection> GetRandomRoute(RoadPointDesc[] roadNames, Vector3 startPoint, PathNode.Mask mask)
        {
            Vector3 toPoint = startPoint;
            while (startPoint == toPoint)
            {
                var toRoad = roadNames[UnityEngine.Random.Range(0, roadNames.Length)];

                var toRoadObject = trafficSystem.GetRoadByName(toRoad.roadObjectName);

                if ((toRoadObject.roadBaseLine.p0 - startPoint).sqrMagnitude > (toRoadObject.roadBaseLine.p1 - startPoint).sqrMagnitude)
                {
                    toPoint = toRoadObject.roadBaseLine.p0;
                }
                else
                {
                    toPoint = toRoadObject.roadBaseLine.p1;
                }
            }

            return GetPath(startPoint, toPoint, mask, true);
        }

        /// <summary>
        /// Picks a destination the same way as the route overload above, then wraps the path in a
        /// Trip. Returns null when no path is found.
        /// </summary>
        public Trip GetRandomTrip(RoadPointDesc[] roadNames, Vector3 startPoint, PathNode.Mask mask)
        {
            Vector3 toPoint = startPoint;
            while (startPoint == toPoint)
            {
                var toRoad = roadNames[UnityEngine.Random.Range(0, roadNames.Length)];

                var toRoadObject = trafficSystem.GetRoadByName(toRoad.roadObjectName);

                if ((toRoadObject.roadBaseLine.p0 - startPoint).sqrMagnitude > (toRoadObject.roadBaseLine.p1 - startPoint).sqrMagnitude)
                {
                    toPoint = toRoadObject.roadBaseLine.p0;
                }
                else
                {
                    toPoint = toRoadObject.roadBaseLine.p1;
                }
            }

            var tripPath = GetPath(startPoint, toPoint, mask, true);

            if (tripPath == null)
                return null;

            float startLaneProgress = 0;

            // When the start point lies on the first lane, the trip begins part way along that
            // lane instead of at its start.
            if (tripPath[0].connectionLane.IsPointOnLane(startPoint))
            {
                startLaneProgress = tripPath[0].connectionLane.GetDestinationForPoint(startPoint);
            }

            return new Trip(tripPath, laneProgress: startLaneProgress);
        }

        /// <summary>
        /// Resolves a descriptor to a world point: p0 of the road's base line for a start point, p1
        /// otherwise.
        /// </summary>
        public Vector3 GetWorldPointFromRoadPointDesc(RoadPointDesc roadPointDesc)
        {
            var roadObject = trafficSystem.GetRoadByName(roadPointDesc.roadObjectName);

            if (!roadPointDesc.useStartPoint)
                return roadObject.roadBaseLine.p1;

            return roadObject.roadBaseLine.p0;
        }
        /// <summary>
        /// Resolves both descriptors, stores the points as the last trip, and routes between them.
        /// </summary>
        public List<PathPoint.Connection> GetRoute(RoadPointDesc startRoad, RoadPointDesc endRoad, PathNode.Mask mask)
        {
            m_lastTrip[0] = GetWorldPointFromRoadPointDesc(startRoad);
            m_lastTrip[1] = GetWorldPointFromRoadPointDesc(endRoad);

            return GetPath(m_lastTrip[0], m_lastTrip[1], mask, true);
        }



        /// <summary>
        /// Starts from the chosen end of the named road and picks a random destination among roads
        /// matching the mask.
        /// </summary>
        protected List<PathPoint.Connection> CreateRandomTrip(RoadPointDesc startRoadDesc, PathNode.Mask mask)
        {
            var startRoad = trafficSystem.GetRoadByName(startRoadDesc.roadObjectName);

            var startPoint = startRoadDesc.useStartPoint ? startRoad.roadBaseLine.p0 : startRoad.roadBaseLine.p1;

            return CreateRandomRoute(startPoint, mask);
        }

        /// <summary>
        /// Makes up to 10 attempts, each with a new random destination, and returns the first
        /// non-empty route. Returns null when every attempt fails.
        /// </summary>
        private List<PathPoint.Connection> CreateRandomRoute(Vector3 startPoint, PathNode.Mask mask)
        {
            RoadPointDesc[] roadNames = GetRoadNames(mask);

            int tryCount = 10;
            for (int i = 0; i < tryCount; i++)
            {
                var pathPoints = GetRandomRoute(roadNames, startPoint, mask);

                if (pathPoints == null || pathPoints.Count == 0)
                {
                    Debug.Log("There is no route");
                    continue;
                }
                else
                    return pathPoints;
            }



            Debug.Log("Everything fucks ups");

            return null;
        }

        /// <summary>
        /// Same retry scheme as CreateRandomRoute, but it returns a Trip and only rejects null
        /// results.
        /// </summary>
        private Trip CreateRandomTrip(Vector3 startPoint, PathNode.Mask mask)
        {
            RoadPointDesc[] roadNames = GetRoadNames(mask);

            int tryCount = 10;
            for (int i = 0; i < tryCount; i++)
            {
                var pathPoints = GetRandomTrip(roadNames, startPoint, mask);

                if (pathPoints == null)
                {
                    Debug.Log("There is no route");
                    continue;
                }
                else
                    return pathPoints;
            }

            Debug.Log("Everything fucks ups");

            return null;
        }

        /// <summary>
        /// Builds a new trip from the agent's current trip with the second constructor argument set
        /// to true, and starts the agent on it.
        /// </summary>
        public void CreateReverseTripFroAgent(VehicleAgent trafficAgent)
        {
            Trip reverseTrip = new Trip(trafficAgent.trip, true);

            trafficSystem.StartTripForAgent(trafficAgent, reverseTrip);
        }

        /// <summary>
        /// Plans, on staff roads, from the agent's position back to its trip's start point. The
        /// start lane is the trip's last lane and the end lane is its first lane. A cyan cross
        /// marks the target. The agent is started on whatever BuildTrip returns, which may be a
        /// null trip.
        /// </summary>
        public void CreateTripToStartForAgent(VehicleAgent trafficAgent)
        {

            var pathInfo = TrafficRoute.TrafficPathInfo.Create((DrateLix.Structures.SerializableVector3)trafficAgent.worldPosition, (DrateLix.Structures.SerializableVector3)trafficAgent.trip.startPoint, needFullPathToPoint: false, mask: PathNode.Mask.RoadStaff, startLane: trafficAgent.trip.lastLane, endLane: trafficAgent.trip.firstLane);

            MeshClipper.DrawCross(Geometry.Utils.v2Fromv3(trafficAgent.trip.startPoint), 2, 10, Color.cyan, 2);

            var seeker = Seeker.Create();

            var tripInfo = BuildTrip(seeker, pathInfo);

            seeker.Release();

            trafficSystem.StartTripForAgent(trafficAgent, tripInfo.trip);
        }

        /// <summary>
        /// The agent's supportedTypeMask is cast to PathNode.Mask, so its bits must line up with
        /// the mask values used to filter roads.
        /// </summary>
        public void CreateRandomTripForTrafficAgent(TrafficAgent trafficAgent)
        {
            var trip = CreateRandomTrip(trafficAgent.worldPosition, (PathNode.Mask)trafficAgent.supportedTypeMask);

            trafficSystem.StartTripForAgent(trafficAgent, trip);
        }

        /// <summary>
        /// Draw order per frame: debug lanes, the highlighted lane, the single highlighted trip,
        /// the junction, loose highlighted objects, and finally every id-keyed trip in red.
        /// </summary>
        void OnRenderObject()
        {
            OnDrawGizmos_InGame();
            DrawHighlightedLaneMesh();
            DrawHighlightedTripMesh();
            DrawHighlightedJunctionData();
            DrawHighlightedObjects();

            foreach (var highlightedTrip in m_highlightedTrips)
            {
                DrawHighlightedTripMesh(highlightedTrip.Value.mesh, Color.red);
            }
        }

        /// <summary>
        /// Builds a seven-vertex arrow. The head is a triangle at the lane end and the shaft is a
        /// quad back to the lane start. Rotation comes from the passed lane's direction, but the
        /// vertex positions come from m_highlightedLane, so the two are expected to be the same
        /// lane.
        /// </summary>
        Mesh GenerateArrowMeshForLane(Lane lane)
        {
            if (lane.road == null)
            {
                Debug.LogError("GenerateArrowMeshForLane doesn't supports ManeuverLanes");
            }

            Quaternion rotation = Quaternion.identity;

            if (lane.direction != Vector3.zero)
            {
                rotation = Quaternion.LookRotation(lane.direction);
            }

            // The two head edges point backwards at ±20 degrees from the reversed lane direction.
            // They are 1.5 times the lane's arrowHeadLength long, and the shaft is 0.4 units wide
            // (0.2 on each side of the centre line).
            float handsAngle = 20;
            float handLength = lane.arrowHeadLength * 1.5f;
            float handWidth = 0.2f;

            float height = 0;

            Vector3 leftHand = rotation * Quaternion.Euler(0, 180 + handsAngle, 0) * new Vector3(0, 0, 1);
            Vector3 rightHand = rotation * Quaternion.Euler(0, 180 - handsAngle, 0) * new Vector3(0, 0, 1);
            Vector3 normal = rotation * Quaternion.Euler(0, 270, 0) * new Vector3(0, 0, 1);

            /*
             *                              
             *                               6
             *                             /
             *                            5  
             *                            |
             *                            4
             *                            |
             *                            3
             *                            |
             *                            2
             *                           /
             *                          1
             */

            Vector3 point0 = m_highlightedLane.endPoint + Vector3.up * height;
            Vector3 point1 = m_highlightedLane.endPoint + Vector3.up * height + leftHand * handLength;
            Vector3 point2 = m_highlightedLane.endPoint + Vector3.up * height - m_highlightedLane.direction * handLength + normal * handWidth;
            Vector3 point3 = m_highlightedLane.startPoint + Vector3.up * height + normal * handWidth;
            Vector3 point4 = m_highlightedLane.startPoint + Vector3.up * height - normal * handWidth;
            Vector3 point5 = m_highlightedLane.endPoint + Vector3.up * height - m_highlightedLane.direction * handLength - normal * handWidth;
            Vector3 point6 = m_highlightedLane.endPoint + Vector3.up * height + rightHand * handLength;

            Vector3[] vertices = new Vector3[]
            {
                point0, point1, point2, point3, point4, point5, point6
            };
            int[] triangles = new int[]
            {
                0, 1, 6,
                2, 3, 4,
                2, 4, 5
            };

            Mesh arrowMesh = new Mesh();
            arrowMesh.vertices = vertices;
            arrowMesh.triangles = triangles;
            arrowMesh.RecalculateBounds();
            arrowMesh.RecalculateNormals();
            arrowMesh.RecalculateTangents();

            return arrowMesh;
        }

        /// <summary>
        /// Builds the meshes for the highlighted lane with ribbon width 3 and texture segment
        /// length 3. Lanes without a road are treated as maneuver lanes, and their intersected
        /// lanes are shown too.
        /// </summary>
        void GenerateHighlightedLaneMesh()
        {
            if (m_highlightedLane == null)
                return;

            Mesh currentMesh;

            int meshIndex = 0;
            float segmentLength = 3;

            

            #region branching
            if (m_highlightedLane.road == null)
            {
                ManeuverLane maneuverLane = m_highlightedLane as ManeuverLane;

                if(maneuverLane != null)
                {
                    var linesToDraw = maneuverLane.intersectedLanes;

                    m_highlightedLanes = new IHighlightedObject[1 + linesToDraw.Count];

                    // Intersected lanes are always red, while the highlighted lane itself is
                    // white. That makes conflicts stand out.
                    Func<Lane, Color> colorAssignment = (l) => { return Color.red; };

                    for (int i = 0; i < linesToDraw.Count; i++)
                    {
                        var lane = linesToDraw[i];

                        currentMesh = GenerateMeshForPath(lane.lanePath, 3, lane.destination, segmentLength, null);
                        if (currentMesh != null)
                        {
                            m_highlightedLanes[meshIndex++] = new HighlightedObject<Lane>(lane, currentMesh, colorAssignment);
                        }
                    }
                }
                else
                {
                    m_highlightedLanes = new IHighlightedObject[1];
                }
            }
            else
            {
                m_highlightedLanes = new IHighlightedObject[1];
            }
            #endregion
            // The highlighted lane goes in the slot after the last intersected lane filled, which
            // is slot 0 for ordinary lanes.
            currentMesh = GenerateMeshForPath(m_highlightedLane.lanePath, 3, m_highlightedLane.destination, segmentLength, null);
            m_highlightedLanes[meshIndex] = new HighlightedObject<Lane>(m_highlightedLane, currentMesh,(l) => { return Color.white; });
        }

        /// <summary>
        /// Draws the prebuilt lane meshes. Nothing is rebuilt here, so the meshes do not follow
        /// changes in lane geometry after highlighting.
        /// </summary>
        public void DrawHighlightedLaneMesh()
        {
            if (m_highlightedLane == null)
                return;

            for (int i = 0; i < m_highlightedLanes.Length; i++)
            {
                m_highlightedLanes[i].Draw();
            }
        }

        /// <summary>
        /// Extra meshes added by callers. They stay until ClearHighlightedObjects is called and are
        /// drawn every frame.
        /// </summary>
        List<IHighlightedObject> m_highlightedObjects = new List<IHighlightedObject>();

        void DrawHighlightedObjects()
        {

            foreach (var highlightedObject in m_highlightedObjects)
            {
                highlightedObject.Draw();
            }
        }

        /// <summary>
        /// Adds a mesh with no source object. Its colour function ignores the lane argument and
        /// always returns red.
        /// </summary>
        public void AddHighlightedObject(Mesh objectMesh)
        {

            m_highlightedObjects.Add(new HighlightedObject<Lane>(null, objectMesh, (lane) => { return Color.red; }));
        }

        /// <summary>
        /// Builds a fresh Trip from the data and draws it in the given colour. This mesh is not
        /// recoloured as the trip progresses.
        /// </summary>
        public void AddHighlightedTrip(Trip.TripData tripData, Color tripColor)
        {
            var trip = new Trip(tripData);

            var objectMesh = GenerateHighlightedTripMesh(trip).mesh;
            m_highlightedObjects.Add(new HighlightedObject<Trip>(trip, objectMesh, ( t) => { return tripColor; }));
        }

        public void ClearHighlightedObjects()
        {
            m_highlightedObjects.Clear();
        }

        /// <summary>
        /// Anything drawable by the highlight passes. Draw issues an immediate-mode mesh draw, so
        /// it has to be called from a render callback.
        /// </summary>
        private interface IHighlightedObject
        {
            void Draw();
        }

        /// <summary>
        /// Pairs a mesh with the object it stands for and a colour function. The colour is
        /// evaluated on every Draw, so it can follow the source object's live state.
        /// </summary>
        private class HighlightedObject<T> : IHighlightedObject
        {
            private Mesh m_objectMesh { get; }
            private T m_sourceObject = default;
            public T sourceObject { get { return m_sourceObject; } }
            private Func<T, Color> m_objectColor;
            private Material m_material;

            /// <summary>
            /// A null material falls back to lineMaterial as it is at construction time; later
            /// changes to the static field do not reach existing objects.
            /// </summary>
            public HighlightedObject(T sourceObject , Mesh objectMesh, Func<T, Color> objectColor, Material material = null)
            {
                m_material = material;
                if (m_material == null)
                    m_material = lineMaterial;
                m_sourceObject = sourceObject;
                m_objectMesh = objectMesh;
                m_objectColor = objectColor;
            }

            /// <summary>
            /// Sets _Color on the material before the pass. Objects sharing a material therefore
            /// each get their own colour, provided each draws right after setting it. The mesh is
            /// drawn 0.1 units above its stored positions.
            /// </summary>
            public void Draw()
            {
                m_material.SetColor("_Color", m_objectColor(m_sourceObject));

                m_material.SetPass(0);

                Graphics.DrawMeshNow(m_objectMesh, new Vector3(0f, 0.1f, 0f), Quaternion.identity);
            }
        }

        /// <summary>
        /// Call after the highlighted trip's route changes in place; the setter only notices a new
        /// trip or a new last-lane destination.
        /// </summary>
        public void HighlightedTripUpdated()
        {
            GenerateHighlightedTripMesh_Arrows();
        }

        #region Generating a highlighted mesh for the current Trip
        /// <summary>
        /// Reusable buffer passed to bezier sampling in the debug drawing, so no per-call
        /// allocation is needed.
        /// </summary>
        private OrientedPoint[] m_orientedPoints = new OrientedPoint[20];

        // arrows highlight way of trip
        private void GenerateHighlightedTripMesh_Arrows()
        {
            m_highlightedTripMesh = GenerateHighlightedTripMesh(m_highlightedTrip).mesh;
        }

        /// <summary>
        /// Returns null for both items when there is no trip. Otherwise it returns the mesh
        /// together with the per-lane vertex ranges that UpdateTripMesh needs to recolour it later.
        /// </summary>
        private (Mesh mesh, List<Trip.Utils.LaneMeshData> laneMeshData) GenerateHighlightedTripMesh(Trip trip)
        {
            if (trip == null)
                    return (null, null);

            List<Trip.Utils.LaneMeshData> laneMeshData = new List<Trip.Utils.LaneMeshData>(trip.route.Length);

            var pathPoints = Trip.Utils.GetPathPointFromTrip(trip, out float segmentLength, ref laneMeshData);

            // The segment length produced by GetPathPointFromTrip is passed in the roadLength
            // position, and the texture segment length is fixed at 3; the ribbon is 3 units wide.
            return (GenerateMeshForPath(pathPoints, trip, 3, segmentLength, 3, laneMeshData), laneMeshData);
        }

        /// <summary>
        /// Debug-only drawing of each maneuver lane's bezier curves. Each curve is drawn green as
        /// given and blue after the side offset; when the debug block's condition holds, a black
        /// polyline of the sampled path is drawn as well.
        /// </summary>
        private void GenerateHighlightedTripMesh()
        {
            if (m_highlightedTrip == null)
                return;

            for (int i = 0; i < m_highlightedTrip.route.Length; i++)
            {
                Lane lane = m_highlightedTrip.route[i];

                ManeuverLane manualLane = lane as ManeuverLane;

                if (manualLane != null)
                {

                
                foreach (var bezier in manualLane.bezierCurves)
                {
                    var path = new Vector3[bezier.points.Length];
                    Array.Copy(bezier.points, path, bezier.points.Length);
                        Geometry.Utils.DrawPoly(path, 10, Color.green, 5, false, (v3) => { return new Vector2(v3.x, v3.z); }, true);
                        // For four-point curves, each pair of points is pushed along the normal of
                        // its own segment. The two inner points are pushed a second time along the
                        // normal of the middle segment.
                        if (path.Length == 4)
                    {
                        var normalVector = Geometry.Utils.NormalForVector(Geometry.Utils.v2Fromv3(path[1] - path[0]), true);
                        path[0] = path[0] + Geometry.Utils.v3Fromv2(normalVector, path[0].y);
                        path[1] = path[1] + Geometry.Utils.v3Fromv2(normalVector, path[1].y);

                        normalVector = Geometry.Utils.NormalForVector(Geometry.Utils.v2Fromv3(path[3] - path[2]), true);
                        path[2] = path[2] + Geometry.Utils.v3Fromv2(normalVector, path[2].y);
                        path[3] = path[3] + Geometry.Utils.v3Fromv2(normalVector, path[3].y);

                        normalVector = Geometry.Utils.NormalForVector(Geometry.Utils.v2Fromv3(path[2] - path[1]), true);
                        path[1] = path[1] + Geometry.Utils.v3Fromv2(normalVector, path[1].y);
                        path[2] = path[2] + Geometry.Utils.v3Fromv2(normalVector, path[2].y);

                            Geometry.Utils.DrawPoly(path, 10, Color.blue, 5, false, (v3) => { return new Vector2(v3.x, v3.z); }, true);

                            int pointsCount = 0;
                            var pathPoints = bezier.GenerateAndApplyPathToArray(m_orientedPoints);

                            var polylinePoints = new Vector3[pathPoints.Length + 1];
                            foreach (var point in pathPoints)
                            {
                                polylinePoints[pointsCount++] = point.position;
                            }

                            Geometry.Utils.DrawPoly(polylinePoints, 10, Color.black, 5, false, (v3) => { return new Vector2(v3.x, v3.z); }, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a single outline mesh for the highlighted trip. It joins the lane paths, trims
        /// the first lane at the current progress and the last at lastLaneDestination, then offsets
        /// the result with Clipper. The mesh sits 0.5 units above the path.
        /// </summary>
        private void GenerateHighlightedTripMesh_Clip()
        {
            if (m_highlightedTrip == null)
                return;

            if (m_highlightedTripMesh == null)
            {
                m_highlightedTripMesh = new Mesh();
            }

            var points = new List<Vector3>();

            for (int i = 0; i < m_highlightedTrip.route.Length; i++)
            {
                Lane lane = m_highlightedTrip.route[i];

                if (lane != null)
                {
                    Vector3[] laneFragment;

                    // -1 means no trim at that end; GetLanePath is only used when at least one end
                    // is trimmed.
                    float startPoint = -1;
                    float endPoint = -1;
                    
                    if (i == 0)
                    {
                        startPoint = m_highlightedTrip.laneProgress;
                    }
                    if (i == m_highlightedTrip.route.Length - 1)
                    {
                        endPoint = m_highlightedTrip.lastLaneDestination;
                    }

                    if (startPoint != -1 || endPoint != -1)
                    {
                        laneFragment = lane.GetLanePath(startPoint, endPoint);
                    }
                    else
                    {
                        laneFragment = lane.lanePath;
                    }
                    if (i == 0)
                    {
                        points.AddRange(laneFragment);
                    }
                    else
                    {
                        // Each later fragment drops its first point, which repeats the previous
                        // lane's last point, so the polyline has no zero-length segment at the
                        // joins.
                        points.AddRange(laneFragment.Where((v, index) => { return index >= 1; }));
                    }
                }
            }

            var outline = GenerateOutlineForPath(points);

            if (outline != null)
            {
                m_highlightedTripMesh = new Mesh();
                MeshUtils.Generate(m_highlightedTripMesh, outline, new Vector3(0f, 0.5f, 0f));
            }
        }

        /// <summary>
        /// Offsets an open polyline by 0.2 units on each side and returns the first resulting
        /// polygon, or null. Coordinates are scaled by 100 and rounded to Clipper's integer grid,
        /// using x and z; a point at (1.234, y, 5.678) becomes (123, 568).
        /// </summary>
        private List<Vector2> GenerateOutlineForPath(IList<Vector3> path)
        {
            float precision = 100;

            List<IntPoint> pathsAsIntPoints = Utils.ConvertPoints(path, (v3) => { return new IntPoint((int)Mathf.RoundToInt(v3.x * precision), (int)Mathf.RoundToInt(v3.z * precision)); });

            // Miter limit 2 and arc tolerance 0.25. Square joins and butt ends give a flat-ended
            // band with squared corners.
            ClipperOffset clipperOffset = new ClipperOffset(2, 0.25f);
            clipperOffset.AddPath(pathsAsIntPoints, ClipperLib.JoinType.jtSquare, ClipperLib.EndType.etOpenButt);

            List<List<IntPoint>> solutionPath = new List<List<IntPoint>>();
            // The delta is in scaled units: 0.2 × 100 = 20 grid units, which is 0.2 world units on
            // each side, for a band 0.4 wide.
            clipperOffset.Execute(ref solutionPath, 0.2f * precision);

            if (solutionPath.Count > 0)
            {
                return Utils.ConvertPoints(solutionPath[0], (ip) => { return new Vector2((float)ip.X / precision, (float)ip.Y / precision); });
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Turns the id-keyed highlight on or off. It does nothing when turning on with a null
        /// trip, turning on an id already present, or turning off an absent id. Turning off removes
        /// the entry and destroys its mesh; turning on builds the mesh from the trip's current
        /// state.
        /// </summary>
        public void SetHighlightForTrip(ulong uniqueId, Trip trip, bool highlightIsOn)
        {
            var foundTrip = m_highlightedTrips.ContainsKey(uniqueId);

            if (trip == null && highlightIsOn)
                return;

            if (highlightIsOn && foundTrip)
                return;

            if (!highlightIsOn && !foundTrip)
                return;

            if (!highlightIsOn)
            {
                var removedMesh = m_highlightedTrips[uniqueId].mesh;
                m_highlightedTrips.Remove(uniqueId);
                Destroy(removedMesh);
                return;
            }
            var (mesh, laneMeshData) = GenerateHighlightedTripMesh(trip);

            m_highlightedTrips[uniqueId] = new HighlightedTrip() { mesh = mesh, trip = trip, laneMeshData = laneMeshData, tsmd = this };
            return;                        
        }

        /// <summary>
        /// State of one id-keyed highlight. The mesh and laneMeshData belong together, because
        /// recolouring looks up vertices through the stored ranges. tsmd lets event handlers reach
        /// the manager.
        /// </summary>
        private class HighlightedTrip
        {
            public Mesh mesh;
            public Trip trip;
            public List<Trip.Utils.LaneMeshData> laneMeshData;
            public bool pinned = false;

            public TrafficSystemManagerSystem tsmd;

            /// <summary>
            /// The trip argument is ignored; it matches the NextPieceCaptured handler shape and
            /// always recolours this entry's own trip.
            /// </summary>
            public void UpdateHighlighted(Trip trip)
            {
                tsmd.UpdateHighlightedTrip(this);
            }
        }

        private void UpdateHighlightedTrip(HighlightedTrip highlightedTrip)
        {
            UpdateTripMesh(highlightedTrip.mesh, highlightedTrip.trip, highlightedTrip.laneMeshData);
        }

        /// <summary>
        /// Recolours the trip's mesh from its current progress; unknown ids are ignored.
        /// </summary>
        public void UpdateHighlightedTrip(ulong uniqueId)
        {
            if (!m_highlightedTrips.TryGetValue(uniqueId, out var highlightedTrip))
                return;

            UpdateHighlightedTrip(highlightedTrip);
        }

        /// <summary>
        /// Returns false both for unpinned entries and for ids that are not present.
        /// </summary>
        public bool GetPinnedStatusForHighlightedTrip(ulong uniqueId)
        {
            if (!m_highlightedTrips.TryGetValue(uniqueId, out var highlightedTrip))
                return false;

            return highlightedTrip.pinned;
        }

        /// <summary>
        /// Pinning subscribes the entry to its trip's events, so it recolours as lanes are captured
        /// and is dropped when the trip finishes. Unpinning removes both handlers. Setting the
        /// current state again does nothing, which keeps handlers from being added twice.
        /// </summary>
        public void SetPinnedForHighlightedTrip(ulong uniqueId, bool isPinned)
        {
            if (!m_highlightedTrips.TryGetValue(uniqueId, out var highlightedTrip) || highlightedTrip.pinned == isPinned)
                return;

            highlightedTrip.pinned = isPinned;

            if (isPinned)
            {
                highlightedTrip.trip.TripFinished += HighlightedTripFinished;
                highlightedTrip.trip.NextPieceCaptured += highlightedTrip.UpdateHighlighted;
            }
            else
            {
                highlightedTrip.trip.TripFinished -= HighlightedTripFinished;
                highlightedTrip.trip.NextPieceCaptured -= highlightedTrip.UpdateHighlighted;
            }

        }



        /// <summary>
        /// Removes the first entry, in dictionary order, whose trip is the same object as the
        /// finished trip.
        /// </summary>
        private void HighlightedTripFinished(Trip trip)
        {
            UInt64 keyTobeRemoved = 0;

            foreach (var highlightedTrip in m_highlightedTrips)
            {
                if (highlightedTrip.Value.trip == trip)
                {
                    keyTobeRemoved = highlightedTrip.Key;
                    break;
                }
            }
                       
            m_highlightedTrips.Remove(keyTobeRemoved);
        }

        public void DrawHighlightedTripMesh()
        {
            DrawHighlightedTripMesh(m_highlightedTripMesh, highlightedTripColor);
        }

        /// <summary>
        /// Does nothing for a null mesh. It ensures lineMaterial exists, sets the colour, and draws
        /// the mesh 0.1 units above its stored positions.
        /// </summary>
        public void DrawHighlightedTripMesh(Mesh highlightedTripMesh, Color highlightedColor)
        {
            if (highlightedTripMesh == null)
                return;

            CreateHighlightedLaneMaterial();

            lineMaterial.SetColor("_Color", highlightedColor);

            lineMaterial.SetPass(0);

            Graphics.DrawMeshNow(highlightedTripMesh, new Vector3(0f, 0.1f, 0f), Quaternion.identity);
        }

        /// <summary>
        /// Builds a Clipper outline mesh for each connection lane and one mesh for the junction
        /// area. It is called from the highlightedJunction setter, so changes to the junction's
        /// geometry after that are not picked up.
        /// </summary>
        public void GenerateHighlightedJunctionData()
        {
            if (m_highlightedJunction == null)
                return;

            var connections = m_highlightedJunction.laneConnections;

            m_highlightedJunctionLanes = new IHighlightedObject[connections.Count];

            // Inactive lanes are black, active lanes with agents are green, and active empty lanes
            // are white, all read at draw time.
            Func<Lane, Color> laneColor = (l) => l.isActive
                                    ? (l.agents.Count > 0 ? Color.green : Color.white)
                                    : Color.black;

            for (int i = 0; i < connections.Count; i++)
            {
                var lane = connections[i].connectionLane;

                Mesh connectionLaneMesh = null;
                                
                var pathList = GenerateOutlineForPath(lane.lanePath);
                if (pathList != null)
                {
                    connectionLaneMesh = new Mesh();
                    MeshUtils.Generate(connectionLaneMesh, pathList, new Vector3(0f, 0.5f, 0f));
                }


                if (connectionLaneMesh != null)
                {
                    m_highlightedJunctionLanes[i] = new HighlightedObject<Lane>(lane, connectionLaneMesh, laneColor);
                }
            }

            if (m_highlightedJunction.junctionPolygon != null)
            {
                Mesh junctionMesh = new Mesh();
                MeshUtils.Generate(junctionMesh, m_highlightedJunction.junctionPolygon, new Vector3(0f, 1f, 0f));

                m_highlightedJunctionObject = new HighlightedObject<Junction>(m_highlightedJunction, junctionMesh, (j) => Color.cyan, m_highlightedJunctionMaterial);
            }
            else
            {
                // Without a junction polygon, a 3 by 3 square centred on the junction position is
                // drawn in red instead of the cyan polygon.
                var halfOfTheSizeRect = new Vector2(3.0f, 3.0f);
                var junctionPolygonPoints = Geometry.Utils.PolygonFromRect(new Rect(m_highlightedJunction.junctionPosition.ToV2() - halfOfTheSizeRect / 2, halfOfTheSizeRect));

                Mesh junctionMesh = new Mesh();
                MeshUtils.Generate(junctionMesh, junctionPolygonPoints, new Vector3(0f, 1f, 0f));
                
                m_highlightedJunctionObject = new HighlightedObject<Junction>(m_highlightedJunction, junctionMesh, (j) => Color.red, m_highlightedJunctionMaterial);
            }
        }

        /// <summary>
        /// Also marks every external connection point with a red cross raised 1 unit. This runs
        /// every frame while a junction is highlighted.
        /// </summary>
        public void DrawHighlightedJunctionData()
        {
            if (m_highlightedJunction == null)
                return;

            for (int i = 0; i < m_highlightedJunctionLanes.Length; i++)
            {
                m_highlightedJunctionLanes[i].Draw();
            }

            m_highlightedJunctionObject?.Draw();

            foreach (var connections in m_highlightedJunction.externalConnections)
            {
                MeshClipper.DrawCross(connections.connectionPoint.position + Vector3.up, 2, Color.red, 0.016f);
            }
        }
        #region Build Traffic
        /// <summary>
        /// Plans from the agent's position to endPoint using its own type mask. If the agent is on
        /// a lane, that lane is the start and the agent's exact position is kept. Otherwise the
        /// start is snapped to the nearest lane. The end is always snapped. Missing lanes are only
        /// logged, and BuildTrip then decides.
        /// </summary>
        public TripInfo BuildTrip(VehicleAgent vehicleAgent, Vector3 endPoint)
        {
            var mask = (PathNode.Mask)vehicleAgent.supportedTypeMask;

            var startPoint = vehicleAgent.worldPosition;

            var endPointToWrite = endPoint;
            var startLane = vehicleAgent.currentMovementLane;
            if (startLane == null)
                startLane = this.GetNearestLane(startPoint, out startPoint, mask);

            var endLane = this.GetNearestLane(endPoint, out endPointToWrite, mask);

            var pathInfo = TrafficRoute.TrafficPathInfo.Create((DrateLix.Structures.SerializableVector3)startPoint, (DrateLix.Structures.SerializableVector3)endPointToWrite, needFullPathToPoint: false, mask: mask, startLane: startLane, endLane: endLane);
            
            if (startLane == null || endLane == null)
            {
                Debug.Log($"startLane = {startLane} endLane = {endLane}");
                Debug.Log($"startPoint = {startPoint} endPoint = {endPoint}");
            }
            var seeker = Seeker.Create();
            var tripInfo = BuildTrip(seeker, pathInfo);
            
            seeker.Release();

            return tripInfo;
        }

        /// <summary>
        /// Snaps both points to the nearest lanes for the mask. The Seeker belongs to the caller,
        /// who must release it.
        /// </summary>
        public TripInfo BuildTrip(Seeker seeker, Vector3 startPoint, Vector3 endPoint, PathNode.Mask typeMask)
        {
            var endPointTemp = endPoint;
            var startLane = this.GetNearestLane(startPoint, out startPoint, typeMask);
            var endLane = this.GetNearestLane(endPoint, out endPointTemp, typeMask);

            var pathInfo = TrafficRoute.TrafficPathInfo.Create((DrateLix.Structures.SerializableVector3)startPoint, (DrateLix.Structures.SerializableVector3)endPointTemp, needFullPathToPoint: false, mask: typeMask, startLane: startLane, endLane: endLane);

            if(startLane == null || endLane == null)
            {
                Debug.Log($"startLane = {startLane} endLane = {endLane}");
                Debug.Log($"startPoint = {startPoint} endPoint = {endPoint}");
            }

            return BuildTrip(seeker, pathInfo);
        }

        /// <summary>
        /// Converts a connection list into LaneSpans: one span per run of consecutive connections
        /// on the same lane, plus a leading span when the path does not start on the requested
        /// start lane. A null or empty route gives a TripInfo with no trip.
        /// </summary>
        public TripInfo BuildTrip(TrafficRoute.TrafficPathInfo trafficPathInfo, List<PathPoint.Connection> tripRoute)
        {
            if (tripRoute == null || tripRoute.Count == 0)
                {
                return new TripInfo(trafficPathInfo, null);
            }

            // Counts runs of identical lanes. Connections on lanes A, A, B, C, C give 3 spans.
            int connectedLanes = 1;
            Lane lastFoundConnection = tripRoute[0].connectionLane;
            foreach (var path in tripRoute)
            {
                if (path.connectionLane != lastFoundConnection)
                {
                    connectedLanes++;
                    lastFoundConnection = path.connectionLane;
                }
            }

            LaneSpan[] route;

            int iterationCounter = 0;

            // We've used the start lane
            if (tripRoute[0].connectionLane == trafficPathInfo.startLane)
            {
                // The path already starts on the requested lane, so no extra leading span is
                // needed.
                route = new LaneSpan[connectedLanes];

                route[0] = new LaneSpan(tripRoute[0].connectionLane);
            }
            else
            {
                route = new LaneSpan[connectedLanes + 1];

                route[0] = new LaneSpan(trafficPathInfo.startLane);
            }

            // When the start position lies on the first span's lane, the span begins at that
            // position. On a ManeuverLane the first connection is then skipped, because it is
            // covered by that span.
            if (route[0].lane.IsPointOnLane(trafficPathInfo.fromPosition))
            {
                route[0].start = route[0].lane.GetDestinationForPoint(trafficPathInfo.fromPosition);
                
                if(route[0].lane is ManeuverLane)
                {
                    iterationCounter = 1;
                }
            }

            var currentLaneIndex = 0;


            for (int i = iterationCounter; i < tripRoute.Count; i++)
            {
                var connection = tripRoute[i];

                // A new lane opens a new span. Its end is normally the destination of the
                // connected point on that lane.
                if (route[currentLaneIndex].lane != connection.connectionLane)
                {
                    route[++currentLaneIndex] = new LaneSpan(connection.connectionLane);

                    ManeuverLane maneuverLane = connection.connectionLane as ManeuverLane;

                    if (maneuverLane != null)
                    { 

                        // When a maneuver connection lands on a lane other than the maneuver
                        // itself, and more connections follow, an extra span is added. It goes on
                        // the next connection's lane, or on maneuverLane.lane2, starting at the
                        // landing point's destination with end -1.
                        if(i < tripRoute.Count - 1 && connection.connectedPoint.parent != maneuverLane)
                        {
                            var temp = maneuverLane.lane2;

                            if(i + 1 < tripRoute.Count && tripRoute[i + 1].connectionLane != temp)
                            {
                                temp = tripRoute[i + 1].connectionLane;
                            }

                            var followOnSpan = new LaneSpan(temp, connection.connectedPoint.destination, -1);

                            route[++currentLaneIndex] = followOnSpan;

                        } else
                        {
                            route[currentLaneIndex].end = connection.connectedPoint.destination;
                        }
                    }
                    else
                    {
                        route[currentLaneIndex].end = connection.connectedPoint.destination;
                    }
                }
                else
                {
                    // Another connection on the same lane extends the span to that connection's
                    // point. If that point is not ahead of the span start, the span runs to the
                    // lane's full destination instead.
                    route[currentLaneIndex].end = route[currentLaneIndex].start >= connection.connectedPoint.destination
                        ? route[currentLaneIndex].lane.destination
                        : connection.connectedPoint.destination;
                }
            }

            var lastSpanOfTrip = route[route.Length - 1];

            // The final span stops at toPosition when it lies on the requested end lane; otherwise
            // it keeps the end found above.
            if (lastSpanOfTrip.lane == trafficPathInfo.endLane)
            {
                lastSpanOfTrip.end = lastSpanOfTrip.lane.GetDestinationForPoint(trafficPathInfo.toPosition);
                route[route.Length - 1] = lastSpanOfTrip;
            }

            var trip = new Trip(route)
            {
                startPoint = trafficPathInfo.fromPosition,
                endPoint = trafficPathInfo.toPosition
            };

            return new TripInfo(trafficPathInfo, trip);
        }

        /// <summary>
        /// Tries to avoid pathfinding. If both lanes are null, there is no trip. If start and end
        /// are on the same lane with the end at or ahead of the start, the trip is a single span.
        /// Otherwise it searches, converts, and discards the trip when Trip.isValid reports false.
        /// </summary>
        public TripInfo BuildTrip(Seeker seeker, TrafficRoute.TrafficPathInfo trafficPathInfo)
        {
            if (trafficPathInfo.startLane == null && trafficPathInfo.endLane == null)
                return new TripInfo(trafficPathInfo, null);

            // A same-lane pair whose end lies behind the start falls through to a full search,
            // which can route around and come back.
            if (trafficPathInfo.startLane == trafficPathInfo.endLane)
            {
                var startPoint = trafficPathInfo.startLane.GetDestinationForPoint(trafficPathInfo.fromPosition);
                var endPoint = trafficPathInfo.endLane.GetDestinationForPoint(trafficPathInfo.toPosition);

                if (endPoint >= startPoint)
                {
                    var trip = new Trip(new[] { trafficPathInfo.startLane }, laneProgress: startPoint, lastLaneDestination: endPoint)
                    {
                        startPoint = trafficPathInfo.fromPosition,
                        endPoint = trafficPathInfo.toPosition
                    };
                    
                    return new TripInfo(trafficPathInfo, trip);
                }
            }

            // Cleared before the search, so a TrafficPathInfo reused from an earlier request
            // starts from the same state.
            trafficPathInfo.startLaneUsed = false;

            var tripRoute = FindPath(seeker, trafficRoute, trafficPathInfo );

            var tripInfo = BuildTrip(trafficPathInfo, tripRoute);

            if (tripInfo.trip != null && !tripInfo.trip.isValid)
            {
                tripInfo.trip = null;
            }

            return tripInfo;
        }

        /// <summary>
        /// Spawns an agent only when a valid trip can be built. settingsId is also used as the
        /// GameObject and agent name.
        /// </summary>
        public void SpawnAgent(Seeker seeker, string pathToPrefab, string settingsId, TrafficRoute.TrafficPathInfo trafficPathInfo)
        {
            var tripInfo = BuildTrip(seeker, trafficPathInfo);

            if (tripInfo.trip == null)
                return;


            var agentTrip = tripInfo.trip;
            agentTrip.startPoint = trafficPathInfo.fromPosition;
            agentTrip.endPoint = trafficPathInfo.toPosition;

            SpawnAgent(pathToPrefab, settingsId, settingsId, agentTrip);
        }

        /// <summary>
        /// Loads and instantiates the prefab and disables its Actor. It finds movement settings by
        /// checking staff settings first and airplane settings second, then starts a copy of the
        /// trip on the prefab's VehicleAgentProxy agent. Returns null when the prefab can't be
        /// loaded.
        /// </summary>
        public GameObject SpawnAgent(string pathToPrefab, string settingsId, string agentName, Trip agentTrip)
        {
            var agentToSpawn = ResourceLoader.Load<GameObject>(pathToPrefab);

            if (agentToSpawn == null)
                return null;

            var instantObject = Instantiate(agentToSpawn);

            if (instantObject == null)
                return null;

            instantObject.name = agentName;

            var actor = instantObject.GetComponent<Actor>();
            if (actor != null)
            {
                actor.enabled = false;
            }

            MovableUnitsSettings movableUnitsSettings = null;


            // A staff entry whose moveSettings key has no match leaves the settings null, so the
            // airplane lookup is still tried.
            if (DependencyResolver.Get<AirfieldStaffManager>(true).staffSettings.TryGetValue(settingsId, out var staffSettings))
            {
                DependencyResolver.Get<AirfieldStaffManager>(true).moveSettings.TryGetValue(staffSettings.moveSettings, out movableUnitsSettings);
            }
            if (movableUnitsSettings == null && DependencyResolver.Get<AirplanesManager>(true).airplanesSettings.TryGetValue(settingsId, out var planeSettings))
            {
                movableUnitsSettings = planeSettings.movableUnitSettings;
            }

            var vehicleAgent = instantObject.GetComponent<VehicleAgentProxy>().trafficAgent;
            vehicleAgent.agentName = agentName;
            if (movableUnitsSettings != null)
            {
                vehicleAgent.Setup(movableUnitsSettings);
            }

            // The agent gets its own Trip built from the one passed in, so the caller's trip
            // object is not what the agent runs; start and end points are copied over as well.
            Trip trip = new Trip(agentTrip);
            
            trip.startPoint = agentTrip.startPoint;
            trip.endPoint = agentTrip.endPoint;

            trafficSystem.StartTripForAgent(vehicleAgent, trip);

            instantObject.transform.position = vehicleAgent.worldPosition;
            // The model faces the agent's direction, turned round when the agent is moving
            // backward.
            instantObject.transform.rotation = Quaternion.LookRotation(vehicleAgent.movingDirection == VehicleAgent.MovingDirection.forward ? vehicleAgent.direction : -vehicleAgent.direction);

            return instantObject;
        }

        /// <summary>
        /// Returns the lane of the road nearest to the point by squared distance, and the nearest
        /// point on it. With useClampedPoints, lanes are considered even when NearestPointOnLane
        /// returns false. With &gt;=, a later lane wins a tie. Returns null, with the point at
        /// zero, when no lane qualifies.
        /// </summary>
        public static Lane GetNearestLaneOnRoad(Road road, Vector3 worldPoint, out Vector3 pointOnNearestLane, bool useClampedPoints = false)
        {
            Lane nearestLane = null;
            float nearestDistanceToLane = float.MaxValue;

            pointOnNearestLane = Vector3.zero;

            for (int i = 0; i < road.lanes.Count; i++)
            {
                var lane = road.lanes[i];
                if (lane.NearestPointOnLane(worldPoint, out var pointOnLane) || useClampedPoints)
                {
                    var distance = (worldPoint - pointOnLane).sqrMagnitude;
                    if (nearestDistanceToLane >= distance)
                    {
                        nearestLane = lane;
                        nearestDistanceToLane = distance;
                        pointOnNearestLane = pointOnLane;
                    }
                }
            }

            return nearestLane;
        }

        /// <summary>
        /// Finds the nearest road for the mask within 20 units. It then fills the list with that
        /// road's lanes that are tied for nearest to the point on the road. The list is created if
        /// null and left empty if no road is found.
        /// </summary>
        public List<Lane> GetNearestLanes(Vector3 worldPoint, out Vector3 pointOnNearestLane, ref List<Lane> nearestLanes, TSPathNode.Mask typeMask)
        {

            if (nearestLanes == null)
            {
                nearestLanes = new List<Lane>();
            }

            pointOnNearestLane = Vector3.zero;

            var nearestRoad =  GetNearestRoad(worldPoint, out var pointOnRoad, typeMask);

            if (nearestRoad != null)
            {
                GetNearestLanesOnTrafficAgentParent(nearestRoad,  pointOnRoad, out pointOnNearestLane, ref nearestLanes, true);
            }
            return nearestLanes;
        }

        public Lane GetNearestLane(Vector3 worldPoint, TSPathNode.Mask typeMask)
        {
            Vector3 pointOnNearestLane;
            return GetNearestLane(worldPoint, out pointOnNearestLane, typeMask);
        }

        /// <summary>
        /// Two-stage snap: nearest road for the mask, then the nearest lane to the point found on
        /// that road. When either stage fails, the returned lane is null and the output point falls
        /// back to the input point.
        /// </summary>
        public Lane GetNearestLane(Vector3 worldPoint, out Vector3 pointOnNearestLane, TSPathNode.Mask typeMask)
        {
            var nearestRoad = GetNearestRoad(worldPoint, out pointOnNearestLane, typeMask);

            Lane nearestLane = null;
            if (nearestRoad != null)
            {
                nearestLane = GetNearestLaneOnRoad(nearestRoad, pointOnNearestLane, out pointOnNearestLane, true);
            }

            if (nearestRoad == null || nearestLane == null)
            {
                pointOnNearestLane = worldPoint;
            }

            return nearestLane;
        }

        /// <summary>
        /// Collects every lane whose squared distance ties the best so far within 0.0001. For
        /// example, distances 5, 5.00005 and 3 give [a], then [a, b], then [c]. The list is cleared
        /// on entry, and the point returned is that of the last lane added.
        /// </summary>
        public void GetNearestLanesOnTrafficAgentParent(TrafficAgentsParent taParent, Vector3 worldPoint, out Vector3 pointOnNearestLane, ref List<Lane> nearestLanes, bool useClampedPoints = false)
        {
            const float epsilon = 0.0001f;

            float nearestDistanceOnLane = float.MaxValue;
            pointOnNearestLane = Vector3.zero;

            if (nearestLanes == null)
            {
                nearestLanes = new List<Lane>();
            }
            else
            {
                nearestLanes.Clear();
            }

            var lanes = taParent.getLanes();

            foreach (var aLane in lanes)
            {
                if (aLane.NearestPointOnLane(worldPoint, out var pointOnLane) || useClampedPoints)
                {
                    float distance = (worldPoint - pointOnLane).sqrMagnitude;

                    if (nearestDistanceOnLane >= distance 
                        || Mathf.Abs(nearestDistanceOnLane - distance) <= epsilon)
                    {
                        if (nearestLanes.Count == 0 || (Mathf.Abs(nearestDistanceOnLane - distance) < epsilon) )
                        {
                            nearestLanes.Add(aLane);
                        }
                        else
                        {
                            nearestLanes.Clear();
                            nearestLanes.Add(aLane);
                        }
                        nearestDistanceOnLane = distance;
                        pointOnNearestLane = pointOnLane;
                    }
                }
            }
        }

        public bool GetNearestPointOnTrafficAgentParent(TrafficAgentsParent taParent, Vector3 worldPoint, out Vector3 nearestPoint)
        {
            return taParent.GetNearestPoint(worldPoint, out nearestPoint);
        }

        /// <summary>
        /// Considers only roads whose typeMask shares a bit with the requested mask and whose
        /// nearest point is within 20 units (400 squared). Returns the closest one, with the later
        /// road winning ties, or null with a zero point.
        /// </summary>
        public static Road GetNearestRoad(TrafficSystemManager trafficSystem, Vector3 worldPoint, out Vector3 pointOnNearestRoad, TSPathNode.Mask typeMask)
        {
            Road nearestRoad = null;
            Vector3 pointOnRoad = Vector3.zero;
            Vector3 nearestPointOnRoad = Vector3.zero;
            float nearestDistanceToRoad = float.MaxValue;


            trafficSystem.GetTrafficAgentsParentByType<Road>((Road road) =>
                        {
                            if ((road.typeMask & (ulong)typeMask) != 0)
                            {
                                if (road.NearestPointOnRoad(worldPoint, out pointOnRoad))
                                {
                                    float distance = (worldPoint - pointOnRoad).sqrMagnitude;
                                    // check distance to road instead of distance to nearest point
                                    // sometimes we can have a situation when lane is far away
                                    // and distance from current clicking point is lower then distance from nearest point
                                    // it happends when we have two or more roads in a line, and trying to get nearest point for one of them
                                    const float maximumDistanceFromPointToRoad = 20 * 20;

                                    // The distance cap keeps a far road from being chosen just
                                    // because it is the only road with a projection. Without it, a
                                    // click near one road in a row could snap to another.
                                    if (distance <= maximumDistanceFromPointToRoad && nearestDistanceToRoad >= distance)
                                    {
                                        nearestRoad = road;
                                        nearestDistanceToRoad = distance;
                                        nearestPointOnRoad = pointOnRoad;
                                    }
                                }
                            }
                            return false;
                        });

            pointOnNearestRoad = nearestRoad != null ? nearestPointOnRoad : Vector3.zero;
            return nearestRoad;
        }

        public Road GetNearestRoad(Vector3 worldPoint, out Vector3 pointOnNearestRoad, TSPathNode.Mask typeMask)
        {
            return GetNearestRoad(trafficSystem, worldPoint, out pointOnNearestRoad, typeMask);
        }
       


        /// <summary>
        /// Unmasked variant that also adds to the caller's list the roads tied within 0.001 squared
        /// units, again only within 20 units. The list is not cleared first, so the caller should
        /// pass an empty one.
        /// </summary>
        public Road GetNearestRoads(Vector3 worldPoint, out Vector3 pointOnNearestRoad, ref List<Road> roads)
        {
            Road nearestRoad = null;
            Vector3 pointOnRoad = Vector3.zero;
            Vector3 nearestPointOnRoad = Vector3.zero;
            float nearestDistanceToRoad = float.MaxValue;
            // Lambdas cannot capture ref parameters, so the list reference is copied into a local
            // first.
            var refRoads = roads;

            trafficSystem.GetTrafficAgentsParentByType<Road>((Road road) =>
            {
                if (road.NearestPointOnRoad(worldPoint, out pointOnRoad))
                {
                    float distance = (worldPoint - pointOnRoad).sqrMagnitude;

                    const float maximumDistanceFromPointToRoad = 20 * 20;

                    if (distance <= maximumDistanceFromPointToRoad && nearestDistanceToRoad >= distance)
                    {
                        if (refRoads.Count == 0 || (Mathf.Abs(nearestDistanceToRoad - distance) < 0.001f) )
                        {
                            refRoads.Add(road);
                        }
                        else
                        {
                            refRoads.Clear();
                            refRoads.Add(road);
                        }

                        nearestRoad = road;
                        nearestDistanceToRoad = distance;
                        nearestPointOnRoad = pointOnRoad;
                    }
                }
                return false;
            });

            pointOnNearestRoad = nearestRoad != null ? nearestPointOnRoad : Vector3.zero;
            return nearestRoad;
        }


        public Junction GetJunctionAtPoint(Vector3 worldPoint, float epsilon = 0.00001f)
        {
            return trafficSystem.GetJunctionAtPoint(worldPoint, epsilon);
        }

        public Junction GetJunctionForPoint(Vector3 worldPoint)
        {
            return trafficSystem.GetJunctionForPoint(worldPoint);
        }

        /// <summary>
        /// Unlike the road helpers, a lane counts only when NearestPointOnLane succeeds, and there
        /// is no distance limit. Returns null with a zero point when no lane qualifies.
        /// </summary>
        public Lane GetNearestLaneInJunction(Junction junction, Vector3 worldPoint, out Vector3 pointOnNearestLane)
        {
            Lane nearestLane = null;
            float nearestDistanceToLane = float.MaxValue;

            pointOnNearestLane = Vector3.zero;

            var lanes = junction.getLanes();
            foreach (var aLane in lanes)
            {
                if (aLane.NearestPointOnLane(worldPoint, out var pointOnLane))
                {
                    var distance = (worldPoint - pointOnLane).sqrMagnitude;
                    if (nearestDistanceToLane >= distance)
                    {
                        nearestLane = aLane;
                        nearestDistanceToLane = distance;
                        pointOnNearestLane = pointOnLane;
                    }
                }
            }

            return nearestLane;
        }

        /// <summary>
        /// Console-style lookup. Type "l" or "lane" builds a LaneId from all the ids, highlights
        /// the lane, moves the camera to its start point, and logs its usage figures. Type "j" or
        /// "junction" uses ids[0]. Returns false for an unknown type or id.
        /// </summary>
        public bool HighlightObject(string objectType, ulong[] ids)
        {
            if (objectType == "l" || objectType == "lane")
            {
                Lane.LaneId laneId = new Lane.LaneId(ids);
                Lane lane = trafficSystem.GetLaneWithId(laneId);

                if (lane == null)
                    return false;

                var _camera = DependencyResolver.Get<SHCamera>(true);
                _camera.GoTo(lane.startPoint);

                highlightedLane = lane;

                string independent = lane.isIndependent ? "(independent)" : "";

                Debug.Log($"usage: {lane.laneUsage} load: {lane.laneLoad} occupation: {lane.laneOccupation} {independent}");

                return true;
            }

            if (objectType == "j" || objectType == "junction")
            {
                Junction junction = trafficSystem.GetJunctionWithId(ids[0]);

                if (junction == null)
                    return false;

                highlightedJunction = junction;

                var _camera = DependencyResolver.Get<SHCamera>(true);
                _camera.GoTo(junction.junctionPosition);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Lane ids use ids[0] and ids[1], with the second taken as 0 when absent, and resetting a
        /// lane clears its usage. Junctions only log an error. The return value says whether the
        /// object was found.
        /// </summary>
        public bool ResetObject(string objectType, ulong[] ids)
        {
            if (objectType == "l" || objectType == "lane")
            {
                Lane lane = trafficSystem.GetLaneWithId(new Lane.LaneId(ids[0] ,ids.Length > 1 ? ids[1] : 0));

                if (lane != null)
                {
                    lane.ResetUsage();
                }

                return lane != null;
            }

            if (objectType == "j" || objectType == "junction")
            {
                Junction junction = trafficSystem.GetJunctionWithId(ids[0]);

                if (junction != null)
                    Debug.LogError("No Implemented");

                return junction != null;
            }

            return false;
        }

        /// <summary>
        /// Sets laneLoad, laneUsage, laneOccupation, or isActive (any non-zero value means true) on
        /// the lane. Returns false for an unknown lane or property name.
        /// </summary>
        public bool ModifyLaneData(ulong[] ids, string laneProperty, int newValue)
        {
            Lane lane = trafficSystem.GetLaneWithId(new Lane.LaneId(ids[0], ids.Length > 1 ? ids[1] : 0));

            if (lane == null)
                return false;

            if (laneProperty == "laneLoad")
            {
                lane.laneLoad = newValue;
            }
            else if (laneProperty == "laneUsage")
            {

                lane.laneUsage = newValue;
            }
            else if (laneProperty == "laneOccupation")
            {
                lane.laneOccupation = newValue;
            }
            else if (laneProperty == "isActive")
            {
                lane.isActive = newValue != 0;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Setting a new junction rebuilds its meshes right away. Setting null drops them, and
        /// setting the same junction again does nothing.
        /// </summary>
        public Junction highlightedJunction
        {
            get
            {
                return m_highlightedJunction;
            }
            set
            {
                if (m_highlightedJunction == value)
                    return;

                m_highlightedJunction = value;

                if (m_highlightedJunction == null)
                {
                    m_highlightedJunctionLanes = null; 
                    m_highlightedJunctionObject = null;
                    return; 
                }

                m_highlightedJunction = value;

                GenerateHighlightedJunctionData();
            }
        }

        /// <summary>
        /// Setting a new non-null lane rebuilds its meshes. A null lane keeps the old array, but
        /// drawing checks m_highlightedLane and skips it.
        /// </summary>
        public Lane highlightedLane
        {
            get
            {
                return m_highlightedLane;
            }
            set
            {
                if (m_highlightedLane == value)
                    return;

                m_highlightedLane = value;

                GenerateHighlightedLaneMesh();
            }
        }

        /// <summary>
        /// Junction is checked before lane and road, and whichever matches clears the other kind of
        /// highlight. A road highlights its lane that runs with the road's direction, or else the
        /// other lane. Any other parent type changes nothing.
        /// </summary>
        public void SetHighlightedObject(TrafficAgentsParent trafficAgentsParent)
        {
            var lane = trafficAgentsParent as Lane;
            var junction = trafficAgentsParent as Junction;
            var road = trafficAgentsParent as Road;

            if (junction != null)
            {
                highlightedJunction = junction;
                highlightedLane = null;
                return;
            }
            else if (lane != null)
            {
                highlightedLane = lane;
                highlightedJunction = null;
                return;
            }
            else if (road != null)
            {
                highlightedLane = road.LaneWithRoadDirection() ?? road.LaneWithNonRoadDirection();
                highlightedJunction = null;
                return;
            }
        }

        /// <summary>
        /// Solves a·t² + v·t = distance for the smallest non-negative t, where a is the coefficient
        /// as passed in. For example, v = 2, a = 1, distance 3 gives roots -3 and 1, so the result
        /// is 1. With zero acceleration, or no real root, it falls back to distance / v.
        /// </summary>
        private static float GetTimeForMovementDistance(float startVelocity, float acceleration, float startDestination, float endDestination)
        {
            if (Mathf.Abs(acceleration) < float.Epsilon)
            {
                return (endDestination - startDestination) / startVelocity;
            }

            float b = startVelocity;

            float d = b * b - 4f * acceleration * (startDestination - endDestination);
            float secondPart = -b / (2f * acceleration);

            float result;

            if (d > 0f)
            {
                float firstPart = Mathf.Sqrt(d) / (2f * acceleration);

                float option1 = secondPart - firstPart;
                float option2 = secondPart + firstPart;

                result = Mathf.Min(option1, option2);
                if (result < 0)
                {
                    result = Mathf.Max(option1, option2);
                }
            }
            else if (Mathf.Abs(d) <= float.Epsilon)
            {
                result = secondPart;
            }
            else
            {
                result = (endDestination - startDestination) / startVelocity;
            }

            return result;
        }

        /// <summary>
        /// Splits the drive into a speed-up, a cruise and a slow-down. If the limit for the
        /// distance equals maxVelocity, the agent cruises between accelerating and braking towards
        /// nextVelocity. Otherwise the slow-down takes whatever distance the speed-up leaves. The
        /// result is the sum of the three times.
        /// </summary>
        private static float GetTimeOnLane(VehicleAgent trafficAgent, float startVelocity, float maxVelocity, float acceleration, float deceleration, float startDestinationOnLane, float endDestination, float nextVelocity)
        {
            float movingDistance = endDestination - startDestinationOnLane;

            float maxAllowedVelocityOnLane = IntelligentDriver.MaximumVelocityForDistance(trafficAgent, startVelocity, maxVelocity, nextVelocity, movingDistance);

            float speedUpDistance = IntelligentDriver.VelocityChangeDistance(startVelocity, maxAllowedVelocityOnLane, acceleration);

            float holdVelocityDistance;
            float speedDownDistance;
            if (Mathf.Abs(maxAllowedVelocityOnLane - maxVelocity) <= float.Epsilon)
            {
                // can achieve max allowed velocity before changing lanes
                speedDownDistance = IntelligentDriver.VelocityChangeDistance(maxAllowedVelocityOnLane, nextVelocity, deceleration);

                holdVelocityDistance = movingDistance - speedUpDistance - speedDownDistance;
            }
            else
            {
                // can't achieve max allowed velocity
                speedDownDistance = movingDistance - speedUpDistance;
                holdVelocityDistance = 0;
            }

            var timeToSpeedUp = GetTimeForMovementDistance(startVelocity, acceleration, 0, speedUpDistance);
            var holdVelocityTime = GetTimeForMovementDistance(maxAllowedVelocityOnLane, 0, 0, holdVelocityDistance);
            var speedDownTime = GetTimeForMovementDistance(maxAllowedVelocityOnLane, deceleration, 0, speedDownDistance);


            return timeToSpeedUp + holdVelocityTime + speedDownTime;
        }

        /// <summary>
        /// Estimates the time from start on startLane to end on endLane along the trip's lanes.
        /// Lanes with the same speed limit for the agent are grouped into one stretch. When the
        /// limit changes, the stretch so far is timed, braking or speeding towards the new limit,
        /// and the new lane is then timed whole at its limit. Half the agent's length is allowed
        /// for at each change.
        /// </summary>
        public static float GetTimeForTripPart(VehicleAgent trafficAgent, Vector3 start, Vector3 end, Trip.TripData tripData, float startVelocity, Lane.LaneId startLane, Lane.LaneId endLane)
        {


            float time = 0;

            // An invalid start lane id means timing starts at the first lane, with none of it
            // skipped.
            bool readyToCountTime = !startLane.IsValid();

            float currentVelocity = startVelocity;

            float maxAllowedVelocityOnCurrentLane = trafficAgent.MaxAllowedVelocityForLane(tripData.lanes[0].lane);



            float distanceToLaneEnd = 0;
            Lane currentLane = null;
            for (int i = 0; i < tripData.lanes.Length; i++)
            {
                currentLane = tripData.lanes[i].lane;
                if (currentLane == null)
                    continue;

                if (readyToCountTime == false)
                {
                    if (!startLane.IsIdOfLane(currentLane))
                        continue;

                    maxAllowedVelocityOnCurrentLane = trafficAgent.MaxAllowedVelocityForLane(currentLane);

                    // Starts negative so that adding the lane's length leaves the remaining part.
                    // For a 50-unit lane entered at 20, -20 + 50 = 30.
                    distanceToLaneEnd = - currentLane.GetDestinationForPoint(start);

                    readyToCountTime = true;
                }

                var maxAllowedVelocityOnLane = trafficAgent.MaxAllowedVelocityForLane(currentLane);

                // An unchanged limit only adds the lane's length to the stretch, and stops at the
                // end lane.
                if (maxAllowedVelocityOnLane == maxAllowedVelocityOnCurrentLane)
                {
                    distanceToLaneEnd += currentLane.destination;
                    if (endLane.IsIdOfLane(currentLane))
                        break;
                    else
                        continue;
                }



                if (distanceToLaneEnd > 0)
                {
                    time += GetTimeOnLane(trafficAgent, currentVelocity, maxAllowedVelocityOnCurrentLane, trafficAgent.maxAcceleration, -trafficAgent.comfortDeceleration, 0, distanceToLaneEnd < trafficAgent.length / 2 ? distanceToLaneEnd : distanceToLaneEnd - trafficAgent.length / 2, maxAllowedVelocityOnLane);

                    float additionalTime = (currentLane.destination + trafficAgent.length / 2) / maxAllowedVelocityOnLane;

                    currentVelocity = maxAllowedVelocityOnLane;
                    time += additionalTime;

                    distanceToLaneEnd = 0;
                }
                else
                {
                    distanceToLaneEnd += currentLane.destination;
                }

                maxAllowedVelocityOnCurrentLane = maxAllowedVelocityOnLane;


                if (endLane.IsIdOfLane(currentLane))
                    break;
            }

            // Finishes a stretch that stopped on the end lane. It adds half the agent's length at
            // the current velocity, takes off the part of the lane past the end point, and times
            // what remains beyond half the agent's length.
            if (distanceToLaneEnd > 0)
            {
                if (endLane.IsIdOfLane(currentLane))
                {
                    time += trafficAgent.length / 2 / currentVelocity;

                    if (distanceToLaneEnd > 0)
                    {
                        distanceToLaneEnd -= currentLane.destination - currentLane.GetDestinationForPoint(end);
                        if (distanceToLaneEnd > trafficAgent.length / 2)
                        {
                            var additionalTime = GetTimeOnLane(trafficAgent, currentVelocity, maxAllowedVelocityOnCurrentLane, trafficAgent.maxAcceleration, -trafficAgent.comfortDeceleration, 0, distanceToLaneEnd - trafficAgent.length / 2, trafficAgent.MaxAllowedVelocityForLane(currentLane));
                            time += additionalTime;
                        }
                    }
                }
            }

            // The accumulated time is divided by 60 before returning.
            return time / 60.0f;
        }

        public static float GetTimeForTripPart(VehicleAgent trafficAgent, Vector3 start, Vector3 end, Trip trip, float startVelocity, Lane.LaneId startLane, Lane.LaneId endLane)
        {
            return GetTimeForTripPart(trafficAgent, start, end, trip.tripData, startVelocity, startLane, endLane);
        }

        /// <summary>
        /// Releases the lane reservations of a trip. Each lane from routeProgress onward (clamped
        /// to 0) has its laneUsage lowered by one if positive. Lanes are resolved by id when the
        /// span holds no lane reference. The flag is cleared, so a second call does nothing.
        /// </summary>
        public void FreeRoute(Trip.TripData tripData)
        {
            if (tripData == null || !tripData.routeIsUsed)
                return;

            var trafficSystem = this.trafficSystem;

            for (int i = Mathf.Max(0, tripData.routeProgress); i < tripData.lanes.Length; i++)
            {
                var laneSpan = tripData.lanes[i];

                var lane = laneSpan.lane ?? trafficSystem.GetLaneWithId(laneSpan.laneId);

                if (lane != null)
                {
                    if (lane.laneUsage > 0)
                        lane.laneUsage--;
                }
            }
            
            tripData.routeIsUsed = false;
        }

        #endregion

        #region Dump Traffic Data

        /// <summary>
        /// Copies the traffic system's JSON to the system clipboard; LoadFromClipboard reads the
        /// same format back.
        /// </summary>
        public void DumpTrafficJson()
        {
            GUIUtility.systemCopyBuffer = trafficSystem.GetJson();
        }      

        /// <summary>
        /// Despite its name, this writes the Base64 text form, as m_trafficBinaryName plus .txt
        /// under Resources in Application.dataPath.
        /// </summary>
        public void SaveTrafficBinary()
        {
            SaveTrafficAsBase64(m_trafficBinaryName);
        }

        public byte[] GetTrafficBinary()
        {
            return trafficSystem.GetBinary();
        }

        /// <summary>
        /// Writes raw bytes to Resources/&lt;fileName&gt;.bytes under Application.dataPath and
        /// returns the file name with that extension.
        /// </summary>
        public string SaveTrafficBinary(string fileName)
        {
            byte[] binaryTraffic = GetTrafficBinary();

            File.WriteAllBytes(Application.dataPath + "/Resources/" + fileName + ".bytes", binaryTraffic);

            return fileName + ".bytes";
        }

        /// <summary>
        /// Base64 keeps the binary data valid inside a text asset; the file goes to
        /// Resources/&lt;fileName&gt;.txt.
        /// </summary>
        public string SaveTrafficAsBase64(string fileName)
        {
            string base64 = Convert.ToBase64String(GetTrafficBinary());

            File.WriteAllText(Application.dataPath + "/Resources/" + fileName + ".txt", base64);
            return fileName + ".txt";
        }

        #endregion

        #region Load Traffic Data
        /// <summary>
        /// CleanUp runs first, so the loaded JSON replaces the current network instead of being
        /// added to it.
        /// </summary>
        public void LoadFromClipboard()
        {
            trafficSystem.CleanUp();
            trafficSystem.SetupFromJson(GUIUtility.systemCopyBuffer);
        }

        /// <summary>
        /// Sets the junction priority rank of the agents named in a JSON object of agent name to
        /// rank, such as {'Airliner_1':0}; agents not named keep theirs.
        /// </summary>
        public void LoadPriorities(string jsonString)
        {
            // Keys match agent names with the default case-sensitive string comparison, and agents
            // with no name are skipped.
            var priorities = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(jsonString);
            foreach (var agent in trafficSystem.trafficAgents)
            {
                if (agent.agentName != null && priorities.TryGetValue(agent.agentName, out int rank))
                {
                    agent.priorityRank = rank;
                }
            }
        }
        #endregion

        /// <summary>
        /// Serializable pair of a flag and a value, shown in the inspector only when the flag is
        /// set. The parameterless constructor leaves them as false and default(T).
        /// </summary>
        [Serializable]
        public class OverridedValue<T>
        {
            [SerializeField]
            private bool m_override;

            public bool IsOverrided { get { return m_override; } }


            [SerializeField]
            [ConditionalField(nameof(m_override), true)]
            private T m_overridedValue;

            public T overridedValue { get { return m_overridedValue; } }

            public OverridedValue()
            { }

            public OverridedValue(bool _override, T overridedValue)
            {
                m_override = _override;
                m_overridedValue = overridedValue;
            }
        }

        [Serializable]
        public class OverridedFloat : OverridedValue<float>
        {
            public OverridedFloat(bool _override, float overridedValue) : base(_override, overridedValue)
            { }
        }
    }
}
