
/// <summary>
/// Interface for objects, that can be fixed/broken. 
/// Ex. some game panel can be broken and require some tasks to fix it
/// </summary>
public interface IConstraint
{
    /// <summary>
    /// Currect status of object
    /// true - Broken
    /// false - Fixed
    /// </summary>
    bool broken { get; }

    /// <summary>
    /// Set object status as fixed 
    /// </summary>
    void Fix();

    /// <summary>
    /// Set object status as broken 
    /// </summary>
    void Break();

    /// <summary>
    /// Notification that object has been destroyed
    /// </summary>
    void Destroyed();

    /// <summary>
    /// To run state logic without state changing
    /// </summary>
    void Execute();

    // Subscribtion
    event ConstraintListener stateChanged;
}
