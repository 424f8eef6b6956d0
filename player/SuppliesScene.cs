// The player's scene data for supplies: storages, supplier vehicles, external traffic.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Buildings;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_suppliesSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    /// <summary>The storages: a building whose one facility stocks its resource, with the storage beside it.</summary>
    private static readonly Dictionary<string, RegularJobs> s_storages = new Dictionary<string, RegularJobs>
    {
        ["FuelStorage"] = RegularJobs.TransferFuel,
        ["CargoStorage"] = RegularJobs.TransferCargo,
        ["MailStorage"] = RegularJobs.TransferMail,
    };

    private static readonly (string, Type[])[] s_suppliesPrefabs = s_storages.Keys.Select(name => ("Prefabs/Airfield/Buildings/" + name, new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualParking), typeof(AirfieldFacilitiesBuilding), typeof(VirtualResourceStorage) })).ToArray();

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupSuppliesPrefabs()
    {
        foreach (var storage in s_storages)
        {
            var prefab = Resources.Load<GameObject>("Prefabs/Airfield/Buildings/" + storage.Key);
            var facility = Facility(prefab, typeof(ResourceFacilityJob), storage.Value);
            SetField(facility, "m_parking", prefab.GetComponent<VirtualParking>());
            SetField(facility, "m_needExternalConnection", true);
            SetField(facility, "m_useSlotsContainer", true);
            SetField(prefab.GetComponent<AirfieldFacilitiesBuilding>(), "m_facilities", new List<FacilityWithSlots> { facility });
            var resourceStorage = prefab.GetComponent<VirtualResourceStorage>();
            resourceStorage.fuelStorageSettingsId = storage.Key;
            SetField(resourceStorage, "m_regularJobs", storage.Value);
        }
    }
}
