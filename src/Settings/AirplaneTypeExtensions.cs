/*
 * Splits a combined AirplaneType into its size and propulsion parts by masking, and maps each part
 * to a localized UI label.
 */
using DrateLix;

namespace Settings
{
public static class AirplaneTypeExtensions {
	public static AirplaneSettings.AirplaneSize GetAirplaneSize(this AirplaneSettings.AirplaneType e)
	{
		// Keeps the low nibble: JetMedium 0x42 & 0x0f = 0x2, which is Medium; None gives 0, which
		// matches no named size.
		return (AirplaneSettings.AirplaneSize)((int)e & (int)AirplaneSettings.AirplaneSize.MaskAll);
	}
	public static AirplaneSettings.AirplaneT GetAirplaneType(this AirplaneSettings.AirplaneType e)
	{
		// Keeps the high nibble: 0x42 & 0xf0 = 0x40, which is Jet.
		return (AirplaneSettings.AirplaneT)((int)e & (int)AirplaneSettings.AirplaneT.MaskAll);
	}

	public static string GetUIString(this AirplaneSettings.AirplaneT airplaneType)
	{
		// Only single flags or MaskAll match a case; any other combination, or 0, returns the
		// unlocalized "Unknown".
		switch (airplaneType)
		{
			case AirplaneSettings.AirplaneT.Prop:
				return LocalizationManager.GetLocalized("AIRPLANE_TYPE_PROP_UI_STRING");
			case AirplaneSettings.AirplaneT.Turbo:
				return LocalizationManager.GetLocalized("AIRPLANE_TYPE_TURBO_UI_STRING");
			case AirplaneSettings.AirplaneT.Jet:
				return LocalizationManager.GetLocalized("AIRPLANE_TYPE_JET_UI_STRING");
			case AirplaneSettings.AirplaneT.Sonic:
				return LocalizationManager.GetLocalized("AIRPLANE_TYPE_SONIC_UI_STRING");
			case AirplaneSettings.AirplaneT.MaskAll:
				return LocalizationManager.GetLocalized("AIRPLANE_TYPE_MASKALL_UI_STRING");
			default:
				return "Unknown";
		}
	}

	public static string GetUIString(this AirplaneSettings.AirplaneSize airplaneSize)
	{
		switch (airplaneSize)
		{
			case AirplaneSettings.AirplaneSize.Light:
				return LocalizationManager.GetLocalized("AIRPLANE_SIZE_LIGHT_UI_STRING");
			case AirplaneSettings.AirplaneSize.Medium:
				return LocalizationManager.GetLocalized("AIRPLANE_SIZE_MEDIUM_UI_STRING");
			case AirplaneSettings.AirplaneSize.Heavy:
				return LocalizationManager.GetLocalized("AIRPLANE_SIZE_HEAVY_UI_STRING");
			case AirplaneSettings.AirplaneSize.Super:
				return LocalizationManager.GetLocalized("AIRPLANE_SIZE_SUPER_UI_STRING");
			case AirplaneSettings.AirplaneSize.MaskAll:
				return LocalizationManager.GetLocalized("AIRPLANE_SIZE_MASKALL_UI_STRING");
			default:
				return "Unknown";
		}

	}
}
}
