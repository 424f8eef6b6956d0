/*
 * Computes a path between the two positions in the entity's PathInfo, either inline or on a
 * Future, and exposes it through FoundPath. Run defers the search while global loading is in
 * progress. The result is post-processed: an empty result becomes a straight two-node line, and
 * the end nodes are pulled toward the real start and goal by projecting them onto adjacent
 * segments. Entities are pooled, and Release returns the entity to the pool and resets and
 * releases the seeker and future.
 */
namespace DrateLix.Game.Actions
{
    using System;
    using System.Collections.Generic;

    using Pathfinding;

    using DrateLix.Core;
    
    using UnityEngine;

    using UnityToolbag;

    public class ActionFindPath : Action
    {
        [Serializable]
        public class ActionFindPathEntity : ActionWithAction.ActionWithActionEntity, IReusableObject
        {
            public PathInfo info;
            public bool async;

            public override void Reset()
            {
                base.Reset();
            }

            /// <summary>
            /// One pool shared by all path-finding entities. Create reuses a pooled entity when one
            /// is available and overwrites its info and async flag.
            /// </summary>
            private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

            public static ActionFindPathEntity Create(PathInfo info, bool async)
            {
                ActionFindPathEntity entity;
                if (!m_reusableObjects.TryGetObject(out entity))
                {
                    entity = new ActionFindPathEntity(info, async);
                }
                else
                {
                    entity.info = info;
                    entity.async = async;
                }

                return entity;
            }

            private ActionFindPathEntity(PathInfo info, bool async)
            {
                this.info = info;
                this.async = async;
            }

            public override void Release()
            {
                base.Release();

                // Returned to the pool only after base.Release has cleared contextId, so a reused
                // entity starts with contextId 0.
                m_reusableObjects.Release(this);
            }
        }

        public new ActionFindPathEntity entity
        {
            get
            {
                return GetEntity<ActionFindPathEntity>();
            }
            set
            {
                base.entity = value;
            }
        }

        public List<NodeInfo> FoundPath
        {
            get
            {
                return m_path;
            }
        }

        private Route route = null;
        private List<NodeInfo> m_path = null;

        /// <summary>
        /// Each action owns its own seeker and future, which are given back in Release.
        /// </summary>
        private Seeker m_seeker = Seeker.Create();
        private Future<List<NodeInfo>> m_future = Future<List<NodeInfo>>.Create();

        private ActionFindPath(Route route, ActionFindPathEntity entity) : base(entity)
        {
            this.route = route;
        }

        public static ActionFindPath Create(Route route, ActionFindPathEntity entity)
        {
            return new ActionFindPath(route, entity);
        }

        public static ActionFindPath Create(Route route, PathInfo info, bool async)
        {
            return Create(route, ActionFindPathEntity.Create(info, async));
        }

        #region Overriding DrateLix.Game.Actions.Action

        public override void Run()
        {
            // base.Run sets InProgress first, so RunPrivate's state check passes unless the action
            // is stopped in the meantime.
            base.Run();

            if (Global.isLoading)
            {
                Global.LoadingFinished += LoadingFinished;
            }
            else
            {
                RunPrivate();
            }
        }

        private void LoadingFinished()
        {
            // Unsubscribing before searching makes the deferred search run only once per Run.
            Global.LoadingFinished -= LoadingFinished;
            RunPrivate();
        }

        private void RunPrivate()
        {
            // Skips the search if the action was stopped or finished while loading was still in
            // progress.
            if (entity.state == State.Unknown || entity.state == State.InProgress)
            {
                FindPath(entity.async);
            }
        }

