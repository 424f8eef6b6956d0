/// <summary>
/// Service Types
/// </summary>
public enum ServiceType
{
    /// <summary>
    /// Only Parking is numbered explicitly and the rest count up by one, so Pushback is 21, and
    /// inserting a member shifts every later value.
    /// </summary>
    Parking = 0,
    Hosting,
    PaxDischarging,
    PaxBoarding,
    CargoLoaders,
    LuggageUNLoad,
    LuggageLoad,
    Fueling,
    Catering,
    AfterflightCheck,
    PreflightCheck,
    CargoUNLoad,
    CargoLoad,
    MailUNLoad,
    MailLoad,
    Deicing,
    GroundPowerOn,
    LavatoryDrainage,
    WaterCartage,
    Cleaning,
    Airstarter,
    Pushback
}
