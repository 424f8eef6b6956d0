/*
 * Holds a flight request's leveled combined services, service info per type and plane type.
 */
using System.Collections.Generic;
using static DrateLix.Game.FlightDispatcher;

public class FlightResquestInfo
{
    public List<(CombinedServiceType type, int level)> combinedServices;
    public Dictionary<ServiceType, ServiceInfo> services;
    public Settings.AirplaneSettings.AirplaneType planeType;
}
