/*
 * Game component that owns the list of notifications and exposes it through static methods routed
 * to the last awakened instance. Showing adds a notification to the list and the bar, raises the
 * count event, and may open its window according to per-type settings. It also records
 * string-keyed triggers with a time and entity id. Settings, notifications and triggers are
 * written into and read from save data; loading re-adds saved notifications without opening
 * windows.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;



public class NotificationManager : GameComponent, ISaveData
{
	#region TriggeredNotificationInfo

	/// <summary>
	/// Records when a keyed notification fired and for which entity.
	/// </summary>
	[Serializable]
	public class TriggeredNotificationInfo
	{
		public DateTime time;
		public ulong entityId;

		public TriggeredNotificationInfo(DateTime time, ulong entityId)
		{
			this.time = time;
			this.entityId = entityId;
		}
	}

	#endregion


	/// <summary>
	/// Set in Awake. Every static method goes through it, so they can only be used after an
	/// instance has woken.
	/// </summary>
	private static NotificationManager m_staticInstance;
	
	private List<NotificationData> m_notifications = new List<NotificationData>();

	/// <summary>
	/// Holds one entry per key; triggering a key again replaces the earlier entry.
	/// </summary>
	private Dictionary<string, TriggeredNotificationInfo> m_triggeredNotificationInfos = new Dictionary<string, TriggeredNotificationInfo>();

	[SerializeField] 
	private NotificationBar m_notificationBar;

	/// <summary>
	/// Must be created by NewGame or LoadGame before any notification is shown, since ShowInternal
	/// reads it.
	/// </summary>
	private Dictionary<NotificationData.Type, NotificationData.Settings> m_notificationSettings;

	/// <summary>
	/// Receives the current notification count.
	/// </summary>
	public Action<int> notificationsNumberChanged; 

	/// <summary>
	/// While set, ShowInternal drops notifications, including ones re-added on load.
	/// </summary>
	private bool m_isOff;
	
	
	protected override void Awake()
	{
		m_staticInstance = this;
		base.Awake();
		DependencyResolver.Add(this);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		DependencyResolver.Remove(this);
	}

	public static void TemporaryTurnOff(bool off)
	{
		m_staticInstance.m_isOff = off;
	}

	public static TriggeredNotificationInfo IsNotificationTriggered(string notificationKey) =>
		m_staticInstance.m_triggeredNotificationInfos.TryGetValue(notificationKey, out var info) ? info : null;

	public static TriggeredNotificationInfo NotificationTriggered(string notificationKey, DateTime time, ulong entityId)
	{
		// An empty or null key stores nothing and returns null.
		if (string.IsNullOrEmpty(notificationKey)) return null;
		var info = new TriggeredNotificationInfo(time, entityId);
		m_staticInstance.m_triggeredNotificationInfos[notificationKey] = info;
		return info;
	}

	public static void ResetTriggeredNotification(string notificationKey)
	{
		m_staticInstance.m_triggeredNotificationInfos.Remove(notificationKey);
	}

	/// <summary>
	/// Returns the entity id even when notifications are turned off and nothing was added.
	/// </summary>
	public static ulong Show(NotificationData entity, bool forceOpen = false)
	{
		m_staticInstance.ShowInternal(entity, forceOpen: forceOpen);
		return entity.id;
	}

	/// <summary>
	/// Info notifications never force their window open.
	/// </summary>
	public static void ShowInfo(NotificationData.Type type, string caption, string message, ulong actorEntityId = 0ul)
	{
		Show(NotificationData.Level.Info, type, caption, message, actorEntityId, false);
	}
	
	
	public static ulong ShowWarning(NotificationData.Type type, string caption, string message, ulong actorEntityId = 0ul, bool forceOpen = false)
	{
		return Show(NotificationData.Level.Warning, type, caption, message, actorEntityId, forceOpen);
	}
	
	public static void ShowFail(NotificationData.Type type, string caption, string message, ulong actorEntityId = 0ul)
	{
		Show(NotificationData.Level.Fail, type, caption, message, actorEntityId);
	}

	public static ulong Show(NotificationData.Level level, NotificationData.Type type, string caption, string message, ulong actorEntityId = 0ul, bool forceOpen = false)
	{
		var notification = NotificationData.Create(level, type, caption, message, actorEntityId);
		return Show(notification, forceOpen);
	}
	

	

	public static NotificationData GetNextNotification(NotificationData entity)
	{
		return m_staticInstance.GetNextNotificationInternal(entity);
	}

	public static void Remove(NotificationData entity)
	{
		m_staticInstance.RemoveInternal(entity);
	}

	public static void MarkAsReaded(NotificationData entity)
	{
		m_staticInstance.MarkAsReadedInternal(entity);
	}

	public static NotificationData.Settings GetSettings(NotificationData notification)
	{
		return m_staticInstance.GetSettingsInternal(notification);
	}

	public static IList<NotificationData> GetNotifications()
	{
		// Returns the internal list itself, so callers see later changes.
		return m_staticInstance.m_notifications;
	}

	

	public static void ShowInstantNotification(string text, float duration = 3f)
	{
		DrateLix.Utilities.DependencyResolver.Get<UIController>(true).ShowInstantToolTip(text, duration);
	}

	



	
	/// <summary>
	/// The list is updated before the bar, and the count event reports the new size.
	/// </summary>
	private void RemoveInternal(NotificationData entity)
	{
		m_notifications.Remove(entity);
		m_notificationBar.Remove(entity);
		notificationsNumberChanged?.Invoke(m_notifications.Count);
	}

	private void MarkAsReadedInternal(NotificationData entity)
	{
		m_notificationBar.MarkAsReaded(entity);
	}
	
	/// <summary>
	/// inform controls the count event. isLoading suppresses the window. forceOpen opens the window
	/// even if the type's settings say not to.
	/// </summary>
	private void ShowInternal(NotificationData entity, bool inform = true, bool isLoading = false, bool forceOpen = false)
	{
		if (m_isOff) return;
		
		m_notifications.Add(entity);

		m_notificationBar.Add(entity);
		if (inform)
		{
			notificationsNumberChanged?.Invoke(m_notifications.Count);
		}

		NotificationData.Settings settings = GetSettings(entity);
		if (forceOpen || settings.openOnAppearance)
		{
			if (!isLoading)
			{
				DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.ShowNotificationWindow(entity);
			}
		}
	}
	
	private NotificationData GetNextNotificationInternal(NotificationData entity)
	{
		return m_notificationBar.GetNextNotification(entity);
	}
	
	private NotificationData.Settings GetSettingsInternal(NotificationData notification)
	{
		// Missing types get default settings, which open on appearance; the defaults are stored so
		// they are saved with the game.
		if (!m_notificationSettings.TryGetValue(notification.type, out NotificationData.Settings settings))
		{
			settings = new NotificationData.Settings();
			m_notificationSettings[notification.type] = settings;
		}

		return settings;
	}

	public void NewGame(GameSetup gameSetup)
	{
		// Resets settings only; existing notifications and triggers stay.
		m_notificationSettings = new Dictionary<NotificationData.Type, NotificationData.Settings>();
		notificationsNumberChanged?.Invoke(m_notifications.Count);
	}

	public void SaveGame(SaveData saveData)
	{
		// Hands the live collections to the save data, not copies.
		saveData.notifications = m_notifications;
		saveData.triggeredNotifications = m_triggeredNotificationInfos;
		saveData.notificationSettings = m_notificationSettings;
	}

	public void PrepareToLoadGame()
	{
		// Clears the bar and the list so LoadGame does not duplicate entries.
		m_notificationBar.RemoveAll();
		m_notifications.Clear();
	}

	public void LoadGame(SaveData saveData)
	{
		m_notificationSettings = saveData.notificationSettings ?? new Dictionary<NotificationData.Type, NotificationData.Settings>();
		if (saveData.notifications != null)
		{
			foreach (var notification in saveData.notifications)
			{
				// Re-adds each notification without a count event or a window; a single count
				// event follows the loop.
				ShowInternal(notification, false, true);
			}
			notificationsNumberChanged?.Invoke(m_notifications.Count);
		}

		// A save without triggers starts with an empty table.
		m_triggeredNotificationInfos = saveData.triggeredNotifications ?? new Dictionary<string, TriggeredNotificationInfo>();
	}

	public void Loaded(SaveData saveData)
	{
	}

	public void NewGameLoaded(GameSetup gameSetup) { }

	/// <summary>
	/// Clears the list and the bar but raises no count event.
	/// </summary>
	public static void ClearNotifications()
	{
		m_staticInstance.m_notifications.Clear();
		m_staticInstance.m_notificationBar.RemoveAll();
	}
}
