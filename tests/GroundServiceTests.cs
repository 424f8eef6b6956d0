using System.Linq;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

/// <summary>Ground services (E2-E4, L5, L6): airfield buildings, vehicles bought into them, and the services at a stand.</summary>
public class GroundServiceTests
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

    [Fact]
    public void VehicleIsBoughtIntoADepotRelocatedUpgradedAndSold()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("VehicleDepot", new Vector3(-500, 0, 0)));
        Assert.NotEqual(0ul, Place("VehicleDepot", new Vector3(-500, 0, 100)));
        StandInLoop.Run(2);
        var depots = Object.FindObjectsOfType<AirfieldFacilitiesBuilding>().Select(b => b.facilities[0].parking).ToList();
        var staff = DependencyResolver.Get<AirfieldStaffManager>(false);
        var finance = DependencyResolver.Get<FinanceManager>(false);

        float balance = finance.playerBalance;
        StandInPlayer.Type("ahire BeltLoader");
        var loader = depots[0].attachedVehicles.Cast<AirfieldStaff>().Single();
        Assert.Equal(balance - 4000, finance.playerBalance);
        StandInLoop.Run(30);

        Assert.True(Run(new RelocateAirfieldStaffCommand(loader.entityId, depots[1].id)));
        StandInLoop.Run(2);
        Assert.Empty(depots[0].attachedVehicles);
        Assert.Same(loader, depots[1].attachedVehicles.Single());

        StandInPlayer.Type($"uv {loader.entityId} ULDLoader");
        StandInLoop.Run(2);
        // A vehicle's upgrade swaps its model, keeping its entity.
        var uld = Assert.IsType<AirfieldUldLoader>(staff.Get(loader.entityId));
        Assert.Same(uld, depots[1].attachedVehicles.Single());

        Assert.True(Run(new FireAirfieldStaffCommand(uld.entityId)));
        StandInLoop.Run(2);
        Assert.False(staff.TryGet(uld.entityId, out _));
        Assert.Empty(depots[1].attachedVehicles);
        Assert.Empty(game.errors);
    }
}
