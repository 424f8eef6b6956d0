/*
 * Drives a baggage tug through one unloading job at a parked airliner. It reserves a section for
 * the job type, retrying after a short wait while none is free, then reaches the section by one of
 * three routes before transferring units. Progress lives in the serializable entity: step,
 * parking, section, job type and lifting loader id. After a load, the constructor and LoadFromSave
 * rebuild the runtime references, and LoadAction recreates the nested action that was running. The
 * methods that start a nested action first record their step in actorState, and
 * NestedActionHasBeenDone reads it to choose what runs next.
 */
using DrateLix.Airliners;
using DrateLix.Game.Staff;
using DrateLix.Game.Actions;
using DrateLix.Utilities;
using UnityEngine;
using System.Collections.Generic;
using System;
using DrateLix.Game;
using Pathfinding;

using Action = DrateLix.Game.Actions.Action;
using Debug = UnityEngine.Debug;
using DrateLix.Structures;
using DrateLix.Game.Buildings;

/// <summary>
/// Moves a tug's units into an aircraft hold two at a time, via a lifting loader when the section
/// has one. Each finished nested action moves the state machine to its next step.
/// </summary>
public class ActionUnloadingULD : DrateLix.Game.Actions.ActionWithAction, IActionInterval
{
    /// <summary>
    /// Saved state of the action. The section stays null until one is reserved, and uldLoader is
    /// written only when the section's ready unit is a lifting loader.
    /// </summary>
    [Serializable]
    public class ActionUnloadingULDEntity : ActionWithAction.ActionWithActionEntity
    {
        public ActorState actorState;
        public AirlinerParking.AirlinerParkingEntity airlinerParking;
        public AirlinerSection.AirlinerSectionEntity section;
        public JobType jobType;
        public ulong uldLoader;

    }
    public new ActionUnloadingULDEntity entity => GetEntity<ActionUnloadingULDEntity>();
    /// <summary>
    /// Runtime references that are not saved; they are looked up again from the entity fields when
    /// the action is built or loaded.
    /// </summary>
    AirfieldBaggageTug m_deliverer;
    AirfieldUldLoader m_uldLoader;
    AirlinerParking m_airlinerParking;
    AirlinerSection m_section;
    /// <summary>
    /// Starts a fresh job with only the parking and job type known; TryStart chooses the section
    /// later.
    /// </summary>
    public static ActionUnloadingULD Create (ILoadingVehicle cargoDelivery, AirlinerParking airlinerParking, JobType jobType)
    {
        var entity = new ActionUnloadingULDEntity();

        entity.airlinerParking = airlinerParking.entity;
        entity.jobType = jobType;

        return new ActionUnloadingULD(cargoDelivery, entity);
    }
    /// <summary>
    /// Rebuilds the action around an entity restored from a save.
    /// </summary>
    public static ActionUnloadingULD Create (ILoadingVehicle cargoDelivery, ActionUnloadingULDEntity entity)
    {
        return new ActionUnloadingULD(cargoDelivery, entity);
    }
    private ActionUnloadingULD (ILoadingVehicle cargoDelivery, ActionUnloadingULDEntity entity) : base(entity)
    {
        // A delivery vehicle that is not an AirfieldBaggageTug leaves m_deliverer null.
        m_deliverer = cargoDelivery as AirfieldBaggageTug;
        // Finds the parking by matching the saved entity id among all AirlinerParking buildings.
        AirlinerParking airlinerParking = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(AirlinerParking)).Find(p => ((AirlinerParking)p).entity.id == entity.airlinerParking.id) as AirlinerParking;
        m_airlinerParking = airlinerParking;
        // Only a saved action that had already reserved a section has one to restore.
        if (entity.section != null)
        {
            m_section = m_airlinerParking.airliner.sectionsController.GetSection(entity.section);
        }
    }
    protected override void SetupAsNew ()
    {

        base.SetupAsNew();

        // A new action goes straight to section reservation, while a loaded one resumes from its
        // saved step.
        TryStart();
    }

    protected override bool LoadFromSave ()
    {
        // Resolved before the base load, because rebuilding the nested action in LoadAction reads
        // m_uldLoader. A tug with no lifting loader saved no id, and keeps none.
        m_uldLoader = DependencyResolver.Get<AirfieldStaffManager>().TryGetEntity(entity.uldLoader) as AirfieldUldLoader;
        return base.LoadFromSave();
    }
    private void TryStart ()
    {
        AirlinerSection airlinerSection;
        // Self-attaching units and plain delivery vehicles reserve through different calls. A null
        // result means no section is free for this job type right now.
        if (m_deliverer is IAttachingUnit)
        {
            airlinerSection = m_airlinerParking.airliner.sectionsController.ReserveSectionAttaching(entity.jobType, m_deliverer);
        }
        else
        {
            airlinerSection = m_airlinerParking.airliner.sectionsController.ReserveSectionDelivery(entity.jobType, m_deliverer);
        }

        if (airlinerSection != null)
        {
            AttachToAirliner(airlinerSection);
        }
        else
        {
            WaitForFreeSectionToConnect();
        }
    }

    private void WaitForFreeSectionToConnect ()
    {
        entity.actorState = ActorState.WaitingForSection;
        // When the two game minutes end, NestedActionHasBeenDone calls TryStart again, so
        // reservation is retried until it succeeds.
        ActionWait actionWait = ActionWait.Create(DrateLix.Time.TimeManager.Now.AddMinutes(2));
        RunAction(actionWait);
    }
    /// <summary>
    /// Builds three nodes: the tug's current position, the tug spot at offset -10, then the spot
    /// itself at offset 0.
    /// </summary>
    protected Action ActionAttachToBeltLoader (SpotActor tugSpot)
    {
        List<NodeInfo> points = new List<NodeInfo>(3);

        points.Add(NodeInfo.Create(m_deliverer.GetTransform().position, PathNode.Type.Regular));
        points.Add(NodeInfo.Create(tugSpot.GetPositionWithOffset(-10), PathNode.Type.Regular));
        points.Add(NodeInfo.Create(tugSpot.GetPositionWithOffset(0), PathNode.Type.Regular));

        return ActionMove.Create(m_deliverer, ActionMove.ActionMoveEntity.Create(points, 0));
    }
    protected Action ActionAttachDirectly (Airliner airliner)
    {
        var (position, rotation) = m_section.GetAttachPoint(entity.jobType);
        List<NodeInfo> points = GetHatchPath(position, rotation, m_deliverer.GetTransform().position);

        return ActionMove.Create(m_deliverer, ActionMove.ActionMoveEntity.Create(points, 0));
    }

    /// <summary>
    /// Builds a three-node path: the start, an approach point 10 units out from the target along
    /// the rotated x axis, and the target, with both target points flattened to y = 0. Example with
    /// identity rotation and pos (5, 3, 2): approach (15, 0, 2), target (5, 0, 2). The approach
    /// segment is drawn in the Scene view for 20 seconds.
    /// </summary>
    public static List<NodeInfo> GetHatchPath (Vector3 pos, Quaternion rot, Vector3 start)
    {
        List<NodeInfo> points = new List<NodeInfo>(3);


        Vector3 pointPos = GetPositionWithOffset(pos, rot, -10);
        Vector3 targetPos = GetPositionWithOffset(pos, rot, 0);
        points.Add(NodeInfo.Create(start, PathNode.Type.Regular));
        points.Add(NodeInfo.Create(pointPos, PathNode.Type.Regular));
        points.Add(NodeInfo.Create(targetPos, PathNode.Type.Regular));

        Debug.DrawLine(pointPos, targetPos, Color.white, 20);

        return points;
    }

    /// <summary>
    /// Drops the height, then shifts along the rotation's left axis by offset. Vector3.left is (-1,
    /// 0, 0), so offset -10 gives rot * (10, 0, 0).
    /// </summary>
    private static Vector3 GetPositionWithOffset (Vector3 pos, Quaternion rot, float offset)
    {
        Vector3 pointPos = pos;
        pointPos.y = 0;

        Vector3 offsetVector = rot * (Vector3.left * offset);
        pointPos = pointPos + offsetVector;
        return pointPos;
    }

    private void AttachToAirliner (AirlinerSection section)
    {
        // The section is also stored on the entity, so a save made after this point restores the
        // same section.
        m_section = section;
        this.entity.section = section.entity;
        entity.actorState = ActorState.AttachToAirliner;
        Action action = null;
        if (
            m_section.attachingUnitIsReady
            && m_section.entity.attachingUnitEntity != null)
        {
            var ent = ActorsManager.Get(m_section.entity.attachingUnitEntity.id);
            if (ent is AirfieldBeltLoader)
            {
                var airfieldLoader = ent as AirfieldBeltLoader;
                action = ActionAttachToBeltLoader(airfieldLoader.tugSpot);
            }
            else if (ent is AirfieldUldLoader)
            {
                // The ULD loader becomes the load receiver, and its id is saved so LoadFromSave
                // can find it again.
                m_uldLoader = ent as AirfieldUldLoader;

                action = ActionAttachToBeltLoader(m_uldLoader.tugSpot);
                entity.uldLoader = m_uldLoader.entityId;
            }
            else
            {
                // A ready unit of any other kind needs no move, so loading starts at once below.
                action = null;
            }
        }
        else
        if (m_deliverer is IAttachingUnit)
        {
            var unit = m_deliverer as IAttachingUnit;
            // A self-attaching tug runs its own attach sequence against the section.
            action = ActionAttaching.Create(unit, m_airlinerParking.airliner, section, unit.attachableUnit.attachSetup);
        }
        else
        {
            action = ActionAttachDirectly(m_airlinerParking.airliner);
        }

        if (action != null)
        {
            RunAction(action);
        }
        else
        {
            // With nothing to move, loading starts in this same call.
            Load();
        }
    }

    private void Load ()
    {
        // Clears the receiver's reversed flag before the transfer starts.
        LoadReceiver().reversed = false;
        entity.actorState = ActorState.Load;

        // Each batch holds at most two units, so a tug holding 5 units loads 2, 2 and then 1 over
        // three passes.
        int count = Mathf.Min(m_deliverer.unitLoaderWorker.holdingUnits, 2);
        RunAction(ActionTransferUnits.Create(m_deliverer.unitLoaderWorker, LoadReceiver(), count));
    }

    /// <summary>
    /// Without a lifting loader (a belt loader, or the tug at the hatch itself) the tug hands its
    /// units straight into the hold.
    /// </summary>
    private UnitTransferAnimation LoadReceiver ()
    {
        return m_uldLoader != null ? m_uldLoader.unitLoaderWorker : m_section.GetLoader(entity.jobType);
    }
    /// <summary>
    /// SetupPlatformHeight runs before the platform animation in both directions.
    /// </summary>
    private void PlatformUp ()
    {
        entity.actorState = ActorState.UpLoader;
        m_uldLoader.attachableUnit.SetupPlatformHeight();

        RunAction(ActionAnimate.Create(m_uldLoader, "PlatformUp", "PlatformUp"));
    }
    private void PlatformDown ()
    {

        m_uldLoader.attachableUnit.SetupPlatformHeight();

        entity.actorState = ActorState.DownLoader;

        RunAction(ActionAnimate.Create(m_uldLoader, "PlatformDown", "PlatformDown"));
    }

    private void Unload ()
    {
        entity.actorState = ActorState.Unload;

        // The loader passes on what it now holds, again at most two units, into the section's hold
        // loader for this job type.
        int count = Mathf.Min(m_uldLoader.unitLoaderWorker.holdingUnits, 2);
        UnitTransferAnimation unitTransfer = m_section.GetLoader(entity.jobType);
        RunAction(ActionTransferUnits.Create(m_uldLoader.unitLoaderWorker, unitTransfer, count));
    }

    private void Detach ()
    {
        entity.actorState = ActorState.DetachFromAirliner;

        var unit = m_deliverer as IAttachingUnit;

        Action actionDetach = ActionAttaching.Create(unit, m_airlinerParking.airliner, m_section, unit.attachableUnit.detachSetup);

        RunAction(actionDetach);
    }
   
    /// <summary>
    /// Order: wait, then reserve again; attach, then load; load, then platform up; up, then into
    /// the hold; unload, then platform down; down, then another batch until the tug is empty. With
    /// no lifting loader, load goes into the hold and is followed by the next batch.
    /// </summary>
    protected override void NestedActionHasBeenDone (Action action)
    {
        Debug.LogWarning(" Nested action done " + entity.actorState.ToString());
        // The base handling runs before the next step is chosen.
        base.NestedActionHasBeenDone(action);

        switch (entity.actorState)
        {
            case ActorState.WaitingForSection:
                TryStart();

                break;
            case ActorState.AttachToAirliner:
                Load();
                break;
            case ActorState.Load:
                // With no lifting loader the batch is already in the hold.
                if (m_uldLoader == null)
                    goto case ActorState.DownLoader;
                PlatformUp();
                break;
            case ActorState.UpLoader:
                Unload();
                break;
            case ActorState.Unload:
                PlatformDown();
                break;
            case ActorState.DownLoader:
                // Worked case with a lifting loader and 3 units: Load 2, up, unload, down; 1 is
                // left, so Load 1, up, unload, down. With 0 left, the section's delivery unit is
                // cleared, the tug is told it has finished, and the action completes.
                if (this.m_deliverer.unitLoaderWorker.holdingUnits == 0)
                {
                    m_section.SetDeliveryUnit(null);
                    m_deliverer.FinishUnload();
                    Done();

                }
                else
                {
                    Load();
                }
                break;
            case ActorState.DetachFromAirliner:
                m_section.SetDeliveryUnit(null);
                m_deliverer.FinishUnload();
                Done();
                break;
        }
    }

    /// <summary>
    /// Recreates the saved nested action, picking its type from actorState and casting the saved
    /// entity to that type's entity class.
    /// </summary>
    protected override Action LoadAction (Action.ActionEntity actionEntity)
    {
        switch (entity.actorState)
        {
            case ActorState.AttachToAirliner:

                if (m_deliverer is IAttachingUnit)
                {
                    return ActionAttaching.Create(m_deliverer as IAttachingUnit, (ActionAttaching.ActionAttachingEntity)actionEntity);
                }
                else
                {
                    return ActionMove.Create(m_deliverer, (ActionMove.ActionMoveEntity)actionEntity);
                }

            // Uses LoadReceiver again, so the same receiver is chosen as before the save.
            case ActorState.Load:
                return ActionTransferUnits.Create(m_deliverer.unitLoaderWorker, LoadReceiver(), (ActionTransferUnits.ActionTransferUnitsEntity)actionEntity);
            case ActorState.WaitingForSection:
                return ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);
            case ActorState.DetachFromAirliner:
                return ActionAttaching.Create(m_deliverer as IAttachingUnit, (ActionAttaching.ActionAttachingEntity)actionEntity);
            case ActorState.Unload:
                return ActionTransferUnits.Create(m_uldLoader.unitLoaderWorker, m_section.GetLoader(entity.jobType), (ActionTransferUnits.ActionTransferUnitsEntity)actionEntity);
            case ActorState.UpLoader:
            case ActorState.DownLoader:
                return ActionAnimate.Create(m_uldLoader, (ActionAnimate.ActionAnimateEntity)actionEntity);
        }
        return null;
    }

    public void DelayFinished (ActionInterval actionInterval)
    {
    }

    /// <summary>
    /// ActionInterval callback: each finished iteration has the parking unload one unit of this job
    /// type from the tug.
    /// </summary>
    public void IterationFinished (ActionInterval actionInterval)
    {
        m_airlinerParking.UnloadUnit(entity.jobType, m_deliverer);
    }
    /// <summary>
    /// Steps of the job, stored in entity.actorState; NestedActionHasBeenDone and LoadAction both
    /// switch on it.
    /// </summary>
    public enum ActorState
    {
        WaitingForSection, AttachToAirliner, Load, UpLoader, Unload, DownLoader, DetachFromAirliner
    }

    
}
