using System.Collections.Generic;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using static TestGame;

/// <summary>Inbound passengers (L1): AP101's arriving passengers leave the airliner by the gate's bus into the terminal.</summary>
public class InboundPassengerTests
{
    /// <summary>The entry road's end, and a staff road's end 40 m off it square to the entry road.</summary>
    private static readonly Vector3 s_entry = new Vector3(-951.28253f, 0, 313.9387f);
    private static readonly Vector3 s_roadEnd = s_entry + Quaternion.Euler(0, -90, 0) * (s_entry - new Vector3(-982.90735f, 0, 284.96982f)).normalized * 40;

    /// <summary>An entrance whose front (15 m before its centre) meets that staff road's end.</summary>
    private static readonly (string, Vector3, float) s_entrance = ("Entrance", s_roadEnd + new Vector3(0, 0, 15), 0);

    /// <summary>
    /// TestGame's AP101 at a linked gate, the terminal being one room by the entry road with the gate and the given check
    /// points, and a staff road from the entry road to the room's side.
    /// </summary>
    private static FlightDispatcher ScheduleAtALinkedGate(params (string, Vector3, float)[] checkPoints) => TestGame.ScheduleAtALinkedGate(() =>
    {
        Terminal(-1000, 350, -960, 390);
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-980, 0, 375), 180));
        Assert.True(Run(new BuildRoadCommand("StaffRoad", s_roadEnd, s_entry)));
    }, checkPoints);

    [Fact]
    public void ArrivingPassengersLeaveTheAirlinerByTheGatesBusIntoTheTerminal()
    {
        using var game = new TestGame();
        game.StartGame();
        var flight = ScheduleAtALinkedGate(("BaggageClaim", new Vector3(-995, 0, 375), 90), s_entrance);
        ulong inbound = flight.timeSlot.inboundFlightData.id;
        var passengers = DependencyResolver.Get<PassengersManager>(false);
        var service = (InboundTerminalService)flight.m_terminalInboundService;
        Assert.True(StandInPlayer.RunUntil(() => flight.services.ContainsKey(ServiceType.PaxDischarging), 20000));
        var discharging = flight.services[ServiceType.PaxDischarging];

        // Once the gate is found, the flight's passengers wait in the airliner; the gate's bus drives to the stand.
        Assert.True(StandInPlayer.RunUntil(() => passengers.GetPassengersForFlight(inbound).Count > 0, 20000));
        int all = passengers.GetPassengersForFlight(inbound).Count;
        Assert.Equal(all, service.m_data.all);
        var stand = Object.FindObjectOfType<AirlinerParking>().transform.position;
        Assert.True(StandInPlayer.RunUntil(() => passengers.GetPassengersForFlight(inbound).Any(p => p.gameObject.activeSelf && Vector3.Distance(p.transform.position, stand) < 100), 20000));

        // They get out of the airliner and into the bus, which brings them to the gate; they get off it into the gate's
        // facility, and the flight's discharging is done.
        Assert.True(StandInPlayer.RunUntil(() => discharging.GetState() == BaseAirlinerService.State.Done, 20000));
        Assert.True(StandInPlayer.RunUntil(() => service.m_data.leftBus == all, 3000));
        Assert.All(passengers.GetPassengersForFlight(inbound), p => Assert.True(p.transform.position.x > -1000 && p.transform.position.x < -960 && p.transform.position.z > 350 && p.transform.position.z < 390));
        Assert.Empty(game.errors);

        // They wait in the gate until its work is finished, then all go to the baggage claim while it works.
        Assert.True(StandInPlayer.RunUntil(() => service.m_data.startedCounters.GetValueOrDefault(InboundTerminalService.PS.Luggage) == all, 20000));
        Assert.True(service.GetState() < InboundTerminalService.State.LuggageFinish);

        // When it is time for them to leave, a city bus comes by the external and entry roads to the entrance and waits
        // there for them.
        Assert.True(StandInPlayer.RunUntil(() => service.GetState() >= InboundTerminalService.State.Leave, 40000));
        var cityBus = service.m_data.departuringBus;
        Assert.True(Vector3.Distance(cityBus.transform.position, Object.FindObjectOfType<Entrance>().transform.position) < 20);
        Assert.Equal(DrateLix.Game.Staff.TransferStrategy.State.LoadingAtFacility, ((DrateLix.Game.Staff.TransferStrategy)cityBus.strategy).state);
        Assert.Empty(game.errors);

        // The tug brings their luggage from the airliner to the baggage ramp; each takes his from the belt, leaves by the
        // entrance and gets on the city bus; the service is done and the flight released.
        Assert.True(StandInPlayer.RunUntil(() => service.GetState() == InboundTerminalService.State.Done, 20000));
        Assert.Equal(all, service.m_data.luggageTaken);
        Assert.Equal(all, service.m_data.exited);
        Assert.Equal(all, cityBus.entity.counter.amount);
        Assert.Equal(all, DependencyResolver.Get<StatisticsManager>(false).GetMetric(MetricType.InboundPaxServed, string.Empty));
        Assert.Empty(passengers.GetPassengersForFlight(inbound));
        Assert.Null(flight.entity.allLeftBlocker);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void WithoutABaggageClaimTheArrivingPassengersAreNotLetOff()
    {
        using var game = new TestGame();
        game.StartGame();
        var flight = ScheduleAtALinkedGate(s_entrance);
        ulong inbound = flight.timeSlot.inboundFlightData.id;
        // Arriving passengers go to a baggage claim in the gate's terminal: without one the inbound service is cancelled,
        // and the flight's discharging with it.
        Assert.True(StandInPlayer.RunUntil(() => flight.m_terminalInboundService.cancelled, 20000));
        Assert.True(flight.services[ServiceType.PaxDischarging].cancelled);
        Assert.Empty(DependencyResolver.Get<PassengersManager>(false).GetPassengersForFlight(inbound));
        Assert.Contains(NotificationManager.GetNotifications(), n => n.message == "No gate or entrance can serve the flight");
        Assert.Empty(game.errors);
    }
}
