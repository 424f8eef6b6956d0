/*
 * Holds the agreed terms for a signed contract. The constructor stores the same services list it
 * receives, without copying it.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class NegotiatedSettings
{
    public int turnAroundTime;
    public int basePenalty;
    public int landingFee;
    public List<CombinedServiceType> desiredServices;

    public NegotiatedSettings(int turnAround, int basePenalty, int landingFee, List<CombinedServiceType> services)
    {
        this.turnAroundTime = turnAround;
        this.basePenalty = basePenalty;
        this.landingFee = landingFee;
        this.desiredServices = services;
    }
}
