/*
 * Drives a resting actor through a small state machine. It picks the free rest checkpoint in the
 * actor's zone that lies closest to a target staff checkpoint, walks there, turns to the slot's
 * rotation and rests until stopped. When no rest place is available, it walks to a random
 * passenger point within 40 units of the target, waits ten minutes of TimeManager time, and then
 * searches again. entity.actionState records which nested action is running, so
 * NestedActionHasBeenDone knows what finished and LoadAction can rebuild the right nested action
 * from a save. Stop reports the time spent resting and frees the slot if one was chosen.
 */
using DG.Tweening;
using Geometry;
using Pathfinding;
using DrateLix;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Zones;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class ActionRest : ActionWithAction
{
    /// <summary>
    /// Go and Random are walks, Stand is the ten-minute wait, and Rest has no nested action;
    /// Unknown is the field's default before any step runs.
    /// </summary>
    public enum ActionState {
        Unknown,
        Go,
        Rest,
        Random,
        Stand,
    }

    [Serializable]
    public class ActionRestEntity : ActionWithActionEntity
    {
        public ulong restplaceId;
        public ulong targetCheckPointId;
        public ActionState actionState;
        /// <summary>
        /// DateTime.MaxValue marks that resting never began, and Stop then reports a zero duration
        /// instead of a difference.
        /// </summary>
        public DateTime startedRest = DateTime.MaxValue;

        /// <summary>
        /// A restplaceId of 0 means no rest place has been chosen yet, and SetupFromSave skips the
        /// checkpoint lookup in that case.
        /// </summary>
        public ActionRestEntity(ulong restplaceId, ulong targetId)
        {
            this.restplaceId = restplaceId;
            targetCheckPointId = targetId;
        }
    }

    public new ActionRestEntity entity
    {
        get { return GetEntity<ActionRestEntity>(); }
    }

    public interface IRester : IMover
    {
        void Rest();
        float EndRest(TimeSpan timeSpendResting);
    }

    private IRester m_mover;
    private CheckPointRest m_checkPoint;
    private Pathfinding.RouteHumans m_route;
    private CheckPointsManager m_checkPointsManager;
    private CheckPointStaff m_targetCheckPoint;

    public static ActionRest Create(IRester mover, ulong targetId, Pathfinding.RouteHumans route)
    {
        var entity = new ActionRestEntity(0, targetId);
        return new ActionRest(mover, route, entity);
    }

    public static ActionRest Create(IRester mover, Pathfinding.RouteHumans route, ActionRestEntity entity)
    {
        return new ActionRest(mover, route, entity);
    }

    private ActionRest(IRester mover, Pathfinding.RouteHumans route, ActionRestEntity entity)
        : base(entity)
    {
        m_route = route;
        m_mover = mover;
        m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>(true);
        // The target is resolved once here and is the reference point for both the
        // nearest-rest-place search and the random fallback.
        m_targetCheckPoint = m_checkPointsManager.Get(entity.targetCheckPointId) as CheckPointStaff;
    }

    protected override void SetupAsNew()
    {
        base.SetupAsNew();
        FindAndRest();
    }

    protected override void SetupFromSave()
    {
        base.SetupFromSave();
        if (entity.restplaceId != 0)
            m_checkPoint = m_checkPointsManager.Get(entity.restplaceId) as CheckPointRest;
    }

    protected override void NestedActionHasBeenDone(Action action)
    {
        base.NestedActionHasBeenDone(action);
        switch (entity.actionState)
        {
            case ActionState.Go:
                // A finished Go walk means the actor reached its slot. The start time is stamped
                // before Rest so Stop can measure the span, and the state becomes Rest, which has
                // no nested action left to finish.
                m_mover.GetTransform().rotation = m_checkPoint.GetRotationFor(m_mover.GetEntity().id);
                entity.startedRest = TimeManager.Now;
                m_mover.Rest();
                entity.actionState = ActionState.Rest;
                break;
            case ActionState.Rest:
                break;
            // After a random walk the actor waits, and after that wait (Stand) it searches again,
            // so the fallback repeats until a slot is found.
            case ActionState.Random:
                WaitForAWhile();
                break;
            case ActionState.Stand:
                FindAndRest();
                break;
            default:
                break;
        }
    }

    public override void Stop(bool quiet)
    {
        base.Stop(quiet);
        // Example: rest stamped at 10:00 and stopped at 10:25 gives 25 minutes; with startedRest
        // still at MaxValue the span is zero.
        TimeSpan timeSpentResting = entity.startedRest != DateTime.MaxValue ? TimeManager.Now - entity.startedRest : TimeSpan.Zero;
        m_mover.EndRest(timeSpentResting);
        if (m_checkPoint != null)
            m_checkPoint.Free(m_mover.GetEntity().id);
    }

    protected override void NestedActionHasBeenStopped(Action action)
    {
        base.NestedActionHasBeenStopped(action);
        // A nested walk or wait that is stopped ends the whole rest action, which also frees the
        // slot.
        Stop(false);
    }

    private void GotoEntry()
    {
        // The slot is locked for this mover's id before the walk starts, and the same id selects
        // the position here and the rotation on arrival.
        m_checkPoint.TryLock(m_mover.GetEntity().id);
        Vector3 position = m_checkPoint.GetPositionFor(m_mover.GetEntity().id);

        PathInfo pathInfo = PathInfo.Create(m_mover.GetTransform().position, position, true, m_mover.mask);
        Action subAction = ActionMoveAsync.Create(m_mover, m_route, pathInfo);
        entity.actionState = ActionState.Go;
        RunAction(subAction);
    }

    private void GoToRandomPosition()
    {
        // The zone comes from the target's entry node, while the 40-unit search is centred on the
        // checkpoint's own position.
        Zone zone = m_route.GetZoneOfPosition(Utils.v2Fromv3(m_targetCheckPoint.entryNode.position));
        UnityEngine.Vector3? target = m_route.GetRandomPointNear(zone, m_targetCheckPoint.transform.position, 40f, PathNode.Mask.Passenger);
        // If no point is found, the walk is skipped and the wait starts straight away.
        if (!target.HasValue)
        {
            WaitForAWhile();
            return;
        }
        PathInfo pathInfo = PathInfo.Create(m_mover.GetTransform().position, target.Value, true, m_mover.mask);
        Action subAction = ActionMoveAsync.Create(m_mover, m_route, pathInfo);
        entity.actionState = ActionState.Random;
        RunAction(subAction);
    }

    protected override Action LoadAction(Action.ActionEntity actionEntity)
    {
        // The saved state tells which nested action was running: walks and Unknown restore as
        // ActionMoveAsync and Stand as ActionWait. Rest and any other state return null because
        // nothing was nested. An entity of another type makes the cast throw.
        switch (entity.actionState)
        {
            case ActionState.Go:
            case ActionState.Random:
                return ActionMoveAsync.Create(m_mover, m_route, (ActionMoveAsync.ActionMoveAsyncEntity)actionEntity);
            case ActionState.Unknown:
                return ActionMoveAsync.Create(m_mover, m_route, (ActionMoveAsync.ActionMoveAsyncEntity)actionEntity);
            case ActionState.Stand:
                return ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);
            default:
                break;
        }
        return null;
    }

    private void FindAndRest()
    {
        List<CheckPoint> checkPoints = m_checkPointsManager.GetCheckPoints(CheckPoint.Type.Rest);
        List<CheckPointRest> available = new List<CheckPointRest>();
        if (checkPoints != null)
        {
            for (int i = 0; i < checkPoints.Count; ++i)
            {
                CheckPoint cp = checkPoints[i];
                CheckPointRest rest = cp as CheckPointRest;
                // A candidate needs a free slot and must be in the same zone as the mover.
                if (rest != null && rest.HasFreeSlots() && IsInSameZone(m_mover, cp))
                    available.Add(rest);
            }
        }

        if (available.Count > 0)
        {
            // Distance is measured from the target staff checkpoint, not from the mover, and the
            // strict comparison keeps the first of equally distant places.
            float minDist = float.MaxValue;
            Vector3 target = m_targetCheckPoint.gameObject.transform.position;
            foreach (var p in available)
            {
                float dist = Vector3.Distance(target, p.transform.position);
                if (minDist > dist)
                {
                    m_checkPoint = p;
                    minDist = dist;
                }
            }
            // The chosen id is stored so that a save taken during the walk or the rest can find
            // the checkpoint again.
            entity.restplaceId = m_checkPoint.entity.id;
            GotoEntry();
        }
        else
        {
            GoToRandomPosition();
        }
    }

    private void WaitForAWhile()
    {
        entity.actionState = ActionState.Stand;
        RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(10)));
    }


    private bool IsInSameZone(IRester mover, CheckPoint checkPoint)
    {
        Vector3 myPosition = mover.GetTransform().position;
        var zone = m_route.GetZoneOfPosition(Utils.v2Fromv3(myPosition));
        var zone2 = m_route.GetZoneOfPosition(Utils.v2Fromv3(checkPoint.transform.position));
        // A position outside every zone never matches, even when both lookups return null.
        return zone == zone2 && zone != null;
    }
}
