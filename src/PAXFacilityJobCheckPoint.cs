/*
 * Implements the facility job steps for passengers at a check point, which is either a gate or a
 * staffed point. Preparing to load links the vehicle as the unload target of the facility actor,
 * lets a gate pass a group of the part's size or asks the staff to serve, and creates a count
 * blocker. FinishPart unlinks the target, closes the gate group and asks the staff to serve again.
 * Until the part is loaded, GetWorkAction only waits on that blocker; once it is loaded, it runs
 * job progress and then the blocker. Unload has the vehicle release one passenger per unit.
 */
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

/// <summary>
///     Facility job for passengers of the check point facility
/// </summary>
public class PAXFacilityJobCheckPoint : IFacilityJob, ActionJobProgress.IDelegate
{
    #region -------------------------------- Fields

    private BlockersManager m_blockersManager;
    /// <summary>
    /// The gate and checkPointStaff properties are casts of this single reference; whichever type
    /// it is not yields null.
    /// </summary>
    [SerializeField] private CheckPoint m_checkPoint;

    #endregion -------------------------------- Fields//

    #region -------------------------------- Properties

    public FacilityWithSlots facility { get; set; }

    public CheckPointGate gate => m_checkPoint as CheckPointGate;

    public CheckPointStaff checkPointStaff => m_checkPoint as CheckPointStaff;

    private BlockersManager blockersManager => m_blockersManager ?? (m_blockersManager = DependencyResolver.Get<BlockersManager>(true));

    #endregion -------------------------------- Properties//

    #region -------------------------------- Methods

    public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
    {
        int count = Mathf.Min(vehicle.capacity, jobDescription.unassigned);
        addedValue = count;
        return count;
    }

    public PreparationResult PrepareToLoad(JobPart part)
    {
        part.vehicle.PrepareToLoad();
        var loadActor = part.vehicle as ILoadActor;
        facility.loadActor.unloadTarget = loadActor;

        // Group size is the part's item span; for example, items 4 to 10 let a group of 6 pass.
        int count = part.endItemIndex - part.startItemIndex;

        if (gate != null)
        {
            gate.AllowGroupToPass(count);
        }

        if (checkPointStaff != null)
        {
            // Staff check points are only prompted to serve; they receive no count.
            checkPointStaff.TryToProvideService();
        }

        return new PreparationResult(part.vehicle.CreateCountBlocker(count).id);
    }

    public PreparationResult PrepareToUnload(JobPart part)
    {
        // Passing the flight id here lets a PAXLoadActor spawn passengers of the right flight
        // during unloading.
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
        var loadActor = part.vehicle as ILoadActor;
        // Clears the link only if it still points at this vehicle; a mismatch is logged, not
        // thrown.
        if (facility.loadActor.unloadTarget == loadActor)
        {
            facility.loadActor.unloadTarget = null;
        }
        else
        {
            Debug.LogError($"part is finished with wrong unload target");
        }

        if (gate != null)
        {
            gate.FinishGroup();
        }

        if (checkPointStaff != null)
        {
            checkPointStaff.TryToProvideService();
        }
    }

    public bool IsCargoEndLoading(JobPart part)
    {
        if (!(part.isFinished || part.isLoaded))
        {
            // Before the part is finished or loaded, this reports true at once rather than waiting
            // for a full vehicle.
            return true; //is being processed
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
        if (prep.isDefault)
        {
            throw new System.NotImplementedException();
        }

        // Before the part is loaded, the vehicle only waits on the blocker. If the blocker is
        // gone, it gets a wait action created with the current time instead.
        if (!jobPart.isLoaded)
        {
            if (blockersManager.TryGet(prep.data, out Blocker blocker))
            {
                return ActionBlocker.Create(blocker);
            }
            else
            {
                return ActionWait.Create(TimeManager.Now);
            }
        }

        // Here the blocker is fetched with Get rather than TryGet, so it is expected to still
        // exist once the part is loaded.
        Blocker foundBlocker = DependencyResolver.Get<BlockersManager>(true).Get(prep.data);
        var actions = new System.Collections.Generic.List<DrateLix.Game.Actions.Action>
        {
            ActionJobProgress.Create(this, jobPart, false),
            ActionBlocker.Create(foundBlocker)
        };

        return new ActionList<ILoadingVehicle>(vehicle, actions);
    }

    public DrateLix.Game.Actions.Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
    {
        // Rebuilds a saved action by entity type, recursing through this method for list children;
        // other types go to the staff default loader.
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

    public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
    {
        done = false;
        // Caps the delta at the part's remaining items; a delta of 4 with 1 remaining provides 1.
        return Mathf.Min(progressDelta, part.remainingItemsCount);
    }

    public void Unload(JobPart part, int startItemIndex, int progressDelta)
    {
        // The vehicle must be a load actor; it releases one passenger to the facility per unit of
        // progress.
        var loadActor = part.vehicle as ILoadActor;
        for (int i = 0; i < progressDelta; i++)
        {
            loadActor.UnloadActor(facility);
        }
    }

    public void Load(JobPart part, int startItemIndex, int progressDelta)
    {
    }

    #endregion -------------------------------- Methods
}
