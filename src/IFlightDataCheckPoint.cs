/*
 * A checkpoint that exposes flight data, an Interval, and serviced and total counts.
 */
using DrateLix.Structures;

public interface IFlightDataCheckPoint
{
    FlightData GetFlightData();
    Interval GetInterval();
    int serviced { get; }
    int total { get; }
}
