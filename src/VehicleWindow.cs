/*
 * Shows the info window for one airfield staff vehicle and keeps it current. ShowInfoFor records
 * the entity id and hooks the staff's InfoUpdated and Destroyed callbacks, so every info update
 * re-runs ShowStaff and destruction closes the window. For strategy-driven vehicles, ShowStaff
 * also subscribes to strategy changes. AgentStrategyChanged then follows transfer strategy state,
 * refreshes the current action labels and swaps the strategy's main info object in place.
 * WindowWillBeClosed removes these handlers and clears the containers that the staff and strategy
 * filled.
 */
#pragma warning disable 0649

using System;
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Extensions;
using UnityEngine.UI;
using DrateLix.Game.Staff;
using Settings;
using TMPro;

public class VehicleWindow :  Window, IObjectInfoWindow {
    [SerializeField] private TMP_Text m_windowName;

    [SerializeField] private TMP_Text m_currentAction;
    [SerializeField] private TMP_Text m_currentActionInfo;
    [SerializeField] private GameObject m_currentActionPanelBG;

    [SerializeField] private SupplyVehicleInfoPanel m_supplyVehicleInfoPanel;

    [SerializeField] private TMP_Text m_salary;

    [SerializeField] private Image m_icon;

    [SerializeField] private Image m_energy;

    #region Window Tabs

    [SerializeField] private RectTransform m_passengerNumberTab;
    [SerializeField] private TMP_Text m_passengers;
    [SerializeField] private TMP_Text m_maxPassengers;

    [SerializeField] private RectTransform m_luggageNumberTab;
    [SerializeField] private TMP_Text m_luggage;
    [SerializeField] private TMP_Text m_maxLuggage;

    [SerializeField] private RectTransform m_airlinerSizeTab;
    [SerializeField] private Image[] m_airlinerSizes;
    [SerializeField] private Image[] m_stars;

    [SerializeField] private RectTransform m_fuelCapacityTab;
    [SerializeField] private TMP_Text m_fuelCapacity;
    [SerializeField] private Image m_currentFill;
    [SerializeField] private List<Sprite> m_conditionFillerSprites;

    [SerializeField] private Color m_supported;
    [SerializeField] private Color m_unsupported;

    #endregion

    [SerializeField] private TMP_Text m_speedLabel;

    [SerializeField] private Button m_cancelMovingButton;

    [SerializeField] private Transform m_jobExtraInfo;
    [SerializeField] private Transform m_staffExtraInfo;

    [SerializeField] private Transform m_rightPanelInfosContent;
    /// <summary>
    /// Holds the object returned by the current strategy's GetMainInfoContent, so the next strategy
    /// can replace it at the same sibling position.
    /// </summary>
    GameObject m_strategyMainInfo;

    System.Action m_closeDelegate2;
    /// <summary>
    /// Entity id of the shown staff. IsShowingInfoFor matches on this id rather than on the object
    /// reference.
    /// </summary>
    ulong m_objectEntityId;

    /// <summary>
    /// Tabs that DisableAllTabs hides before new staff is shown.
    /// </summary>
    readonly List<RectTransform> m_tabs = new List<RectTransform>();

    AirfieldStaff m_currentStaff;

    void Awake() {
    }

    public void LocateObject()
    {
        DependencyResolver.Get<SHCamera>(true).GoTo(m_currentStaff.transform.position);
    }

    public void LocateTarget()
    {
    }

    public void ShowVehicleDepot() {
        DependencyResolver.Get<UIController>().ToggleVehiclesWindow(m_currentStaff.parking);
    }
    
    public bool isClosed
    {
        get { return !gameObject.activeSelf; }
    }

    public bool IsShowingInfoFor(IClickableObject obj)
    {
        var staff = obj as AirfieldStaff;
        return staff != null && staff.entity.id == m_objectEntityId;
    }

    public bool ShowInfoFor(IClickableObject obj) {
        var staff = obj as AirfieldStaff;
        if (staff == null) {
            return false;
        }
        m_objectEntityId = staff.entity.id;

        DisableAllTabs();
        m_currentStaff = staff;

        // Plain assignment replaces any handler the staff held, so only this window receives these
        // callbacks from that staff.
        m_currentStaff.InfoUpdated = UpdateInfo;
        m_currentStaff.Destroyed = CloseWindow;
        UpdateInfo();
        return true;
    }

    public void UpdateInfo() {
        ShowStaff(m_currentStaff);
    }

