/*
 * Shows one airliner ramp as a candidate for a given flight. ShowRamp fills in the fixed details
 * and stores the flight, the ramp and two callbacks: the ramp number, size, coverage icon and the
 * airplane types the ramp supports. It then calls UpdateInfo, which the owner can run again.
 * UpdateInfo rechecks whether the ramp can take the flight now, enables or disables the assign
 * button and shows at most one problem caption. Assign reports the flight id and ramp id through
 * the choose callback. Hover reports true or false with the ramp id through the select callback,
 * and the go-to button pans the camera to the ramp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settings;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RampShortView : MonoBehaviour, IPointerClickHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler, IScrollItem
{
	/// <summary>
	/// Taken from the ramp's entity id in ShowRamp; UpdateInfo uses the same id to look the ramp up
	/// again.
	/// </summary>
	public ulong currentRampId
	{
		get
		{
			return this.m_rampId;
		}
	}

	private void Awake()
	{
		// If a button isn't assigned, no listener is added for it.
		this.m_assignButton?.onClick.AddListener(new UnityAction(this.OnAssignClicked));
		this.m_gotoButton?.onClick.AddListener(new UnityAction(this.OnGoToButton));
		// Maps the single-bit size values 1, 2, 4 and 8 to the indices 0 to 3.
		int sizeIndex = 0;
		this.m_sizeIndex.Add(1, sizeIndex++);
		this.m_sizeIndex.Add(2, sizeIndex++);
		this.m_sizeIndex.Add(4, sizeIndex++);
		this.m_sizeIndex.Add(8, sizeIndex++);
	}

	public void ShowRamp(AirlinerParking ramp, Settings.FlightSettings flightSettings, float approximateTime, Settings.AirplaneSettings settings, PendingFlightList.FlightLandStatus planeLandStatus, Action<string, ulong> choose, Action<bool, ulong> select)
	{
		this.m_rampNumber.text = LocalizationManager.GetLocalized("RAMP_NUMBER_STRING") + ramp.number.ToString();
		// Sizes are compared as integers: a ramp of size 4 takes a plane of size 2. UpdateInfo,
		// called at the end, replaces this sprite based on the fits flag, so this choice only
		// stands when UpdateInfo returns early.
		if ((int)ramp.sizeClass >= (int)settings.airplaneType.GetAirplaneSize())
		{
			this.m_rampSize.sprite = this.m_rampSizeValidSprites.GetSpriteForEnumValue((int)ramp.sizeClass);
		}
		else
		{
			this.m_rampSize.sprite = this.m_rampSizeInvalidSprites.GetSpriteForEnumValue((int)ramp.sizeClass);
		}
		this.m_rampSizeDescription.title = ramp.sizeClass.GetUIString();
		if (this.m_approximateTime != null)
		{
			// NaN and 0 both mean no estimate and show the localized not-available text; any other
			// value is read as minutes.
			if (!float.IsNaN(approximateTime) && approximateTime != 0f)
			{
				TimeSpan ts = TimeSpan.FromMinutes((double)approximateTime);
				this.m_approximateTime.text = StringFormatHelper.ToReadableString(ts, 2, true, FormatPeriod.All);
			}
			else
			{
				this.m_approximateTime.text = LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
			}
		}
		// The coverage value is used directly as an index into the ramp-type sprite list.
		this.m_rampType.sprite = this.m_rampTypeSprites.m_items[(int)ramp.coverage].sprite;
		this.m_planeSettings = settings;
		this.m_callback = choose;
		this.m_ramp = ramp;
		this.m_flightId = flightSettings.flightId;
		this.m_flightSettings = flightSettings;
		this.m_rampId = ramp.entity.id;
		this.m_requestedServices = this.m_flightSettings.desiredServices;
		this.m_planeLandStatus = planeLandStatus;
		this.m_allServices = ServicesManager.GetVisibleServicesList();
		Settings.AirplaneSettings.AirplaneT flightType = settings.airplaneType.GetAirplaneType();
		// Image i checks bit 16 << i, so the images stand for bits 16, 32, 64 and 128 in order.
		// Supported types get the normal sprite, the flight's own type gets the invalid sprite if
		// the ramp doesn't support it, and all other images are hidden.
		int firstTypeBit = 16;
		for (int i = 0; i < this.m_airplaneTypeImages.Length; i++)
		{
			Settings.AirplaneSettings.AirplaneT supportedType = (Settings.AirplaneSettings.AirplaneT)(firstTypeBit << i);
			if (ramp.supportedTypes.Any((Settings.AirplaneSettings.AirplaneType x) => ((int)x & (int)supportedType) != 0))
			{
				this.m_airplaneTypeImages[i].gameObject.SetActive(true);
				this.m_airplaneTypeImages[i].sprite = this.m_airplaneTypeSprites.GetSpriteForEnumValue((int)supportedType);
			}
			else if (flightType == supportedType)
			{
				this.m_airplaneTypeImages[i].gameObject.SetActive(true);
				this.m_airplaneTypeImages[i].sprite = this.m_airplaneInvalidTypeSprites.GetSpriteForEnumValue((int)supportedType);
			}
			else
			{
				this.m_airplaneTypeImages[i].gameObject.SetActive(false);
			}
		}
		// This callback fires on hover, not on a click.
		this.m_selected = select;
		this.m_serviceList.Setup(this.m_allServices);
		// Passes whether the limitReached bit is set in the incoming status; UpdateInfo then sets
		// or clears that same bit from its argument.
		this.UpdateInfo((this.m_planeLandStatus & PendingFlightList.FlightLandStatus.limitReached) > PendingFlightList.FlightLandStatus.allowed);
	}

	public bool UpdateInfo(bool planeLimit)
	{
		// Returns false and leaves the display as it is when the ramp can't be resolved by id or
		// its mode isn't OnDemand. TryGet writes straight into m_ramp, so a lost reference is looked up
		// again.
		if ((this.m_ramp == null && !ActorsManager.TryGet<AirlinerParking>(this.m_rampId, out this.m_ramp)) || this.m_ramp.mode != AirlinerParking.ScheduleMode.OnDemand)
		{
			return false;
		}
		if (planeLimit)
		{
			this.m_planeLandStatus |= PendingFlightList.FlightLandStatus.limitReached;
		}
		else
		{
			// -2 has every bit set except the lowest, so this clears bit 0 and keeps the other
			// status bits.
			this.m_planeLandStatus &= (PendingFlightList.FlightLandStatus)(-2);
		}
		AcceptanceInfo acceptanceInfo = this.m_ramp.CheckIfRampCanAccept(this.m_allServices, this.m_flightSettings, true);
		bool fits = acceptanceInfo.flags.HasFlag(AcceptanceInfo.Flags.fits);
		// A ramp the plane doesn't fit gets a dimmed size icon (alpha 0.4 by default) and the
		// invalid sprite.
		this.m_rampSize.color = (fits ? this.m_normalColor : this.m_transparentColor);
		this.m_rampSize.sprite = (fits ? this.m_rampSizeValidSprites.GetSpriteForEnumValue((int)this.m_ramp.sizeClass) : this.m_rampSizeInvalidSprites.GetSpriteForEnumValue((int)this.m_ramp.sizeClass));
		this.m_serviceList.ShowAcceptanceInfo(acceptanceInfo);
		bool isOnDemand = this.m_ramp.mode == AirlinerParking.ScheduleMode.OnDemand;
		// A problem is any of these: the ramp can't accept the flight right now, any land-status
		// flag differs from allowed, or the ramp isn't on demand. The assign button and the
		// problem groups always follow this one value.
		bool hasProblem = !acceptanceInfo.canAcceptRightNow || this.m_planeLandStatus != PendingFlightList.FlightLandStatus.allowed || !isOnDemand;
		this.m_assignButton.interactable = !hasProblem;
		foreach (GameObject gameObject in this.m_problemGroups)
		{
			gameObject.SetActive(hasProblem);
		}
		// Only one caption is shown, by priority: no runway, plane limit, ramp off, not connected,
		// occupied, not on demand. Failing the fits, services or surfacing flags disables the
		// button but leaves the text empty.
		string text = (this.m_planeLandStatus & PendingFlightList.FlightLandStatus.noRunway) != PendingFlightList.FlightLandStatus.allowed ? LocalizationManager.GetLocalized("NO_SUITABLE_RUNWAY_HAS_BEEN_FOUND_STRING") : ((this.m_planeLandStatus & PendingFlightList.FlightLandStatus.limitReached) != PendingFlightList.FlightLandStatus.allowed ? LocalizationManager.GetLocalized("MAX_PLANE_LIMIT_HAS_BEEN_REACHED_STRING") : (acceptanceInfo.flags.HasFlag(AcceptanceInfo.Flags.rampIsWorking) ? (acceptanceInfo.flags.HasFlag(AcceptanceInfo.Flags.rampIsConnnected) ? (acceptanceInfo.flags.HasFlag(AcceptanceInfo.Flags.canAccept) ? (isOnDemand ? string.Empty : LocalizationManager.GetLocalized("SCHEDULED_MODE_ONLY_STRING")) : LocalizationManager.GetLocalized("RAMP_OCCUPIED_STRING")) : LocalizationManager.GetLocalized("RAMP_IS_NOT_CONNECTED_STRING")) : LocalizationManager.GetLocalized("RAMP_IS_TURNED_OFF_STRING")));
		this.m_problemCaption.text = text;
		// The caption background shows only when a caption was picked.
		this.m_problemCaptionBackgound.enabled = !string.IsNullOrEmpty(text);
		// True tells the caller that the row's display was refreshed.
		return true;
	}

	/// <summary>
	/// Clears the hover flag without reporting false; the next pointer enter reports true again.
	/// </summary>
	private void OnDisable()
	{
		this.m_isShowing = false;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		if (!this.m_isShowing)
		{
			this.m_isShowing = true;
			// Reports true on enter and false on exit, once per change of state, together with the
			// ramp id.
			Action<bool, ulong> selected = this.m_selected;
			if (selected == null)
			{
				return;
			}
			selected(this.m_isShowing, this.m_rampId);
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (this.m_isShowing)
		{
			this.m_isShowing = false;
			Action<bool, ulong> selected = this.m_selected;
			if (selected == null)
			{
				return;
			}
			selected(this.m_isShowing, this.m_rampId);
		}
	}

	public void OnPointerClick(PointerEventData eventData)
	{
	}

	private void OnAssignClicked()
	{
		Action<string, ulong> callback = this.m_callback;
		if (callback == null)
		{
			return;
		}
		// Reachable only while the assign button is interactable, that is, when UpdateInfo found
		// no problem.
		callback(this.m_flightId, this.m_rampId);
	}

	private void OnGoToButton()
	{
		SoundManager.mainAudio.PlaySound("Play_CameraPan");
		// Uses the stored ramp reference and plays the pan sound before the camera moves.
		DependencyResolver.Get<SHCamera>(true).GoTo(this.m_ramp.position);
	}

	public void WillBeHidden()
	{
	}

	[SerializeField]
	private Color m_normalColor = Color.white;

	/// <summary>
	/// The tint for the size icon of a ramp the plane doesn't fit.
	/// </summary>
	[SerializeField]
	private Color m_transparentColor = new Color(1f, 1f, 1f, 0.4f);

	[SerializeField]
	private TMP_Text m_rampNumber;

	[SerializeField]
	private Image m_rampType;

	[SerializeField]
	private Image m_rampSize;

	[SerializeField]
	private ToolTipDescription m_rampSizeDescription;

	[SerializeField]
	private UnityEngine.UI.Image[] m_airplaneTypeImages;

	[SerializeField]
	private GameObject[] m_problemGroups;

	[SerializeField]
	private UnityEngine.UI.Image m_problemCaptionBackgound;

	[SerializeField]
	private TMP_Text m_problemCaption;

	[SerializeField]
	private SpriteListObject m_rampTypeSprites;

	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneTypeSprites;

	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneInvalidTypeSprites;

	[SerializeField]
	private EnumFlagsSpriteListObject m_rampSizeValidSprites;

	[SerializeField]
	private EnumFlagsSpriteListObject m_rampSizeInvalidSprites;

	[SerializeField]
	private ToolTipDescription m_rampIconDescription;

	[SerializeField]
	private Button m_assignButton;

	[SerializeField]
	private Button m_gotoButton;

	[SerializeField]
	private ServiceListGrid m_serviceList;

	[SerializeField]
	private TMP_Text m_approximateTime;

	private Action<string, ulong> m_callback;

	private List<CombinedServiceType> m_requestedServices = new List<CombinedServiceType>();

	private string m_flightId;

	private ulong m_rampId;

	/// <summary>
	/// Filled by ShowRamp. If the reference is lost, UpdateInfo fills it again through
	/// ActorsManager.
	/// </summary>
	private AirlinerParking m_ramp;

	private Settings.AirplaneSettings m_planeSettings;

	private Settings.FlightSettings m_flightSettings;

	/// <summary>
	/// Land-status flags for the flight; UpdateInfo rewrites only the limitReached bit.
	/// </summary>
	private PendingFlightList.FlightLandStatus m_planeLandStatus;

	private bool m_isShowing;

	private List<CombinedServiceType> m_allServices = new List<CombinedServiceType>();

	private Action<bool, ulong> m_selected;

	private Dictionary<int, int> m_sizeIndex = new Dictionary<int, int>();

	private ToolTipDescription[] m_serviceDescriptions;
}
