/*
 * Tabbed settings window. Awake hides every panel, hooks up each tab button and the restart
 * callback, then opens the first tab. OnTabClick keeps exactly one panel active. The static
 * hasBlockerToClose flag, set by KeyMappingListener while it captures a key, blocks both the
 * Escape shortcut and TryClose.
 */
using Classes.Core.Input.Binding;
using System;
using UnityEngine;
using UnityEngine.UI;

public class SettingsWindow :  Window, WindowManager.IWindow
{
	[SerializeField] private SettingsTabButton[] m_tabButtons;
	[SerializeField] private GameObject m_restartPanel;
	public static bool hasBlockerToClose = false;

	private Action<string, GameObject> m_stateChanged;
	private SettingsTabButton m_lastTabButton;

	private void Awake()
	{
		foreach (SettingsTabButton tabButton in m_tabButtons)
		{
			tabButton.button.onClick.AddListener(() => { OnTabClick(tabButton); });
			tabButton.settings.gameObject.SetActive(false);
			tabButton.settings.needRestartCallback = NeedRestartCallback;
		}

		// Needs at least one entry in m_tabButtons. This call also sets m_lastTabButton, which
		// Start relies on.
		OnTabClick(m_tabButtons[0]);
	}

	private void Start()
	{
		m_lastTabButton.button.Select();
	}

	/// <summary>
	/// Given to every panel as needRestartCallback, and shows the restart notice.
	/// </summary>
	private void NeedRestartCallback()
	{
		m_restartPanel.SetActive(true);
	}

	private void OnTabClick(SettingsTabButton tabButton)
	{
		if (m_lastTabButton != null)
		{
			m_lastTabButton.settings.gameObject.SetActive(false);
		}

		m_lastTabButton = tabButton;
		m_lastTabButton.settings.gameObject.SetActive(true);
	}

	public override bool ShouldCloseWindow()
	{
		return true;
	}
	
	public override void WindowStatusChanged(bool isActive)
	{
	}

	public override void WindowWillBeClosed()
	{

	}

	void Update()
	{
		// Escape closes the window here only when mainMenu is true and no key capture is running.
		if (hasBlockerToClose == false && mainMenu && KeyBinder.GetKeyDown(KeyActions.ESC))
		{
			TryClose();
		}
	}

	public string windowName { get; set; }
	public bool isPinned { get; set; }
	public WindowManager.Type type { get { return WindowManager.Type.System; } }
	public bool mainMenu { get; set; }

	public void StartShow(Action<string, GameObject> action)
	{
		DrateLix.Time.TimeManager.Pause();
		SoundManager.mainAudio.PlaySound("Play_WindowOpen");
		m_stateChanged = action;
	}

	public void Select()
	{
	}

	public void TryClose(bool force = false)
	{
		if (hasBlockerToClose)
		{
			return;
		}

		m_stateChanged?.Invoke(windowName, gameObject);
		SoundManager.mainAudio.PlaySound("Play_WindowClose");
	}

	public void Deselect()
	{
	}

	public RectTransform GetRect()
	{
		return transform as RectTransform;
	}
}
