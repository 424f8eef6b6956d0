/*
 * Base for managers of one kind of staff actor, which also acts as a finance service provider. The
 * constructor loads staff and movement settings and resolves shared managers, and subclasses
 * supply paths, container and categories. CreateObject instantiates the prefab for an entity,
 * names it from settings plus a running number, and attaches settings through
 * SetupAirfieldUnitModel. Salary costs are summed over all managed staff and scaled to the
 * requested period.
 */
using System;
using System.Collections.Generic;
using Settings;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;

public abstract class StaffManager<T, TEntity> : BaseActorManager<T, TEntity>, FinanceManager.IServiceProvider, IStaffManager
    where T : DrateLix.Game.Staff.Staff
    where TEntity : DrateLix.Game.Staff.Staff.StaffEntity
{
    public Dictionary<string, StaffSettings> staffSettings => m_staffSettings;

    public Dictionary<string, MovableUnitsSettings> moveSettings => m_moveSettings;

    protected Dictionary<string, StaffSettings> m_staffSettings;
    protected Dictionary<string, MovableUnitsSettings> m_moveSettings;

    protected LoadActor.Manager m_loadActorManager;
    private Era.Manager m_eraManager;
    private PriceList m_priceList;
    private Dictionary<string, Type> m_cachedPrefab = new();

    protected abstract string GetServiceProviderName();

    protected abstract string GetSettingsPath();

    protected abstract string GetPrefabPath();

    protected abstract Transform GetStaffContainer();

    protected abstract IEnumerable<FinanceManager.ExpenceCategory> GetExpenceCategories();

    protected abstract IEnumerable<FinanceManager.IncomeCategory> GetIncomeCategories();

    public abstract bool withdrawAtNightTime { get; }

    public StaffManager(int endCheckHour0 = 0) : base()
    {
        m_staffSettings = SettingsProvider.Get<Dictionary<string, StaffSettings>>(GetSettingsPath());
        m_moveSettings = SettingsProvider.Get<Dictionary<string, MovableUnitsSettings>>(SettingsProvider.MovableUnitsConfig);

        m_loadActorManager = DependencyResolver.Get<LoadActor.Manager>(true);
        m_eraManager = DependencyResolver.Get<Era.Manager>(true);
        m_priceList = DependencyResolver.Get<PriceList>(true);
    }


    public void SetupAirfieldUnitModel(T staff)
    {
        // Reads staff.entity.settingsId, so the entity must be set first. The level warning is
        // logged both when no level settings exist and when the staff is not a loading vehicle.
        var id = staff.entity.settingsId;
        if (this.staffSettings.TryGetValue(id, out var staffSetting))
        {
            staff.staffSettings = staffSetting;
            var settings = m_loadActorManager.GetLevelsFor("Staff", id);
            if (settings != null && staff is DrateLix.Game.Staff.ILoadingVehicle ldVehicle)
            {
                // Loading vehicles start from the first level's settings.
                ldVehicle.plainSettings = settings.GetLevel(0, 0).Item1;
            }
            else
            {
                UnityEngine.Debug.LogWarning($" couldn't find load settigns for vehicle {id}");
            }
        }
        else
        {
            UnityEngine.Debug.LogWarning($"Couldn't find {staff.entity.settingsId}");
        }

        var moveSettingsId = staffSetting.moveSettings;
        if (this.m_moveSettings.TryGetValue(moveSettingsId, out var moveSetting))
        {
            staff.moveSettings = moveSetting;
        }
        else
        {
            UnityEngine.Debug.LogError($"Couldn't find {moveSettingsId}");
        }
    }

    public T CreateByEntityType<TStaff>(string prefabName, string settingsId)
    {
        // TStaff is the entity type, created by reflection with a (prefabName, settingsId)
        // constructor; if it is not a TEntity, the entity passed on is null.
        var entity = Activator.CreateInstance(typeof(TStaff), new object[] { prefabName, settingsId }) as TEntity;
        return CreateAndRegister(entity);
    }

    protected override T CreateObject(TEntity entity)
    {
        var staff = UnityEngine.Object.Instantiate(this.GetPrefab(entity), GetStaffContainer());
        var number = DependencyResolver.Get<ActorsCountManager>(true).GetNewFormatedNumber(entity.settingsId);
        // TrimEnd drops the trailing space when the number is empty.
        staff.name = (this.m_staffSettings[entity.settingsId].title + " " + number).TrimEnd();
        staff.entity = entity;
        entity.ApplyToTransform(staff.transform);

        this.SetupAirfieldUnitModel(staff);
        return staff;
    }

    public virtual int GetStaffCountBySettingsId(string settingsId)
    {
        // Null or empty ids count as zero without a scan.
        return string.IsNullOrEmpty(settingsId) ? 0 : GetBySettingsId(settingsId).Count;
    }

    private List<T> GetBySettingsId(string settingsId)
    {
        var result = new List<T>();
        foreach (var staff in m_objects)
        {
            if (staff.settingsId == settingsId)
            {
                result.Add(staff);
            }
        }

        return result;
    }

    private T GetPrefab(TEntity entity)
    {
        // For saves older than the checked version, this prefab name is replaced. The entity
        // itself is changed, so the new name is kept in later saves.
        if (Global.saveVersion.LessThan(0, 7, 5, 245) && entity.prefabName == "OfficeAgent1")
        {
            entity.prefabName = "OfficeAgentInvisible";
        }

        return ResourceLoader.Load<T>(GetPrefabPath() + entity.prefabName);
    }

    public virtual float GetCost(string staffName)
    {
        // Base cost times the price-list discount, for example 1000 × 0.8 = 800.
        return m_staffSettings[staffName].cost * m_priceList.GetDiscountCoefficient(PriceList.Category.Price, staffName);
    }

    protected float GetSalary(string staffName)
    {
        var settings = m_staffSettings[staffName];
        return GetAdjustedSalary(settings);
    }

    public float GetAdjustedSalary(StaffSettings settings)
    {
        // Current salary price times its discount coefficient, both looked up by settings.name
        // rather than the dictionary key.
        return m_priceList.GetCurrentPrice(PriceList.Category.Salary, settings.name)
             * m_priceList.GetDiscountCoefficient(PriceList.Category.Salary, settings.name);
    }

    public string ProviderName
    {
        get { return GetServiceProviderName(); }
    }

    public float WithdrawalPeriod
    {
        get { return 3600f; }
    }

    public float BillingPeriod
    {
        get { return 600f; }
    }

    public float CostOfProvidedServicesForPeriod(float period)
    {
        // The summed salaries count as the amount for 3600 time units. For example, three staff at
        // 20 give 60, and a 600 period costs 600 / 3600 × 60 = 10.
        float totalSalaries = 0f;

        foreach (var staff in m_objects)
        {
            totalSalaries += this.GetSalary(staff.entity.settingsId);
        }

        return period / 3600f * totalSalaries;
    }

    public float GetCostOfProvidedServices(FinanceManager.ExpenceCategory expenceCategory, float period)
    {
        // Every expense category gets the same total.
        return CostOfProvidedServicesForPeriod(period);
    }

    public IEnumerable<FinanceManager.ExpenceCategory> expenceCategories => GetExpenceCategories();

    public IEnumerable<FinanceManager.IncomeCategory> incomeCategories => GetIncomeCategories();

    public override void PrepareToLoadGame()
    {
        base.PrepareToLoadGame();
    }

    protected TEntity CreateRandomEntity(StaffSettings staffSettings)
    {
        // Random.Range with ints excludes the upper bound, so any prefab index it returns is
        // valid; the entity is built by reflection from (prefabName, keyValue).
        string prefabName = staffSettings.prefabs[UnityEngine.Random.Range(0, staffSettings.prefabs.Length)];

        // Entity types are cached per prefab name, so each resource is loaded only once. A missing
        // resource logs an error and returns null without caching anything.
        if (!m_cachedPrefab.TryGetValue(prefabName, out var prefabType))
        {
            var prefabGameObject = ResourceLoader.Load<UnityEngine.GameObject>(GetPrefabPath() + prefabName);

            if (prefabGameObject == null)
            {
                UnityEngine.Debug.LogError("no resource for staff with a name " + GetPrefabPath() + prefabName);
                return default;
            }

            prefabType = Actor.GetEntityType(prefabGameObject.GetComponent<Actor>());
            m_cachedPrefab.Add(prefabName, prefabType);
        }

        return Activator.CreateInstance(prefabType, new object[] { prefabName, staffSettings.keyValue }) as TEntity;
    }
}
