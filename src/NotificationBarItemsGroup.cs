/*
 * One clickable icon in the notification bar that stands for a list of notifications of the same
 * type. The first notification sets the icon sprites and is the one opened or dismissed on click.
 * A badge shows the count when there is more than one. When the last notification is removed, the
 * object destroys itself and tells the bar to relayout.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class NotificationBarItemsGroup : MonoBehaviour, IPointerClickHandler
{
	public NotificationBarIcon barIcon;
	
	[HideInInspector]
	public List<NotificationData> notifications = new List<NotificationData>();
	[SerializeField] private TextMeshProUGUI m_badgeCount;
	[SerializeField] private SpriteListObject m_levelIcons;
	[SerializeField] private SpriteListObject m_notificationTypes;
	

	private bool IsEmpty => notifications.Count == 0;
	
	/// <summary>
	/// Needs at least one notification, which NotificationBar adds right after instantiating,
	/// before Start runs.
	/// </summary>
	private void Start()
	{
		var entity = notifications[0];
		// Sprites are looked up by the level name and the type name.
		barIcon.background.sprite = m_levelIcons.GetSpriteForName(entity.level.ToString());
		barIcon.foreground.sprite = m_notificationTypes.GetSpriteForName(entity.type.ToString());
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		// Both buttons act on the oldest notification in the group.
		var entity = notifications[0];
		if (eventData.button == PointerEventData.InputButton.Left)
		{
			DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.ShowNotificationWindow(entity);
			return;
		}
		if (eventData.button == PointerEventData.InputButton.Right)
		{
			DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.CloseNotificationWindow(entity);
			// Removing through the manager calls back into the bar, which removes the notification
			// from this group.
			NotificationManager.Remove(entity);
		}
	}

	/// <summary>
	/// An empty group accepts anything; otherwise only the first notification's type counts, not
	/// its level.
	/// </summary>
	public bool Accepts(NotificationData newNotification)
	{
		if (notifications.Count == 0)
		{
			return true;
		}

		return notifications[0].type == newNotification.type;
	}

	public void AddNotification(NotificationData newNotification)
	{
		notifications.Add(newNotification);
		UpdateBadgeCount();
	}

	/// <summary>
	/// Returns whether the notification was found. layoutRequired is set only when the group became
	/// empty and destroyed itself.
	/// </summary>
	public bool RemoveNotification(NotificationData notificationEntity, out bool layoutRequired)
	{
		layoutRequired = false;
		
		int notificationIndex = notifications.IndexOf(notificationEntity);
		if (notificationIndex == -1) return false;

		notifications.RemoveAt(notificationIndex);

		if (IsEmpty)
		{
			layoutRequired = true;
			Destroy(gameObject);
		}
		else
		{
			UpdateBadgeCount();
		}
		
		return true;
	}

	/// <summary>
	/// Sets viewed on the stored item; returns false if this group does not hold it.
	/// </summary>
	public bool MaskAsReadedNotification(NotificationData notificationEntity)
	{
		int notificationIndex = notifications.IndexOf(notificationEntity);
		if (notificationIndex == -1) return false;

		notifications[notificationIndex].viewed = true;

		return true;
	}

	/// <summary>
	/// The badge's parent object is hidden for zero or one items, so the count text shows only from
	/// 2 up.
	/// </summary>
	private void UpdateBadgeCount()
	{
		bool moreThanOne = notifications.Count > 1;
		m_badgeCount.transform.parent.gameObject.SetActive(moreThanOne);
		if (!moreThanOne) return;
		m_badgeCount.text = notifications.Count.ToString();
	}

	/// <summary>
	/// Returns null when the item is last in this group or absent, so the bar can move on to the
	/// next group.
	/// </summary>
	public NotificationData GetNextNotification(NotificationData notificationEntity)
	{
		var notificationIndex = notifications.IndexOf(notificationEntity);
		if (notificationIndex == -1) return null;
		var nextNotificationIndex = notificationIndex + 1;
		if (nextNotificationIndex < notifications.Count)
		{
			return notifications[nextNotificationIndex];
		}
		return null;
	}
}
