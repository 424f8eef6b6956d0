/*
 * Serves as the facility-side source of passengers. UnloadActor creates the next passenger of the
 * current flight at the spawn node, and the action getters build walking routes between the entry
 * and spawn nodes. flightId has to be set before UnloadActor is called; the PAX facility jobs do
 * this. Only the unload target is persisted: Save records the target actor's id, and Loaded looks
 * that actor up again.
 */
using System.Collections.Generic;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using Pathfinding;
using UnityEngine;

/// <summary>
///     Out of order path node actor to create and move a passenger when he unloads from a vehicle
/// </summary>
public class PAXLoadActor : MonoBehaviour, ILoadActor, ISavable
{
    #region -------------------------------- Fields

    [SerializeField] private Actor m_actor;
    [SerializeField] private PathNodeActor m_entryPoint;
    [SerializeField] private PathNodeActor m_spawnPoint;

    #endregion -------------------------------- Fields//

    #region -------------------------------- Properties

    public ulong flightId { get; set; }

    public Component actor => m_actor;

    public ILoadActor unloadTarget { get; set; }

    #endregion -------------------------------- Properties//

    public void LoadActor(GameObject actorGameObject)
    {
    }

    public GameObject UnloadActor(FacilityWithSlots toFacility)
    {
        // The spawn position is written into the entity before the passenger object is created
        // from it, so the passenger appears there.
        Vector3 spawnPosition = m_spawnPoint.position;
        var manager = DependencyResolver.Get<PassengersManager>(true);
        var entity = manager.GetNextPassengerEntity(flightId);
        entity.localPosition = spawnPosition;
        // The manager records the spawn for the flight before the passenger object is built and
        // registered.
        manager.SpawnedPassenger(flightId, entity);
        var passenger = manager.CreateAndRegister(entity);
        passenger.flightData = DependencyResolver.Get<FlightsDataManager>(true).Get(flightId);

        return passenger.gameObject;
    }

    public DrateLix.Game.Actions.Action GetLoadActorAction(GameObject actorGameObject)
    {
        // Routes from the entry node to the spawn node; if no path is found, a straight line
        // between the two nodes is used. The passenger's current position is then put first, so
        // the walk starts where it stands.
        List<NodeInfo> route = Seeker.GetPath(m_entryPoint.pathNode, m_spawnPoint.pathNode, PathNode.Mask.Passenger);

        if (route == null)
        {
            route = MoveHelper.GetStraightPath(m_entryPoint.pathNode.position, m_spawnPoint.pathNode.position);
        }

        route.Insert(0, NodeInfo.Create(actorGameObject.transform.position, PathNode.Type.Regular));

        return ActionMove.Create(actorGameObject.GetComponent<Passenger>(), ActionMove.ActionMoveEntity.Create(route, 0f));
    }

    public DrateLix.Game.Actions.Action GetUnloadActorAction(GameObject actorGameObject)
    {
        // Walks from the spawn node back to the entry node over nodes open to passengers.
        List<NodeInfo> route = Seeker.GetPath(m_spawnPoint.pathNode, m_entryPoint.pathNode, PathNode.Mask.Passenger);

        return ActionMove.Create(actorGameObject.GetComponent<Passenger>(), ActionMove.ActionMoveEntity.Create(route, 0f));
    }

    /// <summary>
    /// The save name is the runtime type name.
    /// </summary>
    public string savableName => GetType().Name;

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        return new SavedEntity(this);
    }

    public void Load(GlobalEntity savedEntity)
    {
    }

    public void Loaded(GlobalEntity savedEntity)
    {
        (savedEntity as SavedEntity).Apply(this);
    }

    [System.Serializable]
    public class SavedEntity : GlobalEntity
    {
        public ulong unloadTargetId;

        /// <summary>
        /// Only targets backed by an Actor can be saved; any other kind of target throws. With no
        /// target, unloadTargetId keeps its default value.
        /// </summary>
        public SavedEntity(ILoadActor target)
        {
            if (target.unloadTarget != null)
            {
                if (target.unloadTarget.actor is Actor actor)
                {
                    unloadTargetId = actor.id;
                }
                else
                {
                    throw new System.NotImplementedException();
                }
            }
        }

        public void Apply(ILoadActor target)
        {
            // An id rejected by IsValidId leaves the current target unchanged.
            if (IsValidId(unloadTargetId))
            {
                // The cast yields null if the looked-up actor is not a load actor.
                target.unloadTarget = ActorsManager.Get(unloadTargetId) as ILoadActor;
            }
        }
    }
}
