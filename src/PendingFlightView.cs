/*
 * Shows one pending flight as a card and reports what the user does with it. ShowFlight fills the
 * card from flight and airplane settings and stores a callback. Hover, expand, select and cancel
 * are each reported back through that callback as an EventType plus the flight id. The card
 * doesn't change its own width; the owner must call Expand. The owner calls UpdateInfo repeatedly
 * with the current time to drain the waiting bar and refresh the background. Awake wires things so
 * that clicking most tooltips flips the selection, while the airline and flight-name tooltips act
 * like the expand button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settings;
using DrateLix.Game;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PendingFlightView : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
{
	/// <summary>
	/// Set by ShowFlight and sent with every callback, so the owner can tell cards apart.
	/// </summary>
	public string flightId { get; private set; }

	private void Awake()
	{
		// wasPressed is assigned, not added to, so each of these handlers replaces any earlier
		// one.
		this.m_servicesGrid.input.wasPressed = new Action(this.OnSelectPressedAdditional);
		this.m_expandButton.onClick.AddListener(new UnityAction(this.OnExpandPressed));
		this.m_selectButton.onValueChanged.AddListener(new UnityAction<bool>(this.OnSelectPressed));
		this.m_cancelButton.onClick.AddListener(new UnityAction(this.OnCancelled));
		this.m_typeDescription.wasPressed = new Action(this.OnSelectPressedAdditional);
		this.m_sizeDescription.wasPressed = new Action(this.OnSelectPressedAdditional);
		// A fresh ToolTipDescription is added to the reward and penalty texts each time Awake
		// runs. Its only use here is to make clicks on those texts flip the selection.
		this.m_reward.gameObject.AddComponent<UI.ToolTipDescription>().wasPressed = new Action(this.OnSelectPressedAdditional);
		this.m_penalty.gameObject.AddComponent<UI.ToolTipDescription>().wasPressed = new Action(this.OnSelectPressedAdditional);
		this.m_airlineDescription.wasPressed = new Action(this.OnExpandPressed);
		this.m_flightDescrition.wasPressed = new Action(this.OnExpandPressed);
	}

	/// <summary>
	/// Only resizes the width and records the state; it raises no event. OnExpandPressed reads
	/// m_expanded to decide between Expanded and Shrinked, so the owner must call this after
	/// handling the event for the next press to flip.
	/// </summary>
	public void Expand(bool expand)
	{
		RectTransform rectTransform = base.transform as RectTransform;
		Vector2 sizeDelta = rectTransform.sizeDelta;
		sizeDelta.x = (expand ? this.m_lengthExpanded : this.m_lengthContracted);
		rectTransform.sizeDelta = sizeDelta;
		this.m_expanded = expand;
	}

	/// <summary>
	/// Picks a sprite name for the TextMeshPro &lt;sprite name=...&gt; tag in the type tooltip; an
	/// unmatched type falls back to the prop icon.
	/// </summary>
	private string GetIconNameByClassType(Settings.AirplaneSettings airplaneSettings)
	{
		string result = "airliner_prop";
		switch (airplaneSettings.airplaneType.GetAirplaneType())
		{
		case Settings.AirplaneSettings.AirplaneT.Prop:
			result = "airliner_prop";
			break;
		case Settings.AirplaneSettings.AirplaneT.Turbo:
			result = "airliner_turboprop";
			break;
		case Settings.AirplaneSettings.AirplaneT.Jet:
			result = "airliner_jet";
			break;
		case Settings.AirplaneSettings.AirplaneT.Sonic:
			result = "airliner_sonic";
			break;
		}
		return result;
	}

	public void ShowFlight(Settings.FlightSettings flightSettings, int flightLoad, Settings.AirplaneSettings airplaneSettings, DateTime disappear, bool canBeServed, Action<PendingFlightView.EventType, string> callback)
	{
		this.m_callback = callback;
		this.flightId = flightSettings.flightId;
		AirlineVisualSettings.Item value = AirlineVisualSettings.GetVisualsFor(this.m_airlineSettings, flightSettings.airlineName).Value;
		this.m_airlineIcon.sprite = value.logoSmall;
		// The callback and flightId are already replaced at this point. If the toggle was on, the
		// onValueChanged it fires reports Deselected for the new flight.
		this.m_selectButton.isOn = false;
		this.m_typeDescription.title = string.Format("<sprite name={0}> {1}\n", this.GetIconNameByClassType(airplaneSettings), airplaneSettings.title);
		this.m_airlineDescription.title = value.name;
		this.m_flightDescrition.title = flightSettings.flightName;
		this.m_flightTitle.text = flightSettings.flightName;
		this.m_disappear = disappear;
		// The start of the waiting window is worked back from its end. With disappear at 12:30 and
		// waitDuration 30, m_appear is 12:00 and m_durationSecond is 1800.
		this.m_appear = this.m_disappear.AddMinutes(-(double)flightSettings.waitDuration);
		this.m_durationSecond = (float)(this.m_disappear - this.m_appear).TotalSeconds;
		this.m_size.sprite = this.m_airplaneSizeIcons.GetSpriteForEnumValue((int)airplaneSettings.airplaneType.GetAirplaneSize());
		this.m_sizeDescription.title = airplaneSettings.airplaneType.GetAirplaneSize().GetUIString();
		this.m_icon.sprite = SpriteCache.GetSprite(airplaneSettings.iconName);
		List<CombinedServiceType> list = flightSettings.desiredServices;
		// Parking is taken out of the list used for the grid highlights and the amounts; the
		// reward tooltip below adds Parking separately.
		list.Remove(CombinedServiceType.Parking);
		this.m_allServices = ServicesManager.GetVisibleServicesList();
		this.m_servicesGrid.Setup(this.m_allServices);
		this.m_servicesGrid.ShowSelectedServices(list);
		// Amount slots line up by index with the visible services in the grid. A slot past that
		// list, a service the flight doesn't want, or a demand of 0 shows empty text instead of a
		// number.
		for (int i = 0; i < this.m_serviceAmount.Length; i++)
		{
			if (i < this.m_allServices.Count)
			{
				CombinedServiceType key = this.m_allServices[i];
				if (list.Contains(key))
				{
					int demand = flightSettings.services[key].GetDemand(flightLoad);
					this.m_serviceAmount[i].text = ((demand == 0) ? string.Empty : demand.ToString());
				}
				else
				{
					this.m_serviceAmount[i].text = string.Empty;
				}
			}
			else
			{
				this.m_serviceAmount[i].text = string.Empty;
			}
		}
		int turnAroundTime = flightSettings.turnAroundTime;
		if (turnAroundTime != 0)
		{
			// Formatted as hours and minutes: a 95-minute turnaround shows 1:35. A value of 0
			// shows the localized not-available text.
			this.m_turnAroundTimeTitle.text = TimeSpan.FromMinutes((double)turnAroundTime).ToString("h':'mm");
		}
		else
		{
			this.m_turnAroundTimeTitle.text = LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
		}
		// The reward tooltip is built by appending: a header, the landing-fee line, then one line
		// per service.
		this.m_rewardToolTip.title = LocalizationManager.GetLocalized("ESTIMATED_MONEY_FOR_SERVICES_STRING");
		this.m_rewardToolTip.title += string.Format(LocalizationManager.GetLocalized("LANDING_REWARD_STRING"), Settings.FlightSettings.GetLandingFee(airplaneSettings.airplaneType));
		Action<CombinedServiceType> addServiceReward = delegate(CombinedServiceType combined)
		{
			Settings.ServiceDemand serviceDemand = flightSettings.services[combined];
			// The service's average cost for this airplane type is floored to whole money units
			// before it is formatted.
			int averageCost = Mathf.FloorToInt(ServicesManager.GetAverageServiceCostForFlight(serviceDemand, serviceDemand.demand.average, airplaneSettings.airplaneType));
			this.m_rewardToolTip.title += string.Format(LocalizationManager.GetLocalized("SERVICE_REWARD_STRING"), ServiceTypeExtensions.GetUIString(combined), averageCost);
		};
		// The Parking line always comes first, followed by the lines for the desired services in
		// list order.
		addServiceReward(CombinedServiceType.Parking);
		flightSettings.desiredServices.ForEach(addServiceReward);
		int basePenalty = flightSettings.basePenalty;
		// Both branches set the pivot and the penalty's visibility, so a card reused for another
		// flight doesn't keep the previous layout. The reward's pivot y is 0 when a penalty is
		// shown and 0.5 when it stands alone.
		if (basePenalty > 0)
		{
			this.m_penalty.text = StringFormatHelper.ConvertToMoneyFormat((float)basePenalty, 2);
			this.m_penalty.gameObject.SetActive(true);
			this.m_reward.rectTransform.pivot = new Vector2(this.m_reward.rectTransform.pivot.x, 0f);
			this.m_penaltyToolTip.title = string.Format(LocalizationManager.GetLocalized("PENALTY_FOR_FAILING_TO_SERVICE_AIRLINER_OR_FOR_FAILING_TO_LAND_AIRLINER_STRING"), basePenalty);
		}
		else
		{
			this.m_reward.rectTransform.pivot = new Vector2(this.m_reward.rectTransform.pivot.x, 0.5f);
			this.m_penalty.gameObject.SetActive(false);
		}
		this.m_flightType.sprite = this.m_flightTypesIcons.GetSpriteForName(flightSettings.flightType);
		this.m_background.sprite = (canBeServed ? this.m_backgroundServicable : this.m_backgroundNotServicable);
		// The reward text sits in its own method so the owner can refresh it without rebuilding
		// the whole card.
		this.UpdateContractSpecificInfo(flightSettings);
	}

	public void UpdateContractSpecificInfo(Settings.FlightSettings flightSettings)
	{
		this.m_reward.text = StringFormatHelper.ConvertToMoneyFormat(flightSettings.averageHandlingReward, 0);
	}

	public void UpdateInfo(DateTime now, bool canBeServed)
	{
		// The background is refreshed on every tick, so a flight can switch between servicable and
		// not servicable while it waits.
		this.m_background.sprite = (canBeServed ? this.m_backgroundServicable : this.m_backgroundNotServicable);
		// This is the elapsed share of the waiting window, not clamped. With a 30-minute wait
		// (1800 s) and now 15 minutes after m_appear, elapsedShare is 0.5 and the bar is half full. After
		// m_disappear, elapsedShare exceeds 1.
		float elapsedShare = (float)(now - this.m_appear).TotalSeconds / this.m_durationSecond;
		// The bar starts full at m_appear and drains toward m_disappear.
		this.m_progress.fillAmount = 1f - elapsedShare;
		// The gradient is sampled at the remaining share, so its right end (1) is the colour of a
		// fresh flight and its left end (0) the colour near expiry.
		this.m_progress.color = this.m_progressGradient.Evaluate(1f - elapsedShare);
	}

	/// <summary>
	/// Clears the hover flag without reporting Unfocused. A later pointer enter then reports
	/// Focused again.
	/// </summary>
	public void OnDisable()
	{
		this.m_isShowing = false;
	}

	/// <summary>
	/// The m_isShowing guard makes enter and exit report only changes of state. The ternary here
	/// always yields Focused, and in OnPointerExit always Unfocused.
	/// </summary>
	public void OnPointerEnter(PointerEventData eventData)
	{
		if (!this.m_isShowing)
		{
			this.m_isShowing = true;
			if (this.m_callback != null)
			{
				this.m_callback(this.m_isShowing ? PendingFlightView.EventType.Focused : PendingFlightView.EventType.Unfocused, this.flightId);
			}
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (this.m_isShowing)
		{
			this.m_isShowing = false;
			if (this.m_callback != null)
			{
				this.m_callback(this.m_isShowing ? PendingFlightView.EventType.Focused : PendingFlightView.EventType.Unfocused, this.flightId);
			}
		}
	}

	private void OnCancelled()
	{
		if (this.m_callback != null)
		{
			this.m_callback(PendingFlightView.EventType.Canceled, this.flightId);
		}
	}

	private void OnExpandPressed()
	{
		if (this.m_callback != null)
		{
			// Reports the opposite of the current state. The width itself changes only when the
			// owner calls Expand.
			this.m_callback(this.m_expanded ? PendingFlightView.EventType.Shrinked : PendingFlightView.EventType.Expanded, this.flightId);
		}
	}

	private void OnToggleSelection()
	{
		// Flipping isOn sends the new value through onValueChanged to OnSelectPressed, which does
		// the reporting.
		this.m_selectButton.isOn = !this.m_selected;
	}

	/// <summary>
	/// m_selected mirrors the toggle. Every change of selection, including Select, Deselect and the
	/// additional click handlers, ends here and reports Selected or Deselected.
	/// </summary>
	private void OnSelectPressed(bool selected)
	{
		this.m_selected = selected;
		if (this.m_callback != null)
		{
			this.m_callback(this.m_selected ? PendingFlightView.EventType.Selected : PendingFlightView.EventType.Deselected, this.flightId);
		}
	}

	/// <summary>
	/// The target for clicks on the services grid and the tooltips wired in Awake. Flipping the
	/// toggle, rather than raising an event here, keeps the toggle and m_selected in step.
	/// </summary>
	private void OnSelectPressedAdditional()
	{
		this.m_selectButton.isOn = !this.m_selected;
	}

	internal void Select()
	{
		// Setting isOn raises onValueChanged only when the value changes, so selecting an already
		// selected card reports nothing.
		this.m_selectButton.isOn = true;
	}

	public void Deselect()
	{
		this.m_selectButton.isOn = false;
	}

	[SerializeField]
	private Image m_progress;

	[SerializeField]
	private Gradient m_progressGradient;

	[SerializeField]
	private Image m_flightType;

	[SerializeField]
	private UI.ToolTipDescription m_typeDescription;

	[SerializeField]
	private Image m_size;

	[SerializeField]
	private UI.ToolTipDescription m_sizeDescription;

	[SerializeField]
	private Image m_icon;

	[SerializeField]
	private Image m_airlineIcon;

	[SerializeField]
	private TMP_Text m_flightTitle;

	[SerializeField]
	private TMP_Text m_reward;

	[SerializeField]
	private UI.ToolTipDescription m_rewardToolTip;

	[SerializeField]
	private TMP_Text m_penalty;

	[SerializeField]
	private UI.ToolTipDescription m_penaltyToolTip;

	[SerializeField]
	private TMP_Text m_turnAroundTimeTitle;

	[SerializeField]
	private Button m_expandButton;

	[SerializeField]
	private Toggle m_selectButton;

	[SerializeField]
	private Button m_cancelButton;

	[SerializeField]
	private ServiceListGrid m_servicesGrid;

	[SerializeField]
	private ToolTipDescription[] m_serviceDescriptions;

	[SerializeField]
	private TMP_Text[] m_serviceAmount;

	[SerializeField]
	private EnumValuesSpriteListObject m_serviceIcons;

	[SerializeField]
	private SpriteListObject m_flightTypesIcons;

	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneSizeIcons;

	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneTypeIcons;

	[SerializeField]
	private AirlineVisualSettings m_airlineSettings;

	[SerializeField]
	private ToolTipDescription m_airlineDescription;

	[SerializeField]
	private ToolTipDescription m_flightDescrition;

	[SerializeField]
	private Image m_background;

	[SerializeField]
	private Sprite m_backgroundServicable;

	[SerializeField]
	private Sprite m_backgroundNotServicable;

	/// <summary>
	/// Card widths in RectTransform units, applied by Expand.
	/// </summary>
	public float m_lengthExpanded = 499f;

	public float m_lengthContracted = 78f;

	/// <summary>
	/// Replaced on each ShowFlight. A null callback silences every event.
	/// </summary>
	private Action<PendingFlightView.EventType, string> m_callback;

	private DateTime m_appear;

	private DateTime m_disappear;

	/// <summary>
	/// The denominator of the elapsed share in UpdateInfo.
	/// </summary>
	private float m_durationSecond;

	private bool m_isShowing;

	private bool m_expanded;

	private List<CombinedServiceType> m_allServices;

	private bool m_selected;

	private FlightsDataManager m_flightsDataManager;

	public enum EventType
	{
		Expanded,
		Shrinked,
		Selected,
		Deselected,
		Canceled,
		Focused,
		Unfocused
	}
}
