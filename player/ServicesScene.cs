// The player's scene data for ground services: airfield buildings, vehicles, luggage and containers.
using System;
using System.Collections.Generic;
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
    };

    /// <summary>An airfield building with one facility whose vehicles stand on its parking.</summary>
    private static readonly Type[] s_facilityBuilding = { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualParking), typeof(AirfieldFacilitiesBuilding) };

    private static readonly (string, Type[])[] s_servicesPrefabs =
    {
        ("Prefabs/Airfield/Buildings/VehicleDepot", s_facilityBuilding),
        ("Prefabs/Airfield/Buildings/CateringFacility", s_facilityBuilding),
        ("Prefabs/Airfield/Buildings/RampService", s_facilityBuilding),
        ("Prefabs/Airfield/Buildings/WeatherDepartment", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(WeatherDepartment) }),
        // The vehicles of the AirfieldStaff table, by their prefab names.
        ("Prefabs/Airfield/Staff/BeltLoader", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldBeltLoader) }),
        ("Prefabs/Airfield/Staff/ULDLoader", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUldLoader) }),
        ("Prefabs/Airfield/Staff/FuelTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldFuelTruck) }),
        ("Prefabs/Airfield/Staff/CateringTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldCateringTruck) }),
        ("Prefabs/Airfield/Staff/RampTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldRampServiceTruck) }),
        ("Prefabs/Airfield/Staff/RampAgent", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldAgentCar) }),
        ("Prefabs/Airfield/Staff/CargoTruck", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUniversalTruck) }),
        ("Prefabs/Airfield/Staff/MailVan", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldUniversalTruck) }),
        ("Prefabs/Airfield/Staff/CityBus", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldBus) }),
        // Luggage, and the container that carries it on a dolly.
        (Global.LuggagePrefabPath + "LuggageSmall", new[] { typeof(DrateLix.TransferableObject) }),
        (Global.LuggagePrefabPath + "LuggageBig", new[] { typeof(DrateLix.TransferableObject) }),
        ("Prefabs/Airfield/Staff/TugDollies/container2", new[] { typeof(LuggageContainer) }),
    };

    /// <summary>The job each facility building does there: a depot maintains its vehicles, catering loads its trucks, the ramp service sends its trucks.</summary>
    private static readonly (string, Type, RegularJobs)[] s_servicesFacilities =
    {
        ("VehicleDepot", typeof(AirfieldDepotBuildingFacility.MaintenanceFacilityJob), RegularJobs.Maintenance),
        ("CateringFacility", typeof(AirfieldCateringFactory.CateringFacilityJob), RegularJobs.TransferCatering),
        ("RampService", typeof(AirfieldRampService.RampServiceFacilityJob), RegularJobs.RampService),
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupServicesPrefabs()
    {
        foreach (var (building, job, regularJob) in s_servicesFacilities)
        {
            var prefab = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/" + building);
            SetField(prefab.GetComponent<AirfieldFacilitiesBuilding>(), "m_facilities", new List<FacilityWithSlots>
            {
                Facility(prefab, job, regularJob).With(f => SetField(f, "m_parking", prefab.GetComponent<VirtualParking>())),
            });
        }
    }
}
