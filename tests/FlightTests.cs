using System.Collections.Generic;
using DrateLix.Airliners;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using static TestGame;
using Sign = ContractsManager.SignableState;

/// <summary>
/// A contract flight's turn (D3, L4, L7): stand, runway and gate placed, staff hired, AP_Daily signed and scheduled,
/// its flight dispatched; then, on an airfield whose runway exit and taxiways join the runway to the stand, it
/// lands, taxis to its stand, leaves it and takes off, and without taxiways it is cancelled.
/// </summary>
public class FlightTests
{
    [Fact]
    public void ScheduledContractFlightIsDispatchedAnHourBeforeItLands()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        var contracts = DependencyResolver.Get<ContractsManager>(false);
        ulong stand = Place("SmallStand", new Vector3(-500, 0, 0));
        Assert.NotEqual(0ul, stand);
        Assert.NotEqual(0ul, Place("Runway", new Vector3(-1500, 0, 0)));
        var room = new DrateLix.Builders.Terminals.Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(-600, -100), new Vector2(-560, -100), new Vector2(-560, -60), new Vector2(-600, -60) } };
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
        // A gate stands only in a terminal.
        Assert.Equal(0ul, Place("Gate", new Vector3(-580, 0, 80)));
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-580, 0, -80)));
        StandInLoop.Run(2);
        BaggageRamp(new Vector3(-400, 0, 0), Object.FindObjectOfType<AirlinerParking>());
        // A new stand takes on-demand flights: a daily contract still has no stand.
        Assert.Equal(Sign.proposed | Sign.NoRamp | Sign.NotAllServices, contracts.GetAdditionalInfo("AP_Daily").signableState);
        Commands.CheckAndExecute(new ChangeRampModeCommand(stand, AirlinerParking.ScheduleMode.Scheduled));
        StandInLoop.Run(2);
        Assert.Equal(Sign.proposed | Sign.NotAllServices, contracts.GetAdditionalInfo("AP_Daily").signableState);
        Assert.False(Commands.CheckCommand(new SignContractCommand("AP_Daily", null), out _));

        // The biplane's passengers go by bus from the gate, its luggage by tug between the stand and the baggage ramp.
        Assert.True(Run(new HireAirfieldStaffCommand("AirfieldBus", Object.FindObjectOfType<CheckPointGate>().facility.parking.id, true)));
        Assert.True(Run(new HireAirfieldStaffCommand("BaggageTug", Object.FindObjectOfType<AirlinerParking>().virtualParking.id, true)));
        StandInLoop.Run(2);
        Assert.Equal(Sign.proposed, contracts.GetAdditionalInfo("AP_Daily").signableState);
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.Contains("AP101", contracts.unscheduledFlights);

        var lands = TimeManager.Now.AddMinutes(70);
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, (int)lands.TimeOfDay.TotalMinutes)));
        Assert.DoesNotContain("AP101", contracts.unscheduledFlights);
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        StandInPlayer.Type("wait 0.01:00 200");
        Assert.True(StandInPlayer.RunUntil(() => dispatchers.Get("AP101") != null, 6000));
        Assert.Equal(lands.AddMinutes(-60), TimeManager.Now, System.TimeSpan.FromMinutes(1));
        StandInLoop.Run(30);
        Assert.Equal(FlightDispatcher.State.PassengersCall, dispatchers.Get("AP101").entity.state);
        Assert.Empty(game.errors);
    }

    /// <summary>
    /// A player's build session (build mode on, then off): a stand set to Scheduled, a runway (west, along z) with a
    /// runway exit near its far end, and, when asked, taxiways from the exit to the stand's entry and exit points; a
    /// terminal with a gate; a baggage ramp linked to the stand; a bus and a tug hired; AP_Daily signed and AP101
    /// scheduled to land in 70 minutes.
    /// </summary>
    private static ulong BuildAirfield(bool taxiways)
    {
        StandInPlayer.Type("set_money 1000000");
        Run(new BuildModeChanged(true));
        ulong stand = Place("SmallStand", new Vector3(-1300, 0, 1300));
        Assert.NotEqual(0ul, Place("Runway", new Vector3(-1500, 0, 0)));
        Assert.NotEqual(0ul, Place("RunwayExit", new Vector3(-1480, 0, 1140)));
        if (taxiways)
        {
            Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1440, 0, 1140), new Vector3(-1440, 0, 1220))));
            Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1440, 0, 1220), new Vector3(-1280, 0, 1220))));
            Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1320, 0, 1220), new Vector3(-1320, 0, 1290))));
            Assert.True(Run(new BuildRoadCommand("TaxiWaySmall", new Vector3(-1280, 0, 1220), new Vector3(-1280, 0, 1290))));
        }
        var room = new DrateLix.Builders.Terminals.Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(-1250, 1330), new Vector2(-1210, 1330), new Vector2(-1210, 1370), new Vector2(-1250, 1370) } };
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-1230, 0, 1350)));
        StandInLoop.Run(2);
        BaggageRamp(new Vector3(-1400, 0, 1300), Object.FindObjectOfType<AirlinerParking>());
        Run(new BuildModeChanged(false));
        Assert.True(Run(new ChangeRampModeCommand(stand, AirlinerParking.ScheduleMode.Scheduled)));
        Assert.True(Run(new HireAirfieldStaffCommand("AirfieldBus", Object.FindObjectOfType<CheckPointGate>().facility.parking.id, true)));
        Assert.True(Run(new HireAirfieldStaffCommand("BaggageTug", Object.FindObjectOfType<AirlinerParking>().virtualParking.id, true)));
        StandInLoop.Run(2);
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, (int)TimeManager.Now.AddMinutes(70).TimeOfDay.TotalMinutes)));
        StandInPlayer.Type("wait 0.04:00 30");
        return stand;
    }

    private static FlightStatistics Stats(string flight) => DependencyResolver.Get<ContractsManager>(false).GetLastFor(flight);

    [Fact]
    public void ContractFlightLandsTaxisToItsStandLeavesAndTakesOff()
    {
        using var game = new TestGame();
        game.StartGame();
        ActorsManager.TryGet(BuildAirfield(true), out AirlinerParking stand);
        Assert.True(stand.EntranceConnected && stand.ExitConnected);
        var planes = DependencyResolver.Get<AirplanesManager>(false);
        Assert.True(StandInPlayer.RunUntil(() => stand.airliner?.entity.state == Airliner.State.ReadyToAttach, 20000));

        // It landed and taxied in from the runway's exit: the landing fee is paid and the flight counted as arrived.
        var airliner = stand.airliner;
        Assert.Equal("AP101", airliner.flightName);
        Assert.Equal(stand.inBoundTaxiWay.road.lanes[0], airliner.trafficAgent.currentMovementLane);
        // It stopped on its parking spot, not where it entered the stand's last lane.
        Assert.True(Vector3.Distance(stand.airlinerParkingSpot.position, airliner.transform.position) < 2.5f);
        Assert.True(DependencyResolver.Get<FinanceManager>(false).entity.dailyIncome[FinanceManager.IncomeCategory.AirplanesHandling] > 0);
        Assert.Equal(1, DependencyResolver.Get<StatisticsManager>(false).GetMetric(MetricType.FlightLanded, "AP101"));
        Assert.Equal(FlightStatistics.State.InProgress, Stats("AP101").state);
        Assert.Equal(FlightDispatcher.State.AirlinerOnTheRamp, DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101").entity.state);

        // The tug carries its luggage between the stand and the baggage ramp; no bus serves it here: the player cancels
        // its passenger services, and at its departure time it leaves the stand, served, holds for the runway and takes
        // off; gone, its flight is done.
        foreach (var service in new[] { ServiceType.PaxDischarging, ServiceType.PaxBoarding })
        {
            Assert.True(Run(new FlightDispatcher.CancelServiceCommand("AP101", service)));
        }
        var services = DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101").services;
        Assert.True(StandInPlayer.RunUntil(() => stand.airliner == null, 20000));
        Assert.All(new[] { ServiceType.LuggageUNLoad, ServiceType.LuggageLoad }, service => Assert.Equal(TransferService.TState.Done, ((TransferService)services[service]).GetState()));
        Assert.Equal(Airliner.State.GoToEntryRunwayPoint, airliner.entity.state);
        Assert.Equal(FlightDispatcher.State.AirlinerLeaving, DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101").entity.state);
        Assert.True(StandInPlayer.RunUntil(() => airliner.entity.state == Airliner.State.TakingOff, 3000));
        Assert.Equal(-1500, airliner.transform.position.x, 0.1);
        Assert.True(StandInPlayer.RunUntil(() => DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101") == null, 3000));
        Assert.False(airliner);
        Assert.Equal(FlightStatistics.State.Normal, Stats("AP101").state);
        Assert.Equal(1, DependencyResolver.Get<StatisticsManager>(false).GetMetric(MetricType.AirplanesServed, "AP101"));
        Assert.Equal(0, planes.activeAirliners);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void FlightWithNoTaxiwayToItsStandIsCancelledAtItsSpawningDeadline()
    {
        using var game = new TestGame();
        game.StartGame();
        ActorsManager.TryGet(BuildAirfield(false), out AirlinerParking stand);
        Assert.False(stand.EntranceConnected);
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        Assert.True(StandInPlayer.RunUntil(() => dispatchers.Get("AP101")?.entity.state == FlightDispatcher.State.SpawningAirliner, 20000));
        Assert.True(StandInPlayer.RunUntil(() => dispatchers.Get("AP101") == null, 20000));
        Assert.Equal(FlightStatistics.State.Cancelled, Stats("AP101").state);
        Assert.Equal(0, DependencyResolver.Get<AirplanesManager>(false).activeAirliners);
        Assert.False(stand.IsOccupied());
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AFlightWhoseInboundPassengersAreCancelledIsDoneOnceItHasTakenOff()
    {
        using var game = new TestGame();
        game.StartGame();
        // A flight whose arriving passengers are not let off still ends its turn: with no baggage claim the flight's
        // inbound terminal service is cancelled before the airliner lands.
        ScheduleAtALinkedGate();
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        var flight = dispatchers.Get("AP101");
        Assert.True(StandInPlayer.RunUntil(() => flight.m_terminalInboundService.cancelled, 20000));
        Assert.True(StandInPlayer.RunUntil(() => flight.entity.state == FlightDispatcher.State.WaitingPassengersToLeave || dispatchers.Get("AP101") == null, 60000));
        Assert.Null(dispatchers.Get("AP101"));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AnAirlinerWhoseModelIsChangedWithUaGoesOnToTakeOff()
    {
        using var game = new TestGame();
        game.StartGame();
        ActorsManager.TryGet(BuildAirfield(true), out AirlinerParking stand);
        Assert.True(StandInPlayer.RunUntil(() => stand.airliner?.entity.state == Airliner.State.ReadyToAttach, 20000));
        // The console's `ua` (the console is busy with the build's wait): the airliner is rebuilt from the new model's prefab.
        ulong id = stand.airliner.id;
        Assert.True(Run(new UpgradeAirlinerCommand(id, "Propliner")));
        StandInLoop.Run(2);
        var airliner = DependencyResolver.Get<AirplanesManager>(false).Get(id);
        Assert.StartsWith("Propliner", airliner.name);
        Assert.Empty(game.errors);
        // Its luggage is served through the new model's hatches; no bus serves it here (as above).
        foreach (var service in new[] { ServiceType.PaxDischarging, ServiceType.PaxBoarding })
        {
            Assert.True(Run(new FlightDispatcher.CancelServiceCommand("AP101", service)));
        }
        Assert.True(StandInPlayer.RunUntil(() => airliner.entity.state == Airliner.State.TakingOff, 30000));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AFlightAssignedToASpawnedAirlinerBoardsItsPassengersAndTakesOff()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        ActorsManager.TryGet(LinkedGate(TerminalWithAGate, ("Entrance", new Vector3(-1285, 0, 1335), 0), ("CheckInDesk", new Vector3(-1270, 0, 1345), 0), ("SecurityCheck", new Vector3(-1250, 0, 1355), 90), ("BaggageClaim", new Vector3(-1285, 0, 1362), 90)), out AirlinerParking stand);
        for (int i = 0; i < 3; i++)
        {
            Assert.True(Run(new HireTerminalStaffCommand("SecurityOfficer")));
        }
        StandInPlayer.Type($"spawn_airliner_on_ramp {stand.number} Biplane");
        var airliner = stand.airliner;
        StandInPlayer.Type($"assign_flight {stand.number} {airliner.name} AP101");
        StandInPlayer.Type("wait 0.04:00 30");
        var boarding = (TransferService)DependencyResolver.Get<FlightDispatcherManager>(false).Get("AP101").services[ServiceType.PaxBoarding];
        Assert.True(StandInPlayer.RunUntil(() => airliner.entity.state == Airliner.State.TakingOff, 60000));
        Assert.True(boarding.m_jobDescription.loaded > 0);
        Assert.Empty(game.errors);
    }
}
