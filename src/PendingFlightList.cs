/*
 * Runs a UI panel that lists pending on-demand flight contracts and, for the selected one, a
 * scrollable list of on-demand ramps where it can be placed. AddContract and RemoveContract create
 * and drop pooled PendingFlightView rows. Row events are routed through
 * SubViewStateHasBeenChanged, which drives selection, expansion and the ramp list. Update stays
 * idle until OnGameReady. After that it rebuilds a flight-to-ramp compatibility table every 30
 * frames, or on the next frame after anything sets m_needUpdateInfo, and then refreshes every row.
 * Accepting a flight on a ramp and dismissing flights are issued as commands through
 * CommandManager. The landed-plane limit and arrival-runway availability are folded into a
 * FlightLandStatus that each ramp row receives.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Classes.Core;
using Settings;
using DrateLix.Game;
using DrateLix.Utilities;
using Classes.Core.Input.Binding;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UI;
using TimeManager = DrateLix.Time.TimeManager;
using System;
using DrateLix.Game.Buildings;
using DrateLix.Commands;

/// <summary>
/// Registers itself with ObserversManager for game-ready, per-frame update and operational events,
/// and with the contracts manager and construction manager for their callbacks.
/// </summary>
public class PendingFlightList : MonoBehaviour, GameReadyEvent, ContractsManager.IOnDemandContracts, OperationalManager.IListener, AirplanesManager.IObserver, IGameUpdate
{
    [SerializeField]
    private RectTransform m_flightsContainer;
    [SerializeField]
    private PendingFlightView m_flightPrefab;
    [SerializeField]
    private RectTransform m_flightsCacheContainer;
    [SerializeField]
    private RectTransform m_rampList;
    [SerializeField]
    private RectTransform m_rampContainer;
    [SerializeField]
    private RampShortView m_rampPrefab;
    [SerializeField]
    private RectTransform m_rampCacheContainer;
    [SerializeField]
    private GameObject m_noRampSign;
    [SerializeField]
    private Button m_expandButton;
    [SerializeField]
    private int m_maxRampToShow = 20;
    [SerializeField]
    private int m_maxFlightToShow = 30;
    [SerializeField]
    private bool m_showOnFocus = false;
    [SerializeField]
    private Button m_cancellAllButton;
    [SerializeField]
    private ScrollRect m_rampsScrollView;
    [SerializeField]
    private RectTransform m_collapsedHeader;
    [SerializeField]
    private RectTransform m_expandedHeader;
    [SerializeField]
    private RectTransform m_collapsedFooter;
    [SerializeField]
    private RectTransform m_expandedFooter;
    [SerializeField]
    private UnityEngine.Events.UnityEvent m_onExpand;
    [SerializeField]
    private UnityEngine.Events.UnityEvent m_onContract;

    [SerializeField]
    private int m_updateCountToClose = 2;

    [SerializeField]
    private Button m_collapseButton;

    [SerializeField]
    private Image m_collapseArrow;

    /// <summary>
    /// Placeholder x positions for the ramp list; Awake overwrites both with the flight prefab's
    /// expanded and contracted lengths.
    /// </summary>
    private float m_rampsExpandedPos = 499f;
    private float m_rampsContractedPos = 78f;

    /// <summary>
    /// Kept in the same order as m_contracts: AddContract appends to both and RemoveContract
    /// removes from both, which is what lets UpdateInfo pair them by index.
    /// </summary>
    private List<PendingFlightView> m_flightViews = new List<PendingFlightView>();
    private List<FlightSettings> m_contracts = new List<FlightSettings>();
    /// <summary>
    /// Maps flightId to its row and is used for every Select, Deselect and position lookup; Add
    /// throws if the same flightId arrives twice.
    /// </summary>
    private Dictionary<string, PendingFlightView> m_contractsByName = new Dictionary<string, PendingFlightView>();
    private ListItemCache<PendingFlightView> m_flightsCache;
    private ContractsManager m_contractManager;
    private FlightsDataManager m_flightsManager;
    private OperationalManager m_operationalManager;
    private FlightsDataManager m_flightsDataManager;
    private AirplanesManager m_airplanesManager;
    private SmartScrollList<RampShortView> m_rampScroll;
    private RunwaysManager m_runwaysManager;

    /// <summary>
    /// A nonzero count arms the close behaviour in Update, where a held right or middle mouse
    /// button deselects and hides the ramp list. Setting true loads m_updateCountToClose, and
    /// setting false zeroes it.
    /// </summary>
    public bool shouldClose
    {
        get
        {
            return m_shouldCloseCount != 0;
        }
        set
        {
            m_shouldCloseCount = value ? m_updateCountToClose : 0;
        }
    }

    public bool isShown
    {
        get
        {
            return m_expanded;
        }
        // Writes m_expanded before calling SetExpand, so SetExpand sees no change and neither
        // m_onExpand nor m_onContract fires through this setter.
        set
        {
            m_expanded = value;
            SetExpand(m_expanded);
        }
    }

    private bool m_expanded = false;
    private string m_currentContractHovered;
    private string m_currentContractSelected;
    private ulong m_currentRamp;
    private int m_shouldCloseCount = 0;

    private int m_airplaneCount = 0;
    private int m_maxLanded = int.MaxValue;
    private bool m_planeLimitHasBeenReached = false;
    private FlightSettings m_currentFlight;
    private List<AirlinerParking> m_ramps = new List<AirlinerParking>();
    private List<AirlinerParking> m_visibleRamps = new List<AirlinerParking>();
    private FlightLandStatus m_flightLandStatus;
    private Dictionary<string, AirplaneSettings> m_airplaneSettings = new Dictionary<string, AirplaneSettings>();
    /// <summary>
    /// Per-ramp status snapshot keyed by ramp entity id, rebuilt by UpdateFlightPerRampInfo.
    /// </summary>
    private Dictionary<ulong, RampStateInfo> m_rampInfos;
    /// <summary>
    /// Maps flightId to the ramps that can serve that flight. Only compatible ramps are stored,
    /// each as (true, 1.5f), so the inner count is what matters.
    /// </summary>
    private Dictionary<string, Dictionary<ulong, ValueTuple<bool, float>>> m_flightServiceStatus;
    /// <summary>
    /// Frames between periodic refreshes, counted down in Update.
    /// </summary>
    private readonly int m_updateTicks = 29;
    private int m_counter = 0;
    private bool m_needUpdateInfo;
    private bool m_visible = true;
    public Action<bool> onCollapsed;

    private void Awake()
    {
        ObserversManager<GameReadyEvent>.Add(this);

        // The cache places new rows in m_flightsContainer and uses m_flightsCacheContainer for
        // pooled rows.
        m_flightsCache = new ListItemCache<PendingFlightView>(m_flightsCacheContainer, m_flightsContainer, m_flightPrefab);

        m_expandButton?.onClick.AddListener(ToggleExpand);
        m_cancellAllButton?.onClick.AddListener(OnCancelAll);
        m_collapseButton?.onClick.AddListener(OnCollapsePanel);

        m_flightPrefab.gameObject.SetActive(false);
        m_rampPrefab.gameObject.SetActive(false);
        m_rampsExpandedPos = m_flightPrefab.m_lengthExpanded;
        m_rampsContractedPos = m_flightPrefab.m_lengthContracted;

        // Puts the bound layout into its contracted state at startup, matching m_expanded being
        // false.
        m_onContract?.Invoke();

        // The ramp scroll viewport holds m_maxRampToShow rows. For example, 20 rows of height 32
        // gives 640.
        float oneElementHeight = (m_rampPrefab.transform as RectTransform).rect.height;
        m_rampScroll = new SmartScrollList<RampShortView>(m_rampsScrollView, m_rampPrefab, UpdateRampView, SmartScrollList<RampShortView>.Setup.Vertical, m_maxRampToShow * oneElementHeight);
    }

    public bool collapsed
    {
        get
        {
            return !m_visible;
        }
    }

    /// <summary>
    /// Contracts the panel first, which also clears any selection, and then flips visibility.
    /// onCollapsed receives the new visible state, and the arrow points at -90 degrees when visible
    /// and 90 when hidden.
    /// </summary>
    private void OnCollapsePanel()
    {
        SetExpand(false);
        m_visible = !m_visible;
        onCollapsed(m_visible);
        m_flightsContainer.gameObject.SetActive(m_visible);
        m_collapsedHeader.gameObject.SetActive(m_visible);
        m_collapseArrow.transform.rotation = Quaternion.Euler(new Vector3(0, 0, (m_visible ? -90 : 90)));
    }

    /// <summary>
    /// Dependencies are resolved here, not in Awake. Later handlers such as SetExpand, AddContract
    /// and ShowRampList rely on them being set.
    /// </summary>
    private void Start()
    {
        m_flightsDataManager = DependencyResolver.Get<FlightsDataManager>();
        m_airplanesManager = DependencyResolver.Get<AirplanesManager>();
        m_operationalManager = DependencyResolver.Get<OperationalManager>();
        m_airplaneSettings = m_airplanesManager.airplanesSettings;
        m_flightsManager = DependencyResolver.Get<FlightsDataManager>();
        m_contractManager = DependencyResolver.Get<ContractsManager>();
        m_contractManager.AddDemandListener(this);

        m_expandedHeader?.gameObject.SetActive(false);
        m_collapsedHeader.gameObject.SetActive(m_flightViews.Count > 0);
        m_expandedFooter?.gameObject.SetActive(false);
        m_collapsedFooter.gameObject.SetActive(m_flightViews.Count > 0);
        ConstructionManager constructionManager = DependencyResolver.Get<ConstructionManager>();
        constructionManager.RemoveObjectEvent += RemoveObjectEvent;
        constructionManager.MoveObjectEvent += MoveObjectEvent;
    }

    /// <summary>
    /// Moving or removing a construction object can change the set of ramps, so the list is rebuilt
    /// and the rows are refreshed immediately.
    /// </summary>
    private void MoveObjectEvent(ObjectEditor arg1, ulong arg2, bool arg3)
    {
        m_ramps = PopulateRamps();
        UpdateViews();
    }

    private void RemoveObjectEvent(ObjectEditor arg1, ulong arg2)
    {
        m_ramps = PopulateRamps();
        UpdateViews();
    }

    private void OnDestroy()
    {
        ObserversManager<GameReadyEvent>.Remove(this);
        m_contractManager.RemoveDemandListener(this);
        ConstructionManager constructionManager = DependencyResolver.Get<ConstructionManager>();
        constructionManager.RemoveObjectEvent -= RemoveObjectEvent;
        constructionManager.MoveObjectEvent -= MoveObjectEvent;
    }

    void OnEnable()
    {
        ObserversManager<IGameUpdate>.Add(this);
        ObserversManager<OperationalManager.IListener>.Add(this);
    }

    void OnDisable()
    {
        ObserversManager<IGameUpdate>.Remove(this);
        ObserversManager<OperationalManager.IListener>.Remove(this);
    }

    /// <summary>
    /// When the panel is expanded, a runway direction change can alter arrival availability, so the
    /// selected flight's ramp list is redrawn with a fresh noRunway flag.
    /// </summary>
    private void RunwayDirectionSwitched(IRunway runway, NewRunWay.Direction oldDirection, NewRunWay.Direction newDirection)
    {
        if (m_flightsManager.flightSettings.TryGetValue(m_currentContractSelected, out FlightSettings flightSettings))
        {
            ShowRampList(flightSettings, m_planeLimitHasBeenReached);
        }
    }

    /// <summary>
    /// Stacks rows from y = 0 upward by each row's height. The container height is capped at
    /// m_maxFlightToShow prefab heights; for example, 3 rows of 40 give 120, well under 30 × 40 =
    /// 1200. Headers are placed just above the stack, measured from the bottom of this panel's
    /// rect.
    /// </summary>
    private void UpdatePositions()
    {
        // The expand button is interactable only while the list has flights.
        if (m_expandButton != null)
        {
            m_expandButton.interactable = m_flightViews.Count > 0;
        }

        RectTransform rectTransform = transform as RectTransform;
        float positionY = 0;
        foreach (PendingFlightView flightView in m_flightViews)
        {
            RectTransform flightRect = flightView.transform as RectTransform;
            flightRect.localPosition = new Vector2(flightRect.localPosition.x, positionY);
            positionY += flightRect.sizeDelta.y;
        }

        var sizeDeltaY = Mathf.Min(m_maxFlightToShow * (m_flightPrefab.transform as RectTransform).sizeDelta.y, positionY);
        m_flightsContainer.sizeDelta = new Vector2(m_flightsContainer.sizeDelta.x, sizeDeltaY);

        if (m_flightViews.Count > 0)
        {
            if (m_visible)
            {
                SoundManager.mainAudio.PlaySound("Play_UI_Highlight");
            }
            m_collapsedHeader.gameObject.SetActive(m_visible);
            m_collapsedHeader.localPosition = new Vector2(m_collapsedHeader.localPosition.x, -rectTransform.rect.height / 2 + sizeDeltaY);

            m_expandedHeader.gameObject.SetActive(m_expanded);
            m_expandedHeader.localPosition = new Vector2(m_expandedHeader.localPosition.x, -rectTransform.rect.height / 2 + sizeDeltaY);

            m_collapsedFooter.gameObject.SetActive(true);
            m_expandedFooter.gameObject.SetActive(m_expanded);
        }
        else
        {
            m_collapsedHeader.gameObject.SetActive(false);
            m_expandedHeader.gameObject.SetActive(false);
            m_collapsedFooter.gameObject.SetActive(false);
            m_expandedFooter.gameObject.SetActive(false);
        }
    }

    public void ToggleExpand()
    {
        SetExpand(!m_expanded);
    }

    /// <summary>
    /// Subscribes to runway direction changes while expanded and unsubscribes on contraction. The
    /// expand and contract events fire only on an actual change. Expanding with nothing selected
    /// selects the first row, so at least one row must exist. Contracting deselects the current row
    /// and hides the ramp list. Finally it slides the ramp list to the matching x position and
    /// shows or hides the headers and footers.
    /// </summary>
    private void SetExpand(bool expand)
    {
        if (expand)
        {
            DependencyResolver.Get<RunwaysManager>().runwayDirectionSwitched += RunwayDirectionSwitched;
            SoundManager.mainAudio.PlaySound("Play_WindowOpen_Small");
        }
        else
        {
            DependencyResolver.Get<RunwaysManager>().runwayDirectionSwitched -= RunwayDirectionSwitched;
            SoundManager.mainAudio.PlaySound("Play_WindowClose_Small");
        }

        if (m_expanded != expand)
        {
            if (expand)
            {
                m_onExpand?.Invoke();
            }
            else
            {
                m_onContract?.Invoke();
            }
        }
        m_expanded = expand;
        foreach (PendingFlightView view in m_flightViews)
        {
            view.Expand(m_expanded);
        }

        if (!expand)
        {
            if (!string.IsNullOrEmpty(m_currentContractSelected))
            {
                m_contractsByName[m_currentContractSelected].Deselect();
                m_currentContractSelected = string.Empty;
                HideRampList();
            }
        }
        else
        {
            if (string.IsNullOrEmpty(m_currentContractSelected))
            {
                m_currentContractSelected = m_flightViews[0].flightId;
            }
            m_contractsByName[m_currentContractSelected].Select();
            FlightSettings flightSettings = m_flightsManager.flightSettings[m_currentContractSelected];
            ShowRampList(flightSettings, m_planeLimitHasBeenReached);
        }

        Vector2 pos = m_rampList.anchoredPosition;
        pos.x = m_expanded ? m_rampsExpandedPos : m_rampsContractedPos;
        m_rampList.anchoredPosition = pos;

        m_expandedHeader.gameObject.SetActive(expand && m_flightViews.Count > 0);
        m_collapsedHeader.gameObject.SetActive(m_flightViews.Count > 0 && m_visible);

        m_expandedFooter.gameObject.SetActive(expand && m_flightViews.Count > 0);
        m_collapsedFooter.gameObject.SetActive(m_flightViews.Count > 0);
    }

    /// <summary>
    /// Resetting the counter and setting the flag makes the next Update rebuild compatibility, so
    /// the new row's ramp availability is filled in within a frame.
    /// </summary>
    public void AddContract(FlightSettings flightSettings, DateTime disappear)
    {
        if (m_visible)
        {
            SoundManager.mainAudio.PlaySound("Play_UI_Switch");
        }
        m_counter = 0;
        m_needUpdateInfo = true;
        PendingFlightView pendingFlightView = m_flightsCache.CreateListItem();

        m_contracts.Add(flightSettings);
        int load;
        // Uses the live load from flight data when it exists, and otherwise the rounded average
        // load. For example, an average of 87.6 shows as 88.
        if (m_flightsDataManager.flightsData.TryGetValue(flightSettings.flightId, out FlightData flightInfo))
        {
            load = flightInfo.entity.load;
        }
        else
        {
            load = Mathf.RoundToInt(flightSettings.flightLoad.average);
        }
        // m_airplaneSettings is indexed directly, so the contract's airplane model must be present
        // or the dictionary throws.
        pendingFlightView.ShowFlight(flightSettings, load, m_airplaneSettings[flightSettings.airplaneModel], disappear, false, SubViewStateHasBeenChanged);
        pendingFlightView.UpdateInfo(TimeManager.Now, false);
        m_flightViews.Add(pendingFlightView);
        m_contractsByName.Add(flightSettings.flightId, pendingFlightView);
        pendingFlightView.Expand(m_expanded);

        UpdatePositions();
        // Re-aligns the ramp list with the selected row, because adding a row can shift positions;
        // with no selection this does nothing.
        UpdateRampListPosition(m_currentContractSelected);
    }

    /// <summary>
    /// The removal sound plays even for an unknown flightId, which then returns with nothing
    /// changed.
    /// </summary>
    public void RemoveContract(FlightSettings flightSettings, ContractsManager.RemovalReason reason)
    {
        if (m_visible)
        {
            SoundManager.mainAudio.PlaySound("Play_CloseFlights");
        }
        string flightId = flightSettings.flightId;
        if (!m_contractsByName.TryGetValue(flightId, out PendingFlightView flightView))
        {
            return;
        }

        m_contracts.Remove(flightSettings);
        int index = m_flightViews.IndexOf(flightView);
        m_flightViews.RemoveAt(index);
        m_contractsByName.Remove(flightId);
        m_flightsCache.DestroyItem(flightView);
        UpdatePositions();

        if (m_currentContractHovered == flightId)
        {
            m_currentContractHovered = string.Empty;
        }

        if (m_currentContractSelected == flightId)
        {
            if (m_flightViews.Count > 0)
            {
                // Selection moves to the row that took the removed one's place, or to the new last
                // row. For example, removing index 2 of 3 leaves 2 rows, so index becomes 1.
                index = m_flightViews.Count > index ? index : index - 1;
                PendingFlightView newSelectedFlightView = m_flightViews[index];
                m_currentContractSelected = newSelectedFlightView.flightId;
                newSelectedFlightView.Select();
                FlightSettings newFlightSettings = m_flightsManager.flightSettings[newSelectedFlightView.flightId];
                ShowRampList(newFlightSettings, m_planeLimitHasBeenReached);
            }
            else
            {
                m_currentContractSelected = string.Empty;
                HideRampList();
            }
        }
        m_needUpdateInfo = true;
    }


    /// <summary>
    /// Pairs rows and contracts by index, which relies on both lists sharing the same order.
    /// </summary>
    public void UpdateInfo()
    {
        m_needUpdateInfo = true;
        for (int i = 0; i < m_flightViews.Count; i++)
        {
            PendingFlightView flightView = m_flightViews[i];
            FlightSettings flightSettings = m_contracts[i];
            flightView.UpdateContractSpecificInfo(flightSettings);
        }
    }

    /// <summary>
    /// Resets selection, expansion and both lists in one pass. Pooled rows go back through
    /// ClearTargetList instead of one DestroyItem per row.
    /// </summary>
    public void RemoveAll()
    {
        m_currentContractSelected = string.Empty;
        m_currentContractHovered = string.Empty;
        m_expanded = false;
        m_ramps.Clear();
        m_contracts.Clear();

        m_flightViews.Clear();

        m_contractsByName.Clear();
        m_flightsCache.ClearTargetList();
        HideRampList();
        UpdatePositions();
    }

    /// <summary>
    /// Makes this panel the EventSystem's selected object, rebuilds the ramp list, keeps only
    /// OnDemand ramps and aligns the ramp list with the flight's row.
    /// </summary>
    private void ShowRampList(FlightSettings flightSettings, bool limitReached)
    {
        EventSystem.current.SetSelectedGameObject(gameObject);
        m_flightsContainer.gameObject.SetActive(true);
        m_ramps = PopulateRamps();
        m_visibleRamps = m_ramps.Where(x => x.mode == AirlinerParking.ScheduleMode.OnDemand).ToList();
        UpdateRampListPosition(flightSettings.flightId);

        // PopulateRamps, called just above, is what assigns m_runwaysManager, so it must run
        // before this runway query.
        AirplaneSettings airplaneSettings = m_airplaneSettings[flightSettings.airplaneModel];
        bool isArrivalWorking = m_runwaysManager.GetWorkingForPlaneType(NewRunWay.Direction.Arrival, airplaneSettings.airplaneType).Count != 0;
        if (m_visibleRamps.Count == 0)
        {
            m_noRampSign.SetActive(true);
            m_rampsScrollView.gameObject.SetActive(false);
        }
        else
        {
            m_noRampSign.SetActive(false);
            m_rampsScrollView.gameObject.SetActive(true);
        }

        // Flags combine bitwise. For example, a reached limit and no working arrival runway give
        // limitReached | noRunway = 3.
        FlightLandStatus rampShorts = FlightLandStatus.allowed;
        if (limitReached)
        {
            rampShorts |= FlightLandStatus.limitReached;
        }
        if (!isArrivalWorking)
        {
            rampShorts |= FlightLandStatus.noRunway;
        }

        m_currentFlight = flightSettings;
        m_flightLandStatus = rampShorts;
        m_rampList.gameObject.SetActive(true);
        // Setting the count makes the scroll list request rows through UpdateRampView, which reads
        // m_currentFlight and m_flightLandStatus, so both are assigned first.
        m_rampScroll.SetCount(m_visibleRamps.Count);
    }

    /// <summary>
    /// Scroll-list callback that fills the row at index from m_visibleRamps for the current flight;
    /// capacity is always passed as 0.
    /// </summary>
    private void UpdateRampView(int index, RampShortView t)
    {
        float capacity = 0f;

        t.ShowRamp(m_visibleRamps[index], m_currentFlight, capacity, m_airplaneSettings[m_currentFlight.airplaneModel], m_flightLandStatus, RampChoosen, OnHoverRamp);
    }

    /// <summary>
    /// ToDictionary throws if two ramps share an entity id.
    /// </summary>
    public static Dictionary<ulong, RampStateInfo> GetRampInfo(List<AirlinerParking> ramps)
    {
        return ramps.ToDictionary(ramp => ramp.entity.id, ramp => ramp.statusInfo);
    }

    /// <summary>
    /// Works out each contract's requested services at its average load and pairs every combined
    /// service with 0. Contracts are keyed by flightId, so duplicate ids throw.
    /// </summary>
    public Dictionary<string, FlightResquestInfo> GetFlightRequestInfo(List<FlightSettings> contracts)
    {
        Dictionary<string, FlightResquestInfo> flighRequests = new Dictionary<string, FlightResquestInfo>();
        foreach (FlightSettings contract in contracts)
        {
            Dictionary<ServiceType, FlightDispatcher.ServiceInfo> services = FlightDispatcher.GetServicesRequests(contract, contract.flightLoad.average);
            List<ServiceType> requestedServices = services.Where((x) => x.Value.isRequested).ToList().ConvertAll((x) => x.Key);
            FlightResquestInfo requestInfo = new FlightResquestInfo
            {
                planeType = m_airplaneSettings[contract.airplaneModel].airplaneType,
                combinedServices = ServicesManager.GetCombinedFromList(requestedServices).ConvertAll(x => { return new ValueTuple<CombinedServiceType, int>(x, 0); }),
                services = services
            };

            flighRequests.Add(contract.flightId, requestInfo);
        }
        return flighRequests;
    }


    /// <summary>
    /// A ramp can serve a flight when it accepts the plane type and reports every combined service
    /// as available. A service missing from the ramp's table counts as unavailable, and a flight
    /// with no combined services passes the service check. Every flight gets an entry, even when it
    /// is empty.
    /// </summary>
    public static Dictionary<string, Dictionary<ulong, ValueTuple<bool, float>>> GetCanServeInfo(Dictionary<string, FlightResquestInfo> flightRequests, Dictionary<ulong, RampStateInfo> rampsInfo)
    {
        Dictionary<string, Dictionary<ulong, ValueTuple<bool, float>>> rampStatus = new Dictionary<string, Dictionary<ulong, ValueTuple<bool, float>>>();
        foreach (KeyValuePair<string, FlightResquestInfo> flightRequest in flightRequests)
        {
            Dictionary<ulong, ValueTuple<bool, float>> ramps = new Dictionary<ulong, ValueTuple<bool, float>>();
            rampStatus.Add(flightRequest.Key, ramps);

            foreach (KeyValuePair<ulong, RampStateInfo> kpv in rampsInfo)
            {
                bool accepted = kpv.Value.acceptedPlanes.Any(st => st == flightRequest.Value.planeType);

                bool serviceAvailability = true;
                foreach ((CombinedServiceType, int) combined in flightRequest.Value.combinedServices)
                {
                    serviceAvailability &= kpv.Value.serviceAvailability.TryGetValue(combined.Item1, out bool canPerform) && canPerform;
                }

                if (accepted && serviceAvailability)
                {
                    ramps.Add(kpv.Key, new ValueTuple<bool, float>(true, 1.5f));
                }
            }
        }
        return rampStatus;
    }

    /// <summary>
    /// Copies the row's y into the ramp list so the list lines up beside the flight. An empty name
    /// is ignored; any other name must be in m_contractsByName.
    /// </summary>
    private void UpdateRampListPosition(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        float y = (m_contractsByName[name].transform as RectTransform).anchoredPosition.y;
        Vector2 rampPos = m_rampList.anchoredPosition;
        rampPos.y = y;
        m_rampList.anchoredPosition = rampPos;
    }

    /// <summary>
    /// Hovering a ramp records it and cancels any pending close. Leaving arms the close only for
    /// the ramp recorded last, so an exit event from an older ramp is ignored.
    /// </summary>
    private void OnHoverRamp(bool show, ulong entityId)
    {
        if (show)
        {
            if (m_currentRamp != entityId)
            {
                m_currentRamp = entityId;
            }
            shouldClose = false;
        }
        else if (!show && m_currentRamp == entityId)
        {
            shouldClose = true;
        }
    }

    /// <summary>
    /// Also clears the hover and selection ids. Callers that need the row visually deselected call
    /// Deselect before this.
    /// </summary>
    private void HideRampList()
    {
        m_currentFlight = null;
        m_currentContractHovered = string.Empty;
        m_currentContractSelected = string.Empty;
        m_rampList.gameObject.SetActive(false);
    }

    /// <summary>
    /// Also caches RunwaysManager for ShowRampList. A null building list becomes an empty list, and
    /// the as cast leaves null for any entry that is not an AirlinerParking.
    /// </summary>
    private List<AirlinerParking> PopulateRamps()
    {
        m_runwaysManager = DependencyResolver.Get<RunwaysManager>();
        AirfieldBuildingsManager buildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();
        List<AirfieldBuilding> ramps = buildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));
        if (ramps == null)
        {
            return new List<AirlinerParking>();
        }

        return ramps.ConvertAll(x => x as AirlinerParking);
    }

    /// <summary>
    /// Looks up the flight's settings before branching, so every event needs a flightId that is
    /// known to the flights manager.
    /// </summary>
    private void SubViewStateHasBeenChanged(PendingFlightView.EventType ev, string flightId)
    {
        FlightSettings flightSettings = m_flightsManager.flightSettings[flightId];

        switch (ev)
        {
            case PendingFlightView.EventType.Focused:
                // Focusing only previews ramps while the panel is expanded with nothing selected,
                // and only when m_showOnFocus is on and the flight is not already the hovered one.
                if (string.IsNullOrEmpty(m_currentContractSelected) && m_expanded)
                {
                    if (m_showOnFocus && m_currentContractHovered != flightId)
                    {
                        ShowRampList(flightSettings, m_planeLimitHasBeenReached);
                    }
                    shouldClose = false;
                }
                m_currentContractHovered = flightId;
                break;
            case PendingFlightView.EventType.Unfocused:
                if (m_currentContractHovered == flightId)
                {
                    shouldClose = true;
                }
                break;
            // Expanding or shrinking a different row moves the selection to it and expands the
            // panel. Doing it on the selected row contracts the panel and hides the list.
            case PendingFlightView.EventType.Expanded:
            case PendingFlightView.EventType.Shrinked:
                if (m_currentContractSelected != flightId)
                {
                    if (!string.IsNullOrEmpty(m_currentContractSelected))
                    {
                        m_contractsByName[m_currentContractSelected].Deselect();
                        m_currentContractSelected = string.Empty;
                    }
                    m_currentContractSelected = flightId;
                    SetExpand(true);
                    ShowRampList(flightSettings, m_planeLimitHasBeenReached);
                }
                else
                {
                    SetExpand(false);
                    HideRampList();
                }
                break;
            // Switches the selection without changing the expanded state; reselecting the same
            // flight does nothing.
            case PendingFlightView.EventType.Selected:
                if (m_currentContractSelected != flightId)
                {
                    if (!string.IsNullOrEmpty(m_currentContractSelected))
                    {
                        m_contractsByName[m_currentContractSelected].Deselect();
                        m_currentContractSelected = string.Empty;
                    }
                    m_currentContractSelected = flightId;
                    ShowRampList(flightSettings, m_planeLimitHasBeenReached);
                }
                break;
            case PendingFlightView.EventType.Deselected:
                if (m_currentContractSelected == flightId)
                {
                    m_currentContractSelected = string.Empty;
                    HideRampList();
                }
                break;
            case PendingFlightView.EventType.Canceled:
                CommandManager commandManager = DependencyResolver.Get<CommandManager>();
                DismissFlightCommand dismissFlightCommand = new DismissFlightCommand(flightId);
                commandManager.CheckAndExecute(dismissFlightCommand);
                m_needUpdateInfo = true;
                HideRampList();
                break;
        }
    }

    /// <summary>
    /// Flight ids are copied first, so the loop runs over a snapshot that is unaffected by any
    /// change to m_flightViews while the commands execute.
    /// </summary>
    private void OnCancelAll()
    {
        CommandManager commandManager = DependencyResolver.Get<CommandManager>();
        List<string> flightsToDismiss = m_flightViews.ConvertAll(x => x.flightId);
        foreach (string flightId in flightsToDismiss)
        {
            DismissFlightCommand dismissFlightCommand = new DismissFlightCommand(flightId);
            commandManager.CheckAndExecute(dismissFlightCommand);

        }
        m_flightViews.Clear();
        m_needUpdateInfo = true;
        HideRampList();
    }

    private void RampChoosen(string flightId, ulong rampId)
    {
        SoundManager.mainAudio.PlaySound("Play_UI_Plane_Select");
        CommandManager commandManager = DependencyResolver.Get<CommandManager>();
        AcceptFlightOnRampCommand acceptFlightOnRampCommand = new AcceptFlightOnRampCommand(rampId, flightId);
        commandManager.CheckAndExecute(acceptFlightOnRampCommand);
        m_needUpdateInfo = true;
    }

    /// <summary>
    /// Required by IGameUpdate; the per-frame work is done in Update instead.
    /// </summary>
    public void GameUpdate() { }

    /// <summary>
    /// Rebuilds the compatibility table from the current ramps and contracts, in the order ramp
    /// info, then flight requests, then matching.
    /// </summary>
    private void UpdateFlightPerRampInfo()
    {
        m_rampInfos = GetRampInfo(m_ramps);
        var flightRequests = GetFlightRequestInfo(m_contracts);
        m_flightServiceStatus = GetCanServeInfo(flightRequests, m_rampInfos);
    }

    // Update is called once per frame
    private void Update()
    {
        if (!m_gameIsReady)
        {
            return;
        }

        // Toggling only with rows present matters because expanding with nothing selected reads
        // the first row.
        if (m_flightViews.Count > 0 && KeyBinder.GetKeyDown(KeyActions.ToggleOnDemandPanel))
        {
            ToggleExpand();
        }

        // With m_updateTicks at 29, a refresh at counter 0 reloads 29. The counter then counts
        // down 29 to 0 over the following frames, so the next periodic refresh comes 30 frames
        // later. Any flagged refresh also reloads 29, which pushes the periodic one back.
        if (m_counter <= 0)
        {
            m_counter = m_updateTicks;
            m_needUpdateInfo = true;
        }
        else
        {
            m_counter--;
        }

        if (m_needUpdateInfo)
        {
            m_needUpdateInfo = false;
            m_counter = m_updateTicks;
            UpdateFlightPerRampInfo();
            UpdateViews();
        }

        // While closing is armed, holding the right or middle mouse button deselects the current
        // row, hides the ramp list and disarms.
        if (m_shouldCloseCount > 0)
        {
            if (Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                if (!string.IsNullOrEmpty(m_currentContractSelected))
                {
                    m_contractsByName[m_currentContractSelected].Deselect();
                    m_currentContractSelected = string.Empty;
                }
                HideRampList();
                m_shouldCloseCount = 0;
            }
        }
    }

    /// <summary>
    /// Refreshes the landed limit first, then tells each row whether any ramp can serve it. A
    /// flight missing from the table counts as having none.
    /// </summary>
    private void UpdateViews()
    {
        ResetCounters();
        DateTime now = TimeManager.Now;
        foreach (PendingFlightView pendingFlightView in m_flightViews)
        {
            if (m_flightServiceStatus.TryGetValue(pendingFlightView.flightId, out Dictionary<ulong, ValueTuple<bool, float>> ramps))
            {
                pendingFlightView.UpdateInfo(now, ramps.Count > 0);
            }
            else
            {
                pendingFlightView.UpdateInfo(now, false);
            }
        }

        // Only while a ramp list is shown: OnDemand ramps are re-filtered, and the scroll count is
        // reset only when the number changes, before the visible rows are redrawn.
        if (m_currentFlight != null)
        {
            int count = m_visibleRamps.Count;
            m_visibleRamps = m_ramps.Where(x => x.mode == AirlinerParking.ScheduleMode.OnDemand).ToList();
            if (count != m_visibleRamps.Count)
            {
                m_rampScroll.SetCount(m_visibleRamps.Count);
            }
            m_rampScroll.UpdateVisibleItems();
        }
    }

    /// <summary>
    /// Bit flags: allowed is 0 and the other values are distinct bits that can be combined.
    /// </summary>
    public enum FlightLandStatus
    {
        allowed = 0,
        limitReached = 1,
        noRunway = 1 << 1 
    }

    public void OnDeselect(BaseEventData eventData)
    {
        HideRampList();
    }

    public void OperationsChanged(OperationalManager.OpInfo newInfo)
    {
        m_maxLanded = newInfo.maxLanded;
        UpdateLandedLimit();
    }

    public void AirplaneCountUpdated(int newAirplaneCount)
    {
        m_airplaneCount = newAirplaneCount;
        UpdateLandedLimit();
    }

    /// <summary>
    /// Re-reads the landed limit and the active airliner count from the managers. The limit counts
    /// as reached when count &gt;= max; for example, 10 active with a max of 10 is reached. The
    /// flag in m_flightLandStatus is set or cleared to match.
    /// </summary>
    public void ResetCounters()
    {
        if (m_operationalManager != null)
        {
            m_maxLanded = m_operationalManager.GetCurrentBaseOps().maxLanded;
        }
        else
        {
            Debug.LogError("operation manager equals zero");
        }

        if (m_airplanesManager != null)
        {
            m_airplaneCount = m_airplanesManager.activeAirliners;
        }
        else
        {
            Debug.LogError("airplanes manager equals zero");
        }
        m_planeLimitHasBeenReached = m_airplaneCount >= m_maxLanded;

        if (m_planeLimitHasBeenReached)
        {
            m_flightLandStatus.Set(FlightLandStatus.limitReached);
        }
        else
        {
            m_flightLandStatus.Unset(FlightLandStatus.limitReached);
        }
    }

    /// <summary>
    /// Redraws the selected flight's ramp list only when the reached state actually flips, so
    /// repeated updates with the same outcome cost nothing.
    /// </summary>
    private void UpdateLandedLimit()
    {
        bool planeLimitHasBeenReached = m_airplaneCount >= m_maxLanded;
        if (m_planeLimitHasBeenReached != planeLimitHasBeenReached)
        {
            m_planeLimitHasBeenReached = planeLimitHasBeenReached;
            if (!string.IsNullOrEmpty(m_currentContractSelected))
            {
                FlightSettings flightSettings = m_flightsManager.flightSettings[m_currentContractSelected];
                ShowRampList(flightSettings, m_planeLimitHasBeenReached);
            }
        }
    }

    /// <summary>
    /// Update returns early until this is set by the game-ready notification.
    /// </summary>
    private bool m_gameIsReady = false;
    public void OnGameReady() 
    {
        m_gameIsReady = true;
    }
}
