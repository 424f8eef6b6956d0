/*
 * Exposes an external roads scene to the picking system: a component holding an ExternalRoadsData
 * asset and two shape polygons hands out picking providers and flattened polygon shapes. Each
 * provider getter wraps one part of the data in a provider: the base64 traffic binary, the route
 * node asset, the connection point list or the spawn point list. Given a world input position, a
 * provider returns the target under the cursor and snaps the cursor onto it. Providers cache their
 * current target and return the same instance while the cursor stays on the same element. Each
 * target builds its own highlight meshes for the HighlightDrawer when asked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using ExtensionMethods;

using DrateLix.Roads;
using DrateLix.Structures;

using Pathfinding;

using TrafficSystem;

/// <summary>
///  The class that can be added into a scene or prefab, that contains the external roads in a scene.
/// </summary>
public class ExternalRoads : MonoBehaviour
{
    #region Serialized Tools

    /// <summary>
    /// Backing field shared by every ExternalRoads instance; it stays null until the property is
    /// first read.
    /// </summary>
    private static Material m_genericHighlightMaterial;

    /// <summary>the highlight material that is used if nothing else is specified</summary>
    public static Material genericHighlightMaterial
    {
        get
        {
            // Unity's overloaded == also reports a destroyed material as null, so a destroyed
            // material is recreated on the next access.
            if (m_genericHighlightMaterial == null)
            {
                m_genericHighlightMaterial = new Material(Shader.Find("Unlit/Color"));
            }
            return m_genericHighlightMaterial;
        }
    }

    #endregion Serialized Tools

    #region Serialized Fields

    /// <summary>The data of this Scene</summary>
    [SerializeField]
    private ExternalRoadsData m_data;
    /// <summary>
    /// Providers receive parts of m_data when they are created, so providers obtained before a new
    /// value is set keep working on the old data.
    /// </summary>
    public ExternalRoadsData data {
        get {
            return m_data;
        }
        set {
            m_data = value;
        }
    }

    /// <summary>the polygon that indicates the area of the walkable ground</summary>
    [SerializeField]
    private ShapeCreator m_roadsPolygon;
    /// <summary>the polygon(s) that indicates the holes for trees inside the staff road Polygon</summary>
    [SerializeField]
    private ShapeCreator[] m_treeHolePolygons;

    #endregion Serialized Fields

    #region Query Picking Targets

    /// <summary>Returns the IPickingProvider that representes the spawn points of this scene</summary>
    public IPickingProvider GetSpawnPointTargetsProvider()
    {
        // Each call builds a new provider, and that provider decodes the traffic binary and builds
        // a whole traffic system, so every call pays for a full rebuild.
        if (m_data != null)
        {
            return new SpawnPointTargets(m_data.trafficData);
        }

        return null;
    }

    /// <summary>Returns the IPickingProvider that representes the airport connection points of this scene</summary>
    public IPickingProvider GetConnectionTargetsProvider()
    {
        if (m_data != null)
        {
            // The route asset is loaded into a fresh PathNode list on each call.
            return new AirportConnectionTargets(m_data.routeData);
        }

        return null;
    }

    /// <summary>Returns the IPickingProvider that representes the connection points of this scene, in order to connect multiple parts of an external scene together (progression)</summary>
    public IPickingProvider GetConnectionPointsProvider()
    {
        if (m_data == null) {
            return null;        
        }

        // Connection points carry no data object and are picked within a radius of 6 units.
        var connectionPoints = m_data.connectionPoints.ConvertAll((v3) => new PointsPickingProvider.PointAndData(v3, null));
        return new PointsPickingProvider(connectionPoints, 6, genericHighlightMaterial);
    }
    /// <summary>Returns the IPickingProvider that representes the Agent Spawn points of this scene, the positions where the traffic system can spawn vehicles</summary>
    public IPickingProvider GetSpawnPointsProvider()
    {
        if (m_data == null) {
            return null;        
        }
        
        // Each spawn point is attached as the point's data, so the picked target's GetTargetObject
        // yields the index together with its AgentSpawnPoint; the pick radius is 2 units.
        var spawnPoints = m_data.spawnPoints.ConvertAll((sp) => new PointsPickingProvider.PointAndData(sp.position, sp));
        return new PointsPickingProvider(spawnPoints, 2, genericHighlightMaterial);
    }

    #endregion Query Picking Targets

    #region Query Polygons

    /// <summary>Returns the shape of the walkable ground polygon</summary>
    public Geometry.FastShape GetRoadsShapePolygon()
    {
        // m_roadsPolygon is dereferenced directly, so it must be assigned. Its points are
        // flattened with ToV2 before the shape is built.
        return new Geometry.FastShape(new Shape(Geometry.Utils.ConvertPoints(m_roadsPolygon.points, v3 => v3.ToV2())));
    }

    /// <summary>Returns the shapes of the tree hole polygons, or null if there are none</summary>
    public Geometry.FastShape[] GetTreeHolePolygons()
    {
        // Returns null, not an empty array, when no hole polygons are assigned, so callers must
        // check for null.
        if (m_treeHolePolygons == null || m_treeHolePolygons.Length == 0)
        {
            return null;
        }

        Geometry.FastShape[] treeHoleShapes = new Geometry.FastShape[m_treeHolePolygons.Length];
        for (int i = 0; i < m_treeHolePolygons.Length; i++)
        {
            ShapeCreator treeHolePolygon = m_treeHolePolygons[i];
            treeHoleShapes[i] = new Geometry.FastShape(new Shape(Geometry.Utils.ConvertPoints(treeHolePolygon.points, v3 => v3.ToV2())));
        }

        return treeHoleShapes;
    }

    #endregion Query Polygons

    #region Query W2SP

    /// <summary>
    /// Wraps a Lane, Road or Junction as a pick target; its id is the wrapped parent's hash code,
    /// and the parent is returned as the target object.
    /// </summary>
    public class TrafficAgentsParentPickingTarget : IPickTarget
    {
        public TrafficAgentsParent agentsParent { get; private set; }

        public TrafficAgentsParentPickingTarget(TrafficAgentsParent agentsParent)
        {
            // A null parent leaves agentsParent unset; SetupWithTrafficAgentParent can supply it
            // later.
            if (agentsParent == null)
            {
                return;
            }

            SetupWithTrafficAgentParent(agentsParent);
        }

        public void SetupWithTrafficAgentParent(TrafficAgentsParent agentsParent)
        {
            this.agentsParent = agentsParent;
        }

        public int GetTargetId()
        {
            return agentsParent.GetHashCode();
        }

        public object GetTargetObject()
        {
            return agentsParent;
        }

        private static Material m_junctionHighlightMaterial = null;
        private static Material junctionHighlightMaterial
        {
            get
            {
                if (m_junctionHighlightMaterial == null)
                {
                    // Loaded once from the resource path and shared by all instances; it is used
                    // only for the junction polygon mesh.
                    m_junctionHighlightMaterial = ResourceLoader.Load<Material>("tsres/HighlightJunctionMaterial");
                }
                return m_junctionHighlightMaterial;
            }
        }

        public HighlightDrawer.IHighlightedObject[] GetHighlightMesh()
        {
            // A road is highlighted through one of its lanes, preferring the lane that runs with
            // the road direction. Types other than Lane, Road and Junction yield null.
            switch (agentsParent)
            {
                case Lane l:
                    return GenerateHighlightedLaneMesh(l);
                case Road r:
                    return GenerateHighlightedLaneMesh(r.LaneWithRoadDirection() ?? r.LaneWithNonRoadDirection());
                case Junction j:
                    return GenerateHighlightedJunctionData(j);
            }

            return null;
        }

        private HighlightDrawer.IHighlightedObject[] GenerateHighlightedLaneMesh(Lane highlightedLane)
        {
            if (highlightedLane == null)
            {
                return null;
            }

            float lineWidth = 3f;
            int offset = 0;

            HighlightDrawer.IHighlightedObject[] highlightedMeshes;
            // A maneuver lane that belongs to no road also gets a red mesh for each lane it
            // intersects, placed before the white mesh of the lane itself.
            if (highlightedLane.road == null && highlightedLane is ManeuverLane ml)
            {
                var intersected = ml.intersectedLanes;

                // One slot per intersected lane plus one for the main lane. offset counts only
                // meshes that were generated, so the main mesh goes right after them. Example:
                // with 3 intersected lanes where one mesh is null, slots 0 and 1 are filled, the
                // main mesh goes to slot 2 and slot 3 stays null.
                highlightedMeshes = new HighlightDrawer.IHighlightedObject[1 + intersected.Count];

                Func<Lane, Color> colorFunction = (l) => Color.red;

                for (int i = 0; i < intersected.Count; i++)
                {
                    Lane mainLane = intersected[i];
                    Mesh intersectedMesh = HighlightDrawer.GenerateMeshForPath(mainLane.lanePath, lineWidth, mainLane.destination, lineWidth);
                    if (intersectedMesh != null)
                    {
                        highlightedMeshes[offset++] = new HighlightDrawer.HighlightedObject<Lane>(mainLane, intersectedMesh, colorFunction, null);
                    }
                }
            }
            else
            {
                highlightedMeshes = new HighlightDrawer.IHighlightedObject[1];
            }

            Mesh mainMesh = HighlightDrawer.GenerateMeshForPath(highlightedLane.lanePath, lineWidth, highlightedLane.destination, lineWidth);

            highlightedMeshes[offset] = new HighlightDrawer.HighlightedObject<Lane>(highlightedLane, mainMesh, (l) => Color.white, null);

            return highlightedMeshes;
        }

        private HighlightDrawer.IHighlightedObject[] GenerateHighlightedJunctionData(Junction highlightedJunction)
        {
            if (highlightedJunction == null)
            {
                return null;
            }

            List<Junction.LaneConnections> lanes = highlightedJunction.laneConnections;

            int junctionLaneLength = lanes.Count;
            // The junction polygon, if present, takes the last slot. Example: 4 lane connections
            // plus a polygon give length 5, with lanes in slots 0 to 3 and the polygon in slot 4.
            int length = junctionLaneLength + (highlightedJunction.junctionPolygon != null ? 1 : 0);

            HighlightDrawer.IHighlightedObject[] highlightedMeshes = new HighlightDrawer.IHighlightedObject[length];

            if (highlightedJunction.junctionPolygon != null)
            {
                Mesh junctionMesh = new();
                MeshUtils.Generate(junctionMesh, highlightedJunction.junctionPolygon, new Vector3(0f, 1f, 0f));

                highlightedMeshes[length - 1] = new HighlightDrawer.HighlightedObject<Junction>(highlightedJunction, junctionMesh, (j) => Color.cyan, junctionHighlightMaterial);
            }

            // The colour is a function of the lane's state when the drawer calls it: an inactive
            // lane is black, an active lane holding agents is green, and an active empty lane is
            // white.
            Func<Lane, Color> colorFunction = (l) => l.isActive ? l.agents.Count > 0 ? Color.green : Color.white : Color.black;

            for (int i = 0; i < junctionLaneLength; i++)
            {
                Lane lane = lanes[i].connectionLane;

                Mesh laneMesh = null;

                var outline = HighlightDrawer.GenerateOutlineForPath(lane.lanePath);
                // A lane whose path gives no outline leaves its slot null.
                if (outline != null)
                {
                    laneMesh = new Mesh();
                    MeshUtils.Generate(laneMesh, outline, new Vector3(0f, 0.5f, 0f));
                }

                if (laneMesh != null)
                {
                    highlightedMeshes[i] = new HighlightDrawer.HighlightedObject<Lane>(lane, laneMesh, colorFunction);
                }
            }

            return highlightedMeshes;
        }
    }

    /// <summary>
    /// Picks roads and lanes from a traffic system rebuilt from the scene's traffic data asset.
    /// </summary>
    private class SpawnPointTargets : IPickingProvider
    {
        private TrafficAgentsParentPickingTarget m_currentPickingTarget;
        private readonly TrafficSystemManager m_trafficSystem;

        public SpawnPointTargets(TextAsset textAsset)
        {
            m_trafficSystem = new TrafficSystemManager();
            m_trafficSystem.connectionLaneBuilder = new SHConnectionLaneBuilder();
            // The asset text is base64; the decoded bytes are passed to SetupFromBinary after the
            // connection lane builder is assigned, so the builder is already in place when setup
            // runs.
            m_trafficSystem.SetupFromBinary(Convert.FromBase64String(textAsset.text));
        }

        public IPickTarget PickTarget(InputManager.WorldInput worldInput, out Vector3 cursorPositionOnTarget)
        {
            // The search is restricted to nodes with the RoadStaff mask.
            Road road = TrafficSystemManagerSystem.GetNearestRoad(m_trafficSystem, worldInput.position, out cursorPositionOnTarget, PathNode.Mask.RoadStaff);

            Lane lane = null;

            if (road != null)
            {
                // This overwrites the cursor position from the road query with the nearest point
                // on the lane.
                lane = TrafficSystemManagerSystem.GetNearestLaneOnRoad(road, worldInput.position, out cursorPositionOnTarget, true);
            }

            if (road == null || lane == null)
            {
                // If no lane is found, the cursor falls back to the raw input position even when a
                // road was found.
                cursorPositionOnTarget = worldInput.position;
            }

            // The lane is preferred; the road is used only when no lane was found.
            TrafficAgentsParent parent = lane ?? (TrafficAgentsParent)road;

            if (parent == null)
            {
                return null;
            }

            // Reusing the cached target while the same parent stays under the cursor keeps the
            // target instance, and so its id and highlight, stable.
            if (m_currentPickingTarget == null || m_currentPickingTarget.agentsParent != parent)
            {
                m_currentPickingTarget = new TrafficAgentsParentPickingTarget(parent);
            }

            return m_currentPickingTarget;
        }

        public IPickTarget PickTargets(InputManager.WorldInput worldInput, int currentTargetIndex, out Vector3 cursorPositionOnTarget)
        {
            // The target index is ignored because this provider has only one candidate per
            // position.
            return PickTarget(worldInput, out cursorPositionOnTarget);
        }
    }

    /// <summary>
    /// A pick target for a route path node, highlighted as a blue circle around the node.
    /// </summary>
    public class AirportConnectionTarget : IPickTarget
    {
        public PathNode pathNode { get; }
        private readonly float m_radius;

        public AirportConnectionTarget(float radius, PathNode pathNode)
        {
            m_radius = radius;
            this.pathNode = pathNode;
        }

        public int GetTargetId()
        {
            return pathNode.GetHashCode();
        }

        public HighlightDrawer.IHighlightedObject[] GetHighlightMesh()
        {
            // The circle is centred on the node's flattened position with the radius given by the
            // provider. The generated mesh has its triangle winding reversed.
            var circle = new Circle(((Vector3)pathNode.position).ToV2(), Circle.Direction.CW, m_radius);
            List<Vector2> points = Geometry.Utils.ConvertPoints(circle.Generate(), v3 => v3.ToV2());
            Mesh mesh = new();
            MeshUtils.Generate(mesh, points, new Vector3(0f, 1f, 0f));
            MeshUtils.ReverseTriangles(mesh);

            HighlightDrawer.IHighlightedObject[] highLightedObjects = new HighlightDrawer.HighlightedObject<PathNode>[]
            {
                new HighlightDrawer.HighlightedObject<PathNode>(pathNode, mesh, (j) => Color.blue)
            };

            return highLightedObjects;
        }

        public object GetTargetObject()
        {
            return pathNode;
        }
    }

    private class AirportConnectionTargets : IPickingProvider
    {
        private List<PathNode> m_pathNodes;
        private AirportConnectionTarget m_currentTarget;

        public AirportConnectionTargets(TextAsset textAsset)
        {
            m_pathNodes = NewRoadBuilderManager.LoadNodesFromAsset(textAsset);
        }

        public IPickTarget PickTarget(InputManager.WorldInput worldInput, out Vector3 cursorPositionOnTarget)
        {
            // Distances are compared squared to avoid a square root. Example: a node 5 units away
            // gives 25, which is at most 36, so it matches.
            float tolerance = 6f;
            float toleranceSquared = tolerance * tolerance;

            Vector3 pos = worldInput.position;
            PathNode pathNode = null;

            // There is no break, so the last matching node in list order is chosen, not the
            // nearest one.
            foreach (PathNode node in m_pathNodes)
            {
                if ((node.position - pos).sqrMagnitude <= toleranceSquared)
                {
                    pathNode = node;
                }
            }

            if (pathNode == null)
            {
                // Nothing is in range, so the cached target is dropped and the cursor keeps the
                // raw input position.
                m_currentTarget = null;
                cursorPositionOnTarget = worldInput.position;
            }
            else if (m_currentTarget == null || m_currentTarget.pathNode != pathNode)
            {
                // The target's radius equals the pick tolerance, so the highlight circle matches
                // the area in which the node can be picked.
                m_currentTarget = new AirportConnectionTarget(tolerance, pathNode);
                cursorPositionOnTarget = (Vector3)m_currentTarget.pathNode.position;
            }
            else
            {
                cursorPositionOnTarget = m_currentTarget == null ? worldInput.position : (Vector3)m_currentTarget.pathNode.position;
            }

            return m_currentTarget;
        }

        public IPickTarget PickTargets(InputManager.WorldInput worldInput, int currentTargetIndex, out Vector3 cursorPositionOnTarget)
        {
            return PickTarget(worldInput, out cursorPositionOnTarget);
        }
    }

    /// <summary>
    /// A pick target for a point in a list; its id is the point's list index, so ids are unique
    /// only within one provider.
    /// </summary>
    public class PointTarget : IPickTarget
    {
        public int pointIndex { get; }
        protected object m_pointObject;
        public Vector3 position { get; }
        private float m_radius;

        public Material highlightMaterial;

        private bool m_useDrawMeshNow = true; 

        public PointTarget(int pointIndex, Vector3 position, float radius, object pointObject, bool useDrawMeshNow)
        {
            this.pointIndex = pointIndex;
            m_pointObject = pointObject;
            this.position = position;
            m_radius = radius;
            m_useDrawMeshNow = useDrawMeshNow;
        }

        public int GetTargetId()
        {
            return pointIndex;
        }

        public object GetTargetObject()
        {
            // Returns a tuple of the index and the attached data, which is an AgentSpawnPoint for
            // spawn points and null for connection points.
            return (pointIndex, m_pointObject);
        }

        public virtual HighlightDrawer.IHighlightedObject[] GetHighlightMesh()
        {
            var circle = new Circle(position.ToV2(), Circle.Direction.CW, m_radius);
            List<Vector2> points = Geometry.Utils.ConvertPoints(circle.Generate(), v3 => v3.ToV2());
            Mesh mesh = new();
            MeshUtils.Generate(mesh, points, new Vector3(0f, 0.1f, 0f));
            MeshUtils.ReverseTriangles(mesh);

            // Every vertex normal is set to straight up.
            Vector3[] normals = new Vector3[mesh.vertexCount];

            for (int a = 0; a < normals.Length; a++)
            {
                normals[a] = Vector3.up;
            }
            mesh.normals = normals;

            HighlightDrawer.IHighlightedObject[] highLightedObjects = new HighlightDrawer.HighlightedObject<PointTarget>[]
            {
                new HighlightDrawer.HighlightedObject<PointTarget>(this, mesh, (j) => Color.blue, highlightMaterial, m_useDrawMeshNow)
            };

            return highLightedObjects;
        }
    }

    /// <summary>
    /// Picks the first listed point within a fixed radius of the cursor and caches its target until
    /// a different index is hit.
    /// </summary>
    public class PointsPickingProvider : IPickingProvider
    {
        List<PointAndData> m_points;
        private PointTarget m_currentTarget;

        private float m_radius;
        private float m_sqrRadius;

        private Material m_highlightMaterial;

        public class PointAndData
        {
            public Vector3 point;
            public object data;

            public PointAndData(Vector3 point, object data)
            {
                this.point = point;
                this.data = data;
            }
        }

        /// <summary>
        /// Optional factory for custom targets. If it is unset or returns null, a default
        /// PointTarget is built, and the provider's highlight material is assigned either way.
        /// </summary>
        public Func<int, PointAndData, PointTarget> PointTargetCreation;

        private bool m_useDrawMeshNow = true;

        public PointsPickingProvider(List<PointAndData> pointAndDatas, float radius, Material highlightMaterial, bool useDrawMeshNow = true)
        {
            m_points = pointAndDatas;
            m_radius = radius;
            m_sqrRadius = m_radius * m_radius;
            m_highlightMaterial = highlightMaterial;
            m_useDrawMeshNow = useDrawMeshNow;
        }

        public IPickTarget PickTarget(InputManager.WorldInput worldInput, out Vector3 cursorPositionOnTarget)
        {
            return PickTargets(worldInput, 0, out cursorPositionOnTarget);
        }

        public IPickTarget PickTargets(InputManager.WorldInput worldInput, int currentTargetIndex, out Vector3 cursorPositionOnTarget)
        {
            int pointIndex = -1;
            Vector3 pos = worldInput.position;

            // The scan starts at currentTargetIndex and stops at the first point in range, so a
            // caller can step past overlapping points by passing a higher index; PickTarget passes
            // 0. Example: with points 0 and 1 both in range, index 0 picks point 0 and index 1
            // picks point 1.
            for (int i = currentTargetIndex; i < m_points.Count; i++)
            {
                if ((m_points[i].point - pos).sqrMagnitude <= m_sqrRadius)
                {
                    pointIndex = i;
                    break;
                }
            }

            if (pointIndex == -1)
            {
                m_currentTarget = null;
                cursorPositionOnTarget = worldInput.position;
            }
            else if (m_currentTarget == null || m_currentTarget.pointIndex != pointIndex)
            {
                PointAndData point = m_points[pointIndex];

                // The cached target is compared by index only, so a new one is built only when a
                // different point is hit.
                m_currentTarget = PointTargetCreation?.Invoke(pointIndex, point) ?? new PointTarget(pointIndex, point.point, m_radius, point.data, m_useDrawMeshNow);
                m_currentTarget.highlightMaterial = m_highlightMaterial;

                cursorPositionOnTarget = m_points[pointIndex].point;
            }
            else
            {
                // The hovered target is unchanged, so the cursor snaps to that target's stored
                // position.
                cursorPositionOnTarget = m_currentTarget?.position ?? worldInput.position;
            }

            return m_currentTarget;
        }
    }

    #endregion Query W2SP

}
