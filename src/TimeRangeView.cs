/*
 * Enables one image per 360-minute day part when a start-time window allows that part, for a
 * single flight or for every sequence of a contract.
 */
using UnityEngine;
using DrateLix.Structures;
using UnityEngine.UI;
using System.Linq;

public class TimeRangeView : MonoBehaviour, IFlightView, IContractView {

	[SerializeField]
	private Image[] m_dayTimes;

	public void ShowFlight(Settings.FlightSettings flight) {
		for (int i = 0; i < m_dayTimes.Length; i++) {
			m_dayTimes[i].enabled = isDayPartAllowed(flight.minStartTime, flight.maxStartTime ,i);
		}
	}

	public void ShowContract(Contract contract) {
		for (int i = 0; i < m_dayTimes.Length; i++) {
			// A part is enabled only when every sequence's window includes it. With no sequences
			// Aggregate returns true, so every part is enabled.
			m_dayTimes[i].enabled = contract.settings.flightSequences.Aggregate(true, (a, x) => a && isDayPartAllowed(x.startTime, i));
		}
	}

	[System.Obsolete]
	public static bool isDayPartAllowed(IntRange startTime, int dayPartIndex) {
		return isDayPartAllowed(startTime.min, startTime.max, dayPartIndex);
	}

	[System.Obsolete]
	public static bool isDayPartAllowed(int minStartTime, int maxStartTime, int dayPartIndex) {
		int dayPartMin = minStartTime / 360;
		int dayPartMax = maxStartTime / 360;
		if (dayPartMin <= dayPartMax) {
			return (dayPartIndex >= dayPartMin && dayPartIndex <= dayPartMax);
		} else {
			return (dayPartIndex >= dayPartMin || dayPartIndex <= dayPartMax);
		}
	}
}
