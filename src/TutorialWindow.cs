/*
 * Tutorial window. Child TutorialWindowButton objects are collected by GameObject name, and each
 * one opens its description prefab as a child, with at most one description alive. GotoLabel opens
 * a page by name, and if it is called before Start has collected the buttons, the label is kept
 * and applied at the end of Start. TryClose first closes an open description, and only reports the
 * window closed when none is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TutorialWindow : Window, WindowManager.IWindow
{
	private readonly Dictionary<string, TutorialWindowButton> m_buttonsDict = new Dictionary<string, TutorialWindowButton>();

	private void Start()
	{
		m_buttons = GetComponentsInChildren<TutorialWindowButton>();
		foreach (var button in m_buttons)
		{
			// GameObject names are the dictionary keys, so two children with the same name make
			// Add throw.
			m_buttonsDict.Add(button.name, button);
			button.onClick = OnShowDescription;
		}

		if (!string.IsNullOrEmpty(m_gotoLabel))
		{
			GotoLabel(m_gotoLabel);
			m_gotoLabel = string.Empty;
		}
	}

	private TutorialWindowButton[] m_buttons;

	void OnShowDescription(TutorialWindowButton button)
	{
		SoundManager.mainAudio.PlaySound("Play_WindowOpen");
		ShowDescription(button.descriptionWindow);
	}

	private TutorialWindowDescription m_currentDescription;
	
	private void ShowDescription(TutorialWindowDescription windowPrefab, string scrollTo = "")
	{
		// The previous description is destroyed before the new one is created, and
		// DestroyCurrentDescription is passed in as its close callback.
		if (m_currentDescription != null)
		{
			Destroy(m_currentDescription.gameObject);
		}
		m_currentDescription = Instantiate(windowPrefab, transform);
		m_currentDescription.Setup(DestroyCurrentDescription, scrollTo);
	}

	private void DestroyCurrentDescription()
	{
		if (m_currentDescription != null)
		{
			SoundManager.mainAudio.PlaySound("Play_WindowClose");
			Destroy(m_currentDescription.gameObject);
			m_currentDescription = null;
		}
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
	
	public string windowName { get; set; }
	public bool isPinned { get; set; }
	public WindowManager.Type type { get { return WindowManager.Type.System; } }

	private Action<string, GameObject> m_stateChanged;
	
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
		if (m_currentDescription != null)
		{
			DestroyCurrentDescription();
		}
		else
		{
			m_stateChanged?.Invoke(windowName, gameObject);
		}
		SoundManager.mainAudio.PlaySound("Play_WindowClose");
	}

	public void Deselect()
	{
	}

	public RectTransform GetRect()
	{
		return transform as RectTransform;
	}

	private string m_gotoLabel;
	
	public void GotoLabel(string tutorialLink)
	{
		if (m_buttonsDict.Count == 0)
		{
			m_gotoLabel = tutorialLink;
			return;
		}
		// Accepted forms are "page" and "page:element". For "page:element" the element is passed
		// as scrollTo, so "a:b" opens page a scrolled to b. More than two parts is logged as an
		// error.
		var components = tutorialLink.Split(':');
		TutorialWindowButton button;
		if (components.Length == 1 && m_buttonsDict.TryGetValue(components[0], out button))
		{
			ShowDescription(button.descriptionWindow);
		}
		else if (components.Length == 2)
		{
			if (m_buttonsDict.TryGetValue(components[0], out button))
			{
				ShowDescription(button.descriptionWindow, components[1]);
			}
			else
			{
				Debug.LogError("couldn't find a button with the name \"" + components[0] + "\" in the tutorial window");
			}
		}
		else
		{
			Debug.LogError("should be two components \"tutorial_page:tutorial_element\" instead of " + tutorialLink);
		}
	}
}
