/*
 * Acts as the passenger source at a checkpoint. UnloadActor takes the next passenger of the
 * outbound flight, places it at the spawn point and registers it. The move actions walk passengers
 * between the entry point and the spawn point over passenger-walkable nodes. Save wraps this
 * component in a PAXLoadActor.SavedEntity.
 */
using System;
using DrateLix.Utilities;
using UnityEngine;
using DrateLix.Game.Actions;
using DrateLix.Game;
using DrateLix.Game.Staff;
using Pathfinding;
using Action = DrateLix.Game.Actions.Action;

public class PAXLoadActorCheckPoint : MonoBehaviour, ILoadActor, ISavable
{
    [SerializeField]
    private CheckPointStaff m_actor = default;
    [SerializeField]
    private PathNodeActor m_entryPoint = default;
    [SerializeField]
    private PathNodeActor m_spawnPoint = default;
  
    public FlightData outboundFlightData { get; set; }
    public Component actor => m_actor;

    public ILoadActor unloadTarget { get; set; }

    public void LoadActor(GameObject actorGameObject)
    {
    }

    /// <summary>
    /// outboundFlightData must be set first; its entity id selects which flight's next passenger is
    /// spawned and which flight data is attached.
    /// </summary>
    public GameObject UnloadActor(FacilityWithSlots toFacility)
    {
        var position = m_spawnPoint.position;

        var passengerManager = DependencyResolver.Get<PassengersManager>(true);

        var id = outboundFlightData.entity.id;

        var passengerEntity = passengerManager.GetNextPassengerEntity(id);
        passengerEntity.localPosition = position;

        // The manager is told about the spawn with the positioned entity before the passenger
        // object is created from it and registered.
        passengerManager.SpawnedPassenger(id, passengerEntity);
        var passenger = passengerManager.CreateAndRegister(passengerEntity);
        // The flight data is fetched from FlightsDataManager by the same id rather than taken from
        // outboundFlightData.
        passenger.flightData = DependencyResolver.Get<FlightsDataManager>(true).Get(id);

        return passenger.gameObject;
    }

    public Action GetLoadActorAction(GameObject actorGameObject)
    {
        var nodes = Pathfinding.Seeker.GetPath(m_entryPoint.pathNode, m_spawnPoint.pathNode, Pathfinding.PathNode.Mask.Passenger);
        if (nodes == null)
        {
            // No route was found, so the actor moves in a straight line to the spawn point.
            nodes = new System.Collections.Generic.List<Pathfinding.NodeInfo> { Pathfinding.NodeInfo.Create(m_spawnPoint.position, Pathfinding.PathNode.Type.Regular) };
        }
        // The actor's current position goes first so the move starts where it stands, whether a
        // path or the straight-line fallback was used.
        nodes.Insert(0, Pathfinding.NodeInfo.Create(actorGameObject.transform.position, Pathfinding.PathNode.Type.Regular));
        return ActionMove.Create(actorGameObject.GetComponent<Passenger>(), ActionMove.ActionMoveEntity.Create(nodes));
    }

    public Action GetUnloadActorAction(GameObject actorGameObject)
    {
        // The direction is reversed, from the spawn point to the entry point, for passengers
        // leaving.
        var nodes = Pathfinding.Seeker.GetPath(m_spawnPoint.pathNode, m_entryPoint.pathNode, Pathfinding.PathNode.Mask.Passenger);
        
        return ActionMove.Create(actorGameObject.GetComponent<Passenger>(), ActionMove.ActionMoveEntity.Create(nodes));
    }

    public string savableName => GetType().Name;
    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        return new PAXLoadActor.SavedEntity(this);
    }

    public void Load(GlobalEntity savedEntity)
    {
    }

    public void Loaded(GlobalEntity savedEntity)
    {
        (savedEntity as PAXLoadActor.SavedEntity).Apply(this);
    }
}
