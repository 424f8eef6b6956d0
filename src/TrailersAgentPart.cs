/*
 * Keeps a chain of anchor points behind a vehicle agent and places trailer GameObjects on it.
 * Index 0 is the cab anchor, and trailer k owns indices 2k+1, where it sits, and 2k+2. Setup or
 * AddTrailer builds the points, and SetupOffsetsAndDistances records their spacing. Simulate moves
 * the points after the agent, and SyncTransform copies them onto the trailers, so Setup must run
 * first with m_truck assigned.
 */
using System;
using System.Collections.Generic;
using TrafficSystem;
using UnityEngine;
using DrateLix.Structures;
using Geometry;
using ExtensionMethods;

[Serializable]
public class TrailersAgentPart : MonoBehaviour, IVehicleAgentPart
{
    [SerializeField]
    private GameObject m_truck;
    public GameObject truck { get { return m_truck; } set { m_truck = value; } }

    [SerializeField]
    private List<GameObject> m_trailers = new List<GameObject>();

    [SerializeField]
    private Vector3 m_extraTrailerRotation = new Vector3(-90.0f, -90.0f, 0.0f);
    /// <summary>
    /// Built once in Awake and applied after the look rotation in SyncTransform.
    /// </summary>
    private Quaternion m_extraTrailerQuaternion;

    [Serializable]
    private class TrailersAgentPartData : VehicleAgentPartData
    {
        public SerializableVector3[] anchorPoints;
    }

    /// <summary>
    /// Cumulative distance from anchor 0 along the chain, measured between ToV2 projections; entry
    /// 0 stays 0.
    /// </summary>
    private float[] m_anchorPointsOffsets;
    /// <summary>
    /// Full 3D distance from each point to the one before it; entry 0 is unused.
    /// </summary>
    private float[] m_anchorPointDistances;

    private VehicleAgent m_vehicleAgent;
    private TrailersAgentPartData m_partData;
    /// <summary>
    /// The cast throws for any other part data type; the setter then rebuilds the spacing arrays
    /// and places the trailers at once.
    /// </summary>
    public VehicleAgentPartData partData { get { return m_partData; } set { m_partData = (TrailersAgentPartData)value; SetupOffsetsAndDistances(); SyncTransform(); } }

    void OnEnable()
    {
        this.GetComponent<VehicleAgentProxy>().RegisterPart(this);
    }

    void Awake()
    {
        m_extraTrailerQuaternion = Quaternion.Euler(m_extraTrailerRotation);
    }

    public void AddTrailer(GameObject trailer, float connectPointOffset, float rotationPointOffset)
    {
        // Just in case the base isn't set up
        if(m_partData == null)
        {
            Setup(m_vehicleAgent);
        }

        // Index of the new trailer's first point; if the array already holds points for this slot,
        // they are kept and only the trailer is listed.
        int startIndex = m_trailers.Count * 2 + 1;
        m_trailers.Add(trailer);

        if (startIndex < m_partData.anchorPoints.Length)
            return;

        // Example: a first trailer with offsets 2 and 5 grows one cab point to three, adding
        // points 2 and 5 units behind the truck along this object's forward; if all are level, the
        // offsets become 0, 2, 5 and the distances 0, 2, 3.
        SerializableVector3[] newAnchorPoints = new SerializableVector3[m_partData.anchorPoints.Length + 2];
        Array.Copy(m_partData.anchorPoints, newAnchorPoints, startIndex);

        Vector3 direction = this.transform.forward;
        Vector3 nOne = m_truck.transform.position - connectPointOffset * direction;
        Vector3 nTwo = m_truck.transform.position - rotationPointOffset * direction;

        // Both points take the trailer's height, which Simulate then keeps.
        nOne.y = trailer.transform.position.y;
        nTwo.y = trailer.transform.position.y;

        newAnchorPoints[startIndex] = nOne;
        newAnchorPoints[startIndex + 1] = nTwo;

        m_partData.anchorPoints = newAnchorPoints;
        SetupOffsetsAndDistances();
    }

    public void RemoveAllTrailers()
    {
        m_trailers.Clear();
        
        // Set up truck cab anchor point
        if (m_partData != null)
        {
            m_partData.anchorPoints = new SerializableVector3[] { m_partData.anchorPoints[0] };
            SetupOffsetsAndDistances();
        }
    }

    public void SetVehicleAgent(VehicleAgent vehicleAgent)
    {
        m_vehicleAgent = vehicleAgent;
    }

