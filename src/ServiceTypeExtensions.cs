/// <summary>
/// Extension for service types
/// </summary>
public static class ServiceTypeExtensions
{
    /// <summary>
    /// Chceck service type and return it's string
    /// </summary>
    public static string GetUIString(this ServiceType st)
    {
        // Each listed service type maps to a fixed localization key passed to
        // LocalizationManager.GetLocalized, so the returned text comes from the localization
        // lookup and not from the enum name.
        switch (st)
        {
            case ServiceType.Parking:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_PARKING_UI_STRING");
            case ServiceType.Hosting:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_HOSTING_UI_STRING");
            case ServiceType.PaxDischarging:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_PAXDISCHARGING_UI_STRING");
            case ServiceType.PaxBoarding:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_PAXBOARDING_UI_STRING");
            case ServiceType.CargoLoaders:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_CARGOLOADERS_UI_STRING");
            // Load and unload use separate keys. For example, LuggageUNLoad maps to
            // SERVICE_TYPE_LUGGAGE_UNLOAD_UI_STRING and LuggageLoad maps to
            // SERVICE_TYPE_LUGGAGE_LOAD_UI_STRING, and the enum's UNLoad spelling does not carry
            // into the key.
            case ServiceType.LuggageUNLoad:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_LUGGAGE_UNLOAD_UI_STRING");
            case ServiceType.LuggageLoad:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_LUGGAGE_LOAD_UI_STRING");
            case ServiceType.Fueling:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_FUELING_UI_STRING");
            case ServiceType.Catering:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_CATERING_UI_STRING");
            case ServiceType.AfterflightCheck:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_AFTERFLIGHT_CHECK_UI_STRING");
            case ServiceType.PreflightCheck:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_PREFLIGHT_CHECK_UI_STRING");
            case ServiceType.CargoUNLoad:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_CARGO_UNLOAD_UI_STRING");
            case ServiceType.CargoLoad:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_CARGO_LOAD_UI_STRING");
            case ServiceType.MailUNLoad:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_MAIL_UNLOAD_UI_STRING");
            case ServiceType.MailLoad:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_MAIL_LOAD_UI_STRING");
            case ServiceType.Deicing:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_DEICING_UI_STRING");
            case ServiceType.GroundPowerOn:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_GROUND_POWER_ON_UI_STRING");
            case ServiceType.LavatoryDrainage:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_LAVATORY_DRAINAGE_UI_STRING");
            case ServiceType.WaterCartage:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_WATER_CARTAGE_UI_STRING");
            case ServiceType.Cleaning:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_CLEANING_UI_STRING");
            case ServiceType.Airstarter:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_AIRSTARTER_UI_STRING");
            case ServiceType.Pushback:
                return LocalizationManager.GetLocalized("SERVICE_TYPE_PUSHBACK_UI_STRING");
            // Any ServiceType value not listed above returns null without calling the localization
            // lookup. Callers showing the text must handle null, and each new member needs its own
            // case and key here.
            default:
                return null;
        }
    }
    /// <summary>
    /// Get completed service type string
    /// </summary>
    public static string GetUIString(this CombinedServiceType st)
    {
        // Unlike the switch above, the key is not written in the code. It is read from the
        // uiDescription of the entry that ServicesManager.staticServiceInfo holds for this
        // combined type, so changing a label means editing that data rather than this method.
        return LocalizationManager.GetLocalized(ServicesManager.staticServiceInfo[st].uiDescription);
    }
}
