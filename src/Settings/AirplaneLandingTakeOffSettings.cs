/*
 * Loads landing and take-off maneuver profiles from a settings list and answers per-airplane-type
 * timing and distance questions from them. The constructor fetches the raw list through
 * SettingsProvider, and LoadConfigFromJson splits each row into a landing or take-off table keyed
 * by airplane type, then sorts each list by stage order. The public queries read those tables
 * lazily and memoize each result in a per-type cache dictionary, so a type is computed once for
 * the life of the instance. CalculateTimeTo walks consecutive waypoints between two stages, adding
 * each segment's length divided by its mean speed.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;

namespace Settings
{
public class AirplaneLandingTakeOffSettings
{

	/// <summary>
	/// Loading happens here, so every query can rely on both tables existing once the object is
	/// built.
	/// </summary>
	public AirplaneLandingTakeOffSettings() {
		var config = SettingsProvider.Get<List<System.Object>>(SettingsProvider.AirplaneLandingTakeOffConfig);
        LoadConfigFromJson(config);
    }


	/// <summary>
	/// Declaration order matters: LoadConfigFromJson uses the numeric values to choose landing
	/// versus take-off and to sort each list, so inserting or reordering members changes both.
	/// </summary>
	public enum ManeuverTypes {
		Spawn,
		Roundout,
		Flare,
		Touchdown,
		NosewheelGrounded,
		ReadyForTaxi,
		ReadyToTakeOff,
		Rotating,
		LiftOff,
		Climb,
		Exit
	}

	/// <summary>
	/// One waypoint of a profile, built from one config row; Dest and H are the two coordinates of
	/// the point, V its speed, and the "Pitch" column is stored in slope. A row missing any of the
	/// six keys throws KeyNotFoundException.
	/// </summary>
	public class AirplaneManeuver {
		
		public AirplaneSettings.AirplaneType airplaneType;
		public float Dest;
		public float height;
		public float slope;
		public float velocity;
		public ManeuverTypes stageType;

		public AirplaneManeuver(Dictionary<string, object> jsonData) {
			airplaneType = EnumUtils.EnumFromString<AirplaneSettings.AirplaneType>(Convert.ToString(jsonData["Airplane Type"] as string));
			Dest = Convert.ToSingle(jsonData["Dest"]);
			height = Convert.ToSingle(jsonData["H"]);
			slope = Convert.ToSingle(jsonData["Pitch"]);
			stageType = EnumUtils.EnumFromObject<ManeuverTypes>(jsonData["Stage Name"]);
			velocity = Convert.ToSingle(jsonData["V"]);
		}
	}

	
	// config
	private Dictionary<AirplaneSettings.AirplaneType, List<AirplaneManeuver> > m_airplaneLandings;
	private Dictionary<AirplaneSettings.AirplaneType, List<AirplaneManeuver>> m_airplaneTakeOffs;

	// cache
	private Dictionary<AirplaneSettings.AirplaneType, float> m_touchDownTime = new Dictionary<AirplaneSettings.AirplaneType, float>();
	private Dictionary<AirplaneSettings.AirplaneType, float> m_readyForTaxiTime = new Dictionary<AirplaneSettings.AirplaneType, float>();
	private Dictionary<AirplaneSettings.AirplaneType, float> m_readyForTaxiDistance = new Dictionary<AirplaneSettings.AirplaneType, float>();
	private Dictionary<AirplaneSettings.AirplaneType, float> m_readyForLiftOffTime = new Dictionary<AirplaneSettings.AirplaneType, float>();

	/// <summary>
	/// Time from Spawn to Touchdown on the landing profile, cached per type; a type with no landing
	/// rows throws KeyNotFoundException from the table lookup.
	/// </summary>
	public float TimeForTouchDown(AirplaneSettings.AirplaneType airplaneType)
	{
		float res;
		if (!m_touchDownTime.TryGetValue(airplaneType, out res))
		{
			var maneuvers = m_airplaneLandings[ airplaneType ];
			res = CalculateTimeTo(maneuvers, airplaneType, ManeuverTypes.Spawn, ManeuverTypes.Touchdown);
			m_touchDownTime.Add(airplaneType, res); 
		}
		return res;
	}
	// Returns current estimated time to be ready for taxi for the airplane - does not use any game logic!
	public float TimeForReadyForTaxi(AirplaneSettings.AirplaneType airplaneType)
	{
		float res;
		if (!m_readyForTaxiTime.TryGetValue(airplaneType, out res))
		{
			var maneuvers = m_airplaneLandings[ airplaneType ];
			// Measures only from Touchdown onward, so adding TimeForTouchDown gives the total from
			// spawn.
			res = CalculateTimeTo(maneuvers, airplaneType, ManeuverTypes.Touchdown, ManeuverTypes.ReadyForTaxi);
			m_readyForTaxiTime.Add(airplaneType, res); 
		}
		return res;
	}
	public float TimeForLiftOff(AirplaneSettings.AirplaneType airplaneType)
	{
		float res;
		if (!m_readyForLiftOffTime.TryGetValue(airplaneType, out res))
		{
			// Uses the take-off table, whose first stage after sorting is ReadyToTakeOff.
			var maneuvers = m_airplaneTakeOffs[ airplaneType ];
			res = CalculateTimeTo(maneuvers, airplaneType, ManeuverTypes.ReadyToTakeOff, ManeuverTypes.LiftOff);
			m_readyForLiftOffTime.Add(airplaneType, res); 
		}
		return res;
	}
	public float ReadyForTaxiDistance(AirplaneSettings.AirplaneType airplaneType)
	{
		float res;
		if (!m_readyForTaxiDistance.TryGetValue(airplaneType, out res))
		{
			// The landing list must contain a ReadyForTaxi stage; Find returns null otherwise, and
			// reading Dest then throws.
			res =  m_airplaneLandings[airplaneType].Find(man => man.stageType == ManeuverTypes.ReadyForTaxi).Dest;
			m_readyForTaxiDistance.Add(airplaneType, res); 
		}
		return res;
	}
	
	/// <summary>
	/// Returns the stored list itself, so changes made by a caller also affect later uncached
	/// calculations.
	/// </summary>
	public List<AirplaneManeuver> LandingForAirplaneType(AirplaneSettings.AirplaneType airplaneType)
	{
		return m_airplaneLandings[airplaneType];
	}
	
	public List<AirplaneManeuver> TakeOffForAirplaneType(AirplaneSettings.AirplaneType airplaneType)
	{
		return m_airplaneTakeOffs[ airplaneType ];
	}

	/// <summary>
	/// Sums segment times from the first row with the start stage to the first following row with
	/// the end stage. Example segment: previous Dest 1000, H 50, V 80; current Dest 400, H 0, V 70
	/// gives length sqrt(600² + 50²) ≈ 602.1 and mean speed 75, so ≈ 8.03 is added. A missing start
	/// stage gives 0; a missing end stage sums to the end of the list.
	/// </summary>
	private float CalculateTimeTo(List<AirplaneManeuver> maneuvers, 
	                              AirplaneSettings.AirplaneType airplaneType,
	                              ManeuverTypes start,
	                              ManeuverTypes end)
	{
		float timeTo = 0;
		bool started = false;

		for (int i = 0; i < maneuvers.Count; ++i)
		{
			AirplaneManeuver curManeuver = maneuvers[i];

			if (!started)
			{
				if (curManeuver.stageType == start)
				{
					started = true;
				}
			}
			else
			{
				// Safe because started is only set on an earlier iteration, so i is at least 1
				// here.
				AirplaneManeuver lastManeuver = maneuvers[i - 1];

				var avgVelocity = (lastManeuver.velocity + curManeuver.velocity) / 2;
				var distance = new Vector2(lastManeuver.Dest - curManeuver.Dest, lastManeuver.height - curManeuver.height).magnitude;

				timeTo += distance / avgVelocity;

				if (curManeuver.stageType == end)
				{
					break;
				}
			}
		}

		return timeTo / 60; //convert to minutes
	}
	/// <summary>
	/// Same walk as CalculateTimeTo but adds only segment lengths, with no speed or unit
	/// conversion.
	/// </summary>
	private float CalculateDistanceBetween(List<AirplaneManeuver> maneuvers, 
	                              AirplaneSettings.AirplaneType airplaneType,
	                              ManeuverTypes start,
	                              ManeuverTypes end)
	{
		float distance = 0;
		bool started = false;

		for (int i = 0; i < maneuvers.Count; ++i)
		{
			AirplaneManeuver curManeuver = maneuvers[i];

			if (!started)
			{
				if (curManeuver.stageType == start)
				{
					started = true;
				}
			}
			else
			{
				AirplaneManeuver lastManeuver = maneuvers[i - 1];

				var distanceBetween = new Vector2( lastManeuver.Dest - curManeuver.Dest,lastManeuver.height - curManeuver.height).magnitude;

				distance += distanceBetween;

				if (curManeuver.stageType == end)
				{
					break;
				}
			}
		}

		return distance;
	}

	private void LoadConfigFromJson(List<System.Object> jsonData)
	{

		m_airplaneLandings = new Dictionary<AirplaneSettings.AirplaneType, List<AirplaneManeuver>>();
		m_airplaneTakeOffs = new Dictionary<AirplaneSettings.AirplaneType, List<AirplaneManeuver>>();

		foreach (var data in jsonData)
		{
			var values = data as Dictionary<string, object>;

			if (values == null) continue;

			var curManeuver = new AirplaneManeuver( values );;
			// Stages numerically below ReadyToTakeOff (Spawn through ReadyForTaxi) go to the
			// landing table; ReadyToTakeOff through Exit go to the take-off table.
			Dictionary<AirplaneSettings.AirplaneType, List<AirplaneManeuver>>airplane = (int)curManeuver.stageType < (int)ManeuverTypes.ReadyToTakeOff 
				                                                                            ? m_airplaneLandings 
				                                                                            : m_airplaneTakeOffs;
			if (!airplane.ContainsKey( curManeuver.airplaneType ))
			{
				airplane[ curManeuver.airplaneType ] = new List<AirplaneManeuver>();
			}

			airplane[ curManeuver.airplaneType ].Add(curManeuver);

		}

		foreach(var dict in new[] {m_airplaneLandings, m_airplaneTakeOffs})
		{
			foreach(var list in dict)
			{
				// Orders rows by stage value, so rows read as Touchdown, Spawn, Flare become
				// Spawn, Flare, Touchdown; List.Sort is unstable, so rows sharing a stage may
				// swap.
				list.Value.Sort((AirplaneManeuver i1, AirplaneManeuver i2) => 
					        ( (int)i1.stageType <= (int)i2.stageType ) ? ((i1.stageType == i2.stageType)?(0):(-1)) : 1);

			}
		}
	}
}
}
