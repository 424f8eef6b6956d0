/*
 * Drives a service vehicle through attaching to, or detaching from, an airliner section, as a
 * state machine whose step is kept in the serializable entity. Attaching opens the section first
 * when OpenBeforeAttaching is set, then drives to the attaching point, turns siege mode on if
 * needed, raises the ladder, turns bridge mode on if needed, and opens the section if that was not
 * done earlier, before reporting AttachingCompleted. The Reversed setup mirrors this, closes the
 * section and clears its attaching unit, reports DetachingCompleted, then backs out and drives to
 * the slot given by SetupSlotData. Moves, waits and ladder motion run as nested actions that
 * return through NestedActionHasBeenDone. Siege and bridge steps return through
 * AnimationCompleteEvent, and both paths dispatch on the stored state.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DrateLix.Airliners;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using ExtensionMethods;
using TrafficSystem;
using UnityEngine;

public sealed class ActionAttaching : ActionWithAction, ActionProgress.IController
{
    /// <summary>
    /// Where the section's step height lies between the unit's minimum and maximum ladder height,
    /// clamped to 0..1. It sets the ladder travel, the ladder duration and the approach distance.
    /// Example: ladder heights 2 and 6 with a step at 4 give 0.5.
    /// </summary>
    private float m_ladderRatio;

    private AirlinerSection m_section;

    private Airliner m_airliner;

    private IAttachingUnit m_airfieldStaff;

    public ActionAttachingEntity entity => GetEntity<ActionAttachingEntity>();

    /// <summary>
    /// These properties read and write the entity, so the current step and the flags are saved and
    /// restored with it.
    /// </summary>
    private ActionState    m_actionState      { get => entity.actionState; set => entity.actionState = value; }
    private bool           skipAttaching      { get => entity.skipAttaching;      set => entity.skipAttaching = value; }
    public  bool           ignoreMoveInPath   { get => entity.ignoreMoveInPath; set => entity.ignoreMoveInPath = value; }

    /// <summary>
    /// Bits combine. For example, NeedSiege | NeedBridge means attaching runs siege, then ladder,
    /// then bridge, and detaching undoes them in reverse.
    /// </summary>
    [System.Flags]
    public enum Setup
    {
        Reversed               = 1 << 0,
        NeedSiege              = 1 << 1,
        NeedBridge             = 1 << 2,
        OpenBeforeAttaching    = 1 << 3,
    }

    public enum ActionState
    {
        Unknown,
        MovingToAttachingPoint,
        OpeningSection,
        ClosingSection,
        SiegeModeOn,
        SiegeModeOff,
        LadderUp,
        LadderDown,
        BridgeModeOn,
        BridgeModeOff,
        MakeBackwardTurnAround,
        MovingBackToSlot
    }

    [System.Serializable]
    public class ActionAttachingEntity : ActionWithActionEntity
    {
        public ActionState                  actionState;
        public AirlinerSection.AirlinerSectionEntity    sectionEntity;
        public Airliner.AirlinerEntity                  airliner;
        public Setup                        setup;
        public DrateLix.Structures.SerializableVector3 slotPosition;
        public DrateLix.Structures.SerializableVector3 slotExitDirection;
        public bool ignoreMoveInPath;
        public bool skipAttaching;

        public ActionAttachingEntity(Airliner.AirlinerEntity airliner, AirlinerSection.AirlinerSectionEntity sectionEntity, Setup setup)
        {
            this.sectionEntity = sectionEntity;
            this.airliner = airliner;
            this.setup = setup;
        }
    }

    public static ActionAttaching Create(IAttachingUnit airfieldStaff, ActionAttachingEntity entity)
    {
        return new ActionAttaching(airfieldStaff, entity);
    }

    public static ActionAttaching Create(IAttachingUnit airfieldStaff, Airliner airliner, AirlinerSection section, Setup setup)
    {
        var entity = new ActionAttachingEntity(airliner.entity, section.entity, setup);
        return new ActionAttaching(airfieldStaff, entity);
    }

    private ActionAttaching(IAttachingUnit airfieldStaff, ActionAttachingEntity entity) : base(entity)
    {
        m_airfieldStaff = airfieldStaff;
        // If the airliner is no longer registered, the action is marked ShouldStop and m_section
        // stays unset.
        if (ActorsManager.TryGet(entity.airliner.id, out m_airliner))
        {
            m_section = m_airliner.sectionsController.GetSection(entity.sectionEntity);
        }
        else
        {
            SetState(State.ShouldStop);
        }
    }

    /// <summary>
    /// Reversed actions compute the ratio first, because LadderDown starts from it. On the forward
    /// path, MoveToAttachingPoint computes it.
    /// </summary>
    protected override void SetupAsNew()
    {
        base.SetupAsNew();
        if (!IsReversed())
        {
            if (OpenSectionBeforeAttaching())
            {
                OpenSection();
            }
            else
            {
                MoveToAttachingPoint();
            }
        }
        else
        {
            CalculateRatio();
            UnattachFromAirliner();
        }
    }
    
    /// <summary>
    /// Rebuilds the saved nested action for the stored step. Ladder steps hold an ActionProgress
    /// that reports back to this object as its controller. Every other step goes through
    /// AirfieldStaff.ActionCreator.
    /// </summary>
    protected override Action LoadAction(ActionEntity actionEntity)
    {
        return entity.actionState switch
        {
            ActionState.LadderUp => ActionProgress.Create(this, (ActionProgress.ActionProgressEntity)actionEntity),
            ActionState.LadderDown => ActionProgress.Create(this, (ActionProgress.ActionProgressEntity)actionEntity),
            _ => AirfieldStaff.ActionCreator(m_airfieldStaff, actionEntity),
        };
    }

    protected override void NestedActionHasBeenDone(Action action)
    {
        base.NestedActionHasBeenDone(action);

        // Dispatches on the step that started the finished nested action. Siege, bridge and
        // closing steps are absent here, because they complete through animation events or not at
        // all.
        switch (entity.actionState)
        {
            case ActionState.OpeningSection:
                // When the flag is set, this opening came before attaching, so the vehicle now
                // moves in. Otherwise the opening was the last step after attaching, so the action
                // finishes.
                if (OpenSectionBeforeAttaching())
                {
                    MoveToAttachingPoint();
                }
                else
                {
                    m_airfieldStaff.AttachingCompleted();
                    Done();
                }
                break;
            case ActionState.MovingToAttachingPoint:
                AttachToAirliner();
                break;
            case ActionState.LadderUp:
                LadderUpAnimationComplete();
                break;
            case ActionState.LadderDown:
                LadderDownAnimationComplete();
                break;
            case ActionState.MakeBackwardTurnAround:
                MoveBackToSlot();
                break;
            case ActionState.MovingBackToSlot:
                Done();
                break;
        }
    }

    protected override bool LoadFromSave()
    {
        var runAction = base.LoadFromSave();
        
        // A missing airliner marks the action to stop and returns true without loading the
        // section.
        if (!ActorsManager.TryGet(entity.airliner.id, out m_airliner))
        {
            SetState(State.ShouldStop);
            return true;
        }
        m_section = m_airliner.sectionsController.GetSection(entity.sectionEntity);

        // Any stored step means the sequence was mid-way, so the action runs whatever the base
        // result was.
        if (entity.actionState is not ActionState.Unknown)
            runAction = true;

        // The ratio is not saved; it is recomputed from the section's current step position.
        CalculateRatio();

        return runAction;
    }

    void MoveToAttachingPoint()
    {
        m_actionState = ActionState.MovingToAttachingPoint;
        CalculateRatio();
        Action action = null;
        // Catering trucks use the section's own move-in action. Other units get a path built by
        // GetAttachingMoveAction. With skipAttaching set, or with no action, the unit attaches
        // where it stands.
        if (!skipAttaching)
        {
            if(m_airfieldStaff is AirfieldCateringTruck)
            {
                action = m_section.GetMoveInAction(m_airfieldStaff, JobType.CreateJobType(RegularJobs.TransferCatering), false);
            }
            else
            {
                var attachable = m_airfieldStaff.attachableUnit;
                var vap = m_airfieldStaff.GetTransform().GetComponent<VehicleAgentProxy>();
                action = GetAttachingMoveAction(attachable, vap);
            }
        }

        if (action != null && !skipAttaching)
        {
            RunAction(action);
        }
        else
        {
            AttachToAirliner();
        }
    }

    private Action GetAttachingMoveAction(AttachableUnit attachable, VehicleAgentProxy vap)
    {
        // Higher steps put the vehicle farther out. Example: distances 3 and 5 with a ratio of 0.5
        // give 4.
        var attachingDistance = Mathf.Lerp(attachable.minDistanceToAirliner, attachable.maxDistanceToAirliner, m_ladderRatio);
        List<Lane> additionalSteps = null;
        Vector3 destinationDirection = Vector3.zero;
        Vector3 destinationPosition = Vector3.zero;
        // With a move-in path, the approach ends at the start of the path's first lane, facing
        // along that lane. The lanes are then appended after the approach path.
        if (m_section.useMoveInPath && !ignoreMoveInPath)
        {
            var (moveInPath, success) = m_section.GetMoveInPath(vap.minTurnRadius);
            additionalSteps = moveInPath;
            if(additionalSteps != null)
            {
                var lookRotation = Quaternion.LookRotation(additionalSteps[0].GetLaneDirection(0f));
                destinationPosition = additionalSteps[0].startPoint;
                destinationDirection = new Vector3(0, lookRotation.eulerAngles.y, 0);
            }
        }
        if(additionalSteps == null)
        {
            // Without a path, the target lies attachingDistance out along the section direction
            // and is shifted sideways by the unit's x offset along the section's right. It is
            // dropped to ground level, and the vehicle faces back toward the section.
            destinationPosition = m_section.position + (m_section.direction * attachingDistance) + (this.m_section.transform.right * attachable.xOffsetToAttachPoint);
            destinationPosition.y = 0;

            var lookRotation = Quaternion.LookRotation(m_section.direction * -1f);
            destinationDirection = new Vector3(0, lookRotation.eulerAngles.y, 0);
        }

        // Only yaw is kept for both headings, so the path planner works in the ground plane.
        var initialDirection = new Vector3(0, Quaternion.LookRotation(vap.trafficAgent.direction).eulerAngles.y, 0);
        var basicPathToOrientedPoint = AirlinerSection.GetPathToOrientedPoint(vap, initialDirection, destinationPosition, destinationDirection);
        if(additionalSteps != null)
        {
            basicPathToOrientedPoint.AddRange(additionalSteps);
        }
        var trip = new Trip(basicPathToOrientedPoint.ToArray(), -1, 0f, -1f);
        // The trip is registered with the traffic system before ActionMoveTS drives it.
        DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.RegisterIndependentTrip(trip);
        return ActionMoveTS.Create(
                                    vap.trafficAgent,
                                    tripInfo: new TripInfo(null, trip),
                                    movingDirection: VehicleAgent.MovingDirection.forward
                                    );
    }

    private void CalculateRatio()
    {
        var attachable = m_airfieldStaff.attachableUnit;
        m_ladderRatio = Mathf.InverseLerp(attachable.minLadderHeight, attachable.maxLadderHeight, m_section.stepPosition);
    }

    private void MakeBackwardTurnAround()
    {
        // Skipped attaching or an ignored move-in path ends the action here, with no turn-around
        // and no return to the slot.
        if(ignoreMoveInPath || entity.skipAttaching)
        {
            Done();
            return;
        }
        m_actionState = ActionState.MakeBackwardTurnAround;
        var vap = m_airfieldStaff.GetTransform().GetComponent<VehicleAgentProxy>();
        // The vehicle reverses. The target is one minimum turn radius behind it and two radii to
        // the side, at right angles. Example: a radius of 5 gives 5 back and 10 across, ending
        // with the vehicle facing that side direction.
        var currentWorldDirection = vap.trafficAgent.direction * -1;
        var transverseDirection = Vector2.Perpendicular(currentWorldDirection.ToV2()).ToV3();
        var point = vap.trafficAgent.realWorldPosition + currentWorldDirection * vap.minTurnRadius;
        point += transverseDirection * vap.minTurnRadius * 2;
        MeshClipper.DrawCross(point, 2, Color.red, 2);
        var initialDirection =
            new Vector3(0, Quaternion.LookRotation(currentWorldDirection).eulerAngles.y, 0);
        var finalDirection = transverseDirection;
        var rotation = Quaternion.LookRotation(finalDirection);
        var rotationEulersMode = new Vector3(0, rotation.eulerAngles.y, 0);

        Trip trip = new Trip(AirlinerSection.GetPathToOrientedPoint(vap, initialDirection, point,
            rotationEulersMode).ToArray(), -1, 0f, -1f);
        DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.RegisterIndependentTrip(trip);
        var tripInfo = new TripInfo(null, trip);
            ActionMoveTS move = ActionMoveTS.Create(vap.trafficAgent, tripInfo,
                VehicleAgent.MovingDirection.backward);
            RunAction(move);
    }

    private void MoveBackToSlot()
    {
        // Starts from the vehicle's full current rotation and ends at the slot position and exit
        // direction that SetupSlotData stored. Without that call, the entity holds whatever its
        // fields defaulted to.
        var vap = m_airfieldStaff.GetTransform().GetComponent<VehicleAgentProxy>();
        var initialDirection = vap.transform.rotation.eulerAngles;
        var finalDirection = new Vector3(entity.slotExitDirection.x, entity.slotExitDirection.y, entity.slotExitDirection.z);

        this.entity.actionState = ActionState.MovingBackToSlot;
        Trip trip = new Trip(AirlinerSection.GetPathToOrientedPoint(vap, initialDirection, entity.slotPosition,
            finalDirection).ToArray(), -1, 0f, -1f);
        DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.RegisterIndependentTrip(trip);
        var tripInfo = new TripInfo(null, trip);
        ActionMoveTS move = ActionMoveTS.Create(vap.trafficAgent, tripInfo,
            VehicleAgent.MovingDirection.forward);
        RunAction(move);
        // Set on the trip object after it is handed to the move, so the vehicle does not halt at
        // the slot.
        trip.stopAtTheEnd = false;
    }

    /// <summary>
    /// Records where the vehicle returns once detaching ends; it is kept in the entity, so it
    /// survives saving.
    /// </summary>
    public void SetupSlotData(Vector3 slotPosition, Vector3 slotExitDirection)
    {
        this.entity.slotPosition = slotPosition;
        this.entity.slotExitDirection = slotExitDirection;
    }
    
    private bool IsReversed()
    {
        return (entity.setup & Setup.Reversed) != 0;
    }

    private bool NeedSiegeMode()
    {
        return (entity.setup & Setup.NeedSiege) != 0;
    }

    private bool NeedBridge()
    {
        return (entity.setup & Setup.NeedBridge) != 0;
    }

    private bool OpenSectionBeforeAttaching()
    {
        return (entity.setup & Setup.OpenBeforeAttaching) != 0;
    }

    /// <summary>
    /// Used as game minutes, added to TimeManager.Now for the wait.
    /// </summary>
    private float GetAnimationDurationOfOpeningSection()
    {
        return m_section.openAnimationDuration;
    }

    /// <summary>
    /// The open animation and a wait of its duration run together. The wait's completion moves the
    /// sequence on through the OpeningSection case.
    /// </summary>
    private void OpenSection()
    {
        m_actionState = ActionState.OpeningSection;
        var openDuration = GetAnimationDurationOfOpeningSection();

        m_airliner.sectionsController.PlayAnimationFor(m_section, true);
        RunAction(ActionWait.Create(ActionWait.ActionWaitEntity.Create(TimeManager.Now.AddMinutes(openDuration))));
    }

    /// <summary>
    /// Starts the close animation without waiting; DeattachingComplete carries on immediately.
    /// </summary>
    private void CloseSection()
    {
        m_airliner.sectionsController.PlayAnimationFor(m_section, false);
        m_actionState = ActionState.ClosingSection;
    }

    private bool CanAttach()
    {
        return true;
    }

    /// <summary>
    /// Attaching raises siege before the ladder, and detaching lowers the bridge before the ladder,
    /// so each order mirrors the other.
    /// </summary>
    private void AttachToAirliner()
    {
        if(NeedSiegeMode())
        {
            SiegeOn();
        }
        else
        {
            LadderUp();
        }
    }

    private void UnattachFromAirliner()
    {
        if(NeedBridge())
        {
            BridgeOff();
        }
        else
        {
            LadderDown();
        }
    }

    private void SiegeOn()
    {
        m_actionState = ActionState.SiegeModeOn;
        m_airfieldStaff.attachableUnit.animator.SetTrigger("Siege_On");
    }

    private void SiegeOff()
    {
        var attachable = m_airfieldStaff.attachableUnit;
        m_actionState = ActionState.SiegeModeOff;
        attachable.animator.SetTrigger("Siege_Off");
    }

    private void LadderUp()
    {
        var attachable = m_airfieldStaff.attachableUnit;
        m_actionState = ActionState.LadderUp;
        // Duration scales with travel. Example: a multiplier of 4 and a ratio of 0.5 run the
        // ladder from 0 to 0.5 in 2 seconds, and LadderDown reverses the same span in the same
        // time.
        RunAction(ActionProgress.Create(this, startValue: 0f, endValue: m_ladderRatio, durationInSecs: attachable.ladderAnimationDurationMultiplier * m_ladderRatio));
    }

    private void LadderDown()
    {
        var attachable = m_airfieldStaff.attachableUnit;
        m_actionState = ActionState.LadderDown;
        RunAction(ActionProgress.Create(this, startValue: m_ladderRatio, endValue: 0f, durationInSecs: attachable.ladderAnimationDurationMultiplier * m_ladderRatio));
    }

    private void BridgeOn()
    {
        var attachable = m_airfieldStaff.attachableUnit;
        m_actionState = ActionState.BridgeModeOn;
        attachable.animator.SetTrigger("Bridge_On");
    }

    private void BridgeOff()
    {
        var attachable = m_airfieldStaff.attachableUnit;
        m_actionState = ActionState.BridgeModeOff;
        attachable.animator.SetTrigger("Bridge_Off");
    }

    private void LadderUpAnimationComplete()
    {
        if(NeedBridge())
        {
            BridgeOn();
        }
        else
        {
            AttachingComplete();
        }
    }

    private void LadderDownAnimationComplete()
    {
        if (NeedSiegeMode())
        {
            SiegeOff();
        }
        else
        {
            DeattachingComplete();
        }
    }

    private void SiegeOnAnimationComplete()
    {
        LadderUp();
    }

    private void SiegeOffAnimationComplete()
    {
        DeattachingComplete();
    }

    private void BridgeOnAnimationComplete()
    {
        AttachingComplete();
    }

    private void BridgeOffAnimationComplete()
    {
        LadderDown();
    }

    /// <summary>
    /// If the section was not opened before attaching, it opens now. The OpeningSection case then
    /// reports AttachingCompleted and finishes.
    /// </summary>
    private void AttachingComplete()
    {
        if (!OpenSectionBeforeAttaching())
        {
            OpenSection();
        }
        else
        {
            m_airfieldStaff.AttachingCompleted();
            Done();
        }
    }

    /// <summary>
    /// The section is released and the staff notified before the vehicle drives away, which ends
    /// the action once it has arrived.
    /// </summary>
    private void DeattachingComplete()
    {
        CloseSection();

        m_section.SetAttachingUnit(null);

        m_airfieldStaff.DetachingCompleted();
        MakeBackwardTurnAround();
    }

    /// <summary>
    /// Called by the ladder's ActionProgress on each update. It drives the animator's ladder blend
    /// with values between 0 and the ladder ratio.
    /// </summary>
    public void ProgressActionEvent(Action action, float currentValue, float deltaValue)
    {
        m_airfieldStaff.attachableUnit.animator.SetFloat("LadderPositionState", currentValue);
    }

    #region animation_callback

    /// <summary>
    /// The names match the triggers set in SiegeOn, SiegeOff, BridgeOn and BridgeOff. Any other
    /// name only reaches the base handler.
    /// </summary>
    public override void AnimationCompleteEvent(string animationName)
    {
        base.AnimationCompleteEvent(animationName);

        if (animationName == "Siege_On")
        {
            SiegeOnAnimationComplete();
        }
        else if (animationName == "Siege_Off")
        {
            SiegeOffAnimationComplete();
        }
        else if (animationName == "Bridge_On")
        {
            BridgeOnAnimationComplete();
        }
        else if (animationName == "Bridge_Off")
        {
            BridgeOffAnimationComplete();
        }
    }
    #endregion animation_callback

    /// <summary>
    /// Passes the progress through unchanged and never reports completion itself.
    /// </summary>
    public float TryToProvideProgress(float current, float progress, out bool done)
    {
        done = false;
        return progress;
    }
}
