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
        // A road's intersection is a traffic road intersection: its route node lets through what its roads let through.
        ["LineContentProvider.lineIntersection"] = owner => ((LineIntersectionContent)AddWiredPlaceholder(Child(owner, "Intersection"), typeof(LineIntersectionContent), 1))
            .With(c => c.relatedType = typeof(DrateLix.Roads.TrafficRoadIntersection)),
        // The road builder adds its intersections' route nodes to the game's roads route.
        ["NewRoadBuilderManager.m_route"] = owner => s_scene.Select(o => o.GetComponent<ObjectsContainer>()).First(c => c != null).routeRoads,
    };

    /// <summary>The storages: a building whose one facility stocks its resource, with the storage beside it.</summary>
    private static readonly Dictionary<string, RegularJobs> s_storages = new Dictionary<string, RegularJobs>
    {
        ["FuelStorage"] = RegularJobs.TransferFuel,
        ["CargoStorage"] = RegularJobs.TransferCargo,
        ["MailStorage"] = RegularJobs.TransferMail,
    };

    private static readonly (string, Type[])[] s_suppliesPrefabs = s_storages.Keys.Select(name => ("Prefabs/Airfield/Buildings/" + name, new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualParking), typeof(AirfieldFacilitiesBuilding), typeof(VirtualResourceStorage) }))
        // The icons of a supply network not joined, and of an empty storage.
        .Concat(new[] { "NotConnectedToSupplyNetwork", "NoFuelIcon", "NoCargoIcon", "NoMailIcon" }.Select(icon => ("Prefabs/UI/TrackingIcons/" + icon, new[] { typeof(TrackingIcon), typeof(TooltipPointerHandler) }))).ToArray();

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
            SetField(prefab.GetComponent<AirfieldFacilitiesBuilding>(), "m_facilities", new List<FacilityWithSlots> { facility });
            var resourceStorage = prefab.GetComponent<VirtualResourceStorage>();
            resourceStorage.fuelStorageSettingsId = storage.Key;
            SetField(resourceStorage, "m_regularJobs", storage.Value);
        }
    }

    /// <summary>
    /// A building's staff road connection at its front edge: the point a staff road snaps to, and the road-network
    /// agent by which the building is reached from it.
    /// </summary>
    private static DrateLix.RoadNetworkAgent StaffConnection(GameObject building)
    {
        var point = SceneObject<BuildingConnectionPoint>(building);
        point.transform.localPosition = new Vector3(0, 0, -10);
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
