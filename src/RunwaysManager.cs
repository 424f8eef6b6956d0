/*
 * Keeps the registry of runways: a list in insertion order, a lookup by entity id and lists
 * grouped by direction, all updated together by Add and Remove. A Both runway appears in the
 * Arrival, Departure and Both lists, and every other runway appears in its own list and in Both,
 * so Get(Both) returns every runway. The manager follows each runway's direction, start and stop
 * events to regroup runways and to raise runwaysCounterChanged and runwayDirectionSwitched. It
 * also registers with ConstructionManager to offer runways as runway-exit targets, and holds the
 * ChangeRunwayDirection command that looks runways up by id.
 */
using DrateLix;
using DrateLix.Commands;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;
using Newtonsoft.Json;
using Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Stores list ofNewRunWay and can give back the proper list on demand
/// </summary>
public class RunwaysManager : DrateLix.Object, IConstructor
{
    /// <summary>
    /// When a runway is changed, either it adds or remove a direction
    /// </summary>
    public Action<IRunway, NewRunWay.Direction, NewRunWay.Direction> runwayDirectionSwitched;

    public Action runwaysCounterChanged;

    private Dictionary<ulong, IRunway> m_runwayById = new Dictionary<ulong, IRunway>();
    private List<IRunway> m_runways = new List<IRunway>();
    private Dictionary<NewRunWay.Direction, List<IRunway>> m_runwaysByDirection = new Dictionary<NewRunWay.Direction, List<IRunway>>();
    private List<IRunway> m_emptyList = new List<IRunway>();

    private List<IConstructionTarget> m_emptyConstructionTargetList = new List<IConstructionTarget>();

    public RunwaysManager()
    {
        // Registering in the constructor makes the manager available for runway-exit placement as
        // soon as it exists, so ConstructionManager must already be resolvable.
        ConstructionManager constructionManager = DependencyResolver.Get<ConstructionManager>();
        constructionManager.RegisterConstructor(this);
    }

    public void Add(IRunway runway)
    {
        runway.directionSwitched += DirectionSwitched;
        (runway as NewRunWay).hasBeenStartedEvent += OnStartRunway;
        (runway as NewRunWay).hasBeenStoppedEvent += OnStopRunway;
        m_runways.Add(runway);
        // Dictionary.Add throws if a runway with the same entity id is already registered.
        m_runwayById.Add(runway.entityId, runway);
        AddDirection(runway);
        runwaysCounterChanged?.Invoke();
    }

    public void Remove(IRunway runway)
    {
        runway.directionSwitched -= DirectionSwitched;
        (runway as NewRunWay).hasBeenStartedEvent -= OnStartRunway;
        (runway as NewRunWay).hasBeenStoppedEvent -= OnStopRunway;
        m_runways.Remove(runway);
        m_runwayById.Remove(runway.entityId);
        RemoveDirection(runway, runway.runwayDirection);
        runwaysCounterChanged?.Invoke();
    }

    void OnStartRunway(IStoppableObject terminalObject)
    {
        if (terminalObject is NewRunWay)
        {
            runwaysCounterChanged?.Invoke();
        }
    }

    void OnStopRunway(IStoppableObject terminalObject)
    {
        if (terminalObject is NewRunWay)
        {
            runwaysCounterChanged?.Invoke();
        }
    }

    /// <summary>
    /// Command that changes a runway's direction.
    /// </summary>
    [System.Serializable]
    public class ChangeRunwayDirection : ICommand
    {
        private NewRunWay.Direction m_direction;
        /// <summary>
        /// The command stores only the id and direction, not the runway, so it can be serialized
        /// and replayed. The id is remapped through the command board before each use.
        /// </summary>
        private ulong m_runwayId;

        [JsonConstructor]
        private ChangeRunwayDirection() { }


        public ChangeRunwayDirection(NewRunWay runway, NewRunWay.Direction direction)
        {
            m_runwayId = runway.entityId;
            m_direction = direction;
        }


        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {

            // The stored id is first passed through the command board, which may map it to an
            // updated entity id. The command is blocked with ObjectNotFound when no runway has
            // that id.
            ulong retrievedID = commandBoard.GetUpdatedEntityId(m_runwayId);
            RunwaysManager manager = DependencyResolver.Get<RunwaysManager>();
            manager.m_runwayById.TryGetValue(retrievedID, out IRunway runway);
            if (runway == null)
            {
                reason = CommandBlocker.ObjectNotFound;
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }


        public void Execute(IBlackBoard commandBoard)
        {

            ulong retrievedID = commandBoard.GetUpdatedEntityId(m_runwayId);
            RunwaysManager manager = DependencyResolver.Get<RunwaysManager>();
            manager.m_runwayById.TryGetValue(retrievedID, out IRunway runway);
            runway.runwayDirection = m_direction;
            ContractsManager cman = DependencyResolver.Get<ContractsManager>();
            cman.RequestContractStateUpdate(ContractsManager.SignableState.NoRunway);
        }


        public void UpdateData(IBlackBoard commandBoard)
        {
            // Rewrites the stored id in place, so later CanBeDone and Execute calls start from the
            // remapped id.
            m_runwayId = commandBoard.GetUpdatedEntityId(m_runwayId);
        }


        public override string ToString()
        {
            return $"CHANGE RWY DIRECTION {m_runwayId} to {m_direction}";
        }
    }

