// The player's scene data for the HUD's window buttons, the contracts, negotiation and schedule windows, the confirmation and tutorial windows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_hudWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The HUD's window buttons, each with the notification bubble UIController shows and hides; the vehicles and staff buttons call UIController from their onClick (it wires the others itself).
        ["UIController.m_vehiclesWindowButton"] = owner => HudWindowButton(owner, ui => ui.ToggleVehiclesWindow()),
        ["UIController.m_staffWindowButton"] = owner => HudWindowButton(owner, ui => ui.ToggleHRWindow()),
        ["UIController.m_contractsWindowButton"] = owner => HudWindowButton(owner),
        ["UIController.m_researchWindowButton"] = owner => HudWindowButton(owner),
        ["UIController.m_scheduleWindowButton"] = owner => HudWindowButton(owner),
        ["UIController.m_fuelManagementWindowButton"] = owner => HudWindowButton(owner),
        ["UIController.m_cargoManagementWindowButton"] = owner => HudWindowButton(owner),
        ["UIController.m_loansManagementWindowButton"] = owner => HudWindowButton(owner),
        // The daily report's button also carries the tooltip whose title tells when the report is available.
        ["UIController.m_dailyReportWindowButton"] = owner => HudWindowButton(owner, null, typeof(UI.ToolTipDescription)),
        // The negotiation window's airplane type and size icons: one sprite per value.
        ["ContractNegotiationWindow.m_typesSprites"] = owner => SpriteList(typeof(Settings.AirplaneSettings.AirplaneT)),
        ["ContractNegotiationWindow.m_sizeSprites"] = owner => SpriteList(typeof(Settings.AirplaneSettings.AirplaneSize)),
        // A flight's button in the negotiation window: a toggle labelled with the flight's number.
        ["ContractNegotiationWindow.m_flightButtonPrefab"] = owner => PrefabWith(typeof(UnityEngine.UI.Toggle)).With(p => SceneObject<TMPro.TextMeshProUGUI>(p)).GetComponent<UnityEngine.UI.Toggle>(),
        // The confirmation dialog's own object is a button too (a click on its background cancels), beside its cancel button.
        ["ConfirmationWindow.m_cancelButton"] = owner =>
        {
            owner.AddComponent<UnityEngine.UI.Button>();
            return SceneObject<UnityEngine.UI.Button>(owner);
        },
        // The schedule window's table scroll brings the stands' list to the table's height (given the scroll's position).
        ["ScheduleWindow.m_timeSlotsScroll"] = owner => ((UnityEngine.UI.ScrollRect)AddWiredPlaceholder(Child(owner, "TimeSlotsScroll"), typeof(UnityEngine.UI.ScrollRect), 1))
            .With(s => UnityEditor.Events.UnityEventTools.AddPersistentListener<Vector2>(s.onValueChanged, owner.GetComponent<UI.ScheduleWindow>().OnTimeSlotsScrollChanged)),
        // A stand's row in the schedule window: its background alternates between two sprites, odd and even rows.
        ["RampInfoView.m_bgSprites"] = owner => new[] { new Sprite(), new Sprite() },
        // The schedule window's time scale spans the day, 1632 px; the window widens its table's scroll content to it.
        ["ScheduleWindow.m_timeScale"] = owner => ((RectTransform)Child(owner, "TimeScale").transform).With(t => t.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, UI.ScheduleWindow.EndOfTheDayPosition)),
        // The time scale's two marks of a dragged flight's start and end, and the two parts of its allowed time (the second past midnight).
        ["ZonesWithMarkers.m_temporaryMarks"] = owner => new[] { SceneObject<UnityEngine.UI.Image>(owner), SceneObject<UnityEngine.UI.Image>(owner) },
        ["ZonesWithMarkers.m_greenZones"] = owner => new[] { (RectTransform)Child(owner, "GreenZone").transform, (RectTransform)Child(owner, "GreenZone2").transform },
        // The schedule window's table of stands and rack of unscheduled flights, between which flights' bars are dragged.
        ["ScheduleWindow.m_timeSlotsTable"] = owner => ScheduleReceiver<UI.DraggableTable>(owner),
        ["ScheduleWindow.m_timeSlotsRack"] = owner => ScheduleReceiver<UI.DraggableRack>(owner),
        // The table's bars lie in a container filling it, a row a stand and a column a quarter of an hour.
        ["DraggableTable.m_container"] = owner => StretchedOverParent(Child(owner, "Container")),
        // A flight's bar in the table and the rack: a template of its view.
        ["DraggableTable.m_prefab"] = owner => ScheduleSlot(owner),
        ["DraggableRack.m_prefab"] = owner => ScheduleSlot(owner),
    };

    private static readonly Dictionary<string, Action<Component>> s_hudWindowsControls = new Dictionary<string, Action<Component>>
    {
        // The confirmation dialog's close button cancels, as Escape does.
        ["ConfirmationWindow"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Close").Calling(((ConfirmationWindow)c).CloseForEsc),
        // The schedule window's scrolls of the time scale and of the stands' list (their contents): each brings the table to its position (given the scroll's position).
        ["ScheduleWindow"] = c =>
        {
            var window = (UI.ScheduleWindow)c;
            SceneObject<UnityEngine.UI.ScrollRect>(c.gameObject).With(s => s.name = "TimeScaleScroll").With(s => s.content = (RectTransform)typeof(UI.ScheduleWindow).GetField("m_timeScale", Fields).GetValue(window))
                .With(s => UnityEditor.Events.UnityEventTools.AddPersistentListener<Vector2>(s.onValueChanged, window.OnTimeScaleScrollChanged));
            SceneObject<UnityEngine.UI.ScrollRect>(c.gameObject).With(s => s.name = "RampsScroll").With(s => s.content = (RectTransform)typeof(UI.ScheduleWindow).GetField("m_rampsContainer", Fields).GetValue(window))
                .With(s => UnityEditor.Events.UnityEventTools.AddPersistentListener<Vector2>(s.onValueChanged, window.OnRampsSrollChanged));
        },
        // A stand's row's locate button moves the camera to the stand.
        ["RampInfoView"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Locate").Calling(((RampInfoView)c).Locate),
        // A switch is a button of its own, which flips it.
        ["Switch"] = c => c.gameObject.AddComponent<UnityEngine.UI.Button>().Calling(((UI.Switch)c).OnClick),
    };

    /// <summary>
    /// The schedule window's table of stands and its rack of unscheduled flights, each showing flights' bars made
    /// from its template; a bar is dragged between them (the window's receiver list, the rack for a drag over neither).
    /// The table fills its scroll's content, which the window sizes to the day's width and the stands' rows.
    /// </summary>
    private static T ScheduleReceiver<T>(GameObject window) where T : MonoBehaviour
    {
        if (window.GetComponent<UI.DraggableReceiverList>() == null)
        {
            var content = ((UnityEngine.UI.ScrollRect)typeof(UI.ScheduleWindow).GetField("m_timeSlotsScroll", Fields).GetValue(window.GetComponent<UI.ScheduleWindow>())).content;
            var table = AddWiredPlaceholder(StretchedOverParent(Child(content.gameObject, "TimeSlotsTable")).gameObject, typeof(UI.DraggableTable), 1);
            var rack = AddWiredPlaceholder(Child(window, "TimeSlotsRack"), typeof(UI.DraggableRack), 1);
            var receivers = window.AddComponent<UI.DraggableReceiverList>();
            SetField(receivers, "m_list", new List<MonoBehaviour> { (MonoBehaviour)table, (MonoBehaviour)rack });
            SetField(receivers, "m_default", rack);
            foreach (var receiver in new[] { table, rack })
            {
                SetField(receiver.GetType().GetField("m_prefab", Fields).GetValue(receiver), "m_receivers", receivers);
            }
        }
        return window.GetComponentInChildren<T>(true);
    }

    /// <summary>A flight's bar, a template inside the table or rack that shows it: the bar's view is the item that they hand to the window.</summary>
    private static DraggableItem ScheduleSlot(GameObject owner)
    {
        var template = Child(owner, "TimeSlot").With(go => go.SetActive(false));
        var item = template.AddComponent<DraggableItem>();
        item.rectTransform = (RectTransform)template.transform;
        item.dataObject = (MonoBehaviour)AddWiredPlaceholder(template, typeof(UI.TimeSlot), 2);
        return item;
    }

    /// <summary>A rect stretched over its parent's.</summary>
    private static RectTransform StretchedOverParent(GameObject go)
    {
        var rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    /// <summary>A HUD button with its notification bubble (and the other components given); its onClick calls UIController when given.</summary>
    private static UnityEngine.UI.Button HudWindowButton(GameObject owner, Action<UIController> onClick = null, params Type[] others)
    {
        var button = SceneObject<UnityEngine.UI.Button>(owner, others.Prepend(typeof(NotificationBubble)).ToArray());
        if (onClick != null)
        {
            button.onClick.AddListener(() => onClick(owner.GetComponent<UIController>()));
        }
        return button;
    }
}
