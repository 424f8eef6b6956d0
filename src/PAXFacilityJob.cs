/*
 * Implements the facility job steps for passengers moving between a facility and a vehicle.
 * Preparing a part readies the vehicle, makes it the unload target of the facility's load actor,
 * passes the flight id to a PAXLoadActor, and creates a count blocker sized to the part.
 * FinishPart clears that target again. GetWorkAction pairs job progress with a blocker action for
 * that blocker, and LoadWorkAction rebuilds the same actions from saved entities. Load draws
 * passengers from the facility's load actor and starts a transfer for each, while Unload has the
 * vehicle release one passenger per unit.
 */
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;

/// <summary>
///     Facility job for passengers
/// </summary>
public class PAXFacilityJob : IFacilityJob, ActionJobProgress.IDelegate
{
    #region -------------------------------- Fields

    private PassengersManager m_passengerManager;

    #endregion -------------------------------- Fields//

    #region -------------------------------- Properties

    public FacilityWithSlots facility { get; set; }

    private PassengersManager passengerManager =>
        m_passengerManager ?? (m_passengerManager = DependencyResolver.Get<PassengersManager>(true));

    #endregion -------------------------------- Properties//

    #region -------------------------------- Methods

    /// <summary>
    ///     Is used for calculating amount of units of the job for the vehicle
    /// </summary>
    /// <param name="vehicle">Loading vehicle</param>
    /// <param name="jobDescription">Job description</param>
    /// <param name="addedValue">Occupied space</param>
    /// <returns>Amount of items</returns>
    public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
    {
        // Takes as many passengers as fit. Capacity 20 with 35 unassigned gives 20; with 8
        // unassigned it gives 8. Space used equals the count, since each passenger takes one unit.
        int count = Mathf.Min(vehicle.capacity, jobDescription.unassigned);
        addedValue = count;
        return count;
    }

    public PreparationResult PrepareToLoad(JobPart part)
    {
        part.vehicle.PrepareToLoad();
        var loadActor = part.vehicle as ILoadActor;
        // Passengers released by the facility's load actor are headed for this vehicle. FinishPart
        // clears this link later, but only if it still points at the same vehicle.
        facility.loadActor.unloadTarget = loadActor;

        PAXLoadActor paxLoadActor = facility.loadActor as PAXLoadActor;
        if (paxLoadActor != null)
        {
            paxLoadActor.flightId = part.flightId;
        }

        // The blocker counts the part's item span; for example, start 10 and end 25 gives 15. Its
        // id travels in the preparation result to GetWorkAction.
        int count = part.endItemIndex - part.startItemIndex;
        return new PreparationResult(part.vehicle.CreateCountBlocker(count).id);
    }

    public PreparationResult PrepareToUnload(JobPart part)
    {
        part.vehicle.PrepareToUnload();

        PAXLoadActor paxLoadActor = facility.loadActor as PAXLoadActor;
        if (paxLoadActor != null)
        {
            paxLoadActor.flightId = part.flightId;
        }

        var loadActor = part.vehicle as ILoadActor;
        facility.loadActor.unloadTarget = loadActor;
        int count = part.endItemIndex - part.startItemIndex;
        return new PreparationResult(part.vehicle.CreateCountBlocker(count).id);
    }

    public void FinishPart(JobPart part)
    {
        // There is nothing to unlink when the facility has no load actor.
        if (facility.loadActor == null)
        {
            return;
        }

        var loadActor = part.vehicle as ILoadActor;

        // Clears the link only if no other vehicle has taken it over since. A mismatch is logged,
        // not thrown.
        if (facility.loadActor.unloadTarget == loadActor)
        {
            facility.loadActor.unloadTarget = null;
        }
        else
        {
            Debug.LogError($"part is finished with wrong unload target");
        }
    }

    public bool IsCargoEndLoading(JobPart part)
    {
        // A full vehicle ends loading; once the part is finished or loaded, an empty vehicle ends
        // the step.
        if (!(part.isFinished || part.isLoaded))
        {
            return part.vehicle.holdingUnits == part.itemsCount;
        }
        else
        {
            return part.vehicle.holdingUnits == 0;
        }
    }

    public float GetLoadingTime(JobPart part)
    {
        return ActionJobProgress.GetLoadingTime(part, facility, DependencyResolver.Get<LoadActor.Manager>(true));
    }

