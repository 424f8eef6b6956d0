// The player's scene data for supplies: storages, supplier vehicles, external traffic.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Game.Buildings;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_suppliesSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The city's cars and trucks on the external road: a vehicle with its traffic agent (no art).
        ["ExternalRoadsLoader.m_worldCarVehiclePrefabs"] = owner => new List<GameObject> { PrefabWith(typeof(VehicleAgentProxy)).With(p => p.name = "Car") },
        ["ExternalRoadsLoader.m_worldTruckVehiclePrefabs"] = owner => new List<GameObject> { PrefabWith(typeof(VehicleAgentProxy)).With(p => p.name = "Truck") },
    };

    /// <summary>The storages: a building whose one facility stocks its resource, with the storage beside it.</summary>
    private static readonly Dictionary<string, RegularJobs> s_storages = new Dictionary<string, RegularJobs>
    {
        ["FuelStorage"] = RegularJobs.TransferFuel,
        ["CargoStorage"] = RegularJobs.TransferCargo,
        ["MailStorage"] = RegularJobs.TransferMail,
    };

    private static readonly (string, Type[])[] s_suppliesPrefabs = s_storages.Keys.Select(name => ("Prefabs/Airfield/Buildings/" + name, new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualParking), typeof(AirfieldFacilitiesBuilding), typeof(VirtualResourceStorage) }))
        // The supplier vehicles (the same prefabs serve as ground-service vehicles): vehicles of the AirfieldStaff table.
        .Concat(new[]
        {
            ("Prefabs/Airfield/Staff/FuelTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldFuelTruck), typeof(VehicleAgentProxy) }),
            ("Prefabs/Airfield/Staff/CargoTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUniversalTruck), typeof(VehicleAgentProxy) }),
            ("Prefabs/Airfield/Staff/MailVan", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUniversalTruck), typeof(VehicleAgentProxy) }),
        }).ToArray();

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupSuppliesPrefabs()
    {
        foreach (var storage in s_storages)
        {
            var prefab = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/" + storage.Key);
            var facility = Facility(prefab, typeof(ResourceFacilityJob), storage.Value);
            SetField(facility, "m_roadNetworkAgent", StaffConnection(prefab));
            SetField(facility, "m_parking", prefab.GetComponent<VirtualParking>());
            SetField(facility, "m_needExternalConnection", true);
            SetField(facility, "m_useSlotsContainer", true);
            SetField(facility, "m_slotsContainer", SupplySlots(prefab));
            SetField(prefab.GetComponent<AirfieldFacilitiesBuilding>(), "m_facilities", new List<FacilityWithSlots> { facility });
            var resourceStorage = prefab.GetComponent<VirtualResourceStorage>();
            resourceStorage.fuelStorageSettingsId = storage.Key;
            SetField(resourceStorage, "m_regularJobs", storage.Value);
        }
    }

    /// <summary>
    /// A storage's unloading slot: a two-way traffic road of the building from 1 m behind its front (5 m before its
    /// footprint) 19 m in, joined to the staff road that meets its front, with the slot 12 m along it.
    /// </summary>
    private static TrafficSlotsContainer SupplySlots(GameObject building)
    {
        var road = BuildingRoad(building, "SupplyRoad", s_storageFront + new Vector3(0, 0, 1), new Vector3(0, 0, 5), s_storageFront);
        var container = SceneObject<TrafficSlotsContainer>(building);
        Wire(container, 1);
        var slot = new TrafficSlotsContainer.TrafficSlot();
        SetField(slot, "m_slotPosition", new FacilityWithSlots.PointOnLane { source = road }.With(p => SetField(p, "m_destination", 12f)));
        var slots = new TrafficSlotsContainer.TrafficSlot.Data();
        SetField(slots, "m_slots", new List<TrafficSlotsContainer.TrafficSlot> { slot });
        SetField(container, "m_slotsData", slots);
        SetField(container, "m_entryPoint", road.roadPoints[0]);
        // Its inward lane is the slot's waiting lane: a fuel truck comes to the road's start and drives on to the slot (a
        // supplier's way in is planned from the external road).
        SetField(container, "m_lanes", new List<FacilityWithSlots.LaneWithType> { SlotLane(road, FacilityWithSlots.LaneWithType.LaneType.waitingLane) });
        return container;
    }

    /// <summary>A storage's front, where a staff road meets it: 5 m before its 20 m footprint, so that the road's end keeps clear of it.</summary>
    private static readonly Vector3 s_storageFront = new Vector3(0, 0, -15);

    /// <summary>
    /// A building's staff road connection at its front: the point a staff road snaps to, and the road-network
    /// agent by which the building is reached from it.
    /// </summary>
    private static DrateLix.RoadNetworkAgent StaffConnection(GameObject building)
    {
        var point = SceneObject<BuildingConnectionPoint>(building);
        point.transform.localPosition = s_storageFront;
        point.transform.localRotation = Quaternion.Euler(0, 180, 0);
        point.combinedWith = SettingsProvider.Get<Dictionary<string, DrateLix.Roads.NewRoadBuilderManager.LineBuilderTypeSettings>>(SettingsProvider.LineBuilderTypesConfig).Keys
            .Where(id => id.StartsWith("StaffRoad")).Select(id => (TypeId)id).ToList();
        var agent = point.gameObject.AddComponent<DrateLix.RoadNetworkAgent>();
        agent.InitFromScript(building.GetComponent<GameObjectInfo>(), Pathfinding.PathNode.Mask.RoadStaff);
        Wire(point, 1);
        AddWired(building, typeof(BuildingConnectionPoints));
        return agent;
    }
}
