/*
 * Unity asset, created from the Resources asset menu, holding one visual entry per visible service
 * state: colors, description text, icon, and whether to show the progress icon and slider.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/ServiceStateItemVisualSettings")]
public class ServiceStateItemVisualSettings : ScriptableObject
{
    [System.Serializable]
    public class Item
    {
        public VisibleServiceState state;

        public Color progressBGColor;
        public Color progressFGColor;
        public string description;
        public Color descriptionColor;
        public bool showProgressIcon;
        public bool showProgressSlider;
        public Sprite icon;
    }

    /// <summary>
    /// Invalid is the zero value, so it is the default state of a new Item.
    /// </summary>
    public enum VisibleServiceState
    {
        Invalid,
        Blocked,
        BlockedButReady,
        NoPerformer,
        NoFacility,
        WaitingForPerformer,
        Progressing,
        Done,
        Cancelled,
        NoResources
    }

    [SerializeField]
    public Item[] m_items;
}
