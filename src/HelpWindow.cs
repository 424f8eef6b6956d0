/*
 * Modal help window run by WindowManager. StartShow pauses time, disables game input, hides the
 * HUD and keeps the close callback. TryClose undoes each of those and reports the close through
 * that callback. While the window is shown, the GameHelp key goes through UIController.EscPressed,
 * so it acts like Escape.
 */
using System;
using Classes.Core.Input.Binding;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class HelpWindow : MonoBehaviour, WindowManager.IWindow
{
	private UIController m_uiController;
	private Action<string, GameObject> m_stateChanged;

	private void Awake()
	{
		m_uiController = DependencyResolver.Get<UIController>();
	}

	public string windowName { get; set; }
	public bool isPinned { get; set; }
	public WindowManager.Type type { get { return WindowManager.Type.System; } }

	public void Select()
	{
	}

	public void TryClose(bool force = false)
	{
		m_uiController.ShowHUD(true);
		SoundManager.mainAudio.PlaySound("Play_WindowClose");
		m_stateChanged?.Invoke(windowName, gameObject);
		TimeManager.Resume();
		DependencyResolver.Get<InputsManager>().gameInput.isEnabled = true;
	}

	public void Deselect() {}
	
	public void StartShow(Action<string, GameObject> onClose)
	{
		TimeManager.Pause();
		DependencyResolver.Get<InputsManager>().gameInput.isEnabled = false;
		m_stateChanged = onClose;
		SoundManager.mainAudio.PlaySound("Play_WindowOpen");
		m_uiController.ShowHUD(false);
	}

	public RectTransform GetRect()
	{
		return (RectTransform)transform;
	}

	private void LateUpdate() 
	{
		// Checked in LateUpdate, after every Update of this frame has run.
		if (KeyBinder.GetKeyDown(KeyActions.GameHelp)) 
		{
			m_uiController.EscPressed();
		}
	}
}
