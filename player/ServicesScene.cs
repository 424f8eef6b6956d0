// The player's scene data for ground services: airfield buildings, vehicles, luggage and containers.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Game.Buildings;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_servicesSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // A tug pulls dollies, each with the plane its luggage lies on.
        ["AirfieldBaggageTug.dollyPrefab"] = owner => WiredPrefab(typeof(DollyPlaneInfo), typeof(BaggageDolly)).GetComponent<BaggageDolly>().With(d => d.planeInfo.size = new Vector2(1.5f, 3)),
        // A bag's look: one plain material.
        ["TransferableObject.m_materialsList"] = owner => ScriptableObject.CreateInstance<MaterialList>().With(l => l.materials = new[] { new Material(Shader.Find("Standard")) }),
        // A stand is linked to the buildings that serve it by the staff roads at its back.
        ["LinkObjectComponent.m_roadNetworkAgent"] = owner => StaffRoadAgent(owner),
        // A stand's vehicles wait at the aircraft on its own staff road (its parking's), the buses too.
        ["AirlinerParking.spots"] = owner => StandSpots(owner),
        ["AirlinerParking.m_busSlotsRoad"] = owner => owner.transform.Find("ParkingRoad").GetComponent<TrafficSystem.TrafficSystemRoad>(),
        // A gate's passengers go out past it to the airside and come in from there: from 1 m beyond its exit to 2.5 m on.
        ["PAXLoadActorCheckPoint.m_actor"] = owner => owner.GetComponent<CheckPointStaff>(),
        ["PAXLoadActorCheckPoint.m_entryPoint"] = owner => Node(owner, new Vector3(0, 0, 2.5f), Pathfinding.PathNode.Type.Regular),
        ["PAXLoadActorCheckPoint.m_spawnPoint"] = owner => Node(owner, new Vector3(0, 0, 4), Pathfinding.PathNode.Type.Regular),
        // A vehicle parking's slots, in rows of two, beside its parking road.
        ["AirfieldVehiclesParking.m_parkingSlots"] = owner => ParkingSlots(owner),
        ["AirfieldVehiclesParking.m_bindedSlots"] = owner => ParkingRows(),
    };

    /// <summary>
    /// A stand's spots for the vehicles at the aircraft: one of each type a job looks up (AirlinerParking.GetSpotTypeForJob),
    /// 3 m apart along the stand's parking road (4 m to the side of its centre), on which they stand.
    /// </summary>
    private static AirlinerParkingSpots StandSpots(GameObject owner)
    {
        var spots = SceneObject<AirlinerParkingSpots>(owner);
        var road = owner.transform.Find("ParkingRoad").GetComponent<TrafficSystem.TrafficSystemRoad>();
        var types = new[] { AirlinerParkingSpot.Type.Trap, AirlinerParkingSpot.Type.BeltLoader, AirlinerParkingSpot.Type.Catering, AirlinerParkingSpot.Type.FuelTruck, AirlinerParkingSpot.Type.Tug, AirlinerParkingSpot.Type.RampAgents };
        for (int i = 0; i < types.Length; i++)
        {
            var spot = SceneObject<AirlinerParkingSpot>(spots.gameObject);
            spot.transform.localPosition = new Vector3(4, 0, -8 + 3 * i);
            spot.type = types[i];
            SetField(spot, "m_road", road);
        }
        return spots;
    }

    /// <summary>
    /// A vehicle parking's four slots on its parking road (from the staff road's joint at its back to its front), 3 m
    /// apart, each with the label shown while it is free.
    /// </summary>
    private static List<AirfieldVehiclesParking.ParkingSlot> ParkingSlots(GameObject owner)
    {
        ParkingPoint(owner);
        var road = owner.transform.Find("ParkingRoad").GetComponent<TrafficSystem.TrafficSystemRoad>();
        var slots = new List<AirfieldVehiclesParking.ParkingSlot>();
        for (int i = 0; i < 4; i++)
        {
            var label = SceneObject<Transform>(owner).With(t => t.localPosition = new Vector3(4, 0, 7 - 3 * i)).gameObject;
            slots.Add(new AirfieldVehiclesParking.ParkingSlot { freeLabel = label, road = road });
        }
        return slots;
    }

    /// <summary>The parking's rows: slots 0 and 1, 2 and 3.</summary>
    private static object ParkingRows()
    {
        var rows = (System.Collections.IList)Activator.CreateInstance(typeof(AirfieldVehiclesParking).GetField("m_bindedSlots", Fields).FieldType);
        var row = rows.GetType().GetGenericArguments()[0];
        rows.Add(Activator.CreateInstance(row, 0, 1));
        rows.Add(Activator.CreateInstance(row, 2, 3));
        return rows;
    }

    /// <summary>
    /// A depot's maintenance facility: a vehicle drives along the staff roads into its one slot, 10 m along its parking
    /// road, is maintained there and drives out.
    /// </summary>
    private static void SetupDepotPrefab()
    {
        var depot = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/VehicleDepot");
        var slot = new TrafficSlotsContainer.TrafficSlot().With(s => SetField(s, "m_slotPosition", ParkingPoint(depot)));
        var facility = Facility(depot, typeof(AirfieldDepotBuildingFacility.MaintenanceFacilityJob), RegularJobs.Maintenance);
        // Its slot is on a road of its own, not at an aircraft.
        UnityEngine.Object.DestroyImmediate(depot.transform.Find(nameof(AirlinerParkingSlotsContainer)).gameObject);
        var container = SceneObject<TrafficSlotsContainer>(depot).With(c => SetField(c, "m_slotsData", new TrafficSlotsContainer.TrafficSlot.Data().With(d => SetField(d, "m_slots", new List<TrafficSlotsContainer.TrafficSlot> { slot }))));
        Wire(container, 1);
        SetField(facility, "m_slotsContainer", container);
        SetField(facility, "m_useSlotsContainer", true);
        SetField(depot.GetComponent<AirfieldDepotBuildingFacility>(), "m_facility", facility);
    }

    /// <summary>An airfield building with one facility whose vehicles stand on its parking.</summary>
    private static readonly Type[] s_facilityBuilding = { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualParking), typeof(AirfieldFacilitiesBuilding) };

    private static readonly (string, Type[])[] s_servicesPrefabs =
    {
        // A depot maintains vehicles at its one facility; its doors open by its animator. A vehicle parking holds vehicles in its slots.
        ("Prefabs/Airfield/Buildings/VehicleDepot", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(Animator), typeof(AirfieldDepotBuildingFacility) }),
        ("Prefabs/Airfield/Buildings/VehicleParking", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(AirfieldVehiclesParking) }),
        ("Prefabs/Airfield/Buildings/CateringFacility", s_facilityBuilding),
        ("Prefabs/Airfield/Buildings/RampService", s_facilityBuilding),
        ("Prefabs/Airfield/Buildings/BaggageRamp", s_facilityBuilding),
        // The large stand is built as the small one (its settings tell them apart).
        ("Prefabs/Airfield/Buildings/LargeStand", new[] { typeof(AircraftStandCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(LinkObjectComponent), typeof(VirtualParking), typeof(AirlinerParking), typeof(BuildingConnectionPoints) }),
        ("Prefabs/Airfield/Buildings/WeatherDepartment", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(WeatherDepartment) }),
        // The vehicles of the AirfieldStaff table, by their prefab names (the supplier trucks are the supplies part's).
        ("Prefabs/Airfield/Staff/BeltLoader", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldBeltLoader), typeof(VehicleAgentProxy) }),
        ("Prefabs/Airfield/Staff/ULDLoader", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUldLoader), typeof(VehicleAgentProxy) }),
        ("Prefabs/Airfield/Staff/CateringTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldCateringTruck), typeof(VehicleAgentProxy) }),
        // The ramp truck is a universal carrier: its ramp job's worker (RampWorker) rides in the job's container.
        ("Prefabs/Airfield/Staff/RampTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUniversalCarrier), typeof(VehicleAgentProxy) }),
        ("Prefabs/Airfield/Staff/RampAgent", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldAgentCar), typeof(VehicleAgentProxy) }),
        ("Prefabs/Airfield/Staff/CityBus", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldBus), typeof(VehicleAgentProxy) }),
        // Luggage, and the container that carries it on a dolly.
        (Global.LuggagePrefabPath + "LuggageSmall", new[] { typeof(DrateLix.TransferableObject) }),
        (Global.LuggagePrefabPath + "LuggageBig", new[] { typeof(DrateLix.TransferableObject) }),
        ("Prefabs/Airfield/Staff/TugDollies/container2", new[] { typeof(LuggageContainer) }),
    };

    /// <summary>
    /// The job each facility building does there: catering loads its trucks, the ramp
    /// service sends its trucks, the baggage ramp loads and unloads its tugs' luggage.
    /// </summary>
    private static readonly (string, Type, RegularJobs)[] s_servicesFacilities =
    {
        ("CateringFacility", typeof(AirfieldCateringFactory.CateringFacilityJob), RegularJobs.TransferCatering),
        ("RampService", typeof(AirfieldRampService.RampServiceFacilityJob), RegularJobs.RampService),
        ("BaggageRamp", typeof(LuggageFacilityJob), RegularJobs.TransferLuggage),
    };

    /// <summary>
    /// The road-network agent by which vehicles reach a building (its group shows which buildings a staff road joins):
    /// one a building, 12 m behind its centre, of the staff roads' own mask so that a staff road built to it joins
    /// its group. It tells its building at once, or once the building's components are all there.
    /// </summary>
    private static RoadNetworkAgent StaffRoadAgent(GameObject owner)
    {
        var agent = owner.transform.Find("StaffRoadAgent")?.GetComponent<RoadNetworkAgent>();
        if (agent == null)
        {
            agent = SceneObject<RoadNetworkAgent>(owner);
            agent.name = "StaffRoadAgent";
            agent.transform.localPosition = new Vector3(0, 0, 12);
            agent.InitFromScript(owner.GetComponent<GameObjectInfo>(), Pathfinding.PathNode.Mask.RoadStaff);
            if (agent.gameObjectInfo == null)
            {
                s_staffRoadAgents.Add(agent);
            }
        }
        return agent;
    }

    /// <summary>
    /// A building's slot road's inward lane as its slots' entry or waiting lane: vehicles come to the road's start and
    /// drive on to the slot (without one they come to the lane's far end, past the slot, and find no way back).
    /// </summary>
    private static FacilityWithSlots.LaneWithType SlotLane(TrafficSystem.TrafficSystemRoad road, FacilityWithSlots.LaneWithType.LaneType type) => new FacilityWithSlots.LaneWithType
    {
        type = type,
        lane = new FacilityWithSlots.TrafficSystemLane().With(l =>
        {
            SetField(l, "m_laneSource", FacilityWithSlots.TrafficSystemLane.Source.road);
            SetField(l, "m_source", road);
            SetField(l, "m_lane", 0);
        }),
    };

    private static readonly List<RoadNetworkAgent> s_staffRoadAgents = new List<RoadNetworkAgent>();

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupServicesPrefabs()
    {
        SetupDepotPrefab();
        foreach (var agent in s_staffRoadAgents)
        {
            agent.InitFromScript(agent.transform.parent.GetComponent<GameObjectInfo>(), agent.roadNetworkMask);
        }
        s_staffRoadAgents.Clear();
        foreach (var (building, job, regularJob) in s_servicesFacilities)
        {
            var prefab = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/" + building);
            SetField(prefab.GetComponent<AirfieldFacilitiesBuilding>(), "m_facilities", new List<FacilityWithSlots>
            {
                Facility(prefab, job, regularJob).With(f => SetField(f, "m_parking", prefab.GetComponent<VirtualParking>())),
            });
        }
        // A catering facility loads its trucks at a slot of its own, 6 m along its parking road: its job takes an airliner's
        // slot for the stand's end of the trip, where the truck attaches to the airliner's catering door.
        var catering = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/CateringFacility");
        var road = catering.transform.Find("ParkingRoad").GetComponent<TrafficSystem.TrafficSystemRoad>();
        var slots = SceneObject<TrafficSlotsContainer>(catering).With(c => Wire(c, 1));
        var slot = new TrafficSlotsContainer.TrafficSlot();
        SetField(slot, "m_slotPosition", new FacilityWithSlots.PointOnLane { source = road }.With(p => SetField(p, "m_destination", 6f)));
        SetField(slots, "m_slotsData", new TrafficSlotsContainer.TrafficSlot.Data().With(d => SetField(d, "m_slots", new List<TrafficSlotsContainer.TrafficSlot> { slot })));
        SetField(slots, "m_entryPoint", road.roadPoints[0]);
        SetField(slots, "m_lanes", new List<FacilityWithSlots.LaneWithType> { SlotLane(road, FacilityWithSlots.LaneWithType.LaneType.entryLane) });
        SetField(catering.GetComponent<AirfieldFacilitiesBuilding>().facilities[0], "m_slotsContainer", slots);
        SetField(catering.GetComponent<AirfieldFacilitiesBuilding>().facilities[0], "m_useSlotsContainer", true);
        // The ramp truck's ramp service job carries its team of ramp agents (ActionRampService takes the job's RampWorker).
        var rampTruck = Resources.Load<GameObject>("Prefabs/Airfield/Staff/RampTruck");
        var rampJob = ((List<JobTypeTransformLink>)typeof(DrateLix.Game.Staff.AirfieldStrategyStaff).GetField("m_jobsPropertiesList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(rampTruck.GetComponent<DrateLix.Game.Staff.AirfieldUniversalCarrier>())).Single(l => l.GetJobType() == JobType.CreateJobType(RegularJobs.RampService));
        // The team is one kind of agent, who gets out at either side door, walks the airliner's routes and comes back to
        // the truck on the walk nodes around it (RampWorker.StartWorking scans them where the truck stands).
        var rampAgent = WiredPrefab(typeof(Animator), typeof(RampAgent)).GetComponent<RampAgent>();
        SetField(rampJob, "m_container", SceneObject<DrateLix.Game.Staff.RampWorker>(rampTruck).With(w => w.agentPrefabs = new List<RampAgent> { rampAgent }).transform);
        var carrier = rampTruck.GetComponent<DrateLix.Game.Staff.AirfieldUniversalCarrier>();
        carrier.doors = new List<Transform> { SceneObject<Transform>(rampTruck).With(t => t.localPosition = new Vector3(-1.5f, 0, 0)), SceneObject<Transform>(rampTruck).With(t => t.localPosition = new Vector3(1.5f, 0, 0)) };
        carrier.route = SceneObject<Pathfinding.RouteSurround>(rampTruck).With(r =>
        {
            r.hiddenMask = Pathfinding.PathNode.Mask.AirfieldStaff;
            SetField(r, "m_externalBorder", new Bounds(Vector3.zero, new Vector3(40, 2, 40)));
            SetField(r, "m_internalBorder", new Bounds(Vector3.zero, new Vector3(2.5f, 2, 6)));
            SetField(r, "m_cellSize", 2f);
        });
        // A stand's catering is the catering job's airliner end: its slot takes the airliner's catering door when the
        // airliner comes (SetupWithAirliner), and the truck attaches there while the door opens.
        foreach (var stand in new[] { "SmallStand", "LargeStand" })
        {
            var parking = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/" + stand).GetComponent<AirlinerParking>();
            var standCatering = typeof(AirlinerParking).GetField("m_cateringFacility", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(parking);
            SetField(standCatering, "m_useSlotsContainer", true);
            SetField(standCatering, "m_facilityJobType", (TypeReferences.ClassTypeReference)typeof(AirfieldCateringFactory.CateringFacilityJob));
            // So is its fueling: its slot takes the airliner's fuel hatch, where the fuel truck stands while it fuels.
            SetField(typeof(AirlinerParking).GetField("m_fuelingFacility", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(parking), "m_useSlotsContainer", true);
        }
    }
}
