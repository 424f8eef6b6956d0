/*
 * Fills one scroll row for a contract's first flight sequence: flight type icon, plane icon and
 * name, flight id, income, load range, turnaround, and a services grid with per-service tooltips
 * and optional load numbers. ShowContract stores the contract before calling
 * UpdateSignButtonState, which reads its tier number and the first flight id set just above the
 * call. After the call it stores the id, state and negotiation flag, which OnUpdateSignButton,
 * OnSign and OpenScheduleWindow reuse. Start wires schedule access to a holding glance button, or
 * to a click button when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DrateLix.Utilities;
using DrateLix.Structures;

namespace UI
{
    public class ContractFlightView : MonoBehaviour, IScrollItem
    {
        [SerializeField] Image m_flightType;
        [SerializeField] TMP_Text m_flightId;

        [SerializeField] Image m_planeIcon;

        [SerializeField] TMP_Text m_planeName;

        [SerializeField] private ServiceListGrid m_servicesGrid;
        [SerializeField] private GridGraphics m_servicesLoad;

        [SerializeField] private TMP_Text m_income;

        [SerializeField] private Button m_buttonSchedule;
        
        [SerializeField] private HoldingButton m_scheduleGlance;
        
        [SerializeField] private Button m_stateButton;
        [SerializeField] private ButtonTooltipDescription m_buttonHelp;

        [SerializeField] TMP_Text m_stateButtonTitle;

        [SerializeField] private TMP_Text m_load;
        [SerializeField] private TMP_Text m_turnAround;

        [SerializeField] private Image[]                   m_backgrounds;
        [SerializeField] private SpriteListObject          m_flightTypesIcons;
        /// <summary>
        /// Serialized as a MonoBehaviour and cast to IContractView in Awake; if the assigned
        /// component does not implement it, m_dayTime is null and the null-conditional call in
        /// ShowContract skips it.
        /// </summary>
        [SerializeField, ConfirmsInterface(typeof(IContractView))] private MonoBehaviour m_dayTimeView;
        [SerializeField] private AirlineVisualSettings     m_airlineVisuals;
        [SerializeField] private Color m_scheduledColor;
        [SerializeField] private Color m_notScheduledColor;
        [SerializeField] private Color m_outdatedColor;

        /// <summary>
        /// Holds only the tooltips that Awake added itself, so UpdateSignButtonState rewrites their
        /// titles but leaves tooltips that were already on a background untouched.
        /// </summary>
        private List<ToolTipDescription> m_bgDescriptions = new List<ToolTipDescription>();
    
        private string m_contractId;
        private Contract.State m_contractState;

        public Action<string> OnSigned;
        private IContractView m_dayTime;
        
        /// <summary>
        /// Flight id of the first sequence, used to look up whether the contract is scheduled and
        /// to focus the schedule window on that flight.
        /// </summary>
        private string m_firstFlightId;
        
        private bool m_negotiation;

        private Contract m_contract;

        /// <summary>
        /// The grid is set up with the same visible-service list that ShowContract walks, so grid
        /// slot i always matches service i there.
        /// </summary>
        void Awake()
        {
            m_dayTime = m_dayTimeView as IContractView;
            
            m_servicesGrid.Setup(ServicesManager.GetVisibleServicesList());
            m_stateButton.onClick.AddListener(OnSign);
            
            // -- Check for deleted tooltips
            foreach (Image image in m_backgrounds)
            {
                var tt = image.GetComponent<ToolTipDescription>();
                
                // Backgrounds that already carry a tooltip, or that do not take raycasts, are
                // skipped and never enter m_bgDescriptions.
                if (tt == null && image.raycastTarget)
                {
                    tt = image.gameObject.AddComponent<ToolTipDescription>();
                    m_bgDescriptions.Add(tt);
                }
            }
        }

        private void Start()
        {
            // The glance button wins: when both are assigned, the plain schedule button gets no
            // listener.
            if (m_scheduleGlance != null)
            {
                m_scheduleGlance.holdingEvent.AddListener(ShowSchedule);
            }
            else if (m_buttonSchedule != null)
            {
                m_buttonSchedule.onClick.AddListener(OpenScheduleWindow);
            }
        }

        /// <summary>
        /// Must be called before OnUpdateSignButton, because that method relies on the contract,
        /// state and negotiation flag stored here.
        /// </summary>
        public void ShowContract(Contract contract, Settings.AirlineSettings airlineSettings, Settings.AirplaneSettings airplaneSettings, ContractsManager cm, bool negotiation)
        {
            m_contract = contract;
            
            AirlineVisualSettings.Item visuals = 
                Array.Find(m_airlineVisuals.m_items, v => v.name == airlineSettings.name);
            
            m_flightType.sprite = m_flightTypesIcons.GetSpriteForName(contract.template.flightType);

            var airplaneSize = Settings.AirplaneTypeExtensions.GetAirplaneSize(airplaneSettings.airplaneType);
            var airplaneType = Settings.AirplaneTypeExtensions.GetAirplaneType(airplaneSettings.airplaneType);
            
            m_planeIcon.sprite = SpriteCache.GetSprite(airplaneSettings.iconName);
            m_planeName.text = LocalizationManager.GetLocalized(airplaneSettings.title);

            // Only the first flight sequence is shown; an empty sequence list makes this index
            // throw.
            var seq = contract.settings.flightSequences[0];
            
            m_flightId.text = seq.flightId;
            int turnAroundTime = contract.turnAroundTime;
            if (contract.negotiatedSettings != null)
                turnAroundTime = contract.negotiatedSettings.turnAroundTime;

            if (m_income != null)
            {
                // The approximate income is cast to float and formatted with zero decimals.
                m_income.text = ((float)contract.settings.approximateIncome).ConvertToMoneyFormat(0);
            }
            m_dayTime?.ShowContract(contract);
            
            DrateLix.Structures.Range loadRange;
            
            // PAX flights take the load range from the template's flight load; every other flight
            // type uses the cargo service's demand range.
            if (contract.template.flightType == "PAX")
            {
                loadRange = contract.template.flightLoad;
            }
            else
            {
                var cargoDemand = contract.template.services[CombinedServiceType.Cargo].demand;
                loadRange = cargoDemand;
            }

            // A real range prints as "min-max", for example 120 and 150 give "120-150"; equal
            // bounds such as 80 and 80 print just "80".
            if (loadRange.min != loadRange.max)
            {
                m_load.text = $"{loadRange.min}-{loadRange.max}";
            }
            else
            {
                m_load.text = $"{loadRange.min}";
            }

            m_firstFlightId = seq.flightId;

            // Indexed per service type below, each entry giving an availability flag and a
            // message; it must hold every visible service type.
            var servicesAvailability = cm.GetServiceAvailability(airplaneSettings.airplaneType);

            UpdateSignButtonState(negotiation, cm.GetAdditionalInfo(contract.contractId), contract.state);

            List<ServiceListGrid.ServiceState> states = new List<ServiceListGrid.ServiceState>();
            List<CombinedServiceType> services = ServicesManager.GetVisibleServicesList();

            // Stays null when no load grid is assigned. Otherwise it is sized to the grid, for
            // example 2 rows by 4 columns gives 8 cells. Each cell starts at -1 so cells not
            // written below keep that marker, and service index i writes cell i.
            int[] loadReq = null;

            if (m_servicesLoad != null)
            {
                loadReq = new int[m_servicesLoad.gridHeight * m_servicesLoad.gridWidth];
                for (int i = 0; i < loadReq.Length; i++)
                {
                    loadReq[i] = -1;
                }
            }

            for (int i = 0; i < services.Count; i++)
            {
                CombinedServiceType type = services[i];
                ContractServiceView.State state = ContractServiceView.State.NotNeeded;
                var serviceDemand = contract.template.services[type];
                
                // Optional is checked first, so a type listed as both optional and required shows
                // as optional. On a signed contract an optional service becomes Requested when the
                // negotiated settings desire it, which needs negotiatedSettings to be set.
                if (contract.template.optionalServices.Contains(type))
                {
                    if (contract.state == Contract.State.signed)
                    {
                        if (contract.negotiatedSettings.desiredServices.Contains(type))
                        {
                            state = ContractServiceView.State.Requested;
                        }
                        else
                        {
                            state = ContractServiceView.State.Optional;
                        }
                    }
                    else
                    {
                        state = ContractServiceView.State.Optional;
                    }
                }
                else if (contract.template.requiredServices.Contains(type))
                {
                    state = ContractServiceView.State.Required;
                }

                // Needed services flagged by NeedShowLoadValue get their average requested units
                // at the template's average load, rounded up: 12.3 becomes 13.
                if (loadReq != null && state != ContractServiceView.State.NotNeeded && ServicesManager.NeedShowLoadValue(type))
                {
                    // -- We know that demand must be the same for every flight in the contract
                    loadReq[i] = Mathf.CeilToInt(serviceDemand.GetAverageRequestedUnits(contract.template.flightLoad.average));
                }

                var (available, availabilityMsg) = servicesAvailability[type];
                ServiceListGrid.ServiceState displayState = ServiceListGrid.ServiceState.NotNeeded;

                var tooltip = new StringBuilder();
                tooltip.AppendLine(type.GetUIString());

                // NotNeeded stays NotNeeded whatever the availability. A requested optional
                // service that is unavailable falls back to OptionalAbsent, the same as a plain
                // optional one.
                switch (state)
                {
                    case ContractServiceView.State.NotNeeded:
                        tooltip.AppendLine(LocalizationManager.GetLocalized("SERVICE_NOT_REQUIRED"));
                        break;
                    case ContractServiceView.State.Required:
                        tooltip.AppendLine(LocalizationManager.GetLocalized("SERVICE_REQUIRED"));
                        displayState = available ? ServiceListGrid.ServiceState.Required : ServiceListGrid.ServiceState.RequiredAbsent;
                        break;
                    case ContractServiceView.State.Requested:
                        tooltip.AppendLine(LocalizationManager.GetLocalized("SERVICE_IS_OPTIONAL_AND_REQUESTED"));
                        displayState = available ? ServiceListGrid.ServiceState.OptionalRequested : ServiceListGrid.ServiceState.OptionalAbsent;
                        break;
                    case ContractServiceView.State.Optional:
                        tooltip.AppendLine(LocalizationManager.GetLocalized("SERVICE_IS_OPTIONAL"));
                        displayState = available ? ServiceListGrid.ServiceState.Optional : ServiceListGrid.ServiceState.OptionalAbsent;
                        break;
                }

                // The availability reason is added only for needed services, so unused services
                // never show a missing-service message.
                if (!available && state != ContractServiceView.State.NotNeeded)
                {
                    tooltip.AppendLine(availabilityMsg);
                }
                
                states.Add(displayState);

                // Descriptions are written only into existing slots; this loop never grows the
                // list.
                if (m_servicesGrid.input.descriptions.Count > i)
                {
                    m_servicesGrid.input.descriptions[i] = tooltip.ToString();
                }
            }
            
            m_servicesGrid.ShowStates(states);
            if (m_servicesLoad != null)
            {
                m_servicesLoad.SetData(loadReq);
            }

            // Stored after UpdateSignButtonState has run with the arguments passed to
            // ShowContract, and kept for OnUpdateSignButton, OnSign and OpenScheduleWindow.
            m_contractId = contract.contractId;
            m_contractState = contract.state;
            m_negotiation = negotiation;

            // Signed contracts show the single negotiated turnaround. Otherwise the first and last
            // template times form a range: 45 and 90 show ConvertMinutes(45) + " - " +
            // ConvertMinutes(90). A single entry shows the same value twice.
            if (contract.state == Contract.State.signed)
                m_turnAround.text = StringFormatHelper.ConvertMinutes(contract.negotiatedSettings.turnAroundTime);
            else
            {
                var turnAroundTimes = contract.template.turnAroundTimes;
                m_turnAround.text = StringFormatHelper.ConvertMinutes(turnAroundTimes[0]) + " - " + StringFormatHelper.ConvertMinutes(turnAroundTimes[^1]);
            }
        }

        /// <summary>
        /// In negotiation mode every handled state leaves the button clickable and only the enabled
        /// tooltip changes. Outside it, blocked or unsignable proposals disable the button and fill
        /// the disabled tooltip. States not listed leave the button as it was.
        /// </summary>
        void UpdateSignButtonState(bool negotiation, ContractsManager.AdditionalInfo info, Contract.State state)
        {
            if (negotiation)
            {
                switch (state)
                {
                    case Contract.State.tierBlocked:
                        m_stateButtonTitle.text = LocalizationManager.GetLocalized("PREVIEW_BUTTON_TEXT");
                        m_stateButton.interactable = true;

                        // Tier levels of 1 or less pick the airline-sign message; higher tiers
                        // pick the tier-sign message.
                        var (_, tier) = ContractsManager.GetEraAndTierLevel(m_contract.settings.tierNumber);
                        string onlyAfterTierAirlineSign = LocalizationManager.GetLocalized(tier <= 1 ? "ONLY_AFTER_AIRLINE_SIGN" : "ONLY_AFTER_TIER_SIGN");
                        
                        m_buttonHelp.enabledDescription = onlyAfterTierAirlineSign;
                        break;
                    case Contract.State.proposed:
                        if (!info.canBeSigned)
                        {
                            m_stateButtonTitle.text = LocalizationManager.GetLocalized("PREVIEW_BUTTON_TEXT");
                            m_stateButton.interactable = true;
                            m_buttonHelp.enabledDescription = info.reason;
                        }
                        else
                        {
                            m_stateButton.interactable = true;
                            m_stateButtonTitle.text = LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT");
                            m_buttonHelp.enabledDescription = string.Empty;
                        }
                        break;
                    case Contract.State.signed:
                        m_stateButton.interactable = true;
                        // A signed contract offers renegotiation unless its signable state carries
                        // the Outdated flag, in which case it offers breaking.
                        if (!info.signableState.HasFlag(ContractsManager.SignableState.Outdated))
                        {
                            m_stateButtonTitle.text = LocalizationManager.GetLocalized("RENEGOTIATE_BUTTON_TEXT");
                        }
                        else
                        {
                            m_stateButtonTitle.text = LocalizationManager.GetLocalized("BREAK_BUTTON_TEXT");
                        }
                        m_buttonHelp.enabledDescription = string.Empty;
                        break;
                }
            }
            else
            {
                switch (state)
                {
                    case Contract.State.tierBlocked:
                        m_stateButtonTitle.text = LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT");
                        m_stateButton.interactable = false;
                        var (_, tier) = ContractsManager.GetEraAndTierLevel(m_contract.settings.tierNumber);
                        string onlyAfterTierAirlineSign = LocalizationManager.GetLocalized(tier <= 1 ? "ONLY_AFTER_AIRLINE_SIGN" : "ONLY_AFTER_TIER_SIGN");
                        m_buttonHelp.disabledDescription = onlyAfterTierAirlineSign;
                        break;
                    case Contract.State.proposed:
                        if (!info.canBeSigned)
                        {
                            m_stateButtonTitle.text = LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT");
                            m_stateButton.interactable = false;
                            m_buttonHelp.disabledDescription = info.reason;
                        }
                        else
                        {
                            m_stateButton.interactable = info.canBeSigned;
                            m_stateButtonTitle.text = info.canBeSigned ? LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT") : LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
                            m_buttonHelp.disabledDescription = info.reason;
                            m_buttonHelp.enabledDescription = string.Empty;
                        }
                        break;
                    case Contract.State.signed:
                        m_stateButton.interactable = true;
                        m_stateButtonTitle.text = LocalizationManager.GetLocalized("BREAK_BUTTON_TEXT");
                        m_buttonHelp.disabledDescription = string.Empty;
                        m_buttonHelp.enabledDescription = string.Empty;
                        break;
                }
            }

            // Reads the sequence through the ContractsManager from DependencyResolver, not through
            // the one passed to ShowContract; a missing sequence counts as not scheduled.
            var firstFlight = DependencyResolver.Get<ContractsManager>(true).GetSequence(m_firstFlightId);
            bool isScheduled = firstFlight != null && firstFlight.state == ContractsManager.FlightSequence.State.scheduled;

            if (m_backgrounds != null)
            {
                // Outdated takes priority over scheduled; with neither, the row gets the
                // not-scheduled color and an empty background title.
                Color col = m_notScheduledColor;

                string bgtitle = string.Empty;
                
                if (info.signableState.HasFlag(ContractsManager.SignableState.Outdated))
                {
                    col = m_outdatedColor;
                    bgtitle = LocalizationManager.GetLocalized("OUTDATED_CONTRACT_STATE");
                }
                else if (isScheduled)
                {
                    col = m_scheduledColor;
                    bgtitle = LocalizationManager.GetLocalized("SCHEDULED_CONTRACT_STATE");
                }

                foreach (var tt in m_bgDescriptions)
                {
                    tt.title = bgtitle;
                }

                foreach (Image image in m_backgrounds)
                {
                    image.color = col;
                }
            }
        }

        /// <summary>
        /// Reuses the negotiation flag and state from the last ShowContract; before the first call
        /// these hold their default values and m_contract is null.
        /// </summary>
        public void OnUpdateSignButton(ContractsManager.AdditionalInfo info)
        {
            UpdateSignButtonState(m_negotiation, info, m_contractState);
        }

        /// <summary>
        /// Does nothing unless the contract is signed, then opens the schedule window focused on
        /// the first flight.
        /// </summary>
        private void OpenScheduleWindow()
        {
            if (m_contractState == Contract.State.signed)
            {
                DependencyResolver.Get<UIController>(true).windowManager.OpenWindow<ScheduleWindow>("ScheduleWindow").SetActiveFlight(m_firstFlightId);
            }
        }

        /// <summary>
        /// Returned by TemporaryMoveOnTop when the hold starts and handed back to MoveBack on
        /// release, so each release should follow a press.
        /// </summary>
        private WindowManager.MoveOnTopData moveWindowData;
        /// <summary>
        /// Holding brings the schedule window on top for a while; releasing moves it back and
        /// resets its allowed time.
        /// </summary>
        private void ShowSchedule(bool holding)
        {
            if (holding)
            {
                moveWindowData = DependencyResolver.Get<UIController>(true).windowManager.TemporaryMoveOnTop("ScheduleWindow");
            }
            else
            {
                DependencyResolver.Get<UIController>(true).windowManager.MoveBack("ScheduleWindow", moveWindowData).GetComponent<ScheduleWindow>().ResetAllowedTime();   
            }
        }
        
        /// <summary>
        /// The state button always routes here, whether it reads sign, preview, renegotiate or
        /// break; the subscriber decides what to do with the id, and with no subscriber nothing
        /// happens.
        /// </summary>
        private void OnSign()
        {
            OnSigned?.Invoke(m_contractId);
        }

        /// <summary>
        /// Required by IScrollItem; this row keeps nothing that needs releasing when hidden.
        /// </summary>
        public void WillBeHidden()
        {
            return;
        }
    }
}
