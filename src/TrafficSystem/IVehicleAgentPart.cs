using UnityEngine;

namespace TrafficSystem
{
    /// <summary>
    /// Defines the behaviour of a part of a Vehicle Agent
    /// </summary>
    public interface IVehicleAgentPart
    {
        /// <summary>
        /// Links the reference between the Vehicle Agent and a Vehicle Agent Part
        /// </summary>
        void SetVehicleAgent(VehicleAgent vehicleAgent);

        VehicleAgentPartData partData { get; set; }

        void Setup( VehicleAgent vehicleAgent);
        /// <summary>
        /// Simulate and SyncTransform are separate calls, so stepping the state alone does not move
        /// the transform.
        /// </summary>
        void Simulate();
        void SyncTransform();
        void Reset();
        void DrawPoints();
        void DrawGizmos();
    }
}
