/// <summary>
/// Here you can add new metrics based on categories
/// </summary>
public enum MetricType
{
    /// <summary>
    /// Members take implicit numbers from 0 in declaration order, so inserting one shifts every
    /// later value.
    /// </summary>
    BuildingMoved,
    BuildingBought,
    BuildingSold,

    StaffHired,
    StaffFired,

    VehicleBought,
    VehicleSold,

    FlightScheduled,
    ContractSigned,
    FlightCanceled,
    FlightLanded,

    RatingGained,
    RatingLost,
    RatingGainedTotal,
    RatingLostTotal,

    MoneyEarned,
    MoneyLost,
    MoneyGainedTotal,
    MoneyLostTotal,

    InboundPaxServed, // airfield's passenger
    OutboundPaxServed,
    AirplanesServed,

    /// <summary>
    /// Adding new members after the last one keeps every earlier numeric value unchanged.
    /// </summary>
    BuildingUpgraded
}
