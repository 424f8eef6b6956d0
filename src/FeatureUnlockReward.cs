/*
 * Reward that parses info into a locked-feature category and name and unlocks that item. It
 * returns false when parsing yields null.
 */
using DrateLix.Game.Buildings;
using DrateLix.Utilities;

public class FeatureUnlockReward : Reward {
    public override bool Apply() {
        var res = global::Settings.LockedFeaturesSettings.Create(m_settings.info, string.Empty);

        if (res != null) {
            DependencyResolver.Get<LockManager>(true).UnlockItem(res.category, res.name);
            return true;
        }

        return false;
    }
}
