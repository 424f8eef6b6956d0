/// <summary>
/// Single method that returns a settings id string.
/// </summary>
public interface ISettingsIdProvider
{
    string GetSettingsId();
}
