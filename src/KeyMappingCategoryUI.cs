/*
 * Shows one key-action category as a localized title plus one KeyMappingItemUI row per editable
 * action, in the category's order. Actions not marked editable get no row.
 */
using Classes.Core.Input.Binding;
using UnityEngine;
using TMPro;

public class KeyMappingCategoryUI : MonoBehaviour
{
	[SerializeField] private TMP_Text m_title;
	[SerializeField] private KeyMappingItemUI m_keyMappingItemPrefab;
	[SerializeField] private Transform m_keysContainer;
	
	private KeyActionCategory m_keyActionCategory;
	
	public void Setup(KeyActionCategory keyActionCategory)
	{
		m_keyActionCategory = keyActionCategory;
		
		m_title.text = LocalizationManager.GetLocalized(keyActionCategory.category);

		foreach (var keyActionDescription in keyActionCategory.keyActionDescriptions)
		{
			if (keyActionDescription.editable)
			{
				// The template stays hidden in the scene. It is activated only for Instantiate so
				// the copy starts active, then hidden again.
				m_keyMappingItemPrefab.gameObject.SetActive(true);
				var instance = Instantiate(m_keyMappingItemPrefab, m_keysContainer);
				instance.Setup(keyActionDescription);
				m_keyMappingItemPrefab.gameObject.SetActive(false);
			}
		}
	}
}
