/*
 * Shows one passenger action-log entry inside a scroll list. The icon and description come from
 * the same m_icons entry, selected by iconIndex. The entry's status decides whether a background
 * highlight or a status icon appears, and a locate button moves the camera to the linked entity
 * when there is one.
 */
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PaxLogEntryView : MonoBehaviour, IScrollItem
{
    [SerializeField] private Image m_background;
    [SerializeField] private Image m_icon;
    [SerializeField] private Image m_statusIcon;
    [SerializeField] private TMP_Text m_description;
    [SerializeField] private TMP_Text m_completionType;
    [SerializeField] private SpriteListObject m_icons;
    [SerializeField] private SpriteListObject m_statusIcons;
    [SerializeField] private Button m_locateButton;
    private ulong m_locateEntity;

    private void Awake()
    {
        m_locateButton.onClick.AddListener(OnLocate);
    }

    public void ShowLog(Passenger.ActionLogData data)
    {
        m_icon.sprite = m_icons.m_items[data.iconIndex].sprite;

        // An inProgress entry gets the background highlight and no status icon. A planned entry
        // gets neither. Any other status shows an icon picked by the enum's numeric value, so
        // m_statusIcons must follow the Status enum order.
        switch(data.status)
        {
            case Passenger.ActionLogData.Status.inProgress:
                m_background.enabled = true;
                m_statusIcon.enabled = false;
                break;

            case Passenger.ActionLogData.Status.planned:
                m_statusIcon.enabled = false ;
                m_background.enabled = false;
                break;

            default:
                m_statusIcon.enabled = true;
                m_background.enabled = false;
                m_statusIcon.sprite = m_statusIcons.m_items[(int)data.status].sprite;
                break;
        }

        m_locateEntity = data.locateEntityId;
        // An entity id of 0 means there is nothing to locate, so the button is hidden.
        m_locateButton.gameObject.SetActive(m_locateEntity != 0);

        // The description is the name of the same list entry that supplied the icon.
        m_description.text = m_icons.m_items[data.iconIndex].name;
        m_completionType.text = data.date;
    }

    private void OnLocate()
    {
        // The actor is looked up when the button is clicked, not when the entry is shown.
        Actor actor = ActorsManager.Get<Actor>(m_locateEntity);
        DependencyResolver.Get<SHCamera>().GoTo(actor.transform.position);
    }
    /// <summary>
    /// Scroll-list hook that does nothing in this view.
    /// </summary>
    public void WillBeHidden()
    {
    }
}
