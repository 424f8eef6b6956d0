/*
 * Shows the upgrade state of one facility inside an airfield facilities building in the object
 * window. ShowInfoForActor stores the building, and UpdatePanel then fills the vehicle list and
 * the upgrade controls for the selected facility slot. Clicking upgrade runs an upgrade command
 * through the command manager and redraws the panel, so the price, the affordability and the level
 * label reflect the new state.
 */
using UnityEngine;
using DrateLix.Commands;
using DrateLix.Utilities;
using TMPro;
using UnityEngine.UI;
using DependencyResolver = DrateLix.Utilities.DependencyResolver;

public class MailServiceInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{

    [SerializeField]
    private TMP_Text m_level;
    [SerializeField]
    private TMP_Text m_upgradeText;
    [SerializeField]
    private Button m_buttonUpgrade;

    [SerializeField]
    private Button m_showVehicleButton;

    [SerializeField]
    private FacilityVehicleList m_vehicleList;
    
    private AirfieldFacilitiesBuilding m_facility;

    /// <summary>
    /// Private, only read, and left at its default of 0, so the first facility of the building is
    /// the one shown and upgraded.
    /// </summary>
    private int m_currentSelectedFacility;

    public ObjectWindow objectWindow { get; set; }
    
    private void Awake()
    {
        m_buttonUpgrade.onClick.AddListener(OnUpgrade);
        m_showVehicleButton?.onClick.AddListener(OnShowVehicleList);
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1.0f; //means default width
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f; //means default width
    }

    public void ShowInfoForActor(Actor actor)
    {
        // The `as` cast gives null for any actor that is not an AirfieldFacilitiesBuilding, so the
        // error is logged and the panel is not redrawn.
        m_facility = actor as AirfieldFacilitiesBuilding;
        if (m_facility == null)
        {
            Debug.LogError("it is not a facility");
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
        // The same index drives the vehicle list (via the facility's parking) and the upgrade
        // section, so both always describe one facility.
        FacilityWithSlots selectedFacility = m_facility.GetFacility(m_currentSelectedFacility);

        m_vehicleList.ShowVehicleList(m_facility, selectedFacility.parking);
       
        ShowUpgrade(m_facility, m_currentSelectedFacility);
    }

    private void ShowUpgrade(AirfieldFacilitiesBuilding building,int currentFacility)
    {
        var currentSelectedFacility = building.GetFacility(m_currentSelectedFacility);
        FinanceManager financeManager = DependencyResolver.Get<FinanceManager>(true);
        int nextLevelPrice;
        // When this returns false there is no further level, so the upgrade button is hidden
        // instead of showing a price.
        bool hasNextLevel = building.GetNextLevelPrice(currentFacility, out nextLevelPrice);
        if (hasNextLevel)
        {
            m_upgradeText.text = string.Format(LocalizationManager.GetLocalized("UPGRADE_PRICE_STRING"), nextLevelPrice.ToString());
            // The button stays visible but greyed out when funds are short, so the player still
            // sees the price.
            m_buttonUpgrade.interactable = financeManager.CanBuyItemWithCost(nextLevelPrice);
            m_buttonUpgrade.gameObject.SetActive(true);
        }
        else
        {
            m_buttonUpgrade.gameObject.SetActive(false);
        }

        int currentLevel = currentSelectedFacility.entity.level; 
        // The label appears only for an unbuilt facility that can be built: level 0 with a next
        // level shows "1", while level 2 or a maxed level 0 hides it.
        if (currentLevel == 0 && hasNextLevel)
        {
            m_level.gameObject.SetActive(true);
            m_level.text = (currentLevel + 1).ToString();
        }
        else
        {
            m_level.gameObject.SetActive(false);
        }
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    private void OnShowVehicleList()
    {
    }

    private void OnUpgrade()
    {
        
        // The command wraps the currently selected facility; CheckAndExecute then decides whether
        // it runs, and UpdatePanel afterwards redraws price, button state and level either way.
        ICommand cmd = new UpgradeFacilityCommand(m_facility.GetFacility(m_currentSelectedFacility));
            
        DependencyResolver.Get<CommandManager>(true).CheckAndExecute(cmd);
        
        UpdatePanel();
    }
}
