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
    /// AP101 scheduled on a stand that its airliner reaches from the runway's exit by taxiways, linked to a gate in a
    /// terminal of one room by the entry road, a staff road joining the gate to the stand and one the entry road to the
    /// room's side, with the given check points in the room, and a baggage ramp; a bus hired at the gate, a tug at the
    /// stand.
    /// </summary>
    private static FlightDispatcher ScheduleAtALinkedGate(params (string, Vector3, float)[] checkPoints)
    {
        StandInPlayer.Type("set_money 10000000");
        Run(new BuildModeChanged(true));
        ulong stand = Place("SmallStand", new Vector3(-1300, 0, 1300));
        Assert.NotEqual(0ul, Place("Runway", new Vector3(-1500, 0, 0)));
        Assert.NotEqual(0ul, Place("RunwayExit", new Vector3(-1480, 0, 1140)));
        Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1440, 0, 1140), new Vector3(-1440, 0, 1220))));
        Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1440, 0, 1220), new Vector3(-1280, 0, 1220))));
        Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1320, 0, 1220), new Vector3(-1320, 0, 1290))));
        Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1280, 0, 1220), new Vector3(-1280, 0, 1290))));
        Terminal(-1000, 350, -960, 390);
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-980, 0, 375), 180));
        foreach (var (building, position, rotation) in checkPoints)
        {
            Assert.NotEqual(0ul, Place(building, position, rotation));
        }
        StandInLoop.Run(2);
        BaggageRamp(new Vector3(-1400, 0, 1300), Object.FindObjectOfType<AirlinerParking>());
        var gate = Object.FindObjectOfType<CheckPointGate>();
        var from = gate.facility.roadNetworkAgent.position;
        var to = Object.FindObjectOfType<AirlinerParking>().GetComponent<ILinkedObject>().roadNetworkAgent.position;
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", from, new Vector3(from.x, 0, 1400)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(from.x, 0, 1400), new Vector3(to.x, 0, 1400)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(to.x, 0, 1400), to));
        Assert.True(Run(new BuildRoadCommand("StaffRoad", s_roadEnd, s_entry)));
        StandInLoop.Run(2);
        Run(new BuildModeChanged(false));
        Assert.True(Run(new ChangeRampModeCommand(stand, AirlinerParking.ScheduleMode.Scheduled)));
        Assert.True(Run(new HireAirfieldStaffCommand("AirfieldBus", gate.facility.parking.id, true)));
        Assert.True(Run(new HireAirfieldStaffCommand("BaggageTug", Object.FindObjectOfType<AirlinerParking>().virtualParking.id, true)));
        Assert.True(Run(new LinkObjectCommand(stand, gate.facility.id, LinkTool.GetHashCode(new List<int> { (int)CombinedServiceType.Paxes }), (ushort)RelationStatus.Connected, ObjectLinker.Mode.One, ObjectLinker.Mode.Multiple)));
        StandInLoop.Run(2);
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, (int)TimeManager.Now.AddMinutes(70).TimeOfDay.TotalMinutes)));
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        StandInPlayer.Type("wait 0.04:00 30");
        Assert.True(StandInPlayer.RunUntil(() => dispatchers.Get("AP101") != null, 6000));
        return dispatchers.Get("AP101");
    }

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
