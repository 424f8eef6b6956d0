/*
 * A task whose progress counts the signed, signable contracts held with the company named in
 * settings.info. Activate sets the starting count from the ContractsManager. While registered as a
 * contracts observer, the task adds one on each matching ContractSigned and subtracts one on each
 * matching ContractCanceled, and ignores the other callbacks.
 */
using System.Linq;
using DrateLix.Utilities;

public class SignContractTask : Task, ContractsManager.IContractsObserver
{
    /// <summary>
    /// Uses the same filter as ContractSigned, so signing and then cancelling the same contract
    /// leaves the count unchanged.
    /// </summary>
    public void ContractCanceled(string flightId, string airline) {
        if (airline == settings.info && DependencyResolver.Get<ContractsManager>(true).FindContractById(flightId, false).settings.isSignable) {
            progress--;
        }
    }

    public void FlightUnscheduled(string flightId, string airline, bool wasScheduled) {
    }

    public void FlightScheduled(string flightId, string airline) {
    }

    public void ContractSigned(string flightId, string airline) {
        if (airline == settings.info && DependencyResolver.Get<ContractsManager>(true).FindContractById(flightId, false).settings.isSignable) {
            progress++;
        }
    }

    public void FlightChanged(string flightId) {
    }

    protected override float GetUpdatedProgress() {
        return 0;
    }

    public override void Activate()
    {
        base.Activate();
        // Counts the contracts that are already signed, so progress starts from the current state
        // rather than from zero.
        var listOfSignedContracts = DependencyResolver.Get<ContractsManager>(true).contracts.ToList()
            .FindAll(contract => contract.settings.isSignable &&
                                 contract.state == Contract.State.signed &&
                                 contract.settings.companyName == settings.info);
        
        int numActiveContracts = listOfSignedContracts.Count();
        progress = numActiveContracts;
    }

    protected override void Subscribe()
    {
        ObserversManager<ContractsManager.IContractsObserver>.Add(this);
    }

    protected override void Unsubscribe()
    {
        ObserversManager<ContractsManager.IContractsObserver>.Remove(this);
    }

    public void FlightAttempted(string flightId, int attemptsLeft)
    {}
}
