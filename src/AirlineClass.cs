/// <summary>
/// Enumerates three airline categories: international, domestic and low-cost carriers.
/// </summary>
public enum AirlineClass
{
    International,
    Domestic,
    LowCost
}
