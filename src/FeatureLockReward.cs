/*
 * Reward that parses info into a locked-feature category and name and locks that item. It returns
 * false when parsing yields null.
 */
using DrateLix.Game.Buildings;
using DrateLix.Utilities;

public class FeatureLockReward : Reward {
    public override bool Apply() {
        var res = global::Settings.LockedFeaturesSettings.Create(m_settings.info, string.Empty);
        
        if (res != null) {
            DependencyResolver.Get<LockManager>(true).LockItem(res.category, res.name);
            return true;
        }

        return false;
    }
}
