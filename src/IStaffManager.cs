/// <summary>
/// Provides API for accessing to staff managers data.
/// </summary>
public interface IStaffManager
{
    /// <summary>
    /// Returns how many staff members carry the given settings id.
    /// </summary>
    int GetStaffCountBySettingsId(string settingsId);
}
