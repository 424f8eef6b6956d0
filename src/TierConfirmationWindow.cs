/*
 * Confirmation dialog for moving an airline to its next tier. ShowTier fills in the next tier's
 * number, caption, workflow, sign bonus, flight count and estimated daily income. It shows the
 * current tier only when the airline has one, and it stores a callback. The sign button runs that
 * callback and then closes the window.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class TierConfirmationWindow : Window {
	[SerializeField]
	private Button m_signButton;

	[SerializeField]
	private TMP_Text m_levelNumberPrevious;
	[SerializeField]
	private TMP_Text m_levelCaptionPrevious;
	[SerializeField]
	private TMP_Text m_levelNumberNext;
	[SerializeField]
	private TMP_Text m_levelCaptionNext;
	[SerializeField]
	private TMP_Text m_workflowCost;
	[SerializeField]
	private TMP_Text m_bonus;
	[SerializeField]
	private TMP_Text m_numberOfFlights;
	[SerializeField]
	private TMP_Text m_estimatedIncome;
	[SerializeField]
	private GameObject m_previousGroup;

	private Action m_callback;

	void Awake() {
		m_signButton.onClick.AddListener(OnSignTier);
	}

	public void ShowTier(Airline airline, Action callback) {
		m_callback = callback;
		m_levelNumberNext.text = airline.nextStats.number.ToString();
		m_levelCaptionNext.text = airline.nextStats.description;
		// A current tier number of 0 hides the previous-tier group instead of filling it.
		if (airline.currentTierNumber == 0) {
			m_previousGroup.SetActive(false);
		} else {
			m_previousGroup.SetActive(true);
			m_levelNumberPrevious.text = airline.currentStats.number.ToString();
			m_levelCaptionPrevious.text = airline.currentStats.description;
		}

		m_workflowCost.text = airline.nextStats.workflow.ToString();
		// The bonus comes from the next tier's settings, while the other values come from
		// nextStats.
		m_bonus.text = airline.nextTier.settings.signBonus.ToString();
		m_numberOfFlights.text = airline.nextStats.accFlightsCount.ToString();
		m_estimatedIncome.text = airline.nextStats.possibleIncomePerDay.ToString();
	}

	private void OnSignTier() {
		if (m_callback != null) {
			m_callback();
		}
		CloseWindow();
	}

	public override bool ShouldCloseWindow() {
		return true;
	}

	public override void WindowStatusChanged(bool isActive) {
	}

	public override void WindowWillBeClosed() {
	}
}
