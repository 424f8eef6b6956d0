/*
 * Shows one airline's details in a panel or scroll-list row: logo, rating, tier, fleet, flight
 * statistics and, optionally, an expandable list of contract views. ShowAirline copies airline and
 * settings data into the widgets, stores the contract list, filter and filler callbacks, and
 * raises the NeedUpdateContracts flag. Update then does the heavier work once per request: it
 * rebuilds the contract views, refreshes the statistics and resizes the panel. The
 * available-flights toggle, UpdateContracts and ShowAirline only set State flags that Update
 * consumes and clears. Sign-state changes from ContractsManager reach the contract views through a
 * dictionary of callbacks keyed by contract id, which is rebuilt each time the views are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Extensions;
using DrateLix.Utilities;
using DrateLix.Commands;
using Settings;

namespace UI
{
    /// <summary>
    /// Works both as a standalone panel and as an item of a SmartSelectableScrollList;
    /// m_isScrollItem decides which. Scroll items never build contract views and never subscribe to
    /// sign updates.
    /// </summary>
    public class AirlineInfoView : MonoBehaviour, SmartSelectableScrollList<AirlineInfoView>.ISelectableItem, IScrollItem
    {
        /// <summary>
        /// Callbacks to the owner, keyed by the airline's name: one to open the editor, one to
        /// report that this row was selected.
        /// </summary>
        public interface IDelegate
        {
            void EditAirline(string airlineName);
            void SelectAirline(string airlineName);
        }

        /// <summary>
        /// Maps a contract id to the OnUpdateSignButton handler of the view showing that contract.
        /// It is cleared and refilled on every contract rebuild in Update, so it only covers views
        /// shown since then.
        /// </summary>
        private Dictionary<string, ContractsManager.SignInfoChangedDelegate> m_viewSignDelegate = new Dictionary<string, ContractsManager.SignInfoChangedDelegate>();

        [SerializeField]
        private Image m_icon;

        [SerializeField]
        private Image m_background;

        [SerializeField]
        private Sprite m_backgroundSelected;

        [SerializeField]
        private Sprite m_backgroundOriginal;

        [SerializeField]
        private Image[] m_iconBackground;

        [SerializeField]
        private TMP_Text m_name;

        [SerializeField]
        private TMP_Text m_description;

        [SerializeField]
        private TMP_Text m_type;

        [SerializeField]
        private TMP_Text m_year;

        [SerializeField]
        private TMP_Text m_tierNumber;

        [SerializeField]
        private TMP_Text m_tierName;

        [SerializeField]
        private Image m_ratingIcon;

        [SerializeField]
        private TMP_Text m_rating;

        [SerializeField]
        private Image m_ratingProgress;

        [SerializeField]
        private Toggle m_showAvailableFlights;

        [SerializeField]
        private TMP_Text m_buttonTitle;

        [SerializeField]
        private TMP_Text m_requestestedFlightsNumber;

        [SerializeField]
        private TMP_Text m_scheduledFlightsNumber;

        [SerializeField]
        private TMP_Text m_availableFlightsNumber;

        [SerializeField]
        private TMP_Text m_delayedFlightsNumber;

        [SerializeField]
        private TMP_Text m_servedFlightsNumber;

        [SerializeField]
        private Button m_detailsButton;

        [SerializeField]
        private Button m_nextTierButton;

        [SerializeField]
        private ButtonTooltipDescription m_nextDescription;

        [SerializeField]
        private Button m_backgroundButton;

        [SerializeField]
        private ContractFlightView m_contractPrefab;

        [SerializeField]
        private RectTransform m_flightsList;

        [SerializeField]
        private RectTransform m_flightsContainer;

        [SerializeField]
        private FleetItemView[] m_fleetViews;

        [SerializeField]
        private FleetItemView[] m_nextFleetViews;

        [SerializeField]
        private TMP_Text m_airlineDescription;

        [SerializeField]
        private GameObject m_noContractsCaption;

        [SerializeField]
        private GameObject m_nextTierObject;

        [SerializeField]
        private GameObject m_currentTierObject;

        [SerializeField]
        private TMP_Text m_flightsScheduled;

        [SerializeField]
        private TMP_Text m_earnedMoney;

        [SerializeField]
        private TMP_Text m_workingCost;

        [SerializeField]
        private TMP_Text m_nextCost;

        /// <summary>
        /// When set, contracts are shown without the toggle, and an empty filtered list shows
        /// m_noContractsCaption instead.
        /// </summary>
        [SerializeField]
        private bool m_alwaysShowContracts;

        [SerializeField]
        private bool m_isScrollItem;

        [SerializeField]
        private AirlineVisualSettings m_airlineVisualSettings;

        private AirlineInfoView.IDelegate m_delegate;
        private LayoutElement m_layout;
        private RectTransform m_rect;

        /// <summary>
        /// Panel height with no contracts expanded, read from the LayoutElement in Awake.
        /// </summary>
        private float m_defaultHeight;
        /// <summary>
        /// Holds only the flights list's top plus bottom padding; the per-contract height is added
        /// from the prefab's rect when computing the expanded size.
        /// </summary>
        private float m_defaultFlightHeight;
        private AirlineInfoView.State m_state;

        /// <summary>
        /// Callback that writes one contract's data into a view; supplied by ShowAirline's caller
        /// and invoked through ShowContract.
        /// </summary>
        private Action<ContractFlightView, Contract> m_contractFiller;
        /// <summary>
        /// Decides which contracts are listed and counted; called with each contract and this
        /// airline.
        /// </summary>
        private Func<Contract, Airline, bool> m_contractFilter;
        private Airline m_airline;
        private List<Contract> m_contracts;
        /// <summary>
        /// True only when Awake found a layout group on m_flightsList, because m_rect is assigned
        /// only in that branch. Resizing and the toggle listener depend on it.
        /// </summary>
        private bool canShowAvailableFlights => m_rect != null;
        private bool pushed;

        /// <summary>
        /// Number of contracts that belong to this airline and pass m_contractFilter; multiplied by
        /// the prefab height to size the expanded panel.
        /// </summary>
        private int m_contractsNumber;

        private UIController m_uiController;
        private CommandManager m_commandsManager;
        private AirplanesManager m_airplanesManager;
        private ContractsManager m_contractsManager;
        public Action<AirlineInfoView, int> itemClicked { get; set; }

        public int index { get; set; }

        /// <summary>
        /// Setting this also swaps the background sprite, so selection is visible without any other
        /// call.
        /// </summary>
        public bool selected
        {
            get { return pushed; }
            set
            {
                pushed = value;
                m_background.sprite = pushed ? m_backgroundSelected : m_backgroundOriginal;
            }
        }

        /// <summary>
        /// Bit flags combined in m_state. NeedUpdateContracts asks Update to refresh stats and
        /// size. ContractsShown additionally asks it to rebuild the contract views, and Update
        /// clears it after the rebuild.
        /// </summary>
        private enum State
        {
            None = 0,
            NeedUpdateContracts = 1 << 0,
            ContractsShown = 1 << 1
        }

        /// <summary>
        /// Caches layout data and services and wires the buttons. The default heights and the
        /// toggle listener are set up only when the flights list has a horizontal or vertical
        /// layout group.
        /// </summary>
        private void Awake()
        {
            m_layout = GetComponent<LayoutElement>();
            HorizontalOrVerticalLayoutGroup layoutGroup =
                m_flightsList.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (layoutGroup != null)
            {
                var padding = layoutGroup.padding;
                m_rect = transform as RectTransform;
                m_defaultHeight = m_layout.preferredHeight;
                m_defaultFlightHeight = padding.top + padding.bottom;
                m_showAvailableFlights.onValueChanged.AddListener(OnShowAvailableFlights);
            }

            m_uiController = DependencyResolver.Get<UIController>(true);
            m_commandsManager = DependencyResolver.Get<CommandManager>(true);
            m_airplanesManager = DependencyResolver.Get<AirplanesManager>(true);
            m_contractsManager = DependencyResolver.Get<ContractsManager>(true);

            m_detailsButton.onClick.AddListener(OnDetailClicked);
            m_nextTierButton.onClick.AddListener(OnShowConfirmationWindow);

            if (m_backgroundButton != null)
            {
                m_backgroundButton.onClick.AddListener(OnItemClicked);
            }
        }

        /// <summary>
        /// Only standalone panels listen for contract sign changes, since scroll items have no
        /// contract views to update.
        /// </summary>
        private void OnEnable()
        {
            if (!m_isScrollItem)
            {
                m_contractsManager.signDelegate += OnContractSignUpdated;
            }
        }

        /// <summary>
        /// Mirrors OnEnable so the ContractsManager event does not keep calling a disabled view.
        /// </summary>
        private void OnDisable()
        {
            if (!m_isScrollItem)
            {
                m_contractsManager.signDelegate -= OnContractSignUpdated;
            }
        }

        /// <summary>
        /// Opens the confirmation window, which receives OnNextTier as the action to run if the
        /// player confirms.
        /// </summary>
        private void OnShowConfirmationWindow()
        {
            TierConfirmationWindow tierConfirmationWindow = m_uiController.windowManager.OpenInternalWindow<TierConfirmationWindow>("TierConfirmationWindow");
            tierConfirmationWindow.ShowTier(m_airline, OnNextTier);
        }

        /// <summary>
        /// Requests the tier right after the current one, e.g. current tier 2 asks to unlock tier
        /// 3; CheckAndExecute decides whether the command actually runs.
        /// </summary>
        private void OnNextTier()
        {
            var unlockTierCommand = new AirlinesManager.UnlockTierCommand(
                    m_airline.name, m_airline.currentTierNumber + 1);
            m_commandsManager.CheckAndExecute(unlockTierCommand);
        }

        private void OnDetailClicked()
        {
            m_delegate?.EditAirline(m_airline.name);
        }

        /// <summary>
        /// Resizes the panel at once when the toggle changes. Turning it on sets both flags, so the
        /// next Update rebuilds the views. Example: default height 200, padding 10+10, prefab
        /// height 60 and 3 contracts give 200 + 20 + 180 = 400. Turning it off only clears
        /// ContractsShown and returns to the default height; existing views are left as they are.
        /// </summary>
        private void OnShowAvailableFlights(bool isOn)
        {
            var height = m_defaultHeight;
            if (isOn) {
                height = m_defaultHeight + m_defaultFlightHeight +
                    (m_contractPrefab.transform as RectTransform).rect.height * m_contractsNumber;

                EnumUtils.Set(ref m_state, State.NeedUpdateContracts);
                EnumUtils.Set(ref m_state, State.ContractsShown);
            } else {
                EnumUtils.Unset(ref m_state, State.ContractsShown);
            }
            var newSize = m_rect.sizeDelta;
            newSize.y = height;
            m_rect.sizeDelta = newSize;
            m_layout.preferredHeight = height;
        }

        /// <summary>
        /// Overload for list rows: stores the row index first so OnItemClicked can report it.
        /// </summary>
        public void ShowAirline(Airline airline, int index, Settings.AirlineSettings settings, List<Contract> contracts,
            IDelegate newDlg, Action<ContractFlightView, Contract> fillContractInfoView, Func<Contract, Airline, bool> filterContractInfoView)
        {
            this.index = index;
            ShowAirline(airline, settings, contracts, newDlg, fillContractInfoView, filterContractInfoView);
        }

        /// <summary>
        /// Fills all widgets that exist for this layout (optional fields are null-checked) and
        /// records the callbacks. The contract views themselves are built later by Update, because
        /// this method only raises flags.
        /// </summary>
        public void ShowAirline(Airline airline, Settings.AirlineSettings settings, List<Contract> contracts,
            IDelegate newDlg, Action<ContractFlightView, Contract> fillContractInfoView, Func<Contract, Airline, bool> filterContractInfoView)
        {
            m_airline = airline;
            m_contracts = contracts;
            if (m_year != null)
            {
                m_year.text = settings.establishedYear.ToString();
            }

            if (m_backgroundSelected != null)
            {
                m_background.sprite = pushed ? m_backgroundSelected : m_backgroundOriginal;
            }

            ShowFleet(m_fleetViews, airline.fleet);
            ShowFleet(m_nextFleetViews, airline.nextFleet);

            // The next-tier stats block appears only in the state described below.
            if (m_nextTierObject != null)
            {
                // Both Exists and TasksCompleted must be set, the next tier must have flights, and Shown
                // must be clear.
                var showNextStats = airline.nextTierState.HasFlag(Airline.NextTierState.Exists | Airline.NextTierState.TasksCompleted)
                    && airline.nextStats.tierFlights > 0
                    && !airline.nextTierState.HasFlag(Airline.NextTierState.Shown);
                m_nextTierObject.SetActive(showNextStats);
            }

            if (m_tierNumber != null)
            {
                // Tier 0 is shown as "-"; otherwise the number is shown as is.
                m_tierNumber.text = airline.currentTierNumber == 0 ? "-" : airline.currentTierNumber.ToString();
            }

            if (m_tierName != null)
            {
                // Localization keys are zero-based, so tier 1 reads "AirlineTier0" and tier 3
                // reads "AirlineTier2".
                m_tierName.text = airline.currentTierNumber == 0 ? "-" :LocalizationManager.GetLocalized($"AirlineTier{airline.currentTierNumber - 1}");
            }

            // Uses the airline's own availableContracts, not the contracts argument, to decide
            // whether the toggle can be used.
            var hasContracts = airline.availableContracts.Where(x => filterContractInfoView(x, airline)).Any();
            // Forcing the toggle off fires its listener when the value changes, which collapses
            // the panel back to the default height. It is guarded because the listener and m_rect
            // exist only when canShowAvailableFlights is true.
            if (canShowAvailableFlights && !hasContracts)
            {
                m_showAvailableFlights.isOn = false;
            }
            m_showAvailableFlights.interactable = hasContracts;
            

            m_contractFiller = fillContractInfoView;
            m_contractFilter = filterContractInfoView;
            m_delegate = newDlg;
            var visuals = AirlineVisualSettings.GetVisualsFor(m_airlineVisualSettings, airline.name);
            m_icon.sprite = visuals.Value.logo;
            for (var i = 0; i < m_iconBackground.Length; i++)
            {
                m_iconBackground[i].color = visuals.Value.contractBackground;
            }
            m_name.text = settings.name;

            if (m_description != null)
            {
                m_description.text = settings.description;
            }

            m_type.text = settings.airlineClass.GetUIString();

            // The label floors the rating while the bar uses the raw value: a rating of 73.6 shows
            // "73%" and fills 0.736 of the bar.
            m_rating.text = $"{Mathf.FloorToInt(airline.rating)}%";
            m_ratingProgress.fillAmount = airline.rating / 100f;

            // Counts with the same two filters Update uses, so the size computed by
            // OnShowAvailableFlights matches the list Update builds.
            var contractsWithChoosedFilters = contracts
                .Where(x => x.settings.companyName == airline.name)
                .Where(x => m_contractFilter(x, airline))
                .ToList();

            m_contractsNumber = contractsWithChoosedFilters.Count;

            Debug.LogWarning($"contracts === > {m_contractsNumber}");

            SetIfExists(m_workingCost, airline.currentStats.workflow.ToString());
            SetIfExists(m_nextCost, airline.nextStats.workflow.ToString());

            // Always requests a stats refresh. ContractsShown is added only for always-visible
            // lists; otherwise any previously set ContractsShown bit is left as it was.
            EnumUtils.Set(ref m_state, State.NeedUpdateContracts);
            
            if (m_alwaysShowContracts)
            {
                EnumUtils.Set(ref m_state, State.ContractsShown);
            }
        }

        /// <summary>
        /// Pairs views with fleet entries by position: views beyond the fleet's length are hidden,
        /// and entries beyond the number of views are not shown. The AirplanesManager is fetched
        /// again here if Awake has not cached it yet.
        /// </summary>
        private void ShowFleet(FleetItemView[] fleetViews, List<(string name, int count)> fleet) {
            if (fleetViews == null || fleetViews.Length == 0) {
                return;
            }

            if (m_airplanesManager == null) {
                m_airplanesManager = DependencyResolver.Get<AirplanesManager>(true);
            }
            var settings = m_airplanesManager.airplanesSettings;

            for (int i = 0; i < fleetViews.Length; i++) {
                var view = fleetViews[i];
                if (i >= fleet.Count) {
                    view.gameObject.SetActive(false);
                    continue;
                }

                view.gameObject.SetActive(true);
                var (name, count) = fleet[i];
                // The TryGetValue result is not checked; setting keeps whatever TryGetValue left
                // in it.
                settings.TryGetValue(name, out var setting);
                view.ShowModel(setting.iconName, count);
            }
        }

        /// <summary>
        /// Assumes infos runs parallel to contracts, with infos[i] describing contracts[i].
        /// Contracts without a registered view are skipped.
        /// </summary>
        private void OnContractSignUpdated(List<Contract> contracts, List<ContractsManager.AdditionalInfo> infos)
        {
            for (var i = 0; i < contracts.Count; i++)
            {
                var contract = contracts[i];
                // Looks up by contractId, while Update registers handlers under
                // contract.settings.id.
                if (m_viewSignDelegate.TryGetValue(contract.contractId, out var action))
                {
                    if (action != null)
                    {
                        action.Invoke(infos[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Per frame, refreshes the next-tier button and its disabled tooltip. It then performs any
        /// pending contract and stats update at most once per request, because NeedUpdateContracts
        /// is cleared as soon as it is seen.
        /// </summary>
        private void Update()
        {
            if (m_airline == null)
            {
                return;
            }

            m_nextTierButton.interactable = m_airline.canActivateNextTier;
            // The button is visible only when a next tier exists and has flights; whether it can
            // be pressed is decided separately by canActivateNextTier.
            m_nextTierButton.gameObject.SetActive(m_airline.nextTierState.HasFlag(Airline.NextTierState.Exists) && m_airline.nextStats.tierFlights > 0);

            // Builds one line per missing requirement, so the tooltip lists every reason the next
            // tier is still locked.
            if (m_nextDescription != null && !m_airline.canActivateNextTier)
            {
                var builder = new System.Text.StringBuilder();

                if ((m_airline.nextTierState & Airline.NextTierState.EnoughWorkflow) == 0) {
                    builder.AppendLine(LocalizationManager.GetLocalized("ResourceManagementWindow_SignButton_DisabledDescription"));
                }
                if ((m_airline.nextTierState & Airline.NextTierState.PreviousFlightsScheduled) == 0) {
                    builder.AppendLine(LocalizationManager.GetLocalized("NOT_ALL_FLIGHTS_ARE_SCHEDULED"));
                }
                if ((m_airline.nextTierState & Airline.NextTierState.TasksCompleted) == 0) {
                    builder.AppendLine(LocalizationManager.GetLocalized("NOT_ALL_TASKS_ARE_COMPLETED"));
                }
                if ((m_airline.nextTierState & Airline.NextTierState.HasFlights) == 0) {
                    builder.AppendLine(LocalizationManager.GetLocalized("TIER_DOESNT_HAVE_ACTIVE_CONTRACTS_YET"));
                }

                m_nextDescription.disabledDescription = builder.ToString();
            }

            if (m_state.HasFlag(State.NeedUpdateContracts))
            {
                EnumUtils.Unset(ref m_state, State.NeedUpdateContracts);

                // Stays at the default unless the contract list is rebuilt below, so a refresh
                // without ContractsShown collapses the panel.
                var height = m_defaultHeight;

                //flights
                if (!m_isScrollItem && m_state.HasFlag(State.ContractsShown))
                {
                    // Cleared up front so the rebuild runs only once per request; toggling or
                    // calling UpdateContracts sets it again.
                    EnumUtils.Unset(ref m_state, State.ContractsShown);

                    m_viewSignDelegate.Clear();
                    var i = 0;
                    var contractsWithChoosedFilters = m_contracts
                        .Where(x => x.settings.companyName == m_airline.name)
                        .Where(x => m_contractFilter(x, m_airline))
                        .ToList();

                    m_contractsNumber = contractsWithChoosedFilters.Count;

                    height = m_defaultHeight + m_defaultFlightHeight + (m_contractPrefab.transform as RectTransform).rect.height * m_contractsNumber;
                    // An empty always-visible list shows the caption instead of views. Clear is
                    // called on the container only when the caption object is assigned.
                    if (m_alwaysShowContracts && m_contractsNumber == 0)
                    {
                        if (m_noContractsCaption != null)
                        {
                            m_noContractsCaption?.gameObject.SetActive(true);

                            m_flightsContainer.Clear();
                        }
                    } else {
                        if (m_noContractsCaption != null)
                        {
                            m_noContractsCaption?.gameObject.SetActive(false);
                        }
                        //update current contracts
                        for (; i < m_flightsContainer.childCount; i++)
                        {
                            var child = m_flightsContainer.GetChild(i);
                            if (i >= contractsWithChoosedFilters.Count)
                            {
                                child.gameObject.SetActive(false);
                                continue;
                            }
                            child.gameObject.SetActive(true);
                            var contract = contractsWithChoosedFilters[i];
                            var contractView = child.GetComponent<ContractFlightView>();
                            ShowContract(contractView, contract);
                            // Dictionary.Add throws if two listed contracts share the same
                            // settings.id.
                            m_viewSignDelegate.Add(contract.settings.id, contractView.OnUpdateSignButton);
                        }
                        //add new contracts
                        for (; i < contractsWithChoosedFilters.Count; i++)
                        {
                            var contractView = Instantiate(m_contractPrefab, m_flightsContainer);
                            var contract = contractsWithChoosedFilters[i];
                            ShowContract(contractView, contract);
                            m_viewSignDelegate.Add(contract.settings.id, contractView.OnUpdateSignButton);
                        }
                    }
                }

                var flightsCanBeScheduled = m_airline.flightsCanBeScheduled;
                var earnedMoney = m_airline.earnedTotal + m_airline.earnedToday;

                SetIfExists(m_requestestedFlightsNumber, m_airline.availableContracts.Count.ToString());
                SetIfExists(m_scheduledFlightsNumber, $"{m_airline.flightsScheduled}/{flightsCanBeScheduled}");
                // Free slots are the schedulable flights minus signed contracts: 10 schedulable
                // and 7 signed shows "3".
                SetIfExists(m_availableFlightsNumber, $"{(flightsCanBeScheduled - m_airline.signedContracts)}");
                SetIfExists(m_servedFlightsNumber, $"{m_airline.flightsServed}/{m_airline.flightsAttempted}");
                SetIfExists(m_delayedFlightsNumber, $"{m_airline.flightsDelayed}/{m_airline.flightsAttempted}");
                SetIfExists(m_earnedMoney, StringFormatHelper.ConvertToMoneyFormat(earnedMoney, 0));

                // Resizing and the forced rebuilds run only when Awake set up m_rect. Both
                // rebuilds are forced so the new height and the child views take effect this frame
                // instead of on the next layout pass.
                if (canShowAvailableFlights)
                {
                    var newSize = m_rect.sizeDelta;
                    newSize.y = height;
                    m_rect.sizeDelta = newSize;
                    m_layout.preferredHeight = height;

                    LayoutRebuilder.ForceRebuildLayoutImmediate(m_layout.transform as RectTransform);
                    LayoutRebuilder.ForceRebuildLayoutImmediate(m_flightsContainer);
                }
            }
        }

        /// <summary>
        /// Called when the contract data changes: always refreshes stats. It also rebuilds the
        /// views when they are meant to be visible, either always or because the toggle is on.
        /// </summary>
        public void UpdateContracts()
        {
            EnumUtils.Set(ref m_state, State.NeedUpdateContracts);
            if (m_alwaysShowContracts || (canShowAvailableFlights && m_showAvailableFlights.isOn))
            {
                EnumUtils.Set(ref m_state, State.ContractsShown);
            }
        }
        /// <summary>
        /// Delegates to the callback from ShowAirline, which must have run first or
        /// m_contractFiller is still null.
        /// </summary>
        private void ShowContract(ContractFlightView contractView, Contract contract)
        {
            m_contractFiller.Invoke(contractView, contract);
        }

        /// <summary>
        /// Lets layouts omit any of the optional labels without extra checks at each call site.
        /// </summary>
        private void SetIfExists(TMP_Text label, string text)
        {
            if (label != null)
            {
                label.text = text;
            }
        }

        #region Implementation of IScrollItem

        /// <summary>
        /// Reports the click to the scroll list with this row's index first, then tells the
        /// delegate which airline was selected.
        /// </summary>
        public void OnItemClicked()
        {
            itemClicked?.Invoke(this, index);
            m_delegate?.SelectAirline(m_airline.name);
        }

        public void WillBeHidden()
        {
        }

        #endregion
    }
}
