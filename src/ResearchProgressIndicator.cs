/*
 * Shows the progress of the research manager's current research on a ProgressButton. It hides
 * itself while the "Research" feature is locked. Start resolves the managers, subscribes to
 * current-research changes and to feature lock updates, and listens to the current research.
 * CurrentResearchChanged moves that listener to the new research, and OnDestroy removes every
 * subscription. A click asks the UI controller to open the research window for the current
 * research, which may be null.
 */
using UnityEngine;

public class ResearchProgressIndicator : MonoBehaviour
{
    [SerializeField]
    private ProgressButton m_progressButton;

    private Research.Manager m_researchManager;
    private LockManager m_lockManager;
    private UIController m_uiController;

    private Research m_research;

    /// <summary>
    /// The click handler is wired in Awake, but m_uiController is only set in Start.
    /// </summary>
    private void Awake()
    {
        m_progressButton.AddListener(OnResearchClicked);
    }

    void Start()
    {
        m_lockManager = DrateLix.Utilities.DependencyResolver.Get<LockManager>(true);
        m_researchManager = DrateLix.Utilities.DependencyResolver.Get<Research.Manager>(true);
        m_uiController = DrateLix.Utilities.DependencyResolver.Get<UIController>(true);
        m_researchManager.currentResearchChanged += CurrentResearchChanged;
        m_research = m_researchManager.currentResearch;
        m_lockManager.AddLockerListener(LockManager.kFeatureCategory, FeatureListener);
        UpdateResearch(m_research);
        if(m_research != null)
        {
            m_research.AddListener(UpdateResearch);
        }
    }

    /// <summary>
    /// Only the "Research" locker is handled. It redraws with null, so the button shows empty
    /// values until the next research update.
    /// </summary>
    void FeatureListener(string lockerName, bool unlocked)
    {
        if (lockerName == "Research")
        {
            UpdateResearch(null);
        }
    }

    void OnDestroy()
    {
        if (m_research != null)
        {
            m_research.RemoveListener(UpdateResearch);
            m_research = null;
        }
        // The locker listener is removed by handler alone, without the category.
        m_lockManager.RemoveLockerListener(FeatureListener);
        m_researchManager.currentResearchChanged -= CurrentResearchChanged;
    }



    private void CurrentResearchChanged(Research oldResearch, Research newResearch)
    {
        if (m_research != null)
        {
            m_research.RemoveListener(UpdateResearch);
        }
        m_research = newResearch;
        UpdateResearch(m_research);
        if (m_research != null)
        {
            m_research.AddListener(UpdateResearch);
        }
    }

    private void UpdateResearch(Research research)
    {
        // Deactivating does not drop any listener, so a later unlock or research update can turn
        // the object on again.
        bool available = m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "Research");
        if (!available)
        {
            gameObject.SetActive(false);
            return;
        }
        gameObject.SetActive(true);

        // At night the night setup replaces the progress display entirely.
        if (DayNight.nightTime)
        {
            m_progressButton.SetupNightTime();
            return;
        }

        // With no research, ?. passes null for progress, cost and name.
        m_progressButton.SetupState(research?.progress, research?.fixedCost, research?.settings.name);
    }

    private void OnResearchClicked()
    {
        m_uiController.OpenResearchWindow(m_research);
    }
}
