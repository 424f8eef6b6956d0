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

/// <summary>Passengers and terminal staff (L1, L2, L3, L9): check points placed and staffed, passengers through them.</summary>
public class PassengerTests
{
    [Fact]
    public void TerminalStaffAreHiredOnlyWithRoomInAnOffice()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        var stats = DependencyResolver.Get<StatisticsManager>(false);
        Assert.False(Commands.CheckCommand(new HireTerminalStaffCommand("CheckInOfficer"), out var reason));
        Assert.Equal("You have to build a staff room before hiring staff.", reason.description);
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        StandInLoop.Run(2);
        StandInPlayer.Type("tlist");
        StandInPlayer.Type("thire CheckInOfficer");
        StandInLoop.Run(10);
        Assert.Equal(1, stats.StaffCount("CheckInOfficer"));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void OutboundPassengersComeInAtTheEntranceAndCheckInAtTheDesk()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        // The security check stands in the wall between the landside room and the airside one, where the gate is.
        ulong outbound = ScheduleAtALinkedGate(("Entrance", new Vector3(-1285, 0, 1335), 0), ("CheckInDesk", new Vector3(-1270, 0, 1345), 0), ("SecurityCheck", new Vector3(-1250, 0, 1355), 90));
        for (int i = 0; i < 3; i++)
        {
            Assert.True(Run(new HireTerminalStaffCommand("SecurityOfficer")));
        }
        var passengers = DependencyResolver.Get<PassengersManager>(false);
        Assert.True(StandInPlayer.RunUntil(() => passengers.GetPassengersForFlight(outbound).Count > 0, 6000));
        var entrance = Object.FindObjectOfType<Entrance>().transform.position;
        Assert.All(passengers.GetPassengersForFlight(outbound), p => Assert.True(Vector3.Distance(p.transform.position, entrance) < 3));

        // Once check-in opens, each of them walks to the desk, queues and is checked in; one who comes in after check-in
        // has begun is late, and the flow sends him away.
        var desk = Object.FindObjectOfType<CheckPointCheckIn>();
        System.Func<List<Passenger>> onTime = () => passengers.GetPassengersForFlight(outbound).Where(p => !(p.currentStrategy is Passenger.DieStrategy)).ToList();
        Assert.True(StandInPlayer.RunUntil(() => desk.entity.counter > 0 && desk.entity.counter == onTime().Count, 20000));
        Assert.All(onTime(), p => Assert.True(Vector3.Distance(p.transform.position, desk.transform.position) < 3));
        Assert.Empty(game.errors);

