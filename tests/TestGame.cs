using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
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
