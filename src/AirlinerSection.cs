/*
 * Gives one spot on an airliner, such as a door or hatch, where ground vehicles and staff attach,
 * and builds the moves that bring those vehicles in and take them away. Persistent state lives in
 * an AirlinerSectionEntity. Start turns the stored unit ids back into live AirfieldStaff
 * references, and PrepareToSave and SetupFromSave copy every ISavable component on the GameObject
 * into and out of the entity's children. The move actions turn a MovePath, either configured or
 * built from the unit's attach direction, into lanes through GetPath. They then add a connecting
 * way that tries to avoid the airliner's outline polygon, register both trips with the traffic
 * system and wrap them in ActionMoveTS steps. The entity must be assigned, by SetupAsNew or from
 * outside, before Start, SetupFromSave, SetAllIntervals or the readiness properties are used,
 * since these read it without a null check.
 */
using ExtensionMethods;
using Newtonsoft.Json;
using Pathfinding;
using DrateLix.Game.Staff;
using DrateLix.Game.Actions;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using TrafficSystem;
using static TrafficSystem.TrafficRoute;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;
using VehicleAgent = TrafficSystem.VehicleAgent;

#pragma warning disable 0108, 0114
/// <summary>
/// The required GuidComponent supplies the identifier that SetupAsNew stores in a fresh entity
/// through the guid property.
/// </summary>
[RequireComponent(typeof(GuidComponent))]
public class AirlinerSection : GameComponent
{
    /// <summary>
    /// animationBehaviour defines the transfer animation behaviour used for this AirlinerSection
    /// </summary>
    private enum AnimationBehaviour
    {
        /// <summary>
        /// <para>No behaviour defined. No transfer animation</para>
        /// <para>Easiest way to set a section without animation</para>
        /// </summary>
        Unknown,
        /// <summary>
        /// <para>The transfer animation will open and close the door</para>
        /// </summary>
        Door,
        /// <summary>
        /// <para>The transfer animation will open and close the catering door</para>
        /// <para>The catering door is a small door for the catering of food</para>
        /// <para> Located at the left side of an airliner</para>
        /// </summary>
        CateringDoor,
        /// <summary>
        /// <para>the transfer animation will open and close the hatch</para>
        /// <para>The hatch is the luggage door</para>
        /// </summary>
        Hatch,
        /// <summary>
        /// <para>the transfer animation will open and close the fuel hatch</para>
        /// </summary>
        FuelHatch
    }
    /// <summary>
    /// <para>[The property to locate this AirlinerSection's GUID use in the system]</para>
    /// <para>This value will be initialized when the system on</para>
    /// </summary>
    [SerializeField]
    private GuidComponent m_guidComponent;
    /// <summary>
    /// Getter method to get the GUID
    /// </summary>
    public Guid guid => m_guidComponent.GetGuid();

    /// <summary>
    /// Live references that mirror entity.attachingUnitEntity and entity.deliveryUnitEntity;
    /// SetAttachingUnit and SetDeliveryUnit update both sides together, and Start rebuilds them
    /// from the stored entity ids.
    /// </summary>
    [HideInInspector] public AirfieldStaff attachingUnit = null;
    [HideInInspector] public AirfieldStaff deliveryUnit = null;

    /// <summary>
    /// When left unassigned in the inspector, Awake adds a UnitTransferAnimation at runtime, and
    /// GetLoader hands this same animator out for every job type.
    /// </summary>
    [SerializeField] private UnitTransferAnimation m_transferAnimator;
    /// <summary>
    /// <para>Setup behaviour with a unit transfer animation</para>
    /// </summary>
    [SerializeField] private AnimationBehaviour m_animationBehaviour;
    /// <summary>
    /// Support matches a job type by comparing each entry's jobType field; supportedJobTypes
    /// exposes the same list through a read-only wrapper.
    /// </summary>
    [SerializeField] private List<JobTypeProperty> m_supportedJobTypes;
    /// <summary>
    /// <para>Use path points for the path pattern</para>
    /// <para>This pattern will be used when units are moving in</para>
    /// </summary>
    [SerializeField] private bool m_useMoveInPath;
    /// <summary>
    /// <para> If m_useMoveInPath == false, then the points will be created automatically</para>
    /// </summary>
    [SerializeField, ConditionalField("m_useMoveInPath", true)] private MovePath m_moveInPath;
    public IList<JobTypeProperty> supportedJobTypes => m_supportedJobTypes.AsReadOnly();
    /// <summary>
    /// <para>Use path points for the path pattern</para>
    /// <para>This pattern will be used when units are moving out</para>
    /// </summary>
    [SerializeField] private bool m_useMoveOutPath;
    /// <summary>
    /// Each point in the sequence will be processed in the sequence order. The last point is the end of the path
    /// </summary>
    [SerializeField, ConditionalField("m_useMoveOutPath", true)] private MovePath m_moveOutPath;
    /// <summary>
    /// Optional editor transform that the path test buttons use as the vehicle's start pose (move
    /// in) or end pose (move out); when null, the tests draw only the section's own path.
    /// </summary>
    [SerializeField] private Transform m_testStartForPath;

    /// <summary>
    /// These fields exist to host inspector buttons that run the path tests, whose sampled points
    /// fill m_tripPath and m_tripPath2 for OnDrawGizmos.
    /// </summary>
    [SerializeField, InspectorButton(nameof(GetMoveInPathTest), ButtonWidth = 150)] private bool m_drawInPath;
    [SerializeField, InspectorButton(nameof(GetMoveOutPathTest), ButtonWidth = 150)] private bool m_drawOutPath;
    /// <summary>
    /// <para>Use path points for the path pattern</para>
    /// <para>This pattern will be used when units are moving in</para>
    /// </summary>
    public bool useMoveInPath => m_useMoveInPath;
    /// <summary>
    /// Yields null when the configured MovePath has no points, because MovePath.path maps an empty
    /// list to null.
    /// </summary>
    public List<PathPoint> moveInPath => m_moveInPath.path;
    /// <summary>
    /// Sampled world points kept only for gizmo drawing: the first list is drawn red, the second
    /// green.
    /// </summary>
    private List<Vector3> m_tripPath = null;
    private List<Vector3> m_tripPath2 = null;
    /// <summary>
    /// <para>Use path points for the path pattern</para>
    /// <para>This pattern will be used when units are moving out</para>
    /// </summary>
    public bool useMoveOutPath => m_useMoveOutPath;
    public List<PathPoint> moveOutPath => m_moveOutPath.path;

