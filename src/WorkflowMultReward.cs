/*
 * Reward that raises the finance manager's workflow multiplier by amount and always succeeds.
 */
using DrateLix.Utilities;

public class WorkflowMultReward : Reward {
    public override bool Apply() {
        DependencyResolver.Get<FinanceManager>(true).IncreaseWorkFlowMult(m_settings.amount);
        return true;
    }
}
