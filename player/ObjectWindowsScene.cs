// The player's scene data for the object windows that clicking an object opens (ObjectWindow, its content layouts, the airliner and land piece windows).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_objectWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The window's pin button is a push button.
        ["ObjectWindow.m_pinWindowButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(PushButton)).GetComponent<PushButton>(),
        // The building window's upgrade button; the land piece window has none (a land piece has no entity to upgrade).
        ["ObjectWindow.m_upgradeButton"] = owner => owner.name == "LandPieceWindow" ? null : SceneObject<UnityEngine.UI.Button>(owner),
        // The icon panel is the window's left column, sized by its layout element.
        ["ObjectWindow.m_objectIconPanel"] = owner => SceneObject<UnityEngine.UI.LayoutElement>(owner, typeof(ObjectIconPanel)).GetComponent<ObjectIconPanel>(),
        // One status icon per ObjectStatus, in the enum's order.
        ["ObjectIconPanel.m_statusTextures"] = owner => ObjectStatusSprites(),
        // The airliner window's pin button is a push button.
        ["AirplaneWindow.m_pinAirlinerPathButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(PushButton)),
        // The release button shows its state on its own image; it releases the airliner.
        ["AirplaneWindow.m_releaseAirlinerButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(UnityEngine.UI.Image)).With(b => b.image = b.GetComponent<UnityEngine.UI.Image>()).Calling(owner.GetComponent<AirplaneWindow>().FreeAirliner),
        // The flight's service list shows ten rows of a service row's height (100).
        ["AirplaneWindow.m_serviceScrollView"] = owner => ((UnityEngine.UI.ScrollRect)AddWiredPlaceholder(Child(owner, "Services"), typeof(UnityEngine.UI.ScrollRect), 1)).With(s => s.viewport.sizeDelta = new Vector2(100, 1000)),
        // The stand's link-all and unlink-all buttons preview the links they make or break when hovered; they link the
        // closest facility of each service not linked yet, and unlink every row's facility.
        ["AirlinerParkingContentLayout.m_linkAll"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(LinkingHoveringButton)).Calling(owner.GetComponent<AirlinerParkingContentLayout>().LinkAll),
        ["AirlinerParkingContentLayout.m_unlinkAll"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(LinkingHoveringButton)).Calling(owner.GetComponent<AirlinerParkingContentLayout>().UnlinkAll),
        // The stand's facility rows, one per service linked to a facility (the hosting services have rows of their own).
        ["AirlinerParkingContentLayout.m_items"] = owner => ServicesManager.GetVisibleServicesList().Where(t => t != CombinedServiceType.PaxHosting && t != CombinedServiceType.LuggageHosting)
            .Select(t => ((FacilityLinkerView)AddWiredPlaceholder(Child(owner, t.ToString()), typeof(FacilityLinkerView), 1)).With(row => row.type = t)).ToList(),
        // A row's go-to button takes the camera to its linked facility, its link button (whose image shows the row's link
        // sprite, unlinked or linked) starts linking its service: each calls the stand's panel with the row.
        ["FacilityLinkerView.m_goto"] = owner => SceneObject<UnityEngine.UI.Button>(owner).With(b => UnityEditor.Events.UnityEventTools.AddObjectPersistentListener(b.onClick, owner.transform.parent.GetComponent<AirlinerParkingContentLayout>().OnGoToFacility, owner.GetComponent<FacilityLinkerView>())),
        ["FacilityLinkerView.m_linkButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(UnityEngine.UI.Image)).With(b => b.image = b.GetComponent<UnityEngine.UI.Image>())
            .With(b => UnityEditor.Events.UnityEventTools.AddObjectPersistentListener(b.onClick, owner.transform.parent.GetComponent<AirlinerParkingContentLayout>().OnLinkObject, owner.GetComponent<FacilityLinkerView>())),
        ["FacilityLinkerView.linkSprites"] = owner => new[] { new Sprite(), new Sprite() },
        // The land piece's purchase button buys it.
        ["LandPieceContentLayout.m_purchaseButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner).Calling(owner.GetComponent<LandPieceContentLayout>().PurchaseLand),
    };

    /// <summary>The object windows' buttons that their classes hold no field for: each a named child of the window or panel.</summary>
    private static readonly Dictionary<string, Action<Component>> s_objectWindowsControls = new Dictionary<string, Action<Component>>
    {
        // The stand panel's go-to button takes the camera to the stand; its facility tabs (cargo, passengers, fuel,
        // catering, flight check: the stand's facilities in order) select the facility of their index.
        ["AirlinerParkingContentLayout"] = c =>
        {
            var panel = (AirlinerParkingContentLayout)c;
            SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "GoToParking").Calling(panel.GoToParking);
            UnityEditor.Events.UnityEventTools.AddIntPersistentListener(SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "CargoFacility").onClick, panel.SetFacility, 0);
            UnityEditor.Events.UnityEventTools.AddIntPersistentListener(SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "PaxFacility").onClick, panel.SetFacility, 1);
            UnityEditor.Events.UnityEventTools.AddIntPersistentListener(SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "FuelingFacility").onClick, panel.SetFacility, 2);
            UnityEditor.Events.UnityEventTools.AddIntPersistentListener(SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "CateringFacility").onClick, panel.SetFacility, 3);
            UnityEditor.Events.UnityEventTools.AddIntPersistentListener(SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "FlightCheckFacility").onClick, panel.SetFacility, 4);
        },
        // The office panel's research button opens the research window.
        ["OfficeContentLayout"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Research").Calling(((OfficeContentLayout)c).OnResearchClicked),
        // The airliner window's locate button takes the camera to the airliner.
        ["AirplaneWindow"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Locate").Calling(((AirplaneWindow)c).Locate),
        // The vehicle window's depot button opens the vehicles window on the vehicle's depot; its target's locate button.
        ["VehicleWindow"] = c =>
        {
            SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "VehicleDepot").Calling(((VehicleWindow)c).ShowVehicleDepot);
            SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "LocateTarget").Calling(((VehicleWindow)c).LocateTarget);
        },
    };

    private const string ContentLayoutsPath = "Prefabs/UI/ObjectContentLayouts/";

    /// <summary>
    /// The object window's content layouts, by the names that buildings give, each carrying the panel made for it (a
    /// building of no panel of its own shows NoContentLayout), and the highlight that the link tool draws on each
    /// object linked to the one whose links it shows (the stand's panel).
    /// </summary>
    private static readonly (string, Type[])[] s_objectWindowsPrefabs = new (string, Type)[]
    {
        ("AirlinerParkingContentLayout", typeof(AirlinerParkingContentLayout)),
        ("GarageContentLayout", typeof(GarageInfoPanel)),
        ("StaffCheckPointInfoPanel", typeof(StaffCheckPointInfoPanel)),
        ("FlightCheckPointInfoPanel", typeof(FlightCheckPointInfoPanel)),
        ("VehicleParkingContentLayout", typeof(VehiclesParkingInfoPanel)),
        ("LandPieceContentLayout", typeof(LandPieceContentLayout)),
        ("NoContentLayout", typeof(NoLayoutInfoPanel)),
        ("RunwayContentLayout", typeof(RunwayContentLayout)),
        ("ATCTowerContentLayout", typeof(ATCTowerContentLayout)),
        ("OfficeContentLayout", typeof(OfficeContentLayout)),
    }.Select(layout => (ContentLayoutsPath + layout.Item1, new[] { layout.Item2 }))
        .Append(("Prefabs/LinkedObjects/LinkObjectHightlighting", new[] { typeof(LinkObjectHightlighting) })).ToArray();

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupObjectWindowsPrefabs()
    {
        // The office shows its clerks and research, the tower its operations: each its own panel.
        SetField(Resources.Load<GameObject>("Prefabs/Airfield/Buildings/Office").GetComponent<AirfieldBuilding>(), "m_contentLayout", "OfficeContentLayout");
        SetField(Resources.Load<GameObject>("Prefabs/Airfield/Buildings/ATCTower").GetComponent<AirfieldBuilding>(), "m_contentLayout", "ATCTowerContentLayout");
    }

    /// <summary>A sprite list with one (blank) sprite per object status, in the enum's order.</summary>
    private static SpriteListObject ObjectStatusSprites()
    {
        var list = ScriptableObject.CreateInstance<SpriteListObject>();
        list.m_items = Enum.GetNames(typeof(ObjectStatus)).Select(n => new SpriteListObject.Item { name = n, sprite = Resources.Load<Sprite>(nameof(ObjectStatus) + "/" + n) }).ToArray();
        return list;
    }
}
