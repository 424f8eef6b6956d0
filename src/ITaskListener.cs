/// <summary>
/// Receives the ITask that changed through TaskUpdated.
/// </summary>
public interface ITaskListener
{
    void TaskUpdated(ITask task);

}
