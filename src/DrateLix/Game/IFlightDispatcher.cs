/*
 * Lists the kinds of flight dispatcher change and declares an interface that returns a
 * TimeSlotParking.
 */
using DrateLix.Airliners;
using UnityEngine;

namespace DrateLix.Game
{
    /// <summary>
    /// Flight dispatcher workflow
    /// </summary>
    public enum FlightDispatcherChangeType
    {
        Added,
        Stopped,
        Finished
    }

    public interface ITimeSlotParking
    {
        TimeSlotParking GetTimeSlot();
    }
}
