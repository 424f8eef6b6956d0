/*
 * Fills a boarding pass card from a passenger's flight data: airline logo and name, flight number,
 * route codes and a time. Inbound and outbound flights are laid out differently. Warning 0649 is
 * disabled because the serialized fields are assigned only through the Unity inspector.
 */
#pragma warning disable 0649

using Settings;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BoardingPassView: MonoBehaviour {
    [SerializeField] Image     m_airlineIcon;
    [SerializeField] TMP_Text  m_airlineName;
    [SerializeField] TMP_Text  m_from;
    [SerializeField] TMP_Text  m_to;
    [SerializeField] TMP_Text  m_departure;
    [SerializeField] TMP_Text  m_name;
    [SerializeField] TMP_Text  m_flight;
    [SerializeField] AirlineVisualSettings m_visuals;

    public void SetupPassenger(Passenger pax) {
        var manager = DependencyResolver.Get<AirlinesManager>();
        var settings = DependencyResolver.Get<GlobalSettingsManager>();

        // Without flight data the card keeps whatever texts and logo it showed before.
        if (pax.flightData == null) {
            return;
        }

        var flightSettings = pax.flightData.flightSettings;
        var airlineId = flightSettings.airlineName;
        var airline = manager.airlinesSettings[airlineId];

        m_airlineIcon.sprite = AirlineVisualSettings.GetVisualsFor(m_visuals, airlineId).Value.logoRegular;
        m_airlineName.text   = airline.name;
        m_flight.text        = flightSettings.flightName;

        // For an inbound flight the route is flipped: the flight's destination code becomes the
        // origin and this airport the target. The arrival time replaces the scheduled departure
        // time std.
        if (pax.flightData.type == FlightData.Type.Inbound) {
            m_to.text = settings.airportOriginShort;
            m_from.text = flightSettings.destinationShort;
            m_departure.text = pax.flightData.arrivalTime.ToShortTimeString();
        } else {
            m_to.text = flightSettings.destinationShort;
            m_from.text = settings.airportOriginShort;
            m_departure.text = pax.flightData.std.ToShortTimeString();
        }

        m_name.text   = "Agent Smith";
    }
}
