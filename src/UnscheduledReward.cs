/*
 * Reward that raises the unscheduled flight allowance by amount and always succeeds.
 */
using DrateLix.Utilities;

public class UnscheduledReward : Reward {
    public override bool Apply() {
        DependencyResolver.Get<ContractsManager>(true).IncreaseUnscheduledFlightsBy(m_settings.amount);
        return true;
    }
}
