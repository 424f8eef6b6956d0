/*
 * Spawns passengers with luggage at this checkpoint, choosing a passenger type from a settings
 * dictionary loaded by config name and an exit strategy by numeric id. Awake resolves the managers
 * and random source and fixes the config name, SetupAsNew or SetupFromSave then loads the age and
 * type settings, and Start marks the emitter as able to work. Each spawn registers a luggage
 * object with the transferable objects manager, builds a passenger entity tied to it, and hands
 * that entity to the passengers manager. The nested entity carries exits, deadlines, strategy id
 * and emitter id across saves; PrepareToSave writes it and SetupFromSave reads it back.
 */
using System;
using System.Collections.Generic;
using Settings;
using UnityEngine;
using DrateLix;
using DrateLix.Core;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using Object = UnityEngine.Object;
using Random = DrateLix.Core.Random;
using DrateLix.Attributes;

public class PassengerEmitter : CheckPoint
{
    /// <summary>
    /// Save record for the emitter. ApplyTo and CopyFrom mirror each other field by field, so a
    /// field added to one must be added to the other or it is lost on a save and load round trip.
    /// </summary>
    [Serializable]
    public class PassengerEmitterEntity : CheckPoint.CheckPointEntity
    {
        public ulong exit1;
        public ulong exit2;
        /// <summary>
        /// firstDeadline maps to the check-in deadline and secondDeadline to the gate deadline,
        /// both in minutes as used by RandomEntity; number holds the emitter id.
        /// </summary>
        public int firstDeadline;
        public int secondDeadline;
        public int currentStrategyId;
        public int number;

        public PassengerEmitterEntity(string settingsId) : base(settingsId)
        {

        }

        public void ApplyTo(PassengerEmitter emitter)
        {
            emitter.m_exit1 = exit1;
            emitter.m_exit2 = exit2;

            emitter.m_checkinDeadLine = firstDeadline;
            emitter.m_gateDeadLine = secondDeadline;
            emitter.m_currentStrategyId = currentStrategyId;
            emitter.m_id = number;
        }

        public void CopyFrom(PassengerEmitter emitter)
        {
            exit1 = emitter.m_exit1;
            exit2 = emitter.m_exit2;
            firstDeadline = emitter.m_checkinDeadLine;
            secondDeadline = emitter.m_gateDeadLine;
            currentStrategyId = emitter.m_currentStrategyId;
            number = emitter.m_id;
        }
    }

    static PassengerEmitter()
    {
    }

    /// <summary>
    /// Maps a passenger type name to its settings; CreateSettings and RereadConfig replace the
    /// whole dictionary, so lookups see only the last loaded config.
    /// </summary>
    private Dictionary<string, PassengerTypeSettings> m_passengerSettings = new Dictionary<string, PassengerTypeSettings>();

    [SerializeField]
    private string m_paxConfigsName;

    /// <summary>
    /// Returns a new list of type names on each call, so callers may change it without touching the
    /// dictionary; null when the dictionary is null.
    /// </summary>
    public List<string> PaxTypes
    {
        get
        {
            if (m_passengerSettings == null)
            {
                return null;
            }

            return new List<string>(m_passengerSettings.Keys);
        }
    }

    [SerializeField]
    private ulong m_exit1;

    [SerializeField]
    private ulong m_exit2;

    [SerializeField]
    private int m_checkinDeadLine;

    [SerializeField]
    private int m_gateDeadLine;

    /// <summary>
    /// Spawns one passenger of the named type with the current strategy id. A null, empty or
    /// unknown name logs that name and every known type name, then returns without spawning.
    /// </summary>
    public void GenerateType(string type)
    {
        if (!CanWork)
        {
            Debug.LogError("Didn't start : can't work");
        }

        PassengerTypeSettings settings;
        if (string.IsNullOrEmpty(type) || !m_passengerSettings.TryGetValue(type, out settings))
        {
            Debug.LogError("no such type " + type + " in pax types");

            foreach (var iType in m_passengerSettings.Keys)
            {
                Debug.LogError("existing type " + iType + " in pax types");
            }

            return;
        }

        Create(settings, m_currentStrategyId);
    }

    /// <summary>
    /// Draws a type name from PaxTypes through the shared random source and passes it to
    /// GenerateType, so a bad result follows that method's logging path.
    /// </summary>
    public void GenerateRandom()
    {
        string type = m_random.ObjectFromList(PaxTypes);

        GenerateType(type);
    }

    /// <summary>
    /// Reloads the type settings under the current config name; the age settings stay as loaded at
    /// setup.
    /// </summary>
    public void RereadConfig()
    {
        m_passengerSettings = CreateSettings(m_paxConfigsName);
    }

    private Random m_random;

    [ShowOnly]
    public List<string> strategyNames = new List<string>() { "Shop And Exit", "ProximityWaiting" };

    /// <summary>
    /// True only once Start has run.
    /// </summary>
    public bool CanWork
    {
        get
        {
            return m_started;
        }
    }

    private bool m_started;

    [SerializeField]
    private PrefabsList m_passengersPrefabs;

    private AgeRelatedSettings m_ageSettings;

    /// <summary>
    /// Shared by all emitters; each new emitter takes its current value as its id and increments
    /// it.
    /// </summary>
    private static int m_emitterCounter;

    private int m_id;

    public int GetUniqueId()
    {
        return m_id;
    }

    private int m_currentStrategyId;

    public int currentStrategyId
    {
        get
        {
            return m_currentStrategyId;
        }
        set
        {
            m_currentStrategyId = value;
        }
    }

