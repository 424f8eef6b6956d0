/*
 * Follows the player's rating as task progress by observing FinanceManager; only rating changes
 * are handled, and the balance, workflow and payment callbacks do nothing.
 */
using DrateLix.Utilities;
using UnityEngine;


public class AchieveRatingTask : Task, FinanceManager.IFinancesObserver
{
    public void PlayerBalanceChanged(float newBalance)
    {
    }

    public void PlayerRatingChanged(float newRating)
    {
        // The float rating is rounded to the nearest integer, so a rating of 4.6 gives progress 5.
        progress = Mathf.RoundToInt(newRating);
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
    }

    protected override float GetUpdatedProgress()
    {
        return DependencyResolver.Get<FinanceManager>().playerRating;
    }

    protected override void Subscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    protected override void Unsubscribe() => ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
}
