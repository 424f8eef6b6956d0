/*
 * Tracks whether the flight whose id is settings.info is scheduled, via ContractsManager contract
 * notifications. Scheduling it adds one, and unscheduling it, when it was scheduled, takes one
 * away.
 */
using DrateLix.Utilities;


public class ScheduleFlightTask : Task, ContractsManager.IContractsObserver
{
    public void ContractCanceled(string flightId, string airline)
    {
    }

    public void FlightUnscheduled(string flightId, string airline, bool wasScheduled)
    {
        // The wasScheduled check avoids subtracting for a flight that was never on the schedule.
        if (wasScheduled && flightId == settings.info)
        {
            progress--;
        }
    }

    public void FlightScheduled(string flightId, string airline)
    {
        if (flightId == settings.info)
        {
            progress++;
        }
    }

    public void FlightChanged(string flightId)
    {
    }

    void ContractsManager.IContractsObserver.ContractSigned(string flightId, string airline)
    {
    }

    protected override float GetUpdatedProgress()
    {
        var manager = DependencyResolver.Get<ContractsManager>();
        // Returns 1 only if a contract for the flight exists and the flight is not in the
        // unscheduled list, otherwise 0.
        return (manager.FindContractByFlightId(settings.info) == null || manager.unscheduledFlights.Contains(settings.info)) ? 0 : 1;
    }

    protected override void Subscribe() => ObserversManager<ContractsManager.IContractsObserver>.Add(this);

    protected override void Unsubscribe() => ObserversManager<ContractsManager.IContractsObserver>.Remove(this);

    public void FlightAttempted(string flightId, int attemptsLeft) { }
}
