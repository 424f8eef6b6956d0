using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The player's setup for one test: fresh folders, a clean engine, and the log kept for asserts.</summary>
public sealed class TestGame : IDisposable
{
    public readonly string folder = Path.Combine(Path.GetTempPath(), "airport-tests", Guid.NewGuid().ToString("N"));
    public readonly List<string> errors = new List<string>();
    public readonly List<string> log = new List<string>();

    public TestGame()
    {
        Directory.CreateDirectory(folder);
        StandInPlayer.Setup(new[] { "-persistentDataPath", folder });
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Application.logMessageReceived += Collect;
        // What a previous scene handed to the game scene (a fresh process starts with nothing).
        GameSceneLoadingData.mode = GameSceneLoadingData.LoadingMode.Unknown;
        GameSceneLoadingData.setup = null;
    }

    /// <summary>Starts the game scene as the player does and checks that it started cleanly.</summary>
    public void StartGame()
    {
        StandInPlayer.StartScene(StandInPlayer.GameScene);
        StandInLoop.Run(3);
        Assert.Empty(errors);
    }

    private void Collect(string message, string stackTrace, LogType type)
    {
        log.Add(message);
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            errors.Add(message + "\n" + stackTrace);
        }
    }

    public static DrateLix.Commands.CommandManager Commands => DrateLix.Utilities.DependencyResolver.Get<DrateLix.Commands.CommandManager>(false);

    /// <summary>Runs a command as the game does (checked, then executed) and tells whether its check passed.</summary>
    public static bool Run(DrateLix.Commands.ICommand command)
    {
        bool can = Commands.CheckCommand(command, out _);
        Commands.CheckAndExecute(command);
        return can;
    }

    /// <summary>Places a building as the construction tool does; its entity id, or 0 when it was refused.</summary>
    public static ulong Place(string building, Vector3 position, float rotation = 0)
    {
        ulong id = 0;
        var construction = DrateLix.Utilities.DependencyResolver.Get<ConstructionManager>(false);
        Action<ObjectEditor, ulong> placed = (editor, entityId) => id = entityId;
        construction.PlaceNewObjectEvent += placed;
        Commands.CheckAndExecute(new DrateLix.Commands.BuildCommand(building, position, position, null, position + Vector3.up * 100, Vector3.down, rotation));
        construction.PlaceNewObjectEvent -= placed;
        return id;
    }

    /// <summary>
    /// Places a baggage ramp, joins it to the stand by a staff road straight from the ramp's back to the stand's, and
    /// links it to the stand for luggage, as the ramp's linking panel does; its facility.
    /// </summary>
    public static FacilityWithSlots BaggageRamp(Vector3 position, DrateLix.Game.Buildings.AirlinerParking stand)
    {
        Assert.NotEqual(0ul, Place("BaggageRamp", position));
        Commands.CheckAndExecute(new DrateLix.Commands.BuildRoadCommand("StaffRoad", position + new Vector3(0, 0, 12), stand.GetComponent<ILinkedObject>().roadNetworkAgent.position));
        StandInLoop.Run(2);
        var facility = UnityEngine.Object.FindObjectsOfType<AirfieldFacilitiesBuilding>().Select(b => b.facilities[0]).Single(f => f.IsSupportingJobType(JobType.CreateJobType(RegularJobs.TransferLuggage)));
        Commands.CheckAndExecute(new DrateLix.Commands.LinkObjectCommand(facility.id, stand.GetComponent<ILinkedObject>().id, LinkTool.GetHashCode(new List<int> { (int)CombinedServiceType.Luggage }), (ushort)RelationStatus.Connected, ObjectLinker.Mode.Multiple, ObjectLinker.Mode.One));
        StandInLoop.Run(2);
        Assert.True(stand.statusInfo.serviceAvailability[CombinedServiceType.Luggage]);
        return facility;
    }

    /// <summary>A terminal room with the given corners.</summary>
    public static void Terminal(float x0, float z0, float x1, float z1)
    {
        var room = new DrateLix.Builders.Terminals.Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x1, z1), new Vector2(x0, z1) } };
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
    }

    /// <summary>A landside room and an airside room beside it with a gate.</summary>
    public static void TerminalWithAGate()
    {
        Terminal(-1290, 1330, -1250, 1370);
        Terminal(-1250, 1330, -1210, 1370);
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-1230, 0, 1350), 180));
    }

    /// <summary>
    /// AP101 scheduled on a stand that its airliner reaches from the runway's exit by taxiways, and whose passengers go
    /// through a gate in the airside room of a terminal, its luggage through a baggage ramp, staff roads joining the gate
    /// and the ramp to the stand; the landside room beside it has the given check points. Returns the outbound flight's id.
    /// </summary>
    public static ulong ScheduleAtALinkedGate(params (string, Vector3, float)[] checkPoints) => ScheduleAtALinkedGate(TerminalWithAGate, checkPoints).timeSlot.outboundFlightData.id;

    /// <summary>
    /// As above, with the terminal and its gate built by the given step; returns the flight's dispatcher.
    /// </summary>
    public static FlightDispatcher ScheduleAtALinkedGate(Action terminal, params (string, Vector3, float)[] checkPoints)
    {
        ulong stand = LinkedGate(terminal, checkPoints);
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, (int)TimeManager.Now.AddMinutes(70).TimeOfDay.TotalMinutes)));
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        StandInPlayer.Type("wait 0.04:00 30");
        Assert.True(StandInPlayer.RunUntil(() => dispatchers.Get("AP101") != null, 6000));
        return dispatchers.Get("AP101");
    }

    /// <summary>
    /// In build mode, with money: a stand whose entry and exit points taxiways join to a runway's exit near the runway's
    /// far end; the stand's id.
    /// </summary>
    public static ulong StandOnTaxiways()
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
        return stand;
    }

    /// <summary>
    /// A scheduled stand reached by taxiways from a runway's exit, linked for passengers to the gate that the given step
    /// builds (with the given check points), the gate's bus, a tug and a baggage ramp; returns the stand's id.
    /// </summary>
    public static ulong LinkedGate(Action terminal, params (string, Vector3, float)[] checkPoints)
    {
        ulong stand = StandOnTaxiways();
        terminal();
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
        StandInLoop.Run(2);
        Assert.True(RoadNetwork.CheckIfObjectsInTheSameGroup(Object.FindObjectOfType<AirlinerParking>().GetComponent<ILinkedObject>().roadNetworkAgent, gate.facility.roadNetworkAgent));
        Run(new BuildModeChanged(false));
        Assert.True(Run(new ChangeRampModeCommand(stand, AirlinerParking.ScheduleMode.Scheduled)));
        Assert.True(Run(new HireAirfieldStaffCommand("AirfieldBus", gate.facility.parking.id, true)));
        Assert.True(Run(new HireAirfieldStaffCommand("BaggageTug", Object.FindObjectOfType<AirlinerParking>().virtualParking.id, true)));
        // The stand's passengers go through the gate: the flight gets terminal services.
        Assert.True(Run(new LinkObjectCommand(stand, gate.facility.id, LinkTool.GetHashCode(new List<int> { (int)CombinedServiceType.Paxes }), (ushort)RelationStatus.Connected, ObjectLinker.Mode.One, ObjectLinker.Mode.Multiple)));
        StandInLoop.Run(2);
        return stand;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= Collect;
        // The game's own clean-up when it leaves the game scene (static tools, lenses, managers).
        if (DrateLix.Utilities.DependencyResolver.Has<GameController>())
        {
            typeof(GameController).GetMethod("PrepareToLeaveScene", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(DrateLix.Utilities.DependencyResolver.Get<GameController>(false), null);
        }
        StandInLoop.Reset();
        DrateLix.Utilities.DependencyResolver.Clear();
    }
}
