/*
 * Tutorial entry button. Awake sets its title from the description prefab and forwards clicks to
 * onClick, which does nothing until TutorialWindow assigns it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialWindowButton : MonoBehaviour
{
	public TutorialWindowDescription descriptionWindow;
	public Action<TutorialWindowButton> onClick;

	private Button m_button;

	[SerializeField]
	private TMP_Text m_title;

	private void Awake()
	{
		m_button = GetComponent<Button>();
		m_button.onClick.AddListener(ShowDescription);
		m_title.text = descriptionWindow.title;
	}

	private void ShowDescription()
	{
		onClick?.Invoke(this);
	}
}
