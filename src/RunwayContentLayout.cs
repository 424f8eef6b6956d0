/*
 * Shows the details of one selected runway in an object window and lets the player change its
 * direction. ShowInfoForActor binds the panel to a runway and subscribes to its load and direction
 * events. UpdatePanel then fills everything in one pass, and load callbacks keep the counts live.
 * OperationsChanged, received through the OperationalManager observer list, sets the interval
 * text. UnsubscribeFromUpdate undoes the subscriptions and clears the bound runway, so UpdatePanel
 * and the buttons need ShowInfoForActor to have run first.
 */
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using Settings;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = DrateLix.Object;
using static ObjectWindow;
using DrateLix.Airliners;

public class RunwayContentLayout : MonoBehaviour, IActorInfoPanel, OperationalManager.IListener
{
    #region Serializable
    [SerializeField] private List<RunwayDirectionButton> m_runwayDirectionButtons = null;
    [SerializeField] private TMP_Text m_airplaneDescription = null;
    [SerializeField] private Image m_airplaneImage = null;
    [SerializeField] private TMP_Text m_overallFlights = null;
    [SerializeField] private TMP_Text m_inboundFlights = null;
    [SerializeField] private TMP_Text m_outboundFlights = null;
    [SerializeField] private TMP_Text m_intervalBetweenOperations = null;
    [SerializeField] private GameObject m_currentOperation = null;
    [SerializeField] private GameObject m_noCurrentOperation = null;
    [SerializeField] private AirplaneTypeWidget m_airplaneType = null;
    [SerializeField]  private Button m_recheckSchedule = null;
    #endregion

    #region LocalVariables
    private DrateLix.Game.Buildings.NewRunWay m_rwy = null;
    /// <summary>
    /// Localized format string; OnLoadUpdated passes the flight name as {0} and the airplane title
    /// as {1}.
    /// </summary>
    private string m_airplaneInfoFormat;
    #endregion

    protected void Awake()
    {
        // The description label's design-time text is used as the localization key, so this must
        // run before the label is overwritten with airplane details.
        m_airplaneInfoFormat = LocalizationManager.GetLocalized(m_airplaneDescription.text);
        m_recheckSchedule.onClick.AddListener(ForceRwyUpdate);

        foreach (var directionButton in m_runwayDirectionButtons)
        {
            // Each button is wired to its own direction, because the foreach variable is captured
            // once per iteration.
            directionButton.button.onClick.AddListener(() => { SwitchDirection(directionButton); });
        }
    }

    void ForceRwyUpdate()
    {
        m_rwy.ForceUpdateQueue();
        // The recheck button stays enabled only while the runway has no timer and a nonzero load.
        m_recheckSchedule.interactable = !m_rwy.hasTimer && m_rwy.currentLoad != 0;
    }
    public void ShowInfoForActor(Actor actor)
    {
        var rwy = actor as DrateLix.Game.Buildings.NewRunWay;
        // The panel detaches from the previously shown runway first, so that runway's load and
        // direction events stop updating it.
        if (m_rwy != null)
        {
            m_rwy.RemoveListener(OnLoadUpdated);
            m_rwy.directionSwitched -= OnDirectionSwitched;
        }
        m_rwy = rwy;
        m_rwy.AddListener(OnLoadUpdated);
        m_rwy.directionSwitched += OnDirectionSwitched;
        UpdatePanel();
    }

    private void OnDirectionSwitched(IRunway arg1, NewRunWay.Direction arg2, NewRunWay.Direction arg3)
    {
        if (m_rwy == null)
        {
            return;
        }

        UpdatePanel();
    }

