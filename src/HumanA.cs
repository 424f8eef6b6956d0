/*
 * Gives every human a HumanMover, created in Awake and destroyed in OnDestroy, and resolves the
 * human route before the base setup runs. Animation helpers fire animator triggers and report a
 * fixed 1.5 second duration. Movement helpers build walk actions toward a checkpoint, along a
 * straight line or to an exit. The static LoadAction rebuilds saved nested actions by their entity
 * type.
 */
using System;
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;
using DrateLix.Game.Actions;
using Action = DrateLix.Game.Actions.Action;
using DrateLix.Game.Zones;
using DrateLix.Utilities;
using Pathfinding;
using DrateLix.Structures;
using ExtensionMethods;
using Geometry;
using DrateLix.Game.Buildings;

public abstract partial class Human : MovableActor
{
    [Serializable]
    public class HumanEntity : MovableActorEntity
    {
        public string skinId;
        public float distanceWalked;
    }

    private const float m_walkAnimCoeff = 3f;
    public Pathfinding.RouteHumans route;

    protected HumanMover m_humanMover;

    protected override void Awake()
    {
        base.Awake();
        m_humanMover = new HumanMover(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        m_humanMover.Destroy();
    }

    protected override void SetupAsNew()
    {
        // The route is resolved before base.SetupAsNew, and SetupSpeed runs only after the base
        // setup; SetupFromSave keeps the same order.
        route = DependencyResolver.Get<RoutesManager>(true).Get(Route.Type.Human) as RouteHumans;

        base.SetupAsNew();
        m_humanMover.SetupSpeed(m_walkAnimCoeff);
    }

    protected override void SetupFromSave()
    {
        route = DependencyResolver.Get<RoutesManager>(true).Get(Route.Type.Human) as RouteHumans;

        base.SetupFromSave();
        m_humanMover.SetupSpeed(m_walkAnimCoeff);
    }

    public void PickupSomething(out float duration)
    {
        // The duration is a fixed 1.5 seconds and is not read from the animation.
        duration = 1.5f;
        PickupSomething();
    }

    public void PickupSomething()
    {
        m_animator.SetTrigger("Pickup");
    }

    public void HandsUp(bool handsInAir, out float duration)
    {
        duration = 1.5f;
        HandsUp(handsInAir);
    }

    public void HandsUp(bool handsInAir)
    {

    }
    public void PutSomething(out float duration)
    {
        duration = 1.5f;
        m_animator.SetTrigger("Putdown");
    }

    public void PutSomething()
    {
        m_animator.SetTrigger("Putdown");
    }

    /// <summary>
    /// Aims at the staff checkpoint's entry node when it has one, otherwise at the checkpoint
    /// itself. Returns null when that position lies in no zone or no walkable point is found near it.
    /// </summary>
    public Action GetComeCloserToAction(CheckPoint targetCheckPoint)
    {
        CheckPointStaff checkPointStaff = targetCheckPoint as CheckPointStaff;
        Vector3 position = checkPointStaff && checkPointStaff.entryNode != null
            ? checkPointStaff.entryNode.position
            : targetCheckPoint.transform.position;

        RouteHumans humansRoute = DependencyResolver.Get<RoutesManager>(true).Get(Route.Type.Human) as RouteHumans;
        Zone passangerZone = humansRoute.GetZoneOfPosition(position.ToV2());

        if (passangerZone != null)
        {
            // The walk ends at a random passenger point within 40 units of the aimed position,
            // inside that position's zone, and moves through gateways.
            Vector3? target = humansRoute.GetRandomPointNear(passangerZone, position, 40f, PathNode.Mask.Passenger);
            if (!target.HasValue)
                return null;
            PathInfo pathInfo = PathInfo.Create(transform.position, target.Value, true, mask);
            return ActionMoveThroughGateways.Create(this, pathInfo, true);
        }

        return null;
    }

    public bool IsInSameZone(CheckPoint checkPoint)
    {
        Vector3 myPosition = GetTransform().position;
        var zone = route.GetZoneOfPosition(Utils.v2Fromv3(myPosition));
        var zone2 = route.GetZoneOfPosition(Utils.v2Fromv3(checkPoint.transform.position));
        // A match needs a non-null zone, so two positions that lie outside every zone do not count
        // as the same zone.
        return zone == zone2 && zone != null;
    }

    private class PathWithScore
    {
        public List<NodeInfo> path;
        public float score;
        public PathWithScore(List<NodeInfo> path, float score)
        {
            this.path = path;
            this.score = score;
        }
    }

    public Vector3 EntrancePosition(CheckPoint checkPoint)
    {
        // This is ten units behind the checkpoint: an entrance at the origin facing +z gives (0,
        // 0, -10).
        return checkPoint.transform.position + checkPoint.transform.forward * -10 + new Vector3(0, 0, 0);
    }

    public bool FindExit(out Entrance exit, out PathInfo exitPath)
    {
        Vector3 myPosition = transform.position;
        List<CheckPoint> entrances = DependencyResolver.Get<CheckPointsManager>(true).GetCheckPoints(CheckPoint.Type.Entrance);

        List<Entrance> available = new List<Entrance>();
        foreach (var e in entrances)
        {
            // An entrance that shares the human's zone wins at once with no path search, and
            // exitPath is then null.
            if (IsInSameZone(e))
                available.Add(e as Entrance);
        }
        if (available.Count > 0)
        {
            exit = available[0];
            exitPath = null;
            return true;
        }

        // Otherwise each entrance gets a zone path to its point behind it, using a fresh seeker
        // released after each query, so solutions[i] lines up with entrances[i].
        List<PathWithScore> solutions = new List<PathWithScore>();
        foreach (var e in entrances)
        {
            Vector3 entryPosition = EntrancePosition(e);
            PathInfo pathInfo = PathInfo.Create(myPosition, entryPosition, true, mask);
            var seeker = Seeker.Create();
            float score;
            List<NodeInfo> exitPath2 = route.GetZonesPath(seeker, pathInfo, out score);
            seeker.Release();

            solutions.Add(new PathWithScore(exitPath2, score));
        }

        int bestSolutionIndex = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < solutions.Count; ++i)
        {
            // Entrances without a path are skipped and the lowest score wins: scores of 5, no path
            // and 3 choose the third entrance.
            if (solutions[i].path != null)
            {
                float s = solutions[i].score;
                if (s < bestScore)
                {
                    bestScore = s;
                    bestSolutionIndex = i;
                }
            }
        }

        if (bestSolutionIndex >= 0)
        {
            exit = entrances[bestSolutionIndex] as Entrance;
            // The returned path runs straight from the current position to the point behind the
            // chosen entrance, not along the zone path found above.
            exitPath = PathInfo.Create(transform.position, EntrancePosition(exit), true, mask);
            return true;
        }
        else
        { 
            exit = null;
            exitPath = null;
            return false;
        }
    }

