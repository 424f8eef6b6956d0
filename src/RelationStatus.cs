using System;

/// <summary>
/// All possible states for terminal buildings
/// </summary>
[Flags]
public enum RelationStatus
{
    /// <summary>
    /// None is 0, so HasFlag(None) is always true; test for None by equality.
    /// </summary>
    None = 0, //could mean that we can't acccess the entity or no path
    Self = 1 << 0, 
    Available = 1 << 1, //both entities are not connected or NoPath is true
    Connected = 1 << 2, //we are connected
    NoPath = 1 << 3, //we have no path from one to other
    AvailableButConnectedToAnother = 1 << 4,
}
