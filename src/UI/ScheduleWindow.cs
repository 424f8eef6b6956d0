/*
 * Runs the flight scheduling screen: a grid of ramps (rows) by time (15-minute columns), a rack of
 * unscheduled flights, a time scale with operational zones and marks, and a previous-day view.
 * Flights are dragged between rack and grid; each drop is checked by CanDrop, applied at once to
 * the local placement data, and recorded as an IChange in a ChangesList that only issues schedule
 * or unschedule commands to the CommandManager when the list is applied. Contract and lock events,
 * as well as filter changes, set UpdateStatus flags, and Update rebuilds the affected views from
 * ContractsManager data at most once per frame. Drag callbacks depend on Picked running first,
 * because it records the origin cell that the drop handlers read and then clear.
 */
namespace UI
{
	using DrateLix.Game;
	using DrateLix.Game.Buildings;
	using DrateLix.Commands;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using TMPro;
	using DrateLix.Time;
	using System;
	using Settings;
	using UnityEngine;
	using UnityEngine.SceneManagement;
	using UnityEngine.UI;
	using DrateLix.Utilities;
	using Debug = UnityEngine.Debug;

	public class ScheduleWindow : Window, DraggableTable.IDelegate, DraggableRack.IDelegate,
		ContractsManager.IContractsObserver, ContractsManager.IVariableObserver, LastDayView.IDataDelegate
	{
		public enum ConnectionType { All, Remote, Attached }
		public enum SizeType { All, Small, Big }
		/// <summary>
		/// Bit flags naming the parts of the view that UpdateEverything rebuilds; they are combined
		/// with Set and tested with HasFlag, and All leaves out ChangeListReplay.
		/// </summary>
		public enum UpdateStatus
		{
			None                = 0,
			Marks               = 1 << 0,
			ChangeListReplay    = 1 << 1,
			ChangeListClear     = 1 << 2,
			Ramps               = 1 << 3,
			FlightTable         = 1 << 4,
			FlightRack          = 1 << 5,
			All                 = Marks | ChangeListClear | Ramps | FlightRack | FlightTable
		}

		/// <summary>
		/// Width in minutes of one grid column: a grid x index times MinInterval gives the start
		/// minute, so column 8 is minute 120.
		/// </summary>
		public const int MinInterval = 15;
		
		public const float PixelsPerMinute = 1.1333333f;
		/// <summary>
		/// MinutesPerPixel is the reciprocal of PixelsPerMinute (1 / 1.1333333 ≈ 0.88235), and
		/// EndOfTheDayPosition equals 1440 minutes times PixelsPerMinute.
		/// </summary>
		public const float MinutesPerPixel = 0.88235295f;
		public const float EndOfTheDayPosition = 1632f;
		public const float RampHeight = 107f;

		[Serializable]
		public class ZoneView
		{
			public string name;
			public RectTransform rect;
			public Image image;
			public TMP_Text text;
		}

		[Header("Ramps")]
		[SerializeField] private RampInfoView m_rampViewPrefab;
		[SerializeField] private RectTransform m_rampsContainer;
		[SerializeField] private FilterView[] m_rampFilteringViews;
		[SerializeField] private RampBackgroundView m_rampBackgroundPrefab;
		[SerializeField] private RectTransform m_rampBackgroundsContainer;

		[Header("Slots")]
		[SerializeField] private RectTransform m_predefinedContainer;
		[SerializeField] private LastDayView m_previousContainer;
		[SerializeField] private ScrollRect m_timeSlotsScroll;
		[SerializeField] private DraggableTable m_timeSlotsTable;
		[SerializeField] private RectTransform m_timeSlotsContainer;
		[SerializeField] private Toggle m_showLogos;
		[SerializeField] private Toggle m_showServices;

		[Header("Time Scale")]
		[SerializeField] private ZonesWithMarkers m_zonesView;
		[SerializeField] private RectTransform m_timeScale;
		[SerializeField] private ZoneView[] m_opZoneViews;
		[SerializeField] private ColorListObject m_zoneColors;
		[SerializeField] private float m_zoneColorsAlpha;

		[Header("Previous Day")]
		[SerializeField] private RectTransform m_flightsTotal;
		[SerializeField] private GameObject m_previousHeader;


		[Header("Unscheduled Flights")]
		[SerializeField] private DraggableRack m_timeSlotsRack;
		[SerializeField] private GameObject m_unscheduledHeader;

		[SerializeField] private ChangesListView m_changeListView;
		[SerializeField] private FilterView[] m_unscheduleFilterViews;
		[SerializeField] private TMP_Text m_unscheduleNumber;

		[SerializeField] private ServiceListView m_serviceList;

		[Header("Miscelanious")]
		[SerializeField] private RectTransform m_todayIntervalZone;
		[SerializeField] private RectTransform m_showLastDayButton;

		/// <summary>
		/// Row height read from the ramp view prefab in Awake; every row position and content
		/// height in UpdateRamps is a multiple of it.
		/// </summary>
		private float                       m_rampHeight;


		private ChangesList<ScheduleWindow> m_changeList;

		private UpdateStatus m_updateStatus;

		/// <summary>
		/// Grid origin of the slot being dragged, set by Picked as start minute and row index; -1
		/// means the drag did not start on the table, which the drop handlers use to tell
		/// scheduling from moving.
		/// </summary>
		private int m_previousTime = -1;
		private int m_previousRamp = -1;

		private SortFilter<AirlinerParking, RampSortOptions> m_rampSorter;

		private List<(RampInfoView, RampBackgroundView)> m_rampViews = new List< (RampInfoView, RampBackgroundView)>();

		/// <summary>
		/// Maps a grid row index to a ramp entity id, in sorted and filtered order; rampListId
		/// values and grid y coordinates are indices into this list.
		/// </summary>
		private List<ulong> m_visibleRampList = new List<ulong>();
		private Dictionary<ulong, AirlinerParking> m_ramps = new Dictionary<ulong, AirlinerParking>();
		/// <summary>
		/// Per ramp id, the ids of flights placed on that ramp; CanDrop scans it for time overlaps,
		/// so it must be kept in step with every schedule, move and unschedule.
		/// </summary>
		private Dictionary<ulong, List<string>> m_parkingsFlights = new Dictionary<ulong, List<string>>();

		/// <summary>
		/// Placement data for every flight shown, keyed by flight id; rampListId -1 marks a flight
		/// that sits in the rack, any other value is its grid row.
		/// </summary>
		private Dictionary<string, FlightPlacementInfo> m_flightsInfos = new Dictionary<string, FlightPlacementInfo>();
		private SortFilter<FlightSettings, UnscheduleFlightOptions> m_flightSorter;

		private Dictionary<string, TimeSlot> m_predefinedSlots = new Dictionary<string, TimeSlot>();

		/// <summary>
		/// Set by the first scroll handler in a frame and cleared in Update, so that the position
		/// changes a handler makes to the linked scroll views do not start the other handlers again
		/// in the same frame.
		/// </summary>
		private bool m_isInScrollState;
		[SortEnum] public enum RampSortOptions { Mode, Coverage }
		[SortEnum] public enum UnscheduleFlightOptions { Service }
		private UpdateContractCounter m_updateCounter = new UpdateContractCounter();
		private ListItemCache<RampInfoView> m_rampViewCache;
		private ListItemCache<RampBackgroundView> m_rampBackgroundCache;
		private Dictionary<string, AirlineSettings> m_airlinesSettings = new Dictionary<string, AirlineSettings>();
		private Dictionary<string, AirplaneSettings> m_airplantSettings = new Dictionary<string, AirplaneSettings>();

		private AirfieldBuildingsManager  m_airfieldBuildingsManager;
		private ContractsManager m_contractsManager;
		private CommandManager m_commandManager;
		private Dictionary<string, FlightSettings> m_flightSettings;

		private LockManager m_lockManager;
		private UIController m_uiController;
		/// <summary>
		/// Acceptance results per ramp id, valid only for the FlightSettings held in
		/// cachedForFlightSettings.
		/// </summary>
		private Dictionary<ulong, AcceptanceInfo> m_cachedAcceptance = new Dictionary<ulong, AcceptanceInfo>();
		private bool m_isLastDayActive;
		/// <summary>
		/// Flight ids whose pending changes are dropped from the change list on the next
		/// UpdateEverything, filled when contracts or flights change outside this window.
		/// </summary>
		private List<string> m_changeListExceptions = new List<string>();
		private List<CombinedServiceType> m_fullServiceList;
		private bool m_needDhowLogosForTimeSlot;
		private FlightPlacementInfo m_currentInfo;

		/// <summary>
		/// Starts a drag on the flight's slot at the current mouse position; ids not in
		/// m_flightsInfos are ignored.
		/// </summary>
		public void SetActiveFlight(string flightId)
		{
			if (m_flightsInfos.TryGetValue(flightId, out FlightPlacementInfo flight))
			{
				flight.draggable.ForceBeginDrag(Input.mousePosition);
			}
		}

		/// <summary>
		/// Sets up view caches, resolves managers, sizes the scroll content to the time scale
		/// width, creates the change list and wires ramp and unscheduled-flight filters to their
		/// views. It runs before OnEnable, which needs the change list and sorters built here.
		/// </summary>
		private void Awake()
		{
			m_rampViewCache = new ListItemCache<RampInfoView>(new Vector2(100000, 100000), m_rampsContainer, m_rampViewPrefab);
			m_rampBackgroundCache =
				new ListItemCache<RampBackgroundView>(new Vector2(100000, 100000), m_rampBackgroundsContainer, m_rampBackgroundPrefab);


			m_airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>(true);
			m_commandManager = DependencyResolver.Get<CommandManager>(true);
			m_lockManager = DependencyResolver.Get<LockManager>(true);
			m_uiController = DependencyResolver.Get<UIController>(true);

			var airplanesManager = DependencyResolver.Get<AirplanesManager>(true);
			var airlinesManager = DependencyResolver.Get<AirlinesManager>(true);
			m_airlinesSettings = airlinesManager.airlinesSettings;
			m_airplantSettings = airplanesManager.airplanesSettings;

			m_rampHeight = (m_rampViewPrefab.transform as RectTransform).sizeDelta.y;

			Vector2 size = m_timeSlotsScroll.content.sizeDelta;
			size.x = m_timeScale.sizeDelta.x;
			m_timeSlotsScroll.content.sizeDelta = size;

			m_changeList = new ChangesList<ScheduleWindow>(this, (message) =>
				    {
					    Debug.Log("Change list schedule " + message);
				    },
				    ChangesCleared);

			m_changeListView.SetupChangeList(m_changeList);
			m_changeListView.HasBeenApplied += ChangesHasBeenAplied;
			m_previousContainer.SetDelegate(this);


			// Any ramp filter change raises all update flags, since the row order changes and
			// every slot's row index with it.
			m_rampSorter = new SortFilter<AirlinerParking, RampSortOptions>(FilteringChanged);
			m_rampSorter.AddFilter(RampSortOptions.Mode,
				(c, vals) =>
				{
					// The mode predicate returns true when the ramp's mode is not among the
					// selected values, while the coverage predicate returns true when its coverage
					// is among them.
					int v = (int) c.mode;
					return !vals.Contains(v);
				}, 2);
			m_rampSorter.AddFilter(RampSortOptions.Coverage,
				(c, vals) =>
				{
					int v = (int) c.coverage;
					return vals.Contains(v);
				}, 4);

			Array.ForEach(m_rampFilteringViews, x => x.SetDelegate(m_rampSorter));

			// Maps each visible service to its position in the service filter views, so filter
			// values can be compared as indices.
			Dictionary<CombinedServiceType, int> m_toVisualFilterIndex = new Dictionary<CombinedServiceType, int>();
			
			var services = ServicesManager.GetVisibleServicesList();
			
			for (int filterIndex = 0; filterIndex < services.Count; filterIndex++)
			{
				CombinedServiceType item = services[filterIndex];
				m_toVisualFilterIndex.Add(item, filterIndex);
			}

			m_flightSorter = new SortFilter<FlightSettings, UnscheduleFlightOptions>(UnscheduleSortChanged);
			m_flightSorter.AddFilter(UnscheduleFlightOptions.Service,
				(fs, vals) =>
				{
					// Takes the flight's desired services that have a filter index, as distinct
					// indices; services without one are not taken into account.
					var service = (from x in fs.desiredServices where m_toVisualFilterIndex.ContainsKey(x) select m_toVisualFilterIndex[x]).Distinct();
					
					var desiredServices = service.Where((x) => x == -1 || vals.Contains(x));
					
					// A flight passes only when some filter value is selected and each of its
					// indices is selected: desired indices {0, 2} pass with {0, 1, 2} selected and
					// fail with {0}; a flight with no indexed services passes whenever the
					// selection is not empty.
					return vals.Count != 0 && desiredServices.Count() == service.Count();
				}, services.Count);
			Array.ForEach(m_unscheduleFilterViews, x => x.SetDelegate(m_flightSorter));
			  
			m_serviceList.Setup( services);
			
			// Both toggles drive the same flag, the services toggle with its value inverted, so
			// turning on services display turns off logos.
			m_showLogos.onValueChanged.AddListener((x) =>
			{
				ShowLogosForTimeSlots(x);
			});
			
			m_showServices.onValueChanged.AddListener( (x) =>
			{
				ShowLogosForTimeSlots(!x);
			});
		}

		private void UnscheduleSortChanged()
		{
			m_updateStatus.Set(UpdateStatus.FlightRack);
		}

		/// <summary>
		/// Applies the logo setting to every slot only when the value actually changes.
		/// </summary>
		private void ShowLogosForTimeSlots(bool newValue)
		{
			if (m_needDhowLogosForTimeSlot != newValue)
			{
				m_needDhowLogosForTimeSlot = newValue;

				foreach (var flight in m_flightsInfos)
				{
					flight.Value.slot.ShowAirlineLogo(newValue);
				}
			}
		}

		/// <summary>
		/// Places each operational zone band on the time scale from the zone's start time and
		/// duration, converted with PixelsPerMinute. Zones whose settings are missing are logged
		/// and left as they are.
		/// </summary>
		private void Start()
		{
			var operationalManager = DependencyResolver.Get<OperationalManager>(true);

			var zones = operationalManager.timeSlotSettings;
			foreach (var zoneView in m_opZoneViews)
			{
				string zoneName = zoneView.name;
				// A zone view named with a trailing "2" is the next-day copy: the suffix is
				// stripped for lookup and the start moved back one day, so only the part past
				// midnight shows at the left edge.
				bool isNextDay = zoneName.EndsWith("2");
				if (isNextDay)
				{
					zoneName = zoneName.Remove(zoneName.Length - 1, 1);
				}
				if (zones.TryGetValue(zoneName, out var info))
				{
					float startTime = info.startTime;
					if (isNextDay)
					{
						startTime -= Day.MinutesInADay;
					}

					var color = m_zoneColors.GetColorForName(info.name);
					color.a = m_zoneColorsAlpha;
					zoneView.image.color = color;
					zoneView.text.text = operationalManager.GetTimeZoneLocalized(info.name);

					var startPosition = startTime * (PixelsPerMinute);
					var size = info.duration * (PixelsPerMinute);
					// Clips the band to the scale: a zone starting at minute 1380 lasting 180
					// gets, as its copy, start -60 min, giving -68 px and 204 px size, which
					// becomes start 0 with size 136.
					if (startPosition < 0)
					{
						size += startPosition;
						startPosition = 0;
					}

					if (startPosition + size > m_timeScale.rect.width)
					{
						size = m_timeScale.rect.width - startPosition;
					}

					zoneView.rect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, startPosition, size);
				}
				else
				{
					Debug.LogError("no zone settings for " + zoneName);
				}
			}
		}

