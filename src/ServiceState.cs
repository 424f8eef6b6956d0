/// <summary>
/// Service states armada
/// </summary>
public enum ServiceState
{
    /// <summary>
    /// NotReady is 0, so an unassigned service state reads as NotReady.
    /// </summary>
    NotReady,
    WaitingPerformerNoBlockers,
    NoPerformerBlockers,
    NoPerformerNoBlockers,
    PerformerArrivedBlockers,
    Performing,
    Done,
    Cancelled
}
