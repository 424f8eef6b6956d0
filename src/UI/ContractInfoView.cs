/*
 * Fills a contract detail row: airline logo, flight type, plane size and type icons with tooltips,
 * flight count, turnaround, cancellation markers, sign bonus, average income, penalty, the
 * day-time sub-view and a services grid. SetupState chooses a StateProperties entry from the
 * contract state, or entry 4 when the contract cannot be signed. It then adjusts the button for
 * negotiation or normal mode and stripes the background by row index. Sign raises OnSigned with
 * the stored contract id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DrateLix.Utilities;

namespace UI
{
    public class ContractInfoView : MonoBehaviour, IContractView
    {
        [SerializeField] private   Image                           m_background;

        [SerializeField] private   Image                           m_airlineIcon;

        [SerializeField] private   Image                           m_flightType;

        [SerializeField] private   TMP_Text                        m_status;
        [SerializeField] private   TMP_Text                        m_flightCount;

        [SerializeField] private   Image                           m_planeSize;
        [SerializeField] private   ToolTipDescription              m_planeSizeDescr;

        [SerializeField] private   Image                           m_planeType;
        [SerializeField] private   ToolTipDescription              m_planeTypeDescr;

        [SerializeField] private   TMP_Text                        m_turnAround;

        [SerializeField] private ServiceListGrid m_servicesGrid;

        [SerializeField] private   TMP_Text                        m_bonus;
        [SerializeField] private   TMP_Text                        m_income;
        [SerializeField] private   TMP_Text                        m_penalty;

        [SerializeField] private   Button                          m_stateButton;
        [SerializeField] private ButtonTooltipDescription m_buttonHelp;
        [SerializeField] private   TMP_Text                        m_stateButtonTitle;
        [SerializeField] private Image m_willBeCancelledIcon;
        [SerializeField] private Image m_willBeCancelledOverlay;

        [SerializeField] private EnumFlagsSpriteListObject m_airplaneSizes;
        [SerializeField] private EnumFlagsSpriteListObject m_airplaneTypes;
        [SerializeField] private SpriteListObject m_flightTypesIcons;
        
        /// <summary>
        /// Cast to IContractView in Awake; a component without that interface leaves m_dayTime
        /// null, and ShowContract then skips it.
        /// </summary>
        [SerializeField, ConfirmsInterface(typeof(IContractView))] private MonoBehaviour m_dayTimeView;
        [SerializeField] private AirlineVisualSettings                m_airlineVisuals;

        /// <summary>
        /// Indexed by the contract state's integer value, or by 4 when unsignable, so it needs at
        /// least five entries and one for every state value used.
        /// </summary>
        [SerializeField] private StateProperties[]         m_stateProps;

        private string m_contractId;

        public Action<string> OnSigned;
        private IContractView m_dayTime;

        void Awake()
        {
            m_dayTime = m_dayTimeView as IContractView;
            
            m_servicesGrid.Setup(ServicesManager.GetVisibleServicesList());
        }

        /// <summary>
        /// Availability comes in as a parameter, while the sign reward and additional info come
        /// from the ContractsManager resolved below.
        /// </summary>
        public void ShowContract(int index, Contract contract, float cancelFee, 
                                 Settings.AirlineSettings airlineSettings, 
                                 Settings.AirplaneSettings airplaneSettings,
                                 Func<CombinedServiceType, List<ServiceType>> getServiceList,
                                 Dictionary<CombinedServiceType, Tuple<bool, string>> servicesAvailability,
                                 bool negotiation)
        {
            // Array.Find returns the default item when no visual entry's name matches the airline
            // name.
            AirlineVisualSettings.Item visuals = 
                Array.Find(m_airlineVisuals.m_items, v => v.name == airlineSettings.name);

            m_airlineIcon.sprite  = visuals.contractWindowLogo;
            m_flightType.sprite   = m_flightTypesIcons.GetSpriteForName(contract.template.flightType);

            var airplaneSize = Settings.AirplaneTypeExtensions.GetAirplaneSize(airplaneSettings.airplaneType);
            var airplaneType = Settings.AirplaneTypeExtensions.GetAirplaneType(airplaneSettings.airplaneType);
            
            
            m_planeSize.sprite    = m_airplaneSizes.GetSpriteForEnumValue((int)airplaneSize);
            m_planeSizeDescr.title = Settings.AirplaneTypeExtensions.GetUIString(airplaneSize);
            
            m_planeType.sprite    = m_airplaneTypes.GetSpriteForEnumValue((int)airplaneType);
            m_planeTypeDescr.title = Settings.AirplaneTypeExtensions.GetUIString(airplaneType);

            m_flightCount.text = contract.settings.flightSequences.Count.ToString();
            // A negotiated turnaround overrides the contract's own: 60 with a negotiated 45 shows
            // 45.
            int turnAroundTime = contract.turnAroundTime;
            if (contract.negotiatedSettings != null)
                turnAroundTime = contract.negotiatedSettings.turnAroundTime;
            
            m_turnAround.text = StringFormatHelper.ConvertMinutes(turnAroundTime);
            
            // The icon and the overlay always share the contract's willBeCancelled flag.
            m_willBeCancelledIcon.enabled   = contract.willBeCancelled;
            m_willBeCancelledOverlay.enabled   = contract.willBeCancelled;
            
            var cm = DependencyResolver.Get<ContractsManager>(true);
            var signIncome = cm.GetSignReward(contract);
            // Bonus, income and penalty are all formatted with two decimals.
            m_bonus.text  = signIncome.ConvertToMoneyFormat(2);

            m_income.text = contract.averageHandlingReward.ConvertToMoneyFormat(2);
            
            m_penalty.text = cancelFee.ConvertToMoneyFormat(2);

            m_dayTime?.ShowContract(contract);

            var info = cm.GetAdditionalInfo(contract.contractId);
            
            SetupState(index, contract.state, info, negotiation);

            var flightLoad = contract.template.flightLoad.max;

            List<ServiceListGrid.ServiceState> states = new List<ServiceListGrid.ServiceState>();
            List<CombinedServiceType> services = ServicesManager.GetVisibleServicesList();

            for (int i = 0; i < services.Count; i++)
            {
                CombinedServiceType type = services[i];
                float cost = 0;
                ContractServiceView.State state = ContractServiceView.State.NotNeeded;
                var serviceDemand = contract.template.services[type];
                
                // Optional is checked before required, so a type in both lists shows as optional.
                if (contract.template.optionalServices.Contains(type))
                {
                    var serviceCost = ServicesManager.GetAverageServiceCostForFlight(serviceDemand, serviceDemand.demand.average, 
                                                                                    airplaneSettings.airplaneType);
                    if (ServicesManager.IsTwoDirectional(type))
                    {
                        cost += 2 * serviceCost;
                    }
                    else
                    {
                        cost += serviceCost;
                    }
                    state = ContractServiceView.State.Optional;
                }
                else if (contract.template.requiredServices.Contains(type))
                {
                    var serviceCost = ServicesManager.GetAverageServiceCostForFlight(serviceDemand, serviceDemand.demand.average, 
                                                                                    airplaneSettings.airplaneType);
                    if (ServicesManager.IsTwoDirectional(type))
                    {
                        cost += 2 * serviceCost;
                    }
                    else
                    {
                        cost += serviceCost;
                    }
                    state = ContractServiceView.State.Required;
                }

                var (available, availabilityMsg) = servicesAvailability[type];
                ServiceListGrid.ServiceState displayState = ServiceListGrid.ServiceState.NotNeeded;

                // Only Required and Optional are produced in this view; Requested never appears
                // here.
                switch (state)
                {
                    case ContractServiceView.State.Required:
                        displayState = available ? ServiceListGrid.ServiceState.Required : ServiceListGrid.ServiceState.RequiredAbsent;
                        break;
                    case ContractServiceView.State.Optional:
                        displayState = available ? ServiceListGrid.ServiceState.Optional : ServiceListGrid.ServiceState.OptionalAbsent;
                        break;
                }
                
                states.Add(displayState);
                
                // Written for every visible service with no count check, so the grid's description
                // list must be at least as long as the service list. Services that are not needed
                // still get their availability message.
                m_servicesGrid.input.descriptions[i] = availabilityMsg;
            }
            
            m_servicesGrid.ShowStates(states);

            m_contractId = contract.contractId;
        }

        /// <summary>
        /// Entries come straight from m_stateProps. For example, a state that casts to 1 uses entry
        /// 1, but when canBeSigned is false entry 4 is used whatever the state, including for
        /// signed contracts.
        /// </summary>
        void SetupState(int index, Contract.State state, ContractsManager.AdditionalInfo info, bool negotiation)
        {
            int stateIndex = (int)state;
            if (!info.canBeSigned)
            {
                stateIndex = 4;
            }
            
            var props = m_stateProps[stateIndex];
            
            // Both titles are localization keys, looked up and then upper-cased.
            m_status.text = LocalizationManager.GetLocalized(props.stateTitleString).ToUpper();
            m_status.color = props.stateColor;
            m_stateButton.image.color = props.buttonColor;
            m_stateButtonTitle.color = props.buttonTitleColor;
            m_stateButtonTitle.text = LocalizationManager.GetLocalized(props.buttonTitleString).ToUpper();


            // Negotiation mode makes proposed and signed contracts clickable and keeps the titles
            // from the state entry; other states keep their current interactable value.
            if (negotiation)
            {
                switch (state)
                {
                    case Contract.State.proposed:
                        m_stateButton.interactable = true;
                        break;
                    case Contract.State.signed:
                        m_stateButton.interactable = true;
                        break;
                }
            }
            else
            {
                // Outside negotiation a proposal's button follows canBeSigned, and its disabled
                // tooltip carries the reason. A signed contract always offers breaking. These
                // titles replace the upper-cased entry titles and are not upper-cased.
                switch (state)
                {
                    case Contract.State.proposed:
                        m_stateButton.interactable = info.canBeSigned;
                        m_stateButtonTitle.text = info.canBeSigned ? LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT") : LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
                        m_buttonHelp.disabledDescription = info.reason;
                        break;
                    case Contract.State.signed:
                        m_stateButton.interactable = true;
                        m_stateButtonTitle.text = LocalizationManager.GetLocalized("BREAK_BUTTON_TEXT");
                        m_buttonHelp.disabledDescription = string.Empty;
                        break;
                }
            }
            
            // Odd indexes take backgroundEven and even ones take backgroundOdd; index 0 gets
            // backgroundOdd.
            m_background.color = index % 2 == 1 ? props.backgroundEven : props.backgroundOdd;
        }

        /// <summary>
        /// OnSigned is invoked without a null check, so it needs a subscriber before Sign runs.
        /// </summary>
        public void Sign()
        {
            OnSigned.Invoke(m_contractId);
        }

        /// <summary>
        /// The one-argument IContractView overload does nothing in this view; the row is filled
        /// only through the longer ShowContract.
        /// </summary>
        public void ShowContract(Contract contract)
        {
        }

        /// <summary>
        /// Visuals for one contract state: button colors and title key, alternating background
        /// colors, and the status color and title key. Backgrounds default to white and gray unless
        /// set in the inspector.
        /// </summary>
        [Serializable]
        public class StateProperties
        {
            public Color buttonColor;
            public Color buttonTitleColor;
            public string buttonTitleString;
            public Color backgroundEven = Color.white;
            public Color backgroundOdd = Color.gray;
            public Color stateColor;
            public string stateTitleString;
        }
    }
}
