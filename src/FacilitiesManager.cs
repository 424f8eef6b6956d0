/*
 * Keeps track of registered load facilities, which flights are assigned to each facility and in
 * which role, and which tasks are running on each facility. Facilities enter through
 * RegisterFacility and leave through UnregisterFacility, which raise facilityStateChangedEvent
 * with Added or Removed. Assignment queries first filter registered facilities by job type, then
 * look for the flight in m_facilitiesLoad. Task bookkeeping works with stoppable facilities: a
 * stopping facility refuses new tasks unless forced, and it is told to stop working once its last
 * task finishes. Assignments and tasks go into save data and come back from it, and parking level
 * settings are built once, in the constructor, from configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using JetBrains.Annotations;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;




public class FacilitiesManager : ISaveData, IConsoleCommandProvider
{
    /// <summary>
    /// Keyed by facility entityId, each list holds the (flight, role) pairs assigned there. The
    /// list length is the load that GetMinimallyLoadedFacility compares.
    /// </summary>
    private Dictionary<ulong, List<(ulong flightId, FacilityRole role)>> m_facilitiesLoad;
    /// <summary>
    /// Key under which the task dictionary is stored in the save data's pileOfSingles.
    /// </summary>
    private const string FacilitiesTasks = "FacilitiesTasks";
    /// <summary>
    /// Facility entityId mapped to the ids of tasks currently running on it.
    /// </summary>
    private Dictionary<ulong, List<ulong>> m_facilitiesTasks = new Dictionary<ulong, List<ulong>>();
    /// <summary>
    /// Every registered facility, hidden ones included. Lookups by id and job type use this
    /// dictionary.
    /// </summary>
    public Dictionary<ulong, ILoadFacility_New> availableFacilities { get; }
    /// <summary>
    /// Only facilities registered without the hidden flag. HasFacilityFor consults this dictionary
    /// instead of availableFacilities.
    /// </summary>
    private Dictionary<ulong, ILoadFacility_New> m_providingFacilties { get; }
    private LoadActor.Manager m_loadActorManager;

    private Dictionary<string, LoadActor.LevelSettings> m_loadActorSettings = new Dictionary<string, LoadActor.LevelSettings>();
    /// <summary>
    /// Keyed by (settingsId, facilityNumber). Dictionary.Add in the constructor throws if the
    /// configuration repeats a pair.
    /// </summary>
    private Dictionary<(string settingsId, int facilityNumber), ParkingSettings> m_parkingSettings = new Dictionary<(string settingsId, int facilityNumber), ParkingSettings>();

    /// <summary>
    /// Only AirfieldFacilitiesBuilding uses facilityIndex; gates and entrances have a single
    /// facility, and any other actor gives null.
    /// </summary>
    public static FacilityWithSlots GetFacility(Actor actor, int facilityIndex)
    {
        switch (actor)
        {
            case AirfieldFacilitiesBuilding facilities:
                return facilities.GetFacility(facilityIndex);
            case DrateLix.Game.Buildings.CheckPointGate checkPointGate:
                return checkPointGate.facility;
            case Entrance enterPointEnterFacility:
                return enterPointEnterFacility.outboundFacility;
            default:
                return null;
        }
    }

    public Dictionary<IVehicleParking, FacilityWithSlots> facilityByParking = new Dictionary<IVehicleParking, FacilityWithSlots>();

    public FacilitiesManager()
    {
        m_facilitiesLoad = new Dictionary<ulong, List<(ulong flightId, FacilityRole role)>>();
        availableFacilities = new Dictionary<ulong, ILoadFacility_New>();
        m_providingFacilties = new Dictionary<ulong, ILoadFacility_New>();

        m_loadActorManager = DependencyResolver.Get<LoadActor.Manager>(true);
        // Each configured parking entry is turned into a ParkingSettings with prices already
        // shifted per level.
        foreach (var parking in SettingsProvider.Get<List<FacilityParkingIntermediateSettings>>(SettingsProvider.ParkingConfig))
        {
            m_parkingSettings.Add((parking.settingsId, parking.facilityNumber), ParkingSettings.Create(parking));
        }
    }

    /// <summary>
    /// Returns null for ids that are not registered, rather than throwing.
    /// </summary>
    public ILoadFacility_New FacilityWithId(ulong facilityId)
    {
        availableFacilities.TryGetValue(facilityId, out var facility);
        return facility;
    }

    /// <summary>
    /// Lazy iterator: the dictionary is scanned only as the caller enumerates, so it must not be
    /// modified during enumeration.
    /// </summary>
    private IEnumerable<ILoadFacility_New> FacilitiesForJobType(
        Dictionary<ulong, ILoadFacility_New> facilitiesDictionary, JobType jobType)
    {
        foreach (ILoadFacility_New facility in facilitiesDictionary.Values)
        {
            if (facility.IsSupportingJobType(jobType))
            {
                yield return facility;
            }
        }
    }
    /// <summary>
    /// The list may be null, in which case only the count is computed. The returned tuple carries
    /// the same list reference that was passed in.
    /// </summary>
    private (IList<ILoadFacility_New> facilities, int) GetFacilitiesForJobType(Dictionary<ulong, ILoadFacility_New> facilitiesDictionary, JobType jobType, ref IList<ILoadFacility_New> facilities)
    {
        int count = 0;
        foreach (ILoadFacility_New facility in FacilitiesForJobType(facilitiesDictionary, jobType))
        {
            facilities?.Add(facility);
            count++;
        }

        return (facilities, count);
    }
    private (IList<ILoadFacility_New> facilities, int) GetAvailiableFacilitiesForJobType(JobType jobType,
        ref IList<ILoadFacility_New> facilities)
    {
        int count = 0;
        foreach (ILoadFacility_New facility in FacilitiesForJobType(availableFacilities, jobType))
        {
            facilities?.Add(facility);
            count++;
        }

        return (facilities, count);
    }

    /// <summary>
    /// Hidden facilities do not count, because only m_providingFacilties is checked.
    /// </summary>
    public bool HasFacilityFor(JobType jobType)
    {
        return m_providingFacilties.Values.Any(x => x.IsSupportingJobType(jobType));
    }
    /// <summary>
    /// Starts from a fresh list, so the result holds only facilities matching this job type.
    /// </summary>
    private IList<ILoadFacility_New> GetAvailiableFacilitiesForJobType(JobType jobType)
    {
        IList<ILoadFacility_New> facilities = new List<ILoadFacility_New>();
        return GetAvailiableFacilitiesForJobType(jobType, ref facilities).Item1;
    }

    /// <summary>
    /// Picks the entity with the fewest assigned pairs, and one with no entry counts as 0. Ties
    /// keep the earliest because the comparison is strict: loads 2, 0, 0 select the second. Empty
    /// input returns null.
    /// </summary>
    private ILoadFacility_New GetMinimallyLoadedFacility<T>(IEnumerable<T> checkPoints, System.Func<T, ulong> getEntityId)
    {
        ILoadFacility_New foundCheckpoint = null;
        int bestLoad = int.MaxValue;
        foreach (T checkPoint in checkPoints)
        {
            ulong id = getEntityId(checkPoint);
            m_facilitiesLoad.TryGetValue(id, out var flightLoaded);
            int currentLoad = flightLoaded == null ? 0 : flightLoaded.Count;
            if (currentLoad < bestLoad)
            {
                bestLoad = currentLoad;
                foundCheckpoint = checkPoint as ILoadFacility_New;
            }
        }

        return foundCheckpoint;
    }

    /// <summary>
    /// A facility supporting several of the requested job types would be added once per type.
    /// Distinct collapses these duplicates.
    /// </summary>
    public List<ILoadFacility_New> GetFacilities(List<JobType> jobTypes)
    {
        List<ILoadFacility_New> facilities = new List<ILoadFacility_New>();
        foreach (JobType jobType in jobTypes)
        {
            IList<ILoadFacility_New> f = new List<ILoadFacility_New>();
            GetFacilitiesForJobType(availableFacilities, jobType,ref f);
            facilities.AddRange(f);
        }

        return facilities.Distinct().ToList();
    }

    /// <summary>
    /// Returns the first facility, in dictionary enumeration order, that supports the job type and
    /// has this flight assigned in the given role. It returns null if no facility matches.
    /// </summary>
    public ILoadFacility_New GetAssignedFacility(ulong flightId, FacilityRole role, JobType jobType)
    {
        IList<ILoadFacility_New> facilitiesForJobType = GetAvailiableFacilitiesForJobType(jobType);
        ILoadFacility_New goal = null;
        foreach (ILoadFacility_New facility in facilitiesForJobType)
        {
            ulong entityId = facility.entityId;
            if (m_facilitiesLoad.TryGetValue(entityId, out var load))
            {
                // An entry with role All matches a request for any role.
                if (load.Exists(x => x.flightId == flightId && (x.role == FacilityRole.All || x.role == role)))
                {
                    goal = facility;
                    break;
                }
            }
        }

        return goal;
    }

    /// <summary>
    /// An identical (flight, role) pair is added at most once, so repeated calls don't inflate the
    /// load. The same flight may still hold several roles on one facility.
    /// </summary>
    public void AssignFacilityToFlight(ulong flightId, FacilityRole role ,ILoadFacility_New facility)
    {
        List<(ulong flightId, FacilityRole role)> list = m_facilitiesLoad.GetOrCreate(facility.entityId);
        if (list.FindIndex(x => x.flightId == flightId && x.role == role) < 0)
        {
            list.Add((flightId, role));
        }
    }

    /// <summary>
    /// Removes every role of the flight on every facility. Emptied lists stay in the dictionary and
    /// count as load 0.
    /// </summary>
    public void UnassignAllFor(ulong id)
    {
        foreach (var valuePair in m_facilitiesLoad)
        {
            valuePair.Value.RemoveAll(x=>x.flightId == id);
        }
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for an unregistered id. Facilities that are not
    /// stoppable can always start.
    /// </summary>
    public bool CanStartTask(ulong facilityId)
    {
        if (availableFacilities[facilityId] is IStoppableObject stoppable)
        {
            if (stoppable.IsStopping() || stoppable.IsStopped())
                return false;
        }
        return true;
    }

    /// <summary>
    /// A task already present returns true with a warning, before the stop check runs. force skips
    /// the check entirely, and only IsStopping is tested here.
    /// </summary>
    public bool TryStartTask(ulong facilityId, ulong taskId, bool force = false)
    {
        List<ulong> tasks = m_facilitiesTasks.GetOrCreate(facilityId);
        if (tasks.Contains(taskId))
        {
            UnityEngine.Debug.LogWarning($"Task {taskId} is already assigned for {facilityId} facility");
            return true;
        }

        // Throws if the facility is not registered, although the task list was already fetched for
        // it above.
        ILoadFacility_New facility = availableFacilities[facilityId];
        if (!force)
        {
            if (facility is IStoppableObject stoppable)
            {
                if (stoppable.IsStopping())
                    return false;
            }
        }

        tasks.Add(taskId);
        return true;
    }

    /// <summary>
    /// Removes one task. When the list becomes empty and the facility is stopping, it is made to
    /// stop working, so a stop requested while tasks run takes effect after the last task. An
    /// unknown task only produces a warning.
    /// </summary>
    public void FinishTask(ulong facilityId, ulong taskId)
    {
        List<ulong> tasks = m_facilitiesTasks.GetOrCreate(facilityId);
        int index = tasks.IndexOf(taskId);
        if (index < 0)
        {
            UnityEngine.Debug.LogWarning($"Task {taskId} is not assigned for {facilityId} facility");
            return;
        }
        tasks.RemoveAt(index);
        if (tasks.Count == 0)
        {
            // This lookup throws if the facility was unregistered while the task was running.
            if (availableFacilities[facilityId] is IStoppableObject stoppable)
            {
                if (stoppable.IsStopping())
                    stoppable.StopWorking();
            }
        }
    }

    public bool HasTasks(ulong facilityId)
    {
        return m_facilitiesTasks.TryGetValue(facilityId, out var tasks) && tasks.Count > 0;
    }

    public bool HasTask(ulong facilityId, ulong taskId)
    {
        return m_facilitiesTasks.TryGetValue(facilityId, out var tasks) && tasks.Contains(taskId);
    }

    /// <summary>
    /// Succeeds only when the flight has both a Load facility and an Unload facility for the job
    /// type. blocker is always null here.
    /// </summary>
    public bool GetAssignedFacilitiesFor(ulong m_flightId, JobType jobType, out ILoadFacility_New facilityFrom, out ILoadFacility_New facilityTo, out Blocker blocker)
    {
        facilityFrom = GetAssignedFacility(m_flightId, FacilityRole.Load, jobType);
        facilityTo = GetAssignedFacility(m_flightId, FacilityRole.Unload, jobType);
        blocker = null;
        return facilityFrom != null && facilityTo != null;
    }

    /// <summary>
    /// Removes only the pair with this exact role. A pair stored with role All is left in place
    /// unless role is All.
    /// </summary>
    public void UnassignFacility(ulong flightId, FacilityRole role, ILoadFacility_New facility)
    {
        if (m_facilitiesLoad.TryGetValue(facility.entityId, out var flights))
        {
            flights.RemoveAll(x => x.flightId == flightId && x.role == role);
            m_facilitiesLoad[facility.entityId] = flights;
        }
        else
        {
            Debug.LogWarning("facility was not previously assigned");
        }
    }

    public enum FacilityState{ Added, Moved, TurnedOff, TurnedOn, Removed}

    public class FacilityStateChange
    {
        public ILoadFacility_New facility;
        public FacilityState newState;

        public FacilityStateChange(ILoadFacility_New facility, FacilityState newState)
        {
            this.facility = facility;
            this.newState = newState;
        }
    }
    /// <summary>
    /// Receives Added and Removed from registration, and TurnedOn and TurnedOff forwarded from slot
    /// facilities' start and stop events.
    /// </summary>
    public Action<ILoadFacility_New, FacilityState> facilityStateChangedEvent;
    /// <summary>
    /// Clears registrations and assignments but not tasks, which PrepareToLoadGame clears
    /// separately.
    /// </summary>
    private void PurgeAvailableFacility()
    {
        availableFacilities.Clear();
        m_providingFacilties.Clear();
        m_facilitiesLoad.Clear();
    }
    /// <summary>
    /// availableFacilities is overwritten by the indexer, but Add on m_providingFacilties throws if
    /// a visible facility is registered twice. Subscriptions to slot events are added on each call,
    /// so UnregisterFacility must run before re-registering.
    /// </summary>
    public void RegisterFacility(ILoadFacility_New newFacility, bool hidden = false)
    {
        availableFacilities[newFacility.entityId] = newFacility;
        if (!hidden)
        {
            m_providingFacilties.Add(newFacility.entityId, newFacility);
        }

        if (newFacility is FacilityWithSlots facilityWithSlots)
        {
            facilityWithSlots.hasBeenStartedEvent += FacilityHasBeenStartedEvent;
            facilityWithSlots.hasBeenStoppedEvent += FacilityHasBeenStoppedEvent;
        }
        
        ObjectLinker.Register(newFacility);
        facilityStateChangedEvent?.Invoke(newFacility, FacilityState.Added);
    }
    
    /// <summary>
    /// The cast gives null if the sender is not an ILoadFacility_New, and subscribers then receive
    /// a null facility.
    /// </summary>
    private void FacilityHasBeenStartedEvent(IStoppableObject terminalObject)
    {
        facilityStateChangedEvent?.Invoke(terminalObject as ILoadFacility_New, FacilityState.TurnedOn);
    }

    private void FacilityHasBeenStoppedEvent(IStoppableObject terminalObject)
    {
        facilityStateChangedEvent?.Invoke(terminalObject as ILoadFacility_New, FacilityState.TurnedOff);
    }

    /// <summary>
    /// Drops the facility's assignments, but its entry in m_facilitiesTasks stays.
    /// </summary>
    public void UnregisterFacility(ILoadFacility_New facility)
    {
        if (facility is FacilityWithSlots facilityWithSlots)
        {
            facilityWithSlots.hasBeenStartedEvent -= FacilityHasBeenStartedEvent;
            facilityWithSlots.hasBeenStoppedEvent -= FacilityHasBeenStoppedEvent;
        }
        
        availableFacilities.Remove(facility.entityId);
        m_providingFacilties.Remove(facility.entityId);
        m_facilitiesLoad.Remove(facility.entityId);
        ObjectLinker.Unregister(facility);
        facilityStateChangedEvent?.Invoke(facility, FacilityState.Removed);
    }

    public void NewGame(GameSetup gameSetup)
    {
        PurgeAvailableFacility();
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    /// <summary>
    /// The live dictionaries are stored by reference, not copied.
    /// </summary>
    public void SaveGame(SaveData saveData)
    {
        saveData.newFacilitiesLoad = m_facilitiesLoad;
        saveData.pileOfSingles[FacilitiesTasks] = m_facilitiesTasks;
    }

    /// <summary>
    /// Runs before LoadGame, so a save without a task entry leaves an empty task dictionary.
    /// </summary>
    public void PrepareToLoadGame()
    {
        PurgeAvailableFacility();
        m_facilitiesTasks.Clear();
    }
    public void LoadGame(SaveData saveData)
    {
        if (saveData.newFacilitiesLoad != null)
        {
            // Shallow copy: the outer dictionary is new, but the inner lists are the ones held by
            // the save data.
            m_facilitiesLoad = new Dictionary<ulong, List<(ulong flightId, FacilityRole role)>>(saveData.newFacilitiesLoad);
        }
        else
        {
            m_facilitiesLoad = new Dictionary<ulong, List<(ulong flightId, FacilityRole role)>>();
        }

        if (saveData.pileOfSingles.TryGetValue(FacilitiesTasks, out var result))
        {
            // If the stored object is not this dictionary type, the as cast sets m_facilitiesTasks
            // to null.
            m_facilitiesTasks = result as Dictionary<ulong, List<ulong>>;
        }
    }

    public void Loaded(SaveData saveData)
    {
    }

    
    /// <summary>
    /// Raw parking configuration read from JSON. A missing BuildingId becomes "NoId" and a missing
    /// FacilityNumber becomes -1.
    /// </summary>
    public class FacilityParkingIntermediateSettings : Settings.ISettings
    {
        public string settingsId;
        public int facilityNumber; 
        public int[] levelCapacity;
        public int[] levelPrice;
        public IList<string> workersId;
        public string keyName { get { return  "Doesn't matter"; } } 
        
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            settingsId = Settings.SettingsHelper.GetString(dict, "BuildingId", "NoId");
            facilityNumber = Settings.SettingsHelper.GetInt(dict, "FacilityNumber", -1);
            levelCapacity = Settings.SettingsHelper.GetIntArray(dict, "Levels");
            levelPrice = Settings.SettingsHelper.GetIntArray(dict, "Prices");
            workersId = Settings.SettingsHelper.GetStringList(dict, "WorkersId", true);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    /// <summary>
    /// Per-level capacity and upgrade price for one parking facility, built only through Create.
    /// </summary>
    public class ParkingSettings
    {
        private string m_parkingId;
        private int m_maxLevel;
        private List<(int capacity, int price)> m_data = new List<(int capacity, int price)>();

        public IList<string> workersId { get; private set; }
        public string settingsId => m_parkingId;
        public int maxLevel => m_maxLevel;
        /// <summary>
        /// level runs from 0 to maxLevel; anything else throws ArgumentOutOfRangeException from the
        /// list.
        /// </summary>
        public (int capacity, int price) GetData(int level) => m_data[level];

        /// <summary>
        /// Level 0 costs nothing, and level i costs Prices[i-1], so Prices needs at least one entry
        /// fewer than Levels. Example: Levels [10,20,30] and Prices [100,250] give (10,0),
        /// (20,100), (30,250) with maxLevel 2.
        /// </summary>
        public static ParkingSettings Create(FacilityParkingIntermediateSettings parking)
        {
            var result = new ParkingSettings();
            result.m_parkingId = parking.settingsId;
            result.workersId = parking.workersId;
            for (int i = 0; i < parking.levelCapacity.Length; i++)
            {
                int price = i == 0 ? 0 : parking.levelPrice[i - 1];

                int capacity = parking.levelCapacity[i];
                result.m_data.Add((capacity, price));
                result.m_maxLevel++;
            }

            // The loop counted levels, so subtracting one makes maxLevel the highest valid index.
            // An empty Levels array gives -1.
            result.m_maxLevel--;
            return result;
        }

    }

    /// <summary>
    /// Levels are always looked up under the "Facility" category of the load actor manager.
    /// </summary>
    public LoadActor.LevelSettings GetLoadActorSettingsList(string loadSettingsName)
    {
        return m_loadActorManager.GetLevelsFor("Facility", loadSettingsName);
    }

    public bool TryGetParkingSettings(string loadSettingsName, int id,  out ParkingSettings parkingSettings)
    {
        return m_parkingSettings.TryGetValue((loadSettingsName, id), out parkingSettings);
    }
    /// <summary>
    /// Logs an error and returns null when no entry exists. TryGetParkingSettings is the quiet
    /// alternative.
    /// </summary>
    public ParkingSettings GetParkingSettings(string loadSettingsName, int id)
    {
        if (!m_parkingSettings.TryGetValue((loadSettingsName, id), out var result))
        {
            Debug.LogError("no parking settings for facility " + loadSettingsName + " id = " + id);
        }

        return result;
    }

    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        // Walks m_facilitiesLoad and resolves each facility's name from availableFacilities and
        // each flight's name through FlightsDataManager.
        interpreter.AddCommand("fasslist", () =>
        {
            FlightsDataManager dataManager = DependencyResolver.Get<FlightsDataManager> (true);
            foreach (KeyValuePair<ulong,List<(ulong flightId, FacilityRole role)>> valuePair in m_facilitiesLoad)
            {
                availableFacilities.TryGetValue(valuePair.Key, out var facility);
                Debug.Log("Facility: " + facility.facilityName);
                List<(ulong flightId, FacilityRole role)> list = valuePair.Value;
                if (list == null || list.Count == 0)
                {
                    Debug.Log("no work assigned");
                }
                else
                {
                    foreach (var elem in list)
                    {
                        Debug.Log($"{dataManager.Get(elem.flightId).flightName} : {elem.role}");
                    }
                }
                
            }
        }, "list all facilities and their assigned jobs");
    }
}
