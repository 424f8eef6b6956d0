/*
 * Loads per-facility load-actor timing tables, boost definitions and per-job base speeds from
 * settings files, and tracks which boosts are active at runtime. The Manager constructor groups
 * SettingsConfig rows by category and id into LevelSettings tables, and it keeps maps of
 * BaseSpeedConfig and BoostConfig. NewGame or LoadGame must then build the runtime BaseSpeed map,
 * and PrepareToLoadGame empties it before a load. UnlockBoost sends a boost id either to a job's
 * BaseSpeed or into the active actor boost map, which it then pushes onto the matching facilities.
 * As a finance service provider, the Manager bills active facility boosts by their hourly price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static FinanceManager;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using ExtensionMethods;
using Settings;
using UnityEngine;

public class LoadActor
{
    /// <summary>
    /// Value-type bundle of take and give timings, capacities and boost factors. Equality compares
    /// all fifteen fields, so two Settings are equal only when every field matches, with the float
    /// fields compared by Equals.
    /// </summary>
    [Serializable]
    public struct Settings : IEquatable<Settings>
    {
        public static bool operator ==(Settings c1, Settings c2)
        {
            return c1.Equals(c2);
        }
        public static bool operator !=(Settings c1, Settings c2)
        {
            return !c1.Equals(c2);
        }

        #region colored auto equal

        public bool Equals(Settings other)
        {
            return holdingCapacity == other.holdingCapacity && takeDelay.Equals(other.takeDelay) && takeInterval.Equals(other.takeInterval) && takeDuration.Equals(other.takeDuration) && takeCapacity.Equals(other.takeCapacity) && giveDelay.Equals(other.giveDelay) && giveInterval.Equals(other.giveInterval) && giveDuration.Equals(other.giveDuration) && giveCapacity.Equals(other.giveCapacity) && takeDelayBoost.Equals(other.takeDelayBoost) && takeIntervalBoost.Equals(other.takeIntervalBoost) && giveDelayBoost.Equals(other.giveDelayBoost) && giveIntervalBoost.Equals(other.giveIntervalBoost) && takeToGiveDuration.Equals(other.takeToGiveDuration) && giveToTakeDuration.Equals(other.giveToTakeDuration);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is Settings && Equals((Settings) obj);
        }

        /// <summary>
        /// Combines the fields in declaration order with the multiply-by-397-then-XOR pattern. It
        /// runs inside unchecked so the int product wraps instead of throwing, and it uses the same
        /// fields as Equals, so equal values give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = holdingCapacity;
                hashCode = (hashCode * 397) ^ takeDelay.GetHashCode();
                hashCode = (hashCode * 397) ^ takeInterval.GetHashCode();
                hashCode = (hashCode * 397) ^ takeDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ takeCapacity.GetHashCode();
                hashCode = (hashCode * 397) ^ giveDelay.GetHashCode();
                hashCode = (hashCode * 397) ^ giveInterval.GetHashCode();
                hashCode = (hashCode * 397) ^ giveDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ giveCapacity.GetHashCode();
                hashCode = (hashCode * 397) ^ takeDelayBoost.GetHashCode();
                hashCode = (hashCode * 397) ^ takeIntervalBoost.GetHashCode();
                hashCode = (hashCode * 397) ^ giveDelayBoost.GetHashCode();
                hashCode = (hashCode * 397) ^ giveIntervalBoost.GetHashCode();
                hashCode = (hashCode * 397) ^ takeToGiveDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ giveToTakeDuration.GetHashCode();
                return hashCode;
            }
        }

        #endregion

        public int holdingCapacity;
        public float takeDelay;
        public float takeInterval;
        public float takeDuration;
        public float takeCapacity;
        public float giveDelay;
        public float giveInterval;
        public float giveDuration;
        public float giveCapacity;
        public float takeDelayBoost;
        public float takeIntervalBoost;
        public float giveDelayBoost;
        public float giveIntervalBoost;
        public float takeToGiveDuration;
        public float giveToTakeDuration;

        /// <summary>
        /// All-zero baseline that LevelSettings.GetLevel returns when a facility or level has no
        /// entry.
        /// </summary>
        public static Settings DefaultValue = new Settings {
            holdingCapacity = 0,
            takeDelay = 0f,
            takeInterval = 0f,
            takeDuration = 0f,
            takeCapacity = 0f,
            giveDelay = 0f,
            giveInterval = 0f,
            giveDuration = 0f,
            giveCapacity = 0f,
            takeDelayBoost = 0f,
            takeIntervalBoost = 0f,
            giveDelayBoost = 0f,
            giveIntervalBoost = 0f,
            takeToGiveDuration = 0f,
            giveToTakeDuration = 0f,
        };
    }

    

    /// <summary>
    /// One row of the load-actor settings file. It holds a settings id within a category, a
    /// facility index and level, the upgrade price, and the timings for that level.
    /// </summary>
    public class SettingsConfig: global::Settings.ISettings
    {
        public string id;
        public string category;
        public int internalIndex;
        public int level;
        public int price;
        public Settings settings;
        
        public string keyName { get { return "SettingsId"; } }
        /// <summary>
        /// Only the take and give delay and interval are read from the row, and each defaults to 1
        /// when absent. holdingCapacity, the durations, the capacities and the transition durations
        /// stay 0, and the boost fields are zeroed, so plain level settings carry no boost until
        /// BoostSettings applies one.
        /// </summary>
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            this.id = SettingsHelper.GetString(dict, "SettingsId", string.Empty);
            this.category = SettingsHelper.GetString(dict, "Category", string.Empty);
            this.internalIndex = SettingsHelper.GetInt(dict, "InternalIndex", 0);
            this.level = SettingsHelper.GetInt(dict, "Level", 0);
            this.price = SettingsHelper.GetInt(dict, "Price", 0);
            var loadSettings = new Settings() {
                takeDelay = SettingsHelper.GetFloat(dict, "TakeDelay", 1f),
                takeInterval = SettingsHelper.GetFloat(dict, "TakeInterval", 1f),
                takeDelayBoost = 0,
                takeIntervalBoost = 0,
                giveDelay = SettingsHelper.GetFloat(dict, "GiveDelay", 1f),
                giveInterval = SettingsHelper.GetFloat(dict, "GiveInterval", 1f),
                giveDelayBoost = 0,
                giveIntervalBoost = 0,
            };

            this.settings = loadSettings;
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    public enum BoostCatergory
    {
        Invalid,
        JobSpeed,
        Actor,
    }
    /// <summary>
    /// A purchasable boost with an activation price plus an hourly price. Target names a job type
    /// for JobSpeed boosts, or a "building:index" pair for Actor boosts.
    /// </summary>
    public class BoostConfig: global::Settings.ISettings
    {
        public string id;
        public string targetId;
        public BoostCatergory category;
        public float priceActivate;
        public float pricePerHour;

        public Settings settings;
        
        public string keyName { get { return "BoostId"; } }
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            this.id = SettingsHelper.GetString(dict, "BoostId", string.Empty);
            this.targetId = SettingsHelper.GetString(dict, "Target", string.Empty);
            // When Category is missing or is not an enum name, Enum.TryParse leaves the field at
            // its default, Invalid, which UnlockBoost logs as an error.
            Enum.TryParse(SettingsHelper.GetString(dict, "Category", "Invalid"), out this.category);
            // Only the four boost factors are set and every other Settings field is 0, because
            // Manager.BoostSettings copies just these four onto a facility's own settings.
            this.settings = new Settings() {
                takeDelayBoost = SettingsHelper.GetFloat(dict, "TakeDelayBoost", 0),
                takeIntervalBoost = SettingsHelper.GetFloat(dict, "TakeIntervalBoost", 0),
                giveDelayBoost = SettingsHelper.GetFloat(dict, "GiveDelayBoost", 0),
                giveIntervalBoost = SettingsHelper.GetFloat(dict, "GiveIntervalBoost", 0),
            };
            this.priceActivate = SettingsHelper.GetFloat(dict, "PriceActivate", 0);
            this.pricePerHour = SettingsHelper.GetFloat(dict, "PricePerHour", 0);

        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    /// <summary>
    /// Two-level lookup from facility index to level, giving the pair of that level's Settings and
    /// its price.
    /// </summary>
    public class LevelSettings
    {
        private Dictionary<int, Dictionary<int, ValueTuple<Settings, int>>> m_levels =
            new Dictionary<int, Dictionary<int, ValueTuple<Settings, int>>>();

        public bool HasLevel(int facilityNumber, int level)
        {
            if(!m_levels.TryGetValue(facilityNumber, out var levelForFacility))
                return false;
            return levelForFacility.ContainsKey(level);
        }
        /// <summary>
        /// Returns the stored pair, or DefaultValue with price -1 when either the facility index or
        /// the level is missing, so callers can spot a missing level by the negative price.
        /// </summary>
        public ValueTuple<Settings, int> GetLevel(int facilityNumber, int level)
        {
            if(m_levels.TryGetValue(facilityNumber, out var levelForFacility))
                if (levelForFacility.TryGetValue(level, out var levelSettings))
                    return levelSettings;
            
            return new ValueTuple<Settings, int>(Settings.DefaultValue, -1);
        }

        /// <summary>
        /// The row's internalIndex picks the facility map and its level is the key inside it.
        /// Dictionary.Add throws if the same index and level appear twice for one settings id.
        /// </summary>
        public void AddItem(SettingsConfig settings)
        {
            m_levels.GetOrCreate(settings.internalIndex).Add(settings.level, new ValueTuple<Settings, int>(settings.settings, settings.price));
        }
    }

    /// <summary>
    /// One row of the base speed file: a job type's default delay and interval, plus the display
    /// names for its unit.
    /// </summary>
    public class BaseSpeedConfig : global::Settings.ISettings
    {
        public JobType jobType;
        public float delay;
        public float interval;
        public string unitName;
        public string unitShortName;

        public string keyName { get { return "JobTypeName"; } }
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            var jobTypeName = SettingsHelper.GetString(dict, "JobTypeName", "NoJob");
            this.jobType = JobType.CreateJobType(jobTypeName);
            this.unitName = SettingsHelper.GetString(dict, "UnitName", "Unit");
            this.unitShortName = SettingsHelper.GetString(dict, "UnitShortName", "U");
            this.delay = SettingsHelper.GetFloat(dict, "Delay", 0);
            this.interval = SettingsHelper.GetFloat(dict, "Interval", 0);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    /// <summary>
    /// Runtime speed of one job type. It is stored in the save, so boost values written by SetBoost
    /// or BoostJobSpeed persist across loads.
    /// </summary>
    [Serializable]
    public class BaseSpeed
    {
        public float delay;
        public float interval;

        public float delayBoost;
        public float intervalBoost;

        public JobType jobType;

        public BaseSpeed(BaseSpeedConfig settings)
        {
            this.delay = settings.delay;
            this.interval = settings.interval;
            this.jobType = settings.jobType;

            delayBoost = 0;
            intervalBoost = 0;
        }

        /// <summary>
        /// Job speed boosts use the give delay and give interval boosts; the take boosts are not
        /// read here.
        /// </summary>
        public void SetBoost(BoostConfig boost)
        {
            delayBoost = boost.settings.giveDelayBoost;
            intervalBoost = boost.settings.giveIntervalBoost;
        }
    }

    public class Manager: ISaveData, FinanceManager.IServiceProvider
    {
        /// <summary>
        /// Category, then settings id, then the LevelSettings that holds every level of that id.
        /// </summary>
        private Dictionary<string, Dictionary<string, LevelSettings>> m_settingsByCategory = new Dictionary<string, Dictionary<string, LevelSettings>>();
        /// <summary>
        /// Read-only config keyed by the dictionary key from the file, not by the row's own
        /// JobTypeName field.
        /// </summary>
        private Dictionary<JobType, BaseSpeedConfig> m_baseSpeedSettings = new Dictionary<JobType, BaseSpeedConfig>();
        /// <summary>
        /// Runtime speeds per job type. The map is empty until NewGame or LoadGame fills it, and it
        /// is saved under BaseSpeeds.
        /// </summary>
        private Dictionary<JobType, BaseSpeed> m_baseSpeed = new Dictionary<JobType, BaseSpeed>();
        /// <summary>
        /// Active Actor boosts keyed by (building id, facility internal index) and mapped to a
        /// boost id; saved under ActorBoosts.
        /// </summary>
        private Dictionary<ValueTuple<string, int>, string> m_activeActorBoosts = new Dictionary<ValueTuple<string, int>, string>();
        public Dictionary<string, BoostConfig> m_boostSettings = new Dictionary<string, BoostConfig>();

        /// <summary>
        /// Each config file is read once here. A repeated job type key makes Dictionary.Add throw,
        /// while settings rows with the same category and id share one LevelSettings.
        /// </summary>
        public Manager(string settingsPath, string baseSpeedPath) 
        {
            foreach (var kvp in SettingsProvider.Get<Dictionary<string, BaseSpeedConfig>>(baseSpeedPath))
            {
                m_baseSpeedSettings.Add(JobType.CreateJobType(kvp.Key), kvp.Value);
            }
            foreach (var s in SettingsProvider.Get<List<SettingsConfig>>(settingsPath))
            {
                m_settingsByCategory.GetOrCreate(s.category).GetOrCreate(s.id).AddItem(s);
            }

            m_boostSettings = SettingsProvider.Get<Dictionary<string, BoostConfig>>(SettingsProvider.LoadBoosts);
        }

        public string GetUnitShortStringForJob(JobType jobType)
        {
            // The indexer throws KeyNotFoundException for a job type absent from the base speed
            // file.
            return m_baseSpeedSettings[jobType].unitShortName;
        }

        /// <summary>
        /// Returns null when the category is unknown, which is logged as an error. It also returns
        /// null when the settings name is unknown within the category, which is logged only as a
        /// warning.
        /// </summary>
        public LevelSettings GetLevelsFor(string category, string loadSettingsName)
        {
            if (!m_settingsByCategory.TryGetValue(category, out var settingsByName))
            {
                Debug.LogError($"Failed to find settings for category {category}");
                return null;
            }

            if (!settingsByName.TryGetValue(loadSettingsName, out var levelSettings))
            {
                Debug.LogWarning("no load actor settings for facility " + loadSettingsName);
            }

            return levelSettings;
        }

        /// <summary>
        /// Null before NewGame or LoadGame has run, or for a job type with no base speed entry.
        /// </summary>
        public BaseSpeed GetSpeedForJob(JobType jobType)
        {
            if(m_baseSpeed.TryGetValue(jobType, out var baseSpeed))
                return baseSpeed;
            return null;
        }

        /// <summary>
        /// Returns true when the boost was handled; an Invalid category is logged but still counts
        /// as handled. It returns false only for an unknown boost id, a JobSpeed target that is not
        /// a job type, or an enum value not listed in the switch.
        /// </summary>
        public bool UnlockBoost(string info)
        {
            if (m_boostSettings.TryGetValue(info, out var boostConfig))
            {
                switch (boostConfig.category)
                {
                    case BoostCatergory.JobSpeed:
                        return BoostJobSpeed(boostConfig);
                    case BoostCatergory.Actor:
                        UnlockBoostLoadActor(boostConfig);
                        return true;
                    case BoostCatergory.Invalid:
                        Debug.LogError($"Invalid category in boost: {info}");
                        return true;

                    default:
                        return false;
                }
            }
            Debug.LogError($"there is no boost settings with a name {info}");
            return false;
        }

        /// <summary>
        /// Looks up the active boost id by (settingsId, internalIndex) and resolves it to its
        /// config. Yields null when no boost is active there, or when the stored id has no config.
        /// </summary>
        public BoostConfig GetActorBoostFor(string settingsId, int internalIndex)
        {
            BoostConfig boostConfig = null;
            if (m_activeActorBoosts.TryGetValue(new ValueTuple<string, int>(settingsId, internalIndex), out var boostId))
            {
                if (!m_boostSettings.TryGetValue(boostId, out boostConfig))
                {
                    Debug.LogError($"no boost with the name {boostId} for {settingsId}");
                }
            }

            return boostConfig;
        }

        /// <summary>
        /// Expects targetId in the form "building:index". The index must parse as an int for the
        /// boost to be recorded, but the building part drives the facility refresh either way.
        /// </summary>
        private void UnlockBoostLoadActor(BoostConfig boostConfig)
        {
            var targetSplited = boostConfig.targetId.Split(':');
            var buildingName = targetSplited[0];
            if (int.TryParse(targetSplited[1], out var num))
            {
                m_activeActorBoosts[new ValueTuple<string, int>(buildingName, num)] = boostConfig.id;
            }

            // Both managers add this building's facilities into one list. Each facility then
            // re-reads the boost for its own internal number, so a facility whose number differs
            // from the target keeps whatever boost is recorded for it, or gets null.
            var airfieldFacilitiesToUpdate = new List<ValueTuple<FacilityWithSlots, int>>();
            DependencyResolver.Get<AirfieldBuildingsManager>(true).FetchFacilitiesForBuildingsWithId(airfieldFacilitiesToUpdate, buildingName);
            DependencyResolver.Get<CheckPointsManager>(true).FetchFacilitiesForBuildingsWithId(airfieldFacilitiesToUpdate, buildingName);
            for (var i = 0; i < airfieldFacilitiesToUpdate.Count; i++)
            {
                var entity = airfieldFacilitiesToUpdate[i].Item1;
                var internalNumber = airfieldFacilitiesToUpdate[i].Item2;
                entity.currentBoost = GetActorBoostFor(buildingName, internalNumber);
                // Only facilities whose boost is on get the new values at once; the others keep
                // currentBoost for when their boost is switched on.
                if (entity.entity.boostIsOn)
                {
                    AirfieldFacilitiesBuilding<FacilityWithSlots>.SetBoostForFacility(entity, this);
                }
            }
        }

        /// <summary>
        /// Returns true once the target names a job type, even if no BaseSpeed exists for it yet,
        /// in which case nothing changes.
        /// </summary>
        private bool BoostJobSpeed(BoostConfig boostConfig)
        {
            var jobType = JobType.CreateJobType(boostConfig.targetId);
            if (jobType == null) return false;
            if (m_baseSpeed.TryGetValue(jobType, out var setting))
            {
                setting.delayBoost = boostConfig.settings.giveDelayBoost;
                setting.intervalBoost = boostConfig.settings.giveIntervalBoost;
            }

            return true;
        }

        #region ServiceProvider

        public string ProviderName => "Load Actor Manager";
        /// <summary>
        /// Same time unit as the period given to CalculateBoost, which treats 3600 of it as one
        /// hour.
        /// </summary>
        public float WithdrawalPeriod => 3600f;
        public float BillingPeriod => 600f;
        public IEnumerable<FinanceManager.ExpenceCategory> expenceCategories
        {
            get
            {
                yield return ExpenceCategory.Boosts;
            }
        }
        public IEnumerable<FinanceManager.IncomeCategory> incomeCategories => null;
        public bool withdrawAtNightTime => false;
        /// <summary>
        /// Only the Boosts category has a cost; any other category returns 0.
        /// </summary>
        public float GetCostOfProvidedServices(FinanceManager.ExpenceCategory expenceCategory, float period)
        {
            if(expenceCategory == ExpenceCategory.Boosts)
                return CalculateBoost(period);
            return 0f;
        }

        /// <summary>
        /// Sums pricePerHour over every facility from both managers whose boost is on and set, then
        /// scales the sum by the period in hours. Example: two boosted facilities at 12 per hour
        /// with a period of 600 give (600 / 3600) * 24 = 4.
        /// </summary>
        private float CalculateBoost(float period)
        {
            var facilities = new List<ValueTuple<FacilityWithSlots, int>>();
            DependencyResolver.Get<AirfieldBuildingsManager>(true).FetchFacilities(facilities);
            DependencyResolver.Get<CheckPointsManager>(true).FetchFacilities(facilities);
            var cost = 0f;
            foreach (var entity in facilities)
            {
                var facilitiesEntity = entity.Item1;
                if(facilitiesEntity.entity.boostIsOn && facilitiesEntity.currentBoost != null)
                {
                    cost += facilitiesEntity.currentBoost.pricePerHour;
                }
            }

            return (period / 3600f) * cost;
        }
        #endregion

        #region SaveData

        public void Loaded(SaveData saveData)
        {
        }

        /// <summary>
        /// Must run after PrepareToLoadGame, because the fallback branch uses Dictionary.Add, which
        /// throws on keys left over from a previous game.
        /// </summary>
        public void LoadGame(SaveData saveData)
        {
            // A saved list replaces the map outright, so only job types present in the save get
            // entries. Without saved speeds, fresh BaseSpeeds with zero boosts are built from the
            // config.
            if (saveData.pile.TryGetValue("BaseSpeeds", out var baseSpeedSaved))
            {
                var castedSaved = baseSpeedSaved.ConvertAll<BaseSpeed>(x => {
                    return x as BaseSpeed;
                });
                m_baseSpeed = castedSaved.ToDictionary(x => x.jobType, x => x);
            }
            else
            {
                foreach (var kvp in m_baseSpeedSettings)
                {
                    m_baseSpeed.Add(kvp.Key, new BaseSpeed(kvp.Value));
                }
            }

            if (saveData.pile.TryGetValue("ActorBoosts", out var actorBoostsSaved))
            {
                // Each saved entry is a boxed (building, index, boost id) tuple written by
                // SaveGame, so a direct cast unboxes it.
                var castedSaved = actorBoostsSaved.ConvertAll<ValueTuple<string, int, string>>(x =>
                {
                    return (ValueTuple<string, int, string>) x;
                });
                m_activeActorBoosts = castedSaved.ToDictionary(x => new ValueTuple<string, int>(x.Item1, x.Item2), x => x.Item3);
            }
        }

        /// <summary>
        /// Relies on m_baseSpeed being empty; any key already present makes Dictionary.Add throw.
        /// </summary>
        public void NewGame(GameSetup gameSetup)
        {
            foreach (var kvp in m_baseSpeedSettings)
            {
                m_baseSpeed.Add(kvp.Key, new BaseSpeed(kvp.Value));
            }
        }

        public void NewGameLoaded(GameSetup gameSetup)
        {
        }

        /// <summary>
        /// Empties the runtime maps so LoadGame starts clean, which its fallback branch needs
        /// because it adds entries.
        /// </summary>
        public void PrepareToLoadGame()
        {
            m_baseSpeed.Clear();
            m_activeActorBoosts.Clear();
        }

        /// <summary>
        /// BaseSpeed objects are stored as they are. Actor boosts are flattened to (building,
        /// index, boost id) tuples, the shape LoadGame uses to rebuild the tuple-keyed map.
        /// </summary>
        public void SaveGame(SaveData saveData)
        {
            var baseSpeedToSave = new List<object>();
            foreach (var baseSpeed in m_baseSpeed.Values)
            {
                baseSpeedToSave.Add(baseSpeed);
            }
            var actorBoostsToSave = m_activeActorBoosts.Select(x => (object) new ValueTuple<string, int, string>(x.Key.Item1, x.Key.Item2, x.Value))
                .ToList<object>();

            saveData.pile.Add("BaseSpeeds", baseSpeedToSave);
            saveData.pile.Add("ActorBoosts", actorBoostsToSave);
        }
        #endregion

        /// <summary>
        /// Settings is a struct, so the assignment copies it and the caller's value stays
        /// untouched. The four boost fields are overwritten only when a boost is given and switched
        /// on; otherwise the input comes back unchanged.
        /// </summary>
        public Settings BoostSettings(Settings plainSettings, BoostConfig currentBoost = null, bool boostIsOn = false)
        {
            var settings = plainSettings;
            if (currentBoost != null && boostIsOn)
            {
                settings.takeDelayBoost = currentBoost.settings.takeDelayBoost;
                settings.takeIntervalBoost = currentBoost.settings.takeIntervalBoost;
                settings.giveDelayBoost = currentBoost.settings.giveDelayBoost;
                settings.giveIntervalBoost = currentBoost.settings.giveIntervalBoost;
            }

            return settings;
        }

        public void GameUpdate(float dt)
        {
        }
    }
}
