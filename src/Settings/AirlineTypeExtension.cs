/*
 * Maps an AirlineClass value to localized display text through LocalizationManager.GetLocalized.
 * LowCost uses the discounter string key, and any other value returns the literal "Unknown", which
 * is not localized.
 */
namespace Settings
{
    public static class AirlineTypeExtension
    {
        public static string GetUIString(this AirlineClass airlineType)
        {
            switch (airlineType)
            {
                case AirlineClass.International:
                    return LocalizationManager.GetLocalized("AIRLINE_TYPE_INTERNATIONAL_STRING");
                case AirlineClass.Domestic:
                    return LocalizationManager.GetLocalized("AIRLINE_TYPE_DOMESTIC_STRING");
                case AirlineClass.LowCost:
                    return LocalizationManager.GetLocalized("AIRLINE_TYPE_DISCOUNTER_STRING");
            }

            return "Unknown";
        }
    }
}