        private void FindPath(bool async)
        {
            // Clears any earlier result, so FoundPath stays null if the positions coincide.
            m_path = null;

            // Identical endpoints finish immediately without a search, and FoundPath is left null.
            if (entity.info.fromPosition.Equals(entity.info.toPosition))
            {
                Done();
                return;
            }

            if (async)
            {
                // Start the processor
                m_future.Reset();
                m_future.Process(() => route.GetPath(entity.info, m_seeker));

                m_future.OnSuccess(finishedFuture =>
                {
                    if (finishedFuture.state == FutureState.Success)
                    {
                        // A result that arrives after the action stopped or finished is dropped.
                        if (entity.state == State.InProgress)
                        {
                            Done(finishedFuture.value);
                        }
                    }
                });

                m_future.OnError(brokenFuture =>
                {
                    // On failure the whole search is retried on the same future, unless the action
                    // was stopped.
                    if (entity.state != State.Stopped)
                    {
                        // I don't quite know how to handle this scenario yet. Meanwhile let's just say the broken future
                        // didn't happen, that it was something that was lost in time (maybe a virtual particle, a
                        // butterfly effect or a gamma ray being emitted from the unknown into the universe). And let'
                        // some help from the nice AI see if it doesn't at least realize something went wrong in the
                        // time continuum...

                        Debug.Log("Error in async pathfinging, trying to find a path again");
                        FindPath(async);
                    }
                });
            }
            else // is in game hard copy mode
            {
                List<NodeInfo> path = route.GetPath(entity.info, m_seeker);

                Done(path);
            }
        }

        public override void Stop(bool quiet = false)
        {
            base.Stop(quiet);
        }

        #endregion Overriding DrateLix.Game.Actions.Action

        private void Done(List<NodeInfo> path)
        {
            // Results are ignored unless the action is still running.
            if (entity.state == State.InProgress)
            {
                if (path == null || path.Count == 0)
                {
                    // When no path is found, a direct from-to line is used so callers always get
                    // at least two nodes.
                    m_path = new List<NodeInfo>
                    {
                        NodeInfo.Create(entity.info.fromPosition, PathNode.Type.Regular),
                        NodeInfo.Create(entity.info.toPosition, PathNode.Type.Regular),
                    };

                    Done();

                    // Draws the fallback line in the editor for 10 seconds.
                    Debug.DrawLine(entity.info.fromPosition, entity.info.toPosition, new Color(0.67f, 0f, 1f), 10);
                    return;
                }

                m_path = path;

                if (m_path.Count == 2)
                {
                    // A positive dot product means from and to lie on the same side of the first
                    // node. Example: node0 (0,0,0), node1 (10,0,0), from (3,1,0), to (10,0,0)
                    // gives 30 > 0, so node0 is projected to (3,0,0) and then removed.
                    bool adjust = Vector3.Dot(entity.info.fromPosition - m_path[0].position, 
                                              entity.info.toPosition - m_path[0].position) > 0;

                    m_path[0].position = ProjectIfBetween(m_path[0].position, m_path[1].position, entity.info.fromPosition);

                    // Remove start if between is closer.
                    if (adjust)
                    {
                        m_path.RemoveAt(0);
                    }
                }
                else if (m_path.Count > 2)
                {
                    int lastIndex = m_path.Count - 1;

                    // This is computed before node 0 is moved, because with three nodes
                    // lastIndex-2 is index 0. It projects the goal onto the segment from the
                    // second-to-last node back toward the one before it.
                    Vector3 newInit2EndPoint                = ProjectIfBetween(m_path[lastIndex - 1].position, m_path[lastIndex - 2].position, entity.info.toPosition);

                    m_path[0].position                      = ProjectIfBetween(m_path[0].position, m_path[1].position, entity.info.fromPosition);
                    m_path[lastIndex - 1].position = newInit2EndPoint;
                }

                Done();
            }
        }

        private Vector3 ProjectIfBetween(Vector3 start, Vector3 end, Vector3 projectile, bool unclumped = false)
        {
            Vector3 lineSegment = end - start;
            Vector3 pointDir = projectile - start;

            // t is the projection parameter of projectile along start→end. If start equals end,
            // the result is 0/0 = NaN, the t > 0 test fails and start is returned.
            float t = Vector3.Dot(lineSegment, pointDir) / lineSegment.sqrMagnitude;

            if (t > 0)
            {
                if (unclumped)
                {
                    return Vector3.LerpUnclamped(start, end, t);
                }
                else
                {
                    // Lerp clamps t to [0,1], so the point stays on the segment. Example: start
                    // (0,0,0), end (10,0,0), projectile (15,2,0) gives t = 1.5, which clamps to
                    // (10,0,0).
                    return Vector3.Lerp(start, end, t);
                }
            }

            return start;
        }

        public override void Release()
        {
            base.Release();

            // Sends the entity back to the shared pool for reuse by a later Create.
            entity.Release();

            m_future.Reset();
            m_seeker.Reset();

            m_future.Release();
            m_seeker.Release();
        }
    }
}
