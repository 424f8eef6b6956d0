/// <summary>
/// Bit values for time units: Day 1, Hour 2, Minute 4, Second 8, and All 15.
/// </summary>
public enum FormatPeriod
{
    Day     = 1 << 0,
    Hour    = 1 << 1,
    Minute  = 1 << 2,
    Second  = 1 << 3,
    All     = Day | Hour | Minute | Second
}
