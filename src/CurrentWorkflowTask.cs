/*
 * Tracks FinanceManager's workflow cost as progress, reacting only to workflow change
 * notifications and ignoring balance, rating and payment callbacks.
 */
using DrateLix.Utilities;
using UnityEngine;

public class CurrentWorkflowTask : Task, FinanceManager.IFinancesObserver
{
    public void PlayerBalanceChanged(float newBalance)
    {
    }

    public void PlayerRatingChanged(float newRating)
    {
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
        // This takes the cost argument, not currentWorkFlow; WorkflowLimitTask follows the other
        // value.
        progress = workFlowCost;
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
    }

    protected override float GetUpdatedProgress()
    {
        return DependencyResolver.Get<FinanceManager>().workFlowCost;
    }

    protected override void Subscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    protected override void Unsubscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
}
