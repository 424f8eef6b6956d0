/*
 * One row per key action: a localized description and KeyBinder.maxKeysForAction hot-key slots,
 * with slot i bound to index i of the action's keys.
 */
using Classes.Core.Input.Binding;
using UnityEngine;
using TMPro;

public class KeyMappingItemUI : MonoBehaviour
{
	[SerializeField] private TMP_Text m_title;
	[SerializeField] private Transform m_hotKeysContainer;
	[SerializeField] private KeyMappingItemHotKey m_keyMappingItemHotKeyPrefab;
	
	private KeyActionDescription m_keyActionDescription;
	
	public void Setup(KeyActionDescription keyActionDescription)
	{
		m_title.text = LocalizationManager.GetLocalized(keyActionDescription.description);
		m_keyActionDescription = keyActionDescription;

		for (int i = 0; i < KeyBinder.maxKeysForAction; i++)
		{
			// The prefab is active only while being copied, so instances start active. It is
			// hidden again before the new slot's Setup runs.
			m_keyMappingItemHotKeyPrefab.gameObject.SetActive(true);
			var instance = Instantiate(m_keyMappingItemHotKeyPrefab, m_hotKeysContainer);
			m_keyMappingItemHotKeyPrefab.gameObject.SetActive(false);
			instance.Setup(m_keyActionDescription.keyActionId, i);
		}
	}
}
