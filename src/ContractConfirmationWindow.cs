/*
 * Confirmation dialog that shows a renegotiation cost with two decimals and runs the stored
 * callback on confirm, then closes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class ContractConfirmationWindow : Window {
	[SerializeField]
	private TMP_Text m_renegotiationCost;
	[SerializeField]
	private Button m_confirmButton;

	private Action m_confirmed;

	void Awake() {
		m_confirmButton.onClick.AddListener(Confirm);
	}

	public void Show(float negotiationPrice, Action confirmed) {
		m_renegotiationCost.text = StringFormatHelper.ConvertToMoneyFormat(negotiationPrice, 2);
		m_confirmed = confirmed;
	}

	public void Confirm() {
		if (m_confirmed != null) {
			m_confirmed();
		}
		// Clearing the callback means a later confirm without a new Show only closes the window.
		m_confirmed = null;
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
