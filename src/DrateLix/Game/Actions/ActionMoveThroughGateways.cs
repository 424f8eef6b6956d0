/*
 * Walks a mover to a target by planning a zones path on the human route and turning it into a list
 * of steps: a Gateway step for every second gateway node the path crosses, starting from the
 * first, then an Exiting step that moves from the last path node to the target. The steps run one
 * at a time as nested actions. The entity keeps the list, the index of the next step, and the
 * status and gateway id of the running step, so LoadAction can rebuild that step after a load.
 * When a step ends or a gateway action calls FindBestGateway, the path is planned again from the
 * mover's position, and the list is rebuilt if the first gateway has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using DrateLix.Game.Gateways;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Actions
{
   

    public class ActionMoveThroughGateways : ActionWithAction
    {
        /// <summary>
        /// Saved state. futureIndex points at the next step of futureActions to start. status and
        /// currentGatewayIndex describe the step running now. gatewayChanges counts replans that
        /// picked a different gateway, and FindBestGateway uses it to hold back further changes.
        /// </summary>
        [Serializable]
        public class ActionMoveThroughGatewaysEntity : ActionWithActionEntity
        {
            public PathInfo info;
            public Status status;
            public List<ActionData> futureActions;
            public ulong currentGatewayIndex;
            public int futureIndex;
            public float currentPathWeight;
            public bool async;
            public int gatewayChanges;

            public ActionMoveThroughGatewaysEntity(PathInfo info, bool async)
            {
                this.info = info;
                this.async = async;
            }
        }
        
        /// <summary>
        /// One planned step: the saved entity of its nested action, the status the parent takes
        /// while it runs, and its gateway id, which is 0 for the Exiting step.
        /// </summary>
        [Serializable]
        public class ActionData
        {
            public ActionEntity actionEntity;
            public Status status;
            public ulong gateWayId;

            public ActionData(ActionEntity actionEntity, Status status, ulong gateWayId)
            {
                this.actionEntity = actionEntity;
                this.status = status;
                this.gateWayId = gateWayId;
            }
        }

        private RouteHumans route;

        private IMover mover;
        
        /// <summary>
        /// Picks which nested action LoadActionInternal builds and what NestedActionHasBeenDone
        /// does next. CreateActionsFromPath only emits Gateway and Exiting.
        /// </summary>
        public enum Status
        {
            Unknown,
            MoveToGateway,
            Gateway,
            Exiting,
        }

        public Status status
        {
            get
            {
                return this.entity.status;
            }
            set
            {
                this.entity.status = value;
            }
        }

        private ActionMoveThroughGatewaysEntity entity 
        {
            get { return GetEntity<ActionMoveThroughGatewaysEntity>(); }
        }

        private ActionMoveThroughGateways(IMover mover, ActionMoveThroughGatewaysEntity entity) : base(entity)
        {
            this.mover = mover;
            this.route = DependencyResolver.Get<RoutesManager>().Get(Pathfinding.Route.Type.Human) as RouteHumans;
        }
        
        
        public static ActionMoveThroughGateways Create(IMover human, ActionMoveThroughGatewaysEntity entity)
        {
            return new ActionMoveThroughGateways(human, entity);
        }
        
        public static ActionMoveThroughGateways Create(IMover human, PathInfo info, bool async)
        {
            return new ActionMoveThroughGateways(human, new ActionMoveThroughGatewaysEntity(info, async));
        }

        /// <summary>
        /// Rebuilds the running step from the saved status and gateway id rather than from the plan
        /// list.
        /// </summary>
        protected override Action LoadAction(ActionEntity actionEntity)
        {
            return LoadActionInternal(this.status, actionEntity, entity.currentGatewayIndex);
        }

        /// <summary>
        /// Both move statuses become asynchronous moves on the human route. A Gateway step is built
        /// by the gateway itself, which gets FindBestGateway as its callback for asking for a
        /// replan. Unknown yields null, and RunNextAction skips such steps.
        /// </summary>
        private Action LoadActionInternal(Status status, ActionEntity actionEntity, ulong gateWayId)
        {
            switch (status)
            {
                case Status.MoveToGateway:
                case Status.Exiting:
                    return ActionMoveAsync.Create(mover, route, (ActionMoveAsync.ActionMoveAsyncEntity)actionEntity);
                case Status.Gateway:
                    return GatewaysManager.GetById(gateWayId).CreateAction(mover, FindBestGateway, actionEntity);
            }

            return null;
        }

        /// <summary>
        /// Random.Range with int bounds returns 0 to 3, so the replan is skipped when the draw is
        /// below gatewayChanges. With 0 changes it always replans, with 1 it skips one time in
        /// four, with 3 three times in four, and from 4 on it never replans.
        /// </summary>
        private void FindBestGateway(IGateway obj)
        {
            int changeVal = Mathf.RoundToInt(UnityEngine.Random.Range(0, 4));
            if (changeVal < entity.gatewayChanges)
            {
                return;
            }
            
            PathInfo newInfo = PathInfo.Create(entity.info);
            newInfo.fromPosition = mover.GetTransform().position;
            
            Seeker seeker = Seeker.Create();
            var path = route.GetZonesPath(seeker, newInfo, out _);
                
            seeker.Release();

            if (path == null)
            {
                return;
            }

            // Compares against the step already started (futureIndex - 1), since this runs while a
            // gateway step is active. Only a different first gateway rebuilds the plan.
            if (CheckIfCurrentGatewayDiffers(path))
            {
                entity.gatewayChanges++;
                
                bool done;
                entity.futureActions = CreateActionsFromPath(path, out done);
                entity.futureIndex = 0;

                // done means the new path crosses no gateway, so the walk ends without running any
                // step.
                if (done)
                {
                    Done();
                    return;
                }

                if (entity.futureActions == null || entity.futureActions.Count == 0)
                {
                    Stop();
                    return;
                }
                
                RunNextAction();
            }
        }

        protected override void SetupAsNew()
        {
            Seeker seeker = Seeker.Create();
            var path = route.GetZonesPath(seeker, entity.info, out _);
            seeker.Release();

            if (path == null)
            {
                SetState(State.ShouldStop);
            }
            
            // On a fresh start futureActions is still null, so this check returns true and the
            // plan is built from the first path.
            if (CheckIfNextGatewayDiffers(path))
            {
                bool done;
                entity.futureActions = CreateActionsFromPath(path, out done);
                entity.futureIndex = 0;

                if (done)
                {
                    Done();
                    return;
                }
            }

            if (entity.futureActions == null || entity.futureActions.Count == 0)
            {
                SetState(State.ShouldStop);
                return;
            }
                
            RunNextAction();
        }

        /// <summary>
        /// A stopped step stops the whole walk; no replan is tried.
        /// </summary>
        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            
            Stop();
        }

        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            switch (this.status)
            {
                case Status.MoveToGateway:
                {
                    // Replans from where the mover now stands. If the next gateway differs, the
                    // plan is rebuilt and counted. A replan that keeps the same gateway resets
                    // gatewayChanges to 0, which frees FindBestGateway to replan again.
                    PathInfo newInfo = PathInfo.Create(entity.info);
                    newInfo.fromPosition = mover.GetTransform().position;
                    Seeker seeker = Seeker.Create();
                    var path = route.GetZonesPath(seeker, newInfo, out _);
                    seeker.Release();

                    if (path != null && CheckIfNextGatewayDiffers(path))
                    {
                        entity.gatewayChanges++;
                
                        bool done;
                        entity.futureActions = CreateActionsFromPath(path, out done);
                        entity.futureIndex = 0;
                        if (done)
                        {
                            Done();
                        }
                    }
                    else
                    {
                        entity.gatewayChanges = 0;
                    }

                    if (entity.futureActions == null || entity.futureActions.Count == 0)
                    {
                        Stop();
                        return;
                    }

                    RunNextAction();
                    break;
                }
                case Status.Exiting:
                    Done();
                    break;
                // A finished Gateway step (or an Unknown one) moves on to the next planned step.
                default:
                    RunNextAction();
                    break;
            }
        }

        /// <summary>
        /// When futureActions is not empty, futureIndex must be at least 1 and the previous step
        /// must hold an ActionCheckPointEntity, or the index or the null from the cast throws. If
        /// the path has no GatewayEntry node, gate stays 0, so any non-zero passed gateway counts
        /// as different.
        /// </summary>
        private bool CheckIfCurrentGatewayDiffers(List<NodeInfo> path)
        {
            if (entity.futureActions == null || entity.futureActions.Count == 0)
            {
                return true;
            }
            var passedGateway = (entity.futureActions[entity.futureIndex - 1].actionEntity as ActionCheckPoint.ActionCheckPointEntity).checkPointEntity.id;
            ulong gate = 0;
            foreach (var node in path)
            {
                if (node.type == PathNode.Type.GatewayEntry)
                {
                    gate = GatewaysManager.GetGateway(node.position).GetEntityId();
                    break;
                }
            }

            return gate != passedGateway;
        }

        /// <summary>
        /// Same check against the step at futureIndex, the one not yet started. That index must be
        /// in range and hold a checkpoint entity.
        /// </summary>
        private bool CheckIfNextGatewayDiffers(List<NodeInfo> path)
        {
            if (entity.futureActions == null || entity.futureActions.Count == 0)
            {
                return true;
            }
            var nextGetewayActionCheckPoint = (entity.futureActions[entity.futureIndex].actionEntity as ActionCheckPoint.ActionCheckPointEntity).checkPointEntity;
            ulong gate = 0;
            foreach (var node in path)
            {
                if (node.type == PathNode.Type.GatewayEntry)
                {
                    gate = GatewaysManager.GetGateway(node.position).GetEntityId();
                    break;
                }
            }

            return gate != nextGetewayActionCheckPoint.id;
        }

        /// <summary>
        /// Stores the step's gateway id and status before running it, so a save taken during the
        /// step reloads through LoadAction. futureIndex moves past each step as it is loaded, steps
        /// that build no action are skipped, and an exhausted list finishes the walk.
        /// </summary>
        private void RunNextAction()
        {
            while (this.entity.futureIndex < this.entity.futureActions.Count)
            {
                ActionData actionData = this.entity.futureActions[this.entity.futureIndex];
                this.entity.currentGatewayIndex = actionData.gateWayId;
                Action actionFromEntity = LoadActionInternal(actionData.status, actionData.actionEntity, actionData.gateWayId);
                this.entity.futureIndex++;
                this.status = actionData.status;
                if (actionFromEntity != null)
                {
                    RunAction(actionFromEntity);
                    return;
                }
            }

            if (this.entity.futureIndex >= this.entity.futureActions.Count)
            {
                Done();
            }
        }

        /// <summary>
        /// Example: path A, B, E(entry), X(exit), C. The start is A and the end is B. E calls
        /// UpdateEntryPoint(B) and adds a Gateway step. X clears the flag, the start becomes X and
        /// the end C. Last comes an Exiting move from C to the target, giving two steps and done
        /// false. A null or empty path gives no steps and done true. A path with no gateway gives
        /// only the Exiting step and done true.
        /// </summary>
        private List<ActionData> CreateActionsFromPath(List<NodeInfo> path, out bool done)
        {
            var result = new List<ActionData>();
            done = true;

            if (path == null || path.Count == 0)
            {
                return result;
            }

            bool canAddGateway = false;
            Vector3? startGateway = null;
            Vector3? endGateway = null;
            foreach (var nodeInfo in path)
            {
                if (nodeInfo.type == PathNode.Type.GatewayEntry || nodeInfo.type == PathNode.Type.GatewayExit)
                {
                    if (!canAddGateway)
                    {
                        canAddGateway = true;

                        IGateway gateway = GatewaysManager.GetGateway(nodeInfo.position);

                        if (startGateway.HasValue)
                        {
                            // Gives the gateway the last walking position recorded before it, or
                            // the start position if only one was seen.
                            endGateway = gateway.UpdateEntryPoint((Vector3)(endGateway ?? startGateway));
                            startGateway = null;
                        }

                        Action.ActionEntity actionEntity = gateway.CreateActionEntity(mover); 
                        
                        

                        result.Add(new ActionData(
                            actionEntity: actionEntity,
                            status: Status.Gateway,
                            gateWayId: gateway.GetEntityId()));

                        done = false;
                    }
                    else
                    {
                        canAddGateway = false;
                    }
                }

                // Outside a gateway, the first node becomes the new start and later nodes the end.
                // Inside a gateway, each node overwrites the end.
                if (canAddGateway == false && startGateway == null)
                {
                    startGateway = (Vector3)nodeInfo.position;
                }
                else
                {
                    endGateway = (Vector3)nodeInfo.position;
                }
            }
                
            var exitAction = ActionMoveAsync.ActionMoveAsyncEntity.Create(PathInfo.Create(
                path.Last().position,
                entity.info.toPosition,
                true,
                mover.mask
            ));

            result.Add(new ActionData(
                actionEntity: exitAction,
                status: Status.Exiting,
                gateWayId: 0));

            return result;
        }
    }
}
