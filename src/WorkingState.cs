/// <summary>
/// Three working states: working, stopping and stopped.
/// </summary>
public enum WorkingState
{
    Working,
    Stopping,
    Stopped
}
