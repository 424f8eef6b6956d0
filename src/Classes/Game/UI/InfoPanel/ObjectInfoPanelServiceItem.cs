/*
 * UI row that shows a service entry by copying the sprite and text from its data object into the
 * bound Image and TMP_Text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Classes.Game.UI.InfoPanel
{
    public class ObjectInfoPanelServiceItem : MonoBehaviour
    {
        public Image image;
        public TMP_Text text;

        public void UpdateView(ObjectInfoPanelServiceItemData data)
        {
            image.sprite = data.sprite;
            text.text = data.text;
        }
    }
}
