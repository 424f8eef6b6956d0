/*
 * Sends an airfield staff member along the traffic lanes to a waiting spot before an airliner is
 * served, then optionally waits until that airliner is ready. Progress is kept in the serialized
 * entity. MovingToWaitingSpot runs a nested ActionMoveTS. A stopped move switches to
 * WaitingForPath and a five-minute ActionWait before retrying. Arrival either finishes the action
 * or enters WaitingForAirliner, which listens to the airliner's state events and finishes on
 * ReadyToAttach. The entity also stores the airliner's entity, so a loaded game can find the
 * airliner again and rebuild the nested action for the saved state.
 */
using System;
using System.Collections.Generic;
using DrateLix.Airliners;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Actions
{
public class ActionPrepareToServeAirliner : ActionWithAction
{
    [Serializable]
    public class ActionPrepareToServeAirlinerEntity : ActionWithActionEntity
    {
        /// <summary>
        /// Persisted so LoadAction and LoadFromSave know which step to restore.
        /// </summary>
        public ActionState actionState;
        public TrafficSystem.Lane.LaneId laneId;
        public SerializableVector3 waitingSpot;
        public bool needWaitForAirliner = false;
        /// <summary>
        /// Kept so the airliner can be looked up by id after loading.
        /// </summary>
        public Airliner.AirlinerEntity airliner = null;

        public ActionPrepareToServeAirlinerEntity(Vector3 waitingSpot, TrafficSystem.Lane.LaneId laneId)
        {
            this.waitingSpot = (SerializableVector3) waitingSpot;
            this.laneId = laneId;
        }
    }

    public enum ActionState
    {
        Unknow,
        WaitingForPath,
        MovingToWaitingSpot,
        WaitingForAirliner
    }

    /// <summary>
    /// Optional owner hooks: told on arrival at the spot and asked whether the action must wait for
    /// the airliner.
    /// </summary>
    public interface IStatus
    {
        void ArrivedToSpot(ActionPrepareToServeAirliner action);
        bool NeedToWaitAirliner();
    }

    public delegate void StateChangedDelegate(ActionPrepareToServeAirliner action, ActionState actionState);

    public StateChangedDelegate StateChangedEvent;

    public ActionPrepareToServeAirlinerEntity entity => GetEntity<ActionPrepareToServeAirlinerEntity>();
    
    protected AirfieldStaff m_staff;
    protected Airliner m_airliner;
    protected IStatus m_callback;

    protected Vector3 m_waitingSpot => (Vector3) entity.waitingSpot;
    /// <summary>
    /// Writes straight to the entity without raising StateChangedEvent, unlike SetState.
    /// </summary>
    protected ActionState m_actionState
    {
        get => entity.actionState;
        set => entity.actionState = value;
    }


    private ActionPrepareToServeAirliner(AirfieldStaff staff,
                                         Airliner airliner,
                                         ActionPrepareToServeAirlinerEntity entity,
                                         IStatus callback) : base(entity)
    {
        m_staff = staff;
        m_airliner = airliner;
        entity.airliner = airliner?.entity;
        m_callback = callback;
    }

    public static ActionPrepareToServeAirliner Create(AirfieldStaff staff,
                                                      Airliner airliner,
                                                      ActionPrepareToServeAirlinerEntity entity,
                                                      IStatus callback)
    {
        return new ActionPrepareToServeAirliner(staff, airliner, entity, callback);
    }

    /// <summary>
    /// Restores from a save by fetching the airliner through its stored id. No callback is set, so
    /// NeedWait is false and a restored move finishes on reaching the spot.
    /// </summary>
    public static ActionPrepareToServeAirliner Create(AirfieldStaff staff, ActionPrepareToServeAirlinerEntity entity)
    {
        AirplanesManager airplanesManager = DependencyResolver.Get<AirplanesManager>();

        Airliner airliner = entity.airliner != null ? airplanesManager.Get(entity.airliner.id) : null;
        return new ActionPrepareToServeAirliner(staff, airliner, entity, null);
    }

    /// <summary>
    /// Rebuilds the nested action that was running when saved; other states have none and get null.
    /// </summary>
    protected override Action LoadAction(ActionEntity actionEntity)
    {
        switch (entity.actionState)
        {
            case ActionState.WaitingForPath:
                return ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);

            case ActionState.MovingToWaitingSpot:
                return ActionMoveTS.Create(m_staff.trafficAgent, (ActionMoveTS.ActionMoveTSEntity)entity.nestedActionEntity);
        }

        return null;
    }
    

    protected override void SetupAsNew()
    {
        base.SetupAsNew();

        GoToWaitingSpot();
    }

    /// <summary>
    /// WaitingForAirliner has no nested action, so the event subscription is re-created here and
    /// the load counts as successful.
    /// </summary>
    protected override bool LoadFromSave()
    {
        bool loaded = base.LoadFromSave();

        if (entity.actionState == ActionState.WaitingForAirliner)
        {
            WaitingForAirliner();
            loaded = true;
        }
        return loaded;
    }

    /// <summary>
    /// Same-state calls return early, so listeners hear each change once.
    /// </summary>
    public void SetState(ActionState actionState)
    {
        if (entity.actionState == actionState) return;

        entity.actionState = actionState;
        StateChangedEvent?.Invoke(this, actionState);
    }

    /// <summary>
    /// If the agent is on no lane, the nearest RoadStaff lanes are looked up; GetNearestLanes also
    /// moves staffPosition onto the lane network.
    /// </summary>
    protected virtual void GoToWaitingSpot()
    {
        SetState(ActionState.MovingToWaitingSpot);

        TrafficSystem.TrafficSystemManagerSystem tmm = DependencyResolver.Get<TrafficSystem.TrafficSystemManagerSystem>();
        Vector3 staffPosition = m_staff.trafficAgent.worldPosition;
        TrafficSystem.Lane staffLane = m_staff.trafficAgent.currentMovementLane;
        if (staffLane == null)
        {
            List<TrafficSystem.Lane> nearestLanes = new List<TrafficSystem.Lane>();

            tmm.GetNearestLanes(m_staff.transform.position,
                                out staffPosition,
                                ref nearestLanes,
                                Pathfinding.PathNode.Mask.RoadStaff);

            for (int i = 0; i < nearestLanes.Count; i++)
            {
                // Skips a lane whose end point is where the staff stands (within 0.01 units),
                // since the route would start at its very end; if every lane is skipped, staffLane
                // stays null.
                if ((nearestLanes[i].endPoint - staffPosition).sqrMagnitude < 0.0001f)
                    continue;
                staffLane = nearestLanes[i];
                break;
            }
        }


        TrafficSystem.Lane toLane = tmm.trafficSystem.GetLaneWithId(entity.laneId);
        // The target is the waiting spot projected onto the lane with the saved id.
        toLane.NearestPointOnLane(m_waitingSpot, out Vector3 waitingSpotOnLane);

        TrafficSystem.TrafficRoute.TrafficPathInfo trafficPathInfo =
            TrafficSystem.TrafficRoute.TrafficPathInfo.Create((SerializableVector3) staffPosition, (SerializableVector3) waitingSpotOnLane, false, Pathfinding.PathNode.Mask.RoadStaff,
                                                              staffLane, toLane);
        ActionMoveTS actionMove = ActionMoveTS.Create(m_staff.trafficAgent, trafficPathInfo, true);

        RunAction(actionMove);
    }

    /// <summary>
    /// A move that stops before arriving turns into a five-minute game-time wait; when that wait
    /// completes, the move is tried again.
    /// </summary>
    protected override void NestedActionHasBeenStopped(Action action)
    {
        base.NestedActionHasBeenStopped(action);

        if (entity.actionState == ActionState.MovingToWaitingSpot)
        {
            SetState(ActionState.WaitingForPath);
            ActionWait wait = ActionWait.Create(Time.TimeManager.Now.AddMinutes(5));
            RunAction(wait);
        }
    }

    protected override void NestedActionHasBeenDone(Action action)
    {
        base.NestedActionHasBeenDone(action);
        switch (entity.actionState)
        {
            case ActionState.MovingToWaitingSpot:
                m_callback?.ArrivedToSpot(this);

                // Finishes at once when no wait is requested or the airliner has already reached
                // parking; IsArrivedToParking is only called when waiting is requested.
                if (NeedWait() == false || m_airliner.IsArrivedToParking())
                {
                    Done();

                    break;
                }

                SetState(ActionState.WaitingForAirliner);
                WaitingForAirliner();
                break;

            case ActionState.WaitingForPath:

                GoToWaitingSpot();
                break;
        }
    }

    private bool NeedWait()
    {
        return m_callback != null && m_callback.NeedToWaitAirliner();
    }

    /// <summary>
    /// Without an airliner nothing subscribes, so nothing here finishes the action.
    /// </summary>
    protected virtual void WaitingForAirliner()
    {
        if (m_airliner != null)
        {
            m_airliner.AirlinerStateChangedEvent += AirlinerStateChangedEventCallback;
        }
    }

    private void AirlinerStateChangedEventCallback(Airliner airliner, Airliner.State newState)
    {
        // Unsubscribing first keeps later state changes from calling Done again.
        if (newState == Airliner.State.ReadyToAttach)
        {
            airliner.AirlinerStateChangedEvent -= AirlinerStateChangedEventCallback;
            Done();
        }
    }
}
}
