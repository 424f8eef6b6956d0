/*
 * Reward that unlocks the job speed boost named in info.
 */
using DrateLix.Utilities;

public class JobSpeedBoostReward : Reward {
    public override bool Apply() {
        return DependencyResolver.Get<LoadActor.Manager>(true).UnlockBoost(m_settings.info);
    }
}
