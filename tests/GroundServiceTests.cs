using System.Collections.Generic;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using static TestGame;

/// <summary>Ground services (E2-E4, L5, L6): airfield buildings, vehicles bought into them, and the services at a stand.</summary>
public class GroundServiceTests
{
    [Fact]
    public void VehicleIsBoughtIntoAFacilityRelocatedUpgradedAndSold()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        // With no parking that takes it, the hire is refused.
        StandInPlayer.Type("ahire BaggageTug");
        Assert.Empty(game.errors);
        Assert.NotEqual(0ul, Place("BaggageRamp", new Vector3(-500, 0, 0)));
        Assert.NotEqual(0ul, Place("BaggageRamp", new Vector3(-500, 0, 100)));
        StandInLoop.Run(2);
        var ramps = Object.FindObjectsOfType<AirfieldFacilitiesBuilding>().Select(b => b.facilities[0].parking).ToList();
        var staff = DependencyResolver.Get<AirfieldStaffManager>(false);
        var finance = DependencyResolver.Get<FinanceManager>(false);

        float balance = finance.playerBalance;
        StandInPlayer.Type("ahire BaggageTug");
        var tug = ramps[0].attachedVehicles.Cast<AirfieldStaff>().Single();
        Assert.Equal(balance - 5000, finance.playerBalance);
        StandInLoop.Run(30);

        Assert.True(Run(new RelocateAirfieldStaffCommand(tug.entityId, ramps[1].id)));
        StandInLoop.Run(2);
        Assert.Empty(ramps[0].attachedVehicles);
        Assert.Same(tug, ramps[1].attachedVehicles.Single());

        StandInPlayer.Type($"uv {tug.entityId} ULDLoader");
        StandInLoop.Run(2);
        // A vehicle's upgrade swaps its model, keeping its entity.
        var uld = Assert.IsType<AirfieldUldLoader>(staff.Get(tug.entityId));
        Assert.Same(uld, ramps[1].attachedVehicles.Single());

