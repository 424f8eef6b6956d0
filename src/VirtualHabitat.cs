/*
 * A habitat with no physical slots: it keeps a list of staff, takes its capacity from parking
 * settings at its level, and filters job types against its job list. Its saved state lives in
 * VirtualHabitatEntity. Create makes that entity fresh, or Load takes it from a save before Loaded
 * restores capacity and staff. When it is about to be destroyed, it unregisters from
 * ParkingsManager and passes its staff ids to the terminal or airfield staff manager chosen in
 * Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Builders;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;
using DrateLix.Game.Actions;

public class VirtualHabitat : MonoBehaviour, IHabitat, ISavable, IEditableObject
{
    static Vector3 DefaultPosition = new Vector3(10000, 10000,10000);

    [SerializeField] private int       m_number;
    [SerializeField] private bool      m_terminal;
    [SerializeField] private List<RegularJobs> m_jobList;

    private FacilitiesManager.ParkingSettings m_settings;

    private VirtualHabitatEntity        m_entity;
    private List<Staff>                 m_staff = new List<Staff>();
    private int                         m_level;

    Action<List<ulong>>                 m_onDestroyCallback;
    private Func<JobType, bool>         m_filter;

    public int level
    {
        get => m_entity.m_level;
    }

    [Serializable]
    public class VirtualHabitatEntity : GlobalEntity
    {
        public int m_level;
        public int m_capacity;
        public List<ulong> m_staffIds = new List<ulong>();

        /// <summary>
        /// Stores the current staff entity ids and capacity so Loaded can rebind them.
        /// </summary>
        public void Save(VirtualHabitat parking)
        {
            m_staffIds = parking.m_staff.ConvertAll(x => x.GetEntityId());
            m_capacity = parking.capacity;
        }

        public void Load(VirtualHabitat habitat)
        {
        }

        public void Loaded(VirtualHabitat habitat, bool shouldLoadStaff)
        {
            // Capacity is restored from the save, not recomputed from settings.
            habitat.capacity = m_capacity;

            if (shouldLoadStaff)
            {
                habitat.m_staff = new List<Staff>(m_staffIds.Count);

                for (int j = 0; j < m_staffIds.Count; j++)
                {
                    // Ids that no longer resolve to a Staff are skipped, so the rebuilt list may
                    // be shorter than the saved one; each staff found gets this habitat back as
                    // its home.
                    ActorsManager.TryGet(m_staffIds[j], out var actor);
                    var staff = actor as Staff;

                    if (staff != null)
                    {
                        habitat.m_staff.Add(staff);
                        staff.habitat = habitat;
                    }
                }
            }
        }
    }

    public FacilitiesManager.ParkingSettings settings
    {
        get => m_settings;
        set
        {
            m_settings = value;
            // Uses level 0 when no entity exists yet, so settings assigned before Create or Load
            // size the habitat for level 0.
            capacity   = m_settings.GetData(m_entity?.m_level?? 0).Item1;

            // The filter reads m_jobList on each call and accepts a job type when any listed job
            // matches it by JobType.IsTheSame.
            m_filter = (x) => m_jobList.Where(y => JobType.IsTheSame(y, x)).Count() != 0;
        }
    }

    private void Awake()
    {
        // m_terminal is read here to pick the manager to be told; InitFromScript runs this again
        // after setting it.
        if (m_terminal)
        {
            // The manager is resolved when the callback runs, not here.
            m_onDestroyCallback = (ids) => 
            {
                DependencyResolver.Get<TerminalStaffManager>(true).LostHabitat(ids);
            };
        }
        else
        {
            m_onDestroyCallback = (ids) =>
            {
                DependencyResolver.Get<AirfieldStaffManager>(true).LostHabitat(ids);
            };
        }
    }

    /// <summary>
    /// Number 3 gives "VirtualHabitat3", so two habitats with the same number share a save name.
    /// </summary>
    public string savableName => "VirtualHabitat" + m_number;

    public void Create()
    {
        m_entity = new VirtualHabitatEntity();
    }

    public GlobalEntity Save()
    {
        m_entity.Save(this);
        return m_entity;
    }

    public void Loaded(GlobalEntity savedEntity)
    {
        // Staff are read back only when none are attached yet, so staff added before loading are
        // kept as they are.
        m_entity.Loaded(this, m_staff.Count == 0);
    }

    public void Load(GlobalEntity savedEntity)
    {
        m_entity = savedEntity as VirtualHabitatEntity;
        m_entity.Load(this);
    }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Upgrade()
    {
        m_entity.m_level++;
        // Needs both an entity and settings; capacity follows the new level's data.
        capacity = m_settings.GetData(m_entity.m_level).Item1;
    }

    public bool IsSupportingJobType(JobType jobType)
    {
        // Before settings are assigned there is no filter, and every job type is accepted.
        return m_filter?.Invoke(jobType)?? true;
    }

    public void BeginEditing()
    {
        // Staff objects are hidden during editing and shown again by EndEditing.
        foreach (var staff in m_staff)
        {
            staff.gameObject.SetActive(false);
        }
    }

    public void EndEditing()
    {
        foreach (var staff in m_staff)
        {
            staff.gameObject.SetActive(true);
        }
    }

    public void Destroyed()
    {
    }
    
    public void WillBeDestroyed()
    {
        DependencyResolver.Get<ParkingsManager>(true).Unregister(this);

        // Unregisters first, then reports the ids of all attached staff to the manager picked in
        // Awake.
        List<ulong> ids = m_staff.ConvertAll(x => x.entity.id);
        m_onDestroyCallback?.Invoke(ids);
    }

    public void WillBeMoved()
    {
    }

    public void WasMoved()
    {
    }

    public ulong id { get => m_entity.id; }
    
    public IEnumerable<Staff> attachedVehicles => m_staff.AsReadOnly();
    
    public int spaceOccupied => m_staff.Count;
    public int capacity { get; private set; }
    public bool isEveryOneHome => true;
    public Action<Staff> vehicleParked { get; set; }
    public Action<Staff> parked { get; set; }
    
    public void Add(Staff staff)
    {
        // Appends without checking capacity or duplicates; spaceOccupied is simply the list count.
        m_staff.Add(staff);
    }

    public void Remove(Staff staff)
    {
        m_staff.Remove(staff);
    }

    public bool IsAtHome(Staff staff)
    {
        // Staff of this habitat always count as home, and both action getters return null, so
        // there is no approach or slot move.
        return true;
    }

    public DrateLix.Game.Actions.Action GetApproachAction(Staff staff, DrateLix.Game.Actions.Action.ActionEntity entity)
    {
        return null;
    }

    public DrateLix.Game.Actions.Action GetMoveToSlotAction(Staff staff, DrateLix.Game.Actions.Action.ActionEntity entity)
    {
        return null;
    }

    public void PrepareToDestroy()
    {

    }
    
    /// <summary>
    /// Configures a habitat created from code; m_jobList is replaced, and the filter reads it on
    /// its next call.
    /// </summary>
    public void InitFromScript(int number, bool terminal, List<RegularJobs> regularJobs)
    {
        m_number = number;
        m_terminal = terminal;
        m_jobList = regularJobs;
        Awake();
    }

}
