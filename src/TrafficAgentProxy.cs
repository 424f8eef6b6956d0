/*
 * Creates a VehicleAgent on Awake, then copies its worldPosition onto this transform every frame.
 */
using TrafficSystem;
using UnityEngine;

public class TrafficAgentProxy : MonoBehaviour
{
    public TrafficAgent trafficAgent;

    private void Awake()
    {
        trafficAgent = new VehicleAgent(4, false);
    }

    private void Update()
    {
        transform.position = trafficAgent.worldPosition;
    }
}
