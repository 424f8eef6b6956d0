/// <summary>
/// A plain enum with All as zero, the default value, followed by Load and Unload.
/// </summary>
public enum FacilityRole
{
	All		= 0,
	Load	= 1,
	Unload	= 2,
}
