/*
 * Drives one vehicle through a facility's load or unload job as a saved state machine. It reserves
 * a slot, retrying every two minutes, and runs the facility's entry action. Then it runs the
 * facility job's work action, polls once a minute until the job reports the cargo part finished,
 * and runs the exit action before freeing the slot. Each step sets entity.actorState and starts
 * one nested action; NestedActionHasBeenDone reads that state to choose the next step, and
 * LoadAction uses it to rebuild the nested action from a save. jobPart.isLoaded decides between
 * giving cargo to the facility and taking cargo from it.
 */
using System;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;


public class ActionLoading : ActionWithAction
{
    /// <summary>
    /// Stored in the entity, so the state names both the step in progress and which nested action
    /// LoadAction must rebuild; a new entity starts at MovingToFacility.
    /// </summary>
    public enum ActorState
    {
        MovingToFacility,   // from warehouse building or somewhere else
        WaitingForSlot,     // cannot find slot now free - waiting for a moment
        MoveToSlot,         // position before facility
        Load,               // load in progress
        Unload,             // unload in progress
        WaitForLoadFinish,  
        MoveToExit,         // position after facility

        Done                // final state
    }

    #region code style entity

    /// <summary>
    /// Typed view of the base entity; everything that must survive a save is kept there rather than
    /// in the private fields.
    /// </summary>
    public new ActionLoadingEntity entity => GetEntity<ActionLoadingEntity>();

    [Serializable]
    public class ActionLoadingEntity : ActionWithActionEntity
    {
        public ActorState actorState = ActorState.MovingToFacility;
        /// <summary>
        /// Set from jobPart.flightId at creation and passed to facility.IsAborted to detect a
        /// cancelled flight before any work starts.
        /// </summary>
        public ulong cargoId = 0;
        public JobPart jobPart;
        /// <summary>
        /// Slot index returned by ReserveSlot; it is only meaningful after TryMoveIn succeeds, and
        /// it is handed back through FreeSlot when the vehicle leaves.
        /// </summary>
        public int reservedSlot;
        /// <summary>
        /// The facility is saved as its entity id and resolved again through FacilitiesManager in
        /// the constructor, so the save holds no object reference.
        /// </summary>
        public ulong facility;

        /// <summary>
        /// Created lazily by GetBlockerForState while the vehicle is still approaching or entering,
        /// and completed and cleared once work at the slot begins.
        /// </summary>
        public Blocker blocker;


        public ActionLoadingEntity(ILoadFacility_New facility, JobPart jobPart)
        {
            this.facility = facility.entityId;
            this.jobPart = jobPart;
        }
    }
    #endregion


    /// <summary>
    /// Runtime references rebuilt by the constructor from the executor argument and the saved
    /// facility id; they are not part of the entity.
    /// </summary>
    private ILoadingVehicle m_executor;
    private ILoadFacility_New facility ;


    #region creation
    public static ActionLoading Create(ILoadFacility_New facility, ILoadingVehicle vehicle, JobDescription jobDescription)
    {
        // The job description hands out the part of the job that belongs to this vehicle,
        // including its flight id and item range.
        var jobPart = jobDescription.GetJobPart(vehicle);

        var entity = new ActionLoadingEntity(facility, jobPart) {cargoId = jobPart.flightId};

        return new ActionLoading(vehicle, entity);
    }

    // load from save 
    public static ActionLoading Create(ILoadingVehicle vehicle, ActionLoadingEntity entity)
    {
        return new ActionLoading(vehicle, entity);
    }

    public ActionLoading(ILoadingVehicle executor, ActionLoadingEntity entity) : base(entity)
    {
        m_executor = executor;
        facility = DependencyResolver.Get<FacilitiesManager>().FacilityWithId(entity.facility);
    }

    protected override void SetupAsNew()
    {
        base.SetupAsNew();
        // A new action starts straight away with a slot reservation attempt.
        TryMoveIn();
    }
    #endregion

