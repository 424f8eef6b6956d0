/*
 * Keeps the game's passengers: it builds passenger data ahead of time for each flight, turns that
 * data into scene objects, and keeps per-flight lists of both. PreparePassengersFromTypes rolls
 * passenger types per service class, pairs each with luggage and stores the result for the flight.
 * GetNextPassengerEntity then hands those entities out one at a time through a per-flight cursor,
 * SpawnedPassenger records the spawned ones, and AddToFlightList holds the live objects.
 * RemoveFromFlightList and RemoveAllPassengersForFlight keep the cursor and all lists in step. The
 * prepared map, the spawned map and the cursors are saved as one object, while the live per-flight
 * lists are rebuilt from them on load; console commands add debug passenger services that are
 * saved and restored alongside.
 */
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using static Human;
using JetBrains.Annotations;
using Newtonsoft.Json;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Core;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using UI;
using UnityEngine;
using UnityEngine.AI;
using Random = DrateLix.Core.Random;

/// <summary>
/// Creates and destroys passenger objects through the base actor manager, registers console
/// commands for debugging, and takes part in the game update loop with an empty update.
/// </summary>
public class PassengersManager :
    BaseActorManager<Passenger, Passenger.PassengersEntity>,
    IConsoleCommandProvider,
    IGameUpdate
{
    /// <summary>
    /// Age table loaded from the speed config; it rolls a passenger's age and maps the age to a
    /// walking speed.
    /// </summary>
    private AgeRelatedSettings m_ageSettings;
    /// <summary>
    /// Running counter appended to each instantiated passenger's name, so every object created in a
    /// session gets a distinct name.
    /// </summary>
    private int m_index;
    /// <summary>
    /// Supplies a skin that matches a filter; CreateObject calls it with either a class-and-year
    /// filter or an exact skin id.
    /// </summary>
    private SkinProvider m_creator;

    /// <summary>
    /// Source of the luggage objects already registered for a flight, used when check-in is
    /// enabled.
    /// </summary>
    private TransferableObjectsManager m_transferableManager;
    private Random m_random;

    /// <summary>
    /// Passenger type settings keyed by type name, as read from the pax types config.
    /// </summary>
    public Dictionary<string, Settings.PassengerTypeSettings> passengerSettings => m_passengerSettings;
    public int passengerCount => m_objects.Count;

    private Dictionary<FlightData, List<TimeEvent>> m_passengersArriveToAirportInfo
        = new Dictionary<FlightData, List<TimeEvent>>();

    /// <summary>
    /// Flight id to the live Passenger objects of that flight. It is not saved; LoadGame rebuilds
    /// it from spawnedPassengerEntities.
    /// </summary>
    private Dictionary<ulong, List<Passenger>> m_passengersByFlightData
        = new Dictionary<ulong, List<Passenger>>();

    /// <summary>
    /// Per need type count of unsatisfied passengers since the last notification;
    /// AddUnsatisfiedPassenger resets it to zero after each notification.
    /// </summary>
    private Dictionary<PassengerNeed.Type, int> m_unsatisfiedPaxes
        = new Dictionary<PassengerNeed.Type, int>();

    /// <summary>
    /// Flight id to every prepared passenger entity of that flight, in the order they are handed
    /// out. spawnedPassengersIndex points into these lists.
    /// </summary>
    public Dictionary<ulong, List<Passenger.PassengersEntity>> passengersEntities
        = new Dictionary<ulong, List<Passenger.PassengersEntity>>();

    /// <summary>
    /// Flight id to the entities that have been spawned so far; pax_graph searches this map by
    /// entity id.
    /// </summary>
    public Dictionary<ulong, List<Passenger.PassengersEntity>> spawnedPassengerEntities
        = new Dictionary<ulong, List<Passenger.PassengersEntity>>();

    /// <summary>
    /// Flight id to the index of the next entity GetNextPassengerEntity returns from
    /// passengersEntities. Everything below the index has been handed out.
    /// </summary>
    public Dictionary<ulong, int> spawnedPassengersIndex
        = new Dictionary<ulong, int>();

    private Dictionary<string, Settings.PassengerTypeSettings> m_passengerSettings
        = new Dictionary<string, Settings.PassengerTypeSettings>();

    /// <summary>
    /// Aggregated value and speed figures per visible need type. InitNeedStats fills the keys, and
    /// UpdateNeedStatistics refills the numbers.
    /// </summary>
    public Dictionary<PassengerNeed.Type, NeedDistrib> needStats = new Dictionary<PassengerNeed.Type, NeedDistrib>();

    /// <summary>
    /// Summary of one need type across all live passengers, with value and speed kept as separate
    /// min, max and average sets.
    /// </summary>
    public class NeedDistrib
    {
        public float min;
        public float max;
        public float avg;

        public float speedMin;
        public float speedMax;
        public float speedAvg;

        /// <summary>
        /// Number of need samples summed into avg and speedAvg; zero means no passenger currently
        /// has this need.
        /// </summary>
        public int count;
        /// <summary>
        /// Number of samples whose value is at or above the owning passenger's need threshold.
        /// </summary>
        public int tres;
    }

    /// <summary>
    /// Receives the live passenger count after every creation and removal.
    /// </summary>
    public interface IObserver
    {
        void PassengersCountUpdated(int newPassengerCount);
    }

    /// <summary>
    /// Returns a skin for the first argument's filter; the filter is checked against each skin's
    /// passenger properties.
    /// </summary>
    public delegate Human.Skin SkinProvider(System.Func<Human.PassengerProperties, bool> filter);

    /// <summary>
    /// Live passenger count per type name, refilled by UpdateNeedStatistics.
    /// </summary>
    public Dictionary<string, int> types = new Dictionary<string, int>();
    /// <summary>
    /// Shared empty result of GetPassengersForFlight for unknown flights; callers must not add to
    /// it, or every unknown flight would appear to have those passengers.
    /// </summary>
    private List<Passenger> m_emptyList = new List<Passenger>();

    /// <summary>
    /// Reads both configs and resolves the luggage manager and the random source once, so later
    /// calls do not look them up again.
    /// </summary>
    public PassengersManager(SkinProvider creator)
    {
        m_creator = creator;

        m_passengerSettings
            = SettingsProvider.Get<Dictionary<string, Settings.PassengerTypeSettings>>(SettingsProvider.PaxTypesConfig);

        m_ageSettings =
            AgeRelatedSettings.CreateFromDict(
                SettingsProvider.Get<List<object>>(SettingsProvider.PaxSpeedConfig));

        m_transferableManager = DependencyResolver.Get<TransferableObjectsManager>();

        m_random = DependencyResolver.Get<Random>();
    }

    /// <summary>
    /// A new entity (empty skinId) gets a rolled age, a speed from that age and a skin that fits
    /// its class and the current year. A loaded entity instead gets the skin it was saved with.
    /// Example: serviceClass 1 in year Y matches a skin with wealthMin 0, wealthMax 2, yearMin at
    /// most Y and yearMax above Y, since each lower bound is inclusive and each upper bound
    /// exclusive.
    /// </summary>
    protected override Passenger CreateObject(Passenger.PassengersEntity entity)
    {
        Human.Skin passengerPrefab = null;

        if (string.IsNullOrEmpty(entity.skinId))
        {
            var age = m_ageSettings.GetAge(m_random);
            entity.speed = m_ageSettings.GetSpeed(age);

            int currentYear = TimeManager.CurrentYear;
            int serviceClass = (int) entity.serviceClass;
            passengerPrefab = m_creator(s => s.wealthMin <= serviceClass && s.wealthMax > serviceClass
                                                                         && s.yearMin <= currentYear &&
                                                                         s.yearMax > currentYear);

            // Storing the chosen skin id makes a reload of this entity take the else branch and
            // bring back the same look.
            entity.skinId = passengerPrefab.name;
        }
        else
        {
            passengerPrefab = m_creator(s => s.skinId == entity.skinId);
        }

        var passengerComponent = passengerPrefab.prefab.GetComponent<Passenger>();

        // Only logs; instantiation still goes ahead with the null component.
        if (passengerComponent == null)
        {
            Debug.LogError("trying to instantiate not a passenger prefab skinId: " + entity.skinId);
        }

        Passenger p = UnityEngine.Object.Instantiate(
            original: passengerComponent,
            parent: ObjectsContainer.GetPassengersContainer());

        // The name suffix comes from m_index, so names stay distinct even for the same skin.
        p.name += "_" + (m_index++);
        p.entity = entity;

        // Places the new object at the position held by the entity.
        entity.ApplyToTransform(p.transform);

        // Observers get the collection count as it stands at this point in creation.
        ObserversManager<IObserver>.ForEach(x => { x.PassengersCountUpdated(m_objects.Count); });

        return p;
    }

    /// <summary>
    /// Notifies observers after the base removal, so they see the reduced count.
    /// </summary>
    protected override void RemoveFromList(Passenger obj)
    {
        base.RemoveFromList(obj);

        ObserversManager<IObserver>.ForEach(x => { x.PassengersCountUpdated(m_objects.Count); });
    }

    /// <summary>
    /// Also drops the live per-flight lists and rebuilds an empty entry for each need type, so no
    /// stale passenger stays reachable by flight id.
    /// </summary>
    protected override void Clear()
    {
        base.Clear();

        m_passengersByFlightData.Clear();
        InitNeedStats();
    }

    /// <summary>
    /// Only need types that PassengerNeed.IsVisible accepts get an entry, and UpdateNeedStatistics
    /// looks up only those, so this must run before the statistics are updated.
    /// </summary>
    private void InitNeedStats()
    {
        needStats.Clear();
        foreach (PassengerNeed.Type type in System.Enum.GetValues(typeof(PassengerNeed.Type)))
        {
            if (PassengerNeed.IsVisible(type))
            {
                needStats.Add(type, new NeedDistrib());
            }
        }
    }

    public void GameUpdate()
    {
    }

    /// <summary>
    /// Three passes. The first resets each bucket to extreme start values, the second sums and
    /// bounds every visible need of every live passenger, and the third turns the sums into
    /// averages. Example: values 0.2 and 0.6 give avg 0.4, min 0.2, max 0.6 and count 2.
    /// </summary>
    private void UpdateNeedStatistics()
    {
        types.Clear();
        foreach (NeedDistrib distrib in needStats.Values)
        {
            distrib.min = float.MaxValue;
            distrib.max = float.MinValue;
            distrib.avg = 0f;
            distrib.tres = 0;

            distrib.speedMin = float.MaxValue;
            distrib.speedMax = float.MinValue;
            distrib.speedAvg = 0f;

            distrib.count = 0;
        }

        foreach (Passenger passenger in m_objects)
        {
            string type = passenger.settings.typeName;
            // Counts live passengers per type name alongside the need figures.
            int count = types.GetOrCreate(type);
            types[type] = count + 1;

            foreach (PassengerNeed need in passenger.entity.needs)
            {
                if (!PassengerNeed.IsVisible(need.type))
                {
                    continue;
                }

                NeedDistrib distrib = needStats[need.type];

                distrib.avg += need.value;
                distrib.min = Mathf.Min(distrib.min, need.value);
                distrib.max = Mathf.Max(distrib.max, need.value);

                // The threshold is taken per passenger from its own settings, so tres may mix
                // different thresholds within one need type.
                if (passenger.entity.settings.needThreshold <= need.value)
                {
                    distrib.tres++;
                }

                distrib.speedAvg += need.speed;
                distrib.speedMin = Mathf.Min(distrib.speedMin, need.speed);
                distrib.speedMax = Mathf.Max(distrib.speedMax, need.speed);

                distrib.count++;
            }
        }

        foreach (NeedDistrib distrib in needStats.Values)
        {
            if (distrib.count > 0)
            {
                distrib.speedAvg /= distrib.count;
                distrib.avg /= distrib.count;
            }
            else
            {
                // With no samples the sums are still 0, so min and max collapse to 0 instead of
                // keeping the float.MaxValue and float.MinValue start values.
                distrib.min = distrib.avg;
                distrib.max = distrib.avg;
                distrib.speedMin = distrib.speedAvg;
                distrib.speedMax = distrib.speedAvg;
            }
        }
    }

    public void DebugRemoveOldPassengers()
    {
        //somewhere passengers may not removed, let's clean
        var existedFlightIds = new HashSet<ulong>(
            DependencyResolver.Get<FlightsDataManager>().objects.ConvertAll(x => x.entity.id)
        );
        // Stale flight ids are gathered first and removed afterwards, because
        // RemoveAllPassengersForFlight removes from m_passengersByFlightData and a Dictionary
        // cannot change while it is being enumerated.
        var wrongEntities = new List<ulong>();
        foreach (var flightId in m_passengersByFlightData.Keys)
        {
            if (!existedFlightIds.Contains(flightId))
            {
                wrongEntities.Add(flightId);
            }
        }

        foreach (var wrongEntity in wrongEntities)
        {
            RemoveAllPassengersForFlight(wrongEntity);
        }

        // Prepared entities of flights that no longer exist are dropped as well; this map can hold
        // flights that have no live passengers.
        var passengersForDeletion = new List<ulong>();
        foreach (var flightId in passengersEntities.Keys)
        {
            if (!existedFlightIds.Contains(flightId))
            {
                passengersForDeletion.Add(flightId);
            }
        }

        foreach (var flightId in passengersForDeletion)
        {
            passengersEntities.Remove(flightId);
        }
    }

    /// <summary>
    /// Returns false when any passenger in the per-flight lists is missing from the manager's
    /// objects or sits in more than one list. A manager passenger that is in no flight list still
    /// lets it return true.
    /// </summary>
    public bool ArePassengersAreInOnlyOneList()
    {
        var notVisited = new HashSet<ulong>(
            objects.ConvertAll(x => x.entity.id)
        );

        Dictionary<ulong, ulong> flightIdByPassengerId = new Dictionary<ulong, ulong>();

        foreach (var entry in m_passengersByFlightData)
        {
            foreach (var passenger in entry.Value)
            {
                // HashSet.Remove returns false for an id already removed, so a second appearance
                // of the same passenger fails the check here.
                if (notVisited.Remove(passenger.id) == false)
                {
                    return false;
                }

                flightIdByPassengerId.Add(passenger.id, entry.Key);
            }
        }

        return true;
    }


    public override Passenger CreateAndRegister(Passenger.PassengersEntity entity)
    {
        return base.CreateAndRegister(entity);
    }

    /// <summary>
    /// Creates the list on the flight's first passenger; adding the same passenger twice is not
    /// prevented.
    /// </summary>
    public void AddToFlightList(ulong id, Passenger passenger)
    {
        m_passengersByFlightData.GetOrCreate(id).Add(passenger);
    }

    /// <summary>
    /// Removes the passenger's entity from the spawned and prepared lists and the object from the
    /// live list, and shifts the cursor down if the removed entity was already handed out.
    /// </summary>
    public void RemoveFromFlightList(ulong id, Passenger passenger)
    {
        var passengers = GetPassengersForFlight(id);

        if (spawnedPassengerEntities.TryGetValue(id, out var spawnedEntities))
        {
            spawnedEntities.Remove(passenger.entity);
        }

        if (passengersEntities.TryGetValue(id, out var entities))
        {
            int removedIndex = entities.IndexOf(passenger.entity);
            if (removedIndex >= 0)
            {
                entities.RemoveAt(removedIndex);
                // Keeps the cursor pointing at the same next entity. Example: entities [A,B,C,D]
                // with cursor 3 (A, B and C handed out); removing B at index 1 shifts C and D
                // left, so the cursor becomes 2 and still points at D.
                if (spawnedPassengersIndex.TryGetValue(id, out var spawnIndex) && removedIndex < spawnIndex)
                {
                    spawnedPassengersIndex[id] = spawnIndex - 1;
                }
            }
        }

        passengers?.Remove(passenger);
    }

    /// <summary>
    /// Returns the live list itself, so changes to it change the manager's state; unknown flights
    /// get the shared empty list.
    /// </summary>
    public List<Passenger> GetPassengersForFlight(ulong flightDataId)
    {
        if (m_passengersByFlightData.TryGetValue(flightDataId, out var flightPassengers))
        {
            return flightPassengers;
        }

        return m_emptyList;
    }

    /// <summary>
    /// Unknown flights get a fresh empty list that is not stored in the map.
    /// </summary>
    public List<Passenger.PassengersEntity> GetEntitiesForFlight(ulong flightId)
    {
        if (passengersEntities.TryGetValue(flightId, out var flightPassengers))
        {
            return flightPassengers;
        }

        return new List<Passenger.PassengersEntity>();
    }

    /// <summary>
    /// Destroys every live passenger of the flight and forgets all four per-flight entries for it,
    /// including the prepared entities not yet spawned.
    /// </summary>
    public void RemoveAllPassengersForFlight(ulong flightDataEntityId)
    {
        List<Passenger> passengers = GetPassengersForFlight(flightDataEntityId);
        spawnedPassengerEntities.Remove(flightDataEntityId);
        spawnedPassengersIndex.Remove(flightDataEntityId);

        int count = passengers.Count;
        // Walks from the end, so if destroying a passenger removes it from this same list, the
        // indexes still to visit are unaffected.
        while (count-- > 0)
        {
            Passenger passenger = passengers[count];
            if (passenger != null)
            {
                // Inactive passengers are turned back on before their luggage is detached and
                // their listeners are notified.
                passenger.gameObject.SetActive(true);
                if (passenger.entity.holdLuggage)
                {
                    passenger.DetachLuggage(true);
                }

                passenger.NotifyListeners();
                DestroyAndRemove(passenger, false);
            }
        }

        m_passengersByFlightData.Remove(flightDataEntityId);
        passengersEntities.Remove(flightDataEntityId);
    }

    /// <summary>
    /// The first report of a type stores 1, and later reports add one. When the count passes 10 a
    /// notification is shown and the count drops to 0. Example: the 11th report raises the first
    /// notification, and after the reset another 11 reports raise the next.
    /// </summary>
    public void AddUnsatisfiedPassenger(PassengerNeed.Type type)
    {
        const int maxUnsatisfiedPax = 10;
        if (!m_unsatisfiedPaxes.ContainsKey(type))
        {
            m_unsatisfiedPaxes[type] = 1;
        }
        else
        {
            m_unsatisfiedPaxes[type] = m_unsatisfiedPaxes[type] + 1;
            if (m_unsatisfiedPaxes[type] > maxUnsatisfiedPax)
            {
                NotificationManager.ShowInfo(NotificationData.Type.Passengers,
                    maxUnsatisfiedPax.ToString() +
                    LocalizationManager.GetLocalized("UNSATISFIED_PASSENGER_NOTIFICATION_CAPTION"),
                    type.ToString() + LocalizationManager.GetLocalized("UNSATISFIED_PASSENGER_NOTIFICATION_MESSAGE"),
                    0ul);
                m_unsatisfiedPaxes[type] = 0;
            }
        }
    }

    /// <summary>
    /// Average speed as computed by the age table.
    /// </summary>
    public float AverageSpeed => m_ageSettings.GetAverageSpeed();

    #region state persistence

    /// <summary>
    /// Save wrapper for the three per-flight maps that hold entities and cursors; LoadGame and
    /// SaveGame store it under the "passengerEntities" key.
    /// </summary>
    [System.Serializable]
    public class PassengersManagerEntity : GlobalEntity
    {
        public Dictionary<ulong, List<Passenger.PassengersEntity>> passengersEntities =
            new Dictionary<ulong, List<Passenger.PassengersEntity>>();

        public Dictionary<ulong, List<Passenger.PassengersEntity>> spawnedPassengerEntities =
            new Dictionary<ulong, List<Passenger.PassengersEntity>>();

        public Dictionary<ulong, int> spawnedPassengersIndex = new Dictionary<ulong, int>();

        /// <summary>
        /// Takes references to the manager's own dictionaries, so preparing to save works on the
        /// live entity objects.
        /// </summary>
        public PassengersManagerEntity(PassengersManager parent)
        {
            passengersEntities = parent.passengersEntities;
            spawnedPassengerEntities = parent.spawnedPassengerEntities;
            spawnedPassengersIndex = parent.spawnedPassengersIndex;
        }

        /// <summary>
        /// Replaces the manager's dictionaries with the loaded ones instead of merging them.
        /// </summary>
        public void Apply(PassengersManager parent)
        {
            parent.passengersEntities = passengersEntities;

            parent.spawnedPassengerEntities = spawnedPassengerEntities;

            parent.spawnedPassengersIndex = spawnedPassengersIndex;
        }

        /// <summary>
        /// Prepares each entity of passengersEntities for saving and logs how many were walked.
        /// </summary>
        public void PrepareToSave()
        {
            int amount = 0;
            foreach (var flightPassengers in passengersEntities)
            {
                foreach (var passengerEntity in flightPassengers.Value)
                {
                    passengerEntity.PrepareToSave();
                    amount++;
                }
            }

            Debug.Log($"passengers amount {amount}");
        }
    }

    /// <summary>
    /// A new game only needs the empty need buckets; per-flight data starts empty.
    /// </summary>
    public override void NewGame(GameSetup gameSetup)
    {
        InitNeedStats();
    }


    /// <summary>
    /// Clears every per-flight map and the debug services, so loaded data does not merge with the
    /// current session.
    /// </summary>
    public override void PrepareToLoadGame()
    {
        base.PrepareToLoadGame();
        m_passengersByFlightData.Clear();
        passengersEntities.Clear();
        spawnedPassengerEntities.Clear();
        spawnedPassengersIndex.Clear();

        m_debugServices.Clear();
    }

    /// <summary>
    /// Order matters. The base load runs first because the loop below looks up passenger objects by
    /// entity id. The saved maps are then applied, settings are reattached to each entity by type,
    /// the debug services are rebuilt, and finally the live per-flight lists are filled.
    /// </summary>
    public override void LoadGame(SaveData saveData)
    {
        InitNeedStats();
        base.LoadGame(saveData);

        if (saveData.pileOfSingles.TryGetValue("passengerEntities", out var entitiesPileObj))
        {
            var passengerEntities = entitiesPileObj as PassengersManagerEntity;
            passengerEntities.Apply(this);
        }

        foreach (var passengerEntityList in passengersEntities.Values)
        {
            foreach (var passengerEntity in passengerEntityList)
            {
                // Entity settings are looked up again by type name; a type missing from the
                // current config throws here.
                passengerEntity.settings = m_passengerSettings[passengerEntity.paxType];
            }
        }

        //load debug service data
        if (saveData.pileOfSingles.TryGetValue("debugServices", out var debugData))
        {
            LoadDebugService(debugData);
        }

        // fill spawned passengers list
        var flightGetter = DependencyResolver.Get<FlightsDataManager>();
        // Rebuilds m_passengersByFlightData, which is not saved, from the spawned entities. Each
        // entity id must exist in m_objectsByEntityId, or the indexer throws.
        foreach (var pair in spawnedPassengerEntities)
        {
            var passengers = m_passengersByFlightData.GetOrCreate(pair.Key);
            foreach (var entity in pair.Value)
            {
                Passenger p = m_objectsByEntityId[entity.id];
                // A passenger whose flight cannot be found is still added to the flight list, only
                // without flight data.
                if (flightGetter.TryGet(pair.Key, out FlightData flightData) && flightData != null)
                {
                    p.flightData = flightData;
                }
                else
                {
                    Debug.LogWarning("couldn't find flight data for passengers");
                }

                passengers.Add(p);
            }
        }
    }

    /// <summary>
    /// Runs after loading has finished; saves older than the checked version are swept for
    /// passengers of flights that no longer exist.
    /// </summary>
    public override void Loaded(SaveData saveData)
    {
        base.Loaded(saveData);

        if (saveData.header.version.LessThan(0, 7, 4, 227))
        {
            DebugRemoveOldPassengers();
        }

        // State is restored into the debug services that LoadGame rebuilt, so LoadDebugService
        // must have run first.
        if (saveData.pileOfSingles.TryGetValue("debugServices", out var debugData))
        {
            LoadedDebugService(debugData);
        }
    }

    /// <summary>
    /// The key names written here are the ones LoadGame and Loaded read back.
    /// </summary>
    public override void SaveGame(SaveData saveData)
    {
        base.SaveGame(saveData);

        var passengerEntities = new PassengersManagerEntity(this);
        passengerEntities.PrepareToSave();
        saveData.pileOfSingles["passengerEntities"] = passengerEntities;

        saveData.pileOfSingles["debugServices"] = SaveDebugService();
    }

    protected override void SaveEntities(SaveData saveData, List<Passenger.PassengersEntity> entities)
    {
        saveData.passengersEntities = entities;
    }

    /// <summary>
    /// Entities saved with an empty skinId take their prefabName as the skin id, so CreateObject
    /// reloads that skin instead of rolling a new passenger.
    /// </summary>
    protected override List<Passenger.PassengersEntity> GetSavedEntities(SaveData saveData)
    {
        var invalids = saveData.passengersEntities.Where(e => string.IsNullOrEmpty(e.skinId));
        foreach (var entity in invalids)
        {
            entity.skinId = entity.prefabName;
        }

        return saveData.passengersEntities;
    }

    #endregion

    /// <summary>
    /// Throws for a type name missing from the settings.
    /// </summary>
    public float GetProfitCoefficient(string paxType)
    {
        return m_passengerSettings[paxType].profitCoefficient;
    }

    /// <summary>
    /// Throws if the flight was not prepared through AddPreparedEntitiesForFlight.
    /// </summary>
    public void SpawnedPassenger(ulong flightId, Passenger.PassengersEntity entity)
    {
        spawnedPassengerEntities[flightId].Add(entity);
    }

    /// <summary>
    /// Counts every prepared entity of the flight, spawned or not, and throws for a flight that was
    /// not prepared.
    /// </summary>
    public int GetPassengersCount(ulong flightId)
    {
        return passengersEntities[flightId].Count;
    }

    /// <summary>
    /// Returns the entity at the cursor and advances it. An unprepared flight throws
    /// KeyNotFoundException, and calling past the last entity throws from the list indexer.
    /// </summary>
    public Passenger.PassengersEntity GetNextPassengerEntity(ulong flightId)
    {
        int index = spawnedPassengersIndex[flightId];
        var entity = passengersEntities[flightId][index];

        index++;
        spawnedPassengersIndex[flightId] = index;

        return entity;
    }

    /// <summary>
    /// Unlike GetPassengersForFlight, an unknown flight gets a new, unstored list.
    /// </summary>
    public List<Passenger> GetPassengers(ulong flightId)
    {
        if (!m_passengersByFlightData.TryGetValue(flightId, out var list))
        {
            list = new List<Passenger>();
        }

        return list;
    }

    /// <summary>
    /// Registers a prepared flight with its cursor at 0 and an empty spawned list. Dictionary.Add
    /// throws if the flight id is already registered in any of the three maps.
    /// </summary>
    public void AddPreparedEntitiesForFlight(ulong flightId, List<Passenger.PassengersEntity> passengersEntities)
    {
        this.passengersEntities.Add(flightId, passengersEntities);
        this.spawnedPassengersIndex.Add(flightId, 0);
        this.spawnedPassengerEntities.Add(flightId, new List<Passenger.PassengersEntity>());
    }

    /// <summary>
    /// Picks one random passenger type per requested passenger from the types allowed for its
    /// class, shuffles them, gives each passenger a luggage entity, shuffles again and registers
    /// the list for the flight.
    /// </summary>
    public void PreparePassengersFromTypes(ulong flightId,
        Settings.PaxFlightSettings paxFlightSettings,
        Dictionary<Settings.PaxServiceClass, int> passengersByClass,
        int amount,
        string debugName = "")
    {
        var selectedPaxTypes = new List<Settings.PassengerTypeSettings>();

        //list of paxes used for classes that have none of their own
        List<string> paxTypeForEveryClass = new List<string>();

        // The fallback is the first class, in the dictionary's enumeration order, that lists any
        // types. If no class lists a type, no passengers are generated at all.
        foreach (var serviceClass in passengersByClass.Keys)
        {
            List<string> types = paxFlightSettings.paxTypesForClass[serviceClass];
            if (types.Count > 0)
            {
                paxTypeForEveryClass = types;
                break;
            }
        }

        if (paxTypeForEveryClass.Count > 0)
        {
            foreach (var classAmount in passengersByClass)
            {
                var serviceClass = classAmount.Key;
                List<string> types = paxFlightSettings.paxTypesForClass[serviceClass];
                // A class with no types of its own borrows the fallback list and logs a warning
                // naming the flight.
                if (types.Count == 0)
                {
                    types = paxTypeForEveryClass;
                    Debug.LogWarning(
                        $" no passengers prefabs specified for class {serviceClass} for flight {debugName}");
                }

                for (int i = 0; i < classAmount.Value; i++)
                {
                    var typeIndex = m_random.FromRange(0, types.Count - 1);
                    var selectedType = types[typeIndex];

                    selectedPaxTypes.Add(passengerSettings[selectedType]);
                }
            }
        }
        else
        {
            Debug.Log($" no passengers prefabs specified for any class for flight {debugName}");
        }

        m_random.Shuffle(selectedPaxTypes);

        var passengersEntities = new List<Passenger.PassengersEntity>();

        List<TransferableObject> luggageTransferables
            = m_transferableManager.GetTransferableObjects(flightId, TransferableObjectType.Luggage);

        // With check-in enabled, the flight's registered luggage is handed out from the end of its
        // list; otherwise every passenger gets newly made cabin luggage.
        int luggageIndex = Global.featureToggles.HasFlag(Global.FeatureToggle.Checkin)
            ? luggageTransferables.Count
            : 0;

        foreach (var selectedPaxType in selectedPaxTypes)
        {
            TransferableObject.TransferableObjectEntity luggageEntity = null;
            // Example: 3 registered luggage items and 5 passengers give the first three passengers
            // items 2, 1 and 0, and the last two get new cabin luggage.
            if (luggageIndex > 0)
            {
                luggageIndex--;
                luggageEntity = luggageTransferables[luggageIndex].entity;
            }
            else
            {
                // The cabin luggage type is drawn from the passenger type's accepted list and
                // marked NotManagable for this flight.
                luggageEntity = new TransferableObject.TransferableObjectEntity(
                    m_random.ObjectFromList(selectedPaxType.acceptedCabinLuggageTypes),
                    flightId,
                    TransferableObjectType.NotManagable);
            }

            var entity = new Passenger.PassengersEntity(luggageEntity);
            entity.InitWithSettings(selectedPaxType);

            passengersEntities.Add(entity);
        }

        // The second shuffle mixes the luggage-carrying passengers among the rest.
        m_random.Shuffle(passengersEntities);

        AddPreparedEntitiesForFlight(flightId, passengersEntities);
    }

    #region debug

    /// <summary>
    /// Flight id given to the next debug service; it rises by one per created service, and after a
    /// load LoadedDebugService sets it past the highest restored id.
    /// </summary>
    private static ulong m_debugFlightId = 10020;

    /// <summary>
    /// Debug flight id to the services created for it, in creation order; saving and restoring rely
    /// on that order.
    /// </summary>
    public readonly Dictionary<ulong, List<object>> m_debugServices = new Dictionary<ulong, List<object>>();

    public void AddConsoleCommands(
        ConsoleInterpreter interpreter,
        CommandManager commandManager)
    {
        interpreter.AddGroup("Passengers");

        // ps_out needs at least one gate and one ramp. It uses the first gate's facility for
        // loading and a random ramp's passenger facility for unloading, prepares economy
        // passengers of the given type, and builds a linked outbound terminal service and transfer
        // service that share one job description.
        interpreter.AddCommand<int, int, string>(
            "ps_out",
            (amount, interval, passengerType) =>
            {
                CheckPointsManager checkPointsManager = DependencyResolver.Get<CheckPointsManager>();

                List<CheckPoint> gates = checkPointsManager.GetCheckPoints(CheckPoint.Type.Gate);
                if (gates == null || gates.Count == 0)
                {
                    Debug.LogError("can't find gate");
                    return;
                }

                FacilityWithSlots checkInGateFacility = (gates[0] as CheckPointGate).facility;

                var airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();
                var ramps = airfieldBuildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));
                if (ramps == null || ramps.Count == 0)
                {
                    Debug.LogError("can't find any ramp");
                    return;
                }

                AirlinerParking ramp = m_random.ObjectFromList(ramps) as AirlinerParking;
                FacilityWithSlots facility = ramp.GetFacilityForType(CombinedServiceType.Paxes) as FacilityWithSlots;

                var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
                // Facilities are assigned before the services exist, under the same debug flight
                // id the services use.
                facilitiesManager.AssignFacilityToFlight(m_debugFlightId, FacilityRole.Load, checkInGateFacility);
                facilitiesManager.AssignFacilityToFlight(m_debugFlightId, FacilityRole.Unload, facility);

                Settings.PaxServiceClass serviceClass = Settings.PaxServiceClass.Economy;
                var paxFlightSettings = new Settings.PaxFlightSettings(passengerType);
                var passengersAmountInClass = new Dictionary<Settings.PaxServiceClass, int>()
                {
                    [serviceClass] = amount,
                };

                PreparePassengersFromTypes(m_debugFlightId, paxFlightSettings, passengersAmountInClass, amount: amount);

                Settings.PaxTimingSettings timingSettings = Settings.PaxTimingSettings.CreateDebug(interval);

                BlockersManager blockerManager = DependencyResolver.Get<BlockersManager>();

                JobDescription jobDescription = new JobDescription(
                    JobType.CreateJobType(RegularJobs.TransferPassengers),
                    amount,
                    maxExecutorsCount: 2)
                {
                    flightId = m_debugFlightId
                };

                var outbound = new OutboundTerminalService(m_debugFlightId,
                    jobDescription,
                    TimeManager.Now.AddMinutes(timingSettings.startShift),
                    timingSettings,
                    blockerManager);

                var transfer = new TransferService(
                    ServiceType.PaxBoarding,
                    m_debugFlightId,
                    "Debug flight",
                    jobDescription,
                    blockerManager,
                    unloadMap: false,
                    filteringOption: new WorkerFilteringOption(
                        WorkerFilteringOption.Checks.parkingsCheck | WorkerFilteringOption.Checks.isFired
                    )
                    {
                        parkingId1 = checkInGateFacility.parking.id,
                        parkingId2 = (ulong) (facility.parking != null ? facility.parking.id : 0),
                    });

                // The three blockers tie the two services' states together, so each one waits for
                // the other at these states.
                outbound.AddBlockerForState(
                    TerminalServiceData.State.GateReady,
                    transfer.GetStateBlocker(BaseAirlinerService.State.FindExecutors)
                );

                outbound.AddBlockerForState(
                    TerminalServiceData.State.Done,
                    transfer.GetStateBlocker(BaseAirlinerService.State.Done)
                );

                transfer.AddBlockerForState(
                    BaseAirlinerService.State.FindExecutors,
                    outbound.GetStateBlocker(TerminalServiceData.State.GateTimer)
                );

                // Both services are started before being stored, so they run without a real flight
                // behind them.
                transfer.Start();
                outbound.Start();

                var serviceList = m_debugServices.GetOrCreate(m_debugFlightId);
                serviceList.Add(outbound);
                serviceList.Add(transfer);
                Debug.LogFormat("Created service {0}", m_debugFlightId);

                // The id is advanced only on success; the early returns leave it unchanged.
                m_debugFlightId++;
            },
            completionHandlers: new[]
            {
                null,
                null,
                interpreter.ListCompletion(
                    () => passengerSettings.Values.Select(x => x.typeName).ToList()
                )
            },
            help: "ps_out <amount> <stage interval(minutes)> <paxType> : creates outbound service for passengers");

        // ps_in mirrors ps_out with the roles swapped: the gate facility unloads and the ramp's
        // passenger facility loads. The terminal side is an inbound service tied to the chosen
        // ramp, and the transfer service uses unloadMap.
        interpreter.AddCommand<int, int, string>(
            "ps_in",
            (amount, interval, passengerType) =>
            {
                CheckPointsManager checkPointsManager = DependencyResolver.Get<CheckPointsManager>();

                List<CheckPoint> gates = checkPointsManager.GetCheckPoints(CheckPoint.Type.Gate);
                if (gates == null || gates.Count == 0)
                {
                    Debug.LogError("can't find gate");
                    return;
                }

                FacilityWithSlots checkInGateFacility = (gates[0] as CheckPointGate).facility;

                var airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();
                var ramps = airfieldBuildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));
                if (ramps == null || ramps.Count == 0)
                {
                    Debug.LogError("can't find any ramp");
                    return;
                }

                AirlinerParking ramp = m_random.ObjectFromList(ramps) as AirlinerParking;

                var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
                facilitiesManager.AssignFacilityToFlight(m_debugFlightId, FacilityRole.Unload, checkInGateFacility);
                facilitiesManager.AssignFacilityToFlight(m_debugFlightId, FacilityRole.Load,
                    ramp.GetFacilityForType(CombinedServiceType.Paxes));

                Settings.PaxServiceClass serviceClass = Settings.PaxServiceClass.Economy;
                var paxFlightSettings = new Settings.PaxFlightSettings(passengerType);
                var passengersAmountInClass = new Dictionary<Settings.PaxServiceClass, int>()
                {
                    [serviceClass] = amount,
                };

                PreparePassengersFromTypes(m_debugFlightId, paxFlightSettings, passengersAmountInClass, amount: amount);

                var jobDescription = new JobDescription(
                    JobType.CreateJobType(RegularJobs.TransferPassengers),
                    amount,
                    maxExecutorsCount: 2)
                {
                    flightId = m_debugFlightId
                };

                Settings.PaxTimingSettings timingSettings = Settings.PaxTimingSettings.CreateDebug(interval);

                BlockersManager blockerManager = DependencyResolver.Get<BlockersManager>();
                var inbound
                    = new InboundTerminalService(m_debugFlightId, ramp, jobDescription, timingSettings, blockerManager);

                var transfer = new TransferService(
                    ServiceType.PaxBoarding,
                    m_debugFlightId,
                    "Debug flight",
                    jobDescription,
                    blockerManager,
                    unloadMap: true);

                // The transfer is tied to the inbound service's FindCheckPoints and GateReady
                // states, and the inbound service's GateFinish state is tied to the transfer
                // finishing.
                transfer.AddBlockerForState(
                    BaseAirlinerService.State.FindExecutors,
                    inbound.GetStateBlocker(InboundTerminalService.State.FindCheckPoints)
                );

                transfer.AddBlockerForState(
                    BaseAirlinerService.State.Starting,
                    inbound.GetStateBlocker(InboundTerminalService.State.GateReady)
                );

                inbound.AddBlockerForState(
                    InboundTerminalService.State.GateFinish,
                    transfer.GetStateBlocker(BaseAirlinerService.State.Done)
                );

                transfer.Start();
                inbound.Start();

                var serviceList = m_debugServices.GetOrCreate(m_debugFlightId);
                serviceList.Add(inbound);
                serviceList.Add(transfer);

                m_debugFlightId++;
            },
            completionHandlers: new[]
            {
                null,
                null,
                interpreter.ListCompletion(
                    () => passengerSettings.Values.Select(x => x.typeName).ToList()
                )
            },
            help: "pserout <amount> <stage interval(minutes)> <paxType> : creates outbound service for passengers");

        // Cancels only the transfer services of a debug flight, while ps_cancel below also cancels
        // its terminal services. Completion offers the debug flight ids.
        interpreter.AddCommand<ulong>(
            "pt_cancel",
            (flightId) => { CancelDebug(flightId, onlyTransfer: true); },
            help: "ptcancel <flightId>",
            completionHandler: interpreter.ListCompletion(
                () => m_debugServices.Select(x => x.Key.ToString()).ToList()
            ));

        interpreter.AddCommand<ulong>(
            "ps_cancel",
            (flightId) => { CancelDebug(flightId, onlyTransfer: false); },
            help: "pscancel <flightId>",
            completionHandler: interpreter.ListCompletion(
                () => m_debugServices.Select(x => x.Key.ToString()).ToList()
            ));

        // Logs each live passenger of the flight with a two-wide index, its name, its current
        // strategy and its entity id.
        interpreter.AddCommand<ulong>(
            "pax_states",
            (flightId) =>
            {
                var passengers = GetPassengersForFlight(flightId);

                int paxIndex = 0;
                passengers.ForEach(x =>
                {
                    Debug.Log(string.Format("[{0,2}]:{1} {2} entityId {3}", paxIndex++, x.name, x.currentStrategy,
                        x.GetEntityId()));
                });
            },
            help: "pscancel <flightId>",
            completionHandler: interpreter.ListCompletion(
                () => m_debugServices.Select(x => x.Key.ToString()).ToList()));

        interpreter.AddCommand("ps_list",
            () =>
            {
                foreach (var service in m_debugServices)
                {
                    Debug.Log(string.Format("flight {0}", service.Key));
                    service.Value.ForEach(x => { Debug.Log(string.Format("{0}", x)); });
                }
            },
            "print active passenger services");

        // Looks up the debug services by id and checks that an outbound terminal service is among
        // them, logging when either lookup fails.
        interpreter.AddCommand<ulong>("service_graph",
            (serviceId) =>
            {
                if (!m_debugServices.TryGetValue(serviceId, out var services))
                {
                    Debug.Log(string.Format("No debug service found for serviceId: {0}", serviceId));
                    return;
                }

                OutboundTerminalService outboundService
                    = services.FirstOrDefault(o => o is OutboundTerminalService) as OutboundTerminalService;

                if (outboundService == null)
                {
                    Debug.Log(string.Format("No outbound terminal service found for serviceId: {0}", serviceId));
                    return;
                }
            },
            "service_graph <serviceId>");

        // Takes the state flow graph of the last terminal service in the debug list, inbound or
        // outbound, and logs when there is none.
        interpreter.AddCommand<ulong, int>("pax_graph",
            (serviceId, paxId) =>
            {
                if (!m_debugServices.TryGetValue(serviceId, out var services))
                {
                    Debug.Log(string.Format("No debug service found for serviceId: {0}", serviceId));
                    return;
                }

                StateFlowGraph stateFlowGraph = null;

                foreach (object service in services)
                {
                    {
                        if (service is InboundTerminalService inboundService)
                        {
                            stateFlowGraph = inboundService.stateFlowGraph;
                            continue;
                        }

                        if (service is OutboundTerminalService outboundService)
                        {
                            stateFlowGraph = outboundService.stateFlowGraph;
                        }
                    }
                }

                if (stateFlowGraph == null)
                {
                    Debug.Log(string.Format("No terminal service found for serviceId: {0}", serviceId));
                    return;
                }
            },
            help: "pax_graph <serviceId> <paxId>"
        );

        // Finds which flight spawned the given entity id, then takes the state flow graph of that
        // flight's inbound terminal service, or of its outbound one once the inbound one has
        // finished.
        interpreter.AddCommand<ulong>("pax_graph",
            (paxId) =>
            {
                ulong flightId = 0;
                Passenger.PassengersEntity passenger = null;
                foreach (var pair in spawnedPassengerEntities)
                {
                    foreach (var candidate in pair.Value)
                    {
                        if (candidate.id == paxId)
                        {
                            passenger = candidate;
                            flightId = pair.Key;
                            break;
                        }
                    }

                    if (passenger != null)
                    {
                        break;
                    }
                }

                if (passenger == null)
                {
                    Debug.Log(string.Format("No pax for paxId: {0} found", paxId));
                    return;
                }

                var flightDispatch = DependencyResolver.Get<FlightDispatcherManager>()
                    .GetByFlightDataId(flightId);

                object terminalService =
                    flightDispatch.m_terminalInboundService;
                if (flightDispatch.m_terminalInboundService.finished)
                {
                    terminalService =
                        flightDispatch.m_terminalOutboundService;
                }

                StateFlowGraph stateFlowGraph = null;
                if (terminalService is InboundTerminalService inboundService)
                {
                    stateFlowGraph = inboundService.stateFlowGraph;
                }
                else if (terminalService is OutboundTerminalService outboundService)
                {
                    stateFlowGraph = outboundService.stateFlowGraph;
                }

                if (stateFlowGraph == null)
                {
                    Debug.Log(string.Format("No terminal service found for flightId: {0}", flightId));
                    return;
                }
            },
            "pax_graph <paxId>"
        );

        interpreter.AddCommand("ps_panel", () => { UIController.ShowDebugPanel(this); }, "opens debug panel");
    }

    /// <summary>
    /// Rebuilds each saved debug service from its entity by the type name stored with it. Names
    /// other than the three handled here are skipped.
    /// </summary>
    private void LoadDebugService(object data)
    {
        m_debugServices.Clear();

        BlockersManager blockerManager = DependencyResolver.Get<BlockersManager>();

        // Expects the shape that SaveDebugService writes: flight id to a list of (service type
        // name, saved entity) pairs.
        var savedServices = data as Dictionary<ulong, List<(string, GlobalEntity)>>;
        foreach (var pair in savedServices)
        {
            var list = m_debugServices.GetOrCreate(pair.Key);
            foreach (var value in pair.Value)
            {
                switch (value.Item1)
                {
                    case "TransferService":
                        list.Add(
                            new TransferService(value.Item2, blockerManager)
                        );
                        break;

                    case "OutboundTerminalService":
                        list.Add(
                            new OutboundTerminalService(value.Item2, blockerManager)
                        );
                        break;

                    case "InboundTerminalService":
                        list.Add(
                            new InboundTerminalService(value.Item2, blockerManager)
                        );
                        break;
                }
            }
        }
    }

    private void LoadedDebugService(object data)
    {
        // Continues numbering after the highest restored debug flight id, or starts again at the
        // initial value when there are none.
        var maxFlightId = (m_debugServices.Count > 0
            ? m_debugServices.Max(s => s.Key) + 1
            : 10020);

        m_debugFlightId = maxFlightId;

        var services = data as Dictionary<ulong, List<(string, GlobalEntity)>>;
        foreach (var pair in m_debugServices)
        {
            // Pairs saved states with rebuilt services by position, so this relies on
            // LoadDebugService keeping the saved order.
            if (services.TryGetValue(pair.Key, out var savedStates))
            {
                int index = 0;

                foreach (var service in pair.Value)
                {
                    {
                        // Services are told apart by the state enum of their blocker base type,
                        // and each gets the saved entity at its own index.
                        if (service is StatesWithBlockers<TerminalServiceData.State> terminal)
                        {
                            terminal.Loaded(savedStates[index].Item2);
                        }
                        else if (service is StatesWithBlockers<InboundTerminalService.State> inbound)
                        {
                            inbound.Loaded(savedStates[index].Item2);
                        }
                        else if (service is StatesWithBlockers<TransferService.TState> transfer)
                        {
                            transfer.Loaded(savedStates[index].Item2);
                        }
                    }

                    index++;
                }
            }
        }
    }

    /// <summary>
    /// Stores each service's savable name next to its saved entity; the names written here are the
    /// cases LoadDebugService switches on.
    /// </summary>
    private object SaveDebugService()
    {
        var data = new Dictionary<ulong, List<(string, GlobalEntity)>>();
        foreach (var pair in m_debugServices)
        {
            var list = data.GetOrCreate(pair.Key);
            foreach (var service in pair.Value)
            {
                ISavable savable = service as ISavable;
                list.Add((savable.savableName, savable.Save()));
            }
        }

        return data;
    }

    /// <summary>
    /// Runs two passes so that every chosen service is prepared before any of them is cancelled.
    /// Terminal services typed on TerminalServiceData.State are included only when onlyTransfer is
    /// false, and the services stay listed in m_debugServices.
    /// </summary>
    void CancelDebug(ulong flightId, bool onlyTransfer)
    {
        if (m_debugServices.TryGetValue(flightId, out var services))
        {
            foreach (var service in services)
            {
                {
                    if (!onlyTransfer)
                    {
                        if (service is StatesWithBlockers<TerminalServiceData.State> terminal)
                        {
                            terminal.PrepareToCancel();
                            continue;
                        }
                    }

                    if (service is StatesWithBlockers<TransferService.TState> transfer)
                    {
                        transfer.PrepareToCancel();
                    }
                }
            }

            foreach (var service in services)
            {
                {
                    if (!onlyTransfer)
                    {
                        if (service is StatesWithBlockers<TerminalServiceData.State> terminal)
                        {
                            terminal.Cancel();
                            continue;
                        }
                    }

                    if (service is StatesWithBlockers<TransferService.TState> transfer)
                    {
                        transfer.Cancel();
                    }
                }
            }
        }
    }

    #endregion
}
