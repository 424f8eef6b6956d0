/*
 * Reward that credits amount as mission-reward income and always succeeds. The income entry
 * carries a localized description formatted with the reward's name.
 */
using DrateLix.Utilities;
using UnityEngine;

public class MoneyReward : Reward {
    public override bool Apply() {

        string description = string.Format(LocalizationManager.GetLocalized("MONEY_REWARD_STRING"), m_settings.name);
        DependencyResolver.Get<FinanceManager>(true).AddFunds(m_settings.amount, FinanceManager.IncomeCategory.MissionReward, description, false);
        return true;
    }
}