    public void Simulate()
    {
        // Offset 0 is always 0, so anchor 0 sits exactly at the agent's position.
        m_partData.anchorPoints[0] = m_vehicleAgent.worldPosition - m_vehicleAgent.direction.normalized * m_anchorPointsOffsets[0];

        if (m_trailers.Count == 0)
            return;

        float y = m_partData.anchorPoints[1].y;
        // The first hitch point moves rigidly at its fixed offset but keeps its stored height.
        m_partData.anchorPoints[1] = m_vehicleAgent.worldPosition - m_vehicleAgent.direction.normalized * m_anchorPointsOffsets[1];
        m_partData.anchorPoints[1].y = y;

        // Each later point goes through ConstrainDistance against the already-updated point before
        // it, using its recorded spacing, so the chain trails the agent link by link.
        for (int i = 2; i < m_partData.anchorPoints.Length; ++i)
        {
            SerializableVector3 p = m_partData.anchorPoints[i];
            y = p.y;
            p = (SerializableVector3)Geometry.Utils.ConstrainDistance(p, m_partData.anchorPoints[i - 1], m_anchorPointDistances[i]);
            p.y = y;
            m_partData.anchorPoints[i] = p;
        }
    }

    public void Setup(VehicleAgent vehicleAgent)
    {
        // Create new if doesn't exist
        if(m_partData == null)
        {
            m_partData = new TrailersAgentPartData();
            m_partData.anchorPoints = new SerializableVector3[1];
            m_partData.anchorPoints[0] = m_truck.transform.position;
        }

        SetupOffsetsAndDistances();
    }

    /// <summary>
    /// Sets up the anchor points offsets
    /// and anchor points distances
    /// </summary>
    private void SetupOffsetsAndDistances()
    {
        m_anchorPointsOffsets = new float[m_partData.anchorPoints.Length];
        float currOffset = 0.0f;
        for (int i = 1; i < m_partData.anchorPoints.Length; ++i)
        {
            MeshClipper.DrawCross(m_partData.anchorPoints[i], 2.0f, Color.red, 2.0f);
            float dist = (m_partData.anchorPoints[i].ToV2() - m_partData.anchorPoints[i - 1].ToV2()).magnitude;
            currOffset += dist;
            m_anchorPointsOffsets[i] = currOffset;
        }

        m_anchorPointDistances = new float[m_partData.anchorPoints.Length];
        for (int i = 1; i < m_partData.anchorPoints.Length; ++i)
        {
            m_anchorPointDistances[i] = (m_partData.anchorPoints[i] - m_partData.anchorPoints[i - 1]).magnitude;
        }
    }

    public void Reset()
    {
        // Skip first two anchor points
        Vector3 dir = m_vehicleAgent.direction.normalized;
        // Lays points 2 onward in a line behind the agent; Simulate sets points 0 and 1 itself on
        // every call.
        for(int i = 2; i < m_anchorPointsOffsets.Length; ++i)
        {
            m_partData.anchorPoints[i] = m_vehicleAgent.worldPosition - dir * m_anchorPointsOffsets[i];
        }
    }

    public void SyncTransform()
    {
        DrawPoints();

        int trailerIndex = 1, nextTrailerIndex;
        foreach (GameObject trailer in m_trailers)
        {
            trailer.transform.position = m_partData.anchorPoints[trailerIndex];

            nextTrailerIndex = trailerIndex + 2;
            // A trailer faces away from the next trailer's hitch; the last trailer has none, so it
            // uses its own second point. With five points, trailer 0 uses index 3 and trailer 1
            // uses index 4.
            nextTrailerIndex = nextTrailerIndex < m_partData.anchorPoints.Length ? nextTrailerIndex : nextTrailerIndex - 1;

            // Look at next anchor point
            Vector2 dir = m_partData.anchorPoints[trailerIndex].ToV2() - m_partData.anchorPoints[nextTrailerIndex].ToV2();
            Quaternion modelQuaternion = Quaternion.LookRotation(dir.ToV3(0.0f));
            
            // Consider cases that trailer model is not rotated at 90 degrees per axis
            modelQuaternion = modelQuaternion * m_extraTrailerQuaternion;
            trailer.transform.rotation = modelQuaternion;

            trailerIndex += 2;
        }
    }

    public void DrawPoints()
    {
    }

    public void DrawGizmos()
    {
        Color c = Color.red;
        for(int i = 0; i < m_partData.anchorPoints.Length; ++i)
        {
            if (i == 0)
                c = Color.magenta;
            else
            {
                if (i % 2 != 0)
                    c = Color.blue;
                else
                    c = Color.green;
            }
        }
    }
}
