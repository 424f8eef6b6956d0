using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using static TestGame;

/// <summary>Supplies (L8): storages, supplies contracts and their supplier trucks on the external road.</summary>
public class SuppliesTests
{
    /// <summary>The entry road's end, and a staff road's end 40 m off it square to the entry road.</summary>
    private static readonly Vector3 s_entry = new Vector3(-951.28253f, 0, 313.9387f);
    private static readonly Vector3 s_along = (s_entry - new Vector3(-982.90735f, 0, 284.96982f)).normalized;
    private static readonly Vector3 s_roadEnd = s_entry + Quaternion.Euler(0, -90, 0) * s_along * 40;

    /// <summary>A staff road on from the entry road, and a storage whose front (5 m before its centre's 15) meets its end.</summary>
    private static void JoinedStorage()
    {
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", s_roadEnd, s_entry));
        Assert.NotEqual(0ul, Place("FuelStorage", s_roadEnd + new Vector3(0, 0, 15)));
        StandInLoop.Run(2);
    }

    [Fact]
    public void ContractIsRefusedUntilAStorageIsJoinedToTheExternalRoad()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        var sign = new SuppliesManagement.SignContractCommand("FuelInstant", 500, System.TimeSpan.FromHours(12), RegularJobs.TransferFuel);
        Assert.False(Commands.CheckCommand(sign, out var blocker));
        Assert.Equal("couldn't find a facility", blocker.description);

