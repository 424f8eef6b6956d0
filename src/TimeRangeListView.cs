/*
 * Shows which day zones a flight or contract time range touches by dimming the interval entries it
 * misses. When every zone is touched, the zone titles give way to an all-day title, and the range
 * can also be printed as hh:mm. Awake pairs each entry with the zone at the same index from
 * GetZones, colours and titles it, and builds a bitmask with one bit per entry.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

using DrateLix.Structures;

public class TimeRangeListView : MonoBehaviour, IFlightView, IContractView {
	[SerializeField]
	private float m_disabledAlpha = 0.7f;
	[SerializeField]
	private TimeIntervalObjects[] m_intervals;
	[SerializeField]
	private ColorListObject m_colors;
	[SerializeField]
	private TMP_Text m_allDayTitle;
    [SerializeField]
    private TMP_Text m_timeLabel;

	private OperationalManager m_operationalManager;
	private int m_fullDayResult;
	private List<string> m_intervalNames;

	[System.Serializable]
	public struct TimeIntervalObjects {
		public Image colorIcon;
		public CanvasGroup group;
		public TMP_Text title;
	}

	void Awake() {
		m_operationalManager = DrateLix.Utilities.DependencyResolver.Get<OperationalManager>(true);
		var list = m_operationalManager.GetZones();
		m_intervalNames = list;
		// The list index throws if GetZones returns fewer zones than there are interval entries.
		for (int i = 0; i < m_intervals.Length; i++)
		{
			m_intervals[i].colorIcon.color = m_colors.GetColorForName(list[i]);
			if (m_intervals[i].title != null)
			{
				m_intervals[i].title.text = m_operationalManager.GetTimeZoneLocalized(list[i]);
			}
		}	
		// With 4 entries the full mask is binary 1111, which is 15.
		for(int i=0;i<m_intervals.Length;i++)
		{
			m_fullDayResult |= (1 << i);
		}
	}

	public void ShowContract(Contract contract) {
		// Only the first sequence's start time is used, and a null first entry leaves the view
		// unchanged.
		var first = contract.settings.flightSequences[0];
		if (first != null) {
			ShowPeriod(first.startTime);
		}
	}

	public void ShowFlight(Settings.FlightSettings flight) {
		// The flight's range runs past the latest start time by the turnaround time.
		ShowPeriod(new IntRange(flight.minStartTime, flight.maxStartTime + flight.turnAroundTime));
	}

	public void ShowPeriod(IntRange range) {
		int result = 0;
		var zones = m_operationalManager.GetZonesForRange(range);
		// The bits are set in the same order as m_fullDayResult, so equality means every entry was
		// touched.
		for (int i = 0; i < m_intervals.Length; i++) {
			bool isEnabled = zones.Contains(m_intervalNames[i]);
			m_intervals[i].group.alpha = isEnabled ? 1 : m_disabledAlpha;
			if (isEnabled) {
				result |= (1 << i);
			}
		}
		var isAllDay = (result == m_fullDayResult);

		if (m_allDayTitle != null) {
			m_allDayTitle.gameObject.SetActive(isAllDay);
		}
		foreach (var zone in m_intervals) {
			if (zone.title != null) {
				zone.title.gameObject.SetActive(!isAllDay);
			}
		}
        if(m_timeLabel != null)
        {
            // Minutes are printed as hh:mm, so 390 to 1020 shows 06:30 -- 17:00.
            m_timeLabel.text = $"{range.min / 60:00}:{range.min % 60:00} -- {range.max / 60:00}:{range.max % 60:00}";
        }
	}
}
