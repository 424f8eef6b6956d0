/*
 * Lets the player set the terms of one airline contract and then sign it, or, for a contract
 * already signed or scheduled, renegotiate or cancel it. ShowContract fills the widgets from the
 * contract, builds one toggle per flight sequence and one widget per service, restores earlier
 * slider positions and service choices through SavedNegotiation, and then runs UpdateEverything.
 * The turnaround and penalty sliders are coupled, so moving one shifts the other the opposite way
 * within indexes 0 to 8. Service toggles refresh both the sign-button state and the cost labels,
 * while slider moves refresh only the cost labels. The sign and cancel paths pass the contract id,
 * with NegotiatedSettings for sign and renegotiate, to the IDelegate given to SetDelegate, then
 * close the window.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Extensions;
using UnityEngine.UI;
using DrateLix.Utilities;
using DrateLix.Game;

namespace UI
{
    public class ContractNegotiationWindow : Window
    {
        /// <summary>
        /// One slider stop: val is the raw value the contract uses and name is the label the slider
        /// shows for that stop.
        /// </summary>
        public struct SliderDesc
        {
            public int     val;
            public string name;
        };

        [SerializeField] RectTransform m_windowBlock;

        [SerializeField] Image     m_airlineLogo;
        [SerializeField] TMP_Text  m_airlineName;
        [SerializeField] TMP_Text  m_airlineRating;
        [SerializeField] AirlineVisualSettings m_airlineVisuals;
        [SerializeField] TMP_Text  m_flightNumber;
        [SerializeField] TMP_Text  m_destination;
        [SerializeField] TMP_Text  m_airplaneModel;

        [SerializeField] DiscreteSlider    m_turnAroundSlide;
        [SerializeField] DiscreteSlider    m_penaltySlider;

        [SerializeField] GameObject    m_turnAroundWarning;

        [SerializeField] TMP_Text     m_signingCaption;
        [SerializeField] TMP_Text     m_signingBonus;

        [SerializeField] TMP_Text  m_handlingIncome;
        [SerializeField] TMP_Text  m_servicesIncome;
        [SerializeField] TMP_Text  m_totalHandling;

        [SerializeField] ServiceToggle m_servicePrefab;
        [SerializeField] RectTransform m_serviceCache;
        [SerializeField] RectTransform m_serviceContainer;

        [SerializeField] HoldingButton m_scheduleButton;

        [SerializeField] Button m_signButton;
        [SerializeField] ButtonTooltipDescription m_signDescription;

        [SerializeField] Button m_cancelButton;
        [SerializeField] TMP_Text m_signCaption;

        [SerializeField] Color GreenColor;
        [SerializeField] Color RedColor;

        [SerializeField] float m_warningHeight;

        [SerializeField] Toggle m_flightButtonPrefab;
        [SerializeField] ToggleGroup m_flightButtonGroup;
        [SerializeField] RectTransform m_flightButtonContainer;
        [SerializeField] TMP_Text m_timeCaption;
        [SerializeField] TimeRangeListView m_time;
        [SerializeField] Image m_airplaneIcon;

        [Header("Airplane Type/Size")]
        [SerializeField] private Image m_airplaneTypeImage = null;
        [SerializeField] private Image m_airplaneSizeImage = null;
        [SerializeField] private EnumFlagsSpriteListObject m_typesSprites;
        [SerializeField] private EnumFlagsSpriteListObject m_sizeSprites;

        /// <summary>
        /// Slider entries in slider order, so a slider position is also an index into these lists.
        /// ShowContract refills m_periods and m_penalties for each contract.
        /// </summary>
        List<SliderDesc>   m_periods     = new List<SliderDesc>();
        List<SliderDesc>   m_penalties   = new List<SliderDesc>();
        List<SliderDesc>   m_rewards     = new List<SliderDesc>();

        SavedNegotiation   m_savedNegotiation;
        SavedNegotiation   m_previousNegotiation;

        /// <summary>
        /// These hold slider indexes, not the underlying values; GetNegotiationSettings turns them
        /// into values through m_periods and m_penalties.
        /// </summary>
        int                m_turnAround;
        int                m_penalty;
        int                m_reward;

        /// <summary>
        /// Widgets for the services of the contract on show, keyed by service type; rebuilt by each
        /// ShowContract.
        /// </summary>
        Dictionary<CombinedServiceType, ServiceToggle> m_toggles = new Dictionary<CombinedServiceType, ServiceToggle>();

        public interface IDelegate
        {
            void Signed     (NegotiatedSettings settings, string contractId);
            void Renegotiated(NegotiatedSettings settings, string contractId);
            void Canceled   (string contractId);
        }

        /// <summary>
        /// A snapshot of slider indexes and enabled services that can be written back into the
        /// window with Apply or turned into NegotiatedSettings.
        /// </summary>
        public class SavedNegotiation
        {
            public int turnAround;
            public int reward;
            public int penalty;
            public List<CombinedServiceType> services = new List<CombinedServiceType>();

            /// <summary>
            /// Copies the current indexes and keeps only the services whose toggles are enabled.
            /// </summary>
            public SavedNegotiation(ContractNegotiationWindow window)
            {
                this.turnAround = window.m_turnAround;
                this.reward     = window.m_reward;
                this.penalty    = window.m_penalty;
                this.services.Clear();
                foreach (KeyValuePair<CombinedServiceType, ServiceToggle> pair in window.m_toggles)
                {
                    if (pair.Value.isEnabled)
                    {
                        this.services.Add(pair.Key);
                    }
                }
            }

            /// <summary>
            /// Maps the stored indexes to the values in the window's slider lists, so those lists
            /// must already be filled for the shown contract. The landing fee comes from the
            /// airplane type and is rounded to a whole number.
            /// </summary>
            public NegotiatedSettings GetNegotiationSettings(ContractNegotiationWindow w)
            {
                return new NegotiatedSettings(
                    w.m_periods[turnAround].val, 
                    w.m_penalties[penalty].val,
                    Mathf.RoundToInt(Settings.FlightSettings.GetLandingFee(w.m_airplaneType)),

                    services);
            }

            SavedNegotiation()
            {
            }

            /// <summary>
            /// A service ends up enabled only if its toggle is not locked and the snapshot lists
            /// it; locked toggles are always switched off here. Entries in services with no toggle
            /// are ignored.
            /// </summary>
            public void Apply(ContractNegotiationWindow window)
            {
                window.m_turnAround = turnAround;
                window.m_reward = reward;
                window.m_penalty = penalty;
                foreach (KeyValuePair<CombinedServiceType, ServiceToggle> pair in window.m_toggles)
                {
                    CombinedServiceType combined = pair.Key;
                    bool enabled = !pair.Value.isLocked;
                    enabled &= services.Contains(combined);

                    pair.Value.isEnabled = enabled;
                }
            }

            /// <summary>
            /// Builds settings from the window's current state without keeping the snapshot.
            /// </summary>
            public static NegotiatedSettings CreateNegotiationSettings(ContractNegotiationWindow w)
            {
                SavedNegotiation s = new SavedNegotiation(w);
                return s.GetNegotiationSettings(w);
            }

            /// <summary>
            /// Starting positions used before anything has been signed: index 4 on both coupled
            /// sliders and every enum value listed as a service, so each unlocked toggle starts
            /// enabled.
            /// </summary>
            static public SavedNegotiation CreateDefault()
            {
                SavedNegotiation sn = new SavedNegotiation();
                sn.turnAround = 4;
                sn.reward     = 6;
                sn.penalty    = 4;
                foreach (CombinedServiceType type in Enum.GetValues(typeof(CombinedServiceType)))
                {
                    sn.services.Add(type);
                }

                return sn;
            }

            /// <summary>
            /// Rebuilds indexes by finding the contract's negotiated values in its option arrays;
            /// Array.FindIndex gives -1 when no entry matches. reward is left at 0.
            /// </summary>
            static public SavedNegotiation PreviousNegotiation(Contract contract, ContractNegotiationWindow window)
            {
                SavedNegotiation sn = new SavedNegotiation()
                {
                    turnAround = Array.FindIndex(contract.turnAroundTimes, p => p == contract.negotiatedSettings.turnAroundTime),
                    penalty    = Array.FindIndex(contract.settings.basePenalties, p => p == contract.negotiatedSettings.basePenalty)
                };
                sn.services.AddRange(contract.negotiatedSettings.desiredServices);

                return sn;
            }
        }

        bool m_renegotiate;
        bool m_signLimitReached;
        Settings.AirplaneSettings.AirplaneType m_airplaneType;

        string m_contractId;
        Contract.Settings m_contractSettings;
        Settings.FlightTemplate m_template;

        AirlinesManager    m_airlinesManager    = null;
        FlightsDataManager m_flightDataManager  = null;
        OperationalManager m_operationalManager = null;
        ContractsManager   m_contractsManager   = null;

        /// <summary>
        /// Returned when the schedule window is raised and handed back when it is lowered, so a
        /// release must follow a press.
        /// </summary>
        WindowManager.MoveOnTopData m_moveOnTopData;

        /// <summary>
        /// Number of positions the coupled sliders are clamped to, giving indexes 0 to 8.
        /// </summary>
        const int          m_maxCounter = 9;

        ListItemCache<ServiceToggle> m_servicesCacheList;

        /// <summary>
        /// For each service type, whether it can be served for this airplane type and the reason
        /// shown when it cannot.
        /// </summary>
        Dictionary<CombinedServiceType, Tuple<bool, string>> m_availableServices;

        /// <summary>
        /// The amount shown under the signing caption: the signing bonus for a new contract or the
        /// renegotiation fee otherwise.
        /// </summary>
        float m_signing;

        float m_defaultWidth;
        float m_defaultHeight;
        float m_expandedHeight;
        float m_fee;

        IDelegate          m_delegate = null;

        /// <summary>
        /// Resolves the managers and caches the window block size; the expanded height adds room
        /// for the turnaround warning row.
        /// </summary>
        void Awake()
        {
            m_airlinesManager    = DependencyResolver.Get<AirlinesManager>(true);
            m_servicesCacheList  = new ListItemCache<ServiceToggle>(m_serviceCache, m_serviceContainer, m_servicePrefab);
            m_flightDataManager  = DependencyResolver.Get<FlightsDataManager>(true);
            m_operationalManager = DependencyResolver.Get<OperationalManager>(true);
            m_contractsManager   = DependencyResolver.Get<ContractsManager>(true);

            m_defaultWidth    = m_windowBlock.sizeDelta.x;
            m_defaultHeight   = m_windowBlock.sizeDelta.y;
            m_expandedHeight = m_defaultHeight + m_warningHeight;

            m_signButton  .onClick.AddListener(OnSign);
            m_cancelButton.onClick.AddListener(OnBreakContract);
            m_scheduleButton.holdingEvent.AddListener(ShowSchedule);
        }

        public void SetDelegate(IDelegate dlg)
        {
            m_delegate = dlg;
        }

        public void ShowContract(Contract contract, int maxNewScheduledContracts)
        {
            // Removes the flight buttons left from the contract shown before.
            m_flightButtonContainer.Clear();

            m_contractId    = contract.settings.id;
            m_contractSettings     = contract.settings;
            m_template      = contract.template;
            m_airplaneType = contract.airplaneType;

            var airplanesManager = DependencyResolver.Get<AirplanesManager>(true);

            var settings = airplanesManager.airplanesSettings[m_template.airplaneModel];
            m_airplaneIcon.sprite = SpriteCache.GetSprite(settings.iconName);
            m_airplaneTypeImage.sprite = m_typesSprites.GetSpriteForEnumValue((int)Settings.AirplaneTypeExtensions.GetAirplaneType(m_airplaneType));
            m_airplaneSizeImage.sprite = m_sizeSprites.GetSpriteForEnumValue((int)Settings.AirplaneTypeExtensions.GetAirplaneSize(m_airplaneType));

            {
                int sequenceNum = 0;
                foreach (var sequence in m_contractSettings.flightSequences)
                {
                    var buttonToggle = Instantiate(m_flightButtonPrefab, m_flightButtonContainer);
                    buttonToggle.GetComponentInChildren<TMP_Text>().text = sequence.flightId;
                    // Copies the loop counter so each button's handler keeps its own sequence
                    // number; capturing sequenceNum itself would make every handler see its final
                    // value.
                    var i = sequenceNum;
                    buttonToggle.onValueChanged.AddListener((x) => ShowFlightSequence(x, i));
                    buttonToggle.gameObject.SetActive(true);
                    buttonToggle.group = m_flightButtonGroup;
                    // The first sequence starts selected so the group always has one toggle on.
                    if (sequenceNum == 0)
                    {
                        buttonToggle.isOn = true;
                        buttonToggle.group = m_flightButtonGroup;
                    }
                    sequenceNum++;
                }
            }

            // Created once and reused for later contracts; OnSign replaces it with the terms last
            // signed, so new contracts open with those terms.
            if(m_savedNegotiation == null)
            {
                m_savedNegotiation = SavedNegotiation.CreateDefault();
            }
     
            // Fills the destination and time for sequence 0 to match the toggle turned on above.
            ShowFlightSequence(true, 0);

            
            m_signButton  .gameObject.SetActive(contract.state != Contract.State.tierBlocked);
            m_cancelButton.gameObject.SetActive(contract.state != Contract.State.tierBlocked);
            m_renegotiate        = contract.isSignedOrScheduled;
            m_fee = contract.renegotiationFee;
           
            m_airlineLogo.sprite  = AirlineVisualSettings.GetVisualsFor(m_airlineVisuals, m_contractSettings.companyName).Value.logoRegular;

            m_airlineName  .text      = m_contractSettings.companyName;
            m_airlineRating.text      = string.Format("{0:0.}%", m_airlinesManager.airlines[m_contractSettings.companyName].rating);
            m_flightNumber .text      = m_contractSettings.flightSequences.Count.ToString();
            m_airplaneModel.text      = settings.title;

            m_servicesCacheList.ClearTargetList();
            m_signing             = m_renegotiate ? contract.renegotiationFee : m_contractsManager.GetSignReward(contract);
            m_signingCaption.text = m_renegotiate ? LocalizationManager.GetLocalized("RENEGOTIATION_FEE_STRING") : LocalizationManager.GetLocalized("CONTRACT_SIGNING_BONUS_STRING");
            m_signingBonus  .color      = m_renegotiate ? RedColor : GreenColor;
            m_signingBonus  .text       = StringFormatHelper.ConvertToMoneyFormat(m_signing, 2);
            // Visible only when renegotiating; this call comes after the tier check above, so it
            // sets the final state.
            m_cancelButton.gameObject.SetActive(m_renegotiate);
            m_signCaption.text = m_renegotiate ? LocalizationManager.GetLocalized("CONTRACT_RESIGN_STRING") : LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT");
            // Only scheduled contracts count toward the limit. Example: three flight sequences
            // with maxNewScheduledContracts 2 gives 3 > 2, so the limit is reached.
            m_signLimitReached = !contract.settings.onDemand && contract.settings.flightSequences.Count > maxNewScheduledContracts;

            m_availableServices = new Dictionary<CombinedServiceType, Tuple<bool, string>>();
            foreach (CombinedServiceType combinedType in Enum.GetValues(typeof(CombinedServiceType)))
            {
                // Invalid is skipped, and availability is judged from the first individual service
                // within each combined type.
                if (combinedType != CombinedServiceType.Invalid)
                {
                    var service = ServicesManager.GetServicesFromCombined(combinedType)[0];

                    m_availableServices.Add(combinedType, ContractsManager.IsServiceAvailable(service, m_airplaneType));
                }
            }

            m_toggles.Clear();

            var serviceList = new List<Tuple< CombinedServiceType, bool>>();
            {
                // Required services are added first and optional ones after, and a type already in
                // the list is skipped, so a type listed as both stays required.
                foreach (var combined in contract.template.requiredServices)
                {
                    var item = serviceList.Find(a => a.Item1 == combined);
                    if (item == null) // if there is no such item it creates an item and adds it to list
                    {
                        serviceList.Add(Tuple.Create(combined, true));
                    }
                }
                foreach (var combined in contract.template.optionalServices)
                {
                    var item = serviceList.Find(a => a.Item1 == combined); 
                    if (item == null) // if there is no such item it creates an item and adds it to list
                    {
                        serviceList.Add(Tuple.Create(combined, false));
                    }
                }

                foreach (var item in serviceList)
                {
                    var (combined, required) = item;
                    // An entry equal to the enum's default value gets no widget.
                    if (combined != default(CombinedServiceType))
                    {
                        var widget = m_servicesCacheList.CreateListItem();
                        // Every toggle change reruns UpdateEverything, so the sign state and costs
                        // follow the chosen services.
                        widget.ShowService(combined, required, UpdateEverything);

                        m_toggles.Add(combined, widget);
                    }
                }


                //----------------------------------------------------------------------------------------------
                // Time Range, Turnaround, Penalties
                //----------------------------------------------------------------------------------------------

                if (contract.negotiatedSettings != null)
                {
                    // A contract with earlier terms reopens on those terms; otherwise the last
                    // signed or default terms are used.
                    m_previousNegotiation = SavedNegotiation.PreviousNegotiation(contract, this);
                }
                else
                {
                    m_previousNegotiation = m_savedNegotiation;
                }
                // Must run after the toggles exist, since it walks m_toggles, and before
                // InitSlider, which starts the sliders at the indexes it sets.
                m_previousNegotiation.Apply(this);

                FillSliderDescriptions(m_periods, contract.turnAroundTimes, AddPeriod);
                InitSlider(m_turnAroundSlide, m_periods, m_turnAround, ChangeTurnAround);
                FillSliderDescriptions(m_penalties, m_contractSettings.basePenalties, AddMoney);
                InitSlider(m_penaltySlider, m_penalties, m_penalty, ChangePenalty);

                UpdateEverything();
            }
        }

        /// <summary>
        /// Ignores the event of a toggle being switched off, so only the newly selected sequence is
        /// shown.
        /// </summary>
        void ShowFlightSequence(bool enable, int number)
        {
            if (!enable) return;

            if (number < 0 || number >= m_contractSettings.flightSequences.Count)
            {
                Debug.LogError($"Wrong flight number in negotiation window {number} total sequnces number is {m_contractSettings.flightSequences.Count}");
                return;
            }

            var sequence = m_contractSettings.flightSequences[number];
            {
                // Shows the destination as its full name with the short code in parentheses.
                m_destination.text = string.Format("{0} ({1})", sequence.destination, sequence.destinationShort);

                m_time.ShowPeriod(sequence.startTime);
            }
        }


        void UpdateEverything()
        {
            UpdateSigningAvailability();
            UpdateDynamicCostsLabels();
        }

        /// <summary>
        /// Checks run in priority order and the first failure sets the disabled tooltip: no
        /// compatible ramp and runway, a contract-level block, an enabled but unavailable service,
        /// a fee the player cannot pay when renegotiating, then the scheduled-contract limit when
        /// signing new. If all pass, the tooltip describes the sign action.
        /// </summary>
        void UpdateSigningAvailability()
        {
            var receieveAirplaneType = FlightDispatcherUtils.CanReceiveAirplaneType(m_airplaneType);
            if (!receieveAirplaneType.HasFlag(FlightDispatcherUtils.ReceiveResult.HasBoth))
            {

                m_signButton.interactable = false;
                m_signDescription.disabledDescription = LocalizationManager.GetLocalized("THERE_WERE_NO_COMPATIBLE_RAMPS_AND_OR_RUNWAY_FOUND_STRING");
            }
            else
            {
                bool servicesAvailable = true;

                var additionalInfo = m_contractsManager.GetAdditionalInfo(m_contractId);
                // Marks availability on every widget, but only enabled services can block signing.
                foreach(var i in m_toggles)
                {
                    var (available, reason) = m_availableServices[i.Key];
                    i.Value.SetAvailability(available, reason);

                    if(i.Value.isEnabled)
                    {
                        servicesAvailable &= available;
                    }
                }

                if(!additionalInfo.canBeSigned)
                {
                    m_signButton.interactable = false;
                    m_signDescription.disabledDescription = additionalInfo.reason;
                }
                else if(!servicesAvailable)
                {
                    m_signButton.interactable = false;
                    m_signDescription.disabledDescription = LocalizationManager.GetLocalized("NOT_ALL_SERVICES_ARE_AVAILABLE_STRING");

                }
                else if(m_renegotiate && !DrateLix.Utilities.DependencyResolver.Get<FinanceManager>(true).CanBuyItemWithCost(m_fee))
                {
                    m_signButton.interactable = false;
                    m_signDescription.disabledDescription = LocalizationManager.GetLocalized("NOT_ENOUGH_MONEY_TO_PAY_RENEGOTIATION_FEE_STRING") + StringFormatHelper.ConvertToMoneyFormat(m_fee, 2);
                }
                else if(!m_renegotiate && m_signLimitReached)
                {
                    m_signButton.interactable = false;
                    m_signDescription.disabledDescription = LocalizationManager.GetLocalized("SIGNING_CONTRACT_LIMIT_HAS_BEEN_REACHED_STRING");
                }
                else
                {
                    m_signButton.interactable = true;
                    m_signDescription.disabledDescription = m_renegotiate ? string.Format(LocalizationManager.GetLocalized("RENEGOTIATE_CONTRACT_FOR_STRING"), StringFormatHelper.ConvertToMoneyFormat(m_fee, 2)) :
                                                                          LocalizationManager.GetLocalized("SIGN_CONTRACT_STRING");
                }
            }
        }

        /// <summary>
        /// When renegotiating, a turnaround index above the previous one shows the warning and
        /// grows the window by m_warningHeight; going back to or below it hides the warning and
        /// restores the size. The activeSelf check keeps the resize from repeating.
        /// </summary>
        void UpdateDynamicCostsLabels()
        {
            if (m_renegotiate)
            {
                bool stricterTimeConstraint = m_previousNegotiation.turnAround < m_turnAround;
                bool warningActive          = m_turnAroundWarning.activeSelf;

                if (stricterTimeConstraint && !warningActive)
                {
                    m_turnAroundWarning.SetActive(true);
                    m_windowBlock.sizeDelta = new Vector2(m_defaultWidth, m_expandedHeight);
                }
                else if (!stricterTimeConstraint & warningActive)
                {
                    m_turnAroundWarning.SetActive(false);
                    m_windowBlock.sizeDelta = new Vector2(m_defaultWidth, m_defaultHeight);
                }
            }

            // Each enabled combined service is split into its individual services, and each adds
            // its average cost at the template's average demand for this airplane type.
            float servicesCost = 0.0f;
            foreach (var pair in m_toggles)
            {
                if (pair.Value.isEnabled && pair.Key != CombinedServiceType.Invalid)
                {
                    foreach (var type in ServicesManager.GetServicesFromCombined(pair.Key))
                    {
                        var serviceDemand = m_template.services[ServicesManager.GetCombined(type)];
                        servicesCost += ServicesManager.GetAverageServiceCostForFlight(serviceDemand, serviceDemand.demand.average, m_airplaneType);
                    }
                }
            }

            float landingCost = Settings.FlightSettings.GetLandingFee(m_airplaneType);
            m_handlingIncome.text = StringFormatHelper.ConvertToMoneyFormat(landingCost, 2);
            m_servicesIncome.text = StringFormatHelper.ConvertToMoneyFormat(servicesCost, 2);
            m_totalHandling .text = StringFormatHelper.ConvertToMoneyFormat(landingCost + servicesCost, 2);
        }

        /// <summary>
        /// Moving turnaround by diff moves the penalty slider by -diff. Example: turnaround 4 to 6
        /// gives diff 2, so penalty goes from 4 to 2.
        /// </summary>
        public void ChangeTurnAround(int pos)
        {  
            if (pos == m_turnAround) return;

            int diff = pos - m_turnAround;
            diff = UpdateSlider(m_penaltySlider, ref m_penalty, -diff); 
            m_turnAround = pos;
            UpdateDynamicCostsLabels();
        }

        /// <summary>
        /// Mirror of ChangeTurnAround: penalty 4 to 1 gives diff -3, so turnaround moves from 4 to
        /// 7.
        /// </summary>
        public void ChangePenalty(int pos)
        {
            int diff = pos - m_penalty;
            if (diff == 0) return;

            diff = UpdateSlider(m_turnAroundSlide, ref m_turnAround, -diff);
                      
            m_penalty = pos;
            UpdateDynamicCostsLabels();
        }


        /// <summary>
        /// Adds diff to counter, clamps it to 0 through m_maxCounter - 1 and moves the slider only
        /// if the value changed. Returns the part of diff that did not fit, signed. Example:
        /// counter 7 and diff 3 gives 10, clamped to 8 with remainder 2; counter 1 and diff -3
        /// gives 0 with remainder -2. The bounds come from m_maxCounter, not from the slider's list
        /// length.
        /// </summary>
        int UpdateSlider(DiscreteSlider slider, ref int counter, int diff)
        {
            int remainder = 0;
            int result    = counter;

            if(diff < 0 && counter + diff < 0)
            {
                remainder = counter + diff;
                result    = 0;
            }
            else if(diff > 0 && counter + diff > m_maxCounter - 1)
            {
                remainder = diff + counter - (m_maxCounter - 1);
                result    = m_maxCounter - 1;
            }
            else
            {
                result = counter + diff;
            }

            if(counter != result)
            {
                counter = result;
                slider.Move(counter);
            }

            return remainder;
        }

        /// <summary>
        /// Pressing raises the schedule window and keeps the returned data; releasing lowers it
        /// with that same data and resets its allowed time.
        /// </summary>
        void ShowSchedule(bool holding)
        {
            if (holding)
            {
                var data = DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.TemporaryMoveOnTop("ScheduleWindow");
                m_moveOnTopData = data;
            }
            else
            {
                DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.
                    MoveBack("ScheduleWindow", m_moveOnTopData).
                    GetComponent<ScheduleWindow>().ResetAllowedTime();
            }
        }

        /// <summary>
        /// A renegotiation first asks for confirmation showing the fee, and ConfirmedNegotiation
        /// finishes it. A new signing stores the chosen terms for later contracts and reports at
        /// once. Both paths need SetDelegate to have been called.
        /// </summary>
        void OnSign()
        {
            if(m_renegotiate)
            {
                var w = DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.OpenWindow<ContractConfirmationWindow>("ContractConfirmationWindow");
                w.gameObject.SetActive(true);
                w.Show(m_signing, ConfirmedNegotiation);
            }
            else
            {
                m_savedNegotiation = new SavedNegotiation(this);

                NegotiatedSettings ns = m_savedNegotiation.GetNegotiationSettings(this);
                m_delegate.Signed(ns, m_contractId);
                CloseWindow();
            }
        }

        /// <summary>
        /// Reports the current terms but does not store them as the saved negotiation.
        /// </summary>
        public void ConfirmedNegotiation()
        {
            NegotiatedSettings ns = SavedNegotiation.CreateNegotiationSettings(this);
            m_delegate.Renegotiated(ns, m_contractId);
            CloseWindow();
        }

        void OnBreakContract()
        {
            m_delegate.Canceled(m_contractId);
            CloseWindow();
        }

        /// <summary>
        /// Clears the list and adds one entry per array value through the given formatter, keeping
        /// array order so slider positions line up with the contract's arrays.
        /// </summary>
        void FillSliderDescriptions(List<SliderDesc> periods, int[] arr, Action<List<SliderDesc>, int> action)
        {
            periods.Clear();
            foreach (int n in arr)
            {
                action.Invoke(periods, n);
            }
        }

        /// <summary>
        /// Example: 500 gives the label "500$".
        /// </summary>
        void AddMoney(List<SliderDesc> periods, int n)
        {
            periods.Add(new SliderDesc()
            {
                val = n,
                name = $"{n}$"
            });
        }

        /// <summary>
        /// Treats n as minutes. Example: 90 gives hour 1 and min 30, so the localized format
        /// receives 1, 30 and 30.
        /// </summary>
        void AddPeriod(List<SliderDesc> periods, int n)
        {
            int hour = n / 60;
            int min  = n % 60;

            periods.Add(new SliderDesc()
            {
                val = n,
                name = string.Format(LocalizationManager.GetLocalized("CONTRACT_PERIOD_SLIDER_DESC_STRING"), hour, hour * min, min)
            });
        }

        /// <summary>
        /// The label callback reads from descs on each call, so refilling the list changes what the
        /// slider shows.
        /// </summary>
        void InitSlider(DiscreteSlider slider, List<SliderDesc> descs, int current, Action<int> onChange)
        {
            slider.Show(descs.Count, current, i => descs[i].name, onChange);
        }

        public override bool ShouldCloseWindow()
        {
            return true;
        }

        public override void WindowWillBeClosed()
        {
        }

        public override void WindowStatusChanged(bool isActive)
        {
        }
    }
}
