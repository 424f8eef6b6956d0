/*
 * Runs a building made of several facilities, each of which is saved, stopped and started along
 * with the building. In Awake each facility gets its index as localId. SetupFacilities then
 * subscribes and registers each facility and sets its settings from the load actor level table.
 * SetupFacilities runs after CreateSavables and after LoadSavables, so loaded levels are used.
 * Boosts are applied to attached loading vehicles only once LoadedSavables has run. The building
 * counts as stopped only when every facility is stopped, and as stopping when any one is.
 */
using System;
using System.Collections.Generic;
using static LoadActor;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;

public class AirfieldFacilitiesBuilding<T> : AirfieldBuilding, FacilityWindow.IContentLayoutProvider where T : FacilityWithSlots
{
    [FancyArray(EditorListOption.ListLabel | EditorListOption.ElementLabels | EditorListOption.Buttons)]
    [UnityEngine.SerializeField]
    protected List<T> m_facilities;
    public List<T> facilities => m_facilities;

    [UnityEngine.SerializeField]
    protected List<FacilityWindow.ContentLayoutInfo> m_facilityContentLayouts;

    public LoadActor.LevelSettings m_loadActorSettings;



    protected override void Awake()
    {
        base.Awake();
        for(int i = 0; i < m_facilities.Count; i++)
        {
            var f = m_facilities[i];
            // localId must be set before Awake, because it is the index used for the level, boost
            // and parking lookups.
            f.localId = i;
            f.Awake();
        }
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        CleanUpFacilities();
    }

    public void SetupFacilities()
    {
        var  facilityManager = DependencyResolver.Get<FacilitiesManager>();
        LoadActor.Manager loadActorManager = DependencyResolver.Get<LoadActor.Manager>();
        m_loadActorSettings = loadActorManager.GetLevelsFor("Facility", entity.settingsId);
        // Without a level table, the facilities stay unsubscribed and unregistered and receive no
        // settings.
        if(m_loadActorSettings == null)
        {
            UnityEngine.Debug.LogError("No load actor values for facility " + entity.settingsId);
            return;
        }
        foreach(var f in m_facilities)
        {
            //subscribe to all savable unlock triggers and upgrades
            f.Subscribe(entity.settingsId);

            //set facility settings
            facilityManager.RegisterFacility(f, false);
            f.hasBeenStoppedEvent += this.HasBeenStopped;
            // Item1 of the (settings, price) pair for this facility's current level.
            f.plainSettings = m_loadActorSettings.GetLevel(f.localId, f.entity.level).Item1;
	        f.currentBoost = loadActorManager.GetActorBoostFor(entity.settingsId, f.localId);
            // currentSettings starts as the unboosted values. Vehicle boosts are applied
            // separately by SetBoostForFacility.
            f.currentSettings = f.plainSettings;

            (f.parking as VirtualParking)?.SetSettings(f, f.trackingIconGroup, facilityManager.GetParkingSettings(entity.settingsId, f.localId), (x) => f.IsSupportingJobType(x));
        }
    }

    /// <summary>
    /// Recomputes each attached loading vehicle's current settings from its plain settings, the
    /// facility's boost and whether that boost is on. Non-virtual parkings and non-loading vehicles
    /// are left untouched.
    /// </summary>
    static public void SetBoostForFacility(T facility, LoadActor.Manager lm)
    {
	    var vp = facility.parking as VirtualParking;
	    if (vp != null)
	    {
		    foreach (var v in vp.attachedVehicles)
		    {
			    if (v is ILoadingVehicle loadingVehicle)
			    {
				    loadingVehicle.currentSettings = lm.BoostSettings(loadingVehicle.plainSettings, facility.currentBoost, facility.entity.boostIsOn);
			    }
		    }
	    }
    }

    public void CleanUpFacilities()
    {
        var facilityManager = DependencyResolver.Get<FacilitiesManager>();
        var parkingsManager = DependencyResolver.Get<ParkingsManager>();
        foreach(var f in m_facilities)
        {
            f.hasBeenStoppedEvent -= this.HasBeenStopped;
            f.Unsubscribe();
            facilityManager.UnregisterFacility(f);
            parkingsManager.Unregister(f.parking);
        }
    }

