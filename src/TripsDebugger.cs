/*
 * Keeps a capped list of trips with descriptions and draws them in the in-game inspector as
 * foldouts. Each foldout has a Highlight button that makes that trip the traffic manager's
 * highlighted trip.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;

public class TripsDebugger
{
	class TripWithDescription
	{
		public TrafficSystem.TripInfo tripInfo;
		public string description;

		private bool m_expanded = false;
		
		public TripWithDescription(TrafficSystem.TripInfo tripInfo, string description)
		{
			this.tripInfo = tripInfo;
			this.description = description;
		}

		public void DrawInspector(InGameInspector inspector)
		{
			m_expanded = inspector.Foldout(m_expanded, description);
			
			if(!m_expanded) return;
			
			inspector.indent++;

			GUILayout.BeginHorizontal();
			
			// Greys out Highlight when the trip object is null; GUI.enabled is restored right
			// after so the controls that follow stay usable.
			GUI.enabled = tripInfo.trip != null;
			
			if (GUILayout.Button("Highlight"))
			{
				DependencyResolver
					.Get<TrafficSystemManagerSystem>(true)
					.highlightedTrip = tripInfo.trip;
			}
			
			GUI.enabled = true;

			GUILayout.Button("Remove");
			
			GUILayout.EndHorizontal();
		}
	}

	private List<TripWithDescription> m_trips;

	private readonly int m_maxTripsCount;

	public TripsDebugger(int maxTripsCount = 20)
	{
		m_trips = new List<TripWithDescription>();
		m_maxTripsCount = maxTripsCount;
	}
	
	public void AddTripWithDescription(TripInfo tripInfo, string description)
	{
		// Reaching the cap empties the whole list rather than dropping the oldest entry. With the
		// default cap of 20, the 21st trip starts a fresh list of one.
		if (m_trips.Count >= m_maxTripsCount)
		{
			m_trips.Clear();
		}
		
		m_trips.Add(new TripWithDescription(tripInfo, description));
	}

	[InGameInspector.InGameInspectorAttribute]
	private void InGameInspector(InGameInspector inspector)
	{
		if (GUILayout.Button("Clear trips list"))
		{
			m_trips.Clear();
		}
		
		for (int i = 0; i < m_trips.Count; i++)
		{
			m_trips[i].DrawInspector(inspector);
		}
	}
}
