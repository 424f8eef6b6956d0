/*
 * Tracks ramp connectivity reported by StatisticsManager. Subscribe sets the goal from the current
 * ramp total, then each listener callback passes the connected count and the total to ChangeGoal.
 */
using DrateLix.Utilities;
using static UnityEngine.Mathf;

public class ConnectToRWY : Task
{
    protected override float GetUpdatedProgress()
    {
        return 0;
    }

    protected override void Subscribe()
    {
        var totalRamps = DependencyResolver.Get<StatisticsManager>().totalRamps;
        // Max keeps the goal at least 1 when there are no ramps.
        ChangeGoal(Max(1, totalRamps));

        DependencyResolver.Get<StatisticsManager>().AddRampListener(OnRampConnectivityChanged);
    }

    void OnRampConnectivityChanged(int connected, int total)
    {
        ChangeGoal(connected, Max(1, total));
    }

    protected override void Unsubscribe() => DependencyResolver.Get<StatisticsManager>().RemoveRampListener(OnRampConnectivityChanged);
}
