/*
 * Exposes a notification view's icon, caption and description, and forwards a click to whoever set
 * notificationClickedEvent.
 */
using DrateLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;



public class NotificationUI : MonoBehaviour
{
	[SerializeField] 
	private Image m_iconImage;
	[SerializeField] 
	private TextMeshProUGUI m_captionText;
	[SerializeField] 
	private TextMeshProUGUI m_descriptionText;
	
	public Image iconImage => m_iconImage;
	public TextMeshProUGUI captionText => m_captionText;
	public TextMeshProUGUI descriptionText => m_descriptionText;

	public delegate void NotificationClickedDelegate();
	public NotificationClickedDelegate notificationClickedEvent;
	
	public void NotificationClicked()
	{
		// Does nothing when no handler is set.
		if (notificationClickedEvent != null) notificationClickedEvent();
	}
}
