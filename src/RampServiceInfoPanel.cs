/*
 * Shows one facility of a ramp service building: its vehicle list, an upgrade button with its
 * price, and a level label. The facility index starts at 0, and the upgrade handler redraws the
 * panel right after sending its command.
 */
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RampServiceInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField] private TMP_Text m_level;
    [SerializeField] private TMP_Text m_upgradeText;
    [SerializeField] private Button m_buttonUpgrade;
    [SerializeField] private Button m_showVehicleButton;
    [SerializeField] private FacilityVehicleList m_vehicleList;
    
    AirfieldFacilitiesBuilding m_fuelStation;
    
    /// <summary>
    /// Facility index used by both display and upgrade; starts at 0.
    /// </summary>
    private int m_currentSelectedFacility = 0;

    void Awake()
    {
        m_buttonUpgrade.onClick.AddListener(OnUpgrade);
        // The vehicle button is optional; a missing reference is skipped.
        m_showVehicleButton?.onClick.AddListener(OnShowVehicleList);
    }

    #region IActorInfoPanel implementation

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    /// <summary>
    /// A wrong actor type is logged and the panel keeps its previous data.
    /// </summary>
    public void ShowInfoForActor(Actor actor)
    {
        m_fuelStation = actor as AirfieldFacilitiesBuilding;
        if (m_fuelStation == null)
        {
            Debug.LogError("it is not a fuel station");
            return;
        }

        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
    }

    public void UnsubscribeFromUpdate()
    {
    }

    public void UpdatePanel()
    {
        FacilityWithSlots f = m_fuelStation.GetFacility(m_currentSelectedFacility);
        m_vehicleList.ShowVehicleList(m_fuelStation, f.parking);

        ShowUpgrade(m_fuelStation, m_currentSelectedFacility);
    }

    void ShowUpgrade(AirfieldFacilitiesBuilding building, int currentFacility)
    {
        FacilityWithSlots currentFacilityWithSlots = building.GetFacility(m_currentSelectedFacility);
        var financeManager = DependencyResolver.Get<FinanceManager>();
        // The bool result controls whether an upgrade offer exists; price is its cost.
        bool maxLevel = building.GetNextLevelPrice(currentFacility, out var price);

        if (maxLevel)
        {
            m_upgradeText.text =
                string.Format(LocalizationManager.GetLocalized("UPGRADE_PRICE_STRING"), price.ToString());
            // The button stays visible but is greyed out when the player cannot afford the price.
            m_buttonUpgrade.interactable = financeManager.CanBuyItemWithCost(price);
            m_buttonUpgrade.gameObject.SetActive(true);
        }
        else
        {
            m_buttonUpgrade.gameObject.SetActive(false);
        }

        
        var level = currentFacilityWithSlots.entity.level;
        // The label appears only at level 0 when an upgrade is offered, showing level + 1, e.g.
        // "1".
        if (level == 0 && maxLevel)
        {
            m_level.gameObject.SetActive(true);
            m_level.text = (level + 1).ToString();
        }
        else
        {
            m_level.gameObject.SetActive(false);
        }
    }
    #endregion
    
    

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    void OnShowVehicleList()
    {
    }

    /// <summary>
    /// CheckAndExecute may refuse the command; the panel is refreshed either way to show the
    /// result.
    /// </summary>
    void OnUpgrade()
    {
        ICommand command = new UpgradeFacilityCommand(m_fuelStation.GetFacility(m_currentSelectedFacility));
        DependencyResolver.Get<CommandManager>().CheckAndExecute(command);
        UpdatePanel();
    }
}
