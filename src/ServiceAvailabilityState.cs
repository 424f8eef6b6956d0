using EnumsAndArrays;

/// <summary>
/// Service availibility state
/// </summary>
[EnumValues]
public enum ServiceAvailabilityState
{
    /// <summary>
    /// Available is 0, so an unset value reads as Available.
    /// </summary>
    Available,
    NotAvailable
}
