/*
 * Reward that applies the operational effect named by its info setting and returns the operational
 * manager's result.
 */
using DrateLix.Game;
using DrateLix.Utilities;

public class ApplyOperationEffectReward : Reward {
    public override bool Apply() {
        return DependencyResolver.Get<OperationalManager>(true).ApplyEffect(m_settings.info);
    }
}
