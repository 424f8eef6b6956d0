/*
 * Builds the key-mapping tab. On enable it creates one category block for each KeyActionsConfig
 * category not marked invisible. On disable it destroys them all and clears the list, so each
 * opening starts from fresh rows.
 */
using System.Collections.Generic;
using Classes.Core.Input.Binding;
using Classes.Game.UI.PauseMenu.Settings;
using UnityEngine;

public class KeyMappingSettings : AGameSettings
{
	[SerializeField] private KeyMappingCategoryUI m_keyMappingCategoryPrefab;
	[SerializeField] private Transform m_container;

	private readonly List<KeyMappingCategoryUI> m_categories = new List<KeyMappingCategoryUI>();
	
	private void OnEnable()
	{
		foreach (var category in KeyActionsConfig.Get().categories)
		{
			if (category.invisible == false)
			{
				m_keyMappingCategoryPrefab.gameObject.SetActive(true);
				var instance = Instantiate(m_keyMappingCategoryPrefab, m_container);
				m_keyMappingCategoryPrefab.gameObject.SetActive(false);
				instance.Setup(category);
				m_categories.Add(instance);
			}
		}
	}

	private void OnDisable()
	{
		foreach (var category in m_categories)
		{
			Destroy(category.gameObject);
		}

		m_categories.Clear();
	}

	public void ResetToDefault()
	{
		// After KeyBinder.Reset the rows are destroyed and rebuilt, so every label reads the
		// restored bindings.
		KeyBinder.Reset();
		Reload();
	}

	private void Reload()
	{
		OnDisable();
		OnEnable();
	}
}