		/// <summary>
		/// Callback of the ramp sorter; the rebuild happens in the next Update.
		/// </summary>
		private void FilteringChanged()
		{
			m_updateStatus.Set(UpdateStatus.All);
		}

		/// <summary>
		/// Refreshes the service list and flight settings, registers for contract, variable and
		/// lock events and sets itself as delegate of the table and rack, then rebuilds everything
		/// at once.
		/// </summary>
		protected override void OnEnable()
		{
			m_fullServiceList = ServicesManager.GetVisibleServicesList();
			
			base.OnEnable();

			m_flightSettings = DependencyResolver.Get<FlightsDataManager>(true).flightSettings;

			ObserversManager<ContractsManager.IContractsObserver>.Add(this);
			m_contractsManager = DependencyResolver.Get<ContractsManager>(true);
			m_lockManager.AddLockerListener("OperationalEffect", SlotsListener);
			m_lockManager.AddLockerListener(LockManager.kFeatureCategory, FeatureListener);

			m_timeSlotsTable.SetDelegate(this);
			m_timeSlotsRack.SetDelegate(this);

			m_contractsManager.AddVariableDelegate(this);


			UpdateEverything(UpdateStatus.All);
		}
		
		/// <summary>
		/// Unregisters the listeners added in OnEnable and drops any pending update, so a rebuild
		/// flagged while hidden does not run; OnEnable rebuilds everything anyway.
		/// </summary>
		protected override void OnDisable()
		{
		base.OnDisable();
		
		ObserversManager<ContractsManager.IContractsObserver>.Remove(this);
		m_lockManager.RemoveLockerListener(SlotsListener);
		m_lockManager.RemoveLockerListener(FeatureListener);
		m_updateStatus = UpdateStatus.None;
		m_contractsManager.RemoveVariableDelegate(this);
		}

