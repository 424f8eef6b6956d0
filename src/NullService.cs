/// <summary>
/// Placeholder service built on StatesWithBlockers that unlocks everything on Start and then
/// advances through every state without doing any work: ChangeState immediately requests the next
/// state, ShouldSwitchState always allows the move, and no blocker info is reported.
/// </summary>
public class NullService<T> : StatesWithBlockers<T> where T : struct, System.IComparable, System.IConvertible
{
    public override string savableName { get { return "NullService"; } }

    public NullService(string name, BlockersManager blockersManager) : base(blockersManager)
    {
    }

    public NullService(GlobalEntity entity, BlockersManager bm) : base(entity, bm)
    {
    }

    public NullService(BlockersManager blockersManager) : base(blockersManager)
    {
    }

    public override string GetBlockerInfoForState(T state)
    {
        return string.Empty;
    }

    public override void Start()
    {
        UnlockAll();
        base.Start();
    }


    protected override void ChangeState(T state)
    {
        TryNextState();
    }

    protected override void Cancelled()
    {
    }

    protected override bool ShouldSwitchState()
    {
        return true;
    }

    public override string ToString()
    {
        return "DummyService";
    }
}
