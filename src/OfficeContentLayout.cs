/*
 * Fills the office section of an object window with its clerk count, free workflow points and the
 * current research, including a time estimate. The window calls ShowInfoForActor and UpdatePanel
 * to refresh it. SubscribeForUpdate and UnsubscribeFromUpdate pair up the research, lock, finance
 * and statistics listeners that keep it current. Each listener redraws only the part it affects.
 */
using System.Collections.Generic;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static WindowManager;

public class OfficeContentLayout : MonoBehaviour, ObjectWindow.IActorInfoPanel,
    FinanceManager.IFinancesObserver, StatisticsManager.IStatisticObserver
{
    [SerializeField] private TMP_Text m_clerksAmount;

    [SerializeField] private TMP_Text m_researchPoints;
    [SerializeField] private TMP_Text m_researchName;
    [SerializeField] private TMP_Text m_researchProgress;
    [SerializeField] private GameObject m_noResearchPanel;
    [SerializeField] private GameObject m_researchPanel;
    [SerializeField] private Image m_researchIcon;
    [SerializeField] private Image m_researchProgressIcon;
    [SerializeField] private SpriteListObject m_iconsList;

    private Research.Manager m_researchManager;
    private LockManager m_lockManager;
    private UIController m_uiController;
    private FinanceManager m_financeManager;

    /// <summary>
    /// Research whose progress listener is currently attached; kept so the listener can be moved or
    /// removed later.
    /// </summary>
    private Research m_research;

    private TerminalStaffManager m_terminalStaffManager;

    private void Awake()
    {
        m_lockManager = DependencyResolver.Get<LockManager>();
        m_researchManager = DependencyResolver.Get<Research.Manager>();
        m_uiController = DependencyResolver.Get<UIController>();
        m_financeManager = DependencyResolver.Get<FinanceManager>();
        m_terminalStaffManager = DependencyResolver.Get<TerminalStaffManager>();
    }

    /// <summary>
    /// Set only when the shown actor is an AirfieldBuilding; otherwise clerks are counted
    /// airport-wide.
    /// </summary>
    AirfieldBuilding m_building;

    /// <summary>
    /// Staff settings id used for the airport-wide clerk count.
    /// </summary>
    private string m_clerkSettingsId = "Clerk";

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
    /// An actor that is not an AirfieldBuilding leaves any building from an earlier call in place,
    /// and the panel is still refreshed.
    /// </summary>
    public void ShowInfoForActor(Actor actor)
    {
        if (actor is AirfieldBuilding airfieldBuilding)
        {
            this.m_building = airfieldBuilding;
        }

        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
        m_researchManager.currentResearchChanged += CurrentResearchChanged;
        m_lockManager.AddLockerListener(LockManager.kFeatureCategory, FeatureListener);
        ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
        ObserversManager<StatisticsManager.IStatisticObserver>.Add(this);
    }

    /// <summary>
    /// Detaches the progress listener and clears m_research before removing the global observers,
    /// undoing SubscribeForUpdate.
    /// </summary>
    public void UnsubscribeFromUpdate()
    {
        if (m_research != null)
        {
            m_research.RemoveListener(UpdateResearch);
            m_research = null;
        }

        ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
        ObserversManager<StatisticsManager.IStatisticObserver>.Remove(this);
        m_lockManager.RemoveLockerListener(FeatureListener);
        m_researchManager.currentResearchChanged -= CurrentResearchChanged;
    }

    public void UpdatePanel()
    {
        UpdateWorkflow();
        UpdateClerks();
        UpdateResearch();
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    #endregion

    /// <summary>
    /// Reads the manager's current research, draws it, and attaches a progress listener so later
    /// progress changes redraw it.
    /// </summary>
    private void UpdateResearch()
    {
        m_research = m_researchManager.currentResearch;
        UpdateResearch(m_research);
        m_research?.AddListener(UpdateResearch);
    }

    /// <summary>
    /// A change to the "Research" feature lock always shows the no-research panel, whether it
    /// locked or unlocked.
    /// </summary>
    void FeatureListener(string lockerName, bool unlocked)
    {
        if (lockerName == "Research")
        {
            UpdateResearch(null);
        }
    }

    /// <summary>
    /// Moves the progress listener from the previous research to the new one, so only one research
    /// drives the panel.
    /// </summary>
    private void CurrentResearchChanged(Research oldResearch, Research newResearch)
    {
        m_research?.RemoveListener(UpdateResearch);
        m_research = newResearch;
        UpdateResearch(m_research);
        m_research?.AddListener(UpdateResearch);
    }

    private void UpdateResearch(Research research)
    {
        if (research == null)
        {
            m_noResearchPanel.SetActive(true);
            m_researchPanel.SetActive(false);
        }
        else
        {
            m_noResearchPanel.SetActive(false);
            m_researchPanel.SetActive(true);
            m_researchName.text = research.settings.name;
            m_researchIcon.sprite = m_iconsList.GetSpriteForName(research.settings.id);
            m_researchProgressIcon.fillAmount = research.relativeProgress;

            // Available research is priced with UpdatedCost from its real cost and year. Other
            // states use the floored fixedCost.
            int fullCost = (research.state == Research.State.Available) ?
                m_researchManager.UpdatedCost(research.settings.realCost, research.settings.year) : Mathf.FloorToInt(research.fixedCost);

            // Negative free workflow is treated as zero, which shows the no-progress text instead
            // of a negative time.
            float freeWorkflow = Mathf.Max(0, m_financeManager.freeWorkflow);

            if (freeWorkflow > 0)
            {
                // Remaining cost divided by daily workflow, e.g. cost 1000, progress 0.25,
                // workflow 50 gives 750 / 50 = 15 days.
                float timeLeft = (fullCost * (1f - research.relativeProgress)) / freeWorkflow;
                m_researchProgress.text = StringFormatHelper.FormatDays(timeLeft, 2);
            }
            else
            {
                m_researchProgress.text = LocalizationManager.GetLocalized("NONE_PROGRESS_TEXT");
            }
        }
    }

    private void UpdateWorkflow()
    {
        float freeWorkflow = Mathf.Max(0, m_financeManager.freeWorkflow);
        m_researchPoints.text = freeWorkflow.ToString();
    }

    /// <summary>
    /// The selected building's worker count is used when a building is set; otherwise the
    /// airport-wide staff count for the clerk id.
    /// </summary>
    private void UpdateClerks()
    {
        int clerks;
        if(m_building != null)
        {
            clerks = m_building.workers;
        }
        else
        {
            clerks = DependencyResolver.Get<StatisticsManager>().StaffCount(m_clerkSettingsId);
        }
        m_clerksAmount.text = clerks.ToString();
    }

    public void OnResearchClicked()
    {
        m_uiController.OpenResearchWindow(m_research);
    }


    #region IFinancesObserver implementation

    public void PlayerBalanceChanged(float newBalance)
    {
    }

    public void PlayerRatingChanged(float newRating)
    {
    }

    /// <summary>
    /// Only the workflow figure is redrawn; the research time estimate waits for the next research
    /// update.
    /// </summary>
    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
        UpdateWorkflow();
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
    }

    public void VehicleBought(string type)
    {
    }

    public void VehicleSold(string type)
    {
    }

    /// <summary>
    /// Hiring and firing both recount clerks, whatever the staff type.
    /// </summary>
    public void StaffHired(string type)
    {
        UpdateClerks();
    }

    public void StaffFired(string type)
    {
        UpdateClerks();
    }

    public void BuildingBought(string type)
    {
    }

    public void BuildingSold(string type)
    {
    }

    public void BuildingMoved(string type)
    {
    }

    public void BuildingUpgraded(string from, string to)
    {
    }

    #endregion
}
