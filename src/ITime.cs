/// <summary>
/// Receives pause and resume calls, and time speed changes with both the speed type and its value.
/// </summary>
public interface ITime
{
    void OnPause();
    void OnResume();
    void TimeSpeedHasBeenChanged(DrateLix.Time.SpeedType speedType, float timeSpeed);
}
