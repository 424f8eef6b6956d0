/*
 * Stat row that renders an icon, a title and a value text from text-specific stat data, hiding the
 * icon when the sprite is null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Classes.Game.UI.InfoPanel
{
    public class ObjectInfoPanelStatTextItem : ObjectInfoPanelStatItem
    {
        public Image image;
        public TMP_Text title;
        public TMP_Text statText;

        public override void UpdateView(ObjectInfoPanelStatItemData data)
        {
            // Throws InvalidCastException if given any other data subtype.
            var textData = (ObjectInfoPanelStatTextItemData)data;

            image.sprite = textData.sprite;
            image.gameObject.SetActive(textData.sprite != null);

            title.text = textData.title;
            statText.text = textData.statText;
        }
    }
}
