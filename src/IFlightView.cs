/*
 * A view that displays given FlightSettings.
 */
using Settings;

public interface IFlightView
{
    void ShowFlight(FlightSettings settings);
}
