/*
 * Wraps a serializable flight entity and exposes its fields read-only, together with the settings
 * of that flight. The same entity is handed to the savable base class. It also formats the arrival
 * time and std for display.
 */
using System;
using DrateLix;

public class FlightData : DrateLix.SavableObject
{
	[Serializable]
	public class FlightDataEntity : SavableObjectEntity
	{
		public string settingsId;
		public string flightName;
		public DateTime std;
		public DateTime arrivalTime;
		public Type type;
		public int load;

		public FlightDataEntity(string settingsId, string flightName, DateTime std, DateTime arrivalTime, Type type)
		{
			this.settingsId = settingsId;
			this.flightName = flightName;
			this.std = std;
			this.arrivalTime = arrivalTime;
			this.type = type;
		}
	}
	
	/// <summary>
	/// Properties read straight from this entity, so changes to it show through them.
	/// </summary>
	public readonly FlightDataEntity entity;
	public Settings.FlightSettings flightSettings;
	public string settingsId => entity.settingsId;
	public string flightName => entity.flightName;
	public Type type => entity.type;
	public DateTime arrivalTime => entity.arrivalTime;
	public DateTime std => entity.std;

	public FlightData(FlightDataEntity entity, Settings.FlightSettings flightSettings) : base(entity)
	{
		this.entity = entity;
		this.flightSettings = flightSettings;
	}

	public string ShortString()
	{
		// Uses only the time of day. Example: arrival 09:05 and std 10:30 give "09:05/10:30".
		return $"{arrivalTime.TimeOfDay:hh\\:mm}/{std.TimeOfDay:hh\\:mm}";
	}

	public override string ToString()
	{
		// Adds the abbreviated day name and an hour without a leading zero to each time, unlike
		// ShortString.
		return $"({arrivalTime:ddd:H:mm}, {std:ddd:H:mm})";
	}

	public enum Type
	{
		Inbound,
		Outbound
	}
}
