/// <summary>
/// Three object states: open, stopping and stopped.
/// </summary>
public enum ObjectStatus
{
    Open,
    Stopping,
    Stopped
}