    private AirlinerSectionsController m_airlinerSectionsController;
    [SerializeField, InspectorButton(nameof(AddRemoveFromManager), nameof(GetAddRemoveButtonName), ButtonWidth = 150)] private bool m_addRemoveFromManager = false;

    [SerializeField, InspectorButton(nameof(ResolveShapeCreator), ButtonWidth = 150)] private bool m_resolveShapeCreator;
    /// <summary>
    /// Outline whose points are passed as the obstacle polygon whenever a connecting way is chosen,
    /// so this must be assigned before any move action or path test runs.
    /// </summary>
    [SerializeField] private ShapeCreator m_shape;

    private AirlinerSectionsController airlinerSectionsController
    {
        get
        {
            // The ??= stores the first non-null lookup; while the lookup gives null, it is
            // repeated on every access.
            return m_airlinerSectionsController ??= airlinerGameObject?.GetComponent<AirlinerSectionsController>();
        }
    }

    private GameObject airlinerGameObject
    {
        get
        {
            return null;
        }
    }

    /// <summary>
    /// Fixed value, the same for every animation behaviour.
    /// </summary>
    public float openAnimationDuration => 0.33F;

    /// <summary>
    /// Maps the loader's take values to loading and its give values to unloading; throws when
    /// entity has not been set yet.
    /// </summary>
    public void SetAllIntervals(LoadActor.Settings settings)
    {
        entity.loadingDelay = settings.takeDelay;
        entity.loadingInterval = settings.takeInterval;
        entity.unloadingDelay = settings.giveDelay;
        entity.unloadingInterval = settings.giveInterval;
    }

    /// <summary>
    /// Copies only the four timing values from another entity and leaves readiness, units and
    /// children untouched.
    /// </summary>
    public void SetAllIntervals(AirlinerSectionEntity airlinerSectionEntity)
    {
        entity.loadingDelay = airlinerSectionEntity.loadingDelay;
        entity.loadingInterval = airlinerSectionEntity.loadingInterval;
        entity.unloadingDelay = airlinerSectionEntity.unloadingDelay;
        entity.unloadingInterval = airlinerSectionEntity.unloadingInterval;
    }

    /// <summary>
    /// Holds all persisted state; it stays null until SetupAsNew runs or an entity is assigned from
    /// a save.
    /// </summary>
    protected AirlinerSectionEntity m_entity;
    public AirlinerSectionEntity entity { get => m_entity; set => m_entity = value; }

    public T GetEntity<T>() where T : AirlinerSectionEntity
    {
        // A direct cast: it throws InvalidCastException when the entity is of another type, and
        // gives null when no entity is set.
        return (T)m_entity;
    }

