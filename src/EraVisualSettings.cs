/*
 * Editor-created asset that lists items, each with a window header sprite and a TextMeshPro font.
 */
using TMPro;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/EraVisuals")]
public class EraVisualSettings : ScriptableObject
{
	[System.Serializable]
	public class Item
    {
		public Sprite windowHeaderSprite;
		public TMP_FontAsset font;
	}

	[SerializeField, FancyArray(EditorListOption.NoElementLabels)]
	public System.Collections.Generic.List<Item> m_items;
}
