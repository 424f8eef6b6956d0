/*
 * Moves a trailer GameObject along the lanes its vehicle travels, a fixed offset behind it, and
 * keeps its lane id and position in part data for saving and restoring. OnEnable registers the
 * part with the VehicleAgentProxy on the same GameObject. SetVehicleAgent must run before either
 * Setup, since Setup reads the agent's trip. Simulate updates lane and position from the agent's
 * current movement lane, and SyncTransform places and orients the trailer from them.
 */
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;

[System.Serializable]
public class TrailerAgentPart : MonoBehaviour, IVehicleAgentPart
{
    [System.Serializable]
    class TrailerAgentPartData : VehicleAgentPartData
    {
        public Lane.LaneId laneId;
        public float       position;
    }

    /// <summary>
    /// Subtracted from the vehicle's lane position in Setup and passed to PositionAgentPart in
    /// Simulate; an agent at 12 with offset 4 starts the trailer at 8.
    /// </summary>
    [SerializeField] private float m_positionOffset = 0f;
    public float positionOffset
    {
        get => m_positionOffset;
        set => m_positionOffset = value;
    }

    [SerializeField] private GameObject m_trailer;

    public GameObject trailer
    {
        get => m_trailer;
        set => m_trailer = value;
    }
    
    // fields
    private int           m_laneIndexInTrip = 0;
    private Lane          m_currentLane;
    private VehicleAgent  m_vehicleAgent;
    /// <summary>
    /// Null until Setup or the partData setter runs, and Simulate and SyncTransform both read it.
    /// </summary>
    private TrailerAgentPartData m_partData;

    public VehicleAgentPartData partData
    {
        get
        {
            return m_partData;
        }
        set
        {
            // Any other part data type throws on this cast. With null, setup and the transform
            // sync are skipped, and the trailer stays where it is.
            m_partData = (TrailerAgentPartData)value;
            if (m_partData != null)
            {
                var system = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;
                Setup(system.GetLaneWithId(m_partData.laneId), m_partData.position);
                SyncTransform();
            }
        }
    }

    void OnEnable()
    {
        var proxy = GetComponent<VehicleAgentProxy>();
        proxy.RegisterPart(this);
    }

    public void SetVehicleAgent(VehicleAgent vehicleAgent)
    {
        m_vehicleAgent = vehicleAgent;
    }

    public void Simulate()
    {
        Lane newLane;
        float newPosition;

        // try to position in current lane
        (newLane, newPosition) =  m_vehicleAgent.currentMovementLane.PositionAgentPart(m_vehicleAgent, this.m_positionOffset);

        // The lane id is rewritten only when the part crosses into another lane; the position is
        // updated on every call.
        if (m_currentLane != newLane)
        {
            m_currentLane = newLane;
            m_partData.laneId = m_currentLane.GetLaneId();
        }
        m_partData.position = newPosition;
    }

    public void Setup(VehicleAgent vehicleAgent)
    {
        m_partData = new TrailerAgentPartData();
        Setup(vehicleAgent.currentMovementLane, vehicleAgent.position - this.positionOffset);
    }

    /// <summary>
    /// Sets the data and the cached lane together, so the lane-change check in Simulate starts from
    /// this lane.
    /// </summary>
    private void Setup(Lane currentLane, float position)
    {
        m_partData.laneId = currentLane.GetLaneId();
        m_partData.position =  position;
        m_currentLane = currentLane;
        if (m_vehicleAgent.trip != null)
        {
            m_laneIndexInTrip = m_vehicleAgent.trip.IndexOfLane(currentLane);
        }
        else
        {
            m_laneIndexInTrip = 0;
        }
    }

    public void SyncTransform()
    {
        m_trailer.transform.position = m_currentLane.GetWorldPosition(m_partData.position);
        m_trailer.transform.rotation = Quaternion.LookRotation(m_currentLane.GetLaneDirection(m_partData.position));
    }

    // agent handling
    public void Reset()
    {
    }

    // debug methods
    public void DrawPoints()
    {
    }

    public void DrawGizmos()
    {
    }
}
