/*
 * Modal key capture. Update scans every KeyCode and hands the first one pressed to the callback
 * given to Show, then hides. Escape, Backspace and the mouse buttons are reported as KeyCode.None.
 */
using Classes.Core.Input.Binding;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System;
using UnityEngine.Events;

public class KeyMappingListener : MonoBehaviour
{
	private Action<KeyCode> m_assignCallback;

	private readonly List<KeyCode> m_systemsKeyCodes = new List<KeyCode>()
	{
		KeyCode.Escape,
		KeyCode.Backspace, // reset to none
		KeyCode.Mouse0, // mouse
		KeyCode.Mouse1,
		KeyCode.Mouse2,
	};

	private void OnEnable()
	{
		// While this is enabled, SettingsWindow refuses to close.
		SettingsWindow.hasBlockerToClose = true;
	}

	private void OnDisable()
	{
		SettingsWindow.hasBlockerToClose = false;
	}

	public void Show(Action<KeyCode> assignCallback)
	{
		m_assignCallback = assignCallback;
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		m_assignCallback = null;
		// The callback is cleared at once so no further key is captured. Deactivation waits for
		// the end of the frame, so hasBlockerToClose stays set through the rest of this frame's
		// Update calls, including the settings window's Escape check.
		StartCoroutine(DelayedAction(() => { gameObject.SetActive(false); }));
	}

	IEnumerator DelayedAction(UnityAction action)
	{
		yield return new WaitForEndOfFrame();
		action();
	}

	private void Update()
	{
		if (m_assignCallback == null)
		{
			return;
		}

		var values = Enum.GetValues(typeof(KeyCode));
		foreach (KeyCode code in values)
		{
			if (Input.GetKeyDown(code))
			{
				m_assignCallback(m_systemsKeyCodes.Contains(code) ? KeyCode.None : code);
				Hide();
				return;
			}
		}
	}
}
