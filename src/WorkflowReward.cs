/*
 * Reward that raises the finance manager's workflow by amount and always succeeds.
 */
using DrateLix.Utilities;

public class WorkflowReward : Reward {
    public override bool Apply() {
        DependencyResolver.Get<FinanceManager>(true).IncreaseWorkFlow(m_settings.amount);
        return true;
    }
}
