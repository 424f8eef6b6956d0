/*
 * Task that counts runway switches into a target direction parsed from the settings info.
 * Subscribe parses the direction and hooks the runway manager's switch event. Activate seeds
 * progress with the number of runways currently in that direction, and each later switch into it
 * adds one.
 */
using DrateLix.Game.Buildings;
using Direction = DrateLix.Game.Buildings.NewRunWay.Direction;
using DrateLix.Utilities;
using UnityEngine;

public class ChangeRunwayModeTask : Task
{
    Direction m_targetDirection;

    /// <summary>
    /// Returns zero because progress is driven by Activate and the switch event rather than
    /// recomputed.
    /// </summary>
    protected override float GetUpdatedProgress()
    {
        return 0;
    }

    public override void Activate()
    {
        base.Activate();
        progress = DependencyResolver.Get<RunwaysManager>(true).GetExactNumberWithDirection(m_targetDirection);
    }

    protected override void Subscribe()
    {
        m_targetDirection = ParseFromSettings(settings.info);

        DependencyResolver.Get<RunwaysManager>(true).runwayDirectionSwitched += OnRunwayDirectionSwitched;
    }

    protected override void Unsubscribe()
    {
        DependencyResolver.Get<RunwaysManager>(true).runwayDirectionSwitched -= OnRunwayDirectionSwitched;
    }

    private Direction ParseFromSettings(string str)
    {
        // On a failed parse the error is logged and result keeps the enum's default value, so the
        // task then tracks that direction.
        if (!System.Enum.TryParse(str, out Direction result))
        {
            Debug.LogError($"not a runway direction {str} should be one of {Direction.Arrival} {Direction.Departure}");
        }

        return result;
    }

    private void OnRunwayDirectionSwitched(IRunway arg1, Direction oldDirection, Direction newDirection)
    {
        // Switches away from the target direction never lower progress.
        if (newDirection == m_targetDirection)
        {
            progress++;
        }
    }
}
