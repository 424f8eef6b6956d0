/*
 * Implements the facility job steps for baggage. It works out how many bags of a flight fit a
 * vehicle, moves bag objects into a baggage tug or a universal carrier on load, and takes units
 * off the vehicle on unload. Bag objects come from the transferable-objects manager, looked up by
 * flight and by the baggage type the dispatcher derives from the job type. ActionJobProgress
 * drives the work, calling back into Load, Unload and the other delegate methods with item indexes
 * and deltas. Cancelling removes all transferable objects held for the flight.
 */
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

/// <summary>
///     Facility job for delivering luggage from baggage tug
/// </summary>
public class LuggageFacilityJob : IFacilityJob, ActionJobProgress.IDelegate
{
    #region -------------------------------- Fields

    private TransferableObjectsManager m_transferableObjectsManager;

    #endregion -------------------------------- Fields//

    #region -------------------------------- Properties

    public FacilityWithSlots facility { get; set; }

    /// <summary>
    /// Resolves the manager from DependencyResolver on first access and reuses the cached instance
    /// after that.
    /// </summary>
    private TransferableObjectsManager transferableObjectsManager =>
        m_transferableObjectsManager ?? (m_transferableObjectsManager = DependencyResolver.Get<TransferableObjectsManager>(true));

    #endregion -------------------------------- Properties//

    #region -------------------------------- Methods

    /// <summary>
    /// Walks the flight's bags from the first unassigned index up to the requested count, packing
    /// them by occupied space until the next one no longer fits. It returns the number of pieces
    /// and puts the space used in addedValue. Example: capacity 10 with bags of space 4, 4, 4 fits
    /// two bags, so it returns 2 with addedValue 8.
    /// </summary>
    public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
    {
        ILoadingVehicle loadingVehicle = vehicle;

        int assigned = jobDescription.assigned;
        int requested = jobDescription.requested;

        Debug.Log($"assigned from {assigned}, to {requested}");
        int capacity = Mathf.FloorToInt(loadingVehicle.capacity);
        int piecesCount = 0;
        int occupiedSpace = 0;

        var objects = transferableObjectsManager.GetTransferableObjects(jobDescription.flightId, FlightDispatcher.GetBaggageType(jobDescription.jobType));

        // With no bags for the flight, nothing is counted and both results are 0.
        if (objects.Count > 0)
        {
            for (int i = assigned; i < requested; i++)
            {
                int space = objects[i].OccupiedSpace;
                // Stops at the first bag that does not fit instead of skipping it, so bags are
                // always taken in list order.
                if (capacity < space)
                {
                    break;
                }

                capacity -= space;
                occupiedSpace += space;
                piecesCount++;
            }
        }

        addedValue = occupiedSpace;
        return piecesCount;
    }

    /// <summary>
    /// Only readies the vehicle and returns the default preparation result; GetWorkAction here does
    /// not inspect it.
    /// </summary>
    public PreparationResult PrepareToLoad(JobPart part)
    {
        part.vehicle.PrepareToLoad();
        return PreparationResult.Default;
    }

    public PreparationResult PrepareToUnload(JobPart part)
    {
        part.vehicle.PrepareToUnload();
        return PreparationResult.Default;
    }

    public void FinishPart(JobPart part)
    {
    }

    /// <summary>
    ///     For unloading the luggage from the part
    /// </summary>
    /// <param name="part">Job part</param>
    /// <param name="startItemIndex">Index of the first item of the part</param>
    /// <param name="progressDelta">Amount of items that should be loaded</param>
    public void Unload(JobPart part, int startItemIndex, int progressDelta)
    {
        // For each unit taken off, a universal carrier first hands one object from its current
        // worker to the facility. Then the vehicle drops one unit from its count.
        for (int i = 0; i < progressDelta; i++)
        {
            AirfieldUniversalCarrier universalCarrier = part.vehicle as AirfieldUniversalCarrier;
            if (universalCarrier != null)
            {
                universalCarrier.GetCurrentJobWorker<ILoadActor>().UnloadActor(facility);
            }
            part.vehicle.UnloadUnit();
        }
    }

    /// <summary>
    ///     For loading the luggage in the part
    /// </summary>
    /// <param name="part">Job part</param>
    /// <param name="startItemIndex">Index of the first item of the part</param>
    /// <param name="progressDelta">Amount of items that should be loaded</param>
    public void Load(JobPart part, int startItemIndex, int progressDelta)
    {
        // Bags for this part are picked by position: for each step of progressDelta, item
        // startItemIndex + i of the flight's list is used.
        var objects = transferableObjectsManager.GetTransferableObjects(part.flightId, FlightDispatcher.GetBaggageType(part.job.jobType));

        if (objects.Count == 0)
        {
            Debug.LogWarning("no luggage");
        }
        // Any vehicle that is not a baggage tug is treated as a universal carrier in the loop
        // below.
        AirfieldBaggageTug baggageTug = part.vehicle as AirfieldBaggageTug;
        AirfieldUniversalCarrier universalCarrier = part.vehicle as AirfieldUniversalCarrier;

        for (int i = 0; i < progressDelta; i++)
        {
            TransferableObject transferableObject = objects[startItemIndex + i];

            // Moves the bag to the default layer before it is attached to the vehicle.
            ObjectLayersManager.SetLayerRecursively(transferableObject.gameObject, ObjectLayersManager.DefaultLayer);

            if (baggageTug != null)
            {
                baggageTug.AddLuggage(transferableObject);
            }
            else
            {
                universalCarrier.GetCurrentJobWorker<ILoadActor>().LoadActor(transferableObject.gameObject);
            }
        }

        // Only the carrier's unit count is raised here, once for the whole batch.
        if (universalCarrier != null)
        {
            universalCarrier.LoadUnits(progressDelta);
        }
    }

    /// <summary>
    /// While the part is neither finished nor loaded, loading ends when the vehicle holds all of
    /// the part's items. After that, the step ends when the vehicle is empty again.
    /// </summary>
    public bool IsCargoEndLoading(JobPart part)
    {
        if (!(part.isFinished || part.isLoaded))
        {
            return part.vehicle.holdingUnits == part.itemsCount;
        }
        else
        {
            return part.vehicle.holdingUnits == 0;
        }
    }

    /// <summary>
    /// Delegates to the shared loading-time calculation, passing this facility and the load actor
    /// manager.
    /// </summary>
    public float GetLoadingTime(JobPart part)
    {
        return ActionJobProgress.GetLoadingTime(part, facility, DependencyResolver.Get<LoadActor.Manager>(true));
    }

    /// <summary>
    /// Passes the requested delta through unchanged and never reports done, so units are not capped
    /// here.
    /// </summary>
    public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
    {
        done = false;
        return progressDelta;
    }

    public void Cancel(JobDescription jobDescription)
    {
        transferableObjectsManager.RemoveAllFor(jobDescription.flightId, true);
    }

    /// <summary>
    /// Ignores prepData and always builds a plain job-progress action with the true flag.
    /// </summary>
    public DrateLix.Game.Actions.Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult prepData)
    {
        return ActionJobProgress.Create(this, jobPart, true);
    }

    /// <summary>
    /// Expects a job-progress entity; a saved entity of any other type fails the cast.
    /// </summary>
    public DrateLix.Game.Actions.Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
    {
        return ActionJobProgress.Create(this, (ActionJobProgress.ActionJobProgressEntity)entity);
    }

    #endregion -------------------------------- Methods
}
