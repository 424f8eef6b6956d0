/*
 * Task that counts scheduled flights for the airline named in info. Activate looks at signed
 * contracts of that company whose schedule type isn't on-demand. It counts their flight sequences
 * that are currently in the scheduled state. As a contracts observer the task then adds one per
 * flight scheduled for that airline. It subtracts one per unscheduling of a flight that had been
 * scheduled. The callbacks match by airline alone, without Activate's contract filters.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Utilities;

public class ScheduleAirlineFlightsTask : Task, ContractsManager.IContractsObserver
{
    public void ContractCanceled(string flightId, string airline) { }
    public void FlightUnscheduled(string flightId, string airline, bool wasScheduled) {
        // An unscheduling with wasScheduled false leaves the count alone, since nothing live was
        // removed.
        if (wasScheduled && airline == settings.info) {
            progress--;
        }
    }

    public void FlightScheduled(string flightId, string airline) {
        if (airline == settings.info) {
            progress++;
        }
    }
    public void ContractSigned(string flightId, string airline) { }
    public void FlightChanged(string flightId) { }

    public override void Activate()
    {
        base.Activate();

        var manager = DependencyResolver.Get<ContractsManager>(true);

        // For example, two matching contracts with three and two sequences, of which four are
        // scheduled, start progress at 4.
        List<Contract> contracts = manager.contracts.Where(
            c => c.settings.companyName == settings.info &&
            c.settings.scheduleType != Settings.ScheduleType.OnDemand &&
            c.state == Contract.State.signed
        ).ToList();

        int result = 0;

        foreach (Contract contract in contracts)
        {
            foreach (Contract.FlightSequence flightSequence in contract.settings.flightSequences)
            {
                ContractsManager.FlightSequence sequence = manager.GetSequence(flightSequence.flightId);
                if (sequence.state == ContractsManager.FlightSequence.State.scheduled)
                {
                    result++;
                }
            }
        }

        progress = result;
    }

    /// <summary>
    /// Returns zero because progress comes only from Activate and the observer callbacks.
    /// </summary>
    protected override float GetUpdatedProgress()
    {
        return 0;
    }

    protected override void Subscribe() {
        ObserversManager<ContractsManager.IContractsObserver>.Add(this);
    }

    protected override void Unsubscribe() {
        ObserversManager<ContractsManager.IContractsObserver>.Remove(this);
    }

    public void FlightAttempted(string flightId, int attemptsLeft) { }
}
