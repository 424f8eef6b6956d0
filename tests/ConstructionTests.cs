/*
 * Runs the game headless under xUnit. Each test starts a TestGame, sets the balance through the
 * console, builds through the CommandManager as the player's tools would, then checks what stands,
 * what was charged and that game.errors stays empty. Start must come first, because the helpers
 * resolve managers that exist only once the game runs. Place catches the new entity's id from
 * PlaceNewObjectEvent, so a refused command shows as id 0.
 */
using System.Collections.Generic;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class ConstructionTests
{
    /// <summary>
    /// At x = -500 placement succeeds from the start; at x = +500 it is refused until the Land2
    /// parcel is bought, as the second test shows.
    /// </summary>
    private static readonly Vector3 s_ownedLand = new Vector3(-500, 0, 0);
    private static readonly Vector3 s_landForSale = new Vector3(500, 0, 0);

    /// <summary>
    /// Starts the game, sets the balance with set_money and asserts that nothing has failed yet, so
    /// a later failure is not blamed on start-up.
    /// </summary>
    private static FinanceManager Start(TestGame game, int money)
    {
        game.StartGame();
        StandInPlayer.Type("set_money " + money);
        Assert.Empty(game.errors);
        return DependencyResolver.Get<FinanceManager>(false);
    }

    /// <summary>
    /// Resolved on each use rather than held, so each test gets the manager of its own game.
    /// </summary>
    private static CommandManager Commands => DependencyResolver.Get<CommandManager>(false);

    /// <summary>Places an ATC tower as ObjectCreationTool does (checked, then executed); returns its entity id, 0 if none was placed.</summary>
    private static ulong Place(Vector3 position)
    {
        // Stays 0 when the command is refused, because the placement event then never fires.
        ulong id = 0;
        var construction = DependencyResolver.Get<ConstructionManager>(false);
        System.Action<ObjectEditor, ulong> placed = (editor, entityId) => id = entityId;
        construction.PlaceNewObjectEvent += placed;
        Commands.CheckAndExecute(new BuildCommand("ATCTower", position, position, null, position + Vector3.up * 100, Vector3.down, 0));
        // Unsubscribed at once, so later placements in the same test do not write to this finished
        // local.
        construction.PlaceNewObjectEvent -= placed;
        return id;
    }

    [Fact]
    public void BuildingIsPlacedAndPaidForOnlyWithTheMoney()
    {
        using var game = new TestGame();
        var finance = Start(game, 60000);
        ulong id = Place(s_ownedLand);
        Assert.NotNull(DependencyResolver.Get<ConstructionManager>(false).GetObjectEditor(id));
        // From 60000 the first tower leaves 10000, so it cost 50000.
        Assert.Equal(10000, finance.playerBalance);

        // The second tower costs 62500: it is refused and nothing is charged.
        Assert.False(Commands.CheckCommand(new BuildCommand("ATCTower", s_ownedLand, s_ownedLand, null, Vector3.up, Vector3.down, 0), out var blocker));
        Assert.Equal("Not enough money", blocker.description);
        // Executing the refused command places nothing: Place gives 0 and the balance is
        // unchanged.
        Assert.Equal(0ul, Place(s_ownedLand + Vector3.forward * 100));
        Assert.Equal(10000, finance.playerBalance);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void PlacementOutsideTheOwnedLandIsRefusedUntilTheLandIsBought()
    {
        using var game = new TestGame();
        var finance = Start(game, 500000);
        Assert.Equal(0ul, Place(s_landForSale));

        float balance = finance.playerBalance;
        Commands.CheckAndExecute(new TerrainManager.PurchaseLandCommand("Land2"));
        // Buying Land2 costs 40000, measured as the drop from the balance read just before.
        Assert.Equal(balance - 40000, finance.playerBalance);
        Assert.NotEqual(0ul, Place(s_landForSale));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void RoadFootprintOnTheOwnedLandIsInsideTheWorld()
    {
        using var game = new TestGame();
        Start(game, 1000);
        // A 100 m road's footprint, as the road tool checks it before building (LineBuilderTool.CanBuildStencyl).
        Shape Road(Vector3 at) => new Shape(new[] { new Vector2(at.x - 50, at.z - 5), new Vector2(at.x + 50, at.z - 5), new Vector2(at.x + 50, at.z + 5), new Vector2(at.x - 50, at.z + 5) });
        var input = DependencyResolver.Get<InputManager>(false);
        Assert.False(input.IsOutsideTheWorld(Road(s_ownedLand)));
        // The same footprint at x = +500 counts as outside, since that land is not owned.
        Assert.True(input.IsOutsideTheWorld(Road(s_landForSale)));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void StoppedBuildingStartsAgainAndSellsForItsSellingPrice()
    {
        using var game = new TestGame();
        var finance = Start(game, 50000);
        ulong id = Place(s_ownedLand);
        var editor = DependencyResolver.Get<ConstructionManager>(false).GetObjectEditor(id);
        // The tower's 50000 takes the balance from 50000 to 0 before these state changes.
        Commands.CheckAndExecute(new ChangeBuildingStateCommand(id, ChangeBuildingStateCommand.State.Stop));
        Assert.True(editor.IsStopped());
        Commands.CheckAndExecute(new ChangeBuildingStateCommand(id, ChangeBuildingStateCommand.State.Start));
        Assert.False(editor.IsStopped());

        Commands.CheckAndExecute(new ChangeBuildingStateCommand(id, ChangeBuildingStateCommand.State.Stop));
        // Removed while stopped; the 25000 balance afterwards is all that selling it returned.
        Commands.CheckAndExecute(new RemoveCommand(id));
        Assert.Null(DependencyResolver.Get<ConstructionManager>(false).GetObjectEditor(id));
        Assert.Equal(25000, finance.playerBalance);
        // Once removed, its id names no building, so the state command fails its check.
        Assert.False(Commands.CheckCommand(new ChangeBuildingStateCommand(id, ChangeBuildingStateCommand.State.Start), out _));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void RoadAndTerminalAreBuiltAndChargedByLengthAndArea()
    {
        using var game = new TestGame();
        var finance = Start(game, 100000);
        var roads = DependencyResolver.Get<NewRoadBuilderManager>(false).lineObjects;
        int roadCount = roads.Count;
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", new Vector3(-400, 0, 100), new Vector3(-300, 0, 100)));
        Assert.Equal(roadCount + 1, roads.Count);
        // The road runs 100 m, from x = -400 to -300, at 15 per metre: 100000 - 1500 = 98500,
        // compared to one decimal place.
        Assert.Equal(100000 - 15 * 100, finance.playerBalance, 1);

        var builder = DependencyResolver.Get<TerminalBuilder>(false);
        // A 40 m by 40 m outline, so the terminal's area is 1600 and its charge is GetCost(1600).
        var room = new Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(-600, -100), new Vector2(-560, -100), new Vector2(-560, -60), new Vector2(-600, -60) } };
        float balance = finance.playerBalance;
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
        Assert.Single(builder.terminals);
        Assert.Equal(balance - builder.GetCost(1600), finance.playerBalance, 1);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void CheckingARoomAgainstOneWallOfATerminalLeavesItsWallsAsTheyWere()
    {
        using var game = new TestGame();
        Start(game, 1000000);
        TestGame.Terminal(-600, -100, -560, -60);
        var terminal = Assert.Single(DependencyResolver.Get<TerminalBuilder>(false).terminals);
        // Both ends of the outline on the terminal's east wall: the check finds the wall between them.
        var room = new Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(-560, -90), new Vector2(-540, -90), new Vector2(-540, -70), new Vector2(-560, -70) } };
        // The check's answer is ignored: only its side effect on the terminal's walls is under
        // test, and the terminal must keep its 4 corners.
        Commands.CheckCommand(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room), out _);
        Assert.Equal(4, terminal.corners.Count);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void DecorationIsPlacedAndChargedOnce()
    {
        using var game = new TestGame();
        var finance = Start(game, 1000);
        ulong id = TestGame.Place("Bench", s_ownedLand);
        Assert.NotNull(DependencyResolver.Get<ConstructionManager>(false).GetObjectEditor(id));
        Assert.NotNull(DependencyResolver.Get<TerrainManager>(false).GetDecoration(id));
        // The bench costs 200: the balance drops from 1000 to 800.
        Assert.Equal(800, finance.playerBalance);
        // Joining the errors into one string makes a failure print them all.
        Assert.Equal("", string.Join("\n", game.errors));
    }

    [Fact]
    public void AnEmitterPlacedAfterALoadTakesAnIdPastTheLoadedOnes()
    {
        using var game = new TestGame();
        Start(game, 1000000);
        // Both emitters are placed inside this terminal's outline.
        TestGame.Terminal(-1290, 1330, -1250, 1370);
        Assert.NotEqual(0ul, TestGame.Place("PassengerEmitter", new Vector3(-1280, 0, 1360)));
        StandInLoop.Run(2);
        StandInPlayer.Type("save emitter");
        // A new run of the game starts counting emitter ids from 0 again.
        typeof(PassengerEmitter).GetField("m_emitterCounter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0);
        StandInPlayer.Type("load emitter");
        StandInLoop.Run(5);
        // With the counter back at 0, the new emitter must still take an id other than the loaded
        // one's.
        Assert.NotEqual(0ul, TestGame.Place("PassengerEmitter", new Vector3(-1260, 0, 1340)));
        StandInLoop.Run(2);
        var ids = System.Linq.Enumerable.Select(Object.FindObjectsOfType<PassengerEmitter>(), e => e.GetUniqueId());
        // Two emitters with two distinct ids; a repeated id would give a count of 1.
        Assert.Equal(2, System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(ids)));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void LoneStandAndStorageRaiseTheirIconsWhileTimeRuns()
    {
        using var game = new TestGame();
        Start(game, 1000000);
        // Build mode is on while the stand and storage are placed and off again before time runs,
        // as in a player's session.
        TestGame.Run(new BuildModeChanged(true));
        Assert.NotEqual(0ul, TestGame.Place("SmallStand", new Vector3(-1300, 0, 1300)));
        Assert.NotEqual(0ul, TestGame.Place("FuelStorage", new Vector3(-1000, 0, 1300)));
        TestGame.Run(new BuildModeChanged(false));
        var end = DrateLix.Time.TimeManager.Now.AddHours(1);
        // The console's wait keeps game time running; RunUntil allows up to 6000 frames for the
        // hour to pass.
        StandInPlayer.Type("wait 0.01:00 30");
        Assert.True(StandInPlayer.RunUntil(() => DrateLix.Time.TimeManager.Now >= end, 6000));
        // The stand's taxiway and staff-road points are not joined; the storage is not joined to the supply network.
        var groups = Object.FindObjectsOfType<TrackingIconGroup>();
        // Each check passes if any group holds the icon named.
        Assert.Contains(groups, g => g.Contains("Prefabs/UI/TrackingIcons/RampIsNotConnectedIcon"));
        Assert.Contains(groups, g => g.Contains("NotConnectedToSupplyNetwork"));
        Assert.Empty(game.errors);
    }
}
