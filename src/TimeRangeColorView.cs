/*
 * Colours images by the day zones in which a time range starts and ends, and sets a localized
 * tooltip naming those day parts. ShowFlight passes the flight's start-time window to ShowPeriod,
 * which resolves the OperationalManager on first use.
 */
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Structures;

public class TimeRangeColorView : MonoBehaviour, IFlightView {

	[SerializeField]
	private Image m_image;
	[SerializeField]
	private Image m_secondImage;
	[SerializeField]
	private Image m_stripeImage;
	[SerializeField]
	private ColorListObject m_colors;
	[SerializeField]
	private UI.ToolTipDescription m_timeDescription;

	private OperationalManager m_operationalManager;

	public void ShowFlight(Settings.FlightSettings settings) {
		ShowPeriod(new IntRange(settings.minStartTime, settings.maxStartTime));
	}

	public void ShowPeriod(DrateLix.Structures.IntRange time)
	{
		if (m_operationalManager == null) {
			m_operationalManager = DrateLix.Utilities.DependencyResolver.Get<OperationalManager>(true);
		}

		// A range from 0 to exactly the minutes in a day hides the main and stripe images and
		// returns, leaving the colours and tooltip as they were.
		if(time.min==0 && time.max == UI.Day.MinutesInADay)
		{
			m_image.gameObject.SetActive(false);
			m_stripeImage.gameObject.SetActive(false);
			return;
		}
		m_image.gameObject.SetActive(true);
		m_stripeImage.gameObject.SetActive(true);
		// Only the start and end minutes are mapped to zones, so a range that passes through a
		// middle zone names just its two ends.
		var zoneStart = m_operationalManager.GetTimeZone(time.min);
		var zoneEnd = m_operationalManager.GetTimeZone(time.max);
		string startDaypart = null, endDaypart = null;
		// When both ends fall in the same zone, both images take that zone's colour and the
		// tooltip uses the single-part text.
		if(zoneStart == zoneEnd)
		{
			startDaypart = LocalizationManager.GetLocalized("PART_OF_DAY_" + zoneStart, zoneStart);
            var color = m_colors.GetColorForName(zoneStart);
            m_image.color = color;
			m_secondImage.color = color;
			m_timeDescription.title = string.Format(LocalizationManager.GetLocalized("FLIGHT_IS_ONLY_SUITABLE_DURING_X_HOURS_ONLY_STRING"), startDaypart);
        }
		else
		{
			// When the ends fall in different zones, the first image takes the start colour, the
			// second takes the end colour, and the tooltip names both parts.
			startDaypart = LocalizationManager.GetLocalized("PART_OF_DAY_" + zoneStart, zoneStart);
			endDaypart = LocalizationManager.GetLocalized("PART_OF_DAY_" + zoneEnd, zoneEnd);
			m_image.color = m_colors.GetColorForName(zoneStart);
			m_secondImage.color = m_colors.GetColorForName(zoneEnd);
			m_timeDescription.title = string.Format(LocalizationManager.GetLocalized("FLIGHT_IS_SUITABLE_FOR_X_TO_Y_HOURS_ONLY_STRING"), startDaypart, endDaypart);
		}
	}
}
