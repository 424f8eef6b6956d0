/*
 * Tracks FinanceManager's current workflow as progress, updating only on workflow change
 * notifications; balance, rating and payment callbacks do nothing.
 */
using DrateLix.Utilities;
using UnityEngine;


public class WorkflowLimitTask : Task, FinanceManager.IFinancesObserver
{
    public void PlayerBalanceChanged(float newBalance)
    {
    }

    public void PlayerRatingChanged(float newRating)
    {
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
        // This uses currentWorkFlow rather than the cost, which CurrentWorkflowTask follows
        // instead.
        progress = currentWorkFlow;
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
    }

    protected override float GetUpdatedProgress()
    {
        return DependencyResolver.Get<FinanceManager>().currentWorkFlow;
    }

    protected override void Subscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    protected override void Unsubscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
}