    protected override void NestedActionHasBeenDone(Action action)
    {
        base.NestedActionHasBeenDone(action);

        // The state names the nested action that just finished, so each case picks the step that
        // follows it.
        switch (entity.actorState)
        {
            // Both states end in another reservation attempt; after a failed attempt Wait sets
            // WaitingForSlot, so the vehicle retries every two minutes until a slot frees.
            case ActorState.MovingToFacility:
            case ActorState.WaitingForSlot:
                TryMoveIn();
                break;

            case ActorState.MoveToSlot:
                // A loaded vehicle gives its cargo to the facility (unload), and an empty one
                // takes cargo from it (load).
                if (entity.jobPart.isLoaded)
                    GivingFacility();
                else                
                    TakingFacility();
                break;

            case ActorState.Unload:
                {
                    // The work action can end before the facility job reports the part complete;
                    // TryFinishUnload then rechecks and falls back to the one-minute polling loop.
                    if(facility.facilityJob.IsCargoEndLoading(entity.jobPart)) 
                    {
                        facility.facilityJob.FinishPart(entity.jobPart);
                        entity.jobPart.Finished();
                        m_executor.FinishUnload();
                        MoveOut();
                    } 
                    else
                    {
                        TryFinishUnload();
                    }
                }
                break;

            case ActorState.Load:
                {
                    if(facility.facilityJob.IsCargoEndLoading(entity.jobPart))
                    {
                        facility.facilityJob.FinishPart(entity.jobPart);
                        // The end index comes from what the vehicle actually holds: a part
                        // starting at item 4 with 3 units held gets endItemIndex 7.
                        entity.jobPart.endItemIndex = entity.jobPart.startItemIndex + m_executor.holdingUnits;
                        entity.jobPart.Loaded();
                        m_executor.FinishLoad();
                        MoveOut();
                    }
                    else
                    {
                        WaitForCargo();
                    }
                }
                break;

            case ActorState.WaitForLoadFinish:
                // While polling, isLoaded picks which completion check to repeat, matching the
                // giving or taking choice made on arrival; each check either finishes the part and
                // moves out or waits another minute.
                if (entity.jobPart.isLoaded)
                    TryFinishUnload();
                else
                    TryFinishLoad();
                break;

            case ActorState.MoveToExit:
                // The slot is only freed after the exit action has finished, so it stays reserved
                // until the vehicle has left.
                facility.FreeSlot(entity.reservedSlot);
                Done();
                break;
        }
    }


    private void TryMoveIn()
    {
        // A negative result means no slot is free for this job part.
        var slot = facility.ReserveSlot(entity.jobPart);
        if (slot >= 0)
        {
            entity.reservedSlot = slot;
            MoveIn(entity.reservedSlot);
        }
        else
        {
            Wait();
        }
    }

    private void TryFinishUnload()
    {
        if(facility.facilityJob.IsCargoEndLoading(entity.jobPart))
        {
            facility.facilityJob.FinishPart(entity.jobPart);
            entity.jobPart.Finished();
            m_executor.FinishUnload();
            MoveOut();
        }
        else
        {
            WaitForCargo();
        }
    }


    /// <summary>
    /// Returns a pending blocker during the approach, slot-wait and entry states and an already
    /// completed one in every other state. The pending blocker is kept in the entity, so repeated
    /// calls return the same one until GivingFacility or TakingFacility completes it.
    /// </summary>
    public Blocker GetBlockerForState()
    {
        var blockersManager = DependencyResolver.Get<BlockersManager>();

        if (entity.actorState == ActorState.MovingToFacility || 
            entity.actorState == ActorState.WaitingForSlot || 
            entity.actorState == ActorState.MoveToSlot)
        {
            if(entity.blocker == null)
            {
                entity.blocker = blockersManager.CreateBlocker("action loading");
            }

            return entity.blocker;
        }
        else
        {
            return blockersManager.CreateCompletedBlocker();
        }
    }


    /// <summary>
    /// Same completion check as the Load case in NestedActionHasBeenDone, reached here from the
    /// polling loop.
    /// </summary>
    private void TryFinishLoad()
    {
        if (facility.facilityJob.IsCargoEndLoading(entity.jobPart))
        {
            facility.facilityJob.FinishPart(entity.jobPart);
            entity.jobPart.endItemIndex = entity.jobPart.startItemIndex + m_executor.holdingUnits;
            entity.jobPart.Loaded();
            m_executor.FinishLoad();
            MoveOut();
        }
        else
        {
            WaitForCargo();
        }
    }

    

    /// <summary>
    /// Polls once per game minute; when the wait ends, the WaitForLoadFinish case reruns the
    /// matching completion check.
    /// </summary>
    private void WaitForCargo()
    {
        entity.actorState = ActorState.WaitForLoadFinish;
        RunAction(ActionWait.Create(DrateLix.Time.TimeManager.Now.AddMinutes(1.0f)));
    }