    /// <summary>
    /// Spawns amount passengers of the named type, one at a time; zero spawns none, while a
    /// negative amount or unknown type logs an error and spawns none.
    /// </summary>
    public void Create(string type, int amount)
    {
        if (amount < 0)
        {
            Debug.LogError("amount should be positive");
            return;
        }

        PassengerTypeSettings settings;
        if (m_passengerSettings.TryGetValue(type, out settings))
        {
            for (int i = amount; i > 0; --i)
            {
                Create(settings, m_currentStrategyId);
            }
        }
        else
        {
            Debug.LogError("no such type");
        }
    }

    TransferableObjectsManager transferableObjectsManager;

    PassengersManager m_passengerManager;

    /// <summary>
    /// Entity record held by the base checkpoint, fetched typed for save and load.
    /// </summary>
    private PassengerEmitterEntity entity
    {
        get
        {
            return GetEntity<PassengerEmitterEntity>();
        }
    }

    /// <summary>
    /// Runs before setup: resolves the managers and random source and overwrites any serialized
    /// config name with the one from SettingsProvider, so later settings loads use that name.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        m_type = CheckPoint.Type.Emitter;
        m_passengerManager = DependencyResolver.Get<PassengersManager>(true);
        transferableObjectsManager = DependencyResolver.Get<TransferableObjectsManager>(true);
        m_paxConfigsName = SettingsProvider.PaxTypesConfig;
        m_random = DependencyResolver.Get<Random>(true);
    }

    protected override void Start()
    {
        base.Start();

        m_started = true;
    }

    /// <summary>
    /// For a fresh emitter the id comes from the shared counter, e.g. a counter of 3 gives id 3 and
    /// leaves 4; age and type settings are then loaded.
    /// </summary>
    protected override void SetupAsNew()
    {
        base.SetupAsNew();

        m_id = m_emitterCounter++;

        m_ageSettings = AgeRelatedSettings.CreateFromDict(SettingsProvider.Get<List<object>>(SettingsProvider.PaxSpeedConfig));

        m_passengerSettings = CreateSettings(m_paxConfigsName);
    }

    protected override void SetupFromSave()
    {
        base.SetupFromSave();
        // Restores exits, deadlines, strategy id and id first, because the counter adjustment
        // below reads the restored id.
        entity.ApplyTo(this);
        // Raises the shared counter past the restored id so later new emitters keep
        // counting from the saved ones.
        m_emitterCounter = Math.Max(m_emitterCounter, m_id + 1);
        m_ageSettings = AgeRelatedSettings.CreateFromDict(SettingsProvider.Get<List<object>>(SettingsProvider.PaxSpeedConfig));
        m_passengerSettings = CreateSettings(m_paxConfigsName);
    }

    /// <summary>
    /// Copies the live fields into the entity after the base class has prepared it.
    /// </summary>
    public override void PrepareToSave()
    {
        base.PrepareToSave();
        entity.CopyFrom(this);
    }

    private Dictionary<string, PassengerTypeSettings> CreateSettings(string configName)
    {
        return SettingsProvider.Get<Dictionary<string, PassengerTypeSettings>>(configName);
    }

    /// <summary>
    /// Strategy id 0 gives shop-and-exit; any other id gives proximity waiting with both exits and
    /// deadlines computed as now plus the stored minutes, e.g. a check-in deadline of 30 lands 30
    /// minutes after spawn. Type settings are applied after the strategy is attached.
    /// </summary>
    private Passenger.PassengersEntity RandomEntity(PassengerTypeSettings settings, TransferableObject.TransferableObjectEntity luggageEntity = null, int strategyId = 0)
    {
        Passenger.PassengersEntity result = new Passenger.PassengersEntity(luggageEntity);
        switch (strategyId)
        {
            case 0:
                result.strategy = Passenger.ShopAndExitStrategy.Create(result);
                break;

            default:
                result.strategy = Passenger.ProximityWaitingExitStrategy.Create(result, m_exit1, m_exit2,
                      DrateLix.Time.TimeManager.Now.AddMinutes(m_checkinDeadLine),
                      DrateLix.Time.TimeManager.Now.AddMinutes(m_gateDeadLine));
                break;
        }
        result.InitWithSettings(settings);
        return result;
    }

    /// <summary>
    /// The luggage type is drawn from the type's accepted luggage types and registered before the
    /// passenger is built. The drawn age only sets speed. Returns null without creating a passenger
    /// when no prefab is drawn.
    /// </summary>
    private Passenger Create(PassengerTypeSettings settings, int strategyId)
    {
        var luggageEntity = new TransferableObject.TransferableObjectEntity(m_random.ObjectFromList(settings.acceptedLuggageTypes), 0, TransferableObjectType.Luggage);

        transferableObjectsManager.CreateAndRegister(luggageEntity);

        var pax = RandomEntity(settings, luggageEntity, strategyId);

        int age = m_ageSettings.GetAge(m_random);

        GameObject prefab = m_random.ObjectFromList(m_passengersPrefabs.items);

        if (prefab != null)
        {
            pax.prefabName = prefab.name;
            // The passenger starts at the emitter's local position and walks at the speed the age
            // settings give for the drawn age.
            pax.localPosition = transform.localPosition;
            pax.speed = m_ageSettings.GetSpeed(age);

            return CreateObject(pax);

        }
        return null;
    }

    private Passenger CreateObject(Passenger.PassengersEntity entity)
    {
        return m_passengerManager.CreateAndRegister(entity);
    }

}
