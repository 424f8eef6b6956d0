// The player's scene data for passengers and terminal staff: check points, office, passengers.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_passengersSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_passengersPrefabs =
    {
        CheckPointPrefab("CheckInDesk", typeof(DrateLix.Game.Buildings.CheckPointCheckIn)),
        CheckPointPrefab("AutoKiosk", typeof(DrateLix.Game.Buildings.CheckPointAutoKiosk)),
        CheckPointPrefab("SecurityCheck", typeof(DrateLix.Game.Staff.CheckPointSecurityCheck)),
        CheckPointPrefab("BorderControl", typeof(CheckPointBorderControl)),
        CheckPointPrefab("BaggageClaim", typeof(DrateLix.Game.Buildings.BaggageClaim)),
        CheckPointPrefab("Entrance", typeof(DrateLix.Game.Buildings.Entrance)),
        CheckPointPrefab("StaffRoom", typeof(DrateLix.Game.Buildings.StaffRoom)),
        CheckPointPrefab("CoffeeShop", typeof(DrateLix.CheckPointRest)),
        CheckPointPrefab("Newsstand", typeof(DrateLix.CheckPointRest)),
        ("Prefabs/Airfield/Buildings/Office", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(VirtualHabitat), typeof(AirfieldBuilding) }),
    };

    private static (string, Type[]) CheckPointPrefab(string name, Type checkPoint)
    {
        return ("Prefabs/CheckPoints/" + name, new[] { typeof(CheckPointCreationManager), typeof(ObjectBoundsShape), checkPoint, typeof(GameObjectInfo) });
    }

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupPassengersPrefabs()
    {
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
