/*
 * Holds which airplane types a ramp accepts and whether each combined service type is available.
 */
using System.Collections.Generic;
using Settings;
using DrateLix.Utilities;

public class RampStateInfo
{
    public List<AirplaneSettings.AirplaneType> acceptedPlanes;
    public Dictionary<CombinedServiceType, bool> serviceAvailability = new Dictionary<CombinedServiceType, bool>();
}