    void ShowStaff(AirfieldStaff staff) {
        m_windowName.text = staff.name;

        // The staff itself fills the extra info and main info containers.
        staff.GetExtraInfoContent(m_staffExtraInfo);
        staff.GetMainInfoContent(m_rightPanelInfosContent);

        var staffManager = DependencyResolver.Get<AirfieldStaffManager>();

        // The adjusted salary is multiplied by 24 for display; for example, an adjusted salary of
        // 5 shows 120.
        m_salary.text = (staffManager.GetAdjustedSalary(staff.staffSettings) * 24).ToString();

        var sprite = ResourceLoader.Load<Sprite>(staff.staffSettings.iconFileName);

        m_icon.sprite = sprite;
        m_speedLabel.text = string.Format(LocalizationManager.GetLocalized("VEHICLE_SPEED_LABEL_STRING"), staff.speed);

        // The action labels and the supply panel start hidden on every refresh. They are shown
        // again below only where the strategy calls for them.
        m_currentAction.gameObject.SetActive(false);
        m_currentActionInfo.gameObject.SetActive(false);
        m_currentActionPanelBG.SetActive(false);

        m_supplyVehicleInfoPanel.gameObject.SetActive(false);

        if (staff is AirfieldStrategyStaff vehicle)
        {
            // Removing before adding keeps a single subscription, even though ShowStaff runs on
            // every info update.
            vehicle.StrategyChanged -= AgentStrategyChanged;
            vehicle.StrategyChanged += AgentStrategyChanged;
            // Called with no old strategy so the current strategy is rendered at once.
            AgentStrategyChanged( null, vehicle.strategy);

            if (vehicle.strategy is SupplyStrategy supply)
            {
                m_supplyVehicleInfoPanel.gameObject.SetActive(true);
                m_supplyVehicleInfoPanel.UpdateView(vehicle, supply);
            }
        }

        if (m_cancelMovingButton != null)
        {
            // Listeners are replaced on each refresh so the button acts on the staff shown last.
            // It forces completion only when the current action is an ActionMoveTS.
            m_cancelMovingButton.onClick.RemoveAllListeners();
            m_cancelMovingButton.onClick.AddListener(() => {
                if (staff.currentAction is ActionMoveTS moveTsAction) {
                    moveTsAction?.ForceDone();
                }
            });
        }
    }

    void TransferStrategyStateChanged(TransferStrategy.State state, TransferStrategy ts) {
        RefreshStrategyState(ts);
    }

    /// <summary>
    /// With no strategy, the action label and its background are hidden. Otherwise each label is
    /// shown only when its string is non-empty, and the background appears if either label is
    /// shown.
    /// </summary>
    void RefreshStrategyState(AirfieldStrategyStaff.Strategy strategy) {
        if (strategy == null)
        {
            m_currentAction.gameObject.SetActive(false);
            m_currentActionPanelBG.SetActive(false);
            return;
        }

        if (!string.IsNullOrEmpty(strategy.actor.stateString)) {
            m_currentAction.text = strategy.actor.stateString;
            m_currentAction.gameObject.SetActive(true);
            m_currentActionPanelBG.SetActive(true);
        }
        if (!string.IsNullOrEmpty(strategy.actor.currentTarget)) {
            m_currentActionInfo.gameObject.SetActive(true);
            m_currentActionInfo.text = strategy.actor.currentTarget;
            m_currentActionPanelBG.SetActive(true);
        }
    }

    void AgentStrategyChanged(AirfieldStrategyStaff.Strategy oldStrategy, AirfieldStrategyStaff.Strategy newStrategy) {
        if (oldStrategy != null)
        {
            // Only a transfer strategy has a state handler to remove.
            if (oldStrategy is TransferStrategy ts) {
                ts.StateChanged -= TransferStrategyStateChanged;
            }
        }

        if (newStrategy == null)
        {
            return;
        }

        // Transfer strategies are subscribed with the same remove-then-add guard. Strategy types
        // other than TransferStrategy and DefaultStrategy get no label refresh here.
        switch (newStrategy)
        {
            case TransferStrategy ts:
                ts.StateChanged -= TransferStrategyStateChanged;
                ts.StateChanged += TransferStrategyStateChanged;
                RefreshStrategyState(ts);
                break;
            case DefaultStrategy ds:
                RefreshStrategyState(ds);
                break;
        }

        m_jobExtraInfo.transform.Clear();
        newStrategy.GetExtraInfoContent(m_jobExtraInfo);

        // The old main info object's sibling index is read before that object is destroyed. The
        // new object is then moved to that index so it keeps its place among the other content.
        // With no earlier object, the new one stays where GetMainInfoContent put it.
        int siblingIndex = -1;
        if (m_strategyMainInfo != null)
        {
            siblingIndex = m_strategyMainInfo.transform.GetSiblingIndex();
            Destroy(m_strategyMainInfo);
            m_strategyMainInfo = null;
        }

        m_strategyMainInfo = newStrategy.GetMainInfoContent(m_rightPanelInfosContent);

        if (siblingIndex >= 0 && m_strategyMainInfo != null)
        {
            m_strategyMainInfo.transform.SetSiblingIndex(siblingIndex);
        }
    }

