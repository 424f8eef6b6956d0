/*
 * Reward that raises the contract manager's maximum flight number by amount and always succeeds.
 */
using DrateLix.Utilities;

public class IncreaseMaxFlightNumberReward : Reward 
{
    public override bool Apply()
    {
        DependencyResolver.Get<ContractsManager>(true).IncreaseMaxFlightNumber(m_settings.amount);
        return true;
    }
}
