/*
 * Runs a building with exactly one facility, forwarding lifecycle, save and stop calls to it. Init
 * subscribes to the facility's stop event and registers the facility. PrepareToDestroy reverses
 * both and also unsubscribes the facility. Stop state is read from the facility rather than from
 * the building's own entity.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

public class AirfieldFacilityBuilding<T> : AirfieldBuilding where T : FacilityWithSlots
{
    [SerializeField]
    private T m_facility;

    public T facility => m_facility;

    protected override void Awake()
    {
        base.Awake();
        m_facility.Awake();
    }

    protected override void Init()
    {
        base.Init();
        facility.hasBeenStoppedEvent += this.HasBeenStopped; 
        // Registered for its vehicles' loading actions to find it by id; PrepareToDestroy unregisters it.
        DependencyResolver.Get<FacilitiesManager>().RegisterFacility(m_facility);
    }

    private void HasBeenStopped(IStoppableObject stoppableObject)
    {
        // Every facility stop is forwarded, which also reaches the base HasBeenStopped subscribed
        // in base Init, so the lights and icon are updated.
        hasBeenStoppedEvent?.Invoke(stoppableObject);
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        facility.hasBeenStoppedEvent -= this.HasBeenStopped;
        facility.Unsubscribe();
        DependencyResolver.Get<FacilitiesManager>().UnregisterFacility(m_facility);
    }

    protected override void CreateSavables()
    {
        base.CreateSavables();
        m_facility.Create();
    }

    protected override void SaveSavables()
    {
        base.SaveSavables();
        SaveSavable(m_facility);
    }

    protected override void LoadSavables()
    {
        base.LoadSavables();
        LoadSavable(m_facility);
    }

    override public void StopWorking()
    {
        // The building's own state is left untouched, since IsStopped and IsStopping read the
        // facility.
        facility.StopWorking();
    }

    override public void StartWorking()
    {
        base.StartWorking();
        facility.StartWorking();
    }

    override public bool IsStopped()
    {
        return facility.IsStopped();
    }

    override public bool IsStopping()
    {
        return facility.IsStopping();
    }

    override public string stoppingStatusDescription
    {
        get
        {
            // For example, 2 busy of 5 slots with 1 incoming prints 2, 5 and 1, each followed by
            // its localized fragment.
            return m_facility.busySlotsCount.ToString() + LocalizationManager.GetLocalized("BUSY_SLOTS_FORMAT_STRING_1") +
                m_facility.slotsContainer.slotsCount.ToString() + LocalizationManager.GetLocalized("BUSY_SLOTS_FORMAT_STRING_2") +
                m_facility.incomingAgentsCount.ToString() + LocalizationManager.GetLocalized("BUSY_SLOTS_FORMAT_STRING_3");
        }
    }

    override public void NotFreshAnymore(out bool canRemove)
    {
        base.NotFreshAnymore(out canRemove);
        // Replaces the base false so this building can be removed.
        canRemove = true;
    }

}
