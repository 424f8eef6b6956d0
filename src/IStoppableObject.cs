/// <summary>
/// IStoppableObject is used for manage objects for their stopping and starting.
/// </summary>
public interface IStoppableObject
{
    /// <summary>
    /// This is an action, that shows that object was started.
    /// </summary>
    HasBeenStarted hasBeenStartedEvent { get; set; }
    /// <summary>
    /// This is an action, that shows that object was stopped.
    /// </summary>
    HasBeenStopped hasBeenStoppedEvent { get; set; }
    /// <summary>
    /// This is a description, that appears in UI instead of facility info.
    /// </summary>
    string stoppingStatusDescription { get; }

    /// <summary>
    /// This method checks that the stoppable object can be deleted and returns bool result.
    /// </summary>
    /// <returns></returns>
    bool Removable();

    /// <summary>
    /// This method checks that the stoppable object is stopped.
    /// </summary>
    /// <returns></returns>
    bool IsStopped();

    /// <summary>
    /// This method checks that the stoppable object is stopping.
    /// </summary>
    /// <returns></returns>
    bool IsStopping();

    /// <summary>
    /// This method is external stop for the stoppable object.
    /// </summary>
    void StopWorking();

    /// <summary>
    /// This method is external start for the stoppable object.
    /// </summary>
    void StartWorking();

    /// <summary>
    /// This method notifies the stoppable object, that it isn't fresh anymore.
    /// </summary>
    /// <param name="canRemove"></param>
    void NotFreshAnymore(out bool canRemove);

}
