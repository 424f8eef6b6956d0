/*
 * Reward that unlocks several job speed boosts listed in info.
 */
using DrateLix.Utilities;

public class JobSpeedBoostRewardList : Reward {
    public override bool Apply() {
        var manager = DependencyResolver.Get<LoadActor.Manager>(true);
        var res = true;
        // Each comma-separated name is trimmed and unlocked. The &= keeps going after a failure,
        // so the result is true only if all unlocks succeed.
        foreach(var s in m_settings.info.Split(',')) {
            res &= manager.UnlockBoost(s.Trim());
        }
        return res;
    }
}