    private void HasBeenStopped(IStoppableObject stoppableObject)
    {
        // A facility's stop is forwarded only when all facilities are stopped, so a facility
        // stopping while others still run is not reported.
        if(IsStopped()) hasBeenStoppedEvent?.Invoke(stoppableObject);
    }

    protected override void CreateSavables()
    {
        base.CreateSavables();
        foreach(var f in m_facilities)
        {
            f.Create();
        }
        SetupFacilities();
    }

    protected override void SaveSavables()
    {
        base.SaveSavables();
        foreach(var f in m_facilities)
        {
            SaveSavable(f);
        }
    }

    protected override void LoadSavables()
    {
        base.LoadSavables();
        foreach(var f in m_facilities)
        {
            LoadSavable(f);
        }

        SetupFacilities();
    }

    protected override void LoadedSavables()
    {
        base.LoadedSavables();
        foreach(var f in m_facilities)
        {
            LoadedSavable(f);
        }

        var loadActorManager = DependencyResolver.Get<LoadActor.Manager>();
        for (var i = 0; i < m_facilities.Count; i++)
        {
            SetBoostForFacility(m_facilities[i], loadActorManager);
        }
    }

    override public void StopWorking()
    {
        foreach(var f in m_facilities)
        {
            f.StopWorking();
        }
        // Base StopWorking is not called, so the building state changes only here. If some
        // facility is still busy, the building enters Stopping and shows the disabled icon.
        if(IsStopping())
        {
            Stopping();
        }
    }

    override public void StartWorking()
    {
        base.StartWorking();
        foreach(var f in m_facilities)
        {
            f.StartWorking();
        }
    }

    override public bool IsStopped()
    {
        // With no facilities, the building counts as stopped.
        bool stopped = true;
        foreach(var f in m_facilities)
        {
            stopped &= f.IsStopped();
        }
        return stopped;
    }

    override public bool IsStopping()
    {
        bool stopping = false;
        foreach(var f in m_facilities)
        {
            stopping |= f.IsStopping();
        }
        return stopping;
    }

    override public string stoppingStatusDescription
    {
        get
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(255);
            foreach(var f in m_facilities)
            {
                // For each facility, appends busy slots, total slots and incoming agents, each
                // followed by a localized fragment. Entries for successive facilities are joined
                // with nothing between them.
                s.Append(f.busySlotsCount);
                s.Append(LocalizationManager.GetLocalized("BUSY_SLOTS_FORMAT_STRING_1"));
                s.Append(f.slotsContainer.slotsCount);
                s.Append(LocalizationManager.GetLocalized("BUSY_SLOTS_FORMAT_STRING_2"));
                s.Append(f.incomingAgentsCount);
                s.Append(LocalizationManager.GetLocalized("BUSY_SLOTS_FORMAT_STRING_3"));
            }
            return s.ToString();
        }
    }

    override public void NotFreshAnymore(out bool canRemove)
    {
        base.NotFreshAnymore(out canRemove);
	    // Replaces the base result so this building can be removed, after the base call has
	    // started it.
	    canRemove = true;
    }

    public bool GetNextLevelPrice(int currentSelectedFacility, out int price)
    {
        (LoadActor.Settings settings, int price1) info = m_loadActorSettings.GetLevel(currentSelectedFacility, m_facilities[currentSelectedFacility].entity.level + 1);
        price = info.price1;
        return price > -1;

    }

    public FacilityWithSlots GetFacility(int number)
    {
        return (m_facilities[number] as FacilityWithSlots);
    }

    public void Upgrade(int number)
    {
        // Only the entity level rises. Current settings are not refreshed here.
        m_facilities[number].entity.level++;
    }

    public List<FacilityWindow.ContentLayoutInfo> GetContentLayoutPrefabs()
    {
        return m_facilityContentLayouts;
    }
}
