/*
 * Owns the roads, junctions and connection points of one traffic network and answers spatial
 * queries over them. It keeps their save state as three arrays that line up index by index with
 * the three lists. The entity property builds that state from the children and, when set, pushes
 * each saved entry back to the child at the same index. Editing code adds objects through AddRoad,
 * AddJunction and AddConnectionPoint, which create GameObjects under
 * trafficSystemObjectsContainer. GetNearestLane and GetNearestTrafficObjects find what lies under
 * a world point, and for lanes a junction takes precedence over roads. Create resets the entity
 * and flags the route for a rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Pathfinding;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;

public class TrafficController : MonoBehaviour, IEditableObject, ISavable
{
    /// <summary>
    /// Locates a lane by indices instead of by reference. When isManeuverLane is true, index is a
    /// position in the junction list and laneIndex goes to that junction's GetLane. Otherwise index
    /// is a road and laneIndex a slot in its lanes.
    /// </summary>
    [Serializable]
    public struct PathToLane
    {
        public bool isManeuverLane { get; }
        public int index { get; }
        public int laneIndex { get; }
        public bool isValid => index >= 0 && laneIndex >= 0;

        public static PathToLane Invalid = new PathToLane(false, -1, -1);
        public PathToLane(bool isManeuverLane, int index, int laneIndex)
        {
            this.isManeuverLane = isManeuverLane;
            this.index = index;
            this.laneIndex = laneIndex;
        }
    }

    /// <summary>
    /// Slot i of each array belongs to element i of the matching list, which the entity setter and
    /// TrafficJunctionsController.Load both rely on.
    /// </summary>
    [Serializable]
    public class TrafficControllerEntity : GlobalEntity
    {
        public TrafficSystemRoad.TrafficSystemRoadEntity[] tsRoads;
        public TrafficSystemJunction.TrafficSystemEntity[] tsJunctions;
        public TrafficSystemConnection.TrafficSystemConnectionEntity[] tsConnections;

        public TrafficControllerEntity(List<TrafficSystemRoad> tsRoads, List<TrafficSystemJunction> tsJunctions,
            List<TrafficSystemConnection> tsConnections)
        {
            var roadEntities = tsRoads.ConvertAll(r => r.entity);
            var junctionEntities = tsJunctions.ConvertAll(j => j.entity);
            var connectionEntities = tsConnections.ConvertAll(c => c.entity);
            
            this.tsRoads = roadEntities.ToArray();
            this.tsJunctions = junctionEntities.ToArray();
            this.tsConnections = connectionEntities.ToArray();
        }
    }

    private TrafficControllerEntity m_entity;
    /// <summary>
    /// Built once from the children's current entities and then cached, so objects added later are
    /// left out until the property is set again, as Create does with null.
    /// </summary>
    public TrafficControllerEntity entity
    {
        get => m_entity ??= new TrafficControllerEntity(m_tsRoads, m_tsJunctions, m_tsConnections);
        set
        {
            // Yields default instead of throwing when the array is null or shorter than the list,
            // so a missing entry reads as null.
            static T EntityAt<T>(IReadOnlyList<T> entities, int index) => entities == null || index >= entities.Count ? default : entities[index];

            m_entity = value;
            
            if (m_entity != null)
            {
                // Resizing pads with nulls or truncates, so each array has one slot per child
                // before the loops index into it; two saved junctions and three current ones leave
                // slot 2 null.
                if (m_tsJunctions.Count != m_entity.tsJunctions.Length)
                {
                    Array.Resize(ref m_entity.tsJunctions, m_tsJunctions.Count);
                }
                
                if (m_tsRoads.Count != m_entity.tsRoads.Length)
                {
                    Array.Resize(ref m_entity.tsRoads, m_tsRoads.Count);
                }
                
                if (m_tsConnections.Count != m_entity.tsConnections.Length)
                {
                    Array.Resize(ref m_entity.tsConnections, m_tsConnections.Count);
                }
            }
            
            for (int i = 0; i < m_tsJunctions.Count; i++)
            {
                // A junction that already holds an entity is left as it is, which keeps state such
                // as that assigned by TrafficJunctionsController.Load.
                if (m_tsJunctions[i].entity == null)
                {
                    var entity = m_entity == null ? null : EntityAt(m_entity.tsJunctions, i);
                    m_tsJunctions[i].entity = entity;
                    
                    // With no saved entry, whatever the junction's entity reads back after being
                    // assigned null is written into the slot, so the next Save carries it.
                    if (entity == null && m_entity != null && m_entity.tsJunctions != null)
                    {
                        m_entity.tsJunctions[i] = m_tsJunctions[i].entity;
                    }
                }
            }
            
            for (int i = 0; i < m_tsRoads.Count; i++)
            {
                var tsRoad = m_tsRoads[i];
                // Unlike junctions, every road gets its controller set and its entity overwritten,
                // null included; connections follow the same pattern.
                tsRoad.controller = this;
                
                var entity = m_entity == null ? null : EntityAt(m_entity.tsRoads, i);
                tsRoad.entity = entity;
                
                if (entity == null && m_entity != null && m_entity.tsRoads != null)
                {
                    m_entity.tsRoads[i] = tsRoad.entity;
                }
            }
            
            for (int i = 0; i < m_tsConnections.Count; i++)
            {
                var tsConnection = m_tsConnections[i];
                tsConnection.controller = this;
                
                var entity = m_entity == null ? null : EntityAt(m_entity.tsConnections, i);
                tsConnection.entity = entity;
                
                if (entity == null && m_entity != null && m_entity.tsConnections != null)
                {
                    m_entity.tsConnections[i] = tsConnection.entity;
                }
            }
        }
    }

    [SerializeField] private List<TrafficSystemRoad> m_tsRoads = new();
    public IEnumerable<TrafficSystemRoad> roads => m_tsRoads.AsReadOnly();

    public Transform trafficSystemObjectsContainer;

    [SerializeField] private List<TrafficSystemJunction> m_tsJunctions = new();
    public IEnumerable<TrafficSystemJunction> junctions => m_tsJunctions.AsReadOnly();

    public int junctionsCount => m_tsJunctions.Count;

    [SerializeField] private List<TrafficSystemConnection> m_tsConnections = new();
    
    #region object management
    /// <summary>
    /// Matches on the exact runtime type, so subclasses of the three types are not found, and any
    /// other type yields null. o must be non-null.
    /// </summary>
    private IList ResolveCollectionForObject(object o)
    {
        if (o.GetType() == typeof(TrafficSystemRoad))
            return m_tsRoads;
        if (o.GetType() == typeof(TrafficSystemJunction))
            return m_tsJunctions;
        if (o.GetType() == typeof(TrafficSystemConnection))
            return m_tsConnections;
        return null;
    }

    public bool ContainsObject(object o)
    {
        return ResolveCollectionForObject(o)?.Contains(o) ?? false;
    }

    public void AddObject(object o)
    {
        // Only the three matched types can be added or removed here; for any other type the
        // resolved collection is null.
        ResolveCollectionForObject(o).Add(o);
    }

    public void RemoveObject(object o)
    {
        ResolveCollectionForObject(o).Remove(o);
    }
    #endregion
    
    public Lane GetLane(PathToLane pathToLane)
    {
        return pathToLane.isManeuverLane ? m_tsJunctions[pathToLane.index].junction.GetLane(pathToLane.laneIndex) :
            m_tsRoads[pathToLane.index].road.lanes[pathToLane.laneIndex];
    }

    /// <summary>
    /// Scans every road whose typeMask shares a bit with roadMask and whose NearestPointOnRoad
    /// succeeds, keeping the closest one within 20 units. Distances are compared squared, so the
    /// cap is 400. On equal distances the later road wins because of &gt;=. Returns null and a zero
    /// point when no road qualifies.
    /// </summary>
    private TrafficSystemRoad GetNearestRoad(Vector3 worldPoint, out Vector3 pointOnRoad, PathNode.Mask roadMask)
    {
        TrafficSystemRoad tsRoad = null;
        pointOnRoad = Vector3.zero;
        Vector3 calculatedPointOnRoad = Vector3.zero;
        const float maxMagnitude = 20;
        float distanceMagnitude = float.MaxValue;

        for (int i = 0; i < m_tsRoads.Count; i++)
        {
            Road road = m_tsRoads[i].road;
            if (road != null && (road.typeMask & (ulong)roadMask) != 0 && road.NearestPointOnRoad(worldPoint, out pointOnRoad))
            {
                float magnitude = (worldPoint - pointOnRoad).sqrMagnitude;
                if (magnitude <= maxMagnitude * maxMagnitude && distanceMagnitude >= magnitude)
                {
                    tsRoad = m_tsRoads[i];
                    distanceMagnitude = magnitude;
                    // The out parameter is overwritten by every road tested, so the best point is
                    // kept here and copied out at the end.
                    calculatedPointOnRoad = pointOnRoad;
                }
            }
        }

        pointOnRoad = calculatedPointOnRoad;
        return tsRoad;
    }

    /// <summary>
    /// A junction containing worldPoint takes precedence over every road; otherwise the nearest
    /// road from GetNearestRoad is used. selectedLaneIndex picks among the lanes the manager
    /// returns and falls back to 0 when it is too large: with three lanes, 5 selects lane 0.
    /// </summary>
    public (Lane lane, PathToLane pathToLane) GetNearestLane(Vector3 worldPoint, out Vector3 pointOnNearestLane, PathNode.Mask roadMask, int selectedLaneIndex)
    {
        var junctionIndex = -1;
        var laneIndex = -1;
        Junction junction = null;

        for (var i = 0; i < m_tsJunctions.Count; i++)
        {
            var jnct = m_tsJunctions[i]?.junction;
            if (TrafficSystemManager.IsPointInJunction(worldPoint, jnct, true))
            {
                junctionIndex = i;
                junction = jnct;
                // Only the first junction in list order that contains the point is used.
                break;
            }
        }

        Lane lane = null;
        TrafficSystemRoad tsRoad = null;

        pointOnNearestLane = worldPoint;
            
        var tsmd = DependencyResolver.Get<TrafficSystemManagerSystem>();
        var nearestLanes = new List<Lane>();
            
        if (junction != null)
        {
            tsmd.GetNearestLanesOnTrafficAgentParent(junction, worldPoint, out pointOnNearestLane, ref nearestLanes);
        }
        else
        {
            tsRoad = GetNearestRoad(worldPoint, out pointOnNearestLane, roadMask);
            if (tsRoad != null)
            {
                // In the road case junctionIndex holds the road's index, which is what PathToLane
                // expects when isManeuverLane is false.
                junctionIndex = m_tsRoads.IndexOf(tsRoad);
                tsmd.GetNearestLanesOnTrafficAgentParent(tsRoad.road, worldPoint, out pointOnNearestLane, ref nearestLanes);
            }
        }

        if (tsRoad != null || junction != null)
        {
            if (nearestLanes != null)
            {
                laneIndex = selectedLaneIndex < nearestLanes.Count ? selectedLaneIndex : 0;
                if (nearestLanes.Count > 0)
                {
                    lane = nearestLanes[laneIndex];
                }

                // The position in the returned list is replaced by the lane's index within its
                // road or junction, the form GetLane takes.
                laneIndex = tsRoad != null ? tsRoad.road.GetIndexOfLane(lane) : junction.GetIndexOfLane(lane);
            }
        }

        // Without a lane, the point is reset to the input even if a road or junction was found.
        if (lane == null)
            pointOnNearestLane = worldPoint;
        
        return (lane, new PathToLane(junction != null, junctionIndex, laneIndex));
    }

    public void BeginEditing()
    {
    }

    public void EndEditing()
    {
    }

    /// <summary>
    /// Unregisters roads and connection points from the manager's traffic system; junctions are not
    /// touched here.
    /// </summary>
    public void WillBeDestroyed()
    {
        TrafficSystemManagerSystem tsmd = DependencyResolver.Get<TrafficSystemManagerSystem>();
        
        m_tsRoads.ForEach(road => { tsmd.trafficSystem.RemoveRoad(road.road); });
        m_tsConnections.ForEach(connection => { tsmd.trafficSystem.RemoveConnectionPoint(connection.connectionPoint);});
    }

    public void Destroyed()
    {
    }

    public void WillBeMoved()
    {
        WillBeDestroyed();
    }

    public void WasMoved()
    {
    }

    public string savableName => "TrafficRoadsController";
    public void Create()
    {
        // Setting null clears each road's and connection's entity and drops the cache, so the next
        // read builds a fresh snapshot.
        entity = null;
        DependencyResolver.Get<TrafficSystemManagerSystem>().needToRebuildRoute = true;
    }

    public GlobalEntity Save()
    {
        // PrepareToSave runs on junctions and roads only when a snapshot already exists. Otherwise
        // the getter builds one from the children's current entities without it.
        if (m_entity != null)
        {
            for (int i = 0; i < m_tsJunctions.Count; i++)
            {
                m_tsJunctions[i].PrepareToSave();
            }
            for (int i = 0; i < m_tsRoads.Count; i++)
            {
                m_tsRoads[i].PrepareToSave();
            }
        }
        
        return entity;
    }

    public void Loaded(GlobalEntity savedEntity)
    {
    }


    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Recreatable;
    public void Load(GlobalEntity savedEntity)
    {
        // A saved entity of another type loads as null, which clears the children as in Create.
        entity = savedEntity as TrafficControllerEntity;
    }

    public Road JunctionBreaksRoad(Junction junction, Road road)
    {
        // Null when no junction in the list wraps the given junction.
        return m_tsJunctions.Find(systemJunction => systemJunction.junction == junction)?.HandleRoadSplit(road, junction);
    }

    /// <summary>
    /// Takes the first object found, which is the road when one qualifies, since
    /// GetNearestTrafficObjects adds it before any junction. It returns that object's nearest
    /// point, or worldPoint when that lookup fails.
    /// </summary>
    public (TrafficSystemObject nearestObject, Vector3 nearestObjectPoint) GetNearestTrafficObject(Vector3 worldPoint, (bool snap, float snapDistance) snappingSettings, float epsilon = float.Epsilon)
    {
        var objects = new List<TrafficSystemObject>(4);
        GetNearestTrafficObjects(worldPoint, snappingSettings, ref objects, epsilon);
        if (objects.Count == 0)
        {
            return (null, worldPoint);
        }

        var trafficObject = objects.First();
        var getResult = trafficObject.trafficAgentParent.GetNearestPoint(worldPoint, out var point);
        return (trafficObject, getResult ? point : worldPoint);
    }

    public void GetNearestTrafficObjects(Vector3 worldPoint, (bool snap, float snapDistance) snappingSettings,
        ref List<TrafficSystemObject> nearestObjects, float epsilon = float.Epsilon)
    {
        nearestObjects.Clear();

        // Squared so it compares directly with sqrMagnitude: a snap distance of 3 gives 9, so a
        // point 2.5 units off (6.25) is within range.
        var snapDistance = snappingSettings.snapDistance * snappingSettings.snapDistance;
    
        // Only roads matching Airliners or RoadStaff count, and GetNearestRoad already drops any
        // beyond 20 units, so a road can't snap from farther than that.
        TrafficSystemRoad tsRoad = GetNearestRoad(worldPoint, out var point,  PathNode.Mask.Airliners | PathNode.Mask.RoadStaff);

        var magnitude = (point - worldPoint).sqrMagnitude;
        if (tsRoad != null && snappingSettings.snap && magnitude <= snapDistance)
        {
            nearestObjects.Add(tsRoad);
        }
        else if (tsRoad != null && Mathf.Abs(magnitude) <= epsilon)
        {
            // Without snapping, or outside the snap range, an object is added only when the
            // squared distance is within epsilon, which by default means the point lies on it.
            nearestObjects.Add(tsRoad);
        }

        // Every junction in range is added, in list order, after at most one road.
        for (var i = 0; i < m_tsJunctions.Count; i++)
        {
            var tsJunction = m_tsJunctions[i];
            var junction = tsJunction?.junction;
            if (junction != null)
            {
                var getResult = junction.GetNearestPoint(worldPoint, out var trafficObjectPoint);
                if (getResult)
                {
                    magnitude = (trafficObjectPoint - worldPoint).sqrMagnitude;
                    if (snappingSettings.snap && magnitude <= snapDistance)
                    {
                        nearestObjects.Add(tsJunction);
                    }
                    else if (Mathf.Abs(magnitude) <= epsilon)
                    {
                        nearestObjects.Add(tsJunction);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The parent is optional; the position is set after parenting and is in world space.
    /// </summary>
    private GameObject CreateGameObject(string name, GameObject parent, Vector3 position)
    {
        GameObject newObject = new GameObject(name);
        if (parent != null)
        {
            newObject.transform.SetParent(parent.transform);
        }

        newObject.transform.position = position;
        return newObject;
    }

    public void AddConnectionPoint(Vector3 position, TrafficSystemRoad outboundRoad, int radius, NewEmbeddedRoad roadToSnap)
    {
        var objName = outboundRoad.name == null ? "ConnectionPoint" :
            outboundRoad.name + "_ConnectionPoint";

        var newConnection =
            CreateGameObject(objName, trafficSystemObjectsContainer?.gameObject, position);
        var tsConnection = newConnection.AddComponent<TrafficSystemConnection>();
        tsConnection.InitFromScript(outboundRoad, radius, roadToSnap);
        
        m_tsConnections.Add(tsConnection);
    }

    public void AddRoad(string roadName, Type roadClassType,  Type laneClassType,
        (Transform transform, Vector3 position) roadStart, (Transform transform, Vector3 position) roadEnd,
        bool twoWayTraffic, int roadWidth, float pathWeight = 1)
    {
        var newRoad = CreateGameObject(roadName, trafficSystemObjectsContainer?.gameObject, roadStart.position);

        // Endpoint transforms passed in are used as they are. Missing ones become child objects at
        // the given positions, named with _p0 and _p1.
        var roadStartTransform = roadStart.transform ?? CreateGameObject(roadName + "_p0", newRoad, roadStart.position).transform;
        var roadEndTransform = roadEnd.transform ?? CreateGameObject(roadName + "_p1", newRoad, roadEnd.position).transform;
        
        var tsRoad = newRoad.AddComponent<TrafficSystemRoad>();
        tsRoad.InitFromScript(roadClassType, laneClassType, roadStartTransform, roadEndTransform, twoWayTraffic, roadWidth, pathWeight);
        
        m_tsRoads.Add(tsRoad);
    }

    public void AddJunction(string junctionName, 
        (Transform transform, Vector3 position) junctionPosition, TrafficSystemJunction.ShapeType shapeType, Vector2 junctionSize, 
        bool lockJunctionPolygon, bool lockTurnAround, bool overrideTurnAroundWidth, float turnAroundWidth)
    {
        // An existing GameObject at the given transform is reused to host the junction component;
        // otherwise a new one is made at the position.
        var junctionGO = junctionPosition.transform?.gameObject;
        if (junctionGO == null)
        {
            junctionGO = CreateGameObject(junctionName, trafficSystemObjectsContainer?.gameObject,
                junctionPosition.position);
        }

        var tsJunction = junctionGO.AddComponent<TrafficSystemJunction>();
        
        List<Vector2> intersections = null;

        // Only polygon junctions get a computed outline. Other shapes, and polygons that no road
        // touches, pass null intersections.
        if (shapeType == TrafficSystemJunction.ShapeType.Polygon)
        {
            var tsRoadsInJunction = new List<TrafficSystemRoad>();
            foreach (var road in m_tsRoads)
            {
                // A road touches the junction when either endpoint equals the junction position,
                // by Unity's Vector3 equality, which tolerates tiny differences.
                if (road.roadPoints[0].position == junctionGO.transform.position ||
                    road.roadPoints[1].position == junctionGO.transform.position)
                {
                    tsRoadsInJunction.Add(road);  
                }
            }

            if (tsRoadsInJunction.Count > 0)
            {
                Vector2[] roadIntersections;
                // A single road gets a rectangle around the origin that reaches offset units each
                // way along the road and halfWidth each way across, where offset = min(length / 2,
                // 2). A road 10 long and 6 wide gives a 4 by 6 rectangle; a width of 0 gives a 4
                // by 4 square.
                if (tsRoadsInJunction.Count == 1)
                {
                    var road = tsRoadsInJunction[0].road;
                    var lengthOffsetCalculated = Mathf.Min(road.length / 2, 2);
                    var halfWidth = tsRoadsInJunction[0].roadWidth == 0 ? lengthOffsetCalculated : (tsRoadsInJunction[0].roadWidth / 2);
                    var direction = road.direction.ToV2();
                    var normal = -Geometry.Utils.NormalForVector(road.direction.ToV2());
                    
                    roadIntersections = new Vector2[4];
                    roadIntersections[0] = -direction * lengthOffsetCalculated - normal * halfWidth;
                    roadIntersections[1] = roadIntersections[0] + direction * lengthOffsetCalculated * 2;
                    roadIntersections[2] = roadIntersections[1] + normal * halfWidth * 2;
                    roadIntersections[3] = roadIntersections[2] - direction * lengthOffsetCalculated * 2;
                }
                else
                {
                    // Roads are ordered by direction angle, and the corner pass below pairs each
                    // road with the next one in this order.
                    tsRoadsInJunction.Sort((r1, r2) => r1.road.directionAngle.CompareTo(r2.road.directionAngle));

                    roadIntersections = new Vector2[tsRoadsInJunction.Count * 2];
                    
                    int intersectionCount = 0;
                    foreach (var road in tsRoadsInJunction)
                    {
                        var r = road.road;
                        // inverted marks a road that ends at the junction. Flipping direction and
                        // normal for it puts both of its points offset units out along the road
                        // from the junction, one on each side at halfWidth, whichever way the road
                        // runs.
                        var inverted = road.roadPoints[1].position == junctionPosition.position;
                        var lengthOffsetCalculated = Mathf.Min(r.length / 2, 2);
                        var halfWidth = road.roadWidth == 0 ? lengthOffsetCalculated : (road.roadWidth / 2);
                        var direction = r.direction.ToV2() * (inverted ? 1 : -1);
                        var normal = -Geometry.Utils.NormalForVector(r.direction.ToV2()) *
                                     (inverted ? 1 : -1);

                        roadIntersections[intersectionCount++] =
                            -direction * lengthOffsetCalculated + normal * halfWidth;
                        roadIntersections[intersectionCount++] =
                            -direction * lengthOffsetCalculated - normal * halfWidth;
                    }

                    // Makes n-1 pairs for n roads. When the segment between one road's two points
                    // crosses the next road's segment, the two inner points move to the crossing
                    // so the outline joins there.
                    for (int i = 0; i < roadIntersections.Length - 2; i += 2)
                    {
                        if (Geometry.Utils.GetLineSegmentsIntersection(roadIntersections[i], roadIntersections[i + 1],
                                roadIntersections[i + 2], roadIntersections[i + 3], out var intersection))
                        {
                            roadIntersections[i + 1] = intersection;
                            roadIntersections[i + 2] = intersection;
                        }
                    }
            
                }

                intersections = roadIntersections.ToList();
            }
        }
        
        tsJunction.InitFromScript(shapeType, (junctionSize, intersections), lockJunctionPolygon, lockTurnAround, overrideTurnAroundWidth, turnAroundWidth);

        m_tsJunctions.Add(tsJunction);
    }
}
