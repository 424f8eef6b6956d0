/*
 * Shows one airline's details, its signed contracts and its tier panels, and turns the player's
 * contract actions into commands. ShowAirline gets settings and managers from the
 * DependencyResolver. It passes FillContract and FilterContract to the airline view as callbacks
 * for the contract rows, then resizes the window to fit the tier panels it shows. A row's sign
 * action leads to OnStartNegotiations, which either opens the negotiation window with this object
 * as its delegate or signs or cancels directly with default terms. Signed, Canceled and both
 * observer callbacks redraw through ShowAirline with the stored airline, so ShowAirline must have
 * run before any of them.
 */
using UI;
using UnityEngine;
using System.Collections.Generic;
using DrateLix.Utilities;
using System;
using DrateLix.Commands;

public class AirlineWindow : Window, ContractNegotiationWindow.IDelegate,AirlinesManager.IObserver {
	[SerializeField]
	private AirlineInfoView m_airlineView;
	[SerializeField]
	private TierInfoView m_nextTierView;
	[SerializeField]
	private RectTransform m_currentTierObject;
	[SerializeField]
	private SignButton m_signButton;
	[SerializeField]
	private RectTransform m_rect;

	private Dictionary<string, Settings.AirlineSettings> m_airlinesSettings;
	private Dictionary<string, Settings.AirplaneSettings> m_airplanesSettings;
	private Airline m_airline = null;
	private CommandManager m_commandManager;
	private ContractsManager m_contractsManager;
	private LockManager m_lockManager;

	private float m_fullHeight;
	private float m_tierViewHeight;
	private float m_currentTierHeight;

	/// <summary>
	/// Stores the designed heights of the window and of both tier panels before any resizing, so
	/// ShowAirline can subtract the heights of hidden panels from the full height.
	/// </summary>
	void Awake() {
		m_commandManager = DependencyResolver.Get<CommandManager>(true);
		m_fullHeight = m_rect.sizeDelta.y;
		m_tierViewHeight = m_nextTierView.GetComponent<RectTransform>().sizeDelta.y;
		m_currentTierHeight = m_currentTierObject.GetComponent<RectTransform>().sizeDelta.y;
	}

	/// <summary>
	/// The observer registration is added on enable and removed on disable, so it follows the
	/// window's active state.
	/// </summary>
	protected override void OnEnable() {
		base.OnEnable();
		ObserversManager<AirlinesManager.IObserver>.Add(this);
	}
	protected override void OnDisable() {
		base.OnDisable();
		ObserversManager<AirlinesManager.IObserver>.Remove(this);
	}

	public void ShowAirline(Airline airline) {
		// Airline settings are fetched once and then reused, while airplane settings and the
		// managers below are fetched again on every call.
		if (m_airlinesSettings == null) {
			m_airlinesSettings = DependencyResolver.Get<AirlinesManager>(true).airlinesSettings;
		}
		m_airline = airline;
		Settings.AirlineSettings settings = m_airlinesSettings[airline.name];
		m_airplanesSettings = DependencyResolver.Get<AirplanesManager>(true).airplanesSettings;
		m_contractsManager = DependencyResolver.Get<ContractsManager>(true);
		m_lockManager = DependencyResolver.Get<LockManager>(true);
		m_airlineView.ShowAirline(airline, m_airlinesSettings[airline.name], m_contractsManager.contracts, null, FillContract, FilterContract);
		m_airlineView.UpdateContracts();
		// There are four layouts. With both tiers the window keeps its full height, with only a
		// current tier it loses the next-tier panel height, with only a next tier it loses the
		// current-tier height, and with neither it loses both. For example, full 900, tier view
		// 300 and current 100 give 900, 600, 800 and 500.
		var hasNextTier = airline.nextTierState.HasFlag(Airline.NextTierState.Exists);
		var hasCurrentTier = airline.currentTierNumber > 0;
		if (hasNextTier && hasCurrentTier) {
			m_rect.sizeDelta = new Vector2(m_rect.sizeDelta.x, m_fullHeight);
			m_nextTierView.gameObject.SetActive(true);
			m_currentTierObject.gameObject.SetActive(true);
			m_nextTierView.ShowTier(airline);
		} else if (hasCurrentTier) {
			m_rect.sizeDelta = new Vector2(m_rect.sizeDelta.x, m_fullHeight - m_tierViewHeight);
			m_nextTierView.gameObject.SetActive(false);
			m_nextTierView.ShowTier(airline);
			m_currentTierObject.gameObject.SetActive(true);
        } else if(hasNextTier)
        {
            m_rect.sizeDelta = new Vector2(m_rect.sizeDelta.x, m_fullHeight -m_currentTierHeight);
            m_nextTierView.gameObject.SetActive(true);
            m_currentTierObject.gameObject.SetActive(false);
            m_nextTierView.ShowTier(airline);
        }else
        {
            m_nextTierView.gameObject.SetActive(false);
            m_currentTierObject.gameObject.SetActive(false);
            m_rect.sizeDelta = new Vector2(m_rect.sizeDelta.x, m_fullHeight - m_tierViewHeight - m_currentTierHeight);
            }
	}

