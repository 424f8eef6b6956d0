/*
 * Shows details for one selected Airliner: title, flight name, airline colours and icons, schedule
 * times, time on the ramp and a scrollable list of its visible services. ShowInfoFor swaps the
 * tracked airliner through ForgetAirliner, wires the cancel and pin buttons, fills the view
 * through ShowAirliner and switches on trip highlighting in TrafficSystemManagerSystem. While a
 * trip is not pinned, the window follows the agent's trip events to keep the highlight on the
 * current trip; pinning drops those handlers. Update refreshes the ramp time at most once per game
 * minute, and the window closes itself when the airliner is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DrateLix.Airliners;
using DrateLix.Utilities;
using DrateLix.Time;
using DrateLix.Game.Actions;
using TrafficSystem;
using Settings;
using static Settings.AirplaneSettings;

public class AirplaneWindow : Window, IObjectInfoWindow
{
    [SerializeField] private TMP_Text m_caption;
    [SerializeField] private TMP_Text m_flightName;
    [SerializeField] private Image m_airlineIcon;
    [SerializeField] private Image m_airplaneIcon;    
    [SerializeField] private Image[] m_airlineColoredBackgrounds;
    
    [SerializeField] private TMP_Text m_timeOnRamp;
    [SerializeField] private TMP_Text m_arrivalTime;
    [SerializeField] private TMP_Text m_departureTime;

    [SerializeField] private ScrollRect m_serviceScrollView;
    [SerializeField] private ServiceViewItem m_servicePrefab;
    
    [SerializeField] private AirlineVisualSettings m_airlineVisualSettings;

    [SerializeField] private Color m_paxCurrentColor;
    [SerializeField] private Color m_paxTotalColor;
    [SerializeField] private int m_paxCurrentSize;

    [SerializeField] private Button m_releaseAirlinerButton;
    [SerializeField] private Image m_releaseAirlinerButtonBackground;
    [SerializeField] private Sprite m_cancelAirliner;
    [SerializeField] private Sprite m_releaseAirliner;
    [SerializeField] private Button m_cancelMovingButton;
    [SerializeField] private Button m_pinAirlinerPathButton;
    [SerializeField] private AirplaneTypeWidget m_airplaneTypeWidget;


    [SerializeField] private EnumFlagsSpriteListObject m_airplaneTypeSprites;
    [SerializeField] private EnumFlagsSpriteListObject m_airplaneSizeSprites;

    /// <summary>
    /// The airliner being shown, or null. ForgetAirliner always removes its destroy handler from
    /// it, but removes the trip handlers only when the trip is not pinned.
    /// </summary>
    private Airliner m_currentAirliner;
    private SHCamera m_camera;
    private GlobalSettingsManager m_globalSettings;

    /// <summary>
    /// Rows are read from this list by index, so after it is replaced the scroll count has to be
    /// reset, as ShowAirliner does.
    /// </summary>
    private List<IAirlinerService> m_services = new List<IAirlinerService>();
    private SmartScrollList<ServiceViewItem> m_serviceScroll;
    /// <summary>
    /// Game time after which Update refreshes the ramp and passenger data; ShowAirliner sets it one
    /// millisecond into the past to force a refresh on the next frame.
    /// </summary>
    private DateTime m_nextDataUpdate;
    private void Awake()
    {
        m_camera = DependencyResolver.Get<SHCamera>(true);
        m_globalSettings = DependencyResolver.Get<GlobalSettingsManager>(true);
        // The scroll list fills rows only when they are needed, through ServiceListProvider, which
        // reads m_services by index.
        m_serviceScroll = new SmartScrollList<ServiceViewItem>(m_serviceScrollView, m_servicePrefab, ServiceListProvider);

    }

    public bool isClosed
    {
        get
        {
            return !gameObject.activeSelf;
        }
    }

    /// <summary>
    /// The destroy handler is always removed. Trip handlers and the highlight are removed only for
    /// unpinned trips, because a pinned trip's handlers were already removed by the pin button or
    /// never added in ShowInfoFor.
    /// </summary>
    private void ForgetAirliner()
    {
        if (m_currentAirliner != null)
        {
            m_currentAirliner.OnDestroyEvent -= AirlinerHasGone;
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).GetPinnedStatusForHighlightedTrip(m_currentAirliner.id))
            {
                m_currentAirliner.trafficAgent.newTripStarted -= NewTripStarted;
                m_currentAirliner.trafficAgent.tripFinishedEvent -= TripFinished;

                // The trip can be null between trips, so the piece handler is detached only when a
                // trip exists.
                if (m_currentAirliner.trafficAgent.trip != null)
                {
                    m_currentAirliner.trafficAgent.trip.NextPieceCaptured -= NextPieceCaptured;
                }
                HighlightAirlinerTrip(m_currentAirliner, null, false);
            }
            m_currentAirliner = null;
        }
    }

    /// <summary>
    /// The release button and its background are hidden before the flight is cancelled so the
    /// button cannot be pressed twice. An airliner with a flight dispatcher must be shown.
    /// </summary>
    public void FreeAirliner()
    {
        m_releaseAirlinerButton.gameObject.SetActive(value: false);
        m_releaseAirlinerButtonBackground.gameObject.SetActive(value: false);
        m_currentAirliner.flightDispatcher.CancelFlight();
    }

    public bool IsShowingInfoFor(IClickableObject obj)
    {
        // The cast gives null for anything that is not an airliner. The first check stops a null
        // current airliner from matching that null.
        return m_currentAirliner != null && m_currentAirliner == obj as Airliner;
    }

    public bool ShowInfoFor(IClickableObject obj)
    {
        Airliner airliner = obj as Airliner;
        if (airliner == null)
        {
            return false;
        }

        // ForgetAirliner must run before the new airliner is stored, so the old airliner's
        // handlers and highlight are released.
        ForgetAirliner();
        m_currentAirliner = airliner;
        m_currentAirliner.OnDestroyEvent += AirlinerHasGone;
        // The pinned state sets the button's look and also decides whether this window tracks trip
        // events itself.
        bool isPinned = DependencyResolver.Get<TrafficSystemManagerSystem>(true).GetPinnedStatusForHighlightedTrip(m_currentAirliner.id);


        m_pinAirlinerPathButton.GetComponent<PushButton>().pushed = isPinned;
        if (!isPinned)
        {
            m_currentAirliner.trafficAgent.newTripStarted += NewTripStarted;
            m_currentAirliner.trafficAgent.tripFinishedEvent += TripFinished;

            if (m_currentAirliner.trafficAgent.trip != null)
            {
                m_currentAirliner.trafficAgent.trip.NextPieceCaptured += NextPieceCaptured;
            }
        }

        // Without a flight dispatcher the service list is empty, so no rows are shown and the
        // release button stays hidden.
        m_services = airliner.flightDispatcher != null ? airliner.flightDispatcher.visibleServices : new List<IAirlinerService>();
        AirplaneSize size = airliner.airplaneSettings.size;
        AirplaneT airplaneType = airliner.airplaneSettings.airplaneType.GetAirplaneType();
        m_airplaneTypeWidget.ShowSupported(airliner.airplaneSettings.airplaneType);

        if (m_cancelMovingButton != null)
        {
            // Listeners are cleared first because ShowInfoFor runs for each newly selected
            // airliner; without clearing, one click would run the handler once for every earlier
            // selection.
            m_cancelMovingButton.onClick.RemoveAllListeners();
            m_cancelMovingButton.onClick.AddListener(() =>
            {
                // The agent is forced onto its next lane only while the current action is a
                // traffic-system move.
                if (m_currentAirliner.currentAction is ActionMoveTS && (m_currentAirliner.currentAction as ActionMoveTS) != null)
                {
                    m_currentAirliner.trafficAgent.ForceMovementToNextLane();
                }
            });
        }

        if (m_pinAirlinerPathButton != null)
        {
            m_pinAirlinerPathButton.onClick.RemoveAllListeners();
            m_pinAirlinerPathButton.onClick.AddListener(() =>
            {
                // With no active trip there is nothing to pin, so the click changes nothing.
                if (m_currentAirliner.trafficAgent.trip == null)
                {
                    return;
                }
                TrafficSystemManagerSystem trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true);
                bool wasPinned = trafficSystemManager.GetPinnedStatusForHighlightedTrip(m_currentAirliner.id);

                trafficSystemManager.SetPinnedForHighlightedTrip(m_currentAirliner.id, !wasPinned);
                m_pinAirlinerPathButton.GetComponent<PushButton>().pushed = !wasPinned;

                // Pinning removes the trip handlers and leaves the highlight as it is; unpinning
                // adds them back so the window follows new trips and trip pieces again.
                if (!wasPinned)
                {

                    m_currentAirliner.trafficAgent.newTripStarted -= NewTripStarted;
                    m_currentAirliner.trafficAgent.tripFinishedEvent -= TripFinished;

                    if (m_currentAirliner.trafficAgent.trip != null)
                    {
                        m_currentAirliner.trafficAgent.trip.NextPieceCaptured -= NextPieceCaptured;
                    }
                }
                else
                {
                    m_currentAirliner.trafficAgent.newTripStarted += NewTripStarted;
                    m_currentAirliner.trafficAgent.tripFinishedEvent += TripFinished;

                    if (m_currentAirliner.trafficAgent.trip != null)
                    {
                        m_currentAirliner.trafficAgent.trip.NextPieceCaptured += NextPieceCaptured;
                    }
                }
            });
        }

        ShowAirliner(airliner);
        // The highlight is switched on here only for unpinned trips; a pinned trip's highlight is
        // left as the traffic system holds it.
        if (!isPinned)
        {
            HighlightAirlinerTrip(airliner, airliner.trafficAgent.trip, true);
        }
        return true;
    }

    public void Locate()
    {
        m_camera.GoTo(m_currentAirliner.transform.position);
    }

    private void CancelledService(IAirlinerService airlinerService)
    { 
        m_currentAirliner.flightDispatcher.CancelService(airlinerService);
    }

    private void ShowAirliner(Airliner airliner)
    {
        var serviceIsLeft = false;
        // The release button shows, with the cancel sprite, only while at least one visible
        // service is neither done nor cancelled. When the button is hidden its sprite is still set
        // to the release image.
        foreach (ICancellableService service in m_services)
        {
            if (!service.done && !service.cancelled)
            {
                serviceIsLeft = true;
                break;
            }
        }
        m_releaseAirlinerButton.gameObject.SetActive(serviceIsLeft);
        m_releaseAirlinerButtonBackground.gameObject.SetActive(serviceIsLeft);
        m_releaseAirlinerButton.image.sprite = serviceIsLeft ? m_cancelAirliner : m_releaseAirliner;

        m_caption.text = airliner.airplaneSettings.title;
        m_flightName.text = airliner.flightName;

        // Airline visuals are found by matching the entity's airline name against the names of the
        // settings items.
        var airlineVisuals = Array.Find(m_airlineVisualSettings.m_items, x => x.name == airliner.entity.airline);
        if (m_airlineColoredBackgrounds != null)
            Array.ForEach(m_airlineColoredBackgrounds, x => x.color = airlineVisuals.contractBackground);
        m_airlineIcon.sprite = airlineVisuals.logoSmall;
        m_airplaneIcon.sprite = SpriteCache.GetSprite(airliner.airplaneSettings.iconName);

        // Times are filled in only when a dispatcher exists; for on-demand inbound flights a
        // localized not-available text replaces the departure time.
        if (airliner.flightDispatcher != null)
        {
            m_arrivalTime.text = airliner.flightDispatcher.timeSlot.inboundFlightData.arrivalTime.ToShortTimeString();
            if (airliner.flightDispatcher.timeSlot.inboundFlightData.flightSettings.onDemand)
            {
                m_departureTime.text = LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
            }
            else
            {
                m_departureTime.text = airliner.flightDispatcher.timeSlot.outboundFlightData.std.ToShortTimeString();
            }
        }
        

        UpdatePassengersNumbers(m_currentAirliner);

        // The count is set before UpdateVisibleItems so the rows are rebuilt for the new service
        // list.
        m_serviceScroll.SetCount(m_services.Count);
        m_serviceScroll.UpdateVisibleItems();
        // without knowing when actual changes to size is happen fixing rect height and resetting scrollrect after two frames to be sure that they occured
        if (gameObject.activeSelf)
            StartCoroutine(UpdateViewRectHeight());

        m_nextDataUpdate = TimeManager.Now.AddMilliseconds(-1);
    }

    private void HighlightAirlinerTrip(Airliner airliner, Trip trip, bool highlightIsOn)
    {
        DependencyResolver.Get<TrafficSystemManagerSystem>(true).SetHighlightForTrip(airliner.id, trip, highlightIsOn);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Unity does not run coroutines on an inactive object, so ShowAirliner skips the reset
        // then and OnEnable makes up for it.
        if(m_currentAirliner != null)
            StartCoroutine(UpdateViewRectHeight());
    }

    /// <summary>
    /// Waits two frames so the layout changes can take effect, then resets the scroll position.
    /// </summary>
    private IEnumerator UpdateViewRectHeight()
    {
        yield return null;
        yield return null;

        m_serviceScroll.ResetScroll();
    }

    /// <summary>
    /// Each visible row shows the service at its index and passes its cancel event to
    /// CancelledService, which cancels through the current airliner's dispatcher.
    /// </summary>
    private void ServiceListProvider(int index, ServiceViewItem t)
    {
        t.ShowService(m_services[index]);
        t.cancelledEvent = CancelledService;
    }

    void Update()
    {
        // m_nextDataUpdate moves one game minute ahead after each refresh, so the labels update at
        // most once per game minute instead of every frame.
        if(m_currentAirliner != null && m_nextDataUpdate < TimeManager.Now)
        {
            UpdateTimeOnRamp(m_currentAirliner);
            UpdatePassengersNumbers(m_currentAirliner);
            m_nextDataUpdate = TimeManager.Now.AddMinutes(1);
        }
    }

    /// <summary>
    /// DateTime.MaxValue marks a ramp time that has not happened yet. After departure the span is
    /// fixed at departure minus arrival; while the airliner is on the ramp it grows from arrival to
    /// now; before arrival it stays zero. Only Hours and Minutes go into the text, so a span of 1
    /// day, 2 hours and 5 minutes shows as 2 and 5.
    /// </summary>
    private void UpdateTimeOnRamp(Airliner airliner)
    {
        TimeSpan span = new TimeSpan();
        if(airliner.entity.depaturedFromRampTime != DateTime.MaxValue)
        {
            span = airliner.entity.depaturedFromRampTime - airliner.entity.arrivedOnRampTime;
        }
        else if(airliner.entity.arrivedOnRampTime != DateTime.MaxValue)
        {
            span = TimeManager.Now - airliner.entity.arrivedOnRampTime;
        }

        m_timeOnRamp.text = string.Format(LocalizationManager.GetLocalized("AIRPLANE_WINDOW_TIME_ON_RAMP_STRING"), span.Hours, span.Minutes);
    }

    private void UpdatePassengersNumbers(Airliner airliner)
    {

    }

    /// <summary>
    /// Builds rich text that shows the current count in its own colour and size, then a slash and
    /// the total in the total colour; for example 12 of 180 shows 12 followed by /180.
    /// </summary>
    private string GetRtfForPassengers(int left, int total)
    {
        return string.Format("<color=#{2}><size={3}>{0}</size></color><color=#{4}>/{1}</size></color>", left, total, ColorUtility.ToHtmlStringRGB(m_paxCurrentColor), m_paxCurrentSize, ColorUtility.ToHtmlStringRGB(m_paxTotalColor));
    }

    /// <summary>
    /// Runs on the airliner's destroy event: the handlers are released first, then the window
    /// closes.
    /// </summary>
    private void AirlinerHasGone()
    {
        ForgetAirliner();
        CloseWindow();
    }

    /// <summary>
    /// Each time the trip captures its next piece, the traffic system refreshes the highlight for
    /// this airliner.
    /// </summary>
    private void NextPieceCaptured(Trip trip)
    {
        DependencyResolver.Get<TrafficSystemManagerSystem>(true).UpdateHighlightedTrip(m_currentAirliner.id);
    }

    /// <summary>
    /// The new trip is highlighted and its piece event is handled; TripFinished removes the handler
    /// from the finished trip.
    /// </summary>
    private void NewTripStarted(Trip trip, string[] creators)
    {
        HighlightAirlinerTrip(m_currentAirliner, trip, true);
        trip.NextPieceCaptured += NextPieceCaptured;
    }

    /// <summary>
    /// When a trip ends, its piece handler is detached, the highlight is switched off and the pin
    /// button is shown as not pushed.
    /// </summary>
    private void TripFinished(Trip finishedTrip)
    {
        finishedTrip.NextPieceCaptured -= NextPieceCaptured;
        HighlightAirlinerTrip(m_currentAirliner, null, false);
        m_pinAirlinerPathButton.GetComponent<PushButton>().pushed = false;
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    /// <summary>
    /// Closing releases the airliner, so its handlers no longer call into a closed window.
    /// </summary>
    public override void WindowWillBeClosed()
    {
        ForgetAirliner();
    }
    public override void WindowStatusChanged(bool isActive)
    {
    }
}