        // A storage stocks its resource from the start, but no road joins it to the external road.
        Assert.NotEqual(0ul, Place("FuelStorage", new Vector3(-900, 0, 300)));
        StandInLoop.Run(2);
        Assert.Equal(5000, DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferFuel).sharedAmount);
        Assert.False(Commands.CheckCommand(sign, out blocker));
        Assert.Equal("couldn't find a facility", blocker.description);

        // A storage joined to the entry road by a staff road.
        JoinedStorage();
        Assert.True(Commands.CheckCommand(sign, out blocker), blocker.description);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AStoragesDeletionPromptLeavesItsStockWhereItIs()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("FuelStorage", new Vector3(-900, 0, 300)));
        Assert.NotEqual(0ul, Place("FuelStorage", new Vector3(-900, 0, 350)));
        StandInLoop.Run(2);
        var storage = DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferFuel);
        // The prompt's text is asked before the player confirms or cancels the deletion: it moves no stock.
        var first = Object.FindObjectsOfType<VirtualResourceStorage>()[0];
        first.GetPromptMessage();
        Assert.Equal(5000, first.GetAmount());
        Assert.Equal(10000, storage.sharedAmount);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void InstantDeliveryIsPaidAndItsTruckFillsTheStorage()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedStorage();
        var finance = DependencyResolver.Get<FinanceManager>(false);
        var contracts = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>(false);
        var storage = DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferFuel);
        Commands.CheckAndExecute(new DrateLix.Time.TimeManager.SetSpeedCommand(DrateLix.Time.SpeedType.Fast));
        float balance = finance.playerBalance;

        Commands.CheckAndExecute(new SuppliesManagement.SignContractCommand("FuelInstant", 500, System.TimeSpan.FromHours(12), RegularJobs.TransferFuel));
        var delivery = Assert.Single(contracts.GetData(RegularJobs.TransferFuel).activeDeliveries);
        Assert.Equal(balance - delivery.price, finance.playerBalance, 1);
        Assert.Single(contracts.supplyStaffManager.objects);
        // The supplier's truck comes in from the world's edge by the external, entry and staff roads, unloads its 500 into
        // the storage, and leaves.
        Assert.True(StandInPlayer.RunUntil(() => storage.sharedAmount == 5000 + 500, 3000));
        Assert.Empty(contracts.GetData(RegularJobs.TransferFuel).activeDeliveries);
        Assert.True(StandInPlayer.RunUntil(() => contracts.supplyStaffManager.objects.Count == 0, 3000));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void PendingDeliveryIsSavedAndItsTruckArrivesAtTheContractTimeAndIsPaid()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedStorage();
        var finance = DependencyResolver.Get<FinanceManager>(false);
        var contracts = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>(false);
        var storage = DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferFuel);
        var delivered = DrateLix.Time.TimeManager.Now.Date.AddHours(12);

        Commands.CheckAndExecute(new SuppliesManagement.SignContractCommand("FuelFlexible", 1000, delivered.TimeOfDay, RegularJobs.TransferFuel));
        var delivery = Assert.Single(contracts.GetData(RegularJobs.TransferFuel).activeDeliveries);
        Assert.Equal(delivered, delivery.deliveryBaseTime);
        Assert.Empty(contracts.supplyStaffManager.objects);
        // The console shows the delivery and its trip.
        StandInPlayer.Type("sdstat TransferFuel");
        StandInPlayer.Type("sdactive");
        StandInPlayer.Type("sd_trip TransferFuel 0");
        Assert.Contains(game.log, l => l.Contains("current deliveries info for") && l.Contains("1 deliveries"));
        Assert.Contains(game.log, l => l.Contains("FuelFlexible") && l.Contains("1000"));
        Assert.DoesNotContain(game.log, l => l.Contains("This delivery required trip resolve") || l.Contains("index not found"));
        Assert.InRange(delivery.timeToFacility, 1, 30);

        // The pending delivery is saved and loaded with the game.
        StandInPlayer.Type("save pending");
        StandInPlayer.Type("load pending");
        StandInLoop.Run(5);
        finance = DependencyResolver.Get<FinanceManager>(false);
        contracts = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>(false);
        storage = DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferFuel);
        delivery = Assert.Single(contracts.GetData(RegularJobs.TransferFuel).activeDeliveries);
        float Paid() => finance.dailyExpences.TryGetValue(FinanceManager.ExpenceCategory.ResourceSupply, out var paid) ? paid : 0;

        // The truck sets off when its trip lets it arrive at the contract's time, and is paid for when it unloads.
        StandInPlayer.Type("wait 0.04:30 40");
        Assert.True(StandInPlayer.RunUntil(() => contracts.supplyStaffManager.objects.Count == 1, 6000));
        Assert.Equal(delivery.startTime, DrateLix.Time.TimeManager.Now, System.TimeSpan.FromMinutes(1));
        Assert.Equal(0, Paid());
        Assert.True(StandInPlayer.RunUntil(() => storage.sharedAmount > 5000, 3000));
        Assert.Equal(delivered, DrateLix.Time.TimeManager.Now, System.TimeSpan.FromMinutes(3));
        Assert.True(StandInPlayer.RunUntil(() => storage.sharedAmount == 5000 + 1000, 3000));
        Assert.Equal(delivery.price, Paid(), 1);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ADeliveryMovedPastAnotherIsNoLongerTheNextDelivery()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedStorage();
        var contracts = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>(false).GetData(RegularJobs.TransferFuel);
        var storage = DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferFuel);
        Commands.CheckAndExecute(new SuppliesManagement.SignContractCommand("FuelFlexible", 1000, System.TimeSpan.FromHours(12), RegularJobs.TransferFuel));
        ulong first = Assert.Single(contracts.contracts).Key;
        Commands.CheckAndExecute(new SuppliesManagement.SignContractCommand("FuelFlexible", 1000, System.TimeSpan.FromHours(14), RegularJobs.TransferFuel));
        Assert.Equal(2, contracts.activeDeliveries.Count);

        // The 12:00 delivery moved to 16:00: the 14:00 one comes first.
        Commands.CheckAndExecute(new SuppliesManagement.ChangeContractCommand(first, System.TimeSpan.FromHours(16), RegularJobs.TransferFuel));
        Assert.True(storage.GetNextDeliveryTime(out var next));
        Assert.Equal(System.TimeSpan.FromHours(14), next.TimeOfDay);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ContractSignedChangedAndCancelledInAPlayedScenarioIsRecordedInTheSession()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedStorage();
        var contracts = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>(false).GetData(RegularJobs.TransferFuel);
        StandInPlayer.Type("srec supply");
        Commands.CheckAndExecute(new SuppliesManagement.SignContractCommand("FuelFlexible", 1000, System.TimeSpan.FromHours(12), RegularJobs.TransferFuel));
        ulong id = Assert.Single(contracts.contracts).Key;
        Commands.CheckAndExecute(new SuppliesManagement.ChangeContractCommand(id, System.TimeSpan.FromHours(14), RegularJobs.TransferFuel));
        Commands.CheckAndExecute(new SuppliesManagement.CancelContractCommand(id, RegularJobs.TransferFuel));
        StandInPlayer.Type("sfinish supply");

        // Played again, the commands sign, change and cancel a contract of their own, and are copied into the game's
        // session recording, which ssave writes out.
        StandInPlayer.Type("splay supply");
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 300));
        Assert.Empty(contracts.contracts);
        Assert.Empty(contracts.activeDeliveries);
        StandInPlayer.Type("ssave copy");
        var copy = System.IO.File.ReadAllText(SaveDataSystem.GetScenariosFolderPath() + "copy.json");
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(copy, "CancelContractCommand").Count);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void MailContractTruckFillsAMailStorageOnABranchOfTheStaffRoad()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        JoinedStorage();
        // A staff road square off the first one 30 m from the entry road, and a mail storage placed after it, turned
        // to face the road's end: its connection point lands a rounding's width beyond that end.
        Assert.True(Run(new BuildRoadCommand("StaffRoad", new Vector3(-949.4247f, 0, 356.3244f), new Vector3(-971.5465f, 0, 336.0605f))));
        Assert.NotEqual(0ul, Place("MailStorage", new Vector3(-938.3638f, 0, 366.4564f), 47.51f));
        StandInLoop.Run(2);
        var storage = DependencyResolver.Get<ResourceStorageManager>(false).GetStorageData(RegularJobs.TransferMail);
        Assert.True(Run(new SuppliesManagement.SignContractCommand("MailFlexible", 500, System.TimeSpan.FromHours(12), RegularJobs.TransferMail)));
        StandInPlayer.Type("wait 0.04:30 40");
        Assert.True(StandInPlayer.RunUntil(() => storage.sharedAmount == 500, 6000));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void MailStockEstimateTakesOffAScheduledFlightsMailDemand()
    {
        using var game = new TestGame();
        game.StartGame();
        ulong stand = LinkedGate(TerminalWithAGate);
        Assert.True(Run(new SignContractCommand("AP_Daily", null)));
        Assert.True(Run(new ScheduleContractCommand("AP101", stand, 600)));
        // AP101's template asks 10 to 50 of mail (and 100 to 200 of fuel).
        var estimate = DependencyResolver.Get<SuppliesManagement.ResourceMonitor>(false).GetData(RegularJobs.TransferMail).GetEstimate();
        Assert.Equal(-30, System.Linq.Enumerable.Min(estimate, e => e.Item2));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void CityTrafficDrivesTheExternalRoad()
    {
        using var game = new TestGame();
        game.StartGame();
        Commands.CheckAndExecute(new DrateLix.Time.TimeManager.SetSpeedCommand(DrateLix.Time.SpeedType.Fast));
        var externalLanes = new[] { new TrafficSystem.Lane.LaneId(2304uL), new TrafficSystem.Lane.LaneId(2305uL) };

        // A city car or truck comes onto the external road, drives along it, and is gone at its trip's end.
        VehicleAgentProxy vehicle = null;
        Assert.True(StandInPlayer.RunUntil(() => (vehicle = System.Linq.Enumerable.FirstOrDefault(Object.FindObjectsOfType<VehicleAgentProxy>(), v => v.trafficAgent.agentName.StartsWith("car:") || v.trafficAgent.agentName.StartsWith("truck:"))) != null, 3000));
        Assert.Contains(vehicle.trafficAgent.currentMovementLane.GetLaneId(), externalLanes);
        var from = vehicle.trafficAgent.worldPosition;
        StandInLoop.Run(100);
        Assert.True(Vector3.Distance(from, vehicle.trafficAgent.worldPosition) > 10);
        Assert.True(StandInPlayer.RunUntil(() => !vehicle, 6000));
        Assert.Empty(game.errors);
    }
}
