/*
 * Reward that ceases the operational effect named in info and returns the manager's result.
 */
using DrateLix.Game;
using DrateLix.Utilities;

public class RemoveOperationEffectReward : Reward {
    public override bool Apply() {
        return DependencyResolver.Get<OperationalManager>(true).CeaseEffect(m_settings.info);
    }
}
