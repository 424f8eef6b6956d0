/*
 * Serializable class with no members.
 */
namespace TrafficSystem
{
    [System.Serializable]
    public class VehicleAgentPartData
    {
    }
}
