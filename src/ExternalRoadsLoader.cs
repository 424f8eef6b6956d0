/*
 * Runs the traffic on the roads outside the playable area and links it to the supply network. On a
 * new or loaded game it adds external route nodes to the Roads route and creates connection-point
 * agents. It also loads the external traffic system from binary data, builds a fixed entry road
 * and fills a per-spawn-point cache of trips. Each GameUpdate ticks one SpawnPointTimer per start
 * point; an expired timer calls SpawnVehicle, which registers a car or truck with the traffic
 * system, and a finished trip destroys that vehicle. Supply code asks whether a facility's road
 * agent is in the same road-network group as a connection point, and every SupplyNetworkConstraint
 * re-checks this whenever a road agent connects. Timers, live vehicles and the entry road entity
 * go into Data on save and are rebuilt in LoadGame and Loaded.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;
using Pathfinding;
using DrateLix;
using DrateLix.Builders;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Roads;
using static DrateLix.Roads.TrafficRoadObject;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using Random = UnityEngine.Random;

public class ExternalRoadsLoader : MonoBehaviour, IGameUpdate, ITime, ISaveData
{
	[SerializeField]
	private ExternalRoadsData m_externalRoadsData;

	[SerializeField]
	private TrafficSystemManagerSystem m_trafficSystemManager;

	[SerializeField]
	private NewRoadBuilderManager m_roadBuildingManager;

	[SerializeField]
	private List<GameObject> m_worldCarVehiclePrefabs;

	[SerializeField]
	private List<GameObject> m_worldTruckVehiclePrefabs;

	[SerializeField]
	private GameObject m_externalTrafficContainer;

	[SerializeField]
	private List<TrafficAgentProxy> m_runningVehicleAgents;

	/// <summary>
	/// Trips keyed by their start spawn point. LoadBaked fills it, and GetTripFromSpawnPoint adds
	/// missing points lazily. An empty list is cached as well, so a point with no reachable end
	/// point is not pathfound again.
	/// </summary>
	private Dictionary<ExternalRoadsData.AgentSpawnPoint, List<TripToSpawnPoint>> m_agentSpawnPointTrips = new Dictionary<ExternalRoadsData.AgentSpawnPoint, List<TripToSpawnPoint>>();

	/// <summary>
	/// One timer per start spawn point. Each timer holds an index into
	/// m_externalRoadsData.spawnPoints rather than the point object, so saved timers stay valid
	/// against the same data asset.
	/// </summary>
	private List<SpawnPointTimer> m_spawnPointTimers = new List<SpawnPointTimer>();

	private FakeVehicleAgent m_fakeVehicleAgent = new FakeVehicleAgent();

	/// <summary>
	/// Constraints made by CreateConstraint. RoadsUpdated re-evaluates them, and each one removes
	/// itself in Destroyed.
	/// </summary>
	private readonly List<IConstraint> m_constraints = new List<IConstraint>();

	/// <summary>
	/// Stays null until LoadExternalRouteData runs, and IsFacilityConnectedToSupplyNetwork returns
	/// false while it is null. GetBestFacility reads element 0, so it needs at least one point.
	/// </summary>
	private List<RoadNetworkAgent> m_connectionPoints;

	private Dictionary<string, SuppliesManagement.ResourceSupplyVehiclesSettings> m_supplyVehicles;

	private List<VehicleAgentProxy> m_externalTrafficVehicles;

	[SerializeField]
	private TrackingIcon m_notConnectedToSupplyNetwork;

	/// <summary>
	/// Set by TimeSpeedHasBeenChanged; while it is true, GameUpdate neither ticks timers nor spawns
	/// vehicles.
	/// </summary>
	private bool m_speedOfLightIsActive;

	[SerializeField]
	private bool m_disableExternalTraffic;

	private TrafficRoadObjectEntity m_entryRoadEntity;

	/// <summary>
	/// Cleared at the start of NewGame and PrepareToLoadGame, and set again in NewGameLoaded and at
	/// the end of Loaded.
	/// </summary>
	private bool m_loaded;

	/// <summary>
	/// Replaces the trip cache with prebuilt trips. Each BakedTrip names its start and end points
	/// by index into spawnPoints, and its trip is rebuilt from tripData. If an entry throws, for
	/// example on a bad index, the error is logged and the loop stops, keeping the trips added so
	/// far. Points without baked entries are still pathfound on first use.
	/// </summary>
	private void LoadBaked(List<BakedTrip> baked)
	{
		// Dropping the old dictionary also discards trips that were cached lazily before this
		// call.
		m_agentSpawnPointTrips = new Dictionary<ExternalRoadsData.AgentSpawnPoint, List<TripToSpawnPoint>>();
		try
		{
			foreach (BakedTrip item in baked)
			{
				ExternalRoadsData.AgentSpawnPoint agentSpawnPoint = m_externalRoadsData.spawnPoints[item.fromIndex];
				ExternalRoadsData.AgentSpawnPoint spawnPoint = m_externalRoadsData.spawnPoints[item.toIndex];
				m_agentSpawnPointTrips.GetOrCreate(agentSpawnPoint).Add(new TripToSpawnPoint(new Trip(item.tripData), spawnPoint));
			}
		}
		catch (Exception arg)
		{
			Debug.LogError("exception occurred when trying load baked " + (object)arg);
		}
	}

	public ILoadingVehicle fakeVehicleAgent => m_fakeVehicleAgent;

	public TrafficSystemManagerSystem trafficSystemManager => m_trafficSystemManager;

	public TrackingIcon notConnectedToSupplyNetwork => m_notConnectedToSupplyNetwork;

	private void Awake()
	{
		// Registers this instance so other code, and this class's own lookups, can fetch it with
		// DependencyResolver.Get.
		DependencyResolver.Add(this);
		m_externalTrafficVehicles = new List<VehicleAgentProxy>();
		RoadNetwork.RoadNetworkAgentConnectedEvent += RoadNetworkAgentConnectedEvent;
	}

	/// <summary>
	/// The event's arguments are ignored; any road agent connection re-runs all supply constraints.
	/// </summary>
	private void RoadNetworkAgentConnectedEvent(IRoadNetworkAgent arg1, bool arg2)
	{
		RoadsUpdated();
	}

	/// <summary>
	/// Without external road data it returns before registering as an observer, so GameUpdate and
	/// the time callbacks never reach this instance. m_supplyVehicles is loaded only here, and the
	/// supply lookups below depend on it.
	/// </summary>
	private void Start()
	{
		if (m_externalRoadsData == null)
		{
			return;
		}
		if ((UnityEngine.Object)m_externalRoadsData.meshPrefab != (UnityEngine.Object)null)
		{
			GameObject obj = UnityEngine.Object.Instantiate(m_externalRoadsData.meshPrefab);
			obj.transform.SetParent(m_roadBuildingManager.transform);
			obj.GetComponent<ExternalRoadsEpochController>().SetupExternalRoads();
		}
		ObserversManager<IGameUpdate>.Add(this);
		ObserversManager<global::ITime>.Add(this);
		m_supplyVehicles = SettingsProvider.Get<Dictionary<string, SuppliesManagement.ResourceSupplyVehiclesSettings>>("ResourceSupplyVehicles");
	}

	/// <summary>
	/// Unsubscribes before destroying the connection points. PrepareToDestroy is sent with
	/// DontRequireReceiver, so a point with no handler does not log an error.
	/// </summary>
	private void OnDestroy()
	{
		RoadNetwork.RoadNetworkAgentConnectedEvent -= RoadNetworkAgentConnectedEvent;
		ObserversManager<IGameUpdate>.Remove(this);
		ObserversManager<global::ITime>.Remove(this);
		DependencyResolver.Remove(this);
		if (m_connectionPoints == null)
		{
			return;
		}
		foreach (RoadNetworkAgent connectionPoint in m_connectionPoints)
		{
			if ((UnityEngine.Object)connectionPoint != (UnityEngine.Object)null)
			{
				connectionPoint.SendMessage("PrepareToDestroy", SendMessageOptions.DontRequireReceiver);
				UnityEngine.Object.Destroy(connectionPoint.gameObject);
			}
		}
	}

	/// <summary>
	/// A point matches when it shares at least one flag bit with both requested values. For
	/// example, a point flagged startPoint|endPoint matches a request for startPoint. One match is
	/// picked at random.
	/// </summary>
	public ExternalRoadsData.AgentSpawnPoint GetSpawnPoint(ExternalRoadsData.AgentSpawnPointType pointType, ExternalRoadsData.SpawnVehiclesType spawnVehiclesType)
	{
		List<ExternalRoadsData.AgentSpawnPoint> list = new List<ExternalRoadsData.AgentSpawnPoint>(4);
		foreach (ExternalRoadsData.AgentSpawnPoint spawnPoint in m_externalRoadsData.spawnPoints)
		{
			if ((spawnPoint.pointType & pointType) != 0 && (spawnPoint.spawnVehiclesType & spawnVehiclesType) != 0)
			{
				list.Add(spawnPoint);
			}
		}
		return list.Random();
	}

	/// <summary>
	/// Returns null when no trip from this point reaches any end point; SpawnVehicle then logs and
	/// skips spawning.
	/// </summary>
	private Trip GetTripFromSpawnPoint(ExternalRoadsData.AgentSpawnPoint spawnPoint)
	{
		if (!m_agentSpawnPointTrips.TryGetValue(spawnPoint, out List<TripToSpawnPoint> value))
		{
			value = GetAllTripsForSpawnPoint(spawnPoint);
			m_agentSpawnPointTrips[spawnPoint] = value;
		}
		if (value.Count == 0)
		{
			return null;
		}
		return value.Random().trip;
	}

	/// <summary>
	/// Pathfinds afresh for every start point on each call. It neither reads nor fills
	/// m_agentSpawnPointTrips.
	/// </summary>
	public List<(ExternalRoadsData.AgentSpawnPoint, List<TripToSpawnPoint>)> GetAllAvailableTrips()
	{
		List<(ExternalRoadsData.AgentSpawnPoint, List<TripToSpawnPoint>)> list = new List<(ExternalRoadsData.AgentSpawnPoint, List<TripToSpawnPoint>)>();
		foreach (ExternalRoadsData.AgentSpawnPoint spawnPoint in m_externalRoadsData.spawnPoints)
		{
			if ((spawnPoint.pointType & ExternalRoadsData.AgentSpawnPointType.startPoint) != 0)
			{
				list.Add((spawnPoint, GetAllTripsForSpawnPoint(spawnPoint)));
			}
		}
		return list;
	}

	/// <summary>
	/// Builds one path from this point to every other end point that shares a vehicle-type bit,
	/// reusing a single Seeker. Start and end lanes are looked up by the points' lane ids, and
	/// paths that return no trip are left out. With four matching end points this runs four path
	/// builds.
	/// </summary>
	private List<TripToSpawnPoint> GetAllTripsForSpawnPoint(ExternalRoadsData.AgentSpawnPoint spawnPoint)
	{
		Seeker seeker = Seeker.Create();
		List<TripToSpawnPoint> list = new List<TripToSpawnPoint>();
		foreach (ExternalRoadsData.AgentSpawnPoint spawnPoint2 in m_externalRoadsData.spawnPoints)
		{
			if (!(spawnPoint == spawnPoint2) && (spawnPoint2.pointType & ExternalRoadsData.AgentSpawnPointType.endPoint) != 0 && (spawnPoint.spawnVehiclesType & spawnPoint2.spawnVehiclesType) != 0)
			{
				TrafficSystemManagerSystem trafficSystemManagerSystem = DependencyResolver.Get<TrafficSystemManagerSystem>(instantiate: false);
				Lane laneWithId = trafficSystemManagerSystem.trafficSystem.GetLaneWithId(spawnPoint.laneId);
				Lane laneWithId2 = trafficSystemManagerSystem.trafficSystem.GetLaneWithId(spawnPoint2.laneId);
				TrafficRoute.TrafficPathInfo pathInfo = TrafficRoute.TrafficPathInfo.Create(spawnPoint.position, spawnPoint2.position, false, PathNode.Mask.RoadStaff, laneWithId, laneWithId2);
				TripInfo tripInfo = m_trafficSystemManager.BuildTrip(seeker, pathInfo);
				if (tripInfo.trip != null)
				{
					list.Add(new TripToSpawnPoint(tripInfo.trip, spawnPoint2));
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Only start points get timers. The first delay is drawn from the interval range only, and the
	/// SpawnPointTimer constructor multiplies it by 60.
	/// </summary>
	private void InitSpawnPoints()
	{
		if (m_externalRoadsData == null)
		{
			return;
		}
		m_spawnPointTimers.Clear();
		for (int i = 0; i < m_externalRoadsData.spawnPoints.Count; i++)
		{
			ExternalRoadsData.AgentSpawnPoint agentSpawnPoint = m_externalRoadsData.spawnPoints[i];
			if ((agentSpawnPoint.pointType & ExternalRoadsData.AgentSpawnPointType.startPoint) != 0)
			{
				m_spawnPointTimers.Add(new SpawnPointTimer(i, agentSpawnPoint.GetRandomSpawnDelay(useOnlyIntervalRange: true)));
			}
		}
	}

	/// <summary>
	/// The object is parented under this loader. Its RoadNetworkAgent is set up with the RoadStaff
	/// mask before the Init message is sent to the ExternalRoadConnectionPoint.
	/// </summary>
	private void CreateConnectionPoint(Vector3 position, string connectionName)
	{
		GameObject gameObject = new GameObject(connectionName);
		gameObject.transform.SetParent(base.transform);
		gameObject.transform.position = position;
		ExternalRoadConnectionPoint connectionPoint = gameObject.AddComponent<ExternalRoadConnectionPoint>();
		RoadNetworkAgent roadNetworkAgent = gameObject.AddComponent<RoadNetworkAgent>();
		roadNetworkAgent.InitFromScript(null, PathNode.Mask.RoadStaff);
		connectionPoint.SendMessage("Init");
		m_connectionPoints.Add(roadNetworkAgent);
	}

	/// <summary>
	/// Starts a new list without destroying the old points, so PrepareToLoadGame destroys them
	/// first. The created objects are named ConnectionPoint_0, ConnectionPoint_1 and so on.
	/// </summary>
	private void InitConnectionPoints()
	{
		m_connectionPoints = new List<RoadNetworkAgent>();
		List<Vector3> connectionPoints = m_externalRoadsData.connectionPoints;
		for (int i = 0; i < connectionPoints.Count; i++)
		{
			Vector3 position = connectionPoints[i];
			CreateConnectionPoint(position, "ConnectionPoint_" + i);
		}
	}

	/// <summary>
	/// Chooses cars when the point allows them. Trucks replace cars when they are the only type
	/// allowed, or when a coin flip succeeds: Random.Range(0f,10f)/10f lies in 0..1 and beats 0.5
	/// about half the time. A point flagged for both types therefore spawns trucks roughly half the
	/// time.
	/// </summary>
	private void SpawnVehicle(ExternalRoadsData.AgentSpawnPoint spawnPoint)
	{
		List<GameObject> list = null;
		bool isTruck = false;
		if ((spawnPoint.spawnVehiclesType & ExternalRoadsData.SpawnVehiclesType.WorldCarVehicles) != 0)
		{
			list = m_worldCarVehiclePrefabs;
		}
		if ((spawnPoint.spawnVehiclesType & ExternalRoadsData.SpawnVehiclesType.WorldTruckVehicles) != 0 && (list == null || (Random.Range(0f, 10f) / 10f) > 0.5f))
		{
			list = m_worldTruckVehiclePrefabs;
			isTruck = true;
		}
		if (list == null)
		{
			return;
		}
		GameObject vehiclePrefab = list.Random();
		if ((UnityEngine.Object)vehiclePrefab == (UnityEngine.Object)null)
		{
			return;
		}
		// Nothing is instantiated until a valid trip exists, so a point without routes spawns
		// nothing and leaves no objects behind.
		Trip tripFromSpawnPoint = GetTripFromSpawnPoint(spawnPoint);
		if (tripFromSpawnPoint == null)
		{
			Debug.Log("No Trips available for spawn point - '" + spawnPoint.name + "'");
			return;
		}
		if (!tripFromSpawnPoint.isValid)
		{
			Debug.Log("Invalid trip for spawn point - '" + spawnPoint.name + "'");
			return;
		}
		GameObject vehicleObject = UnityEngine.Object.Instantiate(vehiclePrefab);
		Actor actor = vehicleObject.GetComponent<Actor>();
		if ((UnityEngine.Object)actor != (UnityEngine.Object)null)
		{
			// The Actor is disabled and the collider removed, so the vehicle is moved only by its
			// traffic agent.
			actor.enabled = false;
		}
		Collider collider = vehicleObject.GetComponent<Collider>();
		if ((UnityEngine.Object)collider != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(collider);
		}
		vehicleObject.transform.SetParent(m_externalTrafficContainer.transform);
		VehicleAgentProxy vehicleProxy = vehicleObject.GetComponent<VehicleAgentProxy>();
		// The "truck:" or "car:" prefix is parsed back by ExternalVehicleAgentData to choose the
		// prefab list when loading.
		vehicleProxy.trafficAgent.agentName = (isTruck ? "truck:" : "car:") + vehiclePrefab.name;
		// Each vehicle gets a new Trip built from the cached one instead of the cached instance
		// itself, which is shared by all vehicles from this point.
		Trip trip = new Trip(tripFromSpawnPoint);
		vehicleProxy.trafficAgent.StartNewTrip(trip);
		trafficSystemManager.trafficSystem.AddTrafficAgent(vehicleProxy.trafficAgent);
		// When the trip finishes, RemoveAgent destroys the vehicle without forcing removal from
		// the traffic system.
		vehicleProxy.trafficAgent.tripFinishedEvent += delegate
		{
			RemoveAgent(vehicleProxy);
		};
		m_externalTrafficVehicles.Add(vehicleProxy);
	}

	/// <summary>
	/// Callers that are iterating m_externalTrafficVehicles pass removeFromList false and clear the
	/// list afterwards, because removing items inside a foreach would throw.
	/// </summary>
	private void RemoveAgent(VehicleAgentProxy vehicleAgentProxy, bool removeFromList = true, bool forceRemoveFromTrafficSystem = false)
	{
		if (removeFromList)
		{
			m_externalTrafficVehicles.Remove(vehicleAgentProxy);
		}
		vehicleAgentProxy.trafficAgent.StopCurrentTrip();
		if (forceRemoveFromTrafficSystem)
		{
			m_trafficSystemManager.trafficSystem.RemoveTrafficAgent(vehicleAgentProxy.trafficAgent);
		}
		UnityEngine.Object.Destroy(vehicleAgentProxy.gameObject);
	}

	public void GameUpdate()
	{
		if (m_speedOfLightIsActive || m_disableExternalTraffic)
		{
			return;
		}
		float deltaTime = TimeManager.deltaTime;
		// Spawned vehicles never change this list, so the reverse walk only fixes the order in
		// which timers fire.
		for (int i = m_spawnPointTimers.Count - 1; i >= 0; i--)
		{
			SpawnPointTimer spawnPointTimer = m_spawnPointTimers[i];
			spawnPointTimer.Update(deltaTime);
			if (spawnPointTimer.isDone)
			{
				ExternalRoadsData.AgentSpawnPoint agentSpawnPoint = m_externalRoadsData.spawnPoints[spawnPointTimer.spawnPointId];
				SpawnVehicle(agentSpawnPoint);
				// The next delay can use the full range, not just the interval range. Reset does
				// not scale its argument, so the minutes-to-seconds factor of 60 is applied here.
				spawnPointTimer.Reset(agentSpawnPoint.GetRandomSpawnDelay(useOnlyIntervalRange: false) * 60f);
			}
		}
	}

	/// <summary>
	/// Returns null for an unknown supplier name. Otherwise it looks up the staff settings for the
	/// vehicle configured for the current era.
	/// </summary>
	public Settings.StaffSettings GetSupplyVehicleSettings(string supplierName)
	{
		if (!m_supplyVehicles.TryGetValue(supplierName, out SuppliesManagement.ResourceSupplyVehiclesSettings value))
		{
			return null;
		}
		Era.Manager manager = DependencyResolver.Get<Era.Manager>(instantiate: false);
		string vehicleSettingsId = value.GetVehicleSettingsId(manager.currentEra);
		AirfieldStaffManager airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>(instantiate: false);
		return airfieldStaffManager.staffSettings[vehicleSettingsId];
	}

	/// <summary>
	/// Loads the first prefab listed for that era's settings from Prefabs/Airfield/Staff. Unlike
	/// SpawnVehicle, it does not add the agent to the traffic system, hook trip completion or track
	/// the vehicle, so the caller owns it. The prefab must have an Actor.
	/// </summary>
	public VehicleAgentProxy SpawnSupplyVehicle(string supplierName, Trip vehicleTrip)
	{
		if (!m_supplyVehicles.TryGetValue(supplierName, out SuppliesManagement.ResourceSupplyVehiclesSettings value))
		{
			return null;
		}
		Era.Manager manager = DependencyResolver.Get<Era.Manager>(instantiate: false);
		string vehicleSettingsId = value.GetVehicleSettingsId(manager.currentEra);
		AirfieldStaffManager airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>(instantiate: false);
		Settings.StaffSettings staffSettings = airfieldStaffManager.staffSettings[vehicleSettingsId];
		GameObject original = ResourceLoader.Load<GameObject>("Prefabs/Airfield/Staff/" + staffSettings.prefabs[0]);
		GameObject gameObject = UnityEngine.Object.Instantiate(original);
		gameObject.GetComponent<Actor>().enabled = false;
		gameObject.transform.SetParent(m_externalTrafficContainer.transform);
		Trip agentTrip = new Trip(vehicleTrip);
		VehicleAgentProxy vehicleProxy = gameObject.GetComponent<VehicleAgentProxy>();
		vehicleProxy.trafficAgent.StartNewTrip(agentTrip);
		return vehicleProxy;
	}

	/// <summary>
	/// A facility is eligible only when it exists, does not ignore linking and is in the Working
	/// state.
	/// </summary>
	private bool IsFacilityAvailableForSupply(FacilityWithSlots facilityWithSlots)
	{
		if (facilityWithSlots == null || facilityWithSlots.ignoreLinking || facilityWithSlots.workingState != WorkingState.Working)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns true at the first facility of that job type that is eligible and in the same road
	/// group as any connection point.
	/// </summary>
	public bool IsSupplyAvailableForJobType(JobType jobType)
	{
		FacilitiesManager facilitiesManager = DependencyResolver.Get<FacilitiesManager>(instantiate: false);
		List<JobType> jobTypes = new List<JobType>();
		jobTypes.Add(jobType);
		foreach (ILoadFacility_New facility in facilitiesManager.GetFacilities(jobTypes))
		{
			if (facility is FacilityWithSlots facilityWithSlots && IsFacilityAvailableForSupply(facilityWithSlots) && IsFacilityConnectedToSupplyNetwork(facilityWithSlots.roadNetworkAgent))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Checks connectivity against the first connection point only. Returns null when no facility
	/// qualifies.
	/// </summary>
	public FacilityWithSlots GetBestFacility(IList<ILoadFacility_New> facilities)
	{
		FacilityWithSlots facilityWithSlots = null;
		RoadNetworkAgent leftAgent = m_connectionPoints[0];
		int eligibleCount = 0;
		foreach (ILoadFacility_New facility in facilities)
		{
			// Picks one eligible facility uniformly at random in a single pass: the n-th eligible
			// one replaces the current pick with chance 1/n. With three eligible facilities, the
			// first is always taken, the second replaces it with chance 1/2 and the third with
			// 1/3, so each ends at 1/3. eligibleCount only advances when the earlier checks pass, because &&
			// stops at the first false test.
			if (facility is FacilityWithSlots facilityWithSlots2 && IsFacilityAvailableForSupply(facilityWithSlots2) && RoadNetwork.CheckIfObjectsInTheSameGroup(leftAgent, facility.roadNetworkAgent) && Random.Range(0, eligibleCount++ + 1) == 0)
			{
				facilityWithSlots = facilityWithSlots2;
			}
		}
		return facilityWithSlots;
	}

	public (ExternalRoadsData.AgentSpawnPoint, Lane) GetSupplyAgentSpawnData()
	{
		ExternalRoadsData.AgentSpawnPoint spawnPoint = GetSpawnPoint(ExternalRoadsData.AgentSpawnPointType.startPoint, ExternalRoadsData.SpawnVehiclesType.AirportSupplyVehicles);
		TrafficSystemManagerSystem trafficSystemManagerSystem = DependencyResolver.Get<TrafficSystemManagerSystem>(instantiate: false);
		// The lane is taken from the traffic system by the chosen start point's lane id.
		return (spawnPoint, trafficSystemManagerSystem.trafficSystem.GetLaneWithId(spawnPoint.laneId, true));
	}

	/// <summary>
	/// Moves the fake agent to a random supply spawn lane and positions it there, so the approach
	/// action is planned from where a real supply vehicle would start. The agent is moved even when
	/// facility is null and null is returned.
	/// </summary>
	public global::DrateLix.Game.Actions.Action PrepareSupplyAction(FacilityWithSlots facility)
	{
		Lane spawnLane = GetSupplyAgentSpawnData().Item2;
		m_fakeVehicleAgent.trafficAgent.ChangeAgentCurrentLane(spawnLane);
		spawnLane.PositionAgent(m_fakeVehicleAgent.trafficAgent);
		return facility?.GetSupplyApproachAction(m_fakeVehicleAgent);
	}

	/// <summary>
	/// Uses the road network's group check: one shared group with any connection point is enough.
	/// </summary>
	public bool IsFacilityConnectedToSupplyNetwork(IRoadNetworkAgent roadNetworkAgent)
	{
		if (m_connectionPoints == null)
		{
			return false;
		}
		foreach (RoadNetworkAgent connectionPoint in m_connectionPoints)
		{
			if (RoadNetwork.CheckIfObjectsInTheSameGroup(connectionPoint, roadNetworkAgent))
			{
				return true;
			}
		}
		return false;
	}

	private void RemoveAllExternalAgents()
	{
		foreach (VehicleAgentProxy externalTrafficVehicle in m_externalTrafficVehicles)
		{
			// Forces removal from the traffic system, because these vehicles are torn down
			// mid-trip and never reach their trip-finished event.
			RemoveAgent(externalTrafficVehicle, removeFromList: false, forceRemoveFromTrafficSystem: true);
		}
		m_externalTrafficVehicles.Clear();
	}

	public void OnPause()
	{
	}

	public void OnResume()
	{
	}

	/// <summary>
	/// Entering SpeedOfLight destroys every external vehicle. Leaving it only resumes spawning, and
	/// the timers resume from where they stopped.
	/// </summary>
	public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
	{
		m_speedOfLightIsActive = (speedType == SpeedType.SpeedOfLight);
		if (!m_speedOfLightIsActive)
		{
			return;
		}
		RemoveAllExternalAgents();
	}

	/// <summary>
	/// Route nodes are appended only when a route asset exists, but connection points are created
	/// in either case.
	/// </summary>
	private void LoadExternalRouteData()
	{
		if ((UnityEngine.Object)m_externalRoadsData == (UnityEngine.Object)null)
		{
			return;
		}
		if ((UnityEngine.Object)m_externalRoadsData.routeData != (UnityEngine.Object)null)
		{
			Route route = DependencyResolver.Get<RoutesManager>(instantiate: false).Get(Route.Type.Roads);
			List<PathNode> nodes = NewRoadBuilderManager.LoadNodesFromAsset(m_externalRoadsData.routeData);
			route.nodes.AddRange(nodes);
		}
		InitConnectionPoints();
	}

	/// <summary>
	/// Passed to SetupFromBinary as a per-parent callback. Only parents that are a Road have their
	/// lanes switched to simple simulation.
	/// </summary>
	private static void SetupExternalTrafficAgentParent(TrafficAgentsParent tap)
	{
		if (!(tap is Road road))
		{
			return;
		}
		foreach (Lane lane in road.lanes)
		{
			lane.allowSimpleSimulation = true;
		}
	}

	/// <summary>
	/// Decodes the base64 text asset, and a malformed string throws here. Junction updates are off
	/// during setup, then junctions are built once and the route is regenerated.
	/// </summary>
	private void LoadExternalTrafficSystemData()
	{
		if ((UnityEngine.Object)m_externalRoadsData == (UnityEngine.Object)null || (UnityEngine.Object)m_externalRoadsData.trafficData == (UnityEngine.Object)null)
		{
			return;
		}
		byte[] bytes = Convert.FromBase64String(m_externalRoadsData.trafficData.text);
		m_trafficSystemManager.trafficSystem.disableJunctionUpdates = true;
		m_trafficSystemManager.trafficSystem.SetupFromBinary(bytes, true, SetupExternalTrafficAgentParent);
		m_trafficSystemManager.SetupExternalTrafficAgentParentsCount();
		m_trafficSystemManager.trafficSystem.disableJunctionUpdates = false;
		m_trafficSystemManager.trafficSystem.BuildNewJunctions();
		m_trafficSystemManager.RegenerateRoute();
	}

	/// <summary>
	/// Each constraint raises stateChanged on every run, even when its state did not change.
	/// </summary>
	private void RoadsUpdated()
	{
		foreach (IConstraint constraint in m_constraints)
		{
			constraint.Execute();
		}
	}

	/// <summary>
	/// Acts only on the default facility state and only for facilities that need external
	/// connections. The warning icon is keyed by the icon's own name, so adding and removing it
	/// stay paired.
	/// </summary>
	public void FacilityStateChangedEvent(ILoadFacility_New facility, FacilitiesManager.FacilityState facilityState)
	{
		if (!(facility is FacilityWithSlots facilityWithSlots) || facilityState != default(FacilitiesManager.FacilityState) || !facilityWithSlots.needExternalConnections)
		{
			return;
		}
		if (IsFacilityConnectedToSupplyNetwork(facilityWithSlots.roadNetworkAgent))
		{
			facility.trackingIconGroup.Remove(m_notConnectedToSupplyNetwork.name);
			return;
		}
		facility.trackingIconGroup.Add(m_notConnectedToSupplyNetwork.name, m_notConnectedToSupplyNetwork);
	}

	/// <summary>
	/// Copies the DefaultTruck movement settings onto the fake agent. If they are missing, the
	/// agent keeps its defaults and a message is logged.
	/// </summary>
	private void ConfigureFakeAgent()
	{
		AirfieldStaffManager airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>(instantiate: false);
		if (airfieldStaffManager.moveSettings.TryGetValue("DefaultTruck", out Settings.MovableUnitsSettings value))
		{
			Settings.VehicleAgentExtensions.Setup(m_fakeVehicleAgent.trafficAgent, value);
		}
		else
		{
			Debug.Log("DefaultTruck movable unit settings not found");
		}
	}

	/// <summary>
	/// Builds the entry road entity from fixed endpoints and two fixed lane ids.
	/// </summary>
	private TrafficRoadObjectEntity GetEntryRoadEntity(NewRoadBuilderManager builder)
	{
		Vector3 p = new Vector3(-982.90735f, 0f, 284.96982f);
		Vector3 p2 = new Vector3(-951.28253f, 0f, 313.9387f);
		TrafficRoadObjectEntity trafficRoadObjectEntity = builder.CreateEntity((TypeId)"StaffRoadGrass", p, p2, true);
		trafficRoadObjectEntity.laneDatas = new Lane.LaneData[2]
		{
			new Lane.LaneData(new Lane.LaneId(2307uL), true, true),
			new Lane.LaneData(new Lane.LaneId(2306uL), true, true)
		};
		return trafficRoadObjectEntity;
	}

	/// <summary>
	/// Rebuilds the intersection mesh from its node to each neighbouring node except excludedNode,
	/// using the current road skin's line sizes.
	/// </summary>
	private void SetupIntersection(NewRoadBuilderManager builder, LineIntersection intersection, PathNode excludedNode)
	{
		intersection.Reset();
		SerializableVector3 position = intersection.pathNode.position;
		IList<float> lineSizes = builder.contentProvider.GetLineSizes(RoadSkins.currentRoad);
		foreach (RelativeNodeInfo nearestNodesInfo in intersection.pathNode.nearestNodesInfo)
		{
			if (nearestNodesInfo.pathNode != excludedNode)
			{
				intersection.AddData(new LineData(position, nearestNodesInfo.pathNode.position, RoadSkins.currentRoad, lineSizes));
			}
		}
		intersection.UpdateMesh();
	}

	/// <summary>
	/// Both ends snap to the nearest RoadStaff route node. Only the p1 intersection is rebuilt,
	/// with the p0 node excluded. The built road is flagged so it cannot be split, ignores snapping
	/// and stays on the main layer, and the p1 intersection is deactivated afterwards.
	/// </summary>
	private void BuildEntryRoad(NewRoadBuilderManager builder, TrafficRoadObjectEntity roadEntity)
	{
		Route route = DependencyResolver.Get<RoutesManager>(instantiate: false).Get(Route.Type.Roads);
		LineIntersection intersection = builder.CreateFakeLineIntersection(roadEntity.p0);
		intersection.pathNode = route.GetNearestNode(roadEntity.p0, PathNode.Mask.RoadStaff, PathInfo.Create(roadEntity.p0, roadEntity.p0, true, PathNode.Mask.RoadStaff));
		LineIntersection lineIntersection = builder.CreateFakeLineIntersection(roadEntity.p1);
		lineIntersection.pathNode = route.GetNearestNode(roadEntity.p1, PathNode.Mask.RoadStaff, PathInfo.Create(roadEntity.p1, roadEntity.p1, true, PathNode.Mask.RoadStaff));
		SetupIntersection(builder, lineIntersection, intersection.pathNode);
		TrafficRoadObject trafficRoadObject = builder.Build(roadEntity);
		trafficRoadObject.onlyMainLayer = true;
		trafficRoadObject.data.canBeSplit = false;
		trafficRoadObject.data.ignoreSnapping = true;
		lineIntersection.active = false;
	}

	/// <summary>
	/// Order matters: connection points from LoadExternalRouteData must exist before supply checks
	/// run. NewGameLoaded later builds junctions, baked trips and the entry road.
	/// </summary>
	public void NewGame(GameSetup gameSetup)
	{
		m_loaded = false;
		ConfigureFakeAgent();
		RemoveAllExternalAgents();
		InitSpawnPoints();
		LoadExternalRouteData();
		LoadExternalTrafficSystemData();
	}

	public void NewGameLoaded(GameSetup gameSetup)
	{
		trafficSystemManager.trafficSystem.BuildNewJunctions();
		m_loaded = true;
		// m_externalRoadsData is used without a null check here, unlike in Start.
		if (m_externalRoadsData.bakedData != null)
		{
			LoadBaked(m_externalRoadsData.bakedData);
		}
		NewRoadBuilderManager newRoadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(instantiate: false);
		m_entryRoadEntity = GetEntryRoadEntity(newRoadBuilderManager);
		BuildEntryRoad(newRoadBuilderManager, m_entryRoadEntity);
	}

	public void SaveGame(SaveData saveData)
	{
		// Data keeps this same timer list instance and copies the vehicles into
		// ExternalVehicleAgentData records.
		saveData.externalRoadsData = new Data(m_spawnPointTimers, m_externalTrafficVehicles, m_entryRoadEntity);
	}

	/// <summary>
	/// Clears vehicles and destroys the connection points so LoadExternalRouteData can create fresh
	/// ones. The PrepareToDestroy message here uses the default SendMessage options.
	/// </summary>
	public void PrepareToLoadGame()
	{
		m_loaded = false;
		RemoveAllExternalAgents();
		if (m_connectionPoints == null)
		{
			return;
		}
		foreach (RoadNetworkAgent connectionPoint in m_connectionPoints)
		{
			if ((UnityEngine.Object)connectionPoint == (UnityEngine.Object)null)
			{
				continue;
			}
			connectionPoint.SendMessage("PrepareToDestroy");
			UnityEngine.Object.Destroy(connectionPoint.gameObject);
		}
		m_connectionPoints.Clear();
	}

	public void LoadGame(SaveData saveData)
	{
		ConfigureFakeAgent();
		LoadExternalRouteData();
		LoadExternalTrafficSystemData();
		NewRoadBuilderManager newRoadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(instantiate: false);
		// Uses the saved entry road when the save has one, otherwise the default entity.
		m_entryRoadEntity = (saveData.externalRoadsData?.entryRoadEntity ?? GetEntryRoadEntity(newRoadBuilderManager));
		BuildEntryRoad(newRoadBuilderManager, m_entryRoadEntity);
		if (!m_disableExternalTraffic)
		{
			Data externalRoadsData = saveData.externalRoadsData;
			if (externalRoadsData != null)
			{
				// Saved timers replace the current list only when external traffic is enabled and
				// the save holds external road data; otherwise the existing timers are kept.
				m_spawnPointTimers = externalRoadsData.spawnPointTimers;
			}
		}
	}

	/// <summary>
	/// Recreates saved vehicles, each removing itself when its trip ends. When the save lacks
	/// external data or traffic is disabled, it returns early, so m_loaded stays false and
	/// constraints are not re-run.
	/// </summary>
	public void Loaded(SaveData saveData)
	{
		trafficSystemManager.trafficSystem.BuildNewJunctions();
		if (m_externalRoadsData.bakedData != null)
		{
			LoadBaked(m_externalRoadsData.bakedData);
		}
		Data externalRoadsData = saveData.externalRoadsData;
		if (externalRoadsData == null || m_disableExternalTraffic)
		{
			return;
		}
		foreach (ExternalVehicleAgentData externalVehicle in externalRoadsData.externalVehicles)
		{
			List<GameObject> prefabs = (externalVehicle.isTruck ? m_worldTruckVehiclePrefabs : m_worldCarVehiclePrefabs);
			VehicleAgentProxy vehicleAgentProxy = externalVehicle.CreateVehicle(prefabs, m_externalTrafficContainer.transform, trafficSystemManager);
			vehicleAgentProxy.trafficAgent.tripFinishedEvent += delegate
			{
				RemoveAgent(vehicleAgentProxy);
			};
			m_externalTrafficVehicles.Add(vehicleAgentProxy);
		}
		m_loaded = true;
		RoadsUpdated();
	}

	/// <summary>
	/// Returns null for a null agent. The new constraint is first evaluated on the next
	/// RoadsUpdated, not here.
	/// </summary>
	public IConstraint CreateConstraint(IRoadNetworkAgent roadNetworkAgent, ConstraintListener constraintListener)
	{
		if (roadNetworkAgent == null)
		{
			return null;
		}
		SupplyNetworkConstraint supplyNetworkConstraint = new SupplyNetworkConstraint(this, roadNetworkAgent, constraintListener);
		m_constraints.Add(supplyNetworkConstraint);
		return supplyNetworkConstraint;
	}

	private void RemoveConstraint(SupplyNetworkConstraint constraint)
	{
		m_constraints.Remove(constraint);
	}

	/// <summary>
	/// broken means the agent shares no road group with any connection point. Fix and Break force
	/// the state without checking. Every state change calls stateChanged directly, which must still
	/// hold a listener.
	/// </summary>
	private class SupplyNetworkConstraint : IConstraint
	{
		private readonly IRoadNetworkAgent m_roadNetworkAgent;

		private ExternalRoadsLoader m_externalRoadsLoader;

		public bool broken { get; private set; }

		public event ConstraintListener stateChanged;

		public SupplyNetworkConstraint(ExternalRoadsLoader externalRoadsLoader, IRoadNetworkAgent roadNetworkAgent, ConstraintListener listener)
		{
			m_roadNetworkAgent = roadNetworkAgent;
			stateChanged += listener;
			m_externalRoadsLoader = externalRoadsLoader;
		}

		public void Execute()
		{
			broken = !m_externalRoadsLoader.IsFacilityConnectedToSupplyNetwork(m_roadNetworkAgent);
			stateChanged(this, broken);
		}

		public void Fix() { broken = false; stateChanged(this, broken); }

		public void Break() { broken = true; stateChanged(this, broken); }

		/// <summary>
		/// After this call the constraint must not be executed, because the loader reference and
		/// the listeners are gone.
		/// </summary>
		public void Destroyed()
		{
			m_externalRoadsLoader.RemoveConstraint(this);
			m_externalRoadsLoader = null;
			stateChanged = null;
		}
	}

	/// <summary>
	/// Pairs a trip with the end spawn point it leads to.
	/// </summary>
	public class TripToSpawnPoint
	{
		public ExternalRoadsData.AgentSpawnPoint spawnPoint;

		public Trip trip;

		public TripToSpawnPoint(Trip trip, ExternalRoadsData.AgentSpawnPoint spawnPoint)
		{
			this.trip = trip;
			this.spawnPoint = spawnPoint;
		}
	}

	/// <summary>
	/// Every movement and loading callback does nothing, capacity and load are zero, and there is
	/// no entity or transform. Only the traffic agent's position is meaningful.
	/// </summary>
	private class FakeVehicleAgent : ILoadingVehicle, IMover
	{
		public void MovementHasStarted()
		{
		}

		public void MovementHasFinished()
		{
		}

		public void MovementHasStopped()
		{
		}

		public void HasBeenMoved(float distance)
		{
		}

		public float speed => 0f;

		public PathNode.Mask mask => default(PathNode.Mask);

		public GlobalEntity GetEntity()
		{
			return null;
		}

		public Transform GetTransform()
		{
			return null;
		}

		public Vector3 GetPosition()
		{
			return trafficAgent.worldPosition;
		}

		public ulong entityId => 0uL;

		public int capacity => 0;

		public int holdingUnits => 0;

		public LoadActor.Settings plainSettings { get; set; }

		public LoadActor.Settings currentSettings { get; set; }

		public VehicleAgent trafficAgent { get; }

		public DrateLix.Requests.Blocker CreateCountBlocker(int x)
		{
			throw new NotImplementedException();
		}

		public FakeVehicleAgent()
		{
			trafficAgent = new VehicleAgent(4uL, false);
		}

		public void PrepareToLoad()
		{
		}

		public void LoadUnits(int amount)
		{
		}

		public void FinishLoad()
		{
		}

		public void PrepareToUnload()
		{
		}

		public void UnloadUnit()
		{
		}

		public void FinishUnload()
		{
		}

		public void PrepareToWork(JobType t)
		{
		}

		public void EndWork()
		{
		}
	}

	/// <summary>
	/// Counts down in the units of TimeManager.deltaTime. It stays done until Reset is called.
	/// </summary>
	[Serializable]
	public class SpawnPointTimer
	{
		private int m_spawnPointId = -1;

		[Obsolete("is needed only for loading saved 0.5.1.4 and prior")]
		private ExternalRoadsData.AgentSpawnPoint m_spawnPoint;

		private float m_timer;

		public int spawnPointId => m_spawnPointId;

		public bool isDone => m_timer <= 0f;

		public SpawnPointTimer(int index, float spawnDelay)
		{
			m_spawnPointId = index;
			// The delay is scaled by 60 here, while Reset stores its argument unscaled. A delay of
			// 1.5 becomes 90.
			m_timer = spawnDelay * 60f;
		}

		public void Update(float dt)
		{
			m_timer -= dt;
		}

		public void Reset(float toTime)
		{
			m_timer = toTime;
		}

		/// <summary>
		/// Maps the stored spawn point to its index by matching position. FindIndex gives -1 when
		/// no point matches. The stored reference is always cleared afterwards.
		/// </summary>
		[Obsolete("is needed only for loading saved 0.5.1.4 and prior")]
		internal void RecoverFrom(List<ExternalRoadsData.AgentSpawnPoint> list)
		{
			if (m_spawnPoint != null)
			{
				int spawnPointId = list.FindIndex((ExternalRoadsData.AgentSpawnPoint sp) => sp.position == m_spawnPoint.position);
				m_spawnPointId = spawnPointId;
			}
			m_spawnPoint = null;
		}
	}

	/// <summary>
	/// Snapshot of one external vehicle for saving. The trip data is null when the agent has no
	/// trip.
	/// </summary>
	[Serializable]
	public class ExternalVehicleAgentData
	{
		public VehicleAgent.VehicleAgentData vehicleAgentData;

		public Trip.TripData tripData;

		public string prefab;

		public bool isTruck { get; }

		public ExternalVehicleAgentData(VehicleAgentProxy externalTrafficVehicle)
		{
			vehicleAgentData = externalTrafficVehicle.trafficAgent.vehicleAgentData;
			tripData = externalTrafficVehicle.trafficAgent.trip?.tripData;
			prefab = externalTrafficVehicle.trafficAgent.agentName;
			// "truck:Lorry" gives isTruck true and prefab "Lorry". A name without a colon has
			// index -1, so Substring(0) keeps the whole name.
			int colonIndex = prefab.IndexOf(':');
			isTruck = prefab.StartsWith("truck:");
			prefab = prefab.Substring(colonIndex + 1);
		}

		/// <summary>
		/// Finds the prefab by saved name. A missing name is logged and the first prefab in the
		/// list is used, so the list must not be empty. Unlike SpawnVehicle, it restores the agent
		/// data and calls ResumeTrip instead of StartNewTrip.
		/// </summary>
		public VehicleAgentProxy CreateVehicle(List<GameObject> prefabs, Transform container, TrafficSystemManagerSystem trafficSystemManager)
		{
			GameObject vehiclePrefab = prefabs.Find((GameObject go) => go.name == prefab);
			if ((UnityEngine.Object)vehiclePrefab == (UnityEngine.Object)null)
			{
				Debug.LogError("Vehicle Prefab '" + prefab + "' not found");
			}
			if (vehiclePrefab == null)
			{
				vehiclePrefab = prefabs[0];
			}
			GameObject vehicleObject = UnityEngine.Object.Instantiate(vehiclePrefab);
			Actor actor = vehicleObject.GetComponent<Actor>();
			if ((UnityEngine.Object)actor != (UnityEngine.Object)null)
			{
				actor.enabled = false;
			}
			Collider collider = vehicleObject.GetComponent<Collider>();
			if ((UnityEngine.Object)collider != (UnityEngine.Object)null)
			{
				UnityEngine.Object.Destroy(collider);
			}
			vehicleObject.transform.SetParent(container);
			VehicleAgentProxy vehicleProxy = vehicleObject.GetComponent<VehicleAgentProxy>();
			vehicleProxy.trafficAgent.SetupWithData(vehicleAgentData);
			vehicleProxy.trafficAgent.agentName = (isTruck ? "truck:" : "car:") + prefab;
			Trip trip = new Trip(tripData);
			vehicleProxy.trafficAgent.ResumeTrip(trip);
			trafficSystemManager.trafficSystem.AddTrafficAgent(vehicleProxy.trafficAgent);
			return vehicleProxy;
		}
	}

	/// <summary>
	/// The saved state of this loader: spawn timers, live external vehicles and the entry road
	/// entity.
	/// </summary>
	[Serializable]
	public class Data
	{
		public List<SpawnPointTimer> spawnPointTimers;

		public List<ExternalVehicleAgentData> externalVehicles;

		public TrafficRoadObjectEntity entryRoadEntity;

		public Data(List<SpawnPointTimer> spawnPointTimers, List<VehicleAgentProxy> externalTrafficVehicles, TrafficRoadObjectEntity entryRoadEntity)
		{
			this.spawnPointTimers = spawnPointTimers;
			this.entryRoadEntity = entryRoadEntity;
			externalVehicles = new List<ExternalVehicleAgentData>(externalTrafficVehicles.Count);
			foreach (VehicleAgentProxy externalTrafficVehicle in externalTrafficVehicles)
			{
				externalVehicles.Add(new ExternalVehicleAgentData(externalTrafficVehicle));
			}
		}
	}
}