    public void Cancel(JobDescription jobDescription)
    {
    }

    public DrateLix.Game.Actions.Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult prep)
    {
        // A default result carries no blocker id, so only the job progress action runs.
        if (prep.isDefault)
        {
            return ActionJobProgress.Create(this, jobPart, true);
        }
        else if (DependencyResolver.Get<BlockersManager>(true).TryGet(prep.data, out var blocker))
        {
            var actions = new System.Collections.Generic.List<DrateLix.Game.Actions.Action>
            {
                ActionJobProgress.Create(this, jobPart, false),
                ActionBlocker.Create(blocker)
            };

            return new ActionList<ILoadingVehicle>(vehicle, actions);
        }
        else
        {
            // If the blocker id no longer resolves, it falls back to job progress alone.
            return ActionJobProgress.Create(this, jobPart, false);
        }
    }

    public DrateLix.Game.Actions.Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
    {
        // Rebuilds a saved action by entity type. Lists recurse through this same method for each
        // child entity, and any other type goes to the staff default loader.
        switch (entity)
        {
            case ActionJobProgress.ActionJobProgressEntity jobProgressEntity:
                return ActionJobProgress.Create(this, jobProgressEntity);
            case ActionList<ILoadingVehicle>.ActionListEntity listEntity:
                return new ActionList<ILoadingVehicle>(vehicle, listEntity, LoadWorkAction);
            default:
                return AirfieldStaff.LoadDefault(vehicle, entity);
        }
    }

    public void Unload(JobPart part, int startItemIndex, int progressDelta)
    {
        // The vehicle itself must be a load actor here; it gives back one passenger per unit of
        // progress.
        var loadActor = part.vehicle as ILoadActor;
        for (int i = 0; i < progressDelta; i++)
        {
            loadActor.UnloadActor(facility);
        }
    }

    /// <summary>
    ///     For loading passengers to the vehicle which is serving the job
    /// </summary>
    /// <param name="part">Job part</param>
    /// <param name="startItemIndex">Index of the first item that the part has responsibility for</param>
    /// <param name="progressDelta">How many items will be loaded</param>
    public void Load(JobPart part, int startItemIndex, int progressDelta)
    {
        // Passengers come from the facility's load actor. If that actor is a PAXLoadActor, it is
        // told the flight first so it spawns passengers of that flight.
        ILoadActor loadActor = facility.loadActor;

        PAXLoadActor paxLoadActor = loadActor as PAXLoadActor;
        if (paxLoadActor != null)
        {
            paxLoadActor.flightId = part.flightId;
        }

        for (int i = 0; i < progressDelta; i++)
        {
            // Calling UnloadActor on the facility's actor yields the next passenger object to move
            // onto the vehicle.
            Passenger passenger = loadActor.UnloadActor(facility).GetComponent<Passenger>();

            ulong flightId = part.job.flightId;
            // A passenger already in a transfer strategy simply leaves the facility. One with no
            // strategy gets a new transfer toward the vehicle, is added to the flight's list, and
            // receives its flight data. Any other strategy is logged as an error and the passenger
            // is skipped.
            if (passenger.entity.strategy is Passenger.PaxTransferStrategy strategy)
            {
                strategy.UnloadFromFacility(facility);
            }
            else
            {
                if (passenger.entity.strategy == null)
                {
                    Passenger.PaxTransferStrategy transferStrategy = Passenger.PaxTransferStrategy.Create(facility, part.vehicle as ILoadActor, flightId, true);
                    var flightData = DependencyResolver.Get<FlightsDataManager>(true).Get(flightId);
                    passengerManager.AddToFlightList(flightId, passenger);
                    passenger.flightData = flightData;
                    Passenger.RunStrategy(passenger.GetEntity<Passenger.PassengersEntity>(), transferStrategy);
                }
                else
                {
                    Debug.LogError($"can't unload passenger -- wrong strategy {passenger.entity.strategy.GetType()}");
                }
            }
        }
    }

    public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
    {
        done = false;
        // Caps the delta at what the part still has left; a delta of 5 with 3 remaining provides
        // 3.
        return Mathf.Min(progressDelta, part.remainingItemsCount);
    }

    #endregion -------------------------------- Methods
}
