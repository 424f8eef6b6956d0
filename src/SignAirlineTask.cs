/*
 * Task that completes when the airline named in info reaches tier one. Activate checks the current
 * tier and, if it is one, fills progress to the entity's goal. Later airline updates fill progress
 * to settings.count, but only while progress is still zero.
 */
using DrateLix.Utilities;

public class SignAirlineTask : Task, AirlinesManager.IObserver 
{
    protected override float GetUpdatedProgress() {
        return 0;
    }

    public void AirlineTierAvailable(Airline airline) {}

    public void AirlineUpdated(Airline airline) {
        if (airline.name == settings.info && airline.currentTierNumber == 1 && progress == 0) {
            progress = settings.count;
        }
    }

    public override void Activate() {
        base.Activate();
        if (DependencyResolver.Get<AirlinesManager>(true).airlines[settings.info].currentTierNumber == 1) {
            progress = m_entity.goal;
        }
    }

    protected override void Subscribe()
    {
        ObserversManager<AirlinesManager.IObserver>.Add(this);
    }

    protected override void Unsubscribe()
    {
        ObserversManager<AirlinesManager.IObserver>.Remove(this);
    }
}
