/*
 * Serializable notification record with level, type, caption, message, optional actor id and
 * viewed flag. Create is the public way to build one, and subclasses override windowName to pick
 * another window.
 */
using System;
using UnityEngine.Serialization;

[Serializable]
public class NotificationData : GlobalEntity
{
	public enum Level
	{
		Info,
		Warning,
		Fail
	}

	public enum Type
	{
		Business,
		Flight,
		Economy,
		Passengers,
		System
	}
	
	
	public Level level;
	public Type type;
	public string caption;
	public string message;
	/// <summary>
	/// Zero when no actor was given.
	/// </summary>
	public ulong associatedActor;
	/// <summary>
	/// Starts false and is set when the notification is marked as read.
	/// </summary>
	public bool viewed;
	

	/// <summary>
	/// Per-type options, stored and saved by NotificationManager.
	/// </summary>
	[Serializable]
	public class Settings
	{
		public bool openOnAppearance = true;
	}
	
	
	protected NotificationData(Level level, Type type, string caption, string message, ulong actorEntityId = 0ul)
	{
		this.level = level;
		this.type = type;
		this.caption = caption;
		this.message = message;
		associatedActor = actorEntityId;

		viewed = false;
	}


	public static NotificationData Create(Level level, Type type, string caption, string message, ulong actorEntityId = 0ul)
	{
		return new NotificationData(level, type, caption, message, actorEntityId);
	}

	/// <summary>
	/// Name of the window used to display this notification.
	/// </summary>
	public virtual string windowName => "BaseNotificationWindow";
}
