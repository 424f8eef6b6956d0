/*
 * Drives an object-window panel that shows one facility of an airfield facilities building: a
 * parking description, the parking vehicle list and an upgrade button with a level caption.
 * ShowInfoForActor stores the building and selects facility 1. SetFacility records the index,
 * updates the description and calls UpdatePanel, which fetches that facility, fills the vehicle
 * list and refreshes the upgrade controls. After an upgrade command runs, the panel redraws from
 * the building's current state.
 */
using static LoadActor;
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AllInOneContentLayout : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField]
    private Text m_facilityDescription;
    [SerializeField]
    private Button m_upgradeButton;
    [SerializeField]
    private TMP_Text m_upgradeButtonCaption;
    [SerializeField]
    private TMP_Text m_levelCaption;
    [SerializeField]
    private FacilityVehicleList m_vehicleList;

    private AirfieldFacilitiesBuilding m_terminal;

    /// <summary>
    /// Index passed to GetFacility and GetNextLevelPrice; 1 is the passenger facility.
    /// </summary>
    private int m_currentSelectedFacility;

    public ObjectWindow objectWindow { get; set; }

    private void Awake()
    {
        m_upgradeButton.onClick.AddListener(OnUpgrade);
    }

    public void UpdateDesc(int index)
    {
        // Only index 1 gives the passenger text; every other index, including 0 or negatives,
        // gives the cargo text.
        if (index == 1)
        {
            m_facilityDescription.text = "Pax Facility Parking";
        }
        else
        {
            m_facilityDescription.text = "Cargo Facility Parking";
        }
    }

    public void SetFacility(int index)
    {
        m_currentSelectedFacility = index;
        UpdateDesc(index);
        UpdatePanel();
    }

    public void ShowInfoForActor(Actor actor)
    {
        // The actor must be an AirfieldFacilitiesBuilding; otherwise m_terminal becomes null and
        // UpdatePanel dereferences it.
        m_terminal = actor as AirfieldFacilitiesBuilding;
        SetFacility(1);
    }

    public void UpdatePanel()
    {
        var facility = m_terminal.GetFacility(m_currentSelectedFacility);
        m_vehicleList.ShowVehicleList(m_terminal, facility.parking);
        ShowUpgrade(m_terminal, m_currentSelectedFacility);
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    public void ChangedActiveStatus(bool active)
    {
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        // -1 with false means no left panel and no width override.
        overridenWidth = -1;
        return false;
    }

    public float GetRightPanelWidth()
    {
        // Fixed right panel width for this layout.
        return 506;
    }

    public void SubscribeForUpdate()
    {
    }

    public void UnsubscribeFromUpdate()
    {
    }

    private void ShowUpgrade(AirfieldFacilitiesBuilding building, int currentFacility)
    {
        var facility = building.GetFacility(m_currentSelectedFacility);
        var fm = DependencyResolver.Get<FinanceManager>();
        int cost;
        // GetNextLevelPrice returns false when no further level exists; then the button is hidden.
        var hasNext = building.GetNextLevelPrice(currentFacility, out cost);
        if (hasNext)
        {
            m_upgradeButtonCaption.text = $"Upgrade {cost}";
            // The button stays visible but is disabled when the cost is more than the player can
            // afford.
            m_upgradeButton.interactable = fm.CanBuyItemWithCost(cost);
            m_upgradeButton.gameObject.SetActive(true);
        }
        else
        {
            m_upgradeButton.gameObject.SetActive(false);
        }

        int level = facility.entity.level;

        // The caption shows only while the facility is at level 0 with an upgrade available, and
        // reads "1".
        if (level == 0 && hasNext)
        {
            m_levelCaption.gameObject.SetActive(true);
            m_levelCaption.text = (level + 1).ToString();
        }
        else
        {
            m_levelCaption.gameObject.SetActive(false);
        }
    }

    private void OnUpgrade()
    {
        ICommand command = new UpgradeFacilityCommand(m_terminal.GetFacility(m_currentSelectedFacility));
        DependencyResolver.Get<CommandManager>().CheckAndExecute(command);
        // Redraw so the caption, price and button reflect the result of the command.
        UpdatePanel();
    }
}