    private void TakingFacility()
    {
        if (entity.blocker != null)
        {
            // Completing the blocker at this point releases anything waiting on GetBlockerForState
            // once the vehicle has reached its slot.
            entity.blocker.Complete();
            entity.blocker = null;
        }

        // Set before the work action starts, so an interruption from here on makes Stop release
        // the part, and a save rebuilds the work action.
        entity.actorState = ActorState.Load;
        // For an aborted flight no work is done: the part is marked finished and the vehicle
        // leaves.
        if (!facility.IsAborted(entity.cargoId))
        {
            var prepareResult = facility.facilityJob.PrepareToLoad(entity.jobPart);

            var action = facility.facilityJob.GetWorkAction(m_executor, entity.jobPart, prepareResult);

            if (action != null)
            {
                RunAction(action);
                return;
            }

            // With no work action there is nothing to wait for, so the vehicle heads for the exit
            // at once.
            MoveOut();
            return;
        }

        entity.jobPart.Finished();
        MoveOut();
    }

    public override void Stop(bool quiet)
    {
        base.Stop(quiet);

        if(Global.isClearing) return; // Unload isFinish can use complex logic not possible on Application quit: CargoConveyor Load 

        // The vehicle was stopped mid-work, so the facility job and the vehicle are both told that
        // this part has ended.
        if (entity.actorState == ActorState.Load)
        {
            facility.facilityJob.FinishPart(entity.jobPart);
            m_executor.FinishLoad();
        }
        else if (entity.actorState == ActorState.Unload)
        {
            facility.facilityJob.FinishPart(entity.jobPart);
            m_executor.FinishUnload();
        }
    }

    private void GivingFacility()
    { 
        if (entity.blocker != null)
        {
            entity.blocker.Complete();
            entity.blocker = null;
        }

        entity.actorState = ActorState.Unload;
        if (!facility.IsAborted(entity.cargoId))
        {
            var prepareResult = facility.facilityJob.PrepareToUnload(entity.jobPart);

            var action = facility.facilityJob.GetWorkAction(m_executor, entity.jobPart, prepareResult);

            if (action != null)
            {
                RunAction(action);
                return;
            }

            MoveOut();
            return;
        }
        else
        {
            // When the flight is aborted, a bus empties itself at this facility at once before the
            // part is marked finished.
            if(m_executor is AirfieldBus)
                (m_executor as AirfieldBus)?.UnloadAllImmediately(facility as FacilityWithSlots);
        }
            
        entity.jobPart.Finished();
        MoveOut();
    }


    private void MoveIn(int slot)
    {
        entity.actorState = ActorState.MoveToSlot;
        // The facility may supply no entry action; work then starts immediately without a movement
        // step.
        var entryAction = facility.GetEntryAction(m_executor, entity.reservedSlot);
        if (entryAction != null)
        {
            RunAction(entryAction);
        }
        else
        {
            if (entity.jobPart.isLoaded)
                GivingFacility();
            else
                TakingFacility();
        }
    }

    private void Wait()
    {
        entity.actorState = ActorState.WaitingForSlot;
        RunAction(ActionWait.Create(DrateLix.Time.TimeManager.Now.AddMinutes(2)));
    }

    private void MoveOut()
    {
        // FinishLoad is called on every exit, whether the vehicle loaded or unloaded.
        m_executor.FinishLoad();
        entity.actorState = ActorState.MoveToExit;
        // Without an exit action, the slot is freed and the action ends here instead of in the
        // MoveToExit case.
        var exitAction = facility.GetExitAction(m_executor, entity.reservedSlot);
        if (exitAction != null)
        {
            RunAction(exitAction);
        }
        else
        {
            facility.FreeSlot(entity.reservedSlot);
            Done();
        }
    }

    /// <summary>
    /// Rebuilds the nested action after a save is loaded; the saved state decides both the action
    /// type and the cast. Done has no case and gives null.
    /// </summary>
    protected override Action LoadAction(Action.ActionEntity actionEntity)
    {
        switch (entity.actorState)
        {
            case ActorState.MovingToFacility:
                return facility.LoadApproachAction(m_executor, actionEntity);
            
            case ActorState.MoveToSlot:
                return facility.LoadEntryAction(m_executor, actionEntity);

            case ActorState.MoveToExit:
                return facility.LoadExitAction(m_executor, actionEntity);

            case ActorState.Load:
            case ActorState.Unload:
                    return facility.facilityJob.LoadWorkAction(m_executor, actionEntity);

            case ActorState.WaitingForSlot:
            case ActorState.WaitForLoadFinish:
                return ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);
        }

        return null;
    }
    public override string ToString()
    {
        // During work, the nested action's entity tells more than the state name.
        if (entity.actorState == ActorState.Load || entity.actorState == ActorState.Unload)
            return $"{entity.nestedActionEntity}";

        return entity.actorState.ToString();
    }
}
