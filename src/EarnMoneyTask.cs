using DrateLix.Utilities;
using UnityEngine;


/// <summary>
/// Progress is the balance gained since activation, not cumulative earnings, so spending lowers it.
/// </summary>
public class EarnMoneyTask : Task, FinanceManager.IFinancesObserver
{
    public void PlayerBalanceChanged(float newBalance)
    {
        // Example: a balance of 1234.6 after 1000 at activation gives progress 235.
        progress = Mathf.RoundToInt(newBalance) - m_entity.initialProgress;
    }

    public void PlayerRatingChanged(float newRating)
    {
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
    }

    /// <summary>
    /// Returns the unrounded balance.
    /// </summary>
    protected override float GetUpdatedProgress()
    {
        return DependencyResolver.Get<FinanceManager>().entity.playerBalance;
    }

    protected override void Subscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    protected override void Unsubscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
}
