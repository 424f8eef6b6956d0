/*
 * Drives a started game the way a player would and checks the managers' state afterwards. Input
 * arrives in three ways: console lines typed through StandInPlayer, command objects checked or run
 * through the CommandManager, and UI button clicks, with private buttons reached by reflection.
 * Each test owns a TestGame in a using block, calls Start before resolving any other manager, and
 * ends by asserting that the game logged no errors.
 */
using System;
using System.Linq;
using System.Reflection;
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class GameCommandTests
{
    /// <summary>
    /// Starts the game first and only then resolves the CommandManager, so the lookup returns the
    /// instance of the game that was just started.
    /// </summary>
    private static CommandManager Start(TestGame game)
    {
        game.StartGame();
        return DependencyResolver.Get<CommandManager>(false);
    }

    /// <summary>
    /// Expression-bodied, so each read resolves the FinanceManager again and sees the current
    /// game's balance rather than one cached earlier.
    /// </summary>
    private static FinanceManager finance => DependencyResolver.Get<FinanceManager>(false);

    [Fact]
    public void TerminalStaffIsHiredIntoAnOfficeAsFarAsMoneyGoesAndFired()
    {
        using var game = new TestGame();
        var commands = Start(game);
        var staff = DependencyResolver.Get<TerminalStaffManager>(false);
        var stats = DependencyResolver.Get<StatisticsManager>(false);
        // No office has been placed yet, so this hire leaves the staff count at 0 and the balance
        // at the configured start money.
        StandInPlayer.Type("thire CheckInOfficer");
        Assert.Equal(0, stats.StaffCount("CheckInOfficer"));
        Assert.Equal(new GameSetup().startMoney, finance.playerBalance);

        // The office's staff room, as the Office building sets up its habitats when placed.
        var office = new GameObject("Office").AddComponent<VirtualHabitat>();
        // The habitat is created first and given the Office settings before it is registered with
        // the ParkingsManager, which then treats it as room for staff.
        office.Create();
        office.settings = DependencyResolver.Get<FacilitiesManager>(false).GetParkingSettings("Office", 0);
        DependencyResolver.Get<ParkingsManager>(false).Register(office);

        float cost = staff.GetCost("CheckInOfficer");
        // The int cast truncates. For example, a cost of 100 sets the money to 250, so of the five
        // officers asked for below only two are affordable and 50 is left, which is the cost * 0.5
        // checked to one decimal.
        StandInPlayer.Type("set_money " + (int)(cost * 2.5f));
        commands.CheckAndExecute(new HireTerminalStaffCommand("CheckInOfficer", 5));
        Assert.Equal(2, stats.StaffCount("CheckInOfficer"));
        // Both hired officers take a place in the registered office.
        Assert.Equal(2, office.spaceOccupied);
        Assert.Equal(cost * 0.5f, finance.playerBalance, 1);

        StandInPlayer.Type("tfire CheckInOfficer");
        Assert.Equal(1, stats.StaffCount("CheckInOfficer"));
        // After the fire, the staff manager's own count agrees with the statistics.
        Assert.Equal(1, staff.GetStaffCountBySettingsId("CheckInOfficer"));
        DependencyResolver.Get<UIController>(false).ToggleHRWindow();
        // Two loop frames let the HR window build its rows before FindObjectsOfType searches for
        // them.
        StandInLoop.Run(2);
        var row = UnityEngine.Object.FindObjectsOfType<UnitWindowItem>().First(i => i.itemInfo.settings.name == "CheckInOfficer");
        // With less money than one officer costs, the hire is refused.
        StandInPlayer.Type("set_money " + (int)(cost / 2));
        Assert.False(commands.CheckCommand(new HireTerminalStaffCommand("CheckInOfficer"), out _));
        // Exactly one officer's cost, so the row's hire button below can succeed once.
        StandInPlayer.Type("set_money " + (int)cost);
        // The row's hire button hires one officer, its fire button fires one.
        row.transform.Find("Hire").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal(2, stats.StaffCount("CheckInOfficer"));
        ((UnityEngine.UI.Button)typeof(UnitWindowItem).GetField("m_fireButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row)).onClick.Invoke();
        Assert.Equal(1, stats.StaffCount("CheckInOfficer"));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void LoanFromTheLoansWindowIsSignedAndRepaidWithItsInterest()
    {
        using var game = new TestGame();
        Start(game);
        var ui = DependencyResolver.Get<UIController>(false);
        // The loans window button is private on UIController, so it is read by reflection and
        // clicked.
        var button = (UnityEngine.UI.Button)typeof(UIController).GetField("m_loansManagementWindowButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ui);
        button.onClick.Invoke();
        StandInLoop.Run(2);
        var window = ui.windowManager.GetSpecialWindowWithName("LoansWindow").GetComponent<LoansWindow>();
        // Clicks the button on the named child of a control, the way the panels' Accept, Close and
        // Repay buttons are pressed below.
        void Press(Component control, string name) => control.transform.Find(name).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

        // The new loan button shows the panel; its accept takes the loan it prices (the sliders at their middle).
        var loans = DependencyResolver.Get<LoansManager>(false);
        float start = finance.playerBalance;
        var newLoan = window.GetComponentInChildren<NewLoanWindow>(true);
        Assert.False(newLoan.gameObject.activeSelf);
        ((UnityEngine.UI.Button)typeof(LoansWindow).GetField("m_newLoanButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).onClick.Invoke();
        Assert.True(newLoan.gameObject.activeSelf);
        Press(newLoan, "Accept");
        Assert.Equal(1, loans.GetLoansCount());
        var loan = loans.Get(0);
        // With both sliders at their middle, the loan is halfway between the limits. For example,
        // limits of 1000 and 5000 give 3000.
        Assert.Equal(Mathf.Lerp(loans.GetLoanMinValue(), loans.GetLoanMaxValue(), 0.5f), loan.initialLoanSize, 1);
        Assert.InRange(loan.interest, 0f, 1f);
        // Taking the loan adds its whole size to the balance.
        Assert.Equal(start + loan.initialLoanSize, finance.playerBalance, 1);
        Press(newLoan, "Close");
        StandInLoop.Run(2);

        // The loan's row's repay button shows the repay panel for it; its accept repays the loan.
        var row = window.GetComponentsInChildren<LoanItemView>().First(r => r.loan == loan);
        Press(row, "Repay");
        var repay = window.GetComponentInChildren<ReturnLoanWindow>();
        Assert.Same(loan, repay.loan);
        Press(repay, "Accept");
        Assert.Equal(0, loans.GetLoansCount());
        // Repaid at once, the loan still costs its interest over the whole period.
        Assert.Equal(start - loan.initialLoanSize * loan.interest, finance.playerBalance, 1);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void EraChangeShowsTheEraWindowAndFinishedResearchUnlocksItsFeature()
    {
        using var game = new TestGame();
        Start(game);
        var windows = DependencyResolver.Get<UIController>(false).windowManager;
        // The new game shows its first era; the player closes it.
        windows.GetSpecialWindowWithName("EraWindow").GetComponent<EraWindow>().CloseWindow();
        // The closed window is gone only after two frames, so the lookup returns null.
        StandInLoop.Run(2);
        Assert.Null(windows.GetSpecialWindowWithName("EraWindow"));
        // Setting era 1 by console both changes the era manager's current era and opens the era
        // window again.
        StandInPlayer.Type("set_era 1");
        Assert.Equal(1, DependencyResolver.Get<Era.Manager>(false).currentEra);
        Assert.NotNull(windows.GetSpecialWindowWithName("EraWindow"));

        var locks = DependencyResolver.Get<LockManager>(false);
        Assert.False(locks.IsItemAvailable("Buildings", "LargeStand"));
        // Finishing the research by console marks it Done and unlocks both the research entry and
        // the LargeStand building.
        StandInPlayer.Type("rfinish LargeStands");
        Assert.Equal(Research.State.Done, DependencyResolver.Get<Research.Manager>(false).GetResearch("LargeStands").state);
        Assert.True(locks.IsItemAvailable("Research", "LargeStands"));
        Assert.True(locks.IsItemAvailable("Buildings", "LargeStand"));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void FinishedResearchUnlocksTheGatesBoostWhichIsChargedWhileItIsOn()
    {
        using var game = new TestGame();
        var commands = Start(game);
        StandInPlayer.Type("set_money 1000000");
        TestGame.TerminalWithAGate();
        StandInLoop.Run(2);
        var gate = UnityEngine.Object.FindObjectsOfType<DrateLix.Game.Buildings.CheckPointGate>().Single().facility;
        // A bus is hired into the gate's parking before the boost is tried.
        Assert.True(TestGame.Run(new HireAirfieldStaffCommand("AirfieldBus", gate.parking.id, true)));
        // Before any research the check fails, and the blocker explains why.
        Assert.False(commands.CheckCommand(new BoostFacilityCommand(gate, true), out var blocker));
        Assert.Equal("no boost is available at the moment", blocker.description);

        StandInPlayer.Type("rfinish FastBoarding");
        // Finishing FastBoarding gives the gate its GateBoost.
        Assert.Equal("GateBoost", gate.currentBoost?.id);
        // Reads the day's Boosts expense, or 0 when nothing has been booked under that category
        // yet.
        float Boosts() => finance.dailyExpences.TryGetValue(FinanceManager.ExpenceCategory.Boosts, out var paid) ? paid : 0;
        void Wait()
        {
            // Waits for 70 minutes of game time. RunUntil gets 6000 as its limit, and the assert
            // fails the test if that time is never reached.
            var end = TimeManager.Now.AddMinutes(70);
            StandInPlayer.Type("wait 0.01:10 40");
            Assert.True(StandInPlayer.RunUntil(() => TimeManager.Now >= end, 6000));
        }
        float balance = finance.playerBalance;
        Assert.True(TestGame.Run(new BoostFacilityCommand(gate, true)));
        // Switching the boost on costs 500 at once.
        Assert.Equal(500, balance - finance.playerBalance);
        var vehicle = ((DrateLix.Game.Buildings.VirtualParking)gate.parking).attachedVehicles.OfType<ILoadingVehicle>().First();
        Assert.Equal(0.3f, vehicle.currentSettings.giveDelayBoost);

        // Its hourly price (50) is withdrawn while it is on, and no more once it is off.
        Wait();
        // 550 is the 500 switch-on price plus one hourly charge of 50 within the 70 minutes
        // waited.
        Assert.Equal(550, Boosts());
        Assert.True(TestGame.Run(new BoostFacilityCommand(gate, false)));
        Assert.Equal(0f, vehicle.currentSettings.giveDelayBoost);
        Wait();
        // The total after one wait with the boost off is taken as the baseline, and a further wait
        // must leave it unchanged.
        float paidOff = Boosts();
        Wait();
        Assert.Equal(paidOff, Boosts());
        Assert.Empty(game.errors);
    }

    [Fact]
    public void UpgradedVehicleRunsOnTheNewSettings()
    {
        using var game = new TestGame();
        Start(game);
        StandInPlayer.Type("set_money 1000000");
        TestGame.TerminalWithAGate();
        StandInLoop.Run(2);
        var parking = (DrateLix.Game.Buildings.VirtualParking)UnityEngine.Object.FindObjectsOfType<DrateLix.Game.Buildings.CheckPointGate>().Single().facility.parking;
        Assert.True(TestGame.Run(new HireAirfieldStaffCommand("AirfieldBus", parking.id, true)));
        // The uv console command takes the vehicle's entity id and the id of the settings to
        // upgrade it to.
        StandInPlayer.Type("uv " + parking.attachedVehiclesList.Single().entity.id + " CityBus");
        // The parking still holds a single vehicle, and both its settings id and its prefab are
        // now CityBus.
        var bus = Assert.Single(parking.attachedVehiclesList);
        Assert.Equal("CityBus", bus.settingsId);
        Assert.Equal("CityBus", bus.entity.prefabName);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void GameSpeedCommandsSetHowFastTimeRuns()
    {
        using var game = new TestGame();
        var commands = Start(game);
        // Measures how much game time passes during 300 loop frames.
        TimeSpan Run()
        {
            var before = TimeManager.Now;
            StandInLoop.Run(300);
            return TimeManager.Now - before;
        }

        // No game time passes before any speed is set.
        Assert.Equal(TimeSpan.Zero, Run());
        commands.CheckAndExecute(new TimeManager.SetSpeedCommand(SpeedType.Normal));
        var normal = Run();
        Assert.True(normal > TimeSpan.Zero);
        commands.CheckAndExecute(new TimeManager.SetSpeedCommand(SpeedType.Fast));
        // Fast speed runs game time twice as fast as Normal, compared in whole seconds.
        Assert.Equal(normal.TotalSeconds * 2, Run().TotalSeconds, 0);
        commands.CheckAndExecute(new TimeManager.SetSpeedCommand(SpeedType.Pause));
        Assert.Equal(TimeSpan.Zero, Run());
        Assert.Empty(game.errors);
    }
}
