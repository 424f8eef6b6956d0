using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

/// <summary>Supplies (L8): storages, supplies contracts and their supplier trucks on the external road.</summary>
public class SuppliesTests
{
    private static CommandManager Commands => DependencyResolver.Get<CommandManager>(false);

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

    [Fact]
    public void StorageIsPlaced()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("FuelStorage", new Vector3(-900, 0, 300)));
        StandInLoop.Run(3);
        Assert.Empty(game.errors);
    }
}