	/// <summary>
	/// A row is kept only when its schedule type is Signable, it is already signed, the airline's
	/// current tier reaches the contract's tier level, and the first flight sequence's id is known
	/// to the contracts manager.
	/// </summary>
	private bool FilterContract(Contract contract, Airline airline) {
		var sequences = contract.settings.flightSequences[0].flightId;
		// GetEraAndTierLevel returns a pair, and only its second item, the tier level, is
		// compared.
		var tierNumber = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).Item2;
        ContractsManager.FlightSequence template;
		if (contract.settings.scheduleType == Settings.ScheduleType.Signable && contract.state == Contract.State.signed
			&& airline.currentTierNumber >= tierNumber && m_contractsManager.m_sequences.TryGetValue(sequences, out template)) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// The company, model and sequence lookups use dictionary indexers, which throw on an unknown
	/// key.
	/// </summary>
	private void FillContract(ContractFlightView view, Contract contract) {
		var model = contract.template.airplaneModel;
		var company = contract.settings.companyName;
        var template = m_contractsManager.m_sequences[contract.settings.flightSequences[0].flightId];
        bool isContractNegotiationAvailable = m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "ContractNegotiation");
        view.ShowContract(contract, m_airlinesSettings[company], m_airplanesSettings[model], m_contractsManager, isContractNegotiationAvailable);
		// When the view fires OnSigned, control comes back to OnStartNegotiations with the
		// contract id.
		view.OnSigned = OnStartNegotiations;
	}

	private void OnStartNegotiations(string contractId) {
		var contract = m_contractsManager.FindContractById(contractId);
		// This is the room left for unscheduled contracts: a maximum of 5 with 3 unscheduled gives
		// 2.
		var maxContracts = m_contractsManager.maxNotScheduled - m_contractsManager.notScheduledNumber;
		var shouldChange = m_contractsManager.GetAdditionalInfo(contract).signableState.HasFlag(ContractsManager.SignableState.Outdated);
		bool isContractNegotiationAvailable = m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "ContractNegotiation");

		// The negotiation window opens only when the contract is not flagged Outdated and the
		// negotiation feature is available. This window becomes its delegate.
		if(!shouldChange && isContractNegotiationAvailable) {
			var window = DependencyResolver.Get<UIController>(true).windowManager.OpenInternalWindow<ContractNegotiationWindow>("NegotiationWindow");
			window.SetDelegate(this);
			window.ShowContract(contract, maxContracts);
			return;
		}

		// Otherwise the contract's default terms are used. An unsigned contract is signed and a
		// signed one is cancelled.
		var set = contract.GetDefaultNegotiation();
		if (contract.state != Contract.State.signed) {
			Signed(set, contractId);
		} else {
			Canceled(contractId);
		}
	}

	#region Window

	public override bool ShouldCloseWindow() {
		return true;
	}

	public override void WindowStatusChanged(bool isActive) {
	}

	public override void WindowWillBeClosed() {
	}

	#endregion

	#region Commands

	/// <summary>
	/// A command the manager blocks is dropped without a message. Only the contract list is
	/// refreshed here, not the tier panels.
	/// </summary>
	public void Renegotiated(NegotiatedSettings set, string contractId) {
		ICommand command = new RenegotiateContractCommand(contractId, set);
		CommandBlocker blocker;
		if (m_commandManager.CheckCommand(command, out blocker)) {
			m_commandManager.ExecuteCommand(command);
		}
		m_airlineView.UpdateContracts();
	}

	/// <summary>
	/// A blocked signing shows a business notification with the blocker's description and a screen
	/// message. In both cases the whole window is rebuilt.
	/// </summary>
	public void Signed(NegotiatedSettings set, string contractId) {
		ICommand command = new SignContractCommand(contractId, set);
		CommandBlocker blocker;
		if (m_commandManager.CheckCommand(command, out blocker)) {
			m_commandManager.ExecuteCommand(command);
		} else {
			NotificationManager.ShowInfo(NotificationData.Type.Business, LocalizationManager.GetLocalized("CANT_SIGN_COMPLETED_CAPTION"), blocker.description);
			ScreenNotifications.Add(LocalizationManager.GetLocalized("CANT_SIGN_CONTRACT_MESSAGE"));
		}
		ShowAirline(m_airline);
	}

	/// <summary>
	/// A blocked cancellation is dropped without a message, and the window is rebuilt either way.
	/// </summary>
	public void Canceled(string contractId) {
		ICommand command = new CancelContractCommand(contractId);
		CommandBlocker blocker;
		if (m_commandManager.CheckCommand(command, out blocker)) {
			m_commandManager.ExecuteCommand(command);
		}
		ShowAirline(m_airline);
	}

	public void AirlineUpdated(Airline airline)
	{
		ShowAirline(m_airline);
	}

	/// <summary>
	/// This redraws only when the notification is about the airline on show, whereas AirlineUpdated
	/// redraws for any airline.
	/// </summary>
	public void AirlineTierAvailable(Airline airline)
	{
		if(airline.name == m_airline.name)
		{
			ShowAirline(m_airline);
		}
	}
	#endregion
}
