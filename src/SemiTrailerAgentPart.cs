/*
 * Moves a semi-trailer behind a vehicle agent by keeping a chain of three anchor points: truck
 * point, trailer connection point and trailer wheels point. Setup records each point's signed
 * offset along the agent's direction and the distance between neighbouring points. Simulate places
 * the first point from the agent's position and drags each later point to stay at its recorded
 * distance from the one before, and SyncTransform turns the trailer model to face from the wheels
 * point to the connection point. SetVehicleAgent must run before the partData setter, Simulate or
 * SyncTransform, since each reads the agent.
 */
using UnityEngine;
using DG.Tweening;

using DrateLix.Structures;
using TrafficSystem;
using Geometry;

[System.Serializable]
public class SemiTrailerAgentPart : MonoBehaviour, IVehicleAgentPart
{
    [System.Serializable]
    class SemiTrailerAgentPartData : VehicleAgentPartData
    {
        public SerializableVector3[] anchorPoints;
    }


    private Vector3 semiTrailerDirection
    {
        get
        {
            // Points from the wheels anchor toward the connection anchor, so the trailer faces
            // forward.
            return m_partData.anchorPoints[1] - m_partData.anchorPoints[2];
        }
    }

    [SerializeField]
    private float m_truckCenterPointOffset;

    [SerializeField]
    private float m_trailerConnectionPointOffset;

    [SerializeField]
    private float m_trailerRotationOffset;

    [SerializeField]
    private Vector3 m_extraTrailerRotation = new Vector3(-90, -90, 0);

    private Quaternion m_extraTrailerQuaternion;

    [SerializeField]
    private GameObject m_truck;

    [SerializeField]
    private GameObject m_semiTrailer;

    private float[] m_anchorPointsOffsets;
    private float[] m_anchorPointDistances;

    private VehicleAgent m_vehicleAgent;

    private SemiTrailerAgentPartData m_partData;
    public VehicleAgentPartData partData
    {
        get
        {
            return m_partData;
        }
        set
        {
            // A part data object of any other type makes this cast throw.
            m_partData = (SemiTrailerAgentPartData)value;
            // Offsets and distances are measured again from the restored points, so those
            // distances become the new constraints.
            Setup(m_partData.anchorPoints[0], m_partData.anchorPoints[1], m_partData.anchorPoints[2]);

            SyncTransform();
        }
    }

    private void Awake()
    {
        m_partData = new SemiTrailerAgentPartData();
        m_extraTrailerQuaternion = Quaternion.Euler(m_extraTrailerRotation);
    }

    private void OnEnable()
    {
        // Requires a VehicleAgentProxy on the same GameObject.
        GetComponent<VehicleAgentProxy>().RegisterPart(this);
    }



    public void SetVehicleAgent(VehicleAgent vehicleAgent)
    {
        m_vehicleAgent = vehicleAgent;
        Setup(m_vehicleAgent);
    }

    public void Simulate()
    {
        // Only the first offset is used here: the truck point sits that far along the agent's
        // current direction from its position.
        m_partData.anchorPoints[0] = m_vehicleAgent.worldPosition + m_vehicleAgent.direction.normalized * m_anchorPointsOffsets[0];

        for (int i = 1; i < m_partData.anchorPoints.Length; i++)
        {
            // Each point is processed after its predecessor has moved, so motion passes down the
            // chain from truck to wheels in one call.
            m_partData.anchorPoints[i] = Utils.ConstrainDistance(m_partData.anchorPoints[i], m_partData.anchorPoints[i - 1], m_anchorPointDistances[i]);
        }
    }

    public void Setup(VehicleAgent vehicleAgent)
    {
        var direction = vehicleAgent.direction.normalized;

        // Both truck-side points lie behind the truck's position by their serialized offsets,
        // along the agent's direction.
        var semiTrailerConnectionPoint = m_truck.transform.position - m_trailerConnectionPointOffset * direction;
        var truckPoint = m_truck.transform.position - m_truckCenterPointOffset * direction;

        var trailerWheelsPoint = m_semiTrailer.transform.position - m_trailerRotationOffset * direction;
        // The wheels point is placed at the truck's height.
        trailerWheelsPoint.y = m_truck.transform.position.y;

        Setup(truckPoint, semiTrailerConnectionPoint, trailerWheelsPoint);
    }

    private void Setup(Vector3 truckPoint, Vector3 semiTrailerConnectionPoint, Vector3 trailerWheelsPoint)
    {
        m_partData.anchorPoints = new SerializableVector3[3];

        m_partData.anchorPoints[0] = truckPoint;
        m_partData.anchorPoints[1] = semiTrailerConnectionPoint;
        m_partData.anchorPoints[2] = trailerWheelsPoint;

        m_anchorPointsOffsets = new float[m_partData.anchorPoints.Length];
        for (int i = 0; i < m_partData.anchorPoints.Length; i++)
        {
            // Offsets are signed distances from the agent's position along its direction, so
            // m_vehicleAgent must be set before this runs.
            m_anchorPointsOffsets[i] = Vector3.Dot(m_partData.anchorPoints[i] - m_vehicleAgent.worldPosition, m_vehicleAgent.direction.normalized);
        }

        m_anchorPointDistances = new float[m_partData.anchorPoints.Length];
        // Index 0 keeps a distance of zero because the first point has no predecessor.
        for (int i = 1; i < m_partData.anchorPoints.Length; i++)
        {
            m_anchorPointDistances[i] = (m_partData.anchorPoints[i] - m_partData.anchorPoints[i - 1]).magnitude;
        }
    }

    public void SyncTransform()
    {
        MeshClipper.DrawCross(m_vehicleAgent.worldPosition, 1, Color.magenta, 2f);


        Color c = Color.red;
        for (int i = 0; i < m_partData.anchorPoints.Length; i++)
        {
            MeshClipper.DrawCross(m_partData.anchorPoints[i], 1, c, 2f);
            // The color changes after each cross, so point 0 is red, point 1 green and point 2
            // blue.
            if (i == 0)
            {
                c = Color.green;
            }
            else
            {
                c = Color.blue;
            }
        }

        Quaternion rotation = Quaternion.LookRotation(semiTrailerDirection);
        // Multiplying on the right applies the extra rotation in the trailer's own frame, on top
        // of the facing direction.
        rotation *= m_extraTrailerQuaternion;
        m_semiTrailer.transform.rotation = rotation;
    }

    public void Reset()
    {
        ;
    }

    public void DrawPoints()
    {
        Color c = Color.red;
        for (int i = 0; i < m_partData.anchorPoints.Length; i++)
        {
            MeshClipper.DrawCross(m_partData.anchorPoints[i], 1, c, 2f);
            if (i == 0)
            {
                c = Color.green;
            }
            else
            {
                c = Color.blue;
            }
        }
    }

    public void DrawGizmos()
    {
    }

}
