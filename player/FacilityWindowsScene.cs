// The player's scene data for the facility window of the facility buildings, its facility content layouts, and the hover info panel.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_facilityWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The facility window's header is a part of the window, so that its pin button pins the window's frame beside it.
        ["FacilityWindow.m_windowHeader"] = owner => AddWiredPlaceholder(Child(owner, "Header"), typeof(ObjectWindowHeader), 1),
        ["ObjectWindowHeader.iWindow"] = owner => owner.transform.parent.gameObject,
        // The pin button is a push button.
        ["ObjectWindowHeader.m_pinWindowButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(PushButton)).GetComponent<PushButton>(),
        // A facility layout's linking buttons show their links while hovered: link to ramp and relink start picking
        // stands, the others link every available stand and unlink all.
        ["FacilityLinkingPanel.m_linkToRamp"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(LinkingHoveringButton)).Calling(owner.GetComponent<FacilityLinkingPanel>().OnLinkToRamp),
        ["FacilityLinkingPanel.m_relinkRamps"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(LinkingHoveringButton)).Calling(owner.GetComponent<FacilityLinkingPanel>().OnLinkToRamp),
        ["FacilityLinkingPanel.m_linkToAllAvailableRamps"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(LinkingHoveringButton)).Calling(owner.GetComponent<FacilityLinkingPanel>().OnLinkToAllAvailableRamps),
        ["FacilityLinkingPanel.m_unlinkAll"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(LinkingHoveringButton)).Calling(owner.GetComponent<FacilityLinkingPanel>().OnUnlinkAll),
        // A slot's vehicle frame: one sprite per vehicle size (the space a vehicle of the staff table occupies), from 1.
        ["SlotInfoPanel.m_vehicleContainerSprites"] = owner => Enumerable.Range(1, SettingsProvider.Get<Dictionary<string, Settings.StaffSettings>>(SettingsProvider.StaffSettings).Values.Max(s => s.spaceOccupied))
            .Select(size => Resources.Load<Sprite>("VehicleSize/" + size)).ToList(),
        // The entrance's window shows its passengers' counts.
        ["Entrance.m_contentLayoutPrefab"] = owner => nameof(EntranceContentLayout),
        // The services' descriptions: one item (its icon) per CombinedServiceType, which the info panel shows for a facility's service.
        ["UIController.m_combinedServiceDescription"] = owner => ScriptableObject.CreateInstance<CombinedServiceDescription>().With(d => d.items = Enum.GetValues(typeof(CombinedServiceType)).Cast<CombinedServiceType>()
            .Select(t => new CombinedServiceDescription.Item { type = t, icon = Resources.Load<Sprite>(nameof(CombinedServiceType) + "/" + t) }).ToList()),
    };

    /// <summary>The facility content layouts: each a prefab of its name carrying its panel.</summary>
    private static readonly Type[] s_facilityContentLayouts = { typeof(DefaultFacilityContentLayout), typeof(FacilityVehicleList), typeof(ResourceInfoPanel), typeof(EntranceContentLayout) };

    private static readonly (string, Type[])[] s_facilityWindowsPrefabs = s_facilityContentLayouts.Select(t => (Global.ObjectContentLayouts + t.Name, new[] { t }))
        // The info panel's stat rows: a text row (its icon, title and value), and a stand's or runway's row of the airplane types it takes.
        .Append(("Prefabs/UI/ObjectInfoPanel/StatTextItem", new[] { typeof(Classes.Game.UI.InfoPanel.ObjectInfoPanelStatTextItem) }))
        .Append(("Prefabs/UI/ObjectInfoPanel/StatAirplaneTypeItem", new[] { typeof(ObjectInfoPanelStatAirplaneTypeItem) }))
        .ToArray();

    /// <summary>
    /// Sets up this part's prefabs once their components are wired: a facility building lists one content layout
    /// info per facility, which shows the flight boarding through it when the building is a gate, the facility's
    /// stock when the building is a storage, its slots when it has a slots container, and the vehicles of its parking.
    /// </summary>
    private static void SetupFacilityWindowsPrefabs()
    {
        foreach (var (path, _) in s_prefabComponents)
        {
            var prefab = Resources.Load<GameObject>(path);
            var facilitiesBuilding = prefab.GetComponent<AirfieldFacilitiesBuilding>();
            var gate = prefab.GetComponent<DrateLix.Game.Buildings.CheckPointGate>();
            var facilities = facilitiesBuilding != null ? facilitiesBuilding.facilities : gate != null ? new List<FacilityWithSlots> { gate.facility } : null;
            if (facilities == null)
            {
                continue;
            }
            var storage = prefab.GetComponent<DrateLix.Game.Buildings.IResourceStorage>() != null;
            var layouts = facilities.Select(f => new FacilityWindow.ContentLayoutInfo
            {
                layoutPrefabs = new[] { (gate != null, nameof(FlightCheckPointInfoPanel)), (storage, nameof(ResourceInfoPanel)), (f.slotsContainer != null, nameof(DefaultFacilityContentLayout)), (f.parking != null, nameof(FacilityVehicleList)) }
                    .Where(l => l.Item1).Select(l => l.Item2).ToList(),
            }).ToList();
            SetField((Component)facilitiesBuilding ?? gate, "m_facilityContentLayouts", layouts);
        }
    }
}