    private void DirectionSwitched(IRunway runway, NewRunWay.Direction oldDirection, NewRunWay.Direction newDirection)
    {
        // Removal uses the old direction, while re-adding reads the runway's current direction, so
        // the runway must already report newDirection when this event fires.
        RemoveDirection(runway, oldDirection);
        AddDirection(runway);
        runwayDirectionSwitched?.Invoke(runway, oldDirection, newDirection);
    }

    private void RemoveDirection(IRunway runway, NewRunWay.Direction direction)
    {
        // A Both runway leaves the Arrival, Departure and Both lists, while an Arrival runway
        // leaves Arrival and Both. The indexer expects those lists to exist, which the earlier
        // AddDirection for this runway ensures.
        if (direction == NewRunWay.Direction.Both)
        {
            m_runwaysByDirection[NewRunWay.Direction.Arrival].Remove(runway);
            m_runwaysByDirection[NewRunWay.Direction.Departure].Remove(runway);
            m_runwaysByDirection[NewRunWay.Direction.Both].Remove(runway);
        }
        else
        {
            m_runwaysByDirection[direction].Remove(runway);
            m_runwaysByDirection[NewRunWay.Direction.Both].Remove(runway);
        }
    }

    private void AddDirection(IRunway runway)
    {
        if (runway.runwayDirection == NewRunWay.Direction.Both)
        {
            AddDirection(runway, NewRunWay.Direction.Arrival);
            AddDirection(runway, NewRunWay.Direction.Departure);
            AddDirection(runway, NewRunWay.Direction.Both);
        }
        else
        {
            AddDirection(runway, runway.runwayDirection);
            AddDirection(runway, NewRunWay.Direction.Both);
        }
    }

    private void AddDirection(IRunway runway, NewRunWay.Direction direction)
    {
        if (!m_runwaysByDirection.TryGetValue(direction, out List<IRunway> runways))
        {
            runways = new List<IRunway>();
            m_runwaysByDirection.Add(direction, runways);
        }
        runways.Add(runway);
    }

    #region Interface
    public List<IRunway> GetRunWays(bool ignoreStopped = true)
    {
        List<IRunway> runways = new List<IRunway>();
        foreach (var item in m_runways)
        {
            NewRunWay runWay = item as NewRunWay;

            // With ignoreStopped, stopped and stopping runways are skipped; otherwise every runway
            // is returned. Each call builds a new list.
            if (ignoreStopped && runWay != null && (runWay.IsStopped() || runWay.IsStopping()))
            {
                continue;
            }

            runways.Add(runWay);
        }
        return runways;
    }

    public List<IRunway> Get(NewRunWay.Direction direction)
    {
        // Returns the stored list itself, not a copy, so callers see later regrouping and must not
        // modify it. For example, Get(Arrival) also includes Both runways.
        if (m_runwaysByDirection.TryGetValue(direction, out List<IRunway> result))
        {
            return result;
        }
        return m_emptyList;
    }

    public int GetExactNumberWithDirection(NewRunWay.Direction direction)
    {
        // Unlike Get, this counts only exact matches: with one Arrival and one Both runway,
        // Arrival gives 1, not 2.
        return m_runways.Where(x => (x.runwayDirection == direction)).Count();
    }

    public IRunway Get(ulong id)
    {
        m_runwayById.TryGetValue(id, out var runwayRetrieved);
        return runwayRetrieved;
    }
    #endregion
    #region IConstructor
    public bool SupportsDestination(GameObjectInfo.PlacementDestination destinations)
    {
        // Flag test that is true whenever the runwayExit bit is set, even alongside other bits.
        return (destinations & GameObjectInfo.PlacementDestination.runwayExit) != 0;
    }

    public List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
    {

        // Matches the whole value: runwayExit alone returns every runway as a new list, while
        // runwayExit combined with other flags falls to the default empty list.
        switch (destinations)
        {
            case GameObjectInfo.PlacementDestination.runwayExit:
                return m_runways.ConvertAll(x => (IConstructionTarget)x);
            default:
                return m_emptyConstructionTargetList;
        }
    }

    public List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
    {
        return null;
    }

    public List<IShapedObject> ObstaclesForDestination(GameObjectInfo.PlacementDestination destinations, Type destinationManagerType, ref List<IShapedObject> obstacles)
    {
        // Adds no obstacles; it only supplies a list when the caller passed null.
        if (obstacles == null)
        { obstacles = new List<IShapedObject>(); }

        return obstacles;
    }

    public void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations)
    { }

    public void ClearSpacingAreas()
    { }

    #endregion

    public List<IRunway> GetWorkingForPlaneType(NewRunWay.Direction direction, AirplaneSettings.AirplaneType type)
    {
        if (!m_runwaysByDirection.TryGetValue(direction, out List<IRunway> result))
        {
            return m_emptyList;
        }

        List<IRunway> runwaysToKeep = new List<IRunway>();
        foreach (var runway in result)
        {
            // The NoRWYRampCheck feature toggle bypasses the airplane-type check, but stopped or
            // stopping runways are still dropped.
            if (Global.featureToggles.HasFlag(Global.FeatureToggle.NoRWYRampCheck) || runway.IsSupportingAirplaneType(type))
            {
                var stoppableObjectRunway = runway as IStoppableObject;
                if (stoppableObjectRunway.IsStopped() || stoppableObjectRunway.IsStopping())
                {
                    continue;
                }
                runwaysToKeep.Add(runway);
            }
        }

        return runwaysToKeep;
    }
}
