/*
 * Draws the previous day's flights as locked time slots on a timeline and keeps them current while
 * enabled. OnEnable builds slots for each flight from ContractsManager and registers as its stats
 * observer. FlightAdded, FlightIsOver, FlightOutdated and DayHasPassed then add, finalize, remove
 * or clone slots, and the first three also recount the summary texts. Update stretches in-progress
 * slots toward the current time and shows cancelled slots while the right mouse button is held,
 * unless they are pinned visible. OnDisable clears all slot lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game;
using DrateLix.Time;
using UnityEngine;
using UnityEngine.Extensions;

namespace UI {
public sealed class LastDayView : MonoBehaviour, ContractsManager.IContractsStatsObserver
{
	/// <summary>
	/// Cast to int for SetLockDescription, so the order matters: Normal is 0, Cancelled 1, Delayed
	/// 2, InProgress 3.
	/// </summary>
	public enum TimeSlotState
	{
		Normal,
		Cancelled,
		Delayed,
		InProgress,
	}

	/// <summary>
	/// Supplies live statistics and ramp rows. It must be set through SetDelegate before the view
	/// is enabled, because slot layout calls GetRampNumber.
	/// </summary>
	public interface IDataDelegate
	{
		FlightStatistics GetStat(string flightId);

		int GetRampNumber(ulong rampId);
	}

	[SerializeField] RectTransform   m_container                = default;
	[SerializeField] TimeSlot        m_timeSlotPrefab           = default;
	/// <summary>
	/// Seconds between progress refreshes in Update.
	/// </summary>
	[SerializeField] float m_updateThreshold = 0.03f;

    ContractsManager m_contractManager;
    AirlinesManager m_airlinerManager;
    /// <summary>
    /// Keyed by flight id. CreateStats and DayHasPassed index it directly, so a flight missing here
    /// throws.
    /// </summary>
    Dictionary<string, Settings.FlightSettings> m_flightSettings;
    /// <summary>
    /// In-progress slots that Update keeps stretching until FlightIsOver or FlightOutdated drops
    /// them.
    /// </summary>
    List<TimeSlot> m_progressFlights = new List<TimeSlot>();
	/// <summary>
	/// Cancelled slots, whose visibility follows m_cancelledAreShown.
	/// </summary>
	List<TimeSlot> m_cancelledFlights = new List<TimeSlot>();
	/// <summary>
	/// Every slot, clones included; used by the performed toggle and by outdated removal.
	/// </summary>
	List<TimeSlot> m_slots = new List<TimeSlot>();

	bool m_performedAreShown = true;
	float m_updateTimer;
	bool m_cancelledAreShown;
	/// <summary>
	/// True while ToggleCanceled pins cancelled slots visible; the right-mouse control is suspended
	/// meanwhile.
	/// </summary>
	bool m_cancelledAreStatic;

	LastDayView.IDataDelegate m_dataDelegate;

	// ============== Services to be shown
	[SerializeField] TMPro.TMP_Text m_servicesText = default;
	[SerializeField] TMPro.TMP_Text m_delayedText = default;
	[SerializeField] TMPro.TMP_Text m_earlyText = default;
	[SerializeField] TMPro.TMP_Text m_cancelledText = default;

	/// <summary>
	/// Rebuilt from zero on each UpdateTexts call.
	/// </summary>
	int m_totalFlights;
	int m_flightServiced;
	int m_delayed;
	int m_early;
	int m_cancelled;

	void Awake() {
        m_contractManager = DrateLix.Utilities.DependencyResolver.Get<ContractsManager>();
        m_airlinerManager = DrateLix.Utilities.DependencyResolver.Get<AirlinesManager>();
        m_flightSettings = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Game.FlightsDataManager>().flightSettings;
	}

	public void SetDelegate(LastDayView.IDataDelegate dataDelegate)
	{
		m_dataDelegate = dataDelegate;
	}

    void OnEnable() {

		foreach (FlightStatistics stats in m_contractManager.GetPreviousDayFlights())
		{
			CreateStats(stats);
		}

		m_updateTimer = 0f;
		// Registered after the initial slots exist; OnDisable removes it again, so registration
		// and removal stay paired.
		m_contractManager.AddStatsListener(this);

		UpdateTexts();
	}

	TimeSlot CreateStats(FlightStatistics stats)
	{
        var flightSettings = m_flightSettings[stats.flightId];

		TimeSlot slot = CreateTimeSlotView(stats, flightSettings);
		SetupSlotRect(slot, stats);
		m_slots.Add(slot);

		// When the current time of day is still before the actual start, a second slot shifted
		// left is added for the same flight.
		if (TimeManager.Now.TimeOfDay.TotalMinutes < stats.actualStartTime)
		{
			TimeSlot cloneSlot = CreateTimeSlotView(stats, flightSettings);
			SetupSlotRect(cloneSlot, stats, clone: true);
			m_slots.Add(cloneSlot);
		}

		return slot;
	}

	void SetupSlotRect(TimeSlot slot, FlightStatistics stats, bool clone = false) {
        
		RectTransform flightRect = slot.transform as RectTransform;

		flightRect.transform.SetParent(m_container);
		flightRect.transform.localScale = Vector3.one;

		int rampNumber = m_dataDelegate.GetRampNumber(stats.rampEntityId);
		// Example: an actualStartTime of 600 gives x = 600 × PixelsPerMinute. The clone sits 1632
		// pixels further left and may be negative, which the second branch of UpdateProgress
		// handles.
		float x = stats.actualStartTime * ScheduleWindow.PixelsPerMinute;
		x -= clone ? 1600f + 32f : 0f;
		
		// Rows go downward from the top: ramp 0 sits at -RampHeight and ramp 2 at -3 × RampHeight.
		flightRect.anchoredPosition = new Vector2(x, -ScheduleWindow.RampHeight * (rampNumber + 1));
		Debug.Log("pos = " + flightRect.anchoredPosition.ToString());
		slot.SetIsLocked(true);

		float timeLinePos = (float)TimeManager.Now.TimeOfDay.TotalMinutes * ScheduleWindow.PixelsPerMinute;

		slot.SetLockDescription((int)GetTimeSlotVisualState(stats.state));

		// Cancelled slots follow the cancelled flag and the listed other states follow the
		// performed flag. Only the two in-progress states are tracked for stretching, and they are
		// sized right away.
		switch (stats.state)
		{
			case FlightStatistics.State.Cancelled:
				slot.gameObject.SetActive(m_cancelledAreShown);
				m_cancelledFlights.Add(slot);
				break;

			case FlightStatistics.State.Normal:
				slot.gameObject.SetActive(m_performedAreShown);
				break;

			case FlightStatistics.State.Delayed:
				slot.gameObject.SetActive(m_performedAreShown);
				break;

			case FlightStatistics.State.NotScheduled:
				slot.gameObject.SetActive(m_performedAreShown);
				break;

			case FlightStatistics.State.InProgressDelayed:
				slot.gameObject.SetActive(m_performedAreShown);
				m_progressFlights.Add(slot);
				UpdateProgress(slot, timeLinePos);
				break;

			case FlightStatistics.State.InProgress:
				slot.gameObject.SetActive(m_performedAreShown);
				m_progressFlights.Add(slot);
				UpdateProgress(slot, timeLinePos);
				break;
		}
	}

	/// <summary>
	/// InProgressDelayed shares the Delayed look; NotScheduled and any unlisted state fall back to
	/// Normal.
	/// </summary>
	TimeSlotState GetTimeSlotVisualState(FlightStatistics.State state)
	{
		switch (state)
		{
			case FlightStatistics.State.Cancelled: return TimeSlotState.Cancelled;
			case FlightStatistics.State.Normal: return TimeSlotState.Normal;
			case FlightStatistics.State.Delayed: return TimeSlotState.Delayed;
			case FlightStatistics.State.InProgressDelayed: return TimeSlotState.Delayed;
			case FlightStatistics.State.InProgress: return TimeSlotState.InProgress;
			default:return TimeSlotState.Normal;
		}
	}

	void OnDisable()
	{
		m_slots.Clear();
		m_cancelledFlights.Clear();
		m_contractManager.RemoveStatsListener(this);
		m_progressFlights.Clear();
		m_container.Clear();
	}

	void Update()
	{
        // Subtracting the threshold instead of resetting the timer keeps the leftover time.
        // Refreshes then average one per threshold, but never more than one per frame.
        if (m_updateTimer > m_updateThreshold) {
			m_updateTimer -= m_updateThreshold;
			float timeLinePos = (float)TimeManager.Now.TimeOfDay.TotalMinutes * ScheduleWindow.PixelsPerMinute;

			m_progressFlights.ForEach(t => UpdateProgress(t, timeLinePos));
        }

		// Unless ToggleCanceled has pinned them, cancelled slots show only while the right mouse
		// button is held.
		if (!m_cancelledAreStatic)
		{
			bool show = Input.GetMouseButton(1);
			ShowCancelled(show);
		}

		m_updateTimer += Time.deltaTime;
	}

	public void TogglePerformed(bool show)
	{
		m_performedAreShown = show;
		foreach (var slot in m_slots)
		{
			// Visibility is decided from the delegate's current state rather than the state at
			// creation, so a flight now cancelled keeps the cancelled flag's visibility.
			var stat = m_dataDelegate.GetStat(slot.data.flightId);
			
			if (stat.state != FlightStatistics.State.Cancelled)
			{
				slot.gameObject.SetActive(show);
			}
		}
	}

	public void ToggleCanceled(bool show)
	{
		// Turning the pin off hides the cancelled slots; after that, Update returns them to
		// right-mouse control.
		if (m_cancelledAreStatic != show)
		{
			m_cancelledAreStatic = show;
			ShowCancelled(show);
		}
	}

	void ShowCancelled(bool show)
	{
		// Skips the SetActive pass when nothing changes, which matters because Update calls this
		// every frame.
		if (m_cancelledAreShown != show)
		{
			m_cancelledFlights.ForEach(t => t.gameObject.SetActive(show));
			m_cancelledAreShown = show;
		}
	}

	void UpdateProgress(TimeSlot t, float timePosition)
	{
		RectTransform slotRect = t.transform as RectTransform;

        float durationPixels = 0;

        // For a non-negative x, the width runs to the timeline, or to the end of the day when the
        // timeline is not past the start. For a negative x (a clone), the width runs to the
        // timeline while it is before x + EndOfTheDayPosition, and is otherwise the full
        // EndOfTheDayPosition.
        if (slotRect.anchoredPosition.x >= 0) {
            durationPixels = timePosition > slotRect.anchoredPosition.x ? timePosition - slotRect.anchoredPosition.x : ScheduleWindow.EndOfTheDayPosition - slotRect.anchoredPosition.x;
        } else {
			durationPixels = timePosition < (slotRect.anchoredPosition.x + ScheduleWindow.EndOfTheDayPosition) ? timePosition - slotRect.anchoredPosition.x :  ScheduleWindow.EndOfTheDayPosition;
        }

		FlightStatistics stat = m_dataDelegate.GetStat(t.data.flightId);
		// The slot only grows past its planned width. Example: 100 minutes at 2 px per minute
		// plans 200 px, so with x 400 a timeline at 700 gives 300 and stretches the slot, while
		// 550 gives 150 and leaves it. The values 2 and 3 match Delayed and InProgress in
		// TimeSlotState.
		if (durationPixels > t.data.duration * ScheduleWindow.PixelsPerMinute)
		{
			t.SetDurationPixels(durationPixels, t.data.shouldShowExtendedDuration);

			t.SetLockDescription(stat.state == FlightStatistics.State.InProgressDelayed ? 2 : 3);
		}
	}

	TimeSlot CreateTimeSlotView(FlightStatistics stats, Settings.FlightSettings flightSettings, bool willBeCancelled = false)
	{
		GameObject gameObject = GameObject.Instantiate(m_timeSlotPrefab.gameObject);
		gameObject.name = flightSettings.flightName;
		gameObject.SetActive(true);

		TimeSlot slot = gameObject.GetComponent<TimeSlot>();
        
		string airlineId = flightSettings.airlineName;

		Settings.AirlineSettings airlineSettings = m_airlinerManager.airlinesSettings[airlineId];

        // The actual duration is used once recorded; otherwise the estimate sizes the slot.
        int duration = stats.actualDuration > 0 ? stats.actualDuration : stats.estimatedDuration;

		TimeSlot.Data data = new TimeSlot.Data(flightSettings: flightSettings, type: TimeSlot.Type.Undraggable,
			price: stats.income.ToString(), colorType: airlineSettings.airlineClass,
			multiAirline: false, airLineName: airlineSettings.name,
			flightId: flightSettings.flightId, duration: duration,
			afterTime: 0, extendedDuration: Math.Max(0, stats.actualDuration - duration));

		slot.data = data; 

		RectTransform rt = slot.transform as RectTransform;
		// A zero pivot makes anchoredPosition the slot's bottom-left corner, which the x and width
		// calculations work from.
		rt.pivot = Vector2.zero;
		rt.localScale = Vector3.one;

		return slot;
    }

	public void FlightIsOver(FlightStatistics stats)
	{
		Debug.Log("flight over");

		// ToList takes a snapshot of the matches before they are finalized; removing them from the
		// progress list then stops Update from stretching them.
		m_progressFlights.Where(t => t.data.flightId == stats.flightId)
			.ToList().ForEach(FinalizeTimeSlot);
		m_progressFlights.RemoveAll(t => t.data.flightId == stats.flightId);
		UpdateTexts();
    }

	public void FlightAdded(FlightStatistics stats)
	{
		Debug.Log("flight added");

		CreateStats(stats);
		UpdateTexts();
    }

	public void FlightOutdated(FlightStatistics stats)
	{
		Debug.Log("flight over");

		// Clones share the flight id, so every slot of the flight is destroyed and dropped from
		// all three lists.
		var slots = m_slots.Where(t => t.data.flightId == stats.flightId).ToList();
		
		m_slots = m_slots.Except(slots).ToList();
		slots.ForEach(t => GameObject.Destroy(t.gameObject));

		m_progressFlights.RemoveAll(t => t.data.flightId == stats.flightId);
		m_cancelledFlights.RemoveAll(t => t.data.flightId == stats.flightId);

		UpdateTexts();
    }

	public void DayHasPassed()
	{
		foreach (var stats in m_contractManager.GetPreviousDayFlights())
		{
			var flightSettings = m_flightSettings[stats.flightId];

			// Only flights still running get a left-shifted clone; finished flights keep just
			// their existing slots.
			if (stats.state == FlightStatistics.State.InProgress ||
				stats.state == FlightStatistics.State.InProgressDelayed)
			{
				TimeSlot cloneSlot = CreateTimeSlotView(stats, flightSettings);
				SetupSlotRect(cloneSlot, stats, clone: true);
				m_slots.Add(cloneSlot);
			}
		}
	}

	void FinalizeTimeSlot(TimeSlot slot)
	{
		FlightStatistics stats = m_dataDelegate.GetStat(slot.data.flightId);
		// Final income and actual duration replace the values shown while the flight was running.
		slot.data.price = StringFormatHelper.ConvertToMoneyFormat((float)stats.income, 2);
		slot.data.duration = stats.actualDuration;
		slot.SetLockDescription((int)GetTimeSlotVisualState(stats.state));
		slot.UpdateData();
	}

	void UpdateTexts()
	{
		List<FlightStatistics> lastDayFlights = m_contractManager.GetPreviousDayFlights();

		m_totalFlights = 0;
		m_flightServiced = 0;
		m_delayed = 0;
		m_early = 0;
		m_cancelled = 0;

		foreach (FlightStatistics stats in lastDayFlights)
		{
			m_totalFlights++;

			// Only Normal, Cancelled and Delayed have their own counter. NotScheduled, InProgress
			// and unlisted states such as InProgressDelayed add only to the total, so 7 normal
			// flights out of 10 show as 7/10.
			switch (stats.state)
			{
				case FlightStatistics.State.Normal: m_flightServiced++; break;
				case FlightStatistics.State.Cancelled: m_cancelled++; break;
				case FlightStatistics.State.Delayed: m_delayed++; break;
				case FlightStatistics.State.NotScheduled: break;
				case FlightStatistics.State.InProgress: break;
			}
		}

		m_servicesText.text = $"{m_flightServiced}/{m_totalFlights}";
		m_delayedText.text = $"{m_delayed}";
		m_earlyText.text = $"{m_early}";
		m_cancelledText.text = $"{m_cancelled}";
	}
}
}
