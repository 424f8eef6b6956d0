/*
 * Parameterless callback type for a vehicle agent simulation update.
 */
namespace TrafficSystem
{
    public delegate void VehicleAgentSimulationUpdateDelegate();
}
