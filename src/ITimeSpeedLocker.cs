/// <summary>
/// Told when a time speed type becomes locked or unlocked.
/// </summary>
public interface ITimeSpeedLocker
{
    void TimeSpeedLocked(DrateLix.Time.SpeedType type, bool locked);
}
