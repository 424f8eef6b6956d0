using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using Sign = ContractsManager.SignableState;

/// <summary>A contract flight's way to its stand (D3, L4): stand, runway and gate placed, staff hired, AP_Daily signed and scheduled, its flight dispatched.</summary>
public class FlightTests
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
    public void ScheduledContractFlightIsDispatchedAnHourBeforeItLands()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        var contracts = DependencyResolver.Get<ContractsManager>(false);
        ulong stand = Place("SmallStand", new Vector3(-500, 0, 0));
        Assert.NotEqual(0ul, stand);
        Assert.NotEqual(0ul, Place("Runway", new Vector3(-500, 0, 400)));
        var room = new DrateLix.Builders.Terminals.Room.RoomEntity { corners = new List<SerializableVector2> { new Vector2(-600, -100), new Vector2(-560, -100), new Vector2(-560, -60), new Vector2(-600, -60) } };
        Commands.CheckAndExecute(new DrateLix.Terminal.Commands.BuildCommand("Terminal", room));
        // A gate stands only in a terminal.
        Assert.Equal(0ul, Place("Gate", new Vector3(-580, 0, 80)));
        Assert.NotEqual(0ul, Place("Gate", new Vector3(-580, 0, -80)));
        StandInLoop.Run(2);
        // A new stand takes on-demand flights: a daily contract still has no stand.
        Assert.Equal(Sign.proposed | Sign.NoRamp | Sign.NotAllServices, contracts.GetAdditionalInfo("AP_Daily").signableState);
        Commands.CheckAndExecute(new ChangeRampModeCommand(stand, AirlinerParking.ScheduleMode.Scheduled));
        StandInLoop.Run(2);
        Assert.Equal(Sign.proposed | Sign.NotAllServices, contracts.GetAdditionalInfo("AP_Daily").signableState);
        Assert.False(Commands.CheckCommand(new SignContractCommand("AP_Daily", null), out _));

        // The biplane's passengers go by bus from the gate, its luggage by tug from the stand.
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
}
