/*
 * Records, as bit flags, which conditions a ramp meets for taking an airliner, and turns each
 * failed condition into a localized text line. canAccept tests five conditions. canAcceptRightNow
 * also requires the canAccept bit, so a ramp that is only busy passes the first and fails the
 * second.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DrateLix.Airliners;
using DrateLix.Utilities;

public class AcceptanceInfo
{
    public FlagWrapper<Flags> flags;
    public List<ServiceInfo> serviceStates = new List<ServiceInfo>();
    public bool canAccept => flags.AreAllTrue(Flags.fits | Flags.servicesAreFine | Flags.surfacingIsFine | Flags.rampIsWorking | Flags.rampIsConnnected);

    public bool canAcceptRightNow {
        get { return flags.AreAllTrue(Flags.fits | Flags.rampIsWorking | Flags.rampIsConnnected | Flags.canAccept | Flags.servicesAreFine | Flags.surfacingIsFine);
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();

        if (!flags.HasFlag(Flags.fits))
            sb.AppendLine(LocalizationManager.GetLocalized("WRONG_RAMP_SIZE_TEXT"));

        if (!flags.HasFlag(Flags.servicesAreFine))
            sb.AppendLine(LocalizationManager.GetLocalized("NOT_ALL_SERVICES_TEXT"));

        if (!flags.HasFlag(Flags.surfacingIsFine))    
            sb.AppendLine(LocalizationManager.GetLocalized("WRONG_RAMP_SURFACE_TEXT"));

        // The busy message is added only when the ramp is working, so a turned-off ramp reports
        // that it is off and never also that it is busy.
        if (!flags.HasFlag(Flags.rampIsWorking))      
            sb.AppendLine(LocalizationManager.GetLocalized("RAMP_IS_TURNED_OFF_TEXT"));
        else if (!flags.HasFlag(Flags.canAccept))     
            sb.AppendLine(LocalizationManager.GetLocalized("RAMP_IS_BUSY_TEXT"));

        if (!flags.HasFlag(Flags.rampIsConnnected))  
            sb.AppendLine(LocalizationManager.GetLocalized("RAMP_IS_NOT_CONNECTED_TEXT"));

        return sb.ToString();
    }

    public class ServiceInfo
    {
        public CombinedServiceType service;
        public bool requested;
        public bool available;
    }

    /// <summary>
    /// The values are distinct powers of two, so they combine with | into one mask; for example
    /// fits | rampIsWorking is 9.
    /// </summary>
    public enum Flags
    {
        fits              = 1,
        servicesAreFine   = 2,
        surfacingIsFine   = 4,
        rampIsWorking     = 8,
        rampIsConnnected  = 16,
        canAccept         = 32
    }
}