    protected virtual void OnTriggerEnter(Collider other)
    {
        
    }

    protected virtual void OnTriggerExit(Collider other)
    {

    }

    public Action GetStraightMoveAction(Vector3 to)
    {
        // Two regular nodes, the current position and the target, make a straight move with no
        // path search.
        List<NodeInfo> nodes = new List<NodeInfo>()
        {
            NodeInfo.Create(transform.position, PathNode.Type.Regular),
            NodeInfo.Create(to, PathNode.Type.Regular)
        };

        return ActionMove.Create(this, nodes);
    }

    public static Action LoadAction(IMover mover, Action.ActionEntity actionEntity)
    {
        // Arms are tested in order and the first matching entity type wins; ActionCheckPoint is
        // rebuilt with null as its third argument.
        switch (actionEntity)
        {
            case ActionMoveThroughGateways.ActionMoveThroughGatewaysEntity e:
                return ActionMoveThroughGateways.Create(mover, e);
            case ActionSimpleVerification.ActionSimpleVerificationEntity e:
                return ActionSimpleVerification.Create(mover, e);
            case ActionMove.ActionMoveEntity e:
                return ActionMove.Create(mover, e);
            case ActionCheckPoint.ActionCheckPointEntity e:
                return ActionCheckPoint.Create(mover, e, null);
            case ActionWait.ActionWaitEntity e:
                return ActionWait.Create(e);
            case ActionMoveAsync.ActionMoveAsyncEntity e:
                // ActionMoveAsync needs the human route, which is resolved here because this
                // method is static.
                RouteHumans humansRoute = DependencyResolver.Get<RoutesManager>(true).Get(Route.Type.Human) as RouteHumans;
                return ActionMoveAsync.Create(mover, humansRoute, e);
            // Queues return null after a warning, and unknown entity types return null after an
            // error.
            case ActionQueue.ActionQueueEntity e:
                Debug.LogWarning("auto creating of ActionQueue isn't supported cause we don't register queues anywhere");
                return null;
        }
        Debug.LogError($"unknown action {actionEntity.GetType().FullName}");
        return null;
    }
}
