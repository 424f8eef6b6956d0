/*
 * Invisible placeholder airliner service identified only by its name. Each state change
 * immediately requests the next state, and ShouldSwitchState always permits it. Save wraps the
 * base state-and-blocker data together with the name, and Load restores both.
 */
using System;

public class SimpleService : BaseAirlinerService
{
    private string m_serviceName;
    public override bool isVisible => false;
    public SimpleService(string name, BlockersManager bm) : base(bm)
    {
        m_serviceName = name;
    }

    public SimpleService(GlobalEntity entity, BlockersManager bm) : base(entity, bm)
    {
    }

    public override string savableName { get => "SimpleService"; }
    /// <summary>
    /// This property has no setter and is not assigned in this class, so it returns the default
    /// ServiceType value.
    /// </summary>
    public override ServiceType serviceType { get; }
    public override string name { get => m_serviceName; }

    protected override bool ShouldSwitchState()
    {
        return true;
    }

    #region Save/Load/Create

    [Serializable]
    protected class SimpleServiceEntity : GlobalEntity
    {
        public GlobalEntity statesAndBlockers;
        public string serviceName;
    }

    public override void Create()
    {
    }

    public override GlobalEntity Save()
    {
        // The base data is nested as its own entity, and Load hands it back to base.Load
        // unchanged.
        return new SimpleServiceEntity()
        {
            statesAndBlockers = base.Save(),
            serviceName = m_serviceName
        };
    }

    public override void Load(GlobalEntity savedEntity)
    {
        SimpleServiceEntity entity = savedEntity as SimpleServiceEntity;
        // The base state and blocker data are restored first, then the name.
        base.Load(entity.statesAndBlockers);

        m_serviceName = entity.serviceName;
    }
    #endregion

    protected override void ChangeState(State state)
    {
        // Advancing on every call means the service passes through each state without doing any
        // work.
        TryNextState();
    }

    protected override void Cancelled()
    {
    }

    public override string ToString()
    {
        return "Simple " + m_serviceName + " " + base.ToString();
    }

    public override string GetBlockerInfoForState(State state)
    {
        return m_serviceName + " simple :" + state.ToString();
    }
}
