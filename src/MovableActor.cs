/*
 * An actor that moves. Init registers it with the MoveManager obtained from DependencyResolver,
 * and PrepareToDestroy removes it again. Through IMover it receives movement notifications and
 * relays each one to a matching public delegate field. Subclasses supply the speed and the
 * pathfinding node mask.
 */
using DrateLix.Game.Actions;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;

public abstract class MovableActor : ActorWithAction, IMover
{
    [System.Serializable]
    public class MovableActorEntity : ActorWithActionEntity
    { }

    public delegate void MovementHasStartedDelegate();

    public MovementHasStartedDelegate MovementHasStartedEvent;

    public delegate void MovementHasFinishedDelegate();

    public MovementHasFinishedDelegate MovementHasFinishedEvent;

    public delegate void MovementHasStoppedDelegate();

    public MovementHasStoppedDelegate MovementHasStoppedEvent;

    public delegate void HasBeenMovedDelegate(float distance);

    public HasBeenMovedDelegate HasBeenMovedEvent;

    public abstract float speed { get; }

    public abstract Pathfinding.PathNode.Mask mask { get; }

    public MovableActorEntity entity
    {
        get => GetEntity<MovableActorEntity>();
        // The setter writes the base field directly. The getter casts it back through GetEntity.
        set => m_entity = value;
    }

    public TrafficSystem.VehicleAgent trafficAgent { get; protected set; }

    protected override void Init()
    {
        base.Init();
        // The manager is resolved only after base.Init has registered the actor and restored its
        // savables.
        DependencyResolver.Get<MoveManager>(true).AddMover(this);
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        // Unregisters after the base class has removed the actor from ActorsManager and the time
        // observers.
        DependencyResolver.Get<MoveManager>(true).RemoveMover(this);
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public virtual void MovementHasStarted()
    {
        // Each relay does nothing when no handler is attached.
        if (MovementHasStartedEvent != null)
            MovementHasStartedEvent();
    }

    public virtual void MovementHasFinished()
    {
        if (MovementHasFinishedEvent != null)
            MovementHasFinishedEvent();
    }

    public virtual void MovementHasStopped()
    {
        if (MovementHasStoppedEvent != null)
            MovementHasStoppedEvent();
    }

    public virtual void HasBeenMoved(float distance)
    {
        if (HasBeenMovedEvent != null)
            HasBeenMovedEvent(distance);
    }

    public GlobalEntity GetEntity()
    {
        return m_entity;
    }
}
