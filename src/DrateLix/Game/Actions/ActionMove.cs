/*
 * Moves a mover along a precomputed list of path nodes, and wraps a path search and that move into
 * one action whose progress survives saving and loading. ActionMove spends each frame's budget of
 * speed times time across as many nodes as it reaches, turns the mover along the current segment,
 * and reports distance, start, stop and finish to the IMover. ActionMoveAsync first runs an
 * asynchronous ActionFindPath, then hands the found path to a new ActionMove, recording which
 * phase it is in on its saved entity. Actions and entities come from static pools, so every Create
 * overwrites all per-use fields of a reused object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Core;

namespace DrateLix.Game.Actions
{
    public class ActionMove : Action, IReusableObject
    {
        #region Serialization

        [Serializable]
        public class ActionMoveEntity : ActionEntity, IReusableObject
        {
            /// <summary>
            /// Nodes in travel order; Release hands each node back, so the list must be non-null
            /// and unused once the entity is released.
            /// </summary>
            public List<Pathfinding.NodeInfo> pathInfo;

            /// <summary>
            /// Index of the node being walked toward; it equals pathInfo.Count once the last node
            /// is reached.
            /// </summary>
            public int currentTargetIndex;
            /// <summary>
            /// Seconds of movement budget still to use; MoveToPoint writes back what was left after
            /// the final node, and Run spends this value on the first step.
            /// </summary>
            public float timeRemainder;

            /// <summary>
            /// Only the index is cleared here; pathInfo and timeRemainder are always overwritten by
            /// Create.
            /// </summary>
            public override void Reset()
            {
                base.Reset();
                currentTargetIndex = 0;
            }

            public override void Release()
            {
                for (int i = 0; i < pathInfo.Count; i++)
                {
                    pathInfo[i].Release();
                }

                base.Release();
                m_reusableObjects.Release(this);
            }

			public static ActionMoveEntity Create(List<Pathfinding.NodeInfo> pathInfo, float timeRemainder = 0)
			{
				ActionMoveEntity entity;
				// A pooled entity keeps its old fields, so both path and remainder are assigned
				// here.
				if (!m_reusableObjects.TryGetObject(out entity))
				{
                    entity = new ActionMoveEntity(pathInfo, timeRemainder);
				}
                else
                {
					entity.pathInfo = pathInfo;
					entity.timeRemainder = timeRemainder;
				}

				return entity;
			}

            private ActionMoveEntity(List<Pathfinding.NodeInfo> pathInfo, float timeRemainder)
            {
                this.pathInfo = pathInfo;
                this.timeRemainder = timeRemainder;

				currentTargetIndex = 0;
			}

            private static ReusableObjects m_reusableObjects = new ReusableObjects(false);
		}

        #endregion Serialization

        #region Fields

        /// <summary>
        /// Same object as the base entity, kept typed so MoveToPoint reads the path fields
        /// directly.
        /// </summary>
        private ActionMoveEntity m_entity = null;

        /// <summary>
        /// Cleared by Done, Stop and Release, so the mover gets at most one of finished or stopped.
        /// </summary>
        private IMover m_mover = null;

        private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

        #endregion Fields

        private ActionMove(IMover mover, ActionMoveEntity entity) : base(entity)
        {
            m_mover = mover;
            m_entity = entity;
        }
        
        public static ActionMove Create(IMover mover, ActionMoveEntity entity)
        {
            ActionMove ActionMove;
            if (!m_reusableObjects.TryGetObject(out ActionMove))
            {
                ActionMove = new ActionMove(mover, entity);
            }
            else
            {
                ActionMove.m_mover = mover;
                // The base entity and m_entity must be the same object, so a reused action sets
                // both.
                ActionMove.entity = entity;
                ActionMove.m_entity = entity;
            }

            return ActionMove;
        }

        public static ActionMove Create(IMover mover, List<Pathfinding.NodeInfo> path, float timeRemainder = 0f)
        {
            return Create(mover, ActionMoveEntity.Create(path, timeRemainder));
        }

        #region Overriding Action

        public override void Run()
        {
            base.Run();

            m_mover.MovementHasStarted();

            // The first step uses the saved remainder rather than a frame delta, so a move can
            // finish inside Run and never reach Update.
            bool done = MoveToPoint(m_entity.timeRemainder);
            if (done)
            {
                Done();
            }
        }

        public override void Update()
        {
            base.Update();

            // The state check skips moving once Run or an earlier frame has already finished.
            if (m_entity.state == State.InProgress && MoveToPoint(TimeManager.deltaTime))
            {
                Done();
            }
        }

        public override void Stop(bool quiet)
        {
            // Null after Done, so stopping a finished move does not call MovementHasStopped.
            if (m_mover != null)
            {
                m_mover.MovementHasStopped();
                m_mover = null;
            }

            base.Stop(quiet);
        }

        protected override void Done()
        {
            m_mover.MovementHasFinished();
            m_mover = null;

            base.Done();
        }

        public override void Release()
        {
            // With no entity left it only logs the warning and skips releasing the entity and its
            // nodes.
            if (m_entity != null)
            {
                m_entity.Release();
            }
            else
            {
                UnityEngine.Debug.LogWarning("probably action move was release twice upon loading game (ActionManager.Reset())");
            }

            entity = null;
            m_entity = null;
            m_mover = null;

            base.Release();

            m_reusableObjects.Release(this);
        }

        #endregion Overriding Action

        #region Private Methods

        /// <summary>
        /// Returns true once the last node is reached. Example: speed 2 and time 0.5 give a budget
        /// of 1; a node 0.4 away is reached, leaving 0.6, which then moves 0.6 toward the next node
        /// and stops short, so it returns false.
        /// </summary>
        private bool MoveToPoint(float time)
        {
            Transform moverTransform = m_mover.GetTransform();

            ActionMoveEntity entity = m_entity;

            // The rotation is set on the first call and on any call that reaches a node, not on
            // frames spent between nodes.
            bool firstStep = entity.currentTargetIndex == 0;
            // True when no target is left before any movement, which is what the log below
            // reports.
            bool isCloseEnough = entity.pathInfo.Count <= entity.currentTargetIndex;

            if(isCloseEnough)
            {
                UnityEngine.Debug.Log("Moving is too fast");
            }

            Vector3 currentPosition = moverTransform.position;
            Vector3 originalPosition = currentPosition;

            float timeToUse = m_mover.speed * time;

            while (!isCloseEnough)
            {
                Vector3 targetPosition = entity.pathInfo[entity.currentTargetIndex].position;

                Vector3 oldPosition = currentPosition;

                currentPosition = Vector3.MoveTowards(currentPosition, targetPosition, timeToUse);

                // Reaching a node spends only its distance from the budget, letting the rest carry
                // on toward the next node within the same call.
                if (currentPosition == targetPosition)
                {
                    entity.currentTargetIndex++;
                    isCloseEnough = entity.pathInfo.Count <= entity.currentTargetIndex;
                    firstStep = true;
                    timeToUse -= Vector3.Distance(oldPosition, currentPosition);
                }
                else
                {
                    // The budget ran out before this node, so the position stays partway along the
                    // segment.
                    break;
                }
            }

            moverTransform.position = currentPosition;

            if (firstStep)
            {
                // Set Rotation
                Vector3 previousPosition;
                Vector3 nextPosition;

                // Before any node is reached, or on a one-node path, the mover faces from where it
                // stands toward the first node.
                if (entity.currentTargetIndex == 0 || entity.pathInfo.Count == 1)
                {
                    previousPosition = currentPosition;
                    nextPosition = entity.pathInfo[0].position;
                }
                else
                {
                    // After the last node the index is past the end, so the final segment is used.
                    // Example: three nodes all reached give index 3, clamped to 2, facing from
                    // node 1 to node 2.
                    int effectiveCurrentTargetIndex = isCloseEnough ? entity.pathInfo.Count - 1 : entity.currentTargetIndex;
                    previousPosition = entity.pathInfo[effectiveCurrentTargetIndex - 1].position;
                    nextPosition = entity.pathInfo[effectiveCurrentTargetIndex].position;
                }

                Vector3 lookDir = nextPosition - previousPosition;

                // Height is dropped so the mover only turns about the vertical axis; a zero
                // direction, such as a purely vertical segment, keeps the current rotation.
                lookDir.y = 0;
                if (lookDir != Vector3.zero)
                {
                    moverTransform.rotation = Quaternion.LookRotation(lookDir);
                }
            }


            // Straight-line distance from this call's start to end, so a call that rounds a node
            // reports less than the path length walked.
            float distance = Vector3.Distance(currentPosition, originalPosition);

            m_mover.HasBeenMoved(distance);

            if (isCloseEnough)
            {
                // Converts leftover distance back into seconds. Example: 0.3 units left at speed 2
                // saves 0.15 seconds.
                m_entity.timeRemainder = timeToUse / m_mover.speed;
            }

            return isCloseEnough;
        }

        public void Reset()
        {
        }

        #endregion Privates
    }

    public partial class ActionMoveAsync : ActionWithAction, IReusableObject
    {
        #region Serialization

        [Serializable]
        public class ActionMoveAsyncEntity : ActionWithActionEntity, IReusableObject
        {
            public Pathfinding.PathInfo info;

            /// <summary>
            /// Saved phase that LoadAction uses to rebuild the nested action after loading.
            /// </summary>
            public Status status;

            public override void Reset()
            {
                base.Reset();
                status = Status.Unknown;
            }

            public override void Release()
            {
                base.Release();
                m_reusableObjects.Release(this);
			}

			private static ReusableObjects m_reusableObjects = new ReusableObjects(true);

            public static ActionMoveAsyncEntity Create(Pathfinding.PathInfo info)
            {
				ActionMoveAsyncEntity entity;
                if (!m_reusableObjects.TryGetObject(out entity))
                {
                    entity = new ActionMoveAsyncEntity(info);
                }
				else
                {
					entity.info = info;
				}

				return entity;
			}

			public ActionMoveAsyncEntity(Pathfinding.PathInfo info)
            {
                this.info = info;
                status = Status.Unknown;
            }
        }

        #endregion Serialization

        #region Fields

        public Pathfinding.Route route = null;
        public IMover mover = null;

        private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

        #endregion Fields

        #region Properties

        /// <summary>
        /// Stored on the entity rather than the action, so the phase is saved along with it.
        /// </summary>
        public Status status
        {
            get
            {
                return entity.status;
            }

            set
            {
                entity.status = value;
            }
        }

        new public ActionMoveAsyncEntity entity
        {
            get
            {
                return GetEntity<ActionMoveAsyncEntity>();
			}
            set
            {
                base.entity = value;
            }
        }

        #endregion Properties

        #region Constructors
        
        private ActionMoveAsync(IMover mover, Pathfinding.Route route, ActionMoveAsyncEntity entity) : base(entity)
        {
            this.mover = mover;
            this.route = route;
        }

        public static ActionMoveAsync Create(IMover mover, Pathfinding.Route route, ActionMoveAsyncEntity entity)
        {
            ActionMoveAsync action;
            if (!m_reusableObjects.TryGetObject(out action))
            {
                action = new ActionMoveAsync(mover, route, entity);
            }
            else
            {
                action.mover = mover;
                action.route = route;
                action.entity = entity;
            }

            return action;
        }

        public static ActionMoveAsync Create(IMover mover, Pathfinding.Route route, Pathfinding.PathInfo info)
        {
            // Builds a new entity with status Unknown instead of drawing one from the entity pool.
            return Create(mover, route, new ActionMoveAsyncEntity(info));
        }

        #endregion Constructors

        /// <summary>
        /// Any status other than LookingForPath or Moving gives no nested action to resume.
        /// </summary>
        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            switch(status)
            {
                case Status.LookingForPath: return ActionFindPath.Create(route, (ActionFindPath.ActionFindPathEntity)actionEntity);
                case Status.Moving: return ActionMove.Create(mover, (ActionMove.ActionMoveEntity)actionEntity);
                default: return null;
            }
        }

        protected override void SetupAsNew()
        {
            base.SetupAsNew();

            // The phase is set before the search starts, so a save taken during the search
            // restores an ActionFindPath.
            status = Status.LookingForPath;

            RunAction(ActionFindPath.Create(route, entity.info, @async: true));
        }

        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            // Stopping either phase stops the whole move.
            Stop();
        }
        
        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            switch(status)
            {
                case Status.LookingForPath:
                    List<Pathfinding.NodeInfo> path = (action as ActionFindPath).FoundPath;
                    // When no path is found the action finishes without moving the mover at all.
                    if (path != null)
                    {
                        status = Status.Moving;
                        // The move starts with no remainder, so its first step in Run travels
                        // nothing.
                        RunAction(ActionMove.Create(mover, path));
                    }
                    else
                    {
                        Done();
                    }
                    break;

                case Status.Moving:
                    Done();
                    break;
            }
        }

        public override void Release()
        {
            base.Release();
            // The entity goes back to its own pool before the action returns to the action pool.
            entity.Release();

            m_reusableObjects.Release(this);
        }

        public override void Reset()
        {
            base.Reset();
        }
    }

    public partial class ActionMoveAsync
    {
        public enum Status
        {
            Unknown = 0,
            LookingForPath, // Only done in async mode
            Moving,
        }
    }
}
