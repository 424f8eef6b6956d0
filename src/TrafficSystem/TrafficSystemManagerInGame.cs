/*
 * Keeps the base class's traffic simulation in step with road editing, save/load and game time.
 * Road builder events remove the matching traffic roads or junctions and set needToRebuildRoute,
 * and LateUpdate resolves pending traffic updates and refreshes dirty junctions every frame.
 * Update turns inspector flags into one-shot debug spawns of trucks and aircraft and pushes the
 * route cost coefficients into TrafficRoute.TSRRelativeNodeInfo. Saving stores independent lanes
 * that still have usage, and loading recreates them before Loaded relinks lanes, restores the lane
 * id counter and rebuilds junctions and the route. Junction updates stay disabled from NewGame or
 * PrepareToLoadGame until NewGameLoaded or Loaded turns them back on.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Geometry;
using DrateLix.Roads;
using UnityEngine;
using DrateLix.Time;
using DrateLix.Structures;
using DrateLix.Builders;
using DrateLix.Utilities;
using DrateLix.Game.Actions;
using DrateLix.Airliners;
using DrateLix.Game.Buildings;

namespace TrafficSystem
{
    public class TrafficSystemManagerInGame : TrafficSystemManagerSystem, ISaveData, ITime
    {
        /// <summary>
        /// One-shot triggers, set from the inspector; Update clears each flag before running its
        /// spawn, so a set flag fires once per set.
        /// </summary>
        public bool spawnTruck = false;
        public bool spawnTrucks2 = false;
        public bool spawnAircraft = false;

        /// <summary>
        /// Incremented once per spawned airliner; its parity picks which pair of roads an aircraft
        /// spawn uses, and its value before the increment goes into the agent name.
        /// </summary>
        public int aircraftsCount = 0;
        /// <summary>
        /// Parity switches aircraft trips between a fresh random trip (even) and replaying the path
        /// between the two points in m_lastTrip (odd).
        /// </summary>
        public int aircraftTripsCount = 0;

        public bool regenerateRoute = false;

        /// <summary>
        /// Route cost weights: Start copies the static values in, and Update writes them back every
        /// frame, so inspector edits reach the pathfinding cost.
        /// </summary>
        public float distanceCoeff = 100f;
        public float laneUsageCoeff = 0.2f;
        public float laneLoadCoeff = 0.5f;

        NewRoadBuilderManager m_roadsManager;
        /// <summary>
        /// Lanes captured by SaveGame or read from a save, recreated as independent lanes by
        /// CreateRemovedLanes.
        /// </summary>
        Lane.FullLaneDataProvider[] m_removedLanes;

        /// <summary>
        /// Set by LoadGame when the save carried a zero lane id counter; Loaded then rebuilds the
        /// counter from the lanes that exist.
        /// </summary>
        bool m_maxLaneIdRequired;

        /// <summary>
        /// Registers this object under the TrafficSystemManagerSystem type and as a time observer;
        /// OnDestroy removes both registrations.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            DependencyResolver.Add<TrafficSystemManagerInGame, TrafficSystemManagerSystem>(this);
            ObserversManager<ITime>.Add(this);
        }

        /// <summary>
        /// Subscriptions are made here and not in Awake, so the road builder manager must already
        /// be registered when Start runs.
        /// </summary>
        public void Start()
        {
            distanceCoeff = TrafficRoute.TSRRelativeNodeInfo.distanceCoeff;
            laneUsageCoeff = TrafficRoute.TSRRelativeNodeInfo.laneUsageCoeff;
            laneLoadCoeff = TrafficRoute.TSRRelativeNodeInfo.laneLoadCoeff;

            m_roadsManager = DependencyResolver.Get<NewRoadBuilderManager>(true);
            m_roadsManager.LineObjectsMergedEvent += HandleRoadsMerge;
            m_roadsManager.LineObjectSplitedEvent += HandleRoadSplit;
            m_roadsManager.LineObjectRemovedEvent += HandleRoadRemove;
            m_roadsManager.LineUpdatedEvent += HandleRoadsUpdate;
            m_roadsManager.LineIntersectionRemovedEvent += HandleIntersectionRemove;
            var globalSettingsManager = DependencyResolver.Get<GlobalSettingsManager>(true);

            timeSpeedRate = globalSettingsManager.timeSpeedRate;
        }

        void OnDestroy()
        {
            ObserversManager<ITime>.Remove(this);
            DependencyResolver.Remove(this);
        }

        /// <summary>
        /// The base class takes the time scale as an int, so TimeManager.timeScale is cast here.
        /// </summary>
        protected override int GetTimeScale()
        {
            return (int)TimeManager.timeScale;
        }

        /// <summary>
        /// A road id unknown to the traffic system is only logged, so builder events for roads that
        /// never got a traffic road do not throw.
        /// </summary>
        void RemoveRoadWithId(ulong roadId)
        {
            var road = trafficSystem.GetRoadById(roadId);
            if (road == null)
            {
                Debug.Log("Traffic Road with Id = " + roadId + " not found");
                return;
            }

            trafficSystem.RemoveRoad(road);
        }

        void RemoveJunction(Vector3 junctionPosition)
        {
            trafficSystem.RemoveJunction(junctionPosition);
        }

        /// <summary>
        /// Only the original road is dropped here; the two new parts are not added by this handler,
        /// and the route is flagged for rebuild.
        /// </summary>
        void HandleRoadSplit(LineObject originalObject, LineObject newRoadPart1, LineObject newRoadPart2)
        {
            RemoveRoadWithId(originalObject.entity.id);

            needToRebuildRoute = true;
        }

        /// <summary>
        /// Both source roads are removed; the merged road is not added by this handler.
        /// </summary>
        void HandleRoadsMerge(LineObject roadPart1, LineObject roadPart2, LineObject newRoadObject)
        {
            RemoveRoadWithId(roadPart1.entity.id);
            RemoveRoadWithId(roadPart2.entity.id);

            needToRebuildRoute = true;
        }

        void HandleRoadRemove(LineObject removedRoad)
        {
            RemoveRoadWithId(removedRoad.entity.id);

            needToRebuildRoute = true;
        }

        /// <summary>
        /// Junctions marked dirty by the road change are refreshed at once rather than waiting for
        /// LateUpdate.
        /// </summary>
        void HandleRoadsUpdate()
        {
            trafficSystem.UpdateDirtyJunctions();

            needToRebuildRoute = true;
        }

        void HandleIntersectionRemove(LineIntersection roadIntersection)
        {
            RemoveJunction(roadIntersection.position);

            needToRebuildRoute = true;
        }

        /// <summary>
        /// Runs after every Update; a true result from ResolveUpdates means the traffic graph
        /// changed, so the route must be rebuilt.
        /// </summary>
        void LateUpdate()
        {
            if (trafficSystem == null) return;

            if (trafficSystem.ResolveUpdates())
            {
                needToRebuildRoute = true;
            }

            trafficSystem.UpdateDirtyJunctions();
        }

        public void Update()
        {
            if (spawnTruck)
            {
                spawnTruck = false;

                SpawnFuelTruck();
            }

            if (spawnTrucks2)
            {
                spawnTrucks2 = false;

                SpawnSampleTrucks();
            }

            if (regenerateRoute)
            {
                regenerateRoute = false;

                RegenerateRoute();
            }

            if (spawnAircraft)
            {
                spawnAircraft = false;

                SpawnAircraft_TripToRamp();
            }

            // Written every frame, after the spawns above, so any path request in a later frame
            // uses the current inspector weights.
            TrafficRoute.TSRRelativeNodeInfo.distanceCoeff = distanceCoeff;
            TrafficRoute.TSRRelativeNodeInfo.laneUsageCoeff = laneUsageCoeff;
            TrafficRoute.TSRRelativeNodeInfo.laneLoadCoeff = laneLoadCoeff;
        }

        /// <summary>
        /// Debug spawn: routes one fuel truck from the start of the second road named OutboundRoad
        /// to the end of the first road named InboundRoad.
        /// </summary>
        void SpawnFuelTruck()
        {
            var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airfield/Staff/FuelTrucks/FuelTruck2");
            var fuelTruck = GameObject.Instantiate(prefab);

            var road1 = trafficSystem.GetRoadsByName("OutboundRoad")[1];
            var road2 = trafficSystem.GetRoadsByName("InboundRoad")[0];

            var route = trafficRoute;
            
            var pathInfo = Pathfinding.PathInfo.Create(
                road1.LaneWithRoadDirection().startPoint,
                road2.LaneWithRoadDirection().endPoint,
                false,
                Pathfinding.PathNode.Mask.RoadStaff);

            // The seeker is released right after GetPath, before the result is checked, so both
            // the null and the found path release it.
            var seeker = Pathfinding.Seeker.Create();
            var path = route.GetPath(pathInfo, seeker);
            seeker.Release();

            if (path == null)
            {
                Debug.Log("No Path");
                return;
            }

            // Draws the found path for inspection, projected to the XZ plane by taking each node's
            // x and z as a Vector2.
            Utils.DrawPoly(path.ConvertPoints<Pathfinding.NodeInfo, Vector2>((nodeInfo) => new Vector2(nodeInfo.position.x, nodeInfo.position.z)), 4f, Color.magenta, 0f, false);

            var targetsList = BuildTripRoute(path);
            var trafficAgent = fuelTruck.GetComponent<VehicleAgentProxy>().trafficAgent;
            trafficSystem.StartTripForAgent(trafficAgent, targetsList, true);
        }

        /// <summary>
        /// Picks one random road among the names that allow RoadStaff and builds a random trip from
        /// it; with one path iteration and a vehicle count of 1, this spawns a single truck.
        /// </summary>
        void SpawnSampleTrucks()
        {
            var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airfield/Staff/FuelTrucks/FuelTruck2");
            var roadsMeta = GetRoadNames(Pathfinding.PathNode.Mask.RoadStaff);

            var roadDesc = roadsMeta[UnityEngine.Random.Range(0, roadsMeta.Length)];

            for (int pathIndex = 0; pathIndex < 1; pathIndex++)
            {
                var targetsList = CreateRandomTrip(roadDesc, Pathfinding.PathNode.Mask.RoadStaff);

                // An empty list counts as no route just like null, so no truck is instantiated for
                // it.
                if (targetsList == null || targetsList.Count == 0)
                {
                    Debug.Log("There is no route");
                    continue;
                }

                // Evaluates to 1 for every pathIndex, since both branches add 0.
                var vehiclesCount = 1 + (pathIndex == 0 ? 0 : 0);

                for (int vehicleIndex = 0; vehicleIndex < vehiclesCount; vehicleIndex++)
                {
                    var fuelTruck = GameObject.Instantiate(prefab);
                    var trafficAgent = fuelTruck.GetComponent<VehicleAgentProxy>().trafficAgent;

                    trafficSystem.StartTripForAgent(trafficAgent, targetsList, true);
                }
            }
        }

        /// <summary>
        /// Builds a route through the fixed waypoints SplineObject_1 and SplineObject_3, ending at
        /// SplineObject_0, via GetRandomRoute.
        /// </summary>
        void SpawnSampleTrucksTris()
        {
            var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airfield/Staff/FuelTrucks/FuelTruck2");
            var roadDescs = new RoadPointDesc[] {
                new RoadPointDesc("SplineObject_1", false),
                new RoadPointDesc("SplineObject_3", true),
            };

            for (int pathIndex = 0; pathIndex < 1; pathIndex++)
            {
                var targetsList = GetRandomRoute(roadDescs, Pathfinding.PathNode.Mask.RoadStaff, new RoadPointDesc("SplineObject_0", true));

                if (targetsList == null)
                {
                    Debug.Log("There is no route");
                }

                var vehiclesCount = 1 + (pathIndex == 0 ? 0 : 0);

                for (int vehicleIndex = 0; vehicleIndex < vehiclesCount; vehicleIndex++)
                {
                    var fuelTruck = GameObject.Instantiate(prefab);
                    var trafficAgent = fuelTruck.GetComponent<VehicleAgentProxy>().trafficAgent;

                    trafficSystem.StartTripForAgent(trafficAgent, targetsList, true);
                }
            }
        }

        /// <summary>
        /// Even aircraftTripsCount gives the agent a new random trip; odd replays a path between
        /// the two points kept in m_lastTrip, filtered by the agent's own supportedTypeMask.
        /// </summary>
        public void CreateTripForAirplane(VehicleAgent trafficAgent)
        {
            if (aircraftTripsCount % 2 == 0)
            {
                CreateRandomTripForTrafficAgent(trafficAgent);
                return;
            }

            var path = GetPath(m_lastTrip[0], m_lastTrip[1], (Pathfinding.PathNode.Mask)trafficAgent.supportedTypeMask, false);

            trafficSystem.StartTripForAgent(trafficAgent, path, true);
        }

        /// <summary>
        /// Debug spawn: sends one airliner from a start road to a randomly chosen AirlinerParking.
        /// Only roadDescs[0] is used as the start, so the second entry of each pair has no effect
        /// here.
        /// </summary>
        void SpawnAircraft_TripToRamp()
        {
            var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airliners/Bombardier_CRJ200");

            RoadPointDesc[] roadDescs;

            if (aircraftsCount % 2 == 0)
                roadDescs = new RoadPointDesc[] {
                    new RoadPointDesc("SplineObject_11", true),
                    new RoadPointDesc("SplineObject_7", false),
                };
            else
                roadDescs = new RoadPointDesc[] {
                    new RoadPointDesc("SplineObject_6", false),
                    new RoadPointDesc("SplineObject_5", false),
                };

            // Random.Range with int bounds excludes the upper bound, so the index stays within 0
            // to Count - 1.
            var airlinerParkings = DependencyResolver.Get<AirfieldBuildingsManager>(true).GetAirfieldBuildings(typeof(AirlinerParking));

            for (int pathIndex = 0; pathIndex < 1; pathIndex++)
            {
                var parking = airlinerParkings[UnityEngine.Random.Range(0, airlinerParkings.Count)] as AirlinerParking;
                var parkingPos = parking.transform.position;
                // The goal is the parking's position, and the trip is given the first lane of the
                // parking's inbound taxiway as its final lane.
                var pathInfo = TrafficRoute.TrafficPathInfo.Create(GetWorldPointFromRoadPointDesc(roadDescs[0]), parking.transform.position, false, Pathfinding.PathNode.Mask.Airliners, null, parking.inBoundTaxiWay.road.lanes[0]);

                var targetsList = GetPath(pathInfo, false);

                if (targetsList == null || targetsList.Count == 0)
                {
                    Debug.Log("There is no route");
                    continue;
                }

                var aircraftsToSpawn = 1 + (pathIndex == 0 ? 0 : 0);

                for (int aircraftIndex = 0; aircraftIndex < aircraftsToSpawn; aircraftIndex++)
                {
                    var airlinerGO = GameObject.Instantiate(prefab);
                    var airliner = airlinerGO.GetComponent<Airliner>();
                    // The Airliner component and every AirlinerSection child are switched off and
                    // an AirplaneAgentProxy is added before the trip starts.
                    airliner.enabled = false;

                    Array.ForEach(airlinerGO.GetComponentsInChildren<AirlinerSection>(), s => s.enabled = false);
                    airlinerGO.AddComponent<AirplaneAgentProxy>();

                    // Uses the count before the increment below, so the first airliner is named
                    // Airliner_0, the next Airliner_1.
                    airliner.trafficAgent.agentName = "Airliner_" + aircraftsCount;

                    trafficSystem.StartTripForAgent(airliner.trafficAgent, targetsList, true);

                    this.aircraftsCount++;
                }
            }
        }

        /// <summary>
        /// Same spawn as SpawnAircraft_TripToRamp but with a road-to-road route: an even
        /// aircraftTripsCount routes between the two chosen roads with GetRoute, an odd one replays
        /// m_lastTrip.
        /// </summary>
        void SpawnAircraft()
        {
            var mask = Pathfinding.PathNode.Mask.Airliners;
            var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airliners/Bombardier_CRJ200");

            RoadPointDesc[] roadDescs;

            if (aircraftsCount % 2 == 0)
                roadDescs = new RoadPointDesc[] {
                    new RoadPointDesc("SplineObject_4", false),
                    new RoadPointDesc("SplineObject_7", false),
                };
            else
                roadDescs = new RoadPointDesc[] {
                    new RoadPointDesc("SplineObject_6", false),
                    new RoadPointDesc("SplineObject_5", false),
                };

            for (int pathIndex = 0; pathIndex < 1; pathIndex++)
            {
                List<PathPoint.Connection> TargetsList;

                if (aircraftTripsCount % 2 == 0)
                    TargetsList = GetRoute(roadDescs[0], roadDescs[1], mask);
                else
                    TargetsList = GetPath(m_lastTrip[0], m_lastTrip[1], mask, false);

                if (TargetsList == null || TargetsList.Count == 0)
                {
                    Debug.Log("There is no route");
                    continue;
                }

                var aircraftsToSpawn = 1 + (pathIndex == 0 ? 0 : 0);

                for (int aircraftIndex = 0; aircraftIndex < aircraftsToSpawn; aircraftIndex++)
                {
                    var airlinerGO = GameObject.Instantiate(prefab);
                    var airliner = airlinerGO.GetComponent<Airliner>();
                    airliner.enabled = false;

                    Array.ForEach(airlinerGO.GetComponentsInChildren<AirlinerSection>(), s => s.enabled = false);
                    airlinerGO.AddComponent<AirplaneAgentProxy>();

                    airliner.trafficAgent.agentName = "Airliner_" + aircraftsCount;

                    trafficSystem.StartTripForAgent(airliner.trafficAgent, TargetsList, true);

                    this.aircraftsCount++;
                }
            }
        }

        /// <summary>
        /// Recreates each saved lane as an independent lane and colours it yellow; with no saved
        /// lanes it does nothing.
        /// </summary>
        void CreateRemovedLanes()
        {
            if (m_removedLanes == null) return;

            for (int i = 0; i < m_removedLanes.Length; i++)
            {
                var fullLaneData = m_removedLanes[i];

                var lane = trafficSystem.CreateIndependentLane(fullLaneData);
                lane.laneColor = UnityEngine.Color.yellow;
            }
        }

        /// <summary>
        /// Junction updates stay off while the new game is set up; NewGameLoaded turns them back
        /// on.
        /// </summary>
        public void NewGame(GameSetup gameSetup)
        {
            trafficSystem.disableJunctionUpdates = true;
        }

        /// <summary>
        /// Two passes: the first counts independent lanes with laneUsage above 0 to size the array,
        /// the second fills it. Lanes with usage 0 or less are not saved.
        /// </summary>
        public void SaveGame(SaveData saveData)
        {
            int savableLanesCount = 0;

            for (int i = 0; i < trafficSystem.independentLanes.Count; i++)
            {
                var lane = trafficSystem.independentLanes[i];

                if (lane.laneUsage > 0) savableLanesCount++;
            }

            m_removedLanes = new Lane.FullLaneDataProvider[savableLanesCount];

            int counter = 0;
            int nonForkLanesIndex = savableLanesCount - 1;
            for (int i = 0; i < trafficSystem.independentLanes.Count; i++)
            {
                var lane = trafficSystem.independentLanes[i];

                if (lane.laneUsage > 0)
                {
                    var fullLaneData = lane.fullLaneData;

                    var laneData = fullLaneData.GetLaneData();

                    // Lanes whose laneId.id2 is 0 fill the array from the front in their original
                    // order; the rest fill it from the back in reverse. For usable lanes A(id2 0),
                    // B(id2 3), C(id2 0), D(id2 1) the array is [A, C, D, B], so
                    // CreateRemovedLanes recreates every id2 0 lane before the others.
                    if (laneData.laneId.id2 == 0)
                        m_removedLanes[counter++] = fullLaneData;
                    else
                        m_removedLanes[nonForkLanesIndex--] = fullLaneData;
                }
            }

            saveData.removedLanes = m_removedLanes;
            // The global lane id counter is saved so new lanes after load do not reuse existing
            // ids.
            saveData.currentLaneIndex = Lane.GetCurrentLaneId();
        }

        /// <summary>
        /// Stops simulation updates, empties the traffic system and blocks junction updates before
        /// save data is applied; TimeSpeedHasBeenChanged is the only shown code that sets
        /// shouldUpdate again.
        /// </summary>
        public void PrepareToLoadGame()
        {
            shouldUpdate = false;

            trafficSystem.CleanUp();

            trafficSystem.disableJunctionUpdates = true;

            ClearHighlightedObjects();
        }

        public void LoadGame(SaveData saveData)
        {
            // A zero counter is treated as absent: the flag makes Loaded derive the next id from
            // the loaded lanes.
            if (saveData.currentLaneIndex == 0)
            {
                m_maxLaneIdRequired = true;
            }

            m_removedLanes = saveData.removedLanes;

            CreateRemovedLanes();
        }

        /// <summary>
        /// Scans lanes on junction connections, on roads and among independent lanes for the
        /// highest laneId, then sets the next id one above it. For a highest id of 41 the counter
        /// becomes 42; with no lanes it becomes 1. Parents that are neither Junction nor Road are
        /// skipped.
        /// </summary>
        void InitMaxLaneId()
        {
            var trafficAgentsParents = trafficSystem.m_trafficAgentParents;

            var maxLaneid = 0ul;
            var counter = trafficAgentsParents.Count;
            for (int i = 0; i < counter; i++)
            {
                var agentParent = trafficAgentsParents[i];

                var junction = agentParent as Junction;
                if (junction != null)
                {
                    var laneConnections = junction.laneConnections;
                    var lanesCount = laneConnections.Count;
                    for (int j = 0; j < lanesCount; j++)
                    {
                        var laneConnection = laneConnections[j];
                        var lane = laneConnection.connectionLane;

                        if (lane.laneId > maxLaneid) maxLaneid = lane.laneId;
                    }
                }
                else
                {
                    var road = agentParent as Road;
                    if (road != null)
                    {
                        var lanesCount = road.lanes.Count;
                        for (int j = 0; j < lanesCount; j++)
                        {
                            var lane = road.lanes[j];

                            if (lane.laneId > maxLaneid) maxLaneid = lane.laneId;
                        }
                    }
                }
            }

            foreach (var lane in trafficSystem.independentLanes)
            {
                if (lane.laneId > maxLaneid) maxLaneid = lane.laneId;
            }

            maxLaneid++;

            Debug.Log(string.Format("Current Lane Id Retrieved and is {0}", maxLaneid));

            Lane.SetupCurrentLaneId(maxLaneid);

            m_maxLaneIdRequired = false;
        }

        /// <summary>
        /// Maneuver lanes link their references only here, after LoadGame has created all
        /// independent lanes, so their targets exist.
        /// </summary>
        public void Loaded(SaveData saveData)
        {
            foreach (var lane in trafficSystem.independentLanes)
            {
                var maneuverLane = lane as ManeuverLane;
                if (maneuverLane != null) maneuverLane.SetupLanesReferences();
            }

            // The lane id counter is fixed before junctions are built, since building junctions
            // may create new lanes.
            if (m_maxLaneIdRequired)
            {
                InitMaxLaneId();
            }
            // Junction updates are re-enabled before BuildNewJunctions and ResolveUpdates, and the
            // route is regenerated only after both.
            trafficSystem.disableJunctionUpdates = false;
            trafficSystem.BuildNewJunctions();
            trafficSystem.ResolveUpdates();
            needToRebuildRoute = true;

            RegenerateRoute();

            // After the route is built, each non-null simulated lane has recalculateLaneLoad
            // cleared.
            var lanesCount = trafficSystem.simulatedLanes.Count;
            for (int i = 0; i < lanesCount; i++)
            {
                var lane = trafficSystem.simulatedLanes[i];
                if(lane != null)
                    lane.recalculateLaneLoad = false;
            }
        }

        /// <summary>
        /// Applies only to saves older than the version checked. Lanes without a road, or whose
        /// typeMask is not RoadStaff, get their laneUsage reset to the value recorded in
        /// ActionMoveTS.m_actualLaneUsages; lanes that changed are counted and logged.
        /// </summary>
        public void CleanUpHangingLanes()
        {
            if (Global.saveVersion.LessThan(1, 0, 0, 267))
            {
                var laneUsages = ActionMoveTS.m_actualLaneUsages;

                var fixedLanesCount = 0;

                foreach (var kv in laneUsages)
                {
                    var lane = kv.Key;

                    if (lane.road == null || lane.typeMask != (int)Pathfinding.PathNode.Mask.RoadStaff)
                    {
                        if (kv.Key.laneUsage != kv.Value) fixedLanesCount++;

                        kv.Key.laneUsage = kv.Value;
                    }
                }

                Debug.Log(string.Format("Fixed Lanes: {0}", fixedLanesCount));

                fixedLanesCount = 0;

                // Every independent lane takes its recorded usage; a lane missing from the
                // dictionary gets 0, because TryGetValue leaves usage at its default.
                foreach (var lane in trafficSystem.independentLanes)
                {
                    laneUsages.TryGetValue(lane, out int usage);

                    if (lane.laneUsage != usage) fixedLanesCount++;

                    lane.laneUsage = usage;
                }

                Debug.Log(string.Format("Fixed Independent Lanes: {0}", fixedLanesCount));
            }
        }

        /// <summary>
        /// A new game has no saved counter, so the next lane id is always derived from the existing
        /// lanes before junctions are built.
        /// </summary>
        public void NewGameLoaded(GameSetup gameSetup)
        {
            InitMaxLaneId();

            trafficSystem.disableJunctionUpdates = false;
            trafficSystem.BuildNewJunctions();
        }

        // Pause / Resume
        public void OnPause()
        {

        }
        public void OnResume()
        {
        }

        /// <summary>
        /// SpeedOfLight stops simulation updates and any other speed resumes them, which also
        /// overrides the false set in PrepareToLoadGame.
        /// </summary>
        public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
        {
            shouldUpdate = (speedType != SpeedType.SpeedOfLight);
        }
    }
}
