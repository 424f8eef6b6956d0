using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

/// <summary>Passengers and terminal staff (L1, L2, L3, L9): check points placed and staffed, passengers through them.</summary>
public class PassengerTests
{
    private static CommandManager Commands => DependencyResolver.Get<CommandManager>(false);

    private static bool Run(ICommand command)
    {
        bool can = Commands.CheckCommand(command, out _);
        Commands.CheckAndExecute(command);
        return can;
    }

    private static ulong Place(string building, Vector3 position)
    {
        ulong id = 0;
        var construction = DependencyResolver.Get<ConstructionManager>(false);
        System.Action<ObjectEditor, ulong> placed = (editor, entityId) => id = entityId;
        construction.PlaceNewObjectEvent += placed;
        Commands.CheckAndExecute(new BuildCommand(building, position, position, null, position + Vector3.up * 100, Vector3.down, 0));
        construction.PlaceNewObjectEvent -= placed;
        return id;
    }

    private static void Terminal(float x0, float z0, float x1, float z1)
    {
        var room = new DrateLix.Builders.Terminals.Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x1, z1), new Vector2(x0, z1) } };
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
    }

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
}
