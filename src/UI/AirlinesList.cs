/*
 * Drives a Unity panel that lists the signed airlines, the airlines newly on offer and the
 * contracts of the selected airline. Awake resolves the managers and builds three recycled scroll
 * lists, whose fill callbacks read from m_visibleAirlines, m_newAirlines and m_currentContracts.
 * Button handlers and observer callbacks change the private State struct and then call
 * UpdateState, which picks the airline, filters its contracts for the chosen tab, and refreshes
 * the list, the empty caption and the tab buttons. UpdateAirlines is the full refresh: it regroups
 * the airlines, defaults the selections, re-sorts through UpdateVisible, then runs UpdateState.
 * Signing, renegotiating and canceling go through CommandManager commands, each checked before it
 * is executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settings;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// Implements the observer and delegate interfaces so that the managers, the negotiation window
    /// and each airline row can call back into this panel. OnEnable relies on m_contractsManager
    /// being resolved first, which Unity's Awake-before-OnEnable order provides.
    /// </summary>
    public class AirlinesList: UnityEngine.MonoBehaviour, 
        ContractsManager.IContractsObserver,
        AirlinesManager.IObserver,
        ContractNegotiationWindow.IDelegate,
        AirlineInfoView.IDelegate
    {
        /// <summary>
        /// Searched by airline name in UpdateState for the logo shown in m_selectedAirlineIcon.
        /// </summary>
        [SerializeField] private AirlineVisualSettings m_airlineVisualSettings;
        [Header("Signed airlines")]
        [SerializeField] private Image m_selectedAirlineIcon;
        /// <summary>
        /// Rows of this list are filled from m_visibleAirlines, the sorted copy, so a row index is
        /// a position in the sorted order, not in m_airlines.
        /// </summary>
        [SerializeField] private ScrollRect m_airlineScroll;
        [SerializeField] private AirlineInfoView m_airlinePrefab;
        [Header("New airlines")]
        [SerializeField]private Button m_showNewAirlines;
        [SerializeField] private Button m_hideNewAirlines;
        [SerializeField] private ScrollRect m_newAirlineScroll;
        [SerializeField] private RectTransform m_newAirlinesList;
        [SerializeField] private AirlineInfoView m_newAirlinePrefab;
        /// <summary>
        /// Deactivated by UpdateVisible once the new-airline list is empty.
        /// </summary>
        [SerializeField]private GameObject m_newAirlinesObject;
        [Header("Contracts")]
        [SerializeField] private ScrollRect m_contractScroll;
        [SerializeField] private ContractFlightView m_contractPrefab;
        /// <summary>
        /// Each header gets m_sorter as its delegate in Awake, so a click re-sorts through the
        /// sorter and ends in UpdateVisible.
        /// </summary>
        [SerializeField] private SortButton[] m_airlineSortingViews;
        /// <summary>
        /// The three contract tab buttons. UpdateState disables the selected tab and moves it to
        /// the last sibling position.
        /// </summary>
        [SerializeField] private Button m_availableContractsButton;
        [SerializeField] private Button m_signedContractsButton;
        [SerializeField] private Button m_newContractsButton;
        /// <summary>
        /// Replaces the contract list whenever m_currentContracts is empty. Its text depends on the
        /// tab that is selected after any fallback.
        /// </summary>
        [SerializeField] private TMP_Text m_noContractsCaption;

        private ContractsManager m_contractsManager;
        private LockManager m_lockManager;
        private CommandManager m_commandManager;
        
        /// <summary>
        /// Row i shows m_currentContracts[i], so SetCount has to be called again after every
        /// reassignment of that list, as UpdateState does.
        /// </summary>
        private SmartScrollList<ContractFlightView> m_contractScrollHelper;
        private SmartSelectableScrollList<AirlineInfoView> m_airlineScrollHelper;
        private SmartSelectableScrollList<AirlineInfoView> m_newAirlineScrollHelper;
        private AirlinesManager m_airlinesManager;
        private UIController m_uiController;
        /// <summary>
        /// Rebuilt from the airlines manager by UpdateAirlinesLists. m_visibleAirlines is the
        /// sorter's output over m_airlines.
        /// </summary>
        private List<Airline> m_airlines = new List<Airline>();
        private List<Airline> m_newAirlines = new List<Airline>();
        private List<Airline> m_visibleAirlines = new List<Airline>();
        /// <summary>
        /// Replaced in Awake by the manager's own dictionary. Every lookup indexes it directly by
        /// airline name, so a name that is missing from it throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, AirlineSettings> m_airlinesSettings = new Dictionary<string, AirlineSettings>();
        private Dictionary<string, AirplaneSettings> m_airplanesSettings = new Dictionary<string, AirplaneSettings>();
        /// <summary>
        /// Its constructor callback is UpdateVisible, so any change of sort order rebuilds the
        /// signed-airline rows.
        /// </summary>
        private SortFilter<Airline, AirlinesSortFields> m_sorter;

        /// <summary>
        /// Selections are kept as airline names rather than list positions, so they survive
        /// re-sorting and list rebuilds. If the named airline has left its list, UpdateState's Find
        /// returns null and the panel shows no contracts.
        /// </summary>
        private State m_state;
        private List<Contract> m_currentContracts = new List<Contract>();
        private Dictionary<string, ContractsManager.SignInfoChangedDelegate> m_viewSignDelegate = new Dictionary<string, ContractsManager.SignInfoChangedDelegate>();

        /// <summary>
        /// Awake registers key selectors for Name, Rating, Flights, Type and Tier.
        /// </summary>
        [SortEnum]
        public enum AirlinesSortFields
        {
            Name,
            Rating,
            Flights,
            Type,
            Tier,
            Status,
            AirplaneSizes
        }

        /// <summary>
        /// Chooses which airline list UpdateState reads from. The code only ever tests for New, so
        /// None, the struct default, behaves like Signed.
        /// </summary>
        private enum SelectedAirlineType
        {
            None,
            Signed,
            New = 3
        }
        /// <summary>
        /// The contract tab. None is the default in a fresh State, and OnEnable replaces it with
        /// Available or New before the first UpdateState.
        /// </summary>
        private enum SelectedContractType
        {
            None,
            Signed,
            Available,
            New
        }
        /// <summary>
        /// Held by value in m_state and changed field by field; UpdateState reads it and may also
        /// rewrite selectedContractsType.
        /// </summary>
        private struct State
        {
            public string selectedAirline;
            public string selectedNewAirline;
            public SelectedContractType selectedContractsType;
            public SelectedAirlineType selectedAirlineType;
        }
        
        /// <summary>
        /// Resolves every dependency before the scroll lists and the sorter are built. The Type
        /// sorter's lambda reads m_airlinesSettings each time it compares, so it uses the manager's
        /// dictionary assigned here.
        /// </summary>
        private void Awake()
        {
            m_uiController = DependencyResolver.Get<UIController>();
            m_contractsManager = DependencyResolver.Get<ContractsManager>();
            m_lockManager = DependencyResolver.Get<LockManager>();
            m_airlinesManager = DependencyResolver.Get<AirlinesManager>();
            m_airlinesSettings = m_airlinesManager.airlinesSettings;
            m_airplanesSettings = DependencyResolver.Get<AirplanesManager>().airplanesSettings;
            m_commandManager = DependencyResolver.Get<CommandManager>();
            
            // Contract rows are filled by FillContractForScroll, which reads m_currentContracts.
            m_contractScrollHelper = new SmartScrollList<ContractFlightView>(
                m_contractScroll, 
                m_contractPrefab,
                FillContractForScroll);
            
            m_airlineScrollHelper = new SmartSelectableScrollList<AirlineInfoView>(
                m_airlineScroll, 
                m_airlinePrefab,
                FillAirlineScroll,
                false,false
                );
            
            // New-airline rows are not sorted: FillNewAirlineScroll indexes m_newAirlines
            // directly.
            m_newAirlineScrollHelper = new SmartSelectableScrollList<AirlineInfoView>(
                m_newAirlineScroll, 
                m_newAirlinePrefab,
                FillNewAirlineScroll,
                false, false
                );
            
            m_sorter = new SortFilter<Airline, AirlinesSortFields>(UpdateVisible);

            m_sorter.AddSorter<string>(AirlinesSortFields.Name, a => a.name);
            m_sorter.AddSorter<float>(AirlinesSortFields.Rating, a => a.rating);
            m_sorter.AddSorter<List<Contract>>(AirlinesSortFields.Flights, a => a.availableContracts);
            // Looks up the airline's settings during each comparison, so sorting by Type throws if
            // an airline has no settings entry.
            m_sorter.AddSorter<AirlineClass>(AirlinesSortFields.Type, a => m_airlinesSettings[a.name].airlineClass);
            m_sorter.AddSorter<int>(AirlinesSortFields.Tier, a => a.currentTierNumber);
            
            Array.ForEach(m_airlineSortingViews, x=>x.SetDelegate(m_sorter));

            m_showNewAirlines.onClick.AddListener(OnShowNewAirlines);
            m_hideNewAirlines.onClick.AddListener(OnHideNewAirlines);
            m_availableContractsButton.onClick.AddListener(OnShowAvailable);
            m_signedContractsButton.onClick.AddListener(OnShowSigned);
            m_newContractsButton.onClick.AddListener(OnShowNew);

        }

        /// <summary>
        /// Each tab handler only records the requested tab. UpdateState may switch between
        /// Available and Signed if the requested tab is empty.
        /// </summary>
        private void OnShowNew()
        {
            m_state.selectedContractsType = SelectedContractType.New;
            UpdateState();
        }

        private void OnShowSigned()
        {
            m_state.selectedContractsType = SelectedContractType.Signed;
            UpdateState();
        }

        private void OnShowAvailable()
        {
            m_state.selectedContractsType = SelectedContractType.Available;
            UpdateState();
        }

        /// <summary>
        /// Also selects the New tab, because UpdateState hides the Signed and Available buttons
        /// while new airlines are shown.
        /// </summary>
        private void OnShowNewAirlines()
        {
            m_state.selectedAirlineType = SelectedAirlineType.New;
            m_state.selectedContractsType = SelectedContractType.New;
            UpdateState();
        }
        /// <summary>
        /// Returns to the signed list on the Available tab, which UpdateState will move to Signed
        /// if the airline has no available contracts but some signed ones.
        /// </summary>
        private void OnHideNewAirlines()
        {
            m_state.selectedAirlineType = SelectedAirlineType.Signed;
            m_state.selectedContractsType = SelectedContractType.Available;
            UpdateState();
        }

        /// <summary>
        /// Subscribed to signDelegate in OnEnable. contracts and infos are parallel lists, so
        /// infos[i] describes contracts[i]. Only rows that currently exist are refreshed in place;
        /// other rows pick up new data when the scroll list fills them again.
        /// </summary>
        private void OnContractSignUpdated(List<Contract> contracts, List<ContractsManager.AdditionalInfo> infos)
        {
            for (int i = 0; i < contracts.Count; i++)
            {
                var contract = contracts[i];
                // The position in m_currentContracts is also the row index, because
                // FillContractForScroll fills row i from m_currentContracts[i].
                var index = m_currentContracts.FindIndex(x => x.settings.id == contract.contractId);
                                       
                if (index >= 0)
                {
                    var view = m_contractScrollHelper.GetItemForIndex(index);
                    if (view != null)
                    {
                        view.OnUpdateSignButton(infos[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the contract view from m_state. It first shows the airline list that matches
        /// the airline type and finds the selected airline by name in it. Then it filters contracts
        /// for the tab, hides or shows the empty caption, and finally sets the tab buttons.
        /// </summary>
        private void UpdateState()
        {
            var airline = default(Airline);
            
            if (m_state.selectedAirlineType == SelectedAirlineType.New)
            {
                airline          = m_newAirlines.Find(x => x.name == m_state.selectedNewAirline);
                m_airlineScroll.gameObject.SetActive(false);
                m_newAirlineScroll.gameObject.SetActive(true);
                m_showNewAirlines.interactable = false;
                m_hideNewAirlines.interactable = true;
            }
            else
            {
                airline = m_airlines.Find(x => x.name == m_state.selectedAirline);
                m_airlineScroll.gameObject.SetActive(true);
                m_newAirlineScroll.gameObject.SetActive(false);
                m_showNewAirlines.interactable = true;
                m_hideNewAirlines.interactable = false;
            }

            // No airline is selected, or the name is not in the active list: the contract list is
            // emptied and the empty caption is shown.
            if (airline == null)
            {
                m_currentContracts = new List<Contract>();
                m_selectedAirlineIcon.enabled = false;
            }
            else
            {
                switch (m_state.selectedContractsType)
                {
                    // Lists proposed contracts that the airline's current tier reaches and that
                    // are unlocked this year. Item2 is compared as the tier level: a contract at
                    // level 2 passes for an airline at tier 2 or 3 but not at tier 1.
                    case SelectedContractType.Available:
                        m_currentContracts = airline.availableContracts
                            .Where((contract) =>
                            {
                                int tierLvl = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
                                if (contract.state == Contract.State.proposed && airline.currentTierNumber >= tierLvl  &&
                                    contract.settings.IsUnlockedIn(TimeManager.CurrentYear))
                                {
                                    return true;
                                }

                                return false;
                            }).ToList();

                        // An empty Available tab falls back to the airline's signed signable
                        // contracts. The tab switches to Signed only if that finds some; otherwise
                        // it stays Available and the caption reads NO_AVAILABLE_CONTRACTS.
                        if (m_currentContracts.Count == 0)
                        {
                            // Signed contracts come from the manager's full list and are matched
                            // to the airline by companyName, not taken from the airline's own
                            // availableContracts.
                            m_currentContracts = m_contractsManager.contracts
                                .Where(contract =>
                                {
                                    int tierLvl = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
                                    if (contract.state == Contract.State.signed 
                                        && contract.settings.scheduleType == ScheduleType.Signable &&
                                        airline.currentTierNumber >= tierLvl && airline.name == contract.settings.companyName )
                                    {
                                        return true;
                                    }

                                    return false;
                                }).ToList();

                            if (m_currentContracts.Count > 0)
                            {
                                m_state.selectedContractsType = SelectedContractType.Signed;
                            }
                        }
                        break;
                    
                    // Mirrors the Available case: signed signable contracts first, and only if
                    // there are none, the proposed ones, with the tab switched to Available when
                    // that fallback finds any.
                    case SelectedContractType.Signed:
                        m_currentContracts = m_contractsManager.contracts
                            .Where((contract) =>
                            {
                                int tierLvl = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
                                if (contract.state == Contract.State.signed && 
                                    contract.settings.scheduleType == ScheduleType.Signable && 
                                    airline.currentTierNumber >= tierLvl &&
                                    airline.name == contract.settings.companyName )
                                {
                                    return true;
                                }

                                return false;
                            }).ToList();

                        if (m_currentContracts.Count == 0)
                        {
                            m_currentContracts = airline.availableContracts
                                .Where((contract) =>
                                {
                                    int tierLvl = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
                                    if (contract.state == Contract.State.proposed && airline.currentTierNumber >= tierLvl &&
                                        contract.settings.IsUnlockedIn(TimeManager.CurrentYear))
                                    {
                                        return true;
                                    }

                                    return false;
                                }).ToList();
                            
                            if (m_currentContracts.Count > 0)
                            {
                                m_state.selectedContractsType = SelectedContractType.Available;
                            }
                        }
                        break;
                    
                    // Unlike the two other tabs, New has no fallback, so an empty result shows the
                    // NO_NEW_CONTRACTS caption.
                    case SelectedContractType.New:
                        m_currentContracts = m_contractsManager.contracts
                            .Where((contract) =>
                            {
                                int tierLvl = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
                                // Upcoming contracts must match the airline's next tier exactly,
                                // not any tier up to it. They are still in the tierBlocked state, so
                                // they are not yet on offer.
                                if (contract.settings.scheduleType == ScheduleType.Signable && contract.state == Contract.State.tierBlocked &&
                                    airline.nextTierNumber == tierLvl && airline.name == contract.settings.companyName 
                                    && m_contractsManager.IsUnlockedIn(contract.settings, TimeManager.CurrentYear))
                                {
                                    return true;
                                }

                                return false;
                            }).ToList();
                        break;
                }
                
                // The icon is set only on this branch, where an airline was found.
                var visuals = AirlineVisualSettings.GetVisualsFor(m_airlineVisualSettings, airline.name);
                m_selectedAirlineIcon.enabled = true;
                m_selectedAirlineIcon.sprite = visuals.Value.logo;
            }
            
            // The caption key is chosen from the tab as it stands after any fallback above, so it
            // names the tab that was actually searched last.
            if (m_currentContracts.Count==0)
            {
                var localizationKey = string.Empty;
                switch (m_state.selectedContractsType)
                {
                    case SelectedContractType.Signed:
                        localizationKey = "NO_SIGNED_CONTRACTS";
                    break;
                    
                    case SelectedContractType.Available:
                        localizationKey = "NO_AVAILABLE_CONTRACTS";
                    break;
                    case SelectedContractType.New:
                        localizationKey = "NO_NEW_CONTRACTS";
                        break;
                }

                m_noContractsCaption.text = LocalizationManager.GetLocalized(localizationKey);
                m_noContractsCaption.gameObject.SetActive(true);
            }
            else
            {
                m_noContractsCaption.gameObject.SetActive(false);
            }

            // SetCount first and then UpdateVisibleItems, so that rows are refilled against the
            // new list length.
            m_contractScrollHelper.SetCount(m_currentContracts.Count);
            m_contractScrollHelper.UpdateVisibleItems();
            
            // The selected tab is moved to the last sibling, which Unity UI draws on top; the
            // other tabs go to index 0. With three children, the selected tab ends up at index 2.
            var lastSiblingIndex = m_availableContractsButton.transform.parent.childCount - 1;
            var type = m_state.selectedContractsType;
            
            // For a new airline only the New tab stays visible.
            var allowContracts = !(m_state.selectedAirlineType == SelectedAirlineType.New);
            m_signedContractsButton.gameObject.SetActive(allowContracts);
            m_availableContractsButton.gameObject.SetActive(allowContracts);
            
            m_signedContractsButton.interactable = !(type == SelectedContractType.Signed);
            m_signedContractsButton.transform.SetSiblingIndex(type==SelectedContractType.Signed ? lastSiblingIndex : 0);
            
            m_availableContractsButton.interactable = !(type==SelectedContractType.Available);
            m_availableContractsButton.transform.SetSiblingIndex(type==SelectedContractType.Available ? lastSiblingIndex : 0);

            m_newContractsButton.interactable = !(type == SelectedContractType.New);
            m_newContractsButton.transform.SetSiblingIndex(type == SelectedContractType.New? lastSiblingIndex : 0);
        }
        
        /// <summary>
        /// Applies the current sort to m_airlines and refills the signed rows, then updates the
        /// new-airline side. When SetCount reports true and there are new airlines, the new-airline
        /// selection is reset to the first entry.
        /// </summary>
        private void UpdateVisible()
        {
            m_visibleAirlines = m_sorter.Apply(m_airlines);
            var updateUI = m_airlineScrollHelper.SetCount(m_visibleAirlines.Count);
            m_airlineScrollHelper.UpdateVisibleItems();

            if (updateUI && m_newAirlines.Count > 0)
            {
                m_state.selectedNewAirline = m_newAirlines[0].name;
            }
            
            // With no new airlines, the toggle and its panel are turned off. If the new list was
            // the one on screen, the view falls back to Signed and UpdateState runs at once;
            // UpdateAirlines calls it again afterwards.
            if (m_newAirlines.Count == 0)
            {
                m_showNewAirlines.interactable = false;
                if (m_newAirlinesObject.activeInHierarchy)
                {
                    m_newAirlinesObject.SetActive(false);
                }
                if (m_state.selectedAirlineType == SelectedAirlineType.New)
                {
                    m_state.selectedAirlineType = SelectedAirlineType.Signed;
                    UpdateState();
                }
                
            }
            else
            {
                m_showNewAirlines.interactable = true;
            }
            
            m_newAirlineScrollHelper.SetCount(m_newAirlines.Count);
            m_newAirlineScrollHelper.UpdateVisibleItems();
        }
        
        /// <summary>
        /// Both row fillers pass this panel as the row's delegate, together with FillContract and
        /// FilterContract. This lets each airline row render and filter its contracts with the same
        /// rules as the main list.
        /// </summary>
        private void FillNewAirlineScroll(int index, AirlineInfoView view)
        {
            var airline = m_newAirlines[index];
            view.ShowAirline(airline, index, m_airlinesSettings[airline.name], m_contractsManager.contracts, this, FillContract, FilterContract);
        }
        
        private void FillAirlineScroll(int index, AirlineInfoView view)
        {
            var airline = m_visibleAirlines[index];
            view.ShowAirline(airline, index, m_airlinesSettings[airline.name], m_contractsManager.contracts, this, FillContract, FilterContract);
        }

        /// <summary>
        /// Same rule as the Available tab, except that the unlock year is checked through the
        /// manager's IsUnlockedIn. Example: a contract at tier level 3 fails for an airline at tier
        /// 2 even when it is proposed.
        /// </summary>
        private bool FilterContract(Contract contract, Airline airline)
        {
            var tierLvl = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
            if (contract.state == Contract.State.proposed && airline.currentTierNumber >= tierLvl &&
                m_contractsManager.IsUnlockedIn(contract.settings, TimeManager.CurrentYear))
            {
                return true;
            }

            return false;
        }
        
        private void FillContractForScroll(int index, ContractFlightView view)
        {
            var contract = m_currentContracts[index];
            FillContract(view, contract);
        }

        /// <summary>
        /// Looks up the airline and airplane settings by name; either lookup throws if the name is
        /// missing. Whether negotiation is unlocked is read at fill time, so a lock change appears
        /// only after the row is filled again. OnSigned is assigned with =, so a recycled row drops
        /// the handler it had before.
        /// </summary>
        private void FillContract(ContractFlightView view, Contract contract)
        {
            var airplaneModel = contract.template.airplaneModel;
            var airline = contract.settings.companyName;
            var sequence = m_contractsManager.m_sequences[contract.settings.flightSequences[0].flightId];

            bool canNegotiate = m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "ContractNegotiation");
            view.ShowContract(contract, m_airlinesSettings[airline], 
                m_airplanesSettings[airplaneModel],  m_contractsManager, canNegotiate);
            view.OnSigned=OnStartNegotiations;
        }
        
        /// <summary>
        /// Opens the negotiation window when the contract is not marked Outdated and the
        /// negotiation feature is unlocked. The window gets this panel as its delegate and the
        /// remaining slot count, for example maxNotScheduled 5 minus notScheduledNumber 3 gives 2.
        /// Otherwise the same button acts at once: it signs with the default negotiation if the
        /// contract is not signed, and cancels it if it is.
        /// </summary>
        private void OnStartNegotiations(string contractId)
        {
            var contract = m_contractsManager.FindContractById(contractId);
            int sequencesRemain = m_contractsManager.maxNotScheduled - m_contractsManager.notScheduledNumber;
            var state =  m_contractsManager.GetAdditionalInfo(contract);
            if (!state.signableState.HasFlag(ContractsManager.SignableState.Outdated) && m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "ContractNegotiation"))
            {
                var window = DependencyResolver.Get<UIController>()
                    .windowManager.OpenInternalWindow<ContractNegotiationWindow>("NegotiationWindow");
                window.SetDelegate(this);
                window.ShowContract(contract, sequencesRemain);
            }
            else
            {
                var defaultSettings = contract.GetDefaultNegotiation();
                
                if (contract.state != Contract.State.signed)
                {
                    Signed(defaultSettings, contractId);
                }
                else
                {
                    Canceled(contractId);
                }
            }
        }
        
        /// <summary>
        /// Registers for manager callbacks and sign updates, then rebuilds the airline lists before
        /// choosing the start state. With no signed airlines the panel opens on the new list and
        /// its New tab; otherwise an unset tab becomes Available.
        /// </summary>
        private void OnEnable()
        {
            ObserversManager<ContractsManager.IContractsObserver>.Add(this);
            ObserversManager<AirlinesManager.IObserver>.Add(this);
            m_contractsManager.signDelegate += OnContractSignUpdated;
            UpdateAirlinesLists();

            if (m_state.selectedAirlineType != SelectedAirlineType.New && m_airlines.Count == 0)
            {
                m_state.selectedAirlineType = SelectedAirlineType.New;
                m_state.selectedContractsType = SelectedContractType.New;
            }
            else if (m_state.selectedContractsType == SelectedContractType.None)
            {
                m_state.selectedContractsType = SelectedContractType.Available;
            }
            // The lists were rebuilt above, before the signed list was checked, and UpdateAirlines
            // is told not to rebuild them again.
            UpdateAirlines(false);
        }

        private void OnDestroy()
        {
        }

        /// <summary>
        /// Unregisters everything that OnEnable registered, so a hidden panel receives no manager
        /// callbacks.
        /// </summary>
        private void OnDisable()
        {
            ObserversManager<ContractsManager.IContractsObserver>.Remove(this);
            ObserversManager<AirlinesManager.IObserver>.Remove(this);
            DependencyResolver.Get<LockManager>().RemoveLockerListener(LockerUpdated);
            m_contractsManager.signDelegate -= OnContractSignUpdated;

        }

        /// <summary>
        /// Lock changes trigger a full rebuild of both airline lists and the contracts.
        /// </summary>
        private void LockerUpdated(string lockerName, bool unlocked)
        {
            UpdateAirlines();
        }

        /// <summary>
        /// Regroups the manager's airlines in its dictionary's enumeration order, which is also the
        /// order that the new list and the first-selection defaults use.
        /// </summary>
        private void UpdateAirlinesLists()
        {
            m_airlines.Clear();
            m_newAirlines.Clear();
            
            // An airline with a tier above 0 counts as signed. One still at tier 0 is offered as
            // new only when its next tier has the Exists flag, and any other airline is left
            // out of both lists.
            foreach(var city in m_airlinesManager.airlines.Values)
            {
                if (city.currentTierNumber > 0)
                {
                    m_airlines.Add(city);
                }
                else if (city.nextTierState.HasFlag(Airline.NextTierState.Exists))
                {
                    m_newAirlines.Add(city);
                }
            }
        }
        
        /// <summary>
        /// Pass false only when the lists were just rebuilt. A selection is defaulted to the first
        /// airline only when it is empty, so a stale name is kept and UpdateState then shows no
        /// contracts for it.
        /// </summary>
        public void UpdateAirlines(bool updateAirlinesList = true)
        {
            if (updateAirlinesList)
            {
                UpdateAirlinesLists();
            }
            
            if (string.IsNullOrEmpty(m_state.selectedNewAirline) && m_newAirlines.Count>0)
            {
                m_state.selectedNewAirline = m_newAirlines[0].name;
            }
            
            if (string.IsNullOrEmpty(m_state.selectedAirline) && m_airlines.Count>0)
            {
                m_state.selectedAirline = m_airlines[0].name;
            }

            UpdateVisible();
            UpdateState();
        }

        public void PlayerBalanceChanged(float newBalance)
        {
        }

        /// <summary>
        /// A full rebuild, unlike FlightScheduled and ContractSigned below, which only re-filter
        /// the selected airline's contracts through UpdateState.
        /// </summary>
        public void PlayerRatingChanged(float newRating)
        {
            UpdateAirlines();
        }

        public void NewPaymentOrIncome(float value, string category)
        {
        }

        /// <summary>
        /// Canceling can change tiers and lists, so both airline lists are rebuilt, not only the
        /// contracts.
        /// </summary>
        public void ContractCanceled(string flightId, string airline)
        {
            UpdateAirlines();
        }

        public void FlightUnscheduled(string flightId, string airline, bool wasScheduled)
        {
        }

        public void FlightScheduled(string flightId, string airline)
        {
            UpdateState();
        }

        public void ContractSigned(string flightId, string airline)
        {
            UpdateState();
        }

        public void FlightChanged(string flightId)
        {
        }

        public void FlightAttempted(string flightId, int attemptsLeft)
        {
        }

        /// <summary>
        /// Looks the name up among the visible signed airlines first, then among the new ones. A
        /// name found in neither leaves airline null, and the settings lookup then throws a
        /// NullReferenceException.
        /// </summary>
        public void EditAirline(string airlineName)
        {
            var window = m_uiController.windowManager.OpenInternalWindow<AirlineWindow>("AirlineWindow");
            var airline = m_visibleAirlines.Find(x => x.name == airlineName) ?? m_newAirlines.Find(x => x.name == airlineName);
            var airlineSettings = m_airlinesSettings[airline.name];
            // Opening the details marks the airline's next tier as shown. The name is looked up
            // among the visible, sorted signed airlines, then among the new ones.
            airline.nextTierState |= Airline.NextTierState.Shown;
            window.ShowAirline(airline);
        }

        /// <summary>
        /// Stores the name in the selection slot of the list currently shown, so each list keeps
        /// its own selected airline.
        /// </summary>
        public void SelectAirline(string airline)
        {
            if (m_state.selectedAirlineType == SelectedAirlineType.New)
            {
                m_state.selectedNewAirline = airline;
            }
            else
            {
                m_state.selectedAirline = airline;
            }
            UpdateState();
        }

        /// <summary>
        /// Runs the command only if CheckCommand allows it. When it is refused nothing is shown and
        /// the panel is not refreshed.
        /// </summary>
        public void Renegotiated(NegotiatedSettings set, string contractId)
        {
            var command = new RenegotiateContractCommand(contractId, set);
            if (m_commandManager.CheckCommand(command, out _))
            {
                m_commandManager.ExecuteCommand(command);
            }
        }

        /// <summary>
        /// When the command is refused, the block's description goes into a business notification
        /// and a localized on-screen message is added. The panel is fully refreshed in either case.
        /// </summary>
        public void Signed(NegotiatedSettings set, string contractId)
        {
            var command = new SignContractCommand(contractId, set);
            if (m_commandManager.CheckCommand(command, out var block))
            {
                m_commandManager.ExecuteCommand(command);
            }
            else
            {
                NotificationManager.ShowInfo(
                    NotificationData.Type.Business,
                    LocalizationManager.GetLocalized("CANT_SIGN_COMPLETED_CAPTION"),
                    block.description);

                ScreenNotifications.Add(LocalizationManager.GetLocalized("CANT_SIGN_CONTRACT_MESSAGE"));
                
            }
            UpdateAirlines();
        }

        /// <summary>
        /// Like Renegotiated, a refused cancel is dropped without a message or a refresh.
        /// </summary>
        public void Canceled(string contractId)
        {
            var command = new CancelContractCommand(contractId);
            if (m_commandManager.CheckCommand(command, out _))
            {
                m_commandManager.ExecuteCommand(command);
            }
        }

        /// <summary>
        /// A full rebuild here moves an airline from the new list to the signed list once its
        /// current tier rises above 0.
        /// </summary>
        public void AirlineUpdated(Airline airlin)
        {
            UpdateAirlines();
        }

        public void AirlineTierAvailable(Airline airline)
        {
            UpdateAirlines();
        }
    }
}