    void UpdateQuality(int quality) {
        // Integer division: quality 65 gives 3 stars, so stars 0 to 2 are enabled and the rest are
        // disabled.
        int numStars = quality / 20;
        for (int i = 0; i < m_stars.Length; i++) {
            m_stars[i].enabled = (i < numStars);
        }
    }

    void UpdateConditionIndicator(AirfieldStaff staff) {
        // Maintenance 40 gives v 3, which selects the fourth sprite and a width of four sprite
        // widths. Values under 10 end at v 0, which selects the first sprite at one width.
        var v = Mathf.RoundToInt(staff.entity.maintenance / 10) - 1;
        v = v < 0 ? 0 : v;
        m_energy.sprite = m_conditionFillerSprites[v];
        var size = m_energy.rectTransform.sizeDelta;
        size.x = m_energy.sprite.rect.width * (v + 1);
        m_energy.rectTransform.sizeDelta = size;
    }

    void ShowBus(AirfieldBus staff) {
        ShowPeopleCapacityTab(staff.entity.movableEntities.Count, Mathf.RoundToInt(staff.staffSettings.capacity));
    }

    void ShowFuelTruck(AirfieldUniversalTruck staff) {
        ShowAirlinerSize(staff.staffSettings.supportedPlanes);
        ShowFuel(staff.entity.unitsLoaded, staff.staffSettings.capacity);
    }

    void ShowBeltLoader(AirfieldBeltLoader staff) {
        ShowAirlinerSize(staff.staffSettings.supportedPlanes);
    }

    void ShowBaggageTug(AirfieldBaggageTug staff) {
        ShowAirlinerSize(staff.staffSettings.supportedPlanes);
        ShowLuggage(staff.holdingUnits, staff.capacity);
    }

    void ShowTrap(AirfieldTrap staff) {
        ShowAirlinerSize(staff.staffSettings.supportedPlanes);
    }

    void DisableAllTabs() {
        foreach (var tab in m_tabs) {
            tab.gameObject.SetActive(false);
        }
    }

    void ShowFuel(float v1, float v2) {
        m_fuelCapacityTab.gameObject.SetActive(true);
        m_fuelCapacity.text = v1.ToString();
        // The fill is the loaded share of capacity; for example, 30 of 120 gives 0.25.
        m_currentFill.fillAmount = v1 / v2;
    }

    void ShowAirlinerSize(List<AirplaneSettings.AirplaneType> types) {
        m_airlinerSizeTab.gameObject.SetActive(true);
        int i = 0;
        foreach (var t in m_airlinerSizes) {
            // Image i counts as supported when the list holds a plane type whose integer value is
            // i. For example, types 0 and 2 color images 0 and 2 with m_supported and image 1 with
            // m_unsupported. FindIndex runs at once, so each image is checked against the current
            // i.
            t.color = types.FindIndex((AirplaneSettings.AirplaneType type) => { return (i == (int)type); }) != -1 ? m_supported : m_unsupported;
            i++;
        }
    }

    void ShowPeopleCapacityTab(int v1, int v2) {
        m_passengerNumberTab.gameObject.SetActive(true);
        m_passengers.text = v1.ToString();
        // Shown as two labels, for example 12 and /40.
        m_maxPassengers.text = "/" + v2.ToString();
    }

    void ShowLuggage(int v1, int v2) {
        m_luggageNumberTab.gameObject.SetActive(true);
        m_luggage.text = v1.ToString();
        m_maxLuggage.text = "/" + v2.ToString();
    }
    
    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowWillBeClosed() {
        // Removes the handlers that ShowInfoFor assigned; m_currentStaff must be set by then.
        m_currentStaff.InfoUpdated -= UpdateInfo;
        m_currentStaff.Destroyed -= CloseWindow;
        // Clears the three containers that ShowStaff and AgentStrategyChanged fill.
        m_staffExtraInfo.transform.Clear();
        m_jobExtraInfo.transform.Clear();
        m_rightPanelInfosContent.transform.Clear();

        
        // Only strategy vehicles have strategy handlers to remove. For a transfer strategy, its
        // state handler is removed as well.
        var vehicle = m_currentStaff as AirfieldStrategyStaff;
        if (vehicle == null)
        {
            return;
        }
        vehicle.StrategyChanged -= AgentStrategyChanged;
        var transfer = vehicle.strategy as TransferStrategy;
        if (transfer != null)
        {
            transfer.StateChanged -= TransferStrategyStateChanged;
            return;
        }
    }

    public override void WindowStatusChanged(bool isActive) {
        
    }
}
