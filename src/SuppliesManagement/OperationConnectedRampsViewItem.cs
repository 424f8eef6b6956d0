/*
 * Fills one connected-ramp row from an actor: the part of its entity name from the first '#' on,
 * and an icon chosen by the settings id of the actor's linked object editor.
 */
using DrateLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class OperationConnectedRampsViewItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI m_rampsNumber;
        [SerializeField] private Image m_image;
        [SerializeField] private SpriteListObject m_rampsIcons;

        public void UpdateView(Actor actor)
        {
            string id = actor.entity.name;
            // The '#' itself is kept, so a name like A#7 shows #7.
            string idReduced = id.Substring(id.IndexOf("#"));
            m_rampsNumber.text = idReduced;
            Sprite sprite = m_rampsIcons.GetSpriteForName(actor.GetComponent<ObjectEditorLink>().objectEditor.entity
                .settingsId);
            m_image.sprite = sprite;
        }
    }
}
