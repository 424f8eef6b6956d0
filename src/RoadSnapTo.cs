/*
 * Snapping bit flags; All is ~0, which sets every bit, not only the three named ones.
 */
using System;

[Flags]
public enum RoadSnapTo
{
    Angle = 1 << 0,
    Grid = 1 << 1,
    Guidelines = 1 << 2,
    All = ~0
}
