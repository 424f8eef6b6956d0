/*
 * Moves ULD containers between an airliner section and a baggage tug as a saved state machine.
 * After reserving a delivery on a section (retrying every two minutes), the tug follows one of two
 * paths. It either drives straight to the section's attach point and is then polled each minute
 * until it holds the expected count, or it drives to an attached loader. A loader's platform goes
 * up, takes up to two units from the section loader, goes down and passes them to the tug, and
 * repeats until the tug holds endPosition minus startPosition units. entity.actorState records the
 * current step and tells NestedActionHasBeenDone and LoadAction what comes next or what to
 * rebuild.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Airliners;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Game;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class ActionLoadingULD : ActionWithAction, IActionInterval
{
    /// <summary>
    /// Saved in the entity; UpLoader, Load, DownLoader and Unload make up the repeating loader
    /// cycle.
    /// </summary>
    public enum ActorState
    {
        WaitingForHatch,
        AttachToAirliner,
        AttachToBelLoader,
        UpLoader,
        Load,
        DownLoader,
        Unload,
        WaitForVehicleFinish
    }

    #region code style entity

    public new ActionLoadingULDEntity entity => GetEntity<ActionLoadingULDEntity>();

    [Serializable]
    public class ActionLoadingULDEntity : ActionWithActionEntity
    {
        public ActorState actorState;

        public AirlinerParking.AirlinerParkingEntity airplaneParking;
        public AirlinerSection.AirlinerSectionEntity section;

        /// <summary>
        /// Create stores its amount argument in endPosition, and the finish checks treat
        /// endPosition minus startPosition as the target count; processed starts at startPosition
        /// and advances once per interval iteration.
        /// </summary>
        public int startPosition, endPosition, processed;
        public ulong cargoId;

        public JobType jobType;

        /// <summary>
        /// Staff id of the ULD loader, used to resolve m_uldLoader again when a save is loaded.
        /// </summary>
        public ulong uldLoader;
    }
    #endregion

    /// <summary>
    /// Cast with as, so this is null when the vehicle is not an AirfieldBaggageTug.
    /// </summary>
    private AirfieldBaggageTug m_deliverer;
    private AirfieldUldLoader m_uldLoader;

    private AirlinerParking m_airplaneParking;
    private AirlinerSection m_section;

    #region creation
    public static ActionLoadingULD Create(ILoadingVehicle cargoDelivery, AirlinerParking airplaneParking, int start, int amount, ulong cargoId,
        JobType jobType)
    {
        var entity = new ActionLoadingULDEntity();
        entity.airplaneParking = airplaneParking.entity;
        entity.startPosition = start;
        entity.endPosition = amount;
        entity.processed = start;
        entity.cargoId = cargoId;
        entity.jobType = jobType;
        return new ActionLoadingULD(cargoDelivery, entity);
    }

    // load from save 
    public static ActionLoadingULD Create(ILoadingVehicle cargoDelivery, ActionLoadingULDEntity entity)
    {
        return new ActionLoadingULD(cargoDelivery, entity);
    }

    private ActionLoadingULD(ILoadingVehicle cargoDelivery, ActionLoadingULDEntity entity) : base(entity)
    {
        m_deliverer = cargoDelivery as AirfieldBaggageTug;
        
        var airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();
        var buildings = airfieldBuildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));
        // The parking is found by matching the saved entity id among all AirlinerParking
        // buildings.
        var parking = (AirlinerParking)buildings.Find(p => ((AirlinerParking)p).entity.id == entity.airplaneParking.id);
        m_airplaneParking = parking;
        // A section is only stored once TryStart has reserved one, so a save taken while waiting
        // for the hatch has none.
        if (entity.section != null)
        {
            m_section = m_airplaneParking.airliner.sectionsController.GetSection(entity.section);
        }
    }

    protected override void SetupAsNew()
    {
        base.SetupAsNew();

        TryStart();
    }

    protected override bool LoadFromSave()
    {
        // Resolved before the base load continues; LoadAction depends on m_uldLoader in the Load,
        // Unload, UpLoader and DownLoader states.
        m_uldLoader = DependencyResolver.Get<AirfieldStaffManager>().Get(entity.uldLoader) as AirfieldUldLoader;
        return base.LoadFromSave();
    }

    #endregion

    
    private void TryStart()
    {
        // A null result means no section can accept this delivery yet.
        var section = m_airplaneParking.airliner.sectionsController.ReserveSectionDelivery(entity.jobType, m_deliverer);
        if (section != null)
        {
            AttachToAirliner(section);
            return;
        }

        // The two-minute wait ends in the WaitingForHatch case, which calls TryStart again.
        WaitForHatch();
    }

    private void WaitForHatch()
    {
        entity.actorState = ActorState.WaitingForHatch;

        var action = ActionWait.Create(TimeManager.Now.AddMinutes(2));
        RunAction(action);
    }

    protected virtual Action ActionAttachToBeltLoader(SpotActor tugSpot)
    {
        // A three-point drive from where the tug stands to the tug spot at offset -10 and then at
        // offset 3, so the last leg runs straight through the spot.
        var path = new List<NodeInfo>(3);
        path.Add(NodeInfo.Create(m_deliverer.GetTransform().position, PathNode.Type.Regular));
        path.Add(NodeInfo.Create(tugSpot.GetPositionWithOffset(-10), PathNode.Type.Regular));
        path.Add(NodeInfo.Create(tugSpot.GetPositionWithOffset(3), PathNode.Type.Regular));

        return ActionMove.Create(m_deliverer, ActionMove.ActionMoveEntity.Create(path, 0));
    }

    protected Action ActionAttachDirectly(Airliner airliner)
    {
        // The attach point depends on the job type; the approach path is then built by
        // GetHatchPath.
        var (pos, rot) = m_section.GetAttachPoint(entity.jobType);

        var path = GetHatchPath(pos, rot, m_deliverer.GetTransform().position);

        return ActionMove.Create(m_deliverer, ActionMove.ActionMoveEntity.Create(path, 0));
    }

    /// <summary>
    /// Builds three points: the start, a ground point 10 units to one side of the attach point, and
    /// the hatch point 3 units to the other side, both at height 0. For example, pos (5, 2, 0) with
    /// identity rotation gives (15, 0, 0) and (2, 0, 0), since Vector3.left is (-1, 0, 0).
    /// </summary>
    public static List<NodeInfo> GetHatchPath(Vector3 pos, Quaternion rot, Vector3 start)
    {
        var path = new List<NodeInfo>(3);

        var onGround = GetPositionWithOffset(pos, rot, -10f);
        var hatchPosition = GetPositionWithOffset(pos, rot, 3f);
        
        // Editor debug line marking the final leg, shown for 20 seconds.
        Debug.DrawLine(onGround, hatchPosition, Color.white, 20); // step 1

        path.Add(NodeInfo.Create(start, PathNode.Type.Regular));
        path.Add(NodeInfo.Create(onGround, PathNode.Type.Regular));
        path.Add(NodeInfo.Create(hatchPosition, PathNode.Type.Regular));
        return path;
    }

    private static Vector3 GetPositionWithOffset(Vector3 pos, Quaternion rot, float offset)
    {
        var p = pos;
        // Height is dropped before offsetting, so both points lie on the ground plane whatever the
        // attach point's height.
        p.y = 0; // step 0
        // The offset runs along the rotated left axis, so a negative offset goes to the rotated
        // right.
        var q = rot * Vector3.left * offset;
        return p + q;
    }

    private void AttachToAirliner(AirlinerSection section)
    {
        m_section = section;
        entity.section = section.entity;

        Action action = null;
        // Only a ready, attached unit sends the tug to a loader; otherwise the tug drives directly
        // to the section.
        if (m_section.attachingUnitIsReady && m_section.entity.attachingUnitEntity != null)
        {
            var actor = ActorsManager.Get(m_section.entity.attachingUnitEntity.id);

            if (actor is AirfieldBeltLoader)
            {
                // Both loader kinds use the AttachToBelLoader state, so both continue with
                // PlatformUp when the move ends.
                entity.actorState = ActorState.AttachToBelLoader;
                action = ActionAttachToBeltLoader((actor as AirfieldBeltLoader).tugSpot);
            }
            else if (actor is AirfieldUldLoader)
            {
                entity.actorState = ActorState.AttachToBelLoader;
                m_uldLoader = (AirfieldUldLoader)actor;
                entity.uldLoader = m_uldLoader.entity.id;
                var loader = m_section.GetLoader(entity.jobType);
                var containers = DependencyResolver.Get<ContainersManager>().GetContainersForFlight(entity.cargoId);
                // Spawns this flight's containers from index startPosition up to, but not
                // including, endPosition into the section loader, giving the platform cycle its
                // units; for example, start 2 and end 5 spawn containers 2, 3 and 4.
                for (var index = entity.startPosition; index < entity.endPosition; index++)
                {
                    var luggageContainer = containers[index];
                    loader.Spawn(luggageContainer);
                }
                action = ActionAttachToBeltLoader(m_uldLoader.tugSpot);
            }
        }
        else
        {
            entity.actorState = ActorState.AttachToAirliner;
            action = ActionAttachDirectly(m_airplaneParking.airliner);
        }

        if (action != null)
        {
            RunAction(action);
        }
        else
        {
            // Only reached when the attached unit is neither a belt loader nor a ULD loader.
            Debug.LogError("no loader");
            Loading();
        }
    }

    private void Loading()
    {
        entity.actorState = ActorState.Load;
        var loader = m_section.GetLoader(entity.jobType);

        m_uldLoader.unitLoaderWorker.reversed = true;
        // Each platform trip carries at most two units, so a section loader holding 5 sends 2, 2
        // and then 1.
        var amount = Mathf.Min(loader.holdingUnits, 2);
        RunAction(ActionTransferUnits.Create(loader, m_uldLoader.unitLoaderWorker, amount));
    }


    protected override void NestedActionHasBeenDone(Action action)
    {
        base.NestedActionHasBeenDone(action);

        // The loader cycle runs PlatformUp, Loading, PlatformDown and Unloading, then either
        // finishes or goes up again.
        switch (entity.actorState)
        {
            case ActorState.WaitingForHatch:
                TryStart();
                break;

            // A direct attachment has no transfer here; the tug is polled each minute until it
            // holds the expected count.
            case ActorState.AttachToAirliner:
                WaitForVehicle();
                break;

            // After attaching to a loader, the cycle starts with the platform going up.
            case ActorState.AttachToBelLoader:
                PlatformUp();
                break;

            case ActorState.Load:
                PlatformDown();
                break;

            case ActorState.DownLoader:
                Unloading();
                break;

            case ActorState.UpLoader:
                Loading();
                break;

            case ActorState.Unload:                                  
                // Ends once the tug's worker holds the full count; with start 0 and end 5, that
                // happens after batches of 2, 2 and 1, so the platform goes up three times.
                if (m_deliverer.unitLoaderWorker.holdingUnits == entity.endPosition - entity.startPosition)
                {
                    m_section.SetDeliveryUnit(null);
                    m_deliverer.FinishLoad();
                    Done();
                }
                else
                {
                    PlatformUp();
                }
                break;
            case ActorState.WaitForVehicleFinish:
                // Unlike the Unload case, this checks the tug's own holdingUnits rather than its
                // unitLoaderWorker.
                if(m_deliverer.holdingUnits == entity.endPosition - entity.startPosition)
                {
                    m_section.SetDeliveryUnit(null);
                    m_deliverer.FinishLoad();
                    Done();
                }
                else
                {
                    WaitForVehicle();
                }
                break;
        }
    }

    private void Unloading()
    {
        entity.actorState = ActorState.Unload;
        var amount = Mathf.Min(m_uldLoader.unitLoaderWorker.holdingUnits, 2);
        var loader = m_section.GetLoader(entity.jobType);
        RunAction(ActionTransferUnits.Create(m_uldLoader.unitLoaderWorker, m_deliverer.unitLoaderWorker, amount));
    }

    private void PlatformDown()
    {
        // The platform height is set before the animation in both directions.
        m_uldLoader.attachableUnit.SetupPlatformHeight();
        entity.actorState = ActorState.DownLoader;
        RunAction(ActionAnimate.Create(m_uldLoader, "PlatformDown", "PlatformDown"));
    }

    private void PlatformUp()
    {
        entity.actorState = ActorState.UpLoader;
        m_uldLoader.attachableUnit.SetupPlatformHeight();
        RunAction(ActionAnimate.Create(m_uldLoader, "PlatformUp", "PlatformUp"));
    }



    private void WaitForVehicle()
    {
        entity.actorState = ActorState.WaitForVehicleFinish;
        RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(1)));
    }

    /// <summary>
    /// Rebuilds the nested action from the saved state; both attach states were moves of the tug,
    /// and the transfer states are rebuilt with the same donor and receiver as Loading and
    /// Unloading.
    /// </summary>
    protected override Action LoadAction(Action.ActionEntity actionEntity)
    {
        switch (entity.actorState)
        {
            case ActorState.AttachToAirliner:
            case ActorState.AttachToBelLoader:
                return ActionMove.Create(m_deliverer, (ActionMove.ActionMoveEntity)actionEntity);

            case ActorState.Load:
                var loader = m_section.GetLoader(entity.jobType);
                return ActionTransferUnits.Create(loader, m_uldLoader.unitLoaderWorker, (ActionTransferUnits.ActionTransferUnitsEntity)actionEntity);

            case ActorState.Unload:
                return ActionTransferUnits.Create(m_uldLoader.unitLoaderWorker, m_deliverer.unitLoaderWorker,
                    (ActionTransferUnits.ActionTransferUnitsEntity)actionEntity);
            
            case ActorState.WaitingForHatch:
            case ActorState.WaitForVehicleFinish:
                return ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);

            case ActorState.UpLoader:
            case ActorState.DownLoader:
                return ActionAnimate.Create(m_uldLoader, (ActionAnimate.ActionAnimateEntity)actionEntity);
        }

        return null;
    }

    public void DelayFinished(ActionInterval actionInterval)
    {
    }

    /// <summary>
    /// Each interval iteration loads one item, at index processed, through the parking for the tug
    /// and then advances processed; starting at 3, successive iterations load items 3, 4 and 5.
    /// </summary>
    public void IterationFinished(ActionInterval actionInterval)
    {
        m_airplaneParking.Load(entity.jobType, m_deliverer, entity.processed, entity.processed + 1, entity.cargoId);
        entity.processed++;
    }
}
