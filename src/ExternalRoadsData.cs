/*
 * Holds what an external roads scene needs as a ScriptableObject asset: a mesh prefab, a base64
 * traffic binary asset, a route node asset, baked trips, connection points and agent spawn points.
 * Setup assigns the three asset references, the Add methods append to the two lists, and
 * ExternalRoads reads the data to build its picking providers. Both lists start empty and are only
 * ever appended to.
 */
using System.Collections.Generic;
using UnityEngine;

using TrafficSystem;

using DrateLix.Structures;

/// <summary>
/// The class that holds the data needed for an external roads scene (traffic), as well as the spawn points for the airport
/// </summary>
public class ExternalRoadsData : ScriptableObject
{
    #region Serialized fields

    [SerializeField]
    private GameObject m_meshPrefab;
    public GameObject meshPrefab { get { return m_meshPrefab; }}

    [SerializeField]
    private TextAsset m_trafficData;
    public TextAsset trafficData { get { return m_trafficData; } }

    [SerializeField]
    private TextAsset m_routeData;
    public TextAsset routeData { get { return m_routeData; } }

    /// <summary>
    /// Public field written directly; no method in this class fills it.
    /// </summary>
    [SerializeField]
    public List<BakedTrip> bakedData;

    #endregion Serialized fields

    #region Get Data Transfer

    [SerializeField]
    private List<Vector3> m_connectionPoints = new();
    public List<Vector3> connectionPoints { get { return m_connectionPoints; } }

    [SerializeField]
    private List<AgentSpawnPoint> m_spawnPoints = new();
    public List<AgentSpawnPoint> spawnPoints { get { return m_spawnPoints; } }

    [System.Serializable]
    public class AgentSpawnPoint
    {
        [SerializeField]
        public string name;

        [SerializeField]
        private Lane.LaneId m_laneId;

        [SerializeField]
        private SerializableVector3 m_position;

        [SerializeField]
        private SerializableVector3 m_direction;

        /// <summary>
        /// Delegates to object's reference-based hash, so two spawn points with equal fields still
        /// hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Flags field; the default combines start and end, 0b11.
        /// </summary>
        [SerializeField, EnumFlag]
        private AgentSpawnPointType m_pointType = AgentSpawnPointType.startAndStopPoint;
        public AgentSpawnPointType pointType { get { return m_pointType; } set { m_pointType = value; } }

        [SerializeField, EnumFlag]
        private SpawnVehiclesType m_spawnVehiclesType = SpawnVehiclesType.AllVehicles;
        public SpawnVehiclesType spawnVehiclesType { get { return m_spawnVehiclesType; } set { m_spawnVehiclesType = value; } }

        [SerializeField]
        private float m_baseSpawnInterval = 10;
        public float baseSpawnInterval { get { return m_baseSpawnInterval; } set { m_baseSpawnInterval = value; } }

        [SerializeField]
        private float m_spawnIntervalRange = 1;
        public float spawnIntervalRange { get { return m_spawnIntervalRange; } set { m_spawnIntervalRange = value; } }

        public Lane.LaneId laneId { get { return m_laneId; } }
        public Vector3 position { get { return (Vector3)m_position; } }
        public Vector3 direction { get { return (Vector3)m_direction; } }

        public AgentSpawnPoint(Lane.LaneId laneId, Vector3 position, Vector3 direction, SpawnVehiclesType spawnVehiclesType)
        {
            m_laneId = laneId;
            m_position = (SerializableVector3)position;
            m_direction = (SerializableVector3)direction;
            m_spawnVehiclesType = spawnVehiclesType;
        }

        /// <summary>
        /// Example: with base 10 and range 1, the delay is between 9 and 11; with
        /// useOnlyIntervalRange it is between -1 and 1, so the result can be negative.
        /// </summary>
        public float GetRandomSpawnDelay(bool useOnlyIntervalRange)
        {
            return (useOnlyIntervalRange ? 0f : m_baseSpawnInterval) + Random.Range(-spawnIntervalRange, spawnIntervalRange);
        }
    }

    public enum AgentSpawnPointType
    {
        /// <summary>
        /// Bit values, so a point can be both a start and an end point.
        /// </summary>
        startPoint = 0b1,
        endPoint = 0b10,

        startAndStopPoint = startPoint | endPoint
    }

    public enum SpawnVehiclesType
    {
        AirportSupplyVehicles = 0b1,
        WorldCarVehicles = 0b10,
        WorldTruckVehicles = 0b100,

        /// <summary>
        /// Combines all three vehicle bits, giving 7.
        /// </summary>
        AllVehicles = AirportSupplyVehicles | WorldCarVehicles | WorldTruckVehicles
    }

    #endregion Get Data Transfer

    #region Setup

    /// <summary>
    /// Replaces only the three asset references; the connection and spawn point lists are left as
    /// they are.
    /// </summary>
    public void Setup(GameObject meshPrefab, TextAsset trafficData, TextAsset routeData)
    {
        m_meshPrefab = meshPrefab;
        m_trafficData = trafficData;
        m_routeData = routeData;
    }

    /// <summary>
    /// Appends without any duplicate check.
    /// </summary>
    public void AddConnectionPoint(Vector3 connectionPoint)
    {
        m_connectionPoints.Add(connectionPoint);
    }

    public void AddSpawnPoint(AgentSpawnPointType pointType, string name, Lane.LaneId laneId, Vector3 spawnPoint, Vector3 spawnDirection, SpawnVehiclesType spawnVehicleTypes, float baseSpawnInterval, float spawnIntervalRange)
    {
        // The constructor sets the lane, position, direction and vehicle types; name, point type
        // and intervals are applied through the properties before the point is added.
        var agentSpawnPoint = new AgentSpawnPoint(laneId, spawnPoint, spawnDirection, spawnVehicleTypes);
        agentSpawnPoint.name = name;
        agentSpawnPoint.pointType = pointType;
        agentSpawnPoint.baseSpawnInterval = baseSpawnInterval;
        agentSpawnPoint.spawnIntervalRange = spawnIntervalRange;
        m_spawnPoints.Add(agentSpawnPoint);
    }

    #endregion Setup
}