    private void OnLoadUpdated(int inboundOperations, int outboundOperations, ulong entityId)
    {
        // An entity id of 0 means no airplane is using the runway. The current-operation block is
        // then hidden and the placeholder shown, while the image and description keep their last
        // values.
        bool canDisplayCurrent = entityId != 0;
        if (canDisplayCurrent)
        {
            var currentAirliner = DependencyResolver.Get<AirplanesManager>().Get(entityId);
            m_airplaneImage.sprite = SpriteCache.GetSprite(currentAirliner.airplaneSettings.iconName);
            m_airplaneDescription.text = string.Format(m_airplaneInfoFormat, currentAirliner.flightName, currentAirliner.airplaneSettings.title);
        }
        m_currentOperation.SetActive(canDisplayCurrent);
        m_noCurrentOperation.SetActive(!canDisplayCurrent);
        m_inboundFlights.text = $"{inboundOperations}";
        m_outboundFlights.text = $"{outboundOperations}";
        // Overall is the sum: 2 inbound and 3 outbound show 5.
        m_overallFlights.text = $"{inboundOperations + outboundOperations}";
        m_recheckSchedule.interactable = !m_rwy.hasTimer && m_rwy.currentLoad != 0;
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
        if (m_rwy != null)
        {
            // Arrow components on the runway itself are shown while the window is active and
            // hidden when it is not.
            AnimatedDirectionArrow[] animatedArrow = m_rwy.GetComponents<AnimatedDirectionArrow>();

            if (active)
            {
                foreach (var arrow in animatedArrow)
                {
                    arrow.TryShow();
                }
            }
            else
            {
                foreach (var arrow in animatedArrow)
                {
                    arrow.Hide();
                }
            }
        }
    }

    public void UpdatePanel()
    {
        foreach (var button in m_runwayDirectionButtons)
        {
            // Only buttons whose direction matches the runway's are selected, and selecting plays
            // a sound on each refresh.
            button.SetActive(button.direction == m_rwy.runwayDirection);
        }
        
        m_airplaneType.ShowSupported(m_rwy.airfieldBuildingsSettings.supportedTypes);
        int inboundOperations = m_rwy.currentInbound;
        int outboundOperations = m_rwy.currentOutbound;

        OnLoadUpdated(inboundOperations, outboundOperations, m_rwy.entity.airplaneId);

        foreach (var arrow in m_rwy.GetComponents<AnimatedDirectionArrow>())
        {
            arrow.Hide();
            arrow.TryShow();
        }

        // Pulls the current operations info instead of waiting for the next OperationsChanged
        // notification.
        OperationalManager.OpInfo info = DependencyResolver.Get<OperationalManager>().GetCurrentBaseOps();
        OperationsChanged(info);
    }
    #region IActorInfoPanel
    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = 172f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return 284f;
    }

    #endregion

    public void SubscribeForUpdate()
    {
        DrateLix.Utilities.ObserversManager<OperationalManager.IListener>.Add(this);
    }

    public void UnsubscribeFromUpdate()
    {
        if (m_rwy != null)
        {
            m_rwy.RemoveListener(OnLoadUpdated);
            m_rwy.directionSwitched -= OnDirectionSwitched;
            foreach (var arrow in m_rwy.GetComponents<AnimatedDirectionArrow>())
            {
                arrow.Hide();
            }
            m_rwy = null;
        }
        DrateLix.Utilities.ObserversManager<OperationalManager.IListener>.Remove(this);
    }

    private void SwitchDirection(RunwayDirectionButton runwayDirectionButton)
    {
        // The direction is changed through a command rather than on the runway directly. The panel
        // is not refreshed here; it relies on the runway's directionSwitched event reaching
        // OnDirectionSwitched.
        var commandManager = DependencyResolver.Get<CommandManager>();
        var changeRunwayDirection = new RunwaysManager.ChangeRunwayDirection(m_rwy, runwayDirectionButton.direction);
        commandManager.CheckAndExecute(changeRunwayDirection);
    }

    public void OperationsChanged(OperationalManager.OpInfo info)
    {
        // The interval in minutes is 15 divided by maxOps, so maxOps 3 gives 5 minutes. When
        // maxOps is 0 it falls back to 15 minutes instead of dividing by zero.
        var interval = System.TimeSpan.FromMinutes(info.maxOps != 0 ? 15f / info.maxOps : 15f);
        m_intervalBetweenOperations.text = $"{StringFormatHelper.ToReadableString(interval, 2, true, FormatPeriod.All)}";
    }
}
