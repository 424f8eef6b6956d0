/*
 * Abstract base for stat rows; each subclass renders its own data subtype.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Classes.Game.UI.InfoPanel
{
    public abstract class ObjectInfoPanelStatItem : MonoBehaviour
    {
        public abstract void UpdateView(ObjectInfoPanelStatItemData data);
    }
}