    /// <summary>
    /// <para>A normal direction of the section</para>
    /// <para>e.g., the "up" direction of the only-open-one-side door</para> 
    /// </summary>
    public Vector3 direction => transform.forward;
    /// <summary>
    /// Return World position
    /// </summary>
    public Vector3 position => transform.position;
    /// <summary>
    /// Return localPosition
    /// </summary>
    public Vector3 localPosition => transform.localPosition;
    /// <summary>
    /// Return localRotation
    /// </summary>
    public Quaternion localRotation => transform.localRotation;
    /// <summary>
    /// <para>The value of our Step position is y coordinate of this section</para>
    /// </summary>
    public float stepPosition => position.y;
    /// <summary>
    /// <para>[Is attaching unit ready for attaching]</para>
    /// <para>true : I confirm that the attaching unit is ready<para/>
    /// <para>false: I confirm that the attaching unit is NOT ready<para/>
    /// </summary>
    public bool attachingUnitIsReady
    {
        // Readiness is stored on the entity rather than the component, so it is saved and restored
        // with the rest of the section state.
        get { return entity.attachingUnitIsReady; }
        set { entity.attachingUnitIsReady = value; }
    }
    /// <summary>
    /// <para>In case delivery unit is attaching get adapter unit and here we are checking if it is ready for attaching.</para>
    /// <para>If unit is NOT ready we unset delivery unit</para>
    /// </summary>
    public bool deliveryUnitIsReady
    {
        get { return entity.deliveryUnitIsReady; }
        set { entity.deliveryUnitIsReady = value; }
    }
    /// <summary>
    /// <para>Getter method to get the animation name</para>
    /// </summary>
    public string AnimationName
    {
        get
        {
            // Door, CateringDoor and Hatch give their enum names (Hatch gives "Hatch"); FuelHatch
            // and Unknown both fall through to the empty string.
            switch (m_animationBehaviour)
            {
                case AnimationBehaviour.Door:
                case AnimationBehaviour.CateringDoor:
                case AnimationBehaviour.Hatch:
                    return m_animationBehaviour.ToString();
                case AnimationBehaviour.FuelHatch:
                    break;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Unity's awake method
    /// To setting transfer animation
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if (m_transferAnimator == null)
        {
            // Fallback animator for sections that have none assigned in the inspector.
            m_transferAnimator = gameObject.AddComponent<UnitTransferAnimation>();

            // A single inactive child serves as the in, hold and out container, so anything
            // parented to these containers is inactive in the hierarchy.
            GameObject newContainer = new GameObject();
            newContainer.transform.SetParent(transform);
            newContainer.SetActive(false);
            m_transferAnimator.m_containerIn = newContainer.transform;
            m_transferAnimator.m_containerHold = newContainer.transform;
            m_transferAnimator.m_containerOut = newContainer.transform;
        }
    }

    protected override void Start()
    {
        base.Start();
        // The staff manager is resolved before the entity check because it is needed to turn
        // stored unit ids back into live units.
        AirfieldStaffManager airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>(true);

        // Without an entity there is nothing to restore; the unit references keep their inspector
        // defaults of null.
        if (entity == null)
        {
            Debug.LogWarning("airliner's section entity is null", gameObject);
            return;
        }

        if (entity.attachingUnitEntity != null)
        {
            // Looks the unit up by the id of its saved entity, so the staff manager must already
            // hold that unit when Start runs.
            this.attachingUnit = airfieldStaffManager.Get<AirfieldStaff>(entity.attachingUnitEntity.id);
        }

        if (entity.deliveryUnitEntity != null)
        {
            this.deliveryUnit = airfieldStaffManager.Get<AirfieldStaff>(entity.deliveryUnitEntity.id);
        }
    }

    /// <summary>
    /// Every job type gets the section's own world pose; the parameter does not change the result.
    /// </summary>
    public (Vector3, Quaternion) GetAttachPoint(JobType jobType)
    {
        return (this.transform.position, this.transform.rotation);
    }

    private static Vector3 GetHatchPositionWithOffset(Transform transform, float offset)
    {
        Vector3 pos = transform.position;
        pos.y = 0;
        Vector3 direction = transform.rotation * (Vector3.left * offset);
        return pos + direction;
    }

    /// <summary>
    /// <para>attach attachingUnit</para>
    /// </summary>
    /// <param name="attachingUnit">Unit to attach</param>
    public void SetAttachingUnit(AirfieldStaff attachingUnit)
    {
        // Storing the unit's entity keeps the save data pointing at the same unit; passing null
        // clears both the entity reference and the live one.
        entity.attachingUnitEntity = attachingUnit != null ? attachingUnit.entity : null;
        this.attachingUnit = attachingUnit;
        // Called after both references are updated, including when the unit is cleared, so
        // overrides see the new state and must handle null.
        OnUnitAttached(this.attachingUnit);
    }

    /// <summary>
    /// Hook for subclasses, run each time SetAttachingUnit changes the attaching unit.
    /// </summary>
    protected virtual void OnUnitAttached(AirfieldStaff attachableUnit)
    {
        // no action by default
    }

    /// <summary>
    /// <para>set deliveryUnit</para>
    /// </summary>
    /// <param name="deliveryUnit">Delivery unit to set</param>
    public void SetDeliveryUnit(AirfieldStaff deliveryUnit)
    {
        entity.deliveryUnitEntity = deliveryUnit != null ? deliveryUnit.entity : null;
        // Clearing the delivery unit also resets its readiness flag; assigning a new unit leaves
        // the flag as it was.
        if (deliveryUnit == null)
        {
            deliveryUnitIsReady = false;
        }

        this.deliveryUnit = deliveryUnit;
    }

    /// <summary>
    /// Unity's OnDrawGizmos method
    /// Used to draw a direction vector
    /// </summary>
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        if (m_tripPath != null)
        {
            // Connects consecutive sampled points, so n points draw n-1 segments and a list of
            // zero or one point draws nothing.
            for (int i = 0; i < m_tripPath.Count - 1; i++)
            {
                var p_a = m_tripPath[i];
                var p_b = m_tripPath[i + 1];
                Gizmos.color = Color.red;
                Gizmos.DrawLine(p_a, p_b);
            }
        }

        if (m_tripPath2 != null)
        {
            for (int i = 0; i < m_tripPath2.Count - 1; i++)
            {
                var p_a = m_tripPath2[i];
                var p_b = m_tripPath2[i + 1];
                Gizmos.color = Color.green;
                Gizmos.DrawLine(p_a, p_b);
            }
        }

        // Magenta line one unit long from the section position along its forward axis, showing
        // direction.
        Gizmos.color = new Color(1.0f, 0.0f, 1.0f);
        Gizmos.DrawLine(this.transform.position, this.transform.position + this.direction);
    }
    /// <summary>
    /// Retrieves the loader object for the specified job type.
    /// </summary>
    /// <param name="jobType"></param>
    /// <returns></returns>
    public UnitTransferAnimation GetLoader(JobType jobType)
    {
        return m_transferAnimator;
    }

    /// <summary>
    /// Saves the state of the object by calling the method <see cref="SaveSavables"/>
    /// </summary>
    public void PrepareToSave()
    {
        // Clearing first drops entries of savables no longer on the GameObject, so each save holds
        // only the current components.
        this.entity.children.Clear();
        SaveSavables();
    }

    protected virtual void SaveSavables()
    {
        ISavable[] savables = this.GetSavables();
        foreach (var item in savables)
        {
            SaveSavable(item);
        }
    }

    protected void SaveSavable(ISavable savable)
    {
        // Entries are keyed by savableName; when two components share a name, the one saved later
        // overwrites the earlier entry.
        string name = savable.savableName;
        entity.children.ContainsKey(name);
        entity.children[name] = savable.Save();
    }

    /// <summary>
    /// Setups the object as new by creating a new AirlinerSectionEntity
    /// </summary>
    public virtual void SetupAsNew()
    {
        // The fresh entity starts with default timings, both readiness flags false, no unit
        // references and no children.
        this.entity = new AirlinerSectionEntity(guid);
    }

    /// <summary>
    /// Sets up the object from a save.
    /// This could be override by child-class
    /// </summary>
    public virtual void SetupFromSave()
    {
        // Expects entity to already hold the loaded save data, since each savable is matched
        // against entity.children.
        LoadSavables();
    }

    private ISavable[] GetSavables()
    {
        // Collects every component on this GameObject that implements ISavable; save and load both
        // walk this set.
        return this.gameObject.GetComponents<ISavable>();
    }

    protected virtual void LoadSavables()
    {
        ISavable[] savables = GetSavables();
        foreach (var item in savables)
        {
            LoadSavable(item);
        }
    }

    protected void LoadSavable(ISavable savable)
    {
        string savableName = savable.savableName;
        // A savable with a stored entry is loaded from it; one without an entry, such as a
        // component added after the save was made, is created fresh instead.
        if (this.entity.children.ContainsKey(savableName))
        {
            savable.Load(this.entity.children[savableName]);
        }
        else
        {
            savable.Create();
        }
    }

    /// <summary>
    /// Empty hook that subclasses can override; GroundStop below is the same.
    /// </summary>
    public virtual void GroundSetup()
    {

    }

    public virtual void GroundStop()
    {
    }

    public List<NodeInfo> GetMoveInPath_Demo(float minTurnRadius)
    {
        List<PathPoint> moveInPath = this.m_moveInPath.path;
        if (moveInPath == null)
        {
            return null;
        }

        if (moveInPath.Count == 2)
        {
            return new List<NodeInfo>()
                {
                    NodeInfo.Create(moveInPath[0].GetPosition(transform), PathNode.Type.Regular),
                    NodeInfo.Create(moveInPath[1].GetPosition(transform), PathNode.Type.Regular)
                };
        }

        List<NodeInfo> res = new List<NodeInfo>();
        Vector3 pos = moveInPath[0].GetPosition(transform);
        for (int i = 1; i < moveInPath.Count; i++)
        {
            var posCenter = moveInPath[i].GetPosition(transform);
            if (i + 1 >= moveInPath.Count)
            {
                break;
            }

            var posNext = moveInPath[i + 1].GetPosition(transform);
            var v1 = posCenter - pos;
            var v2 = posNext - posCenter;
            var u = v2.normalized - v1.normalized;
            var angleBetween = Vector2.Angle(v1.ToV2(), u.ToV2());
            var realRadius = minTurnRadius / Mathf.Sin(angleBetween * Mathf.Deg2Rad);
            u = u.normalized * realRadius;
            var center = posCenter + u;

            Utils.GetClosestPointOnLineSegment(pos, posCenter, center, out var src);
            Utils.GetClosestPointOnLineSegment(posCenter, posNext, center, out var dest);

            var dist = (src - center).magnitude;
            var nd = Mathf.Abs(dist - minTurnRadius);


            MeshClipper.DrawCross(center, 1f, Color.green, 2f);
            MeshClipper.DrawCross(src, 1f, Color.red, 2f);
            MeshClipper.DrawCross(dest, 1f, Color.blue, 2f);

            Debug.DrawLine(pos, posCenter, Color.red, 5);
            Debug.DrawLine(posCenter, posNext, Color.blue, 5);

            Circle circle1 = new Circle(center.ToV2(), Circle.Direction.CW, dist);
            Utils.DrawPoly(circle1.GenerateArc(src.ToV2(), dest.ToV2()), color: Color.magenta);

            pos = dest;
        }
        return null;
    }

    /// <summary>
    /// Turns a MovePath into traffic lanes. A missing, empty or one-point path gives null, and two
    /// points always give one straight lane. Longer paths emit one piece per consecutive pair: a
    /// straight lane when the starting point's turnMovement is false, otherwise a turning trip from
    /// VehicleAgentProxy.CreateTripToPoint. Example with points A, B and C where only B turns: A to
    /// B is a straight lane, and B to C is a curve that starts facing along A to B and ends facing
    /// along B to C.
    /// </summary>
    private List<Lane> GetPath(MovePath movePath, float minTurnRadius)
    {
        List<PathPoint> path = movePath.path;
        if (path == null || path.Count == 1)
        {
            return null;
        }

        if (path.Count == 2)
        {
            return new List<Lane>()
                {
                    new Lane(path[0].GetPosition(transform), path[1].GetPosition(transform))
                };
        }

        List<Lane> res = new List<Lane>();
        for (int i = 0; i < path.Count - 1; i++)
        {
            PathPoint p = path[i];
            if (p.turnMovement == false)
            {
                res.Add(new Lane(p.GetPosition(transform), path[i + 1].GetPosition(transform)));
                continue;
            }

            Vector3 pos = p.GetPosition(transform);
            Vector3 posNext = path[i + 1].GetPosition(transform);

            // The heading at the start of the curve follows the segment that arrives at this
            // point, so the curve continues the previous direction; the first point has no
            // previous point and uses its own outgoing segment.
            var rotation = i == 0 ? Quaternion.LookRotation(posNext - pos) : Quaternion.LookRotation(pos - path[i - 1].GetPosition(transform));

            // The heading at the end of the curve points along the following segment when one
            // exists; on the last pair it falls back to this segment's own direction.
            Quaternion rotationNext = i + 2 < path.Count
                ? Quaternion.LookRotation(path[i + 2].GetPosition(transform) - posNext)
                : Quaternion.LookRotation(posNext - pos);

            List<Lane> lanes = VehicleAgentProxy.CreateTripToPoint(pos, rotation, posNext, rotationNext, minTurnRadius);

            res.AddRange(lanes);
        }

        return res;
    }

    /// <summary>
    /// Returns the lanes together with the path's inversed flag; the radius is the minimum turn
    /// radius used for any turning segments.
    /// </summary>
    public (List<Lane>, bool) GetMoveInPath(float radius)
    {
        return (GetPath(m_moveInPath, radius), m_moveInPath.IsInversed);
    }

    public (List<Lane>, bool) GetMoveOutPath(float radius)
    {
        return (GetPath(m_moveOutPath, radius), m_moveOutPath.IsInversed);
    }

    /// <param name="startDirection">Using z-axe and rotation</param>
    public (List<Vector3>, List<Vector3>, bool) GetMoveInPath(Vector3 startPosition, Vector3 startDirection)
    {
        // The preview uses a fixed turn radius of 5 instead of a vehicle's own radius.
        float radius = 5f;
        var res = GetMoveInPath(radius); // in inversed sense //path being followed by backwardDriving vehicle to hatch
        var moveInPath = res.Item1;
        var isItMoveInPathInversed = res.Item2;
        var path = Trip.Utils.GetPathPointFromTrip(moveInPath, -1f, -1f, out var _);
        // GetTripToMoveIn reads moveInPath[0], so this preview needs a configured move-in path
        // with at least two points.
        var retTrip = GetTripToMoveIn(startPosition, startDirection, moveInPath, isItMoveInPathInversed); //get path from start of last path (or current position) to hatch
        var path2 = Trip.Utils.GetPathPointFromTrip(retTrip, -1f, -1f, out _);
        return (path, path2, isItMoveInPathInversed);
    }
    public void GetMoveInPathTest()
    {
        // With a test transform both legs are drawn, the approach way and the section path;
        // without one only the section path is drawn and the second list is cleared.
        if (m_testStartForPath != null)
        {
            (var path1, var path2, _) = GetMoveInPath(m_testStartForPath.position, m_testStartForPath.eulerAngles);
            m_tripPath = path1;
            m_tripPath2 = path2;
            return;
        }

        var res = GetMoveInPath(5f);
        var moveInPath = res.Item1;
        m_tripPath = Trip.Utils.GetPathPointFromTrip(moveInPath, -1f, -1f, out _);
        m_tripPath2 = null;
    }

    /// <param name="endDirection">Using z-axe and rotation</param>
    public (List<Vector3>, List<Vector3> trip1, bool backward) GetMoveOutPath(Vector3 endPosition, Vector3 endDirection)
    {
        float radius = 5f;
        var res = GetMoveOutPath(radius);
        var path = res.Item1;
        var backward = res.Item2;
        var moveOutTripPath = Trip.Utils.GetPathPointFromTrip(path, -1f, -1f, out var _);
        var retTrip = GetTripFromMoveOut(endPosition, endDirection, path, backward);
        var moveOutPath = Trip.Utils.GetPathPointFromTrip(retTrip, -1f, -1f, out _);
        return (moveOutTripPath, moveOutPath, backward);
    }
    public void GetMoveOutPathTest()
    {
        if (m_testStartForPath != null)
        {
            (var path1, var path2, _) = GetMoveOutPath(m_testStartForPath.position, m_testStartForPath.eulerAngles + new Vector3(0, 180, 0));
            m_tripPath = path1;
            m_tripPath2 = path2;
            return;
        }

        var res = GetMoveOutPath(5f);
        var path = res.Item1;
        m_tripPath = Trip.Utils.GetPathPointFromTrip(path, -1f, -1f, out var _);
        m_tripPath2 = null;
    }

    private List<TrafficSystem.Lane> GetTripToMoveIn(VehicleAgentProxy vap, IList<TrafficSystem.Lane> moveInPath, bool backward)
    {
        return GetTripToMoveIn(vap.trafficAgent.realWorldPosition, vap.transform.rotation.eulerAngles, moveInPath, backward);
    }

    /// <summary>
    /// Starts from the shortest way and keeps asking for the shortest way after the current one's
    /// length until a way does not cross the polygon. When none avoids it, a message is logged and
    /// the shortest way is returned even though it crosses the outline. A way counts as blocked
    /// when IntersectPolygon returns true for it.
    /// </summary>
    public static VehicleAgentProxy.AgentWay GetAgentWayThatDontIntersectPolygon(List<VehicleAgentProxy.AgentWay> ways, IList<Vector3> polygon)
    {
        var firstWay = VehicleAgentProxy.GetShortestWay(ways);
        VehicleAgentProxy.AgentWay way = firstWay;
        while (way != null)
        {
            if (way.IntersectPolygon(polygon, true) == false)
            {
                break;
            }

            way = VehicleAgentProxy.GetShortestWay(ways, way.length);
        }

        if (way == null)
        {
            Debug.Log($"No Ways without obstacles available");
            way = firstWay;
        }
        return way;
    }

    /// <param name="startDirection">Using z-axe and rotation</param>
    private List<TrafficSystem.Lane> GetTripToMoveIn(Vector3 startPosition, Vector3 startDirection,
        IList<TrafficSystem.Lane> moveInPath, bool backward)
    {
        // The target pose is the start of the first move-in lane, facing along that lane; for a
        // backward entry the yaw gets 180 added, so a lane heading of 90 becomes 270 and the
        // vehicle arrives facing away, ready to reverse in.
        Vector3 pos = moveInPath[0].startPoint;
        Quaternion rot = Quaternion.LookRotation(moveInPath[0].GetLaneDirection(0f));
        Vector3 direction = new Vector3(0, rot.eulerAngles.y + (backward ? 180 : 0), 0);
        var ways = VehicleAgentProxy.GetAllWaysToPoint(startPosition, startDirection, pos, direction,
            5);
        var way = GetAgentWayThatDontIntersectPolygon(ways, m_shape.GetPoints());
        // Gives null when no way was found at all.
        return way?.lanes;
    }

    /// <param name="finalDirection">Using z-axe and rotation</param>
    private List<TrafficSystem.Lane> GetTripFromMoveOut(Vector3 finalPosition, Vector3 finalDirection,
        IList<TrafficSystem.Lane> moveOutPath, bool backward)
    {
        // The connecting way starts at the end of the last move-out lane, with the heading that
        // lane has at its destination; a backward move-out flips this by 180 degrees.
        var lastLane = moveOutPath[moveOutPath.Count - 1];
        Vector3 pos = lastLane.endPoint;
        Quaternion rot = Quaternion.LookRotation(lastLane.GetLaneDirection(lastLane.destination));
        Vector3 direction = new Vector3(0, rot.eulerAngles.y + (backward ? 180 : 0), 0);
        var ways = VehicleAgentProxy.GetAllWaysToPoint(pos, direction, finalPosition, finalDirection,
            5);
        var way = GetAgentWayThatDontIntersectPolygon(ways, m_shape.GetPoints());
        return way?.lanes;
    }

    /// <summary>
    /// Builds a two-leg action: an approach way from the vehicle's current pose to the start of the
    /// section path, always driven forward, and then the section path itself, driven backward when
    /// it is inversed. Both trips are registered with the traffic system before they are wrapped.
    /// The deliverer must carry a VehicleAgentProxy and be a MovableActor. The method returns null
    /// when no usable path comes out of GetPath.
    /// </summary>
    public Action GetMoveInAction(IMover deliverer, JobType jobType, bool backward = false)
    {
        var ts = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
        VehicleAgentProxy vap = deliverer.GetTransform().GetComponent<VehicleAgentProxy>();
        Action ret = null;
        MovePath moveInPath = this.m_moveInPath;
        if (useMoveInPath == false)
        {
            // Inputs for the automatic path are in section-local terms: a zero origin with the
            // section's world height, and its local rotation.
            Vector3 pos = Vector3.zero;
            Quaternion rot = transform.localRotation;
            pos.y = transform.position.y;
            var attachableUnit = deliverer as IAttachingUnit;
            // A deliverer that is not an IAttachingUnit is treated as attaching from the left
            // side; otherwise its unloading attach direction decides the path shape.
            var direction = attachableUnit == null ? AttachableUnit.AttachDirection.LeftSide : attachableUnit.attachableUnit.m_unloadingAttachDirection;
            moveInPath = GetAutoMoveInPath(direction, vap, pos, rot, m_shape.GetPoints());
        }

        var path = GetPath(moveInPath, vap.minTurnRadius);
        var isItInversed = moveInPath.IsInversed;
        // Passing backward forces a reversed entry even when the path itself is not inversed.
        isItInversed |= backward;
        if (path == null)
        {
            return ret;
        }
        var t1 = new Trip(GetTripToMoveIn(vap, path, isItInversed).ToArray());
        var t2 = new Trip(path.ToArray());
        ts.RegisterIndependentTrip(t1);
        ts.RegisterIndependentTrip(t2);


        var trip1 = TrafficPathInfo.CreateFromTrip(t1);
        // Marked only when the second leg is reversed, the point where the driving direction
        // changes.
        trip1.stopAtTheEnd = isItInversed;

        ret = new ActionList<IMover>(deliverer, new List<DrateLix.Game.Actions.Action>()
        {
            ActionMoveTS.Create((deliverer as MovableActor).trafficAgent, new TripInfo(trip1, t1), VehicleAgent.MovingDirection.forward),
            ActionMoveTS.Create((deliverer as MovableActor).trafficAgent, new TripInfo(TrafficPathInfo.CreateFromTrip(t2), t2), isItInversed ? VehicleAgent.MovingDirection.backward : VehicleAgent.MovingDirection.forward)
        });
        return ret;
    }

    /// <summary>
    /// Single-trip exit: a way from the vehicle's current pose to the start of finalLane, with
    /// finalLane added at the end and the trip ending at destinationOnFinalLane along it. The whole
    /// trip is driven forward.
    /// </summary>
    private Action GetMoveFromActionForBus_Legacy(VehicleAgentProxy vap, TrafficSystem.Lane finalLane, Vector3 finalPosition, float destinationOnFinalLane, Quaternion finalRotation)
    {
        Vector3 startPos = vap.trafficAgent.worldPosition;
        Vector3 startRot = vap.transform.rotation.eulerAngles;
        var path = GetPathToOrientedPoint(vap, startPos, startRot, finalPosition, finalRotation.eulerAngles, m_shape.GetPoints());
        path.Add(finalLane);
        var trip = new Trip(path.ToArray(), lastLaneDestination: destinationOnFinalLane);
        DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem.RegisterIndependentTrip(trip);
        return ActionMoveTS.Create(vap.trafficAgent, new TripInfo(null, trip), VehicleAgent.MovingDirection.forward);
    }

    /// <summary>
    /// Plans an exit that ends at the start of finalLane, since the destination ratio is 0.
    /// Passenger transfer without a configured move-out path uses the single-trip route above.
    /// Every other case drives the move-out path first, configured or automatic, backward when it
    /// is inversed. A second, forward trip then runs from the path's end to finalLane, with
    /// finalLane appended to it.
    /// </summary>
    public Action GetMoveFromAction(ILoadingVehicle deliverer, JobType jobType, TrafficSystem.Lane finalLane)
    {
        var ts = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
        VehicleAgentProxy vap = deliverer.GetTransform().GetComponent<VehicleAgentProxy>();
        Action ret = null;
        float destinationOnFinalLaneRatio = 0f;
        var finalPosition = finalLane.GetWorldPosition(destinationOnFinalLaneRatio);
        var finalRotation = Quaternion.LookRotation(finalLane.direction);
        if (useMoveOutPath == false && jobType == RegularJobs.TransferPassengers)
        {
            return GetMoveFromActionForBus_Legacy(vap, finalLane, finalPosition, destinationOnFinalLaneRatio, finalRotation);
        }

        MovePath moveOutPath = this.m_moveOutPath;
        if (useMoveOutPath == false)
        {
            Vector3 pos = Vector3.zero;
            Quaternion rot = transform.localRotation;
            // Unlike the move-in case, the height here comes from the section's local position.
            pos.y = transform.localPosition.y;
            var attachableUnit = deliverer as IAttachingUnit;
            var direction = attachableUnit == null ? AttachableUnit.AttachDirection.LeftSide : attachableUnit.attachableUnit.m_unloadingAttachDirection;
            moveOutPath = GetAutoMoveOutPath(direction, vap, pos, rot, m_shape.GetPoints());
        }

        var path = GetPath(moveOutPath, vap.minTurnRadius);
        if (path == null)
        {
            return ret;
        }

        // The connecting way's start heading is flipped when the move-out path was driven in
        // reverse.
        var path2 = GetTripFromMoveOut(finalPosition, finalRotation.eulerAngles, path, moveOutPath.IsInversed);
        path2.Add(finalLane);
        var t1 = new Trip(path.ToArray());
        var t2 = new Trip(path2.ToArray(), lastLaneDestination: destinationOnFinalLaneRatio);
        ts.RegisterIndependentTrip(t1);
        ts.RegisterIndependentTrip(t2);

        var trip1 = TrafficPathInfo.CreateFromTrip(t1);
        // The first leg is marked to stop at its end when it is driven backward, because the
        // second leg goes forward.
        trip1.stopAtTheEnd = moveOutPath.IsInversed;

        ret = new ActionList<IMover>(deliverer, new List<DrateLix.Game.Actions.Action>()
        {
            ActionMoveTS.Create((deliverer as MovableActor).trafficAgent, new TripInfo(trip1, t1), moveOutPath.IsInversed ? VehicleAgent.MovingDirection.backward : VehicleAgent.MovingDirection.forward),
            ActionMoveTS.Create((deliverer as MovableActor).trafficAgent, new TripInfo(TrafficPathInfo.CreateFromTrip(t2), t2), VehicleAgent.MovingDirection.forward)
        });
        return ret;
    }

    /// <summary>
    /// Exit to an arbitrary pose. With a configured move-out path, the connecting way starts at
    /// that path's last lane and is joined onto it. Otherwise it starts from the vehicle's current
    /// position and heading. The result is one trip, always driven forward.
    /// </summary>
    public Action GetMoveFromAction(ILoadingVehicle deliverer, SerializableVector3 finalPos, SerializableVector3 finalRotation)
    {
        VehicleAgentProxy vap = deliverer.GetTransform().GetComponent<VehicleAgentProxy>();
        List<TrafficSystem.Lane> path = null;
        Vector3 pos = Vector3.zero;
        Vector3 dir = Vector3.zero;
        if (useMoveOutPath)
        {
            var res = GetMoveOutPath(vap.minTurnRadius);
            path = res.Item1;
            if (path != null)
            {
                var lane = path[path.Count - 1];
                pos = lane.endPoint;
                dir = Quaternion.LookRotation(lane.GetLaneDirection(lane.destination)).eulerAngles;
            }
        }

        if (path == null)
        {
            pos = vap.trafficAgent.worldPosition;
            dir = Quaternion.LookRotation(vap.trafficAgent.direction).eulerAngles;
        }

        var path2 = GetPathToOrientedPoint(vap, pos, dir, finalPos, finalRotation, m_shape.points);
        if (path != null)
        {
            // Joining into the move-out list keeps the configured lanes first and the connecting
            // way after them.
            path.AddRange(path2);
            path2 = path;
        }

        var trip = new Trip(path2.ToArray());
        DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem.RegisterIndependentTrip(trip);
        return ActionMoveTS.Create(vap.trafficAgent, new TripInfo(null, trip), VehicleAgent.MovingDirection.forward);
    }

    public bool Support(JobType jobType)
    {
        // Linear scan that returns true on the first matching job type; an empty list supports
        // nothing.
        foreach (var item in m_supportedJobTypes)
        {
            if (item.jobType == jobType)
            {
                return true;
            }
        }

        return false;
    }
    #region Editor
    private bool IsAddedToManager()
    {
        // Gives false when no controller is found, so the button then offers to add the section.
        return airlinerSectionsController?.ContainsSection(this) ?? false;
    }

    internal void ResolveShapeCreator()
    {
        ShapeCreator shape = airlinerGameObject.GetComponent<ShapeCreator>();
        m_shape = shape;
    }

    internal void AddRemoveFromManager()
    {
        if (!IsAddedToManager())
        {
            airlinerSectionsController.AddSection(this);
        }
        else
        {
            airlinerSectionsController.RemoveSection(this);
        }
    }

    /// <summary>
    /// Supplies the label for the add/remove inspector button, matching what AddRemoveFromManager
    /// will do on the next click.
    /// </summary>
    internal string GetAddRemoveButtonName()
    {
        if (!IsAddedToManager())
        {
            return "Add to Manager";
        }
        else
        {
            return "Remove from Manager";
        }
    }

    private (PathPoint, PathPoint) GetSimplePath()
    {
        var pos = new PathPoint((Vector3.forward * 5f).ToV2().ToV3(-transform.position.y));
        var opos = new PathPoint((Vector3.forward * 2f).ToV2().ToV3(-transform.position.y));
        return (pos, opos);
    }

    /// <summary>
    /// Two local points straight ahead of the section: a far one at 1.5 times the vehicle length
    /// and a near one at the rotation offset when inversed, or at the length minus the offset
    /// otherwise. Example with length 10 and offset 3: far at 15, and near at 3 when inversed or 7
    /// when not. Each point's height is the negated section height.
    /// </summary>
    private (PathPoint, PathPoint) GetSimplePath(VehicleAgentProxy vap, bool inversed)
    {
        var dst = inversed ? vap.rotationOffset : vap.vehicleLength - vap.rotationOffset;
        var pos = new PathPoint((vap.vehicleLength * 1.5f * Vector3.forward).ToV2().ToV3(-transform.position.y));
        var opos = new PathPoint((dst * Vector3.forward).ToV2().ToV3(-transform.position.y));
        return (pos, opos);
    }

    private MovePath GetAutoMoveOutPath(AttachableUnit.AttachDirection attachDirection, VehicleAgentProxy vap, Vector3 pos, Quaternion rot, IList<Vector3> polygon)
    {
        return GetAutoMovePath(attachDirection, vap, pos, rot, polygon, false);
    }

    private MovePath GetAutoMoveInPath(AttachableUnit.AttachDirection attachDirection, VehicleAgentProxy vap, Vector3 pos, Quaternion rot, IList<Vector3> polygon)
    {
        return GetAutoMovePath(attachDirection, vap, pos, rot, polygon, true);
    }

    /// <summary>
    /// Builds a two-point path in section-local space for the unit's attach direction. Front, Rear
    /// and Unknown give a straight line along the section's forward axis: far to near when moving
    /// in, near to far when moving out. The inversed flag is true for a rear entry, and it is
    /// negated for moving out, so a front attacher reverses away. Other directions give null.
    /// </summary>
    private MovePath GetAutoMovePath(AttachableUnit.AttachDirection attachDirection, VehicleAgentProxy vap, Vector3 pos, Quaternion rot, IList<Vector3> polygon, bool moveInPathNeeded)
    {
        MovePath movePath = null;
        var posPath = new List<PathPoint>();
        switch (attachDirection)
        {
            case AttachableUnit.AttachDirection.Unknown:
            case AttachableUnit.AttachDirection.Front:
            case AttachableUnit.AttachDirection.Rear:
                bool inversed = attachDirection == AttachableUnit.AttachDirection.Rear;
                (var pos1, var pos2) = GetSimplePath(vap, inversed);
                inversed = moveInPathNeeded ? inversed : !inversed;
                if (moveInPathNeeded)
                {
                    posPath.Add(pos1);
                    posPath.Add(pos2);
                }
                else
                {
                    posPath.Add(pos2);
                    posPath.Add(pos1);
                }

                movePath = new MovePath(inversed, posPath);
                break;
            case AttachableUnit.AttachDirection.LeftSide:
            case AttachableUnit.AttachDirection.RightSide:
            case AttachableUnit.AttachDirection.Top:
                // Side and top attachers work in a frame turned 90 degrees in yaw: positive for
                // left and top, negative for right.
                var newRot = rot * Quaternion.Euler(0, 90 * ((attachDirection == AttachableUnit.AttachDirection.RightSide) ? -1 : 1), 0);
                var newPos = pos;
                if (attachDirection != AttachableUnit.AttachDirection.Top)
                {
                    // Side attachers are moved 2 units out along that turned frame; top attachers
                    // stay on the section origin.
                    newPos += newRot * (Vector3.forward * 2);
                }
                // Offsets run along the section's own forward axis; when moving in, the path runs
                // from 8 behind to 3 ahead of the attach spot, so the vehicle covers 11 units past
                // it.
                var moveInPos = GetPositionWithOffset(newPos, rot, -8 * (moveInPathNeeded ? 1 : -1), Vector3.forward);
                var moveOutPos = GetPositionWithOffset(newPos, rot, 3, Vector3.forward);
                // Heights are set to the negated input height, which cancels the section's height
                // when GetPosition applies TransformPoint to an upright, unscaled section.
                newPos.y = -pos.y;
                moveInPos.y = -pos.y;
                moveOutPos.y = -pos.y;
                if (moveInPathNeeded == false)
                {
                    moveInPos = moveInPos.Swap(ref moveOutPos);
                }
                posPath.Add(new PathPoint(moveInPos));
                posPath.Add(new PathPoint(moveOutPos));
                movePath = new MovePath(false, posPath);
                break;
            default:
                break;
        }



        return movePath;
    }

    /// <summary>
    /// Builds a way to a point 8 units along the rotation's right axis, heading toward a point 3
    /// units along its left axis. It then appends that straight 11-unit lane across the given
    /// position. The destination fields on the proxy are set first because GetAllAgentWays is
    /// called right after them.
    /// </summary>
    public static List<TrafficSystem.Lane> GetHatchPath(VehicleAgentProxy vap, Vector3 pos, Quaternion rot, IList<Vector3> polygon)
    {
        var hatchPos = GetPositionWithOffset(pos, rot, -8);
        var hatchPos2 = GetPositionWithOffset(pos, rot, 3);
        var lookRot = Quaternion.LookRotation(hatchPos2 - hatchPos);
        vap.pathDestination = hatchPos;
        vap.pathDestinationDirection = lookRot.eulerAngles;
        var targetWay = GetAgentWayThatDontIntersectPolygon(vap.GetAllAgentWays(), polygon);
        var path = targetWay.lanes;

        path.Add(new TrafficSystem.Lane(hatchPos, hatchPos2));

        return path;
    }

    /// <summary>
    /// The height is flattened to 0 before offsetting along the rotated left axis, so a positive
    /// offset moves left and a negative one moves right.
    /// </summary>
    private static Vector3 GetPositionWithOffset(Vector3 pos, Quaternion rot, float offset)
    {
        Vector3 res = pos;
        res.y = 0;
        Vector3 direction = rot * (Vector3.left * offset);
        return res + direction;
    }
    private static Vector3 GetPositionWithOffset(Vector3 pos, Quaternion rot, float offset, Vector3 direction)
    {
        // Same flattening, but the offset runs along the given local direction rotated by rot.
        Vector3 res = pos;
        res.y = 0;
        Vector3 direction2 = rot * (direction * offset);
        return res + direction2;
    }

    public static List<TrafficSystem.Lane> GetPathToOrientedPoint(VehicleAgentProxy vap, Vector3 startPos, Vector3 startOrientation, Vector3 pos, Vector3 orientation, IList<Vector3> polygon)
    {
        // The proxy's destination fields are updated as a side effect before the ways are
        // computed.
        vap.pathDestinationDirection = orientation;
        vap.pathDestination = pos;
        var ww = VehicleAgentProxy.GetAllWaysToPoint(startPos, startOrientation, pos, orientation,
            vap.minTurnRadius);
        var way = GetAgentWayThatDontIntersectPolygon(ww, polygon);
        return way.lanes;
    }

    /// <summary>
    /// Sets the destination on the proxy and lets it build the trip from the given start direction.
    /// </summary>
    public static List<TrafficSystem.Lane> GetPathToOrientedPoint(VehicleAgentProxy vap, Vector3 startDirection, Vector3 pos, Vector3 orientation)
    {
        vap.pathDestinationDirection = orientation;
        vap.pathDestination = pos;
        return vap.CreateTripToPoint(startDirection);
    }
    #endregion

    /// <summary>
    /// <para>[Defining Position Method for Movement in and Movement out paths]</para>
    /// </summary>
    [Serializable]
    public struct PathPoint
    {
        /// <summary>
        /// Sets the position for a path point
        /// </summary>
        [SerializeField, PositionHandle(false)]
        private Vector3 position;
        /// <summary>
        /// When true, GetPath replaces the straight segment that starts at this point with a
        /// turning trip; the constructor leaves it false.
        /// </summary>
        public bool turnMovement;
        public Vector3 GetPosition(Transform t)
        {
            // Positions are stored local to the section, so the world point follows the section's
            // position, rotation and scale.
            return t.TransformPoint(position);
        }

        public PathPoint(Vector3 position)
        {
            this.position = position;
            this.turnMovement = false;
        }
    }

    /// <summary>
    /// <para>m_useMoveInPath = true; use "MoveInPath"</para>
    /// <para>m_useMoveInPath = false; not use "MoveInPath"</para>
    /// <para> If the AirlinerSection is not use "MoveInPath" section will build in automatically </para>
    /// </summary>
    [Serializable]
    private class MovePath
    {
        /// <summary>
        /// An empty list comes out as null, so callers test for null rather than for a count.
        /// </summary>
        public List<PathPoint> path
        {
            get
            {
                return IsEmpty ? null : this.m_points;
            }
        }
        public bool IsEmpty => m_points.Count == 0;
        /// <summary>
        /// <para> If m_useMoveInPath == false, then the points will be created automatically</para>
        /// </summary>
        [SerializeField] private List<PathPoint> m_points = new List<PathPoint>();
        /// <summary>
        /// When set, GetMoveInAction and GetMoveFromAction drive this path in reverse, and the
        /// connecting ways flip their heading to match.
        /// </summary>
        [SerializeField] private bool m_startDirectionInversed;
        public bool IsInversed => m_startDirectionInversed;
        public MovePath()
        {
        }
        public MovePath(bool startDirectionInversed, List<PathPoint> points)
        {
            this.m_startDirectionInversed = startDirectionInversed;
            this.m_points = points;
        }
    }

    /// <summary>
    /// Serializable save state for one section, kept in AirlinerSection.entity.
    /// </summary>
    [Serializable]
    public class AirlinerSectionEntity : GlobalEntity
    {
        /// <summary>
        /// <para>Unique identifier that ensures each reference to the AirlinerSection is distinct</para>
        /// </summary>
        public Guid guid;

        public ulong airlinerId;

        /// <summary>
        /// Default timings used until SetAllIntervals overwrites them.
        /// </summary>
        public float unloadingDelay = 0.4f;
        public float unloadingInterval = 0.2f;
        public float loadingDelay = 0.4f;
        public float loadingInterval = 0.2f;

        /// <summary>
        /// <para>Is attaching unit ready to be attach</para>
        /// <para> <see cref="AirlinerSection.attachingUnitIsReady"/></para>
        /// </summary>
        public bool attachingUnitIsReady;
        /// <summary>
        /// <para>Is delivery unit ready to be attach</para>
        /// <para> <see cref="AirlinerSection.deliveryUnitIsReady"/></para>
        /// </summary>
        public bool deliveryUnitIsReady;

        /// <summary>
        /// Only the staff entities are stored; Start uses their id values to find the live units
        /// again.
        /// </summary>
        public AirfieldStaff.AirfieldStaffEntity attachingUnitEntity = null;
        public AirfieldStaff.AirfieldStaffEntity deliveryUnitEntity = null;

        /// <summary>
        /// Save data of the ISavable components, keyed by savableName.
        /// </summary>
        public Dictionary<string, GlobalEntity> children = new Dictionary<string, GlobalEntity>();

        /// <summary>
        /// Only the guid is set; every other field keeps its default.
        /// </summary>
        public AirlinerSectionEntity(Guid guid)
        {
            this.guid = guid;
        }
    }
}
