/*
 * Runs a hidden service that never waits on its blockers. Start unlocks everything before the base
 * start runs, ShouldSwitchState always returns true, and every ChangeState call just asks for the
 * next state. Save wraps the base save result together with the service name, and Load unpacks
 * that same shape.
 */
using System;

public class NonBlockableService : BaseAirlinerService
{
    [Serializable]
    protected class NonBlockableServiceEntity : GlobalEntity
    {
        public GlobalEntity statesAndBlockers;

        public string serviceName;
    }

    private string m_serviceName;

    public override bool isVisible => false;

    public NonBlockableService(string name, BlockersManager bm)
        : base(bm)
    {
        m_serviceName = name;
    }

    /// <summary>
    /// This constructor leaves m_serviceName unset, so name stays null until Load restores it.
    /// </summary>
    public NonBlockableService(GlobalEntity entity, BlockersManager bm)
        : base(entity, bm)
    {
    }

    public override string savableName => "NonBlockableService";

    public override ServiceType serviceType { get; }

    public override string name => m_serviceName;

    protected override bool ShouldSwitchState()
    {
        return true;
    }

    public override void Start()
    {
        UnlockAll();
        base.Start();
    }

    public override void Create()
    {
    }

    public override GlobalEntity Save()
    {
        return new NonBlockableServiceEntity
        {
            statesAndBlockers = base.Save(),
            serviceName = m_serviceName
        };
    }

    public override void Load(GlobalEntity savedEntity)
    {
        // Expects the entity written by Save; any other type makes the cast null, and the next
        // line then throws.
        NonBlockableServiceEntity nonBlockableServiceEntity = savedEntity as NonBlockableServiceEntity;
        base.Load(nonBlockableServiceEntity.statesAndBlockers);
        m_serviceName = nonBlockableServiceEntity.serviceName;
    }

    protected override void ChangeState(State state)
    {
        // The requested state is ignored, so each change just moves on to the next state.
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