		/// <summary>
		/// Called after the change list is applied or declined, to redraw from the manager's
		/// current schedule.
		/// </summary>
		private void ChangesHasBeenAplied(bool applied)
		{
			UpdateEverything(UpdateStatus.Marks | UpdateStatus.FlightTable | UpdateStatus.FlightRack);
		}

		private void ContractUnlocked(string lockerName, bool unlock)
		{
			m_updateStatus.Set(UpdateStatus.FlightTable | UpdateStatus.FlightRack | UpdateStatus.Marks | UpdateStatus.ChangeListReplay);
		}

		/// <summary>
		/// Only these feature names trigger a rebuild; they replace any pending flags with All
		/// rather than adding to them. Unlocking schedulable flights also leaves the previous-day
		/// view so the editable grid shows.
		/// </summary>
		private void FeatureListener(string lockerName, bool unlock)
		{
			switch (lockerName)
			{
				case "NormalContracts":
					m_updateStatus = UpdateStatus.All;
					break;
				case "SchedulableFlights":
					if (unlock)
					{
						TogglePreviousDay(false);
					}
					m_updateStatus = UpdateStatus.All;
					break;
				case "SignableContracts":
					m_updateStatus = UpdateStatus.All;
					break;
				default : break;
			}
		}

		/// <summary>
		/// Any change of the operational-effect lockers triggers a full rebuild on the next Update.
		/// </summary>
		private void SlotsListener(string lockerName, bool unlock)
		{
			m_updateStatus = UpdateStatus.All;
		}

		/// <summary>
		/// Rebuilds the window in a fixed order: drops pending changes for flights in
		/// m_changeListExceptions, resets acceptance, rebuilds ramps, then m_flightsInfos and
		/// m_parkingsFlights, then replays or clears the change list, and last creates table and
		/// rack slots and time-scale marks.
		/// </summary>
		private void UpdateEverything(UpdateStatus status)
		{
			status = UpdateStatus.All;
			bool updateChangeList = false;
			if (m_changeList.total != 0)
			{
				// RemoveAll results are ORed, so one removed change from any excepted flight is
				// enough to request a replay of the rest.
				foreach (var shouldBeRemoved in m_changeListExceptions)
				{
					updateChangeList |= m_changeList.RemoveAll((x) => (x as IChangeScheduleWindow).flightId == shouldBeRemoved);
				}
			}
			m_changeListExceptions.Clear();

			if (updateChangeList)
			{
				status.Set(UpdateStatus.ChangeListReplay);
			}

			// Ramp capabilities or flight data may have changed since results were cached, so the
			// cache is emptied before any rebuild.
			InvalidateAcceptance();

			bool isSchedulableNow = m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "SchedulableFlights");
			
			m_showLastDayButton.gameObject.SetActive(isSchedulableNow);
			
			if (status.HasFlag(UpdateStatus.Ramps))
			{
				UpdateRamps();
			}
			// While scheduling is locked, the window is forced into the previous-day view.
			if (!m_isLastDayActive && !isSchedulableNow)
			{
				TogglePreviousDay(true);
			}

			var schedule = m_contractsManager.rampSchedule;
			
			// Rebuilding both views starts from empty; rebuilding only one keeps the entries of
			// the other, selected by rampListId (-1 for the rack), so they are not duplicated when
			// re-added below.
			if (status.HasFlag(UpdateStatus.FlightRack) && status.HasFlag(UpdateStatus.FlightTable))
			{
				m_flightsInfos.Clear();
			}
			else if (status.HasFlag(UpdateStatus.FlightRack))
			{
				m_flightsInfos = m_flightsInfos.Where((x) => x.Value.rampListId != -1)
				    .ToDictionary(x => x.Key, x => x.Value) ;
			}
			else if (status.HasFlag(UpdateStatus.FlightTable))
			{
				m_flightsInfos = m_flightsInfos.Where((x) => x.Value.rampListId == -1)
				    .ToDictionary(x => x.Key, x => x.Value);
			}

			if (status.HasFlag(UpdateStatus.FlightTable))
			{
				m_parkingsFlights.Clear();
				// Table entries are built only for visible ramps, with the row index i as
				// rampListId; flights on filtered-out ramps are not shown.
				for (int i = 0; i < m_visibleRampList.Count; i++)
				{
					var id = m_visibleRampList[i];
					List<string> parkingFlights = new List<string>();

					m_parkingsFlights.Add(id, parkingFlights);

					if (schedule.TryGetValue(id, out var parkingSchedule))
					{
						foreach (var placement in parkingSchedule)
						{
							var flightId = placement.flightId;
							// A scheduled flight without settings is logged and skipped instead of
							// failing the whole rebuild.
							if (!m_flightSettings.TryGetValue(flightId, out var flightSettings))
							{
								Debug.LogError("couldn't find flight settings for scheduled flight " + flightId);
								continue;
							}

							var time = placement.time;
							
							FlightPlacementInfo info = new FlightPlacementInfo(flightSettings, time, i);
							m_flightsInfos.Add(flightId, info);
							parkingFlights.Add(flightId);
						}
					}
				}
			}

			int filteredUnscheduledFlightCount = 0;
			if (status.HasFlag(UpdateStatus.FlightRack))
			{
				// The indexer throws if an unscheduled flight has no settings, unlike the table
				// path above, which logs and skips.
				var unscheduledFlights = m_contractsManager.unscheduledFlights.ConvertAll<FlightSettings>(
					    (x) => m_flightSettings[x]);
				var filteredSettings = m_flightSorter.Apply(unscheduledFlights);
				// The label shows the filtered count against the limit, whereas the contract event
				// handlers show the manager's total unscheduled count.
				filteredUnscheduledFlightCount = filteredSettings.Count;
				foreach (var settings in filteredSettings)
				{
					FlightPlacementInfo info = new FlightPlacementInfo(settings, -1, -1);
					m_flightsInfos.Add(settings.flightId, info);
				}
			}

			// Replay runs after placement infos and per-ramp lists are rebuilt and before slots
			// are created, so replayed changes act on the fresh data.
			if (status.HasFlag(UpdateStatus.ChangeListClear))
			{
				m_changeList.Clear();
			}
			else if (status.HasFlag(UpdateStatus.ChangeListReplay))
			{
				m_changeList.DoUntilCurrent();
			}

			if (status.HasFlag(UpdateStatus.FlightTable))
			{
				m_timeSlotsTable.Clear();
				foreach (var placementInfo in m_flightsInfos.Values)
				{
					if (placementInfo.rampListId >= 0)
					{
						placementInfo.draggable = m_timeSlotsTable.CreateDraggable();
						placementInfo.slot = placementInfo.draggable.dataObject as TimeSlot;

						FillTimeSlot(placementInfo.slot, TimeSlot.Type.Normal, placementInfo.flightSettings);

						// Grid column is the start minute divided by MinInterval, for example
						// minute 135 gives column 9, and the row is the visible ramp index.
						m_timeSlotsTable.AddElement(placementInfo.draggable,
							placementInfo.minutesToStart / MinInterval, placementInfo.rampListId);
					}
				}
			}

			if (status.HasFlag(UpdateStatus.FlightRack))
			{
				m_unscheduleNumber.text =
					string.Format("{0}/{1}", filteredUnscheduledFlightCount, m_contractsManager.maxNotScheduled);
				m_timeSlotsRack.Clear();
				foreach (var placementInfo in m_flightsInfos.Values)
				{
					if (placementInfo.rampListId < 0)
					{
						placementInfo.draggable = m_timeSlotsRack.CreateDraggable();
						placementInfo.slot = placementInfo.draggable.dataObject as TimeSlot;

						FillTimeSlot(placementInfo.slot, TimeSlot.Type.Normal, placementInfo.flightSettings);

						m_timeSlotsRack.AddElement(placementInfo.draggable);
					}
				}
			}

