/// <summary>
/// Enumerates the kinds of combined service, from parking and passengers through cleaning, ending
/// with Invalid.
/// </summary>
[EnumsAndArrays.EnumValues()]
public enum CombinedServiceType
{
    Parking,
    Paxes,
    PaxHosting,
    Luggage,
    LuggageHosting,
    Fuel,
    Catering,
    FlightCheck,
    Mail,
    Cargo,
    Water,
    Waste,
    Cleaning,
    Invalid
}
