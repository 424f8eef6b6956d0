/*
 * Marks a field to be edited with a position handle, in world space by default.
 */
using UnityEngine;

public class PositionHandleAttribute : PropertyAttribute
{
    public bool worldSpace { get; }

    public PositionHandleAttribute(bool worldSpace = true)
    {
        this.worldSpace = worldSpace;
    }
}