			if (status.HasFlag(UpdateStatus.Marks))
			{
				// Collects start and end marks of every scheduled flight; the zones view uses them
				// for its zone checks and display.
				List<int> marks = new List<int>();
				foreach (var element in m_flightsInfos.Values)
				{
					if (element.rampListId != -1)
					{
						marks.AddRange(element.endings);
					}
				}

				m_zonesView.Clear();
				m_zonesView.AddMarks(marks);
				m_zonesView.Setup();
			}
		}

		private void OnDestroy()
		{
			m_lockManager.RemoveLockerListener(ContractUnlocked);
		}

		/// <summary>
		/// Switches between the editable schedule (grid, rack, predefined slots, zones) and the
		/// previous-day view with its header and totals; does nothing if already in the requested
		/// state.
		/// </summary>
		public void TogglePreviousDay(bool active)
		{
			if (m_isLastDayActive != active)
			{
				m_isLastDayActive = active;

				m_timeSlotsContainer.gameObject.SetActive(!active);
				m_timeSlotsRack.gameObject.SetActive(!active);
				m_predefinedContainer.gameObject.SetActive(!active);
				m_zonesView.gameObject.SetActive(!active);

				m_unscheduledHeader.SetActive(!active);
				m_previousContainer.gameObject.SetActive(active);
				m_flightsTotal.gameObject.SetActive(active);
				m_previousHeader.SetActive(active);
			}
		}

		/// <summary>
		/// The three scroll handlers keep the grid, time scale and ramp column aligned: the scale
		/// shares the grid's horizontal offset and the ramps its vertical offset. Each handler
		/// returns early once one has run this frame.
		/// </summary>
		public void OnTimeScaleScrollChanged(Vector2 newPosition)
		{
			if (m_isInScrollState)
			{
				return;
			}

			m_isInScrollState = true;
			Vector2 newPos = m_timeScale.anchoredPosition;
			// Keeps the time scale's horizontal position and the grid's own vertical position, so
			// only horizontal scrolling is passed to the grid.
			newPos.y = m_timeSlotsScroll.content.anchoredPosition.y;

			m_timeSlotsScroll.content.anchoredPosition = newPos;
		}

		public void OnRampsSrollChanged(Vector2 newPosition)
		{
			if (m_isInScrollState)
			{
				return;
			}

			m_isInScrollState = true;
			Vector2 newPos = m_rampsContainer.anchoredPosition;
			// Keeps the grid's horizontal position and takes the ramp column's vertical one.
			newPos.x = m_timeSlotsScroll.content.anchoredPosition.x;

			m_timeSlotsScroll.content.anchoredPosition = newPos;
		}

		public void OnTimeSlotsScrollChanged(Vector2 newPosition)
		{
			if (m_isInScrollState)
			{
				return;
			}

			m_isInScrollState = true;
			// The grid offset is split: x without y goes to the time scale, y without x to the
			// ramp column.
			Vector2 verticalPos = m_timeSlotsScroll.content.anchoredPosition;
			verticalPos.y = 0;

			Vector2 horizontalPos = m_timeSlotsScroll.content.anchoredPosition;
			horizontalPos.x = 0;

			m_timeScale.anchoredPosition = verticalPos;
			m_rampsContainer.anchoredPosition = horizontalPos;
		}

		/// <summary>
		/// Clearing the scroll guard first lets the next frame's scroll events through; pending
		/// flags are consumed after a single rebuild.
		/// </summary>
		private void Update()
		{
			m_isInScrollState = false;
			if (m_updateStatus != UpdateStatus.None)
			{
				UpdateEverything(m_updateStatus);
				m_updateStatus = UpdateStatus.None;
			}
		}

		/// <summary>
		/// Rebuilds the ramp column and row backgrounds: ramps are filtered and sorted, their ids
		/// stored in row order, and each row placed at -index × row height, so with height 107 the
		/// third ramp sits at y -214. Grid content height follows the row count, which is zero when
		/// no parkings exist.
		/// </summary>
		private void UpdateRamps()
		{
			m_ramps.Clear();
			m_visibleRampList.Clear();

			m_rampViewCache.ClearTargetList();
			m_rampBackgroundCache.ClearTargetList();
			m_rampViews.Clear();

			var parkings = m_airfieldBuildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));

			var scheduleable = m_lockManager.IsItemAvailable(LockManager.kFeatureCategory, "SchedulableFlights");

			if (parkings == null)
			{
				Debug.LogWarning("Build ramp before");
			}
			else
			{
				var typedParkings = parkings.ConvertAll<AirlinerParking>((x) => x as AirlinerParking);
				// Keeps a lookup of all parkings, filtered or not, by entity id.
				m_ramps = typedParkings.ToDictionary(x => x.entity.id, x => x);
				var sorted = m_rampSorter.Apply(typedParkings);

				foreach (var parking in sorted)
				{
					m_visibleRampList.Add(parking.entity.id);
				}

				int idx = 0;
				foreach (var id in m_visibleRampList)
				{
					AirlinerParking ramp = m_ramps[id];
					var newRampInfo = m_rampViewCache.CreateListItem();
					(newRampInfo.transform as RectTransform).anchoredPosition = new Vector2(0, -idx * m_rampHeight);

					var newRampBackground = m_rampBackgroundCache.CreateListItem();

					(newRampBackground.transform as RectTransform).anchoredPosition = new Vector2(0, -idx * m_rampHeight);
					m_rampViews.Add((newRampInfo, newRampBackground));
					newRampBackground.ShowRamp(ramp);
					newRampInfo.SetParking(idx, ramp, scheduleable);

					// Highlights the visible services the ramp provides, shown while no flight is
					// being dragged.
					var allowedServices = m_fullServiceList.Where(x => ramp.IsServiceAvailable(x)).ToList();
					newRampInfo.HighlightServices(allowedServices);

					++idx;
				}

				m_rampsContainer.sizeDelta = new Vector2(m_rampsContainer.sizeDelta.x, m_visibleRampList.Count * m_rampHeight);
			}

			var size = m_timeSlotsScroll.content.sizeDelta;
			size.y = m_visibleRampList.Count * m_rampHeight;
			m_timeSlotsScroll.content.sizeDelta = size;
		}

		/// <summary>
		/// Fills a slot's display data from the flight settings. The airline must exist in
		/// m_airlinesSettings, as the indexer throws otherwise.
		/// </summary>
		private void FillTimeSlot(TimeSlot timeSlot, TimeSlot.Type type, FlightSettings flightSettings)
		{
			timeSlot.name = flightSettings.flightName;

			var airlineName = flightSettings.airlineName;
			
			var airlineSettings = m_airlinesSettings[airlineName];
			
			// Reward is formatted with no decimals, so 1234.6 shows as "$1235"; duration is
			// turnaround plus 30 minutes, the same as FlightPlacementInfo.duration, and attempts
			// left are the maximum minus attempts already made.
			TimeSlot.Data data = new TimeSlot.Data(flightSettings, type, string.Format("${0:0}", flightSettings.averageHandlingReward),
				airlineSettings.airlineClass,false,
				airlineSettings.name,flightSettings.flightId,flightSettings.turnAroundTime + 30, m_contractsManager.maxFlightsNumber - m_contractsManager.GetSequence(flightSettings.flightId).attempted,0,true);

			timeSlot.data = data;
			
			// A fresh slot starts without lock, next-day, hint or updated state, whatever a reused
			// view showed before.
			timeSlot.SetIsLocked(false);
			timeSlot.SetNextDay(false);
			timeSlot.SetHint(TimeSlot.HintType.None, String.Empty);
			timeSlot.SetIsUpdated(false);
		}
		/// <summary>
		/// Highlights the permitted start range in the zones view.
		/// </summary>
		public void ShowAllowedTime(int startTime, int endTime, int preparation)
		{
			m_zonesView.ShowGreenZone(startTime, endTime);
		}

		/// <summary>
		/// Shows for every visible row whether its ramp can take the dragged flight, through the
		/// per-flight acceptance cache.
		/// </summary>
		private void ShowAllowedRamps(FlightSettings settings)
		{
			for (int i = 0; i < m_rampViews.Count; i++)
			{
				var (firstView, second) = m_rampViews[i];
				AirlinerParking ramp = (m_ramps[m_visibleRampList[i]]);

				var info = CheckIfRampCanAccept(ramp, m_fullServiceList, settings,true);
				firstView.ChangeAcceptanceState(info);
			    second.ShowRamp(ramp);
			}
		}

		/// <summary>
		/// Returns ramp rows to the idle look of services they provide, as built in UpdateRamps.
		/// </summary>
		public void ResetAllowedRamps()
		{
			for (int i = 0; i < m_rampViews.Count; i++)
			{
				var (firstView, second) = m_rampViews[i];
				AirlinerParking ramp = (m_ramps[m_visibleRampList[i]]);

				List<CombinedServiceType> allowedServices = m_fullServiceList.Where(x => ramp.IsServiceAvailable(x)).ToList();
				firstView.HighlightServices(allowedServices);
				second.ShowRamp(ramp);
			}
		}

		public void ResetAllowedTime()
		{
			m_zonesView.HideGreenZone();
			m_todayIntervalZone.gameObject.SetActive(false);

		}

		/// <summary>
		/// With active changes pending, asks for confirmation and refuses to close for now;
		/// WindowClosed closes later if the user accepts or declines.
		/// </summary>
		public bool TryToCloseTheWindow()
		{
			if (m_changeList.active > 0)
			{
				var uiController = DependencyResolver.Get<UIController>(true);
				uiController.ShowConfirmationWindow(WindowClosed);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Confirmation callback that applies or declines pending changes before toggling the
		/// contract window.
		/// </summary>
		private void ContractWindowOpened(ConfirmationWindow.Result result, ConfirmationWindow window)
		{
			ActionAfterConfirm(result, window, m_uiController.ToggleContractWindow);
		}

		private void WindowClosed(ConfirmationWindow.Result result, ConfirmationWindow window)
		{
			ActionAfterConfirm(result, window, CloseWindow);
		}

		/// <summary>
		/// Accept applies the changes, Decline discards them, and both then run the follow-up
		/// action; Cancel keeps the window and the pending changes.
		/// </summary>
		private void ActionAfterConfirm(ConfirmationWindow.Result result, ConfirmationWindow window, Action action)
		{
			window.Closed -= WindowClosed;
			switch (result)
			{
				case ConfirmationWindow.Result.Accept:
					m_changeList.Apply();
					action();
					break;
				case ConfirmationWindow.Result.Decline:
					m_changeList.Decline();
					action();
					break;
				case ConfirmationWindow.Result.Cancel:
					break;
			}
		}

		/// <summary>
		/// Start of a drag from the grid: records origin cell, binds the live slot and draggable to
		/// the flight info, and removes the flight's marks so it does not collide with itself while
		/// moving.
		/// </summary>
		public void Picked(MonoBehaviour item, int x, int y)
		{
			m_previousTime = x * MinInterval;
			m_previousRamp = y;

			var slot = (item as TimeSlot);
			m_flightsInfos[slot.data.flightId].slot = slot;
			m_flightsInfos[slot.data.flightId].draggable = item.GetComponent<DraggableItem>();

			var flightInfo = m_flightsInfos[slot.data.flightId];

			m_zonesView.RemoveMarks(flightInfo.endings);
			UpdateTimeAndRamps(flightInfo);
		}

		/// <summary>
		/// Null ends the preview. For a flight, the time range and ramp acceptance are recomputed
		/// only when it differs from m_currentInfo, so repeated Moved calls for one drag do the
		/// work once.
		/// </summary>
		private void UpdateTimeAndRamps(FlightPlacementInfo info)
		{
			if (info == null)
			{
				ResetAllowedTime();
				ResetAllowedRamps();
			}
			else if (m_currentInfo == null || m_currentInfo.flightSettings.flightId != info.flightSettings.flightId)
			{
				int startTime = info.flightSettings.minStartTime;
				int endTime = info.flightSettings.maxStartTime;
				int preparationTime = info.flightSettings.turnAroundTime + MinInterval;
				// When the flight's window is narrower than the whole day, the shown end grows by
				// turnaround plus MinInterval past the latest start: latest start 600 with
				// turnaround 45 gives 660 before MathHelper.InfClamp.
				int absoluteEnd = (startTime != 0 || endTime != Day.MinutesInADay)
				                      ? MathHelper.InfClamp(endTime + preparationTime, 0, Day.MinutesInADay)
				                      : Day.MinutesInADay;
				ShowAllowedTime(startTime, absoluteEnd, info.flightSettings.startShift);

				ShowAllowedRamps(info.flightSettings);
			}

			m_currentInfo = info;
		}

		/// <summary>
		/// Drag left the grid: clears the temporary marks, the slot's warning state and the ramp
		/// and time preview.
		/// </summary>
		public void Left(MonoBehaviour item)
		{
			m_zonesView.HideTemporaryMarks();
			(item as TimeSlot).SetIsLocked(false);
			(item as TimeSlot).SetNextDay(false);
			(item as TimeSlot).SetHint(TimeSlot.HintType.None, String.Empty);
			UpdateTimeAndRamps(null);
		}

		/// <summary>
		/// Runs while a slot moves over the grid: validates the hovered cell and shows the result
		/// on the slot and all its clones, with the error text if it cannot drop or a next-day hint
		/// otherwise.
		/// </summary>
		public void Moved(MonoBehaviour item, int x, int y, List<MonoBehaviour> clones)
		{
			TimeSlot i = (item as TimeSlot);

			string flightId = i.flightId;

			FlightPlacementInfo flightInfo = m_flightsInfos[flightId];

			// Column 10 gives minute 150; the end marks the start of the flight's last MinInterval
			// block.
			int newTime = x * MinInterval;
			
			int endTime = MathHelper.InfClamp(newTime + flightInfo.duration, 0, Day.MinutesInADay) - MinInterval;

			m_zonesView.ShowTemporaryMarks(newTime, endTime);
			
			var dropInfo = CanDrop(flightId, newTime, endTime, y);
			bool canDrop = dropInfo.Item1;

			string message = dropInfo.Item2;

			// A start earlier than the current time of day plus the flight's start shift falls on
			// the following day: at minute 600 with a 60-minute shift, any start before 660 is
			// flagged.
			bool nextDay = newTime < (DrateLix.Time.TimeManager.Now.TimeOfDay.TotalMinutes + flightInfo.flightSettings.startShift) ;

			i.SetIsLocked(!canDrop);
			i.SetNextDay(nextDay);
			var hint = !canDrop ? TimeSlot.HintType.ErrorMessage : (nextDay ? TimeSlot.HintType.NextDay : TimeSlot.HintType.None);
			var text = !canDrop ? message : LocalizationManager.GetLocalized("SCHEDULE_WINDOW_WILL_ARRIVE_THE_FOLLOWING_DAY");
			i.SetHint(hint, text);

			foreach (TimeSlot clone in clones)
			{
				clone.SetIsLocked(!canDrop);
				clone.SetNextDay(nextDay);
				clone.SetHint(hint, text);
			}

			UpdateTimeAndRamps(flightInfo);
		}

		/// <summary>
		/// Drop on the grid: revalidates the cell, then updates local data and records a change,
		/// either scheduling a rack flight or moving a table flight. The origin cell is reset
		/// afterwards, and any exception is logged and counts as a failed drop.
		/// </summary>
		public bool Dropped(MonoBehaviour item, int x, int y, List<MonoBehaviour> clones)
		{
			try
			{
				TimeSlot slot = (item as TimeSlot);
				string flightId = slot.flightId;


				FlightPlacementInfo flightInfo = m_flightsInfos[flightId];


				int newTime = x * MinInterval;
			    int endTime = MathHelper.InfClamp(newTime + flightInfo.duration - MinInterval, 0, Day.MinutesInADay);

			var dropInfo = CanDrop(flightId, newTime, endTime, y);
			bool canDrop = dropInfo.Item1;

			string message = dropInfo.Item2;

			if (canDrop)
				{
					// No recorded origin means the slot came from outside the grid, so it is a new
					// placement.
					if (m_previousRamp == -1)
					{
						ulong id = m_visibleRampList[y];
						ScheduleFlightChange change = new ScheduleFlightChange(flightId, id, newTime);

						UpdateContractInfo(flightId, id, newTime);
						m_updateCounter.Updated(flightId);
						var updated = m_updateCounter.IsUpdated(slot.data.flightId);
						slot.SetIsUpdated(updated);
						slot.SetNextDay(false);
						slot.SetHint(TimeSlot.HintType.None, String.Empty);

						foreach (var clone in clones)
						{
							(clone as TimeSlot).SetIsUpdated(updated);
							(clone as TimeSlot).SetNextDay(false);
							(clone as TimeSlot).SetHint(TimeSlot.HintType.None, String.Empty);
						}

						m_changeList.AddChange(change);
					}
					else
					{
						ulong id = m_visibleRampList[y];
						ulong oldId = m_visibleRampList[m_previousRamp];

						// Dropping on the same cell records nothing and only restores the marks
						// removed in Picked.
						if (m_previousRamp != y || m_previousTime != newTime)
						{
							MoveFlightChange change = new MoveFlightChange(flightId, id, newTime, oldId, m_previousTime);

							m_updateCounter.Updated(flightId);
							var updated = m_updateCounter.IsUpdated(slot.data.flightId);
							slot.SetIsUpdated(updated);
							slot.SetNextDay(false);
							slot.SetHint(TimeSlot.HintType.None, String.Empty);

							foreach (var clone in clones)
							{
								(clone as TimeSlot).SetIsUpdated(updated);
								(clone as TimeSlot).SetNextDay(false);
								(clone as TimeSlot).SetHint(TimeSlot.HintType.None, String.Empty);
							}

							// onlyData is true because the table has already moved the element,
							// and Picked already removed the old marks.
							MoveContractPlacementInfo(flightId, id, newTime, oldId, m_previousTime, true);


							m_changeList.AddChange(change);
						}
						else
						{
							m_zonesView.HideTemporaryMarks();
							m_zonesView.AddMarks(flightInfo.endings);
						}
					}
				}
				else
				{
					Debug.Log("can't drop here" + message);
				}

				UpdateTimeAndRamps(null);

				m_previousRamp = -1;
				m_previousTime = -1;
				return canDrop;
			}
			catch (Exception e)
			{
				Debug.LogError( string.Format("can't drop here (ScheduleWindow.Dropped) exception {0}", e));
				return false;
			}
		}

		/// <summary>
		/// Clones share the original slot's data object, so later changes to it show on both.
		/// </summary>
		public void Clone(MonoBehaviour draggableItem, MonoBehaviour clonedItem)
		{
			(clonedItem as TimeSlot).data = (draggableItem as TimeSlot).data;
		}

		/// <summary>
		/// Drag cancelled on the grid: clears warning state on the slot and clones and restores the
		/// marks removed in Picked.
		/// </summary>
		public void Reset(MonoBehaviour item, List<MonoBehaviour> clones)
		{
			TimeSlot slot = (item as TimeSlot);
			slot.SetIsLocked(false);
			slot.SetNextDay(false);
			slot.SetHint(TimeSlot.HintType.None, String.Empty);
			foreach (var clone in clones)
			{
				(clone as TimeSlot).SetIsLocked(false);
				(clone as TimeSlot).SetNextDay(false);
				(clone as TimeSlot).SetHint(TimeSlot.HintType.None, String.Empty);
			}

			var flightInfo = m_flightsInfos[slot.data.flightId];

			m_zonesView.AddMarks(flightInfo.endings);
			m_zonesView.HideTemporaryMarks();
			UpdateTimeAndRamps(null);
		}

		/// <summary>
		/// Ends a drag by clearing warning state and showing the updated highlight from the change
		/// counter, without changing any placement.
		/// </summary>
		public void Dropped(MonoBehaviour item, List<MonoBehaviour> clones)
		{
			TimeSlot slot = (item as TimeSlot);
			slot.SetIsLocked(false);
			slot.SetNextDay(false);
			slot.SetHint(TimeSlot.HintType.None, String.Empty);
			foreach (var clone in clones)
			{
				(clone as TimeSlot).SetIsLocked(false);
				(clone as TimeSlot).SetNextDay(false);
				(clone as TimeSlot).SetHint(TimeSlot.HintType.None, String.Empty);
			}

			bool updated = m_updateCounter.IsUpdated(slot.data.flightId);
			slot.SetIsUpdated(updated);
			foreach (var clone in clones)
			{
				(clone as TimeSlot).SetIsUpdated(updated);
			}
		}

		/// <summary>
		/// A slot dropped with no grid cell: if it was picked on the grid, it is unscheduled
		/// locally and a reverse ScheduleFlightChange is recorded for its origin ramp and time.
		/// </summary>
		public void Dropped(MonoBehaviour item)
		{
			TimeSlot slot = (item as TimeSlot);
			if (m_previousRamp >= 0)
			{
				ulong id = m_visibleRampList[m_previousRamp];

				m_updateCounter.Updated(slot.data.flightId);
				slot.SetIsUpdated(m_updateCounter.IsUpdated(slot.data.flightId));

				ScheduleFlightChange change =
					new ScheduleFlightChange(slot.data.flightId, id, m_previousTime, reverse: true);

				RemoveContractInfo(slot.data.flightId, id);

				m_changeList.AddChange(change);

				m_previousRamp = -1;
				m_previousTime = -1;
			}

			slot.SetIsLocked(false);
			slot.SetNextDay(false);
			slot.SetHint(TimeSlot.HintType.None, String.Empty);
		}

		/// <summary>
		/// Cancels a drag without cell data; marks are restored only for flights that are on the
		/// grid, since rack flights have none.
		/// </summary>
		public void Reset(MonoBehaviour item)
		{
			TimeSlot slot = (item as TimeSlot);
			slot.SetIsLocked(false);
			slot.SetNextDay(false);
			slot.SetHint(TimeSlot.HintType.None, String.Empty);

			var flightInfo = m_flightsInfos[slot.data.flightId];

			if (flightInfo.rampListId >= 0)
			{
				m_zonesView.AddMarks(flightInfo.endings);
				m_zonesView.HideTemporaryMarks();
			}
		}
		/// <summary>
		/// Checks, in order, the test bypass, that ramps exist, zone limits, the flight's own start
		/// window, ramp mode, ramp acceptance and overlaps on the target ramp, and returns the
		/// first failure with its message.
		/// </summary>
		private ValueTuple<bool,string> CanDrop(string id, int startTime, int endTime, int targetRampNumber)
		{
			if (Global.featureToggles.HasFlag(Global.FeatureToggle.NoScheduleCheck))
			{
				return new ValueTuple<bool, string>(true, "TEST");
			}
			if (m_visibleRampList.Count == 0)
			{
				return new ValueTuple<bool, string>(false, LocalizationManager.GetLocalized("SCHEDULE_WINDOW_NO_PARKINGS_TO_DROP_TO_STRING"));
			}

			if (!m_zonesView.IsContractCanBePlacedInZones(startTime, endTime))
			{
				return new ValueTuple<bool, string>(false,  LocalizationManager.GetLocalized("SCHEDULE_WINDOW_THE_TIME_SLOT_LIMIT_HAS_BEEN_REACHED_STRING"));
			}

			FlightPlacementInfo tInfo = m_flightsInfos[id];

			if (!IsInSelfTimeRange(tInfo, startTime, endTime))
			{
				return new ValueTuple<bool, string>(false,  LocalizationManager.GetLocalized("SCHEDULE_WINDOW_OUT_OF_THE_FLIGHT_MIN_MAX_START_TIME_INTERVAL_STRING"));
			}

			var ramp = m_ramps[m_visibleRampList[targetRampNumber]];
			if (ramp.mode == AirlinerParking.ScheduleMode.OnDemand)
			{
				return new ValueTuple<bool, string>(false,  LocalizationManager.GetLocalized("SCHEDULE_WINDOW_RAMP_IS_IN_ON_DEMAND_MODE_STRING"));
			}

			var info = CheckIfRampCanAccept(ramp, m_fullServiceList, tInfo.flightSettings,true);

			if (!info.canAccept)
			{
				return new ValueTuple<bool, string>(false, info.ToString());
			}

			// The flight itself is skipped so that moving within the same ramp does not count as
			// overlapping its own old place.
			foreach (var s in m_parkingsFlights[m_visibleRampList[targetRampNumber]])
			{
				var placed = m_flightsInfos[s];
				if (tInfo.flightSettings.flightId != s)
				{
					if (placed.TimeOverapls(startTime, endTime))
					{
						return new ValueTuple<bool, string>(false,  LocalizationManager.GetLocalized("SCHEDULE_WINDOW_OVERLAPS_WIDTH_FLIGHT_STRING") + s);
					}
				}
			}

			return new ValueTuple<bool, string>(true, String.Empty);
		}

		/// <summary>
		/// Cached acceptance check: the cache holds results for one FlightSettings instance,
		/// compared by reference, and is cleared when another flight is asked for; results are
		/// keyed by ramp id.
		/// </summary>
		private AcceptanceInfo CheckIfRampCanAccept(AirlinerParking ramp, List<CombinedServiceType> m_fullServiceList,
		    FlightSettings flightSettings, bool checkServices)
		{
			if (cachedForFlightSettings != flightSettings)
			{
				m_cachedAcceptance.Clear();
				cachedForFlightSettings = flightSettings;
			}
			
			if (!m_cachedAcceptance.TryGetValue(ramp.id, out var info))
			{
				info = ramp.CheckIfRampCanAccept(m_fullServiceList, flightSettings, checkServices);
				m_cachedAcceptance.Add(ramp.id,info);
			}

			return info;
		}

		private void InvalidateAcceptance()
		{
			cachedForFlightSettings = null;
			m_cachedAcceptance.Clear();
		}

		/// <summary>
		/// Only the start is tested. Normally the range is min (inclusive) to max (exclusive); when
		/// max is below min the window wraps midnight, so with min 1320 and max 120 a start of 60
		/// passes and 600 fails.
		/// </summary>
		private bool IsInSelfTimeRange(FlightPlacementInfo info, int startTime, int endTime)
		{
			int selfStart = info.flightSettings.minStartTime;
			int selfEnd = info.flightSettings.maxStartTime;
			bool inRange = (startTime >= (selfStart)) && (startTime < (selfEnd));
			
			if (selfEnd < selfStart)
			{
				inRange |= (startTime < selfEnd) || (startTime >= selfStart);
			}
			
			return inRange;
		}
		/// <summary>
		/// Puts a rack flight on a ramp in local data: adds it to the ramp's list, sets start, row
		/// and updated highlight, and draws its marks.
		/// </summary>
		private void UpdateContractInfo(string flightId, ulong ramp, int startTime)
		{
			int index = m_visibleRampList.FindIndex(r => r == ramp);

			m_parkingsFlights[ramp].Add(flightId);
			m_flightsInfos[flightId].SetStart(startTime);
			m_flightsInfos[flightId].SetIsUpdated(m_updateCounter.IsUpdated(flightId));
			m_flightsInfos[flightId].rampListId = index;
			m_zonesView.AddMarks(m_flightsInfos[flightId].endings);
			m_zonesView.HideTemporaryMarks();
		}

		/// <summary>
		/// Takes a flight off its ramp in local data and marks it as a rack flight with rampListId
		/// -1.
		/// </summary>
		private void RemoveContractInfo(string flightId, ulong rampId)
		{
			var flightInfo = m_flightsInfos[flightId];

			m_zonesView.RemoveMarks(flightInfo.endings);
			m_parkingsFlights[rampId].Remove(flightId);
			flightInfo.rampListId = -1;
		}

		/// <summary>
		/// Moves a flight's placement in local data. With onlyData false, as in Redo and Undo, it
		/// also removes old marks, refreshes the updated highlight and moves the grid element to
		/// column newTime / MinInterval.
		/// </summary>
		private void MoveContractPlacementInfo(string flightId, ulong newRamp, int newTime, ulong oldRamp,
			int oldTime, bool onlyData = false)
		{
			var flightInfo = m_flightsInfos[flightId];

			if (newRamp != oldRamp)
			{
				m_parkingsFlights[oldRamp].Remove(flightId);
				m_parkingsFlights[newRamp].Add(flightId);
			}

			if (!onlyData)
			{
				m_zonesView.RemoveMarks(flightInfo.endings);
			}

			flightInfo.rampListId = m_visibleRampList.FindIndex(r => r == newRamp);

			m_flightsInfos[flightId].SetStart(newTime);

			m_zonesView.AddMarks(flightInfo.endings);
			m_zonesView.HideTemporaryMarks();

			if (!onlyData)
			{
				bool updated = m_updateCounter.IsUpdated(flightId);

				flightInfo.slot.SetIsUpdated(updated);

				m_timeSlotsTable.MoveElement(flightInfo.draggable,
					newTime / MinInterval, flightInfo.rampListId);
			}
		}

		/// <summary>
		/// Change list entry tied to one flight, so pending changes can be dropped by flight id.
		/// </summary>
		interface IChangeScheduleWindow : IChange<ScheduleWindow>
		{
			string flightId { get; }
		}

		/// <summary>
		/// Recorded move of a scheduled flight. Apply issues the schedule command at the new place;
		/// Redo and Undo only move local data and grid element and step the flight's change
		/// counter.
		/// </summary>
		private class MoveFlightChange : IChangeScheduleWindow
		{
			private readonly string m_flight;
			private readonly ulong  m_rampId;
			private readonly ulong  m_oldRampId;

			private readonly int m_oldTime;
			private readonly int m_newTime;
			public string flightId => m_flight;

			public MoveFlightChange(string flightId, ulong rampId, int newTime, ulong oldRampId, int oldTime)
			{
				m_flight = flightId;
				m_rampId = rampId;
				m_newTime = newTime;
				m_oldRampId = oldRampId;
				m_oldTime = oldTime;
			}

			public void Apply(ScheduleWindow receiver)
			{
				// The command runs only if CheckCommand allows it.
				var command = new ScheduleContractCommand(m_flight, m_rampId, m_newTime);
				if (receiver.m_commandManager.CheckCommand(command, out var blocker))
				{
					receiver.m_commandManager.ExecuteCommand(command);
				}
			}

			public void Redo(ScheduleWindow receiver)
			{
				receiver.m_updateCounter.Updated(m_flight);
				receiver.MoveContractPlacementInfo(m_flight, m_rampId, m_newTime, m_oldRampId, m_oldTime);
			}

			public void Undo(ScheduleWindow receiver)
			{
				receiver.m_updateCounter.Reset(m_flight);
				receiver.MoveContractPlacementInfo(m_flight, m_oldRampId, m_oldTime, m_rampId, m_newTime);
			}
		}

		/// <summary>
		/// Recorded placement or, with reverse set, removal of a flight. Apply issues a schedule or
		/// unschedule command; Redo repeats and Undo inverts the local effect.
		/// </summary>
		private class ScheduleFlightChange : IChangeScheduleWindow
		{
			private readonly string m_flight;
			private readonly ulong  m_rampId;
			private readonly int m_newTime;
			private bool m_reverse;
			public string flightId => m_flight;

			public ScheduleFlightChange(string flightId, ulong rampId, int newTime, bool reverse = false)
			{
				m_flight = flightId;
				m_rampId = rampId;
				m_newTime = newTime;
				m_reverse = reverse;
			}

			public void Apply(ScheduleWindow receiver)
			{
				ICommand command;

				if (!m_reverse)
				{
					command = new ScheduleContractCommand(m_flight, m_rampId, m_newTime);
				}
				else
				{
					command = new UnscheduleContractCommand(m_flight);
				}

				if (receiver.m_commandManager.CheckCommand(command, out var blocker))
				{
					receiver.m_commandManager.ExecuteCommand(command);
				}
			}

			public void Redo(ScheduleWindow receiver)
			{
				receiver.m_updateCounter.Updated(m_flight);
				if (!m_reverse)
				{
					Schedule(receiver);
				}
				else
				{
					Unschedule(receiver);
				}

				receiver.m_flightsInfos[m_flight].slot.SetIsUpdated(receiver.m_updateCounter.IsUpdated(m_flight));
			}

			public void Undo(ScheduleWindow receiver)
			{
				receiver.m_updateCounter.Reset(m_flight);
				if (!m_reverse)
				{
					Unschedule(receiver);
				}
				else
				{
					Schedule(receiver);
				}

				receiver.m_flightsInfos[m_flight].slot.SetIsUpdated(receiver.m_updateCounter.IsUpdated(m_flight));
			}

			/// <summary>
			/// Puts the flight's draggable on the grid row of its ramp, looked up again since row
			/// order can change between recording and replay.
			/// </summary>
			private void Schedule(ScheduleWindow receiver)
			{
				var element = receiver.m_flightsInfos[m_flight].draggable;
				receiver.UpdateContractInfo(m_flight, m_rampId, m_newTime);
				int ramp = receiver.m_visibleRampList.FindIndex(x => x == m_rampId);
				receiver.m_timeSlotsTable.AddElement(element, m_newTime / MinInterval, ramp);
			}

			/// <summary>
			/// Moves the flight's draggable from the grid back to the rack.
			/// </summary>
			private void Unschedule(ScheduleWindow receiver)
			{
				var element = receiver.m_flightsInfos[m_flight].draggable;
				receiver.RemoveContractInfo(m_flight, m_rampId);
				receiver.m_timeSlotsTable.RemoveElement(element);
				receiver.m_timeSlotsRack.AddElement(element);
			}
		}


		public void Clone(MonoBehaviour draggableItem, MonoBehaviour clonedItem, object[] args)
		{
		}

		/// <summary>
		/// Placement of one flight: start minute, row (-1 for the rack), live slot and draggable,
		/// and the two endings used as time-scale marks.
		/// </summary>
		private class FlightPlacementInfo
		{
			public readonly FlightSettings flightSettings;

			public int minutesToStart { get; private set; }
			public int duration { get; private set; }
			public TimeSlot slot;
			public DraggableItem draggable;
			public int rampListId;
			/// <summary>
			/// endings[0] is the start and endings[1] the start of the last MinInterval block,
			/// recalculated by UpdateInfo.
			/// </summary>
			public int[] endings = new int[2];

			public FlightPlacementInfo(FlightSettings flight, int minutesToStart, int rampListId)
			{
				flightSettings = flight;
				this.slot = null;
				this.rampListId = rampListId;
				SetStart(minutesToStart);
			}

			public void SetIsUpdated(bool updated)
			{
				if (slot != null)
				{
					slot.SetIsUpdated(updated);
				}
			}

			/// <summary>
			/// The start is set through this method so that endings stay in step.
			/// </summary>
			public void SetStart(int startTime)
			{
				this.minutesToStart = startTime;
				UpdateInfo();
			}

			/// <summary>
			/// Tests whether a candidate interval hits this placement, which runs from
			/// minutesToStart up to minutesToStart + duration, taking one wrap past midnight into
			/// account. An end before its start is moved into the next day. With a placement from
			/// 1380 for 90 minutes, a candidate from 15 to 45 overlaps (15 + 1440 is below 1470),
			/// while 30 to 60 does not.
			/// </summary>
			public bool TimeOverapls(int startTime, int endTime)
			{
				if (endTime < startTime)
				{
					endTime += Day.MinutesInADay;
				}

				bool overlaps = (startTime >= minutesToStart) && (startTime < (minutesToStart + duration));

				bool endsIn = (endTime >= minutesToStart) && (endTime < (minutesToStart + duration));

				bool envelop = ((minutesToStart >= startTime) && (minutesToStart <= endTime))
				                             || ((minutesToStart + Day.MinutesInADay) <= endTime)
				                             || ((startTime + Day.MinutesInADay) < (minutesToStart + duration));

				return overlaps || endsIn || envelop;
			}

			/// <summary>
			/// Duration is turnaround plus 30 minutes; endings[1] is passed through
			/// MathHelper.InfClamp with bounds 0 and Day.MinutesInADay.
			/// </summary>
			public void UpdateInfo()
			{
				duration = flightSettings.turnAroundTime + 30;
				endings[0] = minutesToStart;
				endings[1] = MathHelper.InfClamp(minutesToStart + duration - MinInterval, 0, Day.MinutesInADay);
			}
		}

		/// <summary>
		/// Net count of recorded changes per flight: each Updated adds one, each undo subtracts
		/// one, and a slot is highlighted while the count is positive, so scheduling then undoing
		/// returns to 0 and the highlight goes away.
		/// </summary>
		private class UpdateContractCounter
		{
			Dictionary<string, int> m_updatedCounter = new Dictionary<string, int>();

			public void Updated(string flight)
			{
				if (!m_updatedCounter.TryGetValue(flight, out var counter))
				{
					counter = 0;
				}

				m_updatedCounter[flight] = counter + 1;
			}

			public void Reset(string flight)
			{
				if (m_updatedCounter.TryGetValue(flight, out var counter))
				{
					m_updatedCounter[flight] = counter - 1;
				}
				else
				{
					Debug.LogError("can't reset not updated");
				}
			}

			public bool IsUpdated(string flight)
			{
				return m_updatedCounter.TryGetValue(flight, out var counter) && counter > 0;
			}

			public void Clear()
			{
				m_updatedCounter.Clear();
			}
		}

		/// <summary>
		/// FlightSettings for which m_cachedAcceptance holds results; null forces a fresh check.
		/// </summary>
		private FlightSettings cachedForFlightSettings;

		/// <summary>
		/// Runs when the change list is cleared: removes every updated highlight and resets all
		/// counters.
		/// </summary>
		private void ChangesCleared()
		{
			foreach (var f in m_flightsInfos)
			{
				f.Value.slot.SetIsUpdated(false);
			}

			m_updateCounter.Clear();
		}

		/// <summary>
		/// Removes a cancelled contract's flights: rack slots are taken out right away, pending
		/// changes for them are dropped on the next rebuild, and the table and marks are rebuilt in
		/// the next Update.
		/// </summary>
		public void ContractCanceled(string contractId, string airline)
		{
			var sequence = m_contractsManager.FindContractById(contractId).settings.flightSequences;
			foreach (var s in sequence)
			{
				if (m_flightsInfos.TryGetValue(s.flightId, out var info) && info.rampListId < 0)
				{
					var element = (info.slot as UnityEngine.Component).GetComponent<DraggableItem>();
					info.draggable = element;
					m_timeSlotsRack.RemoveElement(element);
				}

				m_changeListExceptions.Add(s.flightId);
				m_flightsInfos.Remove(s.flightId);
			}

			m_updateStatus.Set(UpdateStatus.FlightTable);
			m_updateStatus.Set(UpdateStatus.Marks);
			m_unscheduleNumber.text =
				string.Format("{0}/{1}", m_contractsManager.notScheduledNumber, m_contractsManager.maxNotScheduled);
		}

		/// <summary>
		/// Refreshes the unscheduled counter label.
		/// </summary>
		public void FlightScheduled(string flightId, string airline)
		{
			m_unscheduleNumber.text =
				string.Format("{0}/{1}", m_contractsManager.notScheduledNumber, m_contractsManager.maxNotScheduled);
		}

		/// <summary>
		/// A flight unscheduled elsewhere loses its pending changes, and both views and marks are
		/// rebuilt in the next Update.
		/// </summary>
		public void FlightUnscheduled(string flightId, string airline, bool wasScheduled)
		{
			m_changeListExceptions.Add(flightId);
			m_updateStatus.Set(UpdateStatus.ChangeListReplay);
			m_updateStatus.Set(UpdateStatus.FlightTable);
			m_updateStatus.Set(UpdateStatus.FlightRack);
			m_updateStatus.Set(UpdateStatus.Marks);
		}

		/// <summary>
		/// Adds a newly signed contract's flights to the rack at once. Self-scheduled and on-demand
		/// contracts add nothing; flights without settings are logged and skipped.
		/// </summary>
		public void ContractSigned(string contractId, string airline)
		{
			m_unscheduleNumber.text =
				string.Format("{0}/{1}", m_contractsManager.notScheduledNumber, m_contractsManager.maxNotScheduled);
			var contract = m_contractsManager.contracts.FirstOrDefault((c) => c.contractId == contractId);
			
			if (contract.settings.isSelfScheduled || contract.settings.onDemand)
			{
				return;
			}
			foreach (var s in contract.settings.flightSequences)
			{
				if (!m_flightSettings.TryGetValue(s.flightId, out var settings))
				{
					Debug.LogError("can't find settings for the flight " + s.flightId);
					continue;
				}

				FlightPlacementInfo info = new FlightPlacementInfo(settings, -1, -1);
				m_flightsInfos.Add(s.flightId, info);

				// A new info has no slot, so each flight gets a fresh rack draggable here.
				if (info.slot == null)
				{
					info.draggable = m_timeSlotsRack.CreateDraggable();
					info.slot = info.draggable.dataObject as TimeSlot;
					FillTimeSlot(info.slot, TimeSlot.Type.Normal, info.flightSettings);
					m_timeSlotsRack.AddElement(info.draggable);
				}
			}
		}

		/// <summary>
		/// Recomputes duration and endings of a changed flight, drops its pending changes and
		/// rebuilds table and marks in the next Update.
		/// </summary>
		public void FlightChanged(string flightId)
		{
			if(m_flightsInfos.TryGetValue(flightId, out var info))
			{
				info.UpdateInfo();
			}
			m_updateStatus.Set(UpdateStatus.Marks);
			m_updateStatus.Set(UpdateStatus.FlightTable);
			m_changeListExceptions.Add(flightId);
		}

		/// <summary>
		/// Keeps the slot's data and its display in step with the attempts still left.
		/// </summary>
		public void FlightAttempted(string flightId, int attemptsLeft)
		{
			if (m_flightsInfos.TryGetValue(flightId, out var info))
			{
				info.slot.data.attemptsLeft = attemptsLeft;
				info.slot.SetAttempts(attemptsLeft);
			}
		}

		public FlightStatistics GetStat(string flightId)
		{
			return m_contractsManager.GetLastFor(flightId);
		}

		/// <summary>
		/// Row index of a ramp, or -1 when it is filtered out or not shown.
		/// </summary>
		public int GetRampNumber(ulong rampId)
		{
			return m_visibleRampList.FindIndex(r => r == rampId);
		}

		/// <summary>
		/// Closing is refused while active changes wait for confirmation.
		/// </summary>
		public override bool ShouldCloseWindow()
		{
			return TryToCloseTheWindow();
		}

		/// <summary>
		/// Empties rack, grid and change list before the window closes.
		/// </summary>
		public override void WindowWillBeClosed()
		{
			m_timeSlotsRack.Clear();
			m_timeSlotsTable.Clear();
			m_changeList.Clear();
		}

		public override void WindowStatusChanged(bool isActive)
		{
		}

		/// <summary>
		/// Refreshes the counter label with the new limit.
		/// </summary>
		public void MaxUnscheduledChanged(int newMaxUnscheduled)
		{
			m_unscheduleNumber.text =
				string.Format("{0}/{1}", m_contractsManager.notScheduledNumber, m_contractsManager.maxNotScheduled);
		}
	}
}