        Assert.True(Run(new FireAirfieldStaffCommand(uld.entityId)));
        StandInLoop.Run(2);
        Assert.False(staff.TryGet(uld.entityId, out _));
        Assert.Empty(ramps[1].attachedVehicles);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void StandLinkedToAGateIsServedFromItOnceAStaffRoadJoinsThem()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("SmallStand", new Vector3(-500, 0, 0)));
        var room = new DrateLix.Builders.Terminals.Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(-600, -100), new Vector2(-560, -100), new Vector2(-560, -60), new Vector2(-600, -60) } };
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-580, 0, -71)));
        StandInLoop.Run(2);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        var standLink = stand.GetComponent<ILinkedObject>();
        var gate = Object.FindObjectOfType<CheckPointGate>().facility;

        // Linked, the gate's passengers have no way to the stand yet.
        Link(standLink, gate, CombinedServiceType.Paxes);
        Assert.False(stand.IsServiceAvailable(CombinedServiceType.Paxes));

        // A staff road from the gate's airside round to the back of the stand.
        var from = gate.roadNetworkAgent.position;
        var to = standLink.roadNetworkAgent.position;
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", from, new Vector3(from.x, 0, 40)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(from.x, 0, 40), new Vector3(to.x, 0, 40)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(to.x, 0, 40), to));
        StandInLoop.Run(2);
        Assert.True(RoadNetwork.CheckIfObjectsInTheSameGroup(standLink.roadNetworkAgent, gate.roadNetworkAgent));
        Link(standLink, gate, CombinedServiceType.Paxes);
        Assert.True(stand.statusInfo.serviceAvailability[CombinedServiceType.Paxes]);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AirlinerSpawnedOnAStandIsAssignedAFlightWhoseServicesStart()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("SmallStand", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        StandInPlayer.Type($"spawn_airliner_on_ramp {stand.number} Biplane");
        StandInLoop.Run(2);
        var airliner = Object.FindObjectOfType<DrateLix.Airliners.Airliner>();
        Assert.Same(airliner, stand.airliner);
        Assert.Null(airliner.flightDispatcher);

        // The daily contract's flight AP101 is signed and given to the biplane at the stand.
        StandInPlayer.Type($"assign_flight {stand.number} {airliner.name} AP101");
        StandInLoop.Run(2);
        var flight = DependencyResolver.Get<DrateLix.Game.FlightDispatcherManager>(false).Get("AP101");
        Assert.Same(flight, airliner.flightDispatcher);
        Assert.Same(airliner, flight.timeSlot.airliner);
        game.log.Clear();
        StandInPlayer.Type("fasslist");
        Assert.Contains("AP101 : Unload", game.log);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void RampAgentDrivesFromItsBuildingToItsSpotAtAStandOnStaffRoads()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedBackToBack("SmallStand", "RampService");
        var rampService = Object.FindObjectOfType<AirfieldFacilitiesBuilding>().facilities[0].parking;
        // The agent first takes its place in its building's parking.
        Assert.True(Run(new HireAirfieldStaffCommand("RampAgent", rampService.id, true)));
        StandInLoop.Run(30);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        var agent = rampService.attachedVehicles.Cast<AirfieldAgentCar>().Single();

        // The ramp job's way to the aircraft: out of its building's parking, along the staff roads, into the stand's lane to its spot.
        int spot = stand.ReserveSpot(RegularJobs.RampService);
        agent.RunStrategyAction(stand.GetApproachAction(RegularJobs.RampService, agent, spot));
        Assert.True(StandInPlayer.RunUntil(() => (agent.transform.position - stand.GetPosition(RegularJobs.RampService, spot)).magnitude < 2.5f));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void LuggageGoesByTugBetweenTheBaggageRampAndTheAirliner()
    {
        using var game = new TestGame();
        game.StartGame();
        var stand = StandOfFlightAP101(true, out var ramp);
        var tug = ramp.parking.attachedVehicles.Cast<AirfieldBaggageTug>().Single();
        var flight = DependencyResolver.Get<DrateLix.Game.FlightDispatcherManager>(false).Get("AP101");
        var luggage = DependencyResolver.Get<TransferableObjectsManager>(false);
        System.Func<DrateLix.TransferableObject, bool> onDolly = bag => tug.dollies.Any(d => d.luggages.Contains(bag));
        System.Func<Vector3, bool> nearStand = p => Vector3.Distance(p, stand.transform.position) < Vector3.Distance(p, ramp.position);
        System.Func<ServiceType, TransferService.TState> state = service => ((TransferService)flight.services[service]).GetState();

        // Inbound: the tug drives to the stand, takes a bag of the airliner onto its dolly, drives it to the ramp and unloads it there.
        var inbound = luggage.GetTransferableObjects(flight.timeSlot.inboundFlightData.id, TransferableObjectType.Luggage)[0];
        Assert.True(StandInPlayer.RunUntil(() => onDolly(inbound), 3000));
        Assert.True(nearStand(inbound.transform.position));
        Assert.True(StandInPlayer.RunUntil(() => !onDolly(inbound), 3000));
        Assert.False(nearStand(tug.transform.position));
        Assert.True(inbound.entity.isDelivered);
        Assert.True(StandInPlayer.RunUntil(() => state(ServiceType.LuggageUNLoad) == TransferService.TState.Done, 3000));

        // Outbound: the tug takes a bag of the departing flight onto its dolly at the ramp, drives it to the stand and unloads it into the airliner.
        var outbound = luggage.GetTransferableObjects(flight.timeSlot.outboundFlightData.id, TransferableObjectType.Luggage)[0];
        Assert.True(StandInPlayer.RunUntil(() => onDolly(outbound), 3000));
        Assert.False(nearStand(outbound.transform.position));
        Assert.True(StandInPlayer.RunUntil(() => !onDolly(outbound), 3000));
        Assert.True(nearStand(tug.transform.position));
        Assert.True(outbound.entity.isDelivered);
        Assert.True(StandInPlayer.RunUntil(() => state(ServiceType.LuggageLoad) == TransferService.TState.Done, 3000));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ALuggageUnloadingSavedAndLoadedMidWayStillShowsItIsWorking()
    {
        using var game = new TestGame();
        game.StartGame();
        StandOfFlightAP101(true, out _);
        System.Func<IAirlinerService> unload = () => DependencyResolver.Get<DrateLix.Game.FlightDispatcherManager>(false).Get("AP101").services[ServiceType.LuggageUNLoad];
        Assert.True(StandInPlayer.RunUntil(() => ((TransferService)unload()).GetState() == TransferService.TState.Loading, 3000));
        Assert.Equal(BaseAirlinerService.State.Working, unload().GetState());

        // Its loading steps are the general ones (what its row in the airliner's window shows) after loading too.
        StandInPlayer.Type("save luggage");
        StandInPlayer.Type("load luggage");
        StandInLoop.Run(5);
        Assert.Equal(TransferService.TState.Loading, ((TransferService)unload()).GetState());
        Assert.Equal(BaseAirlinerService.State.Working, unload().GetState());
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AContainerDollySavedWithAnEmptyContainerLoadsWithIt()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("BaggageRamp", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        StandInPlayer.Type("ahire BaggageTug");
        StandInLoop.Run(30);
        var tug = Object.FindObjectOfType<AirfieldBaggageTug>();
        // A container job puts an empty container on the first dolly, as its first bag's spawn does.
        tug.PrepareToWork(JobType.CreateJobType(RegularJobs.TransferULD));
        var container = DependencyResolver.Get<DrateLix.Game.ContainersManager>(false).CreateAndRegister(new LuggageContainer.LuggageContainerEntity(0));
        tug.SpawnULD(container);
        StandInPlayer.Type("save uld");
        StandInPlayer.Type("load uld");
        StandInLoop.Run(5);
        // The loaded container rides on the loaded dolly again.
        var loaded = DependencyResolver.Get<DrateLix.Game.ContainersManager>(false).Get(container.entity.id);
        Assert.Same(Object.FindObjectOfType<AirfieldBaggageTug>().dollies[0].transform, loaded.transform.parent);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ALuggageServiceOfACancelledFlightStopsLookingForItsFacilities()
    {
        using var game = new TestGame();
        game.StartGame();
        StandOfFlightAP101(false, out _);
        var flight = DependencyResolver.Get<DrateLix.Game.FlightDispatcherManager>(false).Get("AP101");
        var unload = (TransferService)flight.services[ServiceType.LuggageUNLoad];
        // With no baggage ramp it looks for one every 3 minutes, until its flight is cancelled.
        System.Func<int> tries = () => game.log.Count(line => line.StartsWith("TransferService: try to start LuggageUNLoad"));
        Assert.True(StandInPlayer.RunUntil(() => tries() == 1, 3000));
        flight.CancelFlight();
        Assert.True(unload.cancelled);
        StandInPlayer.Type("wait 0.00:10 30");
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 6000));
        Assert.Equal(1, tries());
        Assert.Empty(game.errors);
    }

    [Fact]
    public void VehicleBoughtIntoAVehicleParkingIsFiredByAfire()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("VehicleParking", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        var parking = Object.FindObjectOfType<AirfieldVehiclesParking>();
        // Into the parking selected in the vehicles window, as its shop buys.
        Assert.True(Run(new HireAirfieldStaffCommand("BeltLoader", parking.id)));
        StandInLoop.Run(2);
        Assert.Equal(1, parking.usedCapacity);

        StandInPlayer.Type("afire BeltLoader");
        StandInLoop.Run(2);
        Assert.Empty(parking.GetAll());
        Assert.Equal(0, parking.usedCapacity);
        Assert.Empty(DependencyResolver.Get<AirfieldStaffManager>(false).objects);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void VehicleOfAParkingDrivesToADepotForMaintenance()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedBackToBack("VehicleParking", "VehicleDepot");
        var parking = Object.FindObjectOfType<AirfieldVehiclesParking>();
        var depot = Object.FindObjectOfType<AirfieldDepotBuildingFacility>();
        Assert.True(Run(new HireAirfieldStaffCommand("BeltLoader", parking.id)));
        StandInLoop.Run(30);
        var loader = parking.GetAll().Single();

        StandInPlayer.Type($"start_strategy \"{loader.name}\" DefaultStrategy GotoMaintenance");
        // It drives along the staff roads into the depot's slot, where the maintenance job runs.
        Assert.True(StandInPlayer.RunUntil(() => Vector3.Distance(loader.transform.position, depot.facility.slotsContainer.GetSlot(0).position) < 2));
        Assert.True(StandInPlayer.RunUntil(() => (loader.currentAction as DrateLix.Game.Actions.ActionWithAction).nestedAction is ActionJobProgress));
        StandInPlayer.Type($"open_depot_gate {depot.id} true 0");
        Assert.True(depot.GetComponent<Animator>().GetBool("DoorOpen0"));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AgentSpawnToolBuildsNoTripBetweenPointsWithNoLaneUnderThem()
    {
        using var game = new TestGame();
        game.StartGame();
        // Neither point lies on a lane: the tool is left without a trip, and the command does not fail.
        StandInPlayer.Type("astf BaggageTug -500,0,0 -400,0,0");
        StandInLoop.Run(2);
        Assert.Empty(game.errors);
    }

    /// <summary>A stand with a biplane on flight AP101; with a tug, a baggage ramp beside it holds a hired baggage tug.</summary>
    private static AirlinerParking StandOfFlightAP101(bool withTug, out FacilityWithSlots ramp)
    {
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("SmallStand", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        ramp = withTug ? BaggageRamp(new Vector3(-400, 0, 0), stand) : null;
        Commands.CheckAndExecute(new BuildModeChanged(false));
        if (withTug)
        {
            Assert.True(Run(new HireAirfieldStaffCommand("BaggageTug", ramp.parking.id, true)));
            StandInLoop.Run(30);
        }
        StandInPlayer.Type($"spawn_airliner_on_ramp {stand.number} Biplane");
        StandInLoop.Run(2);
        StandInPlayer.Type($"assign_flight {stand.number} {Object.FindObjectOfType<DrateLix.Airliners.Airliner>().name} AP101");
        return stand;
    }

    /// <summary>Links a stand to a facility for one service, as the stand's window does.</summary>
    private static void Link(ILinkedObject stand, ILinkedObject facility, CombinedServiceType service)
    {
        Commands.CheckAndExecute(new LinkObjectCommand(stand.id, facility.id, LinkTool.GetHashCode(new List<int> { (int)service }), (ushort)RelationStatus.Connected, ObjectLinker.Mode.One, ObjectLinker.Mode.Multiple));
        StandInLoop.Run(2);
    }

    /// <summary>
    /// Places two buildings 100 m apart and joins their backs by staff roads round the north; the route is built on
    /// leaving build mode.
    /// </summary>
    private static void JoinedBackToBack(string west, string east)
    {
        Assert.NotEqual(0ul, Place(west, new Vector3(-500, 0, 0)));
        Assert.NotEqual(0ul, Place(east, new Vector3(-400, 0, 0)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(-500, 0, 12), new Vector3(-500, 0, 40)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(-500, 0, 40), new Vector3(-400, 0, 40)));
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(-400, 0, 40), new Vector3(-400, 0, 12)));
        StandInLoop.Run(2);
        Commands.CheckAndExecute(new BuildModeChanged(false));
    }
}
