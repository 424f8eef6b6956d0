/*
 * Shows notifications as a vertical stack of group icons. Add either puts a notification into an
 * existing group chosen by the grouping policy or creates a new group from the prefab and lays out
 * the stack again. Remove drops a group from the list only when the group reports it has emptied
 * and destroyed itself. The list order is the creation order, with the newest group drawn at the
 * top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;



public class NotificationBar : MonoBehaviour
{
	[SerializeField]
	private NotificationBarItemsGroup itemPrefab;

	/// <summary>
	/// NoGrouping gives each notification its own group. GroupAllInOne joins any existing group
	/// that accepts it. GroupNeighbours joins only the newest group.
	/// </summary>
	public enum GroupingPolicy
	{
		NoGrouping,
		GroupAllInOne,
		GroupNeighbours
	}
	
	/// <summary>
	/// Offsets are in local UI units, measured down from the bar's top edge.
	/// </summary>
	private static float TopOffset = 40;
	private static float NotificationExtraSpacing = 10;
	
	[SerializeField]
	private GroupingPolicy m_groupingPolicy = GroupingPolicy.GroupAllInOne;
	
	private List<NotificationBarItemsGroup> m_barItemsGroups = new List<NotificationBarItemsGroup>();

	

	/// <summary>
	/// The newest group, since Add appends; null when there are none.
	/// </summary>
	private NotificationBarItemsGroup topBarItem => m_barItemsGroups.LastOrDefault();

	

	
	
	
	/// <summary>
	/// Returns null when a new group must be created.
	/// </summary>
	private NotificationBarItemsGroup GetBarItemsGroup(NotificationData forNotification)
	{
		switch (m_groupingPolicy)
		{
			case GroupingPolicy.NoGrouping:
				return null;
			
			case GroupingPolicy.GroupAllInOne:
				foreach (var barItemsGroup in m_barItemsGroups)
				{
					// The first accepting group wins, so a type always lands in its oldest
					// matching group.
					if (barItemsGroup.Accepts(forNotification)) return barItemsGroup;
				}
				break;
			
			case GroupingPolicy.GroupNeighbours:
				var barItem = topBarItem;
				if (barItem != null)
					if (barItem.Accepts(forNotification))
						return barItem;
				break;
		}

		return null;
	}

	/// <summary>
	/// Only a new group changes the layout; adding to an existing group updates only its badge.
	/// </summary>
	public void Add(NotificationData notificationEntity)
	{
		var barItemsGroup = GetBarItemsGroup(notificationEntity);
		
		if (barItemsGroup != null)
		{
			barItemsGroup.AddNotification(notificationEntity);
		}
		else
		{
			var newBarItem = Instantiate(itemPrefab);
			// False keeps the prefab's local layout instead of its world position.
			newBarItem.transform.SetParent(transform, false);
			newBarItem.AddNotification(notificationEntity);
			m_barItemsGroups.Add(newBarItem);
			UpdatePositions();
		}
	}

	public void Remove(NotificationData notificationEntity)
	{
		NotificationBarItemsGroup result = null;

		bool layoutRequired = false;

		foreach (var barItemsGroup in m_barItemsGroups)
		{
			// The search stops at the first group holding the notification; layoutRequired is true
			// only when that group emptied.
			if (barItemsGroup.RemoveNotification(notificationEntity, out layoutRequired))
			{
				result = barItemsGroup;
				break;
			}
		}

		// Not found, or the group still has items: nothing to relayout.
		if (!layoutRequired) return;
		
		m_barItemsGroups.Remove(result);
		UpdatePositions();
	}

    public void RemoveAll()
    {
	    // Destroy is deferred to the end of the frame, so the objects still exist right after this
	    // call.
	    foreach (var barItemsGroup in m_barItemsGroups)
	    {
		    Destroy(barItemsGroup.gameObject);
	    }
	    
	    m_barItemsGroups.Clear();
    }

    public void MarkAsReaded(NotificationData notificationEntity)
	{
		foreach (var barItemsGroup in m_barItemsGroups)
		{
			if (barItemsGroup.MaskAsReadedNotification(notificationEntity))
				break;
		}
	}

	/// <summary>
	/// Returns the list position of the first group holding the notification, or -1.
	/// </summary>
	private int GetBarItemsGroupForNotification(NotificationData notificationEntity)
	{
		for (var groupIndex = 0; groupIndex < m_barItemsGroups.Count; groupIndex++)
		{
			if (m_barItemsGroups[groupIndex].notifications.IndexOf(notificationEntity) != -1)
			{
				return groupIndex;
			}
		}

		return -1;
	}

	/// <summary>
	/// Returns the next notification in the same group or, after a group's last item, the first
	/// item of the next group, wrapping around. With three groups, the end of group 2 leads to
	/// group 0. With one group, it leads back to that group's first item. An unknown notification
	/// gives null.
	/// </summary>
	public NotificationData GetNextNotification(NotificationData notificationEntity)
	{
		var barItemIndex = GetBarItemsGroupForNotification(notificationEntity);

		if (barItemIndex == -1) return null;

		var group = m_barItemsGroups[barItemIndex];
		

		var nextNotification = group.GetNextNotification(notificationEntity);
		if (nextNotification != null) return nextNotification;
		
		var next = (barItemIndex + 1) % m_barItemsGroups.Count;
		var nextBarItem = m_barItemsGroups[next];
		
		return nextBarItem.notifications[0];
	}

    /// <summary>
    /// Stacks groups from the newest down. With a bar 400 high and a newest group 50 high, the
    /// first offset is 10 + 40 = 50, so its centre is at 200 - 50 - 25 = 125. The offset then grows
    /// by 50 + 10 to 110 for the next group.
    /// </summary>
    private void UpdatePositions()
	{
		RectTransform rectTransform = transform as RectTransform;
		float currentOffset = NotificationExtraSpacing + TopOffset;
		for (int i = m_barItemsGroups.Count - 1; i >= 0; --i)
		{
			RectTransform current = m_barItemsGroups[i].transform as RectTransform;
			current.localPosition = new Vector2(current.localPosition.x, rectTransform.rect.height / 2 - currentOffset - current.sizeDelta.y / 2);
			currentOffset += current.sizeDelta.y + NotificationExtraSpacing;
		}
	}

    public void GroupingPolicyChanged()
    {
	    // Skipped outside play mode, since the manager's list exists only at runtime.
	    if (!Application.isPlaying) return;
	    RemoveAll();
	    // Rebuilds every group under the current policy from the manager's full list.
	    foreach (var notificationData in NotificationManager.GetNotifications())
	    {
			Add(notificationData);
	    }
    }
}
