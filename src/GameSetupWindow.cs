/*
 * Builds a new-game setup from settings data. Show loads the start and era settings, keeps only
 * eras up to the final era, creates one EraView per era and selects the first. Choosing an era
 * highlights its view, refreshes the research toggle and rebuilds the money slider for that era.
 * The start button fills a GameSetup from the toggles, sliders and global settings and passes it
 * to the callback given to Show. While the window is active, game input is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DrateLix;
using DrateLix.Utilities;
using UI;
using UnityEngine;
using UnityEngine.Extensions;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using UnityEngine.Serialization;

public class GameSetupWindow : Window
{
    [SerializeField] private ScrollRect m_eras;
    [SerializeField] private EraView m_eraPrefab;
    [SerializeField] private Toggle m_sandboxToggle;
    [FormerlySerializedAs("m_unlockResearches")] [SerializeField] private Toggle m_unlockResearchesToggle;
    [SerializeField] private DiscreteSlider m_moneySlider;
    [SerializeField] private DiscreteSlider m_yearsPerDaySlider;
    [SerializeField] private Button m_startButton;
    
    /// <summary>
    /// This is passed to DaysToYearsRepresentation when building the labels for the speed slider.
    /// </summary>
    [SerializeField] private bool m_longNamesForPeriod = true;
    
    /// <summary>
    /// The views are kept in the same order as the filtered era list, so Last() in
    /// UpdateResearchToggle is the final allowed era.
    /// </summary>
    private readonly List<EraView> m_eraViews = new List<EraView>();

    private GameSetup m_setup;
    private System.Action<GameSetup> m_callback;
    private GameSetupSettings m_currentEra;
    private GlobalSettingsManager m_globalSettings;
    private Dictionary<string, Era.Settings> m_eraSettings;
    private Dictionary<string, GameSetupSettings> m_startSettings;
    
    private void Awake()
    {
        m_startButton.onClick.AddListener(OnStartButton);
        m_sandboxToggle.onValueChanged.AddListener(OnSandboxToggle);
        
        // The toggle starts hidden and is shown only by UpdateResearchToggle.
        m_unlockResearchesToggle.gameObject.SetActive(false);
        m_unlockResearchesToggle.onValueChanged.AddListener(OnUnlockResearches);
    }

    private void OnSandboxToggle(bool active)
    {
        // In sandbox mode, start money is int.MaxValue, so the money choice is locked.
        m_moneySlider.interactable = !active;

        UpdateResearchToggle();
    }

    private void OnUnlockResearches(bool active)
    {
    }

    private void ShowInternal()
    {
        m_setup = new GameSetup();
        m_globalSettings = new GlobalSettingsManager(SettingsProvider.GlobalSettings);
        m_startSettings = SettingsProvider.Get<Dictionary<string, GameSetupSettings>>(SettingsProvider.StartSettings);
        List<Era.Settings> eraSettings = SettingsProvider.Get<List<Era.Settings>>(SettingsProvider.EraSettings);
        // Eras numbered above finalEra are dropped, and ToDictionary throws if two eras share a
        // name.
        eraSettings = eraSettings.Where(x => x.number <= m_globalSettings.finalEra).ToList();
        m_eraSettings = eraSettings.ToDictionary(x => x.name, x => x);

        // Clear
        
        m_eras.content.Clear();
        
        m_eraViews.Clear();
        
        // Setup
        
        foreach ( var setup in eraSettings )
        {
            string eraName = setup.name;
            var view = Object.Instantiate(m_eraPrefab, m_eras.content);
            // The start settings need an entry for every remaining era name, or the indexer
            // throws.
            view.Show(setup, OnEraChoosen, m_startSettings[eraName].enabled);
            m_eraViews.Add(view);
        }

        // The slider works on indexes into historyDaysPerDay, and the label falls back to an empty
        // string when formatting returns null.
        m_yearsPerDaySlider.Show(m_globalSettings.historyDaysPerDay.Length, m_globalSettings.defaultHistoryDaysPerDayIndex, x => StringFormatHelper.DaysToYearsRepresentation(m_globalSettings.historyDaysPerDay[x], m_longNamesForPeriod) ?? "");
        // Selecting the first era sets m_currentEra and the money slider; this throws if no era
        // passed the filter.
        OnEraChoosen(eraSettings[0].name);
    }

    private void OnEraChoosen(string eraName)
    {
        for ( int i = 0; i < m_eraViews.Count; ++i )
        {
            var view = m_eraViews[i];
            bool selected = eraName == view.eraName;
            view.selected = selected;
        }

        // This depends only on the views' selected flags, which were just updated, so it can run
        // before m_currentEra changes.
        UpdateResearchToggle();

        m_currentEra = m_startSettings[eraName];

        // The money slider gets one position per money step and starts at index 2.
        m_moneySlider.Show(m_currentEra.moneySteps, 2, x => StringFormatHelper.ConvertToMoneyFormat(GetChoosenMoney(m_currentEra, x)));
    }

    private void UpdateResearchToggle()
    {
        var last = m_eraViews.Last();
        m_unlockResearchesToggle.gameObject.SetActive(last.selected && m_sandboxToggle.isOn);
    }
    
    private static int GetChoosenMoney(GameSetupSettings setup, int variant)
    {
        // Money is spread evenly over the steps; for example, min 1000, max 5000, 5 steps and
        // variant 2 gives 1000 + round(4000 * 2 / 4) = 3000.
        return setup.minMoney + Mathf.RoundToInt((float)(setup.maxMoney - setup.minMoney) * variant / (setup.moneySteps - 1));
    }

    private void OnStartButton()
    {
        if (m_sandboxToggle.isOn)
        {
            m_setup.mode = "Sandbox";
            m_setup.startMoney = int.MaxValue;

            // Checking activeSelf means a checked but hidden toggle, such as one left on after
            // picking an earlier era, does not unlock researches.
            if (m_unlockResearchesToggle.isOn && m_unlockResearchesToggle.gameObject.activeSelf)
            {
                m_setup.unlockedResearches = true;
            }
        }
        else
        {
            m_setup.mode = "Normal";
            m_setup.startMoney = GetChoosenMoney(m_currentEra, m_moneySlider.currentValue);
        }

        m_setup.startRating = m_globalSettings.startRating;
        m_setup.startWorkflow = m_globalSettings.startWorkflow;
        // The slider position chosen against the historyDaysPerDay labels is used as the index
        // into historyYearsPerDay.
        m_setup.yearsPerDay = m_globalSettings.historyYearsPerDay[m_yearsPerDaySlider.currentValue];
        // The game starts on January 1 of the chosen era's start year at 08:00.
        m_setup.startDate = new System.DateTime(m_eraSettings[m_currentEra.eraName].startYear, 1, 1, 8, 0, 0);

        m_callback?.Invoke(m_setup);
    }

    public void Show(System.Action<GameSetup> callback)
    {
        ShowInternal();
        m_callback = callback;
    }

    #region WINDOW OVERRIDES
    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged( bool isActive)
    {
        // The null check lets the window open when no input manager is registered; game input is
        // turned off while the window is active.
        var inputMgr = DependencyResolver.Get<InputsManager>(false);
        if ( inputMgr != null )
            inputMgr.gameInput.isEnabled = !isActive;
    }

    public override void WindowWillBeClosed()
    {
        // Game input is turned back on when the window closes, whatever its earlier state.
        var inputMgr = DependencyResolver.Get<InputsManager>(false);
        if ( inputMgr != null )
            inputMgr.gameInput.isEnabled = true;
    }
    #endregion
}
