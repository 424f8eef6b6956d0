/*
 * Reports settings.count as its updated progress and subscribes to no events, so nothing else in
 * this class changes it.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;


public class ConnectAllServices : Task
{
    protected override float GetUpdatedProgress()
    {
        return settings.count;
    }

    protected override void Subscribe()
    {
    }

    protected override void Unsubscribe()
    {
    }
}