        // Once the gate is ready they walk to it through the security check, which serves each of them, into the airside room.
        var security = Object.FindObjectOfType<DrateLix.Game.Staff.CheckPointSecurityCheck>();
        Assert.True(StandInPlayer.RunUntil(() => security.entity.counter > 0 && security.entity.counter == onTime().Count && onTime().All(p => p.transform.position.x > -1250), 20000));
        // The gate's bus, parked on the gate's lane, drives to its slot and loads: the gate lets a group of them through.
        Assert.True(StandInPlayer.RunUntil(() => Object.FindObjectOfType<DrateLix.Game.Staff.AirfieldBus>().strategy is DrateLix.Game.Staff.TransferStrategy t && t.state == DrateLix.Game.Staff.TransferStrategy.State.LoadingAtFacility
            && onTime().Any(p => p.currentStrategy is Passenger.PaxTransferStrategy), 20000));
        Assert.Empty(game.errors);
        // Full, it drives to the airliner's passenger door and lets them all out there, and they walk in. Boarding is done
        // once the bus is empty, and the flight's terminal service with it, which clears the flight's passengers.
        int riding = onTime().Count;
        var dispatcher = DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101");
        var terminal = dispatcher.m_terminalOutboundService;
        var airliner = Object.FindObjectOfType<DrateLix.Airliners.Airliner>().transform.position;
        Assert.True(StandInPlayer.RunUntil(() => onTime().Any(p => p.currentAction is DrateLix.Game.Actions.ActionMoveInsideAirplane && Vector3.Distance(p.transform.position, airliner) < 12), 20000));
        // Each walks to the door that it then goes in by.
        var doors = Object.FindObjectsOfType<AirlinerDoor>();
        bool otherDoor = false;
        Assert.True(StandInPlayer.RunUntil(() =>
        {
            otherDoor |= onTime().Any(p => p.currentAction is DrateLix.Game.Actions.ActionMoveInsideAirplane a && a.nestedAction is DrateLix.Game.Actions.ActionMove m
                && a.entity.actionState == DrateLix.Game.Actions.ActionMoveInsideAirplane.ActionState.MoveOnTrap
                && doors.OrderBy(d => Vector3.Distance(d.onGroundPosition, m.GetEntity<DrateLix.Game.Actions.ActionMove.ActionMoveEntity>().pathInfo[0].position)).First().entity != a.entity.doorEntity);
            return terminal.GetState() == TerminalServiceData.State.Done;
        }, 20000));
        Assert.False(otherDoor);
        var boarding = (TransferService)dispatcher.services[ServiceType.PaxBoarding];
        Assert.Equal(TransferService.TState.Done, boarding.GetState());
        Assert.Equal(riding, boarding.m_jobDescription.loaded);
        Assert.Equal(riding, boarding.m_jobDescription.unloading);
        Assert.Empty(passengers.GetPassengersForFlight(outbound));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void OutboundPassengersStillToComeInAfterASaveComeAtTheirTimes()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        ulong stand = LinkedGate(TerminalWithAGate, ("Entrance", new Vector3(-1285, 0, 1335), 0), ("CheckInDesk", new Vector3(-1270, 0, 1345), 0));
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, (int)TimeManager.Now.AddMinutes(70).TimeOfDay.TotalMinutes)));
        // Saved and loaded once the first of the flight's passengers has come in, the rest come in at their times, not
        // all at once on loading.
        System.Func<OutboundTerminalService> terminal = () => DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101")?.m_terminalOutboundService as OutboundTerminalService;
        for (int k = 0; k < 120 && terminal()?.m_data.spawned is null or 0; k++)
        {
            StandInPlayer.Type("wait 0.00:01 30");
            Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 6000));
        }
        Assert.True(terminal().m_data.spawned < terminal().totalPassengers);
        StandInPlayer.Type("save spawning");
        StandInPlayer.Type("load spawning");
        StandInLoop.Run(5);
        var end = TimeManager.Now.AddMinutes(1);
        StandInPlayer.Type("wait 0.00:01 30");
        Assert.True(StandInPlayer.RunUntil(() => TimeManager.Now >= end, 6000));
        Assert.True(terminal().m_data.spawned < terminal().totalPassengers);
        StandInPlayer.Type("wait 0.00:40 30");
        Assert.True(StandInPlayer.RunUntil(() => terminal().m_data.spawned == terminal().totalPassengers, 20000));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void WithoutAnEntranceTheFlightsOutboundPassengersAreNotCalled()
    {
        using var game = new TestGame();
        game.StartGame();
        ulong outbound = ScheduleAtALinkedGate(("CheckInDesk", new Vector3(-1270, 0, 1345), 0));
        Assert.True(StandInPlayer.RunUntil(() => NotificationManager.GetNotifications().Any(n => n.message == "No gate or entrance can serve the flight"), 100));
        Assert.Empty(DependencyResolver.Get<PassengersManager>(false).GetPassengersForFlight(outbound));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void SecurityOfficersTakeTheirPostsAndTheSpareOneRestsInTheStaffRoom()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        // A landside and an airside room; the security check stands in the wall between them.
        Terminal(-640, -160, -580, -60);
        Terminal(-580, -160, -520, -60);
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        Assert.NotEqual(0ul, Place("SecurityCheck", new Vector3(-580, 0, -120), 90));
        Assert.NotEqual(0ul, Place("StaffRoom", new Vector3(-620, 0, -80)));
        StandInLoop.Run(2);
        for (int i = 0; i < 4; i++)
        {
            StandInPlayer.Type("thire SecurityOfficer");
        }
        StandInPlayer.Type("wait 0.00:30 20");
        var check = Object.FindObjectOfType<DrateLix.Game.Staff.CheckPointSecurityCheck>();
        var room = Object.FindObjectOfType<StaffRoom>().transform.position;
        var officers = Object.FindObjectsOfType<DrateLix.Game.Staff.SecurityCheckOfficer>();
        Assert.Equal(4, officers.Length);
        // The check's three posts (monitor, metal detector, baggage belt) are taken; the fourth officer has no post and rests.
        Assert.True(StandInPlayer.RunUntil(() => check.entity.staffEntities.Count == 3 && officers.Any(o => Vector3.Distance(o.transform.position, room) < 3), 3000));
        Assert.Equal(3, officers.Count(o => o.entity.actionType == DrateLix.Game.Staff.CheckPointControlOfficer.ActionType.BusyOnWorkPoint));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void TheDebugCommandsSendPassengersThroughTheGateFromAndToTheAirlinerOnTheStand()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        ulong stand = LinkedGate(TerminalWithAGate, ("Entrance", new Vector3(-1285, 0, 1335), 0), ("CheckInDesk", new Vector3(-1270, 0, 1345), 0), ("SecurityCheck", new Vector3(-1250, 0, 1355), 90), ("BaggageClaim", new Vector3(-1285, 0, 1362), 90));
        for (int i = 0; i < 3; i++)
        {
            Assert.True(Run(new HireTerminalStaffCommand("SecurityOfficer")));
        }
        // The debug flights' buses go to the stand's airliner: AP101's, once it stands there.
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, (int)TimeManager.Now.AddMinutes(70).TimeOfDay.TotalMinutes)));
        StandInPlayer.Type("wait 0.01:05 30");
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 20000));
        Assert.Equal(FlightDispatcher.State.AirlinerOnTheRamp, DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101").entity.state);
        var debugServices = DependencyResolver.Get<PassengersManager>(false).m_debugServices;
        StandInPlayer.Type("ps_in 2 10 Tourist");
        StandInPlayer.Type("ps_out 2 20 Tourist");
        StandInPlayer.Type("wait 0.01:30 30");
        var inbound = (InboundTerminalService)debugServices.Values.First()[0];
        var outbound = (OutboundTerminalService)debugServices.Values.Last()[0];

        // The arriving ones leave the airliner by the gate's bus and go out by the entrance; the departing ones come in
        // there and go to the gate, which AP101's passengers share. Neither flight has flight data.
        Assert.True(StandInPlayer.RunUntil(() => inbound.GetState() == InboundTerminalService.State.Done && outbound.GetState() == TerminalServiceData.State.Done, 60000));
        Assert.Equal(2, inbound.m_data.exited);
        Assert.Equal(2, outbound.m_data.spawned);
        Assert.Empty(game.errors);
    }
    [Fact]
    public void AnEmittersSpawnedPassengersLookForTheirNeedsAndWanderTheTerminal()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Terminal(-1290, 1330, -1250, 1370);
        Assert.NotEqual(0ul, Place("AutoKiosk", new Vector3(-1270, 0, 1345)));
        Assert.NotEqual(0ul, Place("PassengerEmitter", new Vector3(-1280, 0, 1360)));
        StandInLoop.Run(2);
        var emitter = Object.FindObjectOfType<PassengerEmitter>();
        int id = emitter.GetUniqueId();
        StandInPlayer.Type("spawnlist");
        StandInPlayer.Type("spawntypes " + id);
        Assert.Contains(" " + id, game.log);
        Assert.Contains(" Tourist", game.log);

        // The shop-and-exit strategy looks for a point serving each one's highest need (coffee or newspaper: the
        // kiosk serves check-in only) and, finding none, sends them walking about the room.
        StandInPlayer.Type("spawn " + id + " Tourist 5");
        StandInPlayer.Type("wait 0.00:10 30");
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 20000));
        var passengers = Object.FindObjectsOfType<Passenger>();
        Assert.Equal(5, passengers.Length);
        Assert.All(passengers, p => Assert.IsType<Passenger.ShopAndExitStrategy>(p.currentStrategy));
        Assert.Contains(passengers, p => Vector3.Distance(p.transform.position, emitter.transform.position) > 3);
        Assert.Contains(DependencyResolver.Get<CheckPointsManager>(false).GetCheckPointsForType(PassengerNeed.Type.checkin), c => c is CheckPointAutoKiosk);
        Assert.Empty(game.errors);

        // An unknown type is refused.
        StandInPlayer.Type("spawn " + id + " Nobody 1");
        Assert.Equal("no such type", game.errors.Single().Split('\n')[0]);
        Assert.Equal(5, Object.FindObjectsOfType<Passenger>().Length);
    }
}
