/*
 * Keeps the registry of placed checkpoints (gates, entrances, staff rooms, parking spots and other
 * service points), indexed by type and by the passenger needs they serve, and answers lookups such
 * as nearest, free, random or operating checkpoints. Objects are built from serialized entities
 * through CreateAndRegister, and the AddToList/RemoveFromList overrides keep both indexes in step.
 * Work is handed out through two request holders: AssignFacilityRequest records a work id in
 * m_facilitiesLoad, StartFacilityRequest records it in m_currentWork and starts the session, and
 * StopCheckPoint/UnassignCheckPoint undo those steps in that order. Gate-to-entrance links are
 * computed by pathfinding in UpdateEntranceConnections and consumed by GateEntranceRequest. The
 * class also serves as a construction participant, a maintenance cost provider and a source of
 * console commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Pathfinding;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Core;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Lenses;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

using Random = DrateLix.Core.Random;

public class CheckPointsManager
    : BaseActorManager<CheckPoint, CheckPoint.CheckPointEntity>,
        IConstructor,
        FinanceManager.IServiceProvider,
        IConsoleCommandProvider
{
    /// <summary>
    /// Requests with no context, re-checked as a group; only GateEntranceRequest is queued here,
    /// and it is retried when build mode ends.
    /// </summary>
    public RequestsHolder<CheckPointsManager> m_universalRequests;
    /// <summary>
    /// Requests keyed by checkpoint entity id; each request's Check rejects any context that
    /// differs from its own checkpoint id, so only that checkpoint's queue can satisfy it.
    /// </summary>
    public RequestsHolder<CheckPointsManager, ulong> m_perCheckPointRequests;

    FacilitiesManager m_facilitiesManager;

    BlockersManager m_blockersManager;

    /// <summary>
    /// Type index kept by AddToList/RemoveFromList; lists keep insertion order, which decides
    /// GetFreeCheckPoint's pick.
    /// </summary>
    Dictionary<CheckPoint.Type, List<CheckPoint>> m_checkPointsByType = new();
    /// <summary>
    /// Need index: one checkpoint appears under every type in its satisfactionTypes.
    /// </summary>
    Dictionary<PassengerNeed.Type, List<CheckPoint>> m_satisfactionsPoint = new();

    /// <summary>
    /// Per-settings-id service parameters; CreateObject reads serviceTime from here to set staff
    /// capacity.
    /// </summary>
    private Dictionary<string, Settings.CheckPointSettings> m_checkPointSettings = new();
    private readonly Dictionary<string, Settings.BuildingsSettingsCommon> m_buildingSettingsCommon = new();

    /// <summary>
    /// Gate entity id to nearest reachable entrance entity id, rebuilt from scratch by
    /// UpdateEntranceConnections; a gate with no reachable entrance has no entry.
    /// </summary>
    Dictionary<ulong, ulong> m_checkPointToEntrance = new();
    /// <summary>
    /// Gate entity id to the world positions of the path chosen for it, returned by
    /// GetCheckPointPaths.
    /// </summary>
    Dictionary<ulong, List<Vector3>> m_gatePaths = new();

    const bool kRandomize = true;
    Random m_random;

    /// <summary>
    /// Checkpoint id to work ids assigned to it; filled by AssignFacilityRequest and emptied by
    /// UnassignCheckPoint.
    /// </summary>
    Dictionary<ulong, List<ulong>> m_facilitiesLoad = new();
    /// <summary>
    /// Checkpoint id to work ids currently being serviced; filled by StartFacilityRequest and
    /// emptied by StopCheckPoint.
    /// </summary>
    Dictionary<ulong, List<ulong>> m_currentWork = new();
    /// <summary>
    /// Shared empty result of GetLoad; callers must not add to it, because every caller without
    /// load gets this same instance.
    /// </summary>
    static readonly List<ulong> kEmptyLogList = new();

    public Dictionary<ulong, Queue<(Blocker ticket, ulong id)>> m_listeners = new();

    public CheckPointsManager(
        BlockersManager bm,
        FacilitiesManager fm,
        Dictionary<string, Settings.CheckPointSettings> settings
    )
    {
        // The blockers manager must be set before the request holders below are built with it.
        m_blockersManager = bm;
        m_facilitiesManager = fm;
        m_checkPointSettings = settings;
        m_buildingSettingsCommon = SettingsProvider.Get<Dictionary<string, Settings.BuildingsSettingsCommon>>(
            "BuildingsCommon"
        );

        // Registers as a constructor so ConstructionManager can query the construction interface
        // methods further down.
        DependencyResolver.Get<ConstructionManager>().RegisterConstructor(this);

        m_universalRequests = new RequestsHolder<CheckPointsManager>(this, m_blockersManager);
        m_perCheckPointRequests = new RequestsHolder<CheckPointsManager, ulong>(this, m_blockersManager);

        m_random = DependencyResolver.Get<Random>();
    }

    public CheckPoint CreateCheckPointByEntityType<T>(string settingsId)
        where T : CheckPoint.CheckPointEntity
    {
        // T must have a constructor taking only the settings id, otherwise Activator throws.
        T entity = (T)Activator.CreateInstance(typeof(T), settingsId);
        return CreateAndRegister(entity);
    }

    /// <summary>
    /// For each gate, walks passenger paths to every usable entrance and keeps the one with the
    /// shortest path length; both maps are cleared first, so callers get a full rebuild. LoadGame
    /// calls it after entities are restored.
    /// </summary>
    public void UpdateEntranceConnections()
    {
        m_checkPointToEntrance.Clear();
        m_gatePaths.Clear();

        List<CheckPoint> gates = GetCheckPoints(CheckPoint.Type.Gate);
        List<CheckPoint> entrances = GetCheckPoints(CheckPoint.Type.Entrance);

        // One seeker is reused for every gate/entrance query in this pass.
        Seeker seeker = Seeker.Create();
        RouteHumans routes = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;
        foreach (CheckPoint gate in gates)
        {
            // Gates are assumed to be CheckPointStaff so their entry node can be read.
            Vector3 gatePosition = (gate as CheckPointStaff).entryNode.position;
            List<NodeInfo> closestPath = null;

            float closestDistanceSqr = float.MaxValue;
            int closestEntranceIndex = -1;
            for (int i = 0; i < entrances.Count; i++)
            {
                if (entrances[i] is not Entrance entrance)
                {
                    continue;
                }

                // Entrances being shut down are skipped so a gate is never linked to one that is
                // closing.
                if (entrance.IsStopped() || entrance.IsStopping())
                {
                    continue;
                }

                // An entrance whose outbound facility has a broken supply constraint is treated as
                // unusable.
                if (
                    entrance.outboundFacility?.supplyConstraint != null
                    && entrance.outboundFacility.supplyConstraint.broken
                )
                {
                    continue;
                }

                Vector3 entrancePosition = entrance.entryNode.position;
                PathInfo info = PathInfo.Create(
                    gatePosition,
                    entrancePosition,
                    needFullPathToPoint: false,
                    PathNode.Mask.Passenger
                );

                List<NodeInfo> path = routes.GetPath(info, seeker);
                // Sums the straight segments between consecutive nodes; for nodes at 0, 3 and 7
                // along a line the length is 3 + 4 = 7.
                float currentDistanceSqr = 0;
                if (path != null && path.Count > 1)
                {
                    for (int j = 1; j < path.Count; j++)
                    {
                        currentDistanceSqr += Vector3.Distance(path[j].position, path[j - 1].position);
                    }
                }
                else
                {
                    // A missing or single-node path scores float.MaxValue, which never beats the
                    // starting MaxValue under the strict comparison, so an unreachable entrance is
                    // never chosen.
                    currentDistanceSqr = float.MaxValue;
                }

                if (currentDistanceSqr < closestDistanceSqr)
                {
                    closestDistanceSqr = currentDistanceSqr;
                    closestPath = path;
                    closestEntranceIndex = i;
                }
            }

            // Example: entrances with path lengths 40 and 25 leave index of the 25 one; if none
            // qualified, the gate stays out of both maps.
            if (closestEntranceIndex >= 0)
            {
                Entrance entrance = entrances[closestEntranceIndex] as Entrance;
                CheckPointStaff checkPointStaff = gate as CheckPointStaff;
                m_checkPointToEntrance.Add(checkPointStaff.GetEntityId(), entrance.GetEntityId());
                m_gatePaths.Add(
                    checkPointStaff.GetEntityId(),
                    closestPath.ConvertAll<Vector3>(x => x.position)
                );
            }
        }
    }

    /// <summary>
    /// Copies the stored gate paths into a new outer list; the inner lists are the stored ones.
    /// </summary>
    public List<List<Vector3>> GetCheckPointPaths()
    {
        return Enumerable.ToList(m_gatePaths.Values);
    }

    /// <summary>
    /// True when there are no gates or when every gate has an entrance link from the last
    /// UpdateEntranceConnections pass.
    /// </summary>
    public bool CheckGatesAvailability()
    {
        List<CheckPoint> gates = GetCheckPoints(CheckPoint.Type.Gate);
        return gates.Count == 0 || !gates.Any(gate => !m_checkPointToEntrance.ContainsKey(gate.id));
    }

    /// <summary>
    /// Non-generic variant for callers that only know the entity type at run time; the entity is
    /// positioned from the transform before the object is built.
    /// </summary>
    public CheckPoint CreateCheckPointByEntityType(
        Type entityType,
        string settingsId,
        Transform transform
    )
    {
        var serializableEntity =
            Activator.CreateInstance(entityType, settingsId) as CheckPoint.CheckPointEntity;
        serializableEntity.UpdateEntity(transform);
        return CreateAndRegister(serializableEntity);
    }

    public CheckPoint CreateCheckPointByEntityType<T>(string settingsId, Transform transform)
        where T : CheckPoint.CheckPointEntity
    {
        T entity = (T)Activator.CreateInstance(typeof(T), settingsId);
        entity.UpdateEntity(transform);
        return CreateAndRegister(entity);
    }

    /// <summary>
    /// Instantiates the prefab at the entity's position and rotation, names it, parents it under
    /// the checkpoint container, applies scale and transform, sets staff capacity and registers
    /// ground/apron objects with construction.
    /// </summary>
    protected override CheckPoint CreateObject(CheckPoint.CheckPointEntity entity)
    {
        CheckPoint checkPoint = GameObject.Instantiate(
            GetPrefab(entity),
            (Vector3)entity.localPosition,
            Quaternion.Euler(entity.localRotation)
        );

        // Unnamed entities get the settings title plus a new number; TrimEnd drops the trailing
        // space when the number string is empty, and the name is stored on the entity so it
        // survives saves.
        if (entity.name == null)
        {
            var number = DependencyResolver.Get<ActorsCountManager>().GetNewFormatedNumber(
                    entity.settingsId
                );
            entity.name = $"{m_buildingSettingsCommon[entity.settingsId].title + " " + number}".TrimEnd();
        }

        checkPoint.name = entity.name;
        checkPoint.transform.SetParent(ObjectsContainer.GetCheckPointsContainer(), false);
        checkPoint.transform.localScale = (Vector3)entity.localScale;
        checkPoint.entity = entity;

        checkPoint.entity.ApplyToTransform(checkPoint.transform);

        GameObjectInfo objectInfo = checkPoint.GetComponent<GameObjectInfo>();
        CheckPointStaff staffCheckup = checkPoint.GetComponent<CheckPointStaff>();
        if (staffCheckup != null)
        {
            string settingsId = entity.settingsId;
            if (m_checkPointSettings.TryGetValue(settingsId, out Settings.CheckPointSettings settings))
            {
                // Capacity per hour from service time in minutes: a serviceTime of 2 gives 60 / 2
                // = 30 passengers per hour; a zero serviceTime gives float infinity rather than an
                // exception.
                staffCheckup.currentCapacityPerHour = 60.0f / settings.serviceTime;
            }
        }

        // Only objects whose placement includes ground or apron bits are registered with the
        // construction manager.
        if ((objectInfo.placementDestination & GameObjectInfo.PlacementDestination.groundAndApron) != 0)
        {
            DependencyResolver.Get<ConstructionManager>().RegisterObject(objectInfo);
        }

        return checkPoint;
    }

    /// <summary>
    /// Leaving build mode re-runs universal requests so pending gate/entrance lookups are retried
    /// against the new layout.
    /// </summary>
    public void BuildModeChanged(bool m_buildModeOn)
    {
        if (!m_buildModeOn)
        {
            m_universalRequests.UpdateRequests();
        }
    }

    private CheckPoint GetPrefab(CheckPoint.CheckPointEntity entity)
    {
        return DependencyResolver
            .Get<ConstructionManager>()
            .ActorPrefabBySettingsId<CheckPoint>(entity.settingsId, entity);
    }

    /// <summary>
    /// Extends base registration with the type and need indexes; RemoveFromList undoes both.
    /// </summary>
    protected override void AddToList(CheckPoint checkPoint)
    {
        base.AddToList(checkPoint);
        if (!m_checkPointsByType.ContainsKey(checkPoint.type))
        {
            m_checkPointsByType.Add(checkPoint.type, new List<CheckPoint>());
        }
        m_checkPointsByType[checkPoint.type].Add(checkPoint);
        TryAddToSatisfiers(checkPoint);
    }

    protected override void RemoveFromList(CheckPoint checkPoint)
    {
        base.RemoveFromList(checkPoint);
        if (m_checkPointsByType.ContainsKey(checkPoint.type))
        {
            m_checkPointsByType[checkPoint.type].Remove(checkPoint);
        }
        TryRemoveFromSatisfiers(checkPoint);
    }

    /// <summary>
    /// Picks the checkpoint with the smallest GetCheckPointWeight; ties keep the earlier one
    /// because the comparison is strict. An empty list returns null with resultWeight
    /// float.MaxValue.
    /// </summary>
    public CheckPoint ChooseNearestCheckPoint(
        List<CheckPoint> points,
        Vector3 passengerPosition,
        float passengerSpeed,
        out float resultWeight
    )
    {
        CheckPoint nearest = null;
        float resultTime = float.MaxValue;
        foreach (var checkPoint in points)
        {
            float time = GetCheckPointWeight(checkPoint, passengerPosition, passengerSpeed);
            if (resultTime > time)
            {
                resultTime = time;
                nearest = checkPoint;
            }
        }
        resultWeight = resultTime;

        return nearest;
    }

    /// <summary>
    /// Estimated time in seconds to reach and be served. Example for a queue point: distance 10,
    /// queue 3, service 0.5 minutes, speed 2 gives (10 + 3) / 2 = 6.5 plus 3 * 0.5 * 60 = 90, total
    /// 96.5; without a queue the same point would score 10 / 2 = 5.
    /// </summary>
    public float GetCheckPointWeight(CheckPoint checkPoint, Vector3 passengerPosition, float passengerSpeed)
    {
        float weight = Vector3.Distance(passengerPosition, checkPoint.transform.position);
        float time = 0.0f;

        if (checkPoint is IQueuePoint queuePoint)
        {
            int queueLength = queuePoint.queueLength;
            float serviceTime = queuePoint.serviceTime; //in minutes
            float checkPointTime = queueLength * 1.0f; // magic number to mark the time that passenger spends waiting;
            float distanceTime = (weight + checkPointTime) / passengerSpeed;
            float queueTime = queueLength * serviceTime * 60.0f; //time in seconds
            time = distanceTime + queueTime;
        }
        else
        {
            time = weight / passengerSpeed;
        }

        return time;
    }

    public List<CheckPoint> GetCheckPoints(CheckPoint.Type type)
    {
        return m_checkPointsByType.GetOrCreate(type);
    }

    public CheckPoint GetRandomCheckPoint(CheckPoint.Type type)
    {
        List<CheckPoint> checkpoints = GetCheckPoints(type);
        CheckPoint result = null;
        if (checkpoints != null)
        {
            // ObjectFromList uses the shared Random from DependencyResolver.
            result = m_random.ObjectFromList(checkpoints);
        }
        return result;
    }

    /// <summary>
    /// Returns the first CheckPointStaff of the type, in insertion order, whose isFree() is true;
    /// other checkpoint kinds are never returned, and null means none is free.
    /// </summary>
    public CheckPoint GetFreeCheckPoint(CheckPoint.Type type)
    {
        if (m_checkPointsByType.ContainsKey(type))
        {
            foreach (CheckPoint checkPoint in m_checkPointsByType[type])
            {
                if (checkPoint is CheckPointStaff checkPointStaff && checkPointStaff.isFree())
                {
                    return checkPoint;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Counts both lists GetListForJobType returns for the job type, including stopped ones.
    /// </summary>
    public int GetNumberOfFacilities(JobType requestType)
    {
        (
            List<CheckPoint> fittingCheckPoints,
            List<AirfieldBuilding> fittingAfterFlightCheckpoints
        ) = GetListForJobType(requestType, false);
        return fittingCheckPoints.Count + fittingAfterFlightCheckpoints.Count;
    }

    (List<CheckPoint>, List<AirfieldBuilding>) GetListForJobType(JobType requestType, bool workingOnly)
    {
        List<CheckPoint> fittingCheckPoints = new();
        List<AirfieldBuilding> fittingAfterFlightCheckpoints = new();

        // With workingOnly set, stopped or stopping entries are filtered out; non-staff
        // checkpoints are kept in the checkpoint list.
        if (workingOnly)
        {
            fittingAfterFlightCheckpoints = fittingAfterFlightCheckpoints.FindAll(b =>
                !b.IsStopped() && !b.IsStopping()
            );
            fittingCheckPoints = fittingCheckPoints.FindAll(c =>
                c is not CheckPointStaff s || (!s.IsStopped() && !s.IsStopping())
            );
        }
        return (fittingCheckPoints, fittingAfterFlightCheckpoints);
    }

    /// <summary>
    /// Each gate contributes its facility paired with 0; every entry of the gate list is cast to
    /// CheckPointGate.
    /// </summary>
    public void FetchFacilities(List<(FacilityWithSlots, int)> target)
    {
        foreach (CheckPointGate gate in GetCheckPoints(CheckPoint.Type.Gate))
        {
            target.Add((gate.facility, 0));
        }
    }

    /// <summary>
    /// Same as FetchFacilities but limited to gates built from the given settings id.
    /// </summary>
    public void FetchFacilitiesForBuildingsWithId(List<(FacilityWithSlots, int)> target, string settingsId)
    {
        foreach (CheckPointGate gate in GetCheckPoints(CheckPoint.Type.Gate))
        {
            if (gate.entity.settingsId == settingsId)
            {
                target.Add((gate.facility, 0));
            }
        }
    }

    /// <summary>
    /// Queued per checkpoint; when it succeeds the work id is appended to that checkpoint's load.
    /// </summary>
    [System.Serializable]
    public class AssignFacilityRequest : IBlockerRequest<CheckPointsManager, ulong>
    {
        public readonly ulong checkPointId;
        public readonly ulong workId;

        public AssignFacilityRequest(ulong checkPointId, ulong workId)
        {
            this.checkPointId = checkPointId;
            this.workId = workId;
        }

        /// <summary>
        /// Succeeds for any registered checkpoint whose id matches the context, whether running,
        /// stopping, stopped or not staff at all; each branch appends workId to m_facilitiesLoad.
        /// Fails only on a context mismatch or unknown id, which leaves the request queued.
        /// </summary>
        public bool Check(CheckPointsManager parent, ulong context)
        {
            if (checkPointId != context)
            {
                return false;
            }
            if (parent.m_objectsByEntityId.TryGetValue(checkPointId, out var facility))
            {
                if (facility is CheckPointStaff session)
                {
                    if (!session.IsStopped())
                    {
                        if (!session.IsStopping())
                        {
                            // assign
                            parent.m_facilitiesLoad.GetOrCreate(checkPointId).Add(workId);
                            return true;
                        }

                        // refill
                        parent.m_facilitiesLoad.GetOrCreate(checkPointId).Add(workId);
                        return true;
                    }

                    // restart
                    parent.m_facilitiesLoad.GetOrCreate(checkPointId).Add(workId);
                    return true;
                }

                // Assign serviced
                parent.m_facilitiesLoad.GetOrCreate(checkPointId).Add(workId);

                return true;
            }

            return false;
        }

        public string GetBlockerDescription()
        {
            return "assign checkpoint";
        }

        public override string ToString()
        {
            return $"assign {checkPointId}";
        }
    }

    /// <summary>
    /// Queued per checkpoint; when it succeeds the process id is added to current work and the
    /// session starts.
    /// </summary>
    [System.Serializable]
    public class StartFacilityRequest : IBlockerRequest<CheckPointsManager, ulong>
    {
        public readonly ulong checkPointId;
        public readonly SessionData data;

        public StartFacilityRequest(ulong checkPointId, SessionData data)
        {
            this.checkPointId = checkPointId;
            this.data = data;
        }

        public bool Check(CheckPointsManager parent, ulong context)
        {
            if (checkPointId != context)
            {
                return false;
            }
            // GetOrCreate leaves an entry for the id even if the checks below fail.
            List<ulong> currentWork = parent.m_currentWork.GetOrCreate(checkPointId);

            if (!parent.m_objectsByEntityId.TryGetValue(checkPointId, out CheckPoint checkPoint))
            {
                Debug.LogError("Couldn't find a check point");
                return false;
            }
            // A checkpoint with work already running accepts more only when allowsMultipleWork is
            // set; otherwise the request waits until StopCheckPoint empties the list and re-runs
            // the queue.
            if (currentWork.Count == 0 || checkPoint.allowsMultipleWork)
            {
                currentWork.Add(data.processId);
                if (checkPoint is ISessionWorker session)
                {
                    session.StartSession(data);
                }
                else
                {
                    Debug.LogError("not a session worker");
                }

                // Returns true even for a non-session checkpoint, so the work id stays recorded
                // after the error log.
                return true;
            }

            return false;
        }

        public string GetBlockerDescription()
        {
            return "start checkpoint";
        }

        public override string ToString()
        {
            return $"request to start {checkPointId}";
        }
    }

    /// <summary>
    /// True only when the checkpoint has at least one assigned work id.
    /// </summary>
    public bool HasAnyLoad(ulong entityId)
    {
        return m_facilitiesLoad.TryGetValue(entityId, out var list) && list.Count > 0;
    }

    public List<ulong> GetLoad(ulong entityId)
    {
        m_facilitiesLoad.TryGetValue(entityId, out var list);
        return list ?? kEmptyLogList;
    }

    /// <summary>
    /// True when workId is in the checkpoint's assigned list; an unknown checkpoint gives false.
    /// </summary>
    public bool HasLoad(ulong entityId, ulong workId)
    {
        return m_facilitiesLoad.TryGetValue(entityId, out var list) && list.Contains(workId);
    }

    /// <summary>
    /// Expects an m_currentWork entry for facilityId, since the indexer throws KeyNotFoundException
    /// otherwise. After removing the work and stopping its session, queued per-checkpoint requests
    /// are re-checked so a waiting StartFacilityRequest can take the freed slot.
    /// </summary>
    public void StopCheckPoint(ulong facilityId, ulong workId)
    {
        m_currentWork[facilityId].Remove(workId);
        CheckPoint facility;
        m_objectsByEntityId.TryGetValue(facilityId, out facility);
        if (facility is ISessionWorker session)
        {
            session.StopSession(workId);
        }

        m_perCheckPointRequests.UpdateRequests(facilityId);
    }

    /// <summary>
    /// A checkpoint with no entry gets a fresh empty list that is not stored, so adding to it
    /// changes nothing here.
    /// </summary>
    public List<ulong> GetCurrentWork(ulong facilityId)
    {
        if (m_currentWork.TryGetValue(facilityId, out var list))
        {
            return list;
        }

        return new List<ulong>();
    }

    public bool IsWorkingWith(ulong facilityId, ulong workId)
    {
        return m_currentWork.TryGetValue(facilityId, out var list) && list.Contains(workId);
    }

    /// <summary>
    /// Reverses the assignment: drops workId from the listener queue, stops it if still running,
    /// removes it from load, and finishes a pending stop once load reaches zero.
    /// </summary>
    public void UnassignCheckPoint(ulong facilityId, ulong workId)
    {
        if (m_listeners.TryGetValue(facilityId, out var list) && list.Count > 0)
        {
            // Rebuilds the queue without entries for workId, keeping the order of the rest.
            m_listeners[facilityId] = new Queue<(Blocker ticket, ulong id)>(list.Where(x => x.id != workId));
        }

        // Work still running is stopped here so m_currentWork and the session never outlive the
        // assignment.
        if (IsWorkingWith(facilityId, workId))
        {
            Debug.LogError("you should stop facility first");
            StopCheckPoint(facilityId, workId);
        }

        if (m_facilitiesLoad.TryGetValue(facilityId, out var load))
        {
            load.Remove(workId);
            m_facilitiesLoad[facilityId] = load;

            // The indexer throws if the id is no longer registered.
            CheckPoint facility = m_objectsByEntityId[facilityId];
            // A checkpoint in the stopping state with no assigned work left is switched to fully
            // stopped here.
            if (load.Count == 0 && facility is IStoppableObject { } stoppable && stoppable.IsStopping())
            {
                stoppable.StopWorking();
            }
        }
        else
        {
            Debug.LogError("facility was not previously assigned");
        }
    }

    /// <summary>
    /// After the base creates and registers, terrain elements inside the object's bounds polygon
    /// are destroyed, so the shape component must exist on every checkpoint prefab.
    /// </summary>
    public override CheckPoint CreateAndRegister(CheckPoint.CheckPointEntity entity)
    {
        CheckPoint checkPoint = base.CreateAndRegister(entity);
        DependencyResolver.Get<TerrainManager>().DestroyElementInPolygon(checkPoint.GetComponent<ObjectBoundsShape>().GetShape());
        return checkPoint;
    }

    /// <summary>
    /// Clears indexes and running work before entities are recreated; m_facilitiesLoad is replaced
    /// later in Loaded.
    /// </summary>
    public override void PrepareToLoadGame()
    {
        base.PrepareToLoadGame();

        m_checkPointsByType.Clear();
        m_satisfactionsPoint.Clear();

        m_currentWork.Clear();
    }

    public override void SaveGame(SaveData saveData)
    {
        base.SaveGame(saveData);

        saveData.facilitiesLoad = m_facilitiesLoad;
        // Running work goes into the shared pile under the same key that LoadGame reads back.
        saveData.pileOfSingles["CheckPointWork"] = m_currentWork;

        saveData.pileOfSingles[m_universalRequests.savableName] = m_universalRequests.Save();
        saveData.pileOfSingles[m_perCheckPointRequests.savableName] = m_perCheckPointRequests.Save();
    }

    public override void LoadGame(SaveData saveData)
    {
        base.LoadGame(saveData);

        // A stored map holding one work id per checkpoint is wrapped into one-element lists;
        // otherwise the value is used as the list form. With no key, m_currentWork stays as
        // PrepareToLoadGame left it.
        if (saveData.pileOfSingles.TryGetValue("CheckPointWork", out var obj))
        {
            if (obj is Dictionary<ulong, ulong> old)
            {
                m_currentWork = new();
                foreach (var keyValue in old)
                {
                    m_currentWork.Add(keyValue.Key, new List<ulong> { keyValue.Value });
                }
            }
            else
            {
                m_currentWork = obj as Dictionary<ulong, List<ulong>>;
            }
        }
        // Entrance links are rebuilt from the restored entities rather than saved.
        UpdateEntranceConnections();

        // Request holders are restored when saved, otherwise created empty.
        if (saveData.pileOfSingles.TryGetValue(m_universalRequests.savableName, out var universalSave))
        {
            m_universalRequests.Load(universalSave as GlobalEntity);
        }
        else
        {
            m_universalRequests.Create();
        }

        if (saveData.pileOfSingles.TryGetValue(m_perCheckPointRequests.savableName, out var perCheckpoint))
        {
            m_perCheckPointRequests.Load(perCheckpoint as GlobalEntity);
        }
        else
        {
            m_perCheckPointRequests.Create();
        }
    }

    protected override void SaveEntities(SaveData saveData, List<CheckPoint.CheckPointEntity> entities)
    {
        saveData.checkPointEntities = entities;
    }

    protected override List<CheckPoint.CheckPointEntity> GetSavedEntities(SaveData saveData)
    {
        return saveData.checkPointEntities;
    }

    /// <summary>
    /// Runs after loading: each AirlinerParking checkpoint gets its Loaded call, and the saved load
    /// map replaces the current one only when present.
    /// </summary>
    public override void Loaded(SaveData saveData)
    {
        base.Loaded(saveData);

        int count = 0;
        if (m_checkPointsByType.TryGetValue(CheckPoint.Type.AirlinerParking, out var spots))
        {
            foreach (var spot in spots)
            {
                spot.Loaded();
                if (spot is NewRunWay { } r && !r.IsStopped() && !r.IsStopping())
                {
                    ++count;
                }
            }
        }

        if (saveData.facilitiesLoad != null)
        {
            m_facilitiesLoad = saveData.facilitiesLoad;
        }
    }

    /// <summary>
    /// Straight-line distance, not path length; returns null when there are no staff rooms.
    /// </summary>
    public StaffRoom GetNearestStaffRoom(Vector3 position)
    {
        var staffRooms = GetCheckPoints(CheckPoint.Type.StaffRoom);

        StaffRoom nearestStaffRoom = null;
        float shortestDistance = float.MaxValue;

        for (int i = 0; i < staffRooms.Count; i++)
        {
            StaffRoom staffRoom = staffRooms[i] as StaffRoom;
            float distance = Vector3.Distance(staffRoom.transform.position, position);
            if (distance < shortestDistance)
            {
                shortestDistance = distance;
                nearestStaffRoom = staffRoom;
            }
        }

        return nearestStaffRoom;
    }

    /// <summary>
    /// Scans every registered object, not the need index, and keeps those that list needType and
    /// are operating, meaning not stoppable or neither stopped nor stopping.
    /// </summary>
    public List<CheckPoint> GetCheckPointsForType(PassengerNeed.Type needType, bool openOnly = true)
    {
        List<CheckPoint> points = new();
        foreach (var checkPoint in m_objects)
        {
            bool isOperating = checkPoint is not IStoppableObject { } stoppable || !(stoppable.IsStopped() || stoppable.IsStopping());
            if (checkPoint is ISatisfyingPoint satisfying && satisfying.satisfactionTypes.Contains(needType) && isOperating)
            {
                points.Add(checkPoint);
            }
        }
        return points;
    }

    private bool TryRemoveFromSatisfiers(CheckPoint checkPoint)
    {
        // Removes the checkpoint from each need list it was added to; returns true for any
        // satisfying point.
        if (checkPoint is ISatisfyingPoint satisfying)
        {
            foreach (PassengerNeed.Type type in satisfying.satisfactionTypes)
            {
                if (m_satisfactionsPoint.ContainsKey(type))
                {
                    m_satisfactionsPoint[type].Remove(checkPoint);
                }
            }
            return satisfying != null;
        }
        return false;
    }

    private void TryAddToSatisfiers(CheckPoint checkPoint)
    {
        if (checkPoint is ISatisfyingPoint satisfying)
        {
            foreach (PassengerNeed.Type type in satisfying.satisfactionTypes)
            {
                if (!m_satisfactionsPoint.ContainsKey(type))
                {
                    m_satisfactionsPoint.Add(type, new List<CheckPoint>());
                }
                m_satisfactionsPoint[type].Add(checkPoint);
            }
        }
    }

    /// <summary>
    /// This manager takes part in construction only for ground or apron placement.
    /// </summary>
    public bool SupportsDestination(GameObjectInfo.PlacementDestination destinations)
    {
        return (destinations & GameObjectInfo.PlacementDestination.groundAndApron) != 0;
    }

    public List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
    {
        return new();
    }

    public List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
    {
        return null;
    }

    /// <summary>
    /// Fills and returns the caller's obstacle list, creating it when null. The first loop, for
    /// ground/apron or terminal, adds active objects whose placement overlaps the requested bits;
    /// the second, for walls or terminal, adds every active object regardless of placement.
    /// </summary>
    public List<IShapedObject> ObstaclesForDestination(
        GameObjectInfo.PlacementDestination destinations,
        Type destinationManagerType,
        ref List<IShapedObject> obstacles
    )
    {
        if (obstacles == null)
        {
            obstacles = new();
        }

        if (
            (destinations & GameObjectInfo.PlacementDestination.groundAndApron) != 0
            || (destinations & GameObjectInfo.PlacementDestination.terminal) != 0
        )
        {
            for (int i = 0; i < m_objects.Count; i++)
            {
                CheckPoint obj = m_objects[i];
                if (!obj.gameObject.activeSelf)
                {
                    continue;
                }
                GameObjectInfo objectInfo = obj.GetComponent<GameObjectInfo>();
                if (objectInfo == null || (objectInfo.placementDestination & destinations) == 0)
                {
                    continue;
                }
                obstacles.Add(obj.GetComponent<IShapedObject>());
            }
        }
        if (
            (destinations & GameObjectInfo.PlacementDestination.innerWall) != 0
            || (destinations & GameObjectInfo.PlacementDestination.outerWall) != 0
            || (destinations & GameObjectInfo.PlacementDestination.terminal) != 0
        )
        {
            for (int i = 0; i < m_objects.Count; i++)
            {
                CheckPoint obj = m_objects[i];

                if (!obj.gameObject.activeSelf)
                {
                    continue;
                }
                obstacles.Add(obj.GetComponent<IShapedObject>());
            }
        }
        return obstacles;
    }

    public void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations) { }

    public void ClearSpacingAreas() { }

    /// <summary>
    /// Values read by the finance manager for billing this provider.
    /// </summary>
    public string ProviderName => "Buildings";

    public float WithdrawalPeriod => 3600f;

    public float BillingPeriod => 600f;

    public bool withdrawAtNightTime => false;

    /// <summary>
    /// Sums per-object maintenance and scales it by period / 3600, so maintenanceCost is a rate per
    /// 3600 time units: a period of 600 with a total of 120 gives 20.
    /// </summary>
    public float GetCostOfProvidedServices(FinanceManager.ExpenceCategory expenceCategory, float period)
    {
        float providingCost = 0.0f;

        foreach (CheckPoint o in m_objects)
        {
            providingCost += GetMaintenance(o.entity.settingsId);
        }

        return period / 3600f * providingCost;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a settings id missing from the common settings.
    /// </summary>
    public float GetMaintenance(string settings)
    {
        return m_buildingSettingsCommon[settings].maintenanceCost;
    }

    public IEnumerable<FinanceManager.ExpenceCategory> expenceCategories
    {
        get
        {
            yield return FinanceManager.ExpenceCategory.TerminalObjects;
        }
    }

    public IEnumerable<FinanceManager.IncomeCategory> incomeCategories => null;

    /// <summary>
    /// Finds the facility assigned to the flight for the role with the passenger transfer job and
    /// returns that job's gate; null when there is no facility or the job is not a PAX checkpoint
    /// job.
    /// </summary>
    public CheckPointGate GetGate(ulong flightId, FacilityRole role)
    {
        ILoadFacility_New facility = m_facilitiesManager.GetAssignedFacility(
            flightId,
            role,
            JobType.CreateJobType(RegularJobs.TransferPassengers)
        );
        if (facility == null)
        {
            Debug.LogWarning($"Facility with gate wasn't found for {flightId}");
            return null;
        }

        if (facility.facilityJob is not PAXFacilityJobCheckPoint passengerFacility)
        {
            Debug.LogError("wrong facility job, we kind of relay on it being right");
            return null;
        }

        return passengerFacility.gate;
    }

    /// <summary>
    /// With the SearchGatePath toggle on and an entrance requested, uses the link from
    /// UpdateEntranceConnections; otherwise picks at random among operating checkpoints of the type
    /// that sit in the same terminal network group as the gate and are a T. Null when none qualify.
    /// </summary>
    T GetCheckPointForGate<T>(CheckPoint gate, CheckPoint.Type checkPointType)
        where T : CheckPoint
    {
        if (
            Global.featureToggles.HasFlag(Global.FeatureToggle.SearchGatePath)
            && checkPointType == CheckPoint.Type.Entrance
        )
        {
            if (!m_checkPointToEntrance.TryGetValue(gate.GetEntityId(), out ulong id))
            {
                return null;
            }
            return this.Get<T>(id);
        }

        var checkPoints = GetCheckPoints(checkPointType);
        var result = new List<T>();
        foreach (var it in checkPoints)
        {
            if (it is IStoppableObject { } stoppable && (stoppable.IsStopped() || stoppable.IsStopping()))
            {
                continue;
            }

            if (!TerminalNetwork.CheckIfObjectsInTheSameGroup(gate.gameObject, it.gameObject))
            {
                continue;
            }

            if (it is T t)
            {
                result.Add(t);
            }
        }

        return result.Count > 0 ? m_random.ObjectFromList(result) : null;
    }

    /// <summary>
    /// Universal request that resolves gate, entrance and optional middle checkpoint for a flight
    /// and writes their ids into the shared Data object.
    /// </summary>
    [System.Serializable]
    public class GateEntranceRequest : IBlockerRequest<CheckPointsManager>
    {
        private readonly Data m_data;
        public GateEntranceRequest(Data data)
        {
            m_data = data;
        }

        public string GetBlockerDescription()
        {
            return "requesting gate and entrance for " + m_data.flightId;
        }

        /// <summary>
        /// The middle checkpoint is searched for only when its type differs from the enum default
        /// and the Checkin toggle is on. The request succeeds only when gate and entrance are found
        /// and, if searched for, the middle one too; otherwise Data is left untouched and the
        /// request stays queued.
        /// </summary>
        public bool Check(CheckPointsManager parent)
        {
            bool result = false;
            bool searchForCheckPoint = m_data.middleCheckPointType != default && Global.featureToggles.HasFlag(Global.FeatureToggle.Checkin);

            CheckPointGate gate = parent.GetGate(m_data.flightId, m_data.gateRole);
            Entrance entrance = gate != null ? parent.GetCheckPointForGate<Entrance>(gate, CheckPoint.Type.Entrance) : null;
            CheckPoint checkPoint = gate != null && searchForCheckPoint ? parent.GetCheckPointForGate<CheckPoint>(gate, m_data.middleCheckPointType) : null;

            if (gate != null && entrance != null)
            {
                if (checkPoint != null || !searchForCheckPoint)
                {
                    m_data.gate = gate.entityId;
                    m_data.entrance = entrance.GetEntityId();
                    // Zero marks that no middle checkpoint was chosen.
                    m_data.middleCheckPoint = checkPoint != null ? (ulong)checkPoint.GetEntityId() : 0;
                    result = true;
                }
            }
            return result;
        }

        public override string ToString()
        {
            return $"find checkpoints for flight {m_data.flightId}";
        }

        /// <summary>
        /// Passed in by the caller and filled by Check; gate, entrance and middleCheckPoint are
        /// valid only after the request has succeeded.
        /// </summary>
        [System.Serializable]
        public class Data
        {
            public readonly ulong flightId;
            public ulong gate { get; internal set; }
            public ulong entrance { get; internal set; }
            public ulong middleCheckPoint { get; internal set; }

            public CheckPoint.Type middleCheckPointType;
            public FacilityRole gateRole;

            public Data(ulong flightId, CheckPoint.Type middleCheckPointType = CheckPoint.Type.Unknown, FacilityRole gateRole = FacilityRole.All)
            {
                this.flightId = flightId;
                this.middleCheckPointType = middleCheckPointType;
                this.gateRole = gateRole;
            }
        }
    }

    /// <summary>
    /// Queues a gate/entrance request; result is filled in once the request succeeds, and blocker
    /// lets the caller wait for that.
    /// </summary>
    public bool TryGetGateAndEntrance(GateEntranceRequest.Data result, out Blocker blocker)
    {
        GateEntranceRequest request = new(result);
        return m_universalRequests.AddRequest(request, out blocker);
    }

    /// <summary>
    /// Queues an assignment on the checkpoint's own request queue; pair with ForgetAssignRequest or
    /// UnassignCheckPoint.
    /// </summary>
    public bool TryAssignCheckPoint(ulong checkPointId, ulong workId, out Blocker blocker)
    {
        AssignFacilityRequest request = new(checkPointId, workId);
        return m_perCheckPointRequests.AddRequest(request, checkPointId, out blocker);
    }

    /// <summary>
    /// Removes a queued assignment matching both ids so it can no longer add load later.
    /// </summary>
    public void ForgetAssignRequest(ulong checkPointId, ulong workId)
    {
        m_perCheckPointRequests.FindAndRemoveRequest<AssignFacilityRequest>(x =>
            x.checkPointId == checkPointId && x.workId == workId
        );
    }

    /// <summary>
    /// Returns true whenever the id is registered; result is null if that object is not a T.
    /// </summary>
    public bool TryGet<T>(ulong checkPointId, out T result)
        where T : CheckPoint
    {
        if (TryGet(checkPointId, out var cp))
        {
            result = cp as T;
            return true;
        }

        result = null;
        return false;
    }

    /// <summary>
    /// Queues a session start on the checkpoint's queue; StartFacilityRequest decides whether it
    /// runs now or waits.
    /// </summary>
    public bool TryStartCheckPoint(ulong checkPointId, SessionData data, out Blocker blocker)
    {
        StartFacilityRequest request = new(checkPointId, data);
        return m_perCheckPointRequests.AddRequest(request, checkPointId, out blocker);
    }

    /// <summary>
    /// Removes a queued start whose process id matches, so it will not start after the caller gave
    /// up.
    /// </summary>
    public void ForgetStartRequest(ulong checkPointId, ulong workId)
    {
        m_perCheckPointRequests.FindAndRemoveRequest<StartFacilityRequest>(x =>
            x.checkPointId == checkPointId && x.data.processId == workId
        );
    }

    /// <summary>
    /// Console commands: ch_list logs every checkpoint, ch_panel opens the debug panel and ch_lense
    /// toggles the path lens that draws the gate paths.
    /// </summary>
    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        interpreter.AddCommand(
            "ch_list",
            () =>
            {
                foreach (var check in m_objects)
                {
                    Debug.Log(check);
                }
            },
            "list all checkpoints"
        );
        interpreter.AddCommand(
            "ch_panel",
            () =>
            {
                UIController.ShowDebugPanel(this);
            },
            "opens debug panel for checkpoints"
        );
        interpreter.AddCommand(
            "ch_lense",
            () =>
            {
                LenseManager.Toggle<CheckPointPathLense>();
            },
            "list all checkpoints"
        );
    }
}
