using System;
using Settings;
using DrateLix.Airliners;
using DrateLix.Roads;
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    /// <summary>
    /// Settable delegate properties on this interface follow C# assignment rules: '=' replaces all
    /// handlers.
    /// </summary>
    public interface IRunway : IConstructionTarget
    {
        /// <summary>
        /// The callback receives the runway and two directions; assign with '+=' to keep existing
        /// handlers.
        /// </summary>
        Action<IRunway, NewRunWay.Direction,NewRunWay.Direction> directionSwitched { get; set; }
        NewRunWay.Direction                                      runwayDirection  { get; set; }
        GameObject                                               gameObject       { get; }

        /// <summary>
        /// First road connection point (always on the left side)
        /// </summary>
        Vector3 roadConnectionAtStart { get; }

        /// <summary>
        /// Second road connection point (always on the right side)
        /// </summary>
        Vector3 roadConnectionAtEnd { get; }

        /// <summary>
        /// Point on the runway where plane can be touch down
        /// </summary>
        Vector3 touchDownPoint { get; }

        /// <summary>
        /// Point on the runway where plane begins taking off from runway
        /// </summary>
        Vector3 takeOffPoint { get; }

        /// <summary>
        /// Point on the runway where plane has been taken off from runway
        /// </summary>
        Vector3 departurePoint { get; }

        Vector3 GetLandingStartPoint(int length);

        bool IsSupportingAirplaneType( AirplaneSettings.AirplaneType airplaneType );

        /// <summary>
        /// Listeners are keyed by ulong id, so RemoveListener needs only that id.
        /// </summary>
        void AddListener( ulong id, IRunwayListener listener );

        void RemoveListener( ulong id );

        void Occupy( ulong airplaneId, RunwayListenerType type );

        /// <summary>
        /// Free takes only the airplane id, so the listener type given to Occupy is not needed to
        /// release.
        /// </summary>
        void Free( ulong airplaneId );

        ulong   entityId            { get; }
        Vector3 direction           { get; }
        int     currentOutbound     { get; set; }
        int     currentInbound      { get; set; }
        Line    runwayLine          { get; }

        void    AddExit( RunwayExit exit );
        void    RemoveExit( RunwayExit exit );

        Vector3 GetDeparturePoint(Airliner airliner);
    }

    public interface IRunwayListener
    {
        //provides time by distance/speed
        void RunwayIsFree(float weatherCoefficient);
        float GetTimeToApproachRWY();
        float GetTimeOnRWY();
    }

    /// <summary>
    /// Arrival is 0, the default listener type.
    /// </summary>
    public enum RunwayListenerType
    {
        Arrival,
        Departure,
        Passing
    }
}
