/// <summary>
/// Facility indices of an AirfieldFacilitiesBuilding (AirfieldFacilitiesBuilding.GetFacility).
/// </summary>
public static class AirfieldFacilitiesManager
{
    public static class BuildingType
    {
        public const int Terminal = 0;
    }
}
