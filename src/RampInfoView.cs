/*
 * Shows one airliner parking, or ramp, as a row in a list. SetParking binds the ramp, attaches to
 * its stop, start and mode events, and fills in the name, icon, alternating background and state.
 * Clicks on the on/off switch and the two mode toggles become commands run through the command
 * manager, and the ramp's events then redraw the row. The service grid is set up once, by
 * whichever of Start, HighlightServices or ChangeAcceptanceState runs first, so service data may
 * be pushed before Start.
 */
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using UI;
using DrateLix.Utilities;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RampInfoView : MonoBehaviour
{
    #region Serialize Fields

    [SerializeField]
    private Image m_typeIcon;
    [SerializeField]
    private Image m_background;
    [SerializeField]
    private TMP_Text m_name;
    [SerializeField]
    private Sprite[] m_bgSprites;
    [SerializeField]
    private Image m_exitConnectedIcon;
    [SerializeField]
    private Image m_stoppedIcon;
    [SerializeField]
    private Image m_stoppedBar;
    [SerializeField]
    private Image m_entranceConnectedIcon;
    [SerializeField]
    private UI.Switch m_switch;
    [SerializeField]
    private Toggle m_modeSwitchOnDemand;
    [SerializeField]
    private Toggle m_modeSwitchScheduled;
    [SerializeField]
    private ServiceListGrid m_serviceList;
    [SerializeField]
    private Color m_disabledColor;
    [SerializeField]
    private Color m_enabledColor;

    #endregion

    /// <summary>
    /// The ramp currently shown. It is null after disable or destroy, and every handler except
    /// Subscribe and Unsubscribe reads it without a null check, so these handlers assume SetParking
    /// has run.
    /// </summary>
    private AirlinerParking m_ramp;

    private SHCamera m_camera;
    private CommandManager m_commandManager;

    /// <summary>
    /// Guards the one-time Setup of the service grid, which Start, HighlightServices and
    /// ChangeAcceptanceState each perform if it has not happened yet.
    /// </summary>
    private bool m_isServiceListAwaken;

    private void Awake()
    {
        // Both services are resolved once here and reused by Locate and by the handlers that send
        // commands.
        m_camera = DependencyResolver.Get<SHCamera>(true);
        m_commandManager = DependencyResolver.Get<CommandManager>(true);

        // StateWasSwitched is handed to the switch as its callback. It returns the state read back
        // from the ramp after the command, not the state that was clicked.
        m_switch.SetDelegate(StateWasSwitched);

        m_modeSwitchOnDemand.onValueChanged.AddListener(
            (state) =>
            {
                // Only the change to true is acted on, so a toggle being turned off sends no mode
                // change.
                if (state)
                    ModeWasSwitched(AirlinerParking.ScheduleMode.OnDemand);
            }
        );

        m_modeSwitchScheduled.onValueChanged.AddListener(
            (state) =>
            {
                if (state)
                    ModeWasSwitched(AirlinerParking.ScheduleMode.Scheduled);
            }
        );
    }

    private void Start()
    {
        if (!m_isServiceListAwaken)
        {
            m_serviceList.Setup(ServicesManager.GetVisibleServicesList());
            m_isServiceListAwaken = true;
        }
    }

    /// <summary>
    /// Dropping the subscriptions and the ramp here means a disabled row ignores ramp events until
    /// SetParking is called again.
    /// </summary>
    private void OnDisable()
    {
        Unsubscribe();

        m_ramp = null;
    }

    private void OnDestroy()
    {
        Unsubscribe();

        m_ramp = null;
    }

    /// <summary>
    /// index only chooses the background sprite by parity, and schedulable sets whether the mode
    /// toggles accept input.
    /// </summary>
    public void SetParking(int index, AirlinerParking ramp, bool schedulable)
    {
        // Has to run while m_ramp still holds the previous ramp, otherwise this view's handlers
        // stay attached to that ramp.
        Unsubscribe();

        m_ramp = ramp;

        Subscribe();

        m_modeSwitchOnDemand.interactable = schedulable;
        m_modeSwitchScheduled.interactable = schedulable;

        m_name.text = ramp.rampName;

        Sprite icon = ObjectInfoPanelDataCreator.GetItemIcon(ramp.entity.settingsId, true);
        m_typeIcon.sprite = icon;

        SetupRampType(index, ramp.connectionType, ramp.canBeScheduled);
    }

    #region Model Subscription

    /// <summary>
    /// The stopped, about-to-stop and started events all lead here. The animated redraw re-reads
    /// everything from m_ramp, so the argument is not used.
    /// </summary>
    private void RampStateHasChanged(IStoppableObject terminalObject)
    {
        SetupState(true);
    }

    private void RampModeHasChanged(AirlinerParking.ScheduleMode newMode, AirlinerParking ramp)
    {
        SetupState(true);
    }

    #endregion

    private void SetupRampType(int index, AirlinerParking.ConnectionType connection, bool isConnected)
    {
        // Even indices 0, 2, 4 use m_bgSprites[0] and odd indices 1, 3 use m_bgSprites[1], so rows
        // alternate and the array needs at least two sprites.
        m_background.sprite = m_bgSprites[index % 2];

        // The first fill is drawn without animation, unlike the redraws triggered by events.
        SetupState(false);
    }

    private void SetupState(bool withAnimation)
    {
        m_switch.SetState(GetSwitchState(m_ramp), withAnimation);
        // Setting isOn fires the toggle listener and so reaches ModeWasSwitched, which sends
        // nothing because the mode already matches the ramp's.
        if (m_ramp.mode == AirlinerParking.ScheduleMode.OnDemand)
            m_modeSwitchOnDemand.isOn = true;
        else
            m_modeSwitchScheduled.isOn = true;

        // Schedulable ramps hide the connection and stopped indicators and use the enabled bar
        // colour. Other ramps mark a missing exit or entrance connection and show whether they are
        // stopping or stopped.
        if (m_ramp.canBeScheduled)
        {
            m_exitConnectedIcon.enabled = false;
            m_entranceConnectedIcon.enabled = false;
            m_stoppedIcon.enabled = false;
            m_stoppedBar.color = m_enabledColor;
        }
        else
        {
            m_exitConnectedIcon.enabled = !m_ramp.ExitConnected;
            m_stoppedIcon.enabled = m_ramp.IsStopping() || m_ramp.IsStopped();
            m_stoppedBar.color = m_disabledColor;
            m_entranceConnectedIcon.enabled = !m_ramp.EntranceConnected;
        }
    }

    private void ModeWasSwitched(AirlinerParking.ScheduleMode newMode)
    {
        // The equality check keeps the redraw in SetupState, which sets isOn and re-fires the
        // listener, from sending a duplicate command.
        if (m_ramp.mode != newMode)
        {
            ChangeRampModeCommand command = new ChangeRampModeCommand(m_ramp.id, newMode);
            m_commandManager.CheckAndExecute(command);

            // The mode is read back after the command. If it did not change, the toggle for the
            // ramp's actual mode is switched on again.
            if (m_ramp.mode == AirlinerParking.ScheduleMode.OnDemand)
                m_modeSwitchOnDemand.isOn = true;
            else
                m_modeSwitchScheduled.isOn = true;
        }
    }

    private static Switch.State GetModeSwitchState(AirlinerParking.ScheduleMode mode)
    {
        if (mode != AirlinerParking.ScheduleMode.OnDemand)
            return Switch.State.On;

        return Switch.State.Off;
    }

    private static AirlinerParking.ScheduleMode GetModeFromSwitch(Switch.State state)
    {
        if (state == Switch.State.Off)
            return AirlinerParking.ScheduleMode.OnDemand;

        return AirlinerParking.ScheduleMode.Scheduled;
    }

    /// <summary>
    /// A ramp that is stopping or stopped gets a Start command, and a running ramp gets a Stop
    /// command. The returned state comes from the ramp afterwards; for example, a running ramp that
    /// has entered stopping reports SwitchingOff.
    /// </summary>
    private Switch.State StateWasSwitched(Switch.State oldState)
    {
        if (m_ramp.IsStopping())
        {
            m_commandManager.CheckAndExecute(new ChangeBuildingStateCommand(
                m_ramp.GetEntityId(),
                ChangeBuildingStateCommand.State.Start));
        }
        else if (m_ramp.IsStopped())
        {
            m_commandManager.CheckAndExecute(new ChangeBuildingStateCommand(
                m_ramp.GetEntityId(),
                ChangeBuildingStateCommand.State.Start));
        }
        else
        {
            m_commandManager.CheckAndExecute(new ChangeBuildingStateCommand(
                m_ramp.GetEntityId(),
                ChangeBuildingStateCommand.State.Stop));
        }

        return GetSwitchState(m_ramp);
    }

    /// <summary>
    /// Stopping is checked before stopped. Stopping maps to SwitchingOff, stopped maps to Off, and
    /// any other condition maps to On.
    /// </summary>
    private static Switch.State GetSwitchState(AirlinerParking ramp)
    {
        Switch.State state = Switch.State.Off;

        if (ramp.IsStopping())
            state = Switch.State.SwitchingOff;
        else if (ramp.IsStopped())
            state = Switch.State.Off;
        else
            state = Switch.State.On;

        return state;
    }

    public void Locate()
    {
        m_camera.GoTo(m_ramp.gameObject.transform.position);
    }

    /// <summary>
    /// Subscribe is only reached from SetParking, right after Unsubscribe, so a ramp holds at most
    /// one copy of each handler from this view.
    /// </summary>
    private void Subscribe()
    {
        if (m_ramp != null)
        {
            m_ramp.hasBeenStoppedEvent += RampStateHasChanged;
            m_ramp.aboutToStopEvent += RampStateHasChanged;
            m_ramp.startedWorkingEvent += RampStateHasChanged;
            m_ramp.changedModeEvent += RampModeHasChanged;
        }
    }

    private void Unsubscribe()
    {
        if (m_ramp != null)
        {
            m_ramp.hasBeenStoppedEvent -= RampStateHasChanged;
            m_ramp.aboutToStopEvent -= RampStateHasChanged;
            m_ramp.startedWorkingEvent -= RampStateHasChanged;
            m_ramp.changedModeEvent -= RampModeHasChanged;
        }
    }

    /// <summary>
    /// Builds the grid first if nothing has built it yet, then shows the given services as
    /// selected.
    /// </summary>
    public void HighlightServices(List<CombinedServiceType> services)
    {
        if (!m_isServiceListAwaken)
        {
            m_serviceList.Setup(ServicesManager.GetVisibleServicesList());
            m_isServiceListAwaken = true;
        }

        m_serviceList.ShowSelectedServices(services);
    }

    /// <summary>
    /// Uses the same lazy setup, then shows which services the ramp can accept.
    /// </summary>
    public void ChangeAcceptanceState(AcceptanceInfo acceptance)
    {
        if (!m_isServiceListAwaken)
        {
            m_serviceList.Setup(ServicesManager.GetVisibleServicesList());
            m_isServiceListAwaken = true;
        }

        m_serviceList.ShowAcceptanceInfo(acceptance);
    }
}
