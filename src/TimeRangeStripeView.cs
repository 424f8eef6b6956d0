/*
 * Shows a flight's start-time window as a two-colour stripe graphic coloured by the zones of its
 * start and end minutes, with a localized tooltip naming those day parts. A full-day range hides
 * the whole game object, and any other range shows it again. The OperationalManager is resolved on
 * first use.
 */
using DrateLix.Structures;
using UI;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(StripeGraphics))]
public class TimeRangeStripeView : MonoBehaviour, IFlightView {

	[SerializeField]
	private StripeGraphics m_stripes;
	[SerializeField]
	private ColorListObject m_colors;
	[SerializeField]
	private ToolTipDescription m_timeDescription;

	private OperationalManager m_operationalManager;

	public void ShowFlight(Settings.FlightSettings settings) {
		ShowPeriod(new IntRange(settings.minStartTime, settings.maxStartTime));
	}

	public void ShowPeriod(DrateLix.Structures.IntRange time)
	{
		if (m_operationalManager == null) {
			m_operationalManager = DrateLix.Utilities.DependencyResolver.Get<OperationalManager>(true);
		}
		// Full day means exactly 0 to Day.MinutesInADay. Any other range, even one minute short of
		// that, is drawn.
		if(time.min == 0 && time.max == Day.MinutesInADay)
		{
			gameObject.SetActive(false);
			return;
		}
		gameObject.SetActive(true);
		// Only the start and end minutes are mapped to zones.
		var zoneStart = m_operationalManager.GetTimeZone(time.min);
		var zoneEnd = m_operationalManager.GetTimeZone(time.max);
		string startDaypart = null, endDaypart = null;
		// When both ends share a zone, both stripe slots get its colour before DataUpdated is
		// called, and the tooltip uses the single-part text.
		if(zoneStart == zoneEnd)
		{
			startDaypart = LocalizationManager.GetLocalized("PART_OF_DAY_" + zoneStart, zoneStart);
            var color = m_colors.GetColorForName(zoneStart);
            m_stripes.colors[0] = color;
            m_stripes.colors[1] = color;
			m_stripes.DataUpdated();
			m_timeDescription.title = string.Format(LocalizationManager.GetLocalized("FLIGHT_IS_ONLY_SUITABLE_DURING_X_HOURS_ONLY_STRING"), startDaypart);
        }
		else
		{
			// Otherwise slot 0 takes the start zone's colour, slot 1 takes the end zone's colour,
			// and the tooltip names both parts.
			startDaypart = LocalizationManager.GetLocalized("PART_OF_DAY_" + zoneStart, zoneStart);
			endDaypart = LocalizationManager.GetLocalized("PART_OF_DAY_" + zoneEnd, zoneEnd);
			m_stripes.colors[0] = m_colors.GetColorForName(zoneStart);
			m_stripes.colors[1] = m_colors.GetColorForName(zoneEnd);
			m_stripes.DataUpdated();
			m_timeDescription.title = string.Format(LocalizationManager.GetLocalized("FLIGHT_IS_SUITABLE_FOR_X_TO_Y_HOURS_ONLY_STRING"), startDaypart, endDaypart);
		}
	}
}
