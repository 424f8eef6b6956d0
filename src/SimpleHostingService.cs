/*
 * Invisible hosting service that animates a set number of an airliner's sections for one job type,
 * created through the static Create factory around a private constructor. Each state advances
 * immediately, because ShouldSwitchState always returns true and ChangeState ends with
 * TryNextState. On Starting, sections 0 to m_sectionNumber - 1 are animated in and marked ready.
 * On Finishing, the same sections are reversed. On Done, the slot reference is dropped. Save
 * stores the slot's entity, and Load resolves it back through TimeSlotsManager.
 */
using DrateLix.Game;
using DrateLix.Utilities;
using System;

public class SimpleHostingService : BaseAirlinerService
{
    private string m_serviceName;
    private TimeSlotParking m_timeSlotParking;
    /// <summary>
    /// Used as an exclusive upper bound on section indices: 3 handles sections 0, 1 and 2, and 0
    /// touches none.
    /// </summary>
    private int m_sectionNumber;
    private JobType m_jobType;

    public static BaseAirlinerService Create(string serviceName, TimeSlotParking slot, JobType jobType, int sectionNumber, BlockersManager bm)
    {
        return new SimpleHostingService(serviceName, slot, jobType, sectionNumber, bm);
    }

    private SimpleHostingService(string serviceName, TimeSlotParking slot, JobType jobType, int sectionNumber, BlockersManager bm) : base(bm)
    {
        this.m_jobType = jobType;
        m_sectionNumber = sectionNumber;
        m_serviceName = serviceName;
        m_timeSlotParking = slot;
    }

    public SimpleHostingService(GlobalEntity entity, BlockersManager bm) : base(entity, bm)
    {
    }

    public override bool isVisible => false;
    public override string savableName { get => GetType().ToString(); }
    public override ServiceType serviceType { get => ServiceType.Hosting; }
    public override string name { get => m_serviceName; }

    protected override bool ShouldSwitchState()
    {
        return true;
    }

    #region Save/Load/Create

    [Serializable]
    protected class SimpleHostingServiceEntity : GlobalEntity
    {
        public GlobalEntity statesAndBlockers;
        public string serviceName;
        public int sectionNumber;
        public TimeSlotParking.TimeSlotParkingEntity timeSlot;
        public JobType jobType;
    }

    public override void Create()
    {
    }

    public override GlobalEntity Save()
    {
        // After Done the slot is null, so the null-conditional access saves a null slot entity,
        // which Load then skips.
        return new SimpleHostingServiceEntity()
        {
            statesAndBlockers = base.Save(),
            serviceName = m_serviceName,
            sectionNumber = m_sectionNumber,
            jobType = m_jobType,
            timeSlot = m_timeSlotParking?.entity
        };
    }

    public override void Load(GlobalEntity savedEntity)
    {
        SimpleHostingServiceEntity entity = savedEntity as SimpleHostingServiceEntity;
        base.Load(entity.statesAndBlockers);

        m_serviceName = entity.serviceName;
        m_sectionNumber = entity.sectionNumber;
        m_jobType = entity.jobType;
        if(entity.timeSlot != null)
        {
            m_timeSlotParking = DependencyResolver.Get<TimeSlotsManager>().Get(entity.timeSlot);
        }
    }
    #endregion

    protected override void ChangeState(State state)
    {
        // The switch acts on the current state from GetState(), not on the state parameter.
        switch (GetState())
        {
            case BaseAirlinerService.State.Starting:
                var sectionsController = m_timeSlotParking.airliner.sectionsController;
                for (int i = 0; i < m_sectionNumber; i++)
                {
                    // Each section is looked up by job type and index on the airliner's
                    // sectionsController.
                    var section = sectionsController.GetSectionByNumber( m_jobType, i);
                    sectionsController.PlayAnimationFor(section, true);
                    section.attachingUnitIsReady = true;
                }
                break;

            case BaseAirlinerService.State.Finishing:
                sectionsController = m_timeSlotParking.airliner.sectionsController;
                for (int i = 0; i < m_sectionNumber; i++)
                {
                    var section = sectionsController.GetSectionByNumber( m_jobType, i);
                    sectionsController.PlayAnimationFor(section, false);
                    section.attachingUnitIsReady = false;
                }
                break;

            case BaseAirlinerService.State.Done:
                // Dropping the reference after Done is what makes Save write a null slot.
                m_timeSlotParking = null;
                break;
        }
        // Runs for every state, including those without a case, so this service never waits in any
        // state.
        TryNextState();
    }

    public override bool canBeCancelled => true;
    public override bool canBeCancelledVisual => true;

    protected override void Cancelled()
    {
    }

    public override string ToString()
    {
        return "Base hosting: " + m_serviceName + " " + base.ToString() + " section number:" + m_sectionNumber.ToString();
    }

    public override string GetBlockerInfoForState(State state)
    {
        return m_timeSlotParking.inboundFlightData.flightName + m_serviceName + "Simple hosting:" + state.ToString();
    }
}
