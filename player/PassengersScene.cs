// The player's scene data for passengers and terminal staff: check points, office, passengers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Pathfinding;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_passengersSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // An entrance: city buses bring and take its passengers, who appear and leave just inside it.
        ["Entrance.m_outboundFacility"] = owner => CheckPointJob(Facility(owner, typeof(PAXFacilityJobCheckPoint), RegularJobs.TransferPassengers), owner),
        ["Entrance.m_spawnPoints"] = owner => new[] { new Vector3(-1, 0, 1.5f), new Vector3(1, 0, 1.5f) },
        // A staffed check point's queue is its own (Actor.GetSavables looks on the check point's object only).
        ["CheckPointStaff.m_queue"] = owner => AddWired(owner, typeof(Queue)),
        // A staffed check point's posts: people come from behind its queue (-z), stand at it and are served from across it.
        ["CheckPointStaff.entryNode"] = owner => Node(owner, new Vector3(0, 0, -1.5f), PathNode.Type.Regular),
        ["CheckPointStaff.verificationNode"] = owner => Node(owner, new Vector3(0, 0, -0.5f), PathNode.Type.Regular),
        ["CheckPointStaff.staffWorkNode"] = owner => Node(owner, new Vector3(0, 0, 0.5f), PathNode.Type.Regular),
        ["CheckPointStaff.exitNode"] = owner => owner.GetComponent<DrateLix.Game.Gateways.IGateway>() != null ? Node(owner, new Vector3(0, 0, 1.5f), PathNode.Type.Regular) : Node(owner, new Vector3(1.5f, 0, -1.5f), PathNode.Type.Regular),
        // A security check is the one-way passage for passengers from its entry to its exit, through it.
        ["CheckPointSecurityCheck.gateway"] = owner => Gateway(owner),
        // Its other two officers stand either side of the passage: one at the metal detector, one at the baggage belt.
        ["CheckPointSecurityCheck.metalCheckNode"] = owner => Node(owner, new Vector3(1, 0, 0), PathNode.Type.Regular),
        ["CheckPointSecurityCheck.baggageCheckNode"] = owner => Node(owner, new Vector3(-1, 0, 0), PathNode.Type.Regular),
        // A check point in a wall opens the wall across its 3 m width, its ends 1.5 m either side of its passage.
        ["HoleShape.m_path"] = owner => new List<Vector3> { new Vector3(-1.5f, 0, -0.5f), new Vector3(1.5f, 0, -0.5f), new Vector3(1.5f, 0, 0.5f), new Vector3(-1.5f, 0, 0.5f) },
        // A staff room: a 4 m square room with a 1 m table in its middle; officers stand on the walk nodes around it.
        ["StaffRoom.m_route"] = owner => Surround(owner, new Vector3(4, 0, 4), new Vector3(1, 0, 1)),
        // A baggage claim: a 4 m by 2 m carousel, four pickup places at its edge, people waiting on the walk nodes around it.
        ["BaggageClaim.m_route"] = owner => Surround(owner, new Vector3(6, 0, 4), new Vector3(4, 0, 2)),
        ["BaggageClaim.m_pickupSlotsNumber"] = owner => 4,
        ["BaggageClaim.m_beltAnimator"] = owner => owner.GetComponent<BaggageClaimAnimator>(),
        // Its belt: bags come in along a 2 m feed belt and drop onto the carousel, which turns at 1 m/s with room for 10 bags.
        ["BaggageClaimAnimator.m_luggageAnimationInfo"] = owner => new LuggageAnimation.Settings
        {
            enterBeltPath = Path(owner, new Vector3(0, 0, 3), new Vector3(0, 0, 1)),
            beltInclanation = SceneObject<Transform>(owner),
            circleBeltPath = Path(owner, new Vector3(-2, 0, -1), new Vector3(2, 0, -1), new Vector3(2, 0, 1), new Vector3(-2, 0, 1), new Vector3(-2, 0, -1)),
            fallDuration = 0.5f,
            fallAnimationCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)),
            fallAnimationRotationCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)),
        },
        ["BaggageClaimAnimator.m_maxBaggageCount"] = owner => 10,
        ["BaggageClaimAnimator.m_maxDelayDelta"] = owner => 0.2f,
        ["BaggageClaimAnimator.m_beltUpdatePeriod"] = owner => 1f,
        ["BaggageClaimAnimator.m_beltTextureLength"] = owner => 1f,
        // A bus's passengers get in and out by one door in its middle, stepping in from either side to its centre.
        ["AirfieldBus.route"] = owner => BusRoute(owner),
        ["AirfieldBus.m_doors"] = owner => BusRoute(owner).GetComponentsInChildren<BusDoor>(true).ToList(),
        // A kiosk serves what its preset's row in SatisfactionCheckPoints gives.
        ["CheckPointAutoKiosk.m_presetName"] = owner => "AutoKiosk",
        // An emitter's passengers look like the flights' ones.
        ["PassengerEmitter.m_passengersPrefabs"] = owner => ScriptableObject.CreateInstance<PrefabsList>().With(l => l.items = new[] { Resources.Load<GameObject>("Prefabs/Humans/Passengers/Passenger") }),
    };

    private static readonly (string, Type[])[] s_passengersPrefabs =
    {
        CheckPointPrefab("CheckInDesk", typeof(DrateLix.Game.Buildings.CheckPointCheckIn)),
        CheckPointPrefab("AutoKiosk", typeof(DrateLix.Game.Buildings.CheckPointAutoKiosk)),
        CheckPointPrefab("SecurityCheck", typeof(DrateLix.Game.Staff.CheckPointSecurityCheck), typeof(HoleShape)),
        CheckPointPrefab("BorderControl", typeof(CheckPointBorderControl)),
        CheckPointPrefab("BaggageClaim", typeof(BaggageClaimAnimator), typeof(DrateLix.Game.Buildings.BaggageClaim), typeof(BaggageClaimCrowd)),
        CheckPointPrefab("Entrance", typeof(DrateLix.Game.Buildings.Entrance)),
        CheckPointPrefab("StaffRoom", typeof(DrateLix.Game.Buildings.StaffRoom), typeof(BaggageClaimCrowd)),
        CheckPointPrefab("CoffeeShop", typeof(DrateLix.CheckPointRest)),
        CheckPointPrefab("Newsstand", typeof(DrateLix.CheckPointRest)),
        CheckPointPrefab("PassengerEmitter", typeof(PassengerEmitter)),
        ("Prefabs/Humans/Passengers/Passenger", new[] { typeof(Passenger) }),
        ("Prefabs/Airfield/Buildings/Office", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualHabitat), typeof(AirfieldBuilding) }),
    };

    private static (string, Type[]) CheckPointPrefab(string name, params Type[] checkPoint)
    {
        return ("Prefabs/CheckPoints/" + name, new[] { typeof(CheckPointCreationManager), typeof(ObjectBoundsShape) }.Concat(checkPoint).Append(typeof(GameObjectInfo)).ToArray());
    }

    /// <summary>A check point's facility job works for that check point.</summary>
    private static FacilityWithSlots CheckPointJob(FacilityWithSlots facility, GameObject owner)
    {
        var property = new FacilityWithSlots.FJSerializedProperty { name = "m_checkPoint", objectValue = owner.GetComponent<CheckPoint>() };
        SetField(facility, "m_facilityJobSerializedProperties", new List<FacilityWithSlots.FJSerializedProperty> { property });
        return facility;
    }

    /// <summary>A path node of a check point at a local position.</summary>
    private static PathNodeActor Node(GameObject owner, Vector3 position, PathNode.Type type)
    {
        var node = SceneObject<PathNodeActor>(owner).With(n => n.transform.localPosition = position);
        node.type = type;
        node.mask = PathNode.Mask.Passenger | PathNode.Mask.TerminalStaff;
        Wire(node, 1);
        return node;
    }

    /// <summary>Walk nodes 1 m apart around an object: inside the outer size, outside the inner one.</summary>
    private static RouteSimpleSurround Surround(GameObject owner, Vector3 outer, Vector3 inner)
    {
        return SceneObject<RouteSimpleSurround>(owner).With(r =>
        {
            SetField(r, "m_externalBorder", new Bounds(Vector3.zero, outer));
            SetField(r, "m_internalBorder", new Bounds(Vector3.zero, inner));
            SetField(r, "m_nodeInterval", 1f);
        });
    }

    /// <summary>A curve through local points of an object.</summary>
    private static BansheeGz.BGSpline.Components.BGCcMath Path(GameObject owner, params Vector3[] points)
    {
        var math = SceneObject<BansheeGz.BGSpline.Components.BGCcMath>(owner, typeof(BansheeGz.BGSpline.Curve.BGCurve));
        math.GetComponent<BansheeGz.BGSpline.Curve.BGCurve>().Points = points.Select(p => new BansheeGz.BGSpline.Curve.BGCurvePoint { PositionLocal = p }).ToArray();
        return math;
    }

    /// <summary>A gateway of one passage, for passengers, from 1.5 m in front of its check point to 1.5 m behind it.</summary>
    private static DrateLix.Game.Gateways.Gateway Gateway(GameObject owner)
    {
        var gateway = SceneObject<DrateLix.Game.Gateways.Gateway>(owner);
        gateway.iGateway = owner.GetComponent<CheckPoint>();
        var passage = new DrateLix.Game.Gateways.Gateway.GateWayInstance
        {
            entry = Node(gateway.gameObject, new Vector3(0, 0, -1.5f), PathNode.Type.GatewayEntry),
            exit = Node(gateway.gameObject, new Vector3(0, 0, 1.5f), PathNode.Type.GatewayExit),
            mask = PathNode.Mask.Passenger,
            weight = DrateLix.Game.Gateways.Gateway.nominalWeight,
        };
        SetField(gateway, "m_subGateways", new[] { passage });
        return gateway;
    }

    /// <summary>Joins path nodes both ways.</summary>
    private static void Join(params PathNodeActor[] nodes)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            SetField(nodes[i], "m_nearestPathNodes", nodes.Where((n, j) => j == i - 1 || j == i + 1).ToList());
        }
    }

    /// <summary>A bus's route: its one door, from its left and right entries 2 m out to its centre.</summary>
    private static RouteBus BusRoute(GameObject owner)
    {
        var route = owner.GetComponentsInChildren<RouteBus>(true).FirstOrDefault();
        if (route == null)
        {
            route = SceneObject<RouteBus>(owner);
            var door = SceneObject<BusDoor>(route.gameObject);
            door.leftEntry = Node(door.gameObject, new Vector3(-2, 0, 0), PathNode.Type.Regular);
            door.center = Node(door.gameObject, Vector3.zero, PathNode.Type.Regular);
            door.rightEntry = Node(door.gameObject, new Vector3(2, 0, 0), PathNode.Type.Regular);
            Join(door.leftEntry, door.center, door.rightEntry);
        }
        return route;
    }

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupPassengersPrefabs()
    {
        // A check point of this part is desk-sized: 3 m by 1 m, so people stand at its queue and posts around it.
        foreach (var (path, _) in s_passengersPrefabs.Where(p => p.Item1.StartsWith("Prefabs/CheckPoints/")))
        {
            var shape = Resources.Load<GameObject>(path).GetComponent<ObjectBoundsShape>();
            SetField(shape, "m_shapes", new[] { new ObjectBoundsShape.ShapeSettings { layer = ShapeLayer.Default, boundsSource = ObjectBoundsShape.BoundsSource.UseBounds, bounds = new Bounds(Vector3.zero, new Vector3(3, 0, 1)) } });
        }
        // A baggage claim's pickup places face its carousel, 0.7 m from the belt.
        var claim = Resources.Load<GameObject>("Prefabs/CheckPoints/BaggageClaim");
        var info = (LuggageAnimation.Settings)typeof(BaggageClaimAnimator).GetField("m_luggageAnimationInfo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(claim.GetComponent<BaggageClaimAnimator>());
        var route = (RouteSimpleSurround)typeof(DrateLix.Game.Buildings.BaggageClaim).GetField("m_route", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(claim.GetComponent<DrateLix.Game.Buildings.BaggageClaim>());
        SetField(route, "m_splineForInternals", info.circleBeltPath);
        SetField(route, "m_distanceFromSpline", 0.7f);
        // The security check splits the wall it stands in at its two ends.
        var split = SceneObject<Classes.Game.Builders.ConstructionBuilder.Additional.SplitWall>(Resources.Load<GameObject>("Prefabs/CheckPoints/SecurityCheck"));
        split.left = SceneObject<Transform>(split.gameObject).With(t => t.localPosition = new Vector3(-1.5f, 0, 0));
        split.right = SceneObject<Transform>(split.gameObject).With(t => t.localPosition = new Vector3(1.5f, 0, 0));

        // A gate's buses and tugs load on a staff road lane of its own, reached from the staff road at its front (as a
        // storage's trucks unload).
        var gate = Resources.Load<GameObject>("Prefabs/CheckPoints/Gate");
        var gateFacility = gate.GetComponent<DrateLix.Game.Buildings.CheckPointGate>().facility;
        SetField(gateFacility, "m_roadNetworkAgent", StaffConnection(gate));
        SetField(gateFacility, "m_useSlotsContainer", true);
        var slots = SupplySlots(gate);
        SetField(gateFacility, "m_slotsContainer", slots);
        // Its buses park on that lane too, 4 m in, short of the slot.
        var supplyRoad = ((TrafficSlotsContainer.TrafficSlot.Data)typeof(TrafficSlotsContainer).GetField("m_slotsData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(slots)).slots[0].inOutRoad;
        SetField(gate.GetComponent<DrateLix.Game.Buildings.VirtualParking>(), "m_slotPosition", new FacilityWithSlots.PointOnLane { source = supplyRoad }.With(p => SetField(p, "m_destination", 4f)));
        // Its passengers' airside walk, between its load actor's two points, is a route of its own.
        var airside = SceneObject<RouteCheckPoint>(gate);
        var loadActor = gate.GetComponent<PAXLoadActorCheckPoint>();
        var walk = new[] { "m_spawnPoint", "m_entryPoint" }.Select(f => (PathNodeActor)typeof(PAXLoadActorCheckPoint).GetField(f, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(loadActor)).ToArray();
        foreach (var node in walk)
        {
            node.transform.SetParent(airside.transform, false);
        }
        Join(walk);

        // A stand's passenger buses stop at the airliner's passenger door, its slot's hatch once the airliner is there.
        foreach (var stand in new[] { "SmallStand", "LargeStand" })
        {
            var parking = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/" + stand).GetComponent<DrateLix.Game.Buildings.AirlinerParking>();
            SetField(typeof(DrateLix.Game.Buildings.AirlinerParking).GetField("m_paxFacility", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(parking), "m_useSlotsContainer", true);
        }

        // The office houses the terminal staff: habitat 0 the officers, habitat 1 the clerks (FacilityParkingSettings).
        var office = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/Office");
        var habitats = new List<MonoBehaviour> { office.GetComponent<VirtualHabitat>(), office.AddComponent<VirtualHabitat>() };
        for (int i = 0; i < habitats.Count; i++)
        {
            SetField(habitats[i], "m_number", i);
            SetField(habitats[i], "m_terminal", true);
            SetField(habitats[i], "m_jobList", new List<RegularJobs> { RegularJobs.Office });
        }
        SetField(office.GetComponent<AirfieldBuilding>(), "m_habitatsBehaviouts", habitats);
    }
}
