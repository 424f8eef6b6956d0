/*
 * Drives airliner services through the blocker manager and game clock directly, then runs a whole
 * on-demand flight in the running game. Each service test links SimpleService instances with state
 * blockers, time blockers and cancelling constraints, calls Start on each, and then advances time
 * with UpdateSeconds or completes or cancels a blocker to see where each service stops. A blocker
 * added for a state holds its service in the state just before it: fueling, held at FindExecutors,
 * sits in NotReady. The save test rebuilds the clock, blockers and services from a file. The
 * flight test builds a stand with facilities and trucks and plays until the flight's dispatcher is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using DrateLix.Requests;
using DrateLix.Time;
using Xunit;
using State = BaseAirlinerService.State;
using Vector3 = UnityEngine.Vector3;

/// <summary>Airliner services wired as FlightDispatcher.SetupServices wires them, on the game's time.</summary>
public class ServiceTests
{
    /// <summary>
    /// Every test's clock starts here, so a time blocker at Noon.AddMinutes(30) falls due after 30
    /// game minutes.
    /// </summary>
    private static readonly DateTime Noon = new DateTime(2030, 1, 1, 12, 0, 0);

    /// <summary>
    /// Builds a fresh clock set to Noon; tests keep it and advance it with UpdateSeconds in seconds
    /// (29 * 60 is 29 minutes).
    /// </summary>
    private static TimeManager NewTime()
    {
        var time = new TimeManager(TimeManager.GetDefaultSpeed());
        time.Setup(Noon, 60, 0);
        time.SetTime(Noon, true);
        return time;
    }

    [Fact]
    public void ServiceHoldsWhileATimeOrStateBlockerWaitsAndRunsToDoneOnceTheyResolve()
    {
        // TestGame is disposed at the end of each test; its errors list must stay empty
        // throughout.
        using var game = new TestGame();
        var time = NewTime();
        var bm = new BlockersManager();
        var arrived = bm.CreateBlocker();
        var parking = new SimpleService("Parking", bm);
        var fueling = new SimpleService("Fueling", bm);
        // Parking cannot enter Starting until arrived completes. Fueling cannot enter
        // ExecutorsReady until parking has entered Starting, and cannot enter FindExecutors before
        // 12:30.
        parking.AddBlockerForState(State.Starting, arrived);
        fueling.AddBlockerForState(State.ExecutorsReady, parking.GetStateBlocker(State.Starting));
        fueling.AddTimeBlocker(State.FindExecutors, Noon.AddMinutes(30));
        // Taken before Start so that the test can later see this Done blocker marked completed.
        var fuelingDone = fueling.GetStateBlocker(State.Done);
        parking.Start();
        fueling.Start();
        // At 12:29 the time blocker still holds fueling in NotReady, while parking runs up to
        // ExecutorsReady and waits there for arrived.
        time.UpdateSeconds(29 * 60);
        Assert.Equal(State.ExecutorsReady, parking.GetState());
        Assert.Equal(State.NotReady, fueling.GetState());

        // The extra minute reaches 12:30, so fueling moves on until parking's Starting blocker
        // stops it at ExecutorsAssigned, leaving exactly one unresolved blocker.
        time.UpdateSeconds(60);
        Assert.Equal(State.ExecutorsAssigned, fueling.GetState());
        Assert.Single(fueling.unresolvedBlockers);

        // Completing arrived releases parking, and parking's Starting blocker in turn releases
        // fueling within the same call, so both are Done without any more time passing.
        bm.Complete(arrived);
        Assert.Equal(State.Done, parking.GetState());
        Assert.Equal(State.Done, fueling.GetState());
        Assert.True(fuelingDone.completed);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void CancelCancelsConstrainedServicesAndReleasesThoseWaitingForItsStates()
    {
        using var game = new TestGame();
        var time = NewTime();
        var bm = new BlockersManager();
        var terminal = new SimpleService("Terminal", bm);
        var boarding = new SimpleService("PaxBoarding", bm);
        var parking = new SimpleService("Parking", bm);
        // As SetupServices: boarding and the terminal cancel each other; Parking finishes after both.
        terminal.AddTimeBlocker(State.Working, Noon.AddMinutes(30));
        boarding.AddBlockerForState(State.FindExecutors, terminal.GetStateBlocker(State.Working));
        boarding.AddCancellingConstraint(terminal.GetCancelledContraint());
        terminal.AddCancellingConstraint(boarding.GetCancelledContraint());
        parking.AddBlockerForState(State.Finishing, terminal.GetStateBlocker(State.Done));
        parking.AddBlockerForState(State.Finishing, boarding.GetStateBlocker(State.Done));
        // Held so the test can check that cancelling boarding cancels its Done blocker rather than
        // completing it.
        var boardingDone = boarding.GetStateBlocker(State.Done);
        terminal.Start();
        boarding.Start();
        parking.Start();
        // The terminal is held before Working by its 12:30 time blocker, so parking, which waits
        // on both Done blockers, sits in Working, the state before Finishing.
        Assert.Equal(State.Working, parking.GetState());

        // The terminal's constraint reaches boarding, which never left NotReady. Parking still
        // reaches Done, so the cancelled Done blockers release the services waiting on them.
        terminal.Cancel();
        Assert.True(terminal.cancelled);
        Assert.True(boarding.cancelled);
        Assert.Equal(State.NotReady, boarding.GetState());
        Assert.True(boardingDone.cancelled);
        Assert.Equal(State.Done, parking.GetState());
        // An hour later, well past the time blocker, the cancelled terminal is still in Starting,
        // so cancelling stops its progress.
        time.UpdateSeconds(3600);
        Assert.Equal(State.Starting, terminal.GetState());
    }

    [Fact]
    public void SavedAndLoadedServicesKeepTheirStatesAndBlockers()
    {
        using var game = new TestGame();
        var time = NewTime();
        var bm = new BlockersManager("blockersManager");
        var arrived = bm.CreateBlocker();
        var parking = new SimpleService("Parking", bm);
        var hosting = new SimpleService("Hosting", bm);
        parking.AddBlockerForState(State.Starting, arrived);
        hosting.AddBlockerForState(State.ExecutorsReady, parking.GetStateBlocker(State.Starting));
        hosting.AddTimeBlocker(State.Working, Noon.AddMinutes(30));
        parking.Start();
        hosting.Start();

        // Time, blockers and services go into one SaveData, with the services stored under
        // "services" as serialize infos that pair each savable name with its saved entity.
        var save = new SaveData("services", DateTime.Now);
        time.SaveGame(save);
        new SaveDataContainer(bm).SaveGame(save);
        save.pileOfSingles["services"] = new List<FlightDispatcher.ServiceSerializeInfo>
        {
            new FlightDispatcher.ServiceSerializeInfo { serializableName = parking.savableName, entity = parking.Save() },
            new FlightDispatcher.ServiceSerializeInfo { serializableName = hosting.savableName, entity = hosting.Save() },
        };
        string path = Path.Combine(game.folder, "services.save");
        Assert.Equal(SaveDataSystem.SaveResult.Success, SaveDataSystem.SaveAtPath(save, path));

        SceneBuilders.Activate(SceneBuilders.Root("SoundManager", typeof(SoundManager)));
        // Everything is rebuilt from the file: a new clock, a new blocker manager filled by
        // SaveDataContainer, and services built from their entities against that manager.
        time = new TimeManager(TimeManager.GetDefaultSpeed());
        var loaded = SaveDataSystem.LoadFromPath(path);
        SoundManager.mainAudio = null;
        time.LoadGame(loaded);
        bm = new BlockersManager("blockersManager");
        new SaveDataContainer(bm).LoadGame(loaded);
        var entities = (List<FlightDispatcher.ServiceSerializeInfo>)loaded.pileOfSingles["services"];
        // Entities come back in the order they were saved, parking first and then hosting.
        parking = new SimpleService(entities[0].entity, bm);
        hosting = new SimpleService(entities[1].entity, bm);
        // The loaded services resume in their saved states: parking still waits for arrived, and
        // hosting waits for parking's Starting blocker.
        Assert.Equal(State.ExecutorsReady, parking.GetState());
        Assert.Equal(State.ExecutorsAssigned, hosting.GetState());

        // The original arrived object belongs to the discarded manager, so the blocker is
        // completed by id in the loaded one.
        bm.CompleteById(arrived.id);
        Assert.Equal(State.Done, parking.GetState());
        // Hosting is now held before Working by its restored 12:30 time blocker; the loaded clock
        // is back at noon, so 30 more minutes release it.
        Assert.Equal(State.Starting, hosting.GetState());
        time.UpdateSeconds(30 * 60);
        Assert.Equal(State.Done, hosting.GetState());
        Assert.Empty(game.errors);
    }

    /// <summary>
    /// An on-demand flight (AP_Mail's AP201) asks for its optional services too: accepted on a stand that staff roads join
    /// to a catering facility, a ramp service and a fuel storage, each linked to it, with their trucks, it is catered,
    /// fuelled and checked after landing and before leaving, and leaves.
    /// </summary>
    [Fact]
    public void OnDemandFlightIsCateredFuelledCheckedAndLeaves()
    {
        using var game = new TestGame();
        game.StartGame();
        // StandOnTaxiways returns the stand's id, which ActorsManager resolves to its
        // AirlinerParking after two loop runs.
        ulong standId = TestGame.StandOnTaxiways();
        UnityEngine.StandInLoop.Run(2);
        ActorsManager.TryGet(standId, out AirlinerParking stand);
        // Staff roads to the back of the stand from the catering facility's back (west) and the fuel storage's front
        // (north), and from the ramp service's back to the first of them.
        var back = stand.GetComponent<ILinkedObject>().roadNetworkAgent.position;
        // Each tuple gives a building's name, position, rotation in degrees, and the start and end
        // of a StaffRoad; Place returning 0 fails the test.
        foreach (var (building, position, rotation, from, to) in new[]
        {
            ("CateringFacility", new Vector3(-1400, 0, 1300), 0f, new Vector3(-1400, 0, 1312), back),
            ("FuelStorage", new Vector3(-1300, 0, 1415), 0f, new Vector3(-1300, 0, 1400), back),
            ("RampService", new Vector3(-1350, 0, 1412), 180f, new Vector3(-1350, 0, 1400), new Vector3(-1350, 0, 1312)),
        })
        {
            Assert.NotEqual(0ul, TestGame.Place(building, position, rotation));
            Assert.True(TestGame.Run(new BuildRoadCommand("StaffRoad", from, to)));
        }
        UnityEngine.StandInLoop.Run(2);
        TestGame.Run(new BuildModeChanged(false));
        // Takes the first facility of each facility building. Single below then fails unless
        // exactly one of them supports the job.
        var facilities = UnityEngine.Object.FindObjectsOfType<AirfieldFacilitiesBuilding>().Select(b => b.facilities[0]).ToList();
        foreach (var (job, service, vehicle) in new[] { (RegularJobs.TransferCatering, CombinedServiceType.Catering, "CateringTruck"), (RegularJobs.TransferFuel, CombinedServiceType.Fuel, "FuelTruck"), (RegularJobs.RampService, CombinedServiceType.FlightCheck, "RampTruck") })
        {
            var facility = facilities.Single(f => f.IsSupportingJobType(JobType.CreateJobType(job)));
            // The link's key hashes the one service type and is created already connected; the
            // stand reports the service available only after the truck is hired.
            Assert.True(TestGame.Run(new LinkObjectCommand(facility.id, standId, LinkTool.GetHashCode(new List<int> { (int)service }), (ushort)RelationStatus.Connected, ObjectLinker.Mode.Multiple, ObjectLinker.Mode.One)));
            // The fuel truck waits at the stand, as a tug does (the storage's own parking is off its staff road).
            Assert.True(TestGame.Run(new HireAirfieldStaffCommand(vehicle, job == RegularJobs.TransferFuel ? stand.virtualParking.id : facility.parking.id, true)));
            UnityEngine.StandInLoop.Run(2);
            Assert.True(stand.statusInfo.serviceAvailability[service]);
        }

        var contracts = DependencyResolver.Get<ContractsManager>(false);
        StandInPlayer.Type("wait 0.08:00 100");
        // RunUntil's result is asserted, so AP201 must become pending within the given limit.
        Assert.True(StandInPlayer.RunUntil(() => contracts.IsPending("AP201"), 20000));
        Assert.True(TestGame.Run(new AcceptFlightOnRampCommand(standId, "AP201")));
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        var flight = dispatchers.Get("AP201");
        // No gate or baggage ramp serves the stand: the player cancels the passenger and luggage services.
        foreach (var service in new[] { ServiceType.PaxDischarging, ServiceType.PaxBoarding, ServiceType.LuggageUNLoad, ServiceType.LuggageLoad })
        {
            // Each cancel command must pass, or the test fails before the airliner arrives.
            Assert.True(TestGame.Run(new FlightDispatcher.CancelServiceCommand("AP201", service)));
        }
        StandInPlayer.Type("wait 0.04:00 30");
        Assert.True(StandInPlayer.RunUntil(() => stand.airliner != null, 20000));
        // Read once the airliner is at the stand; index 1 is Fueling, which the hatch check below
        // watches.
        var services = new[] { ServiceType.Catering, ServiceType.Fueling, ServiceType.AfterflightCheck, ServiceType.PreflightCheck }.Select(service => (TransferService)flight.services[service]).ToList();
        // The checks send the ramp truck's agents out to the airliner's spots, and the fuel truck fuels at the airliner's
        // fuel hatch (its slot at the stand takes the hatch).
        var spots = stand.airliner.rampAgentSpots.routes.SelectMany(r => r.route.spots).ToList();
        var hatch = stand.airliner.GetComponentInChildren<AirlinerFuelHatch>().transform;
        var fuelTruck = UnityEngine.Object.FindObjectOfType<DrateLix.Game.Staff.AirfieldFuelTruck>();
        // Both flags latch through |=, so each only has to hold on some step before AP201's
        // dispatcher is removed, which ends the wait.
        bool agentsOut = false, atHatch = false;
        Assert.True(StandInPlayer.RunUntil(() =>
        {
            agentsOut |= UnityEngine.Object.FindObjectsOfType<RampAgent>().Any(a => spots.Any(s => s != null && Vector3.Distance(a.transform.position, s.transform.position) < 0.5f));
            // The truck counts as at the hatch only while fueling is not yet Done and while it is
            // within 4 units of the hatch.
            atHatch |= hatch != null && services[1].GetState() != TransferService.TState.Done && Vector3.Distance(fuelTruck.transform.position, hatch.position) < 4;
            return dispatchers.Get("AP201") == null;
        }, 60000));
        Assert.True(agentsOut && atHatch, $"agents out {agentsOut}, at the hatch {atHatch}");
        Assert.All(services, service => Assert.Equal(TransferService.TState.Done, service.GetState()));
        // The flight must be counted as served exactly once.
        Assert.Equal(1, DependencyResolver.Get<StatisticsManager>(false).GetMetric(MetricType.AirplanesServed, "AP201"));
        Assert.Empty(game.errors);
    }
}
