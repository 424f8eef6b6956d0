/*
 * Tests the HUD and the windows it opens, each on a fresh TestGame. Each test presses UI buttons
 * by invoking their onClick, reaching private button and text fields through the reflective Field
 * helper. It then runs a couple of frames with StandInLoop.Run so windows can be created and laid
 * out before it looks them up through the window manager or FindObjectOfType. Tests end by
 * asserting that the game logged no errors. OpenContract and Press chain these steps and expect
 * the contracts window to be open first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HudWindowTests
{
    [Fact]
    public void HudButtonsOpenTheirWindows()
    {
        // The using declaration disposes the game when the test method returns, so each test
        // starts from its own game.
        using var game = new TestGame();
        game.StartGame();
        var ui = DependencyResolver.Get<UIController>(false);
        // The daily report's button opens once the first day has passed.
        StandInPlayer.Type("wait 1.00:00 30");
        // RunUntil returns false if the first day has not passed within the given budget; until
        // then the daily report button would not be interactable.
        Assert.True(StandInPlayer.RunUntil(() => TimeManager.DaysSinceBeginning() > 0, 20000));
        // Each pair is a HUD button field name and the special window name it must open; every
        // button is checked for interactability before it is pressed.
        foreach (var (button, window) in new[] { ("m_contractsWindowButton", "ContractsWindow"), ("m_scheduleWindowButton", "ScheduleWindow"), ("m_dailyReportWindowButton", "DailyReportWindow"),
            ("m_loansManagementWindowButton", "LoansWindow"), ("m_staffWindowButton", "HRWindow"), ("m_vehiclesWindowButton", "VehiclesWindow"), ("m_researchWindowButton", "ResearchWindow"),
            ("m_fuelManagementWindowButton", "FuelManagementWindow"), ("m_cargoManagementWindowButton", "CargoManagementWindow") })
        {
            Assert.True(Field<Button>(ui, button).interactable);
            Press(ui, button);
            Assert.NotNull(ui.windowManager.GetSpecialWindowWithName(window));
        }
        // No window holds an airline window of its own, which would hear of airline changes.
        Assert.Empty(Object.FindObjectsOfType<AirlineWindow>());
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ContractsWindowOpenedWithASignedAirlineShowsTheSignedAirlinesAndANewAirlinesDetailsOpenItsWindow()
    {
        using var game = new TestGame();
        game.StartGame();
        // Unlocking AeroPost's first tier gives the player a signed airline, so the list is
        // expected to open on the signed airlines scroll rather than the new airlines one.
        Assert.True(TestGame.Run(new AirlinesManager.UnlockTierCommand("AeroPost", 1)));
        Press(DependencyResolver.Get<UIController>(false), "m_contractsWindowButton");
        var list = Object.FindObjectOfType<UI.AirlinesList>();
        Assert.True(Field<ScrollRect>(list, "m_airlineScroll").gameObject.activeSelf);
        Assert.False(Field<ScrollRect>(list, "m_newAirlineScroll").gameObject.activeSelf);
        // A new airline's details button opens the airline window on it.
        Field<Button>(list, "m_showNewAirlines").onClick.Invoke();
        // The two frames let the list switch to the new airlines scroll and fill its rows before
        // they are searched.
        StandInLoop.Run(2);
        // Only rows active in the hierarchy count, so rows of the hidden signed airlines scroll
        // are skipped.
        var row = Object.FindObjectsOfType<UI.AirlineInfoView>().First(v => v.gameObject.activeInHierarchy && Field<TMPro.TMP_Text>(v, "m_name").text == "Skyways");
        Field<Button>(row, "m_detailsButton").onClick.Invoke();
        Assert.Equal("Skyways", Field<TMPro.TMP_Text>(Field<UI.AirlineInfoView>(Object.FindObjectOfType<AirlineWindow>(), "m_airlineView"), "m_name").text);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void CategoryButtonsShowTheirCategoryInTheBuildingPanelAndTheBulldozerButtonSelectsTheBulldozer()
    {
        using var game = new TestGame();
        game.StartGame();
        var ui = DependencyResolver.Get<UIController>(false);
        // The top panel settings map each item name to its category, which is how every shown
        // button is checked against the pressed category.
        var items = DrateLix.SettingsProvider.Get<List<UIController.TopPanelItemSettings>>(DrateLix.SettingsProvider.TopPanel);
        foreach (var (button, category) in new[] { ("m_buildingToolsButton", "BuildingTools"), ("m_facilitiesButton", "Facilities"), ("m_otherBuildingsButton", "AirfieldBuildings"), ("m_checkPointsButton", "CheckPoints"),
            ("m_terminalServicesButton", "TerminalServices"), ("m_runwaysAndRampsButton", "RunwaysAndRamps"), ("m_roadToolsButton", "RoadTools"), ("m_terminalDoorsButton", "TerminalDoors") })
        {
            Field<Button>(ui, button).onClick.Invoke();
            // The panel lists the category's items (rows left over are parked far away), and the button stays pushed while it is open.
            var shown = Object.FindObjectsOfType<TopPanelButton>().Where(b => ((RectTransform)b.transform).anchoredPosition != new Vector2(2000, 2000)).Select(b => b.itemInfo.itemName).ToList();
            Assert.NotEmpty(shown);
            // Single throws if a shown item's name appears zero times or more than once in the
            // settings.
            Assert.All(shown, name => Assert.Equal(category, items.Single(i => i.name == name).category));
            Assert.True(ui.isBuildMode);
            Assert.True(Field<Button>(ui, button).GetComponent<PushButton>().pushed);
        }
        var bulldozer = Field<Button>(ui, "m_buldoserButton");
        bulldozer.onClick.Invoke();
        Assert.True(bulldozer.GetComponent<PushButton>().pushed);
        // Assert.Same checks that the input's active tool is the very BulldozerTool instance, not
        // just one of that type.
        Assert.Same(Tool.GetTool<BulldozerTool>(), DependencyResolver.Get<InputsManager>(false).gameInput.activeBuildingTool);
        // The open category's button closes the panel.
        Field<Button>(ui, "m_terminalDoorsButton").onClick.Invoke();
        Assert.False(ui.isBuildMode);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ContractSignedInTheNegotiationWindowIsShownInTheSchedule()
    {
        using var game = new TestGame();
        game.StartGame();
        // The stand of the gate linked to a fresh terminal is where AP101 is scheduled and where
        // the new contract must find room.
        ulong stand = TestGame.LinkedGate(TestGame.TerminalWithAGate);
        Assert.True(TestGame.Run(new SignContractCommand("AP_Daily", null)));
        // 600 is minutes after midnight, 10:00; the drag below is expected to bring it to 540,
        // 9:00.
        Assert.True(TestGame.Run(new ScheduleContractCommand("AP101", stand, 600)));
        var ui = DependencyResolver.Get<UIController>(false);
        var finance = DependencyResolver.Get<FinanceManager>(false);

        Press(ui, "m_contractsWindowButton");
        var window = OpenContract("AP301");
        Assert.Equal(new[] { "AP301", "AP302" }, Field<RectTransform>(window, "m_flightButtonContainer").GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
        Assert.Equal("Harbor Town (HBT)", Field<TMPro.TMP_Text>(window, "m_destination").text);
        // The stand has no fuel or catering: the optional services are switched off.
        foreach (var service in window.GetComponentsInChildren<UI.ServiceToggle>().Where(s => !s.isLocked))
        {
            // Only unlocked services are switched off; locked ones keep their state.
            Field<Toggle>(service, "m_serviceToggle").isOn = false;
        }
        var sign = Field<Button>(window, "m_signButton");
        Assert.True(sign.interactable);
        float money = finance.playerBalance;
        sign.onClick.Invoke();
        StandInLoop.Run(2);
        // Signing pays the player 800 once the two frames have run.
        Assert.Equal(money + 800, finance.playerBalance);
        // The contract is looked up by its own id, AP_Tier1, not by a flight id.
        Assert.Equal(Contract.State.signed, DependencyResolver.Get<ContractsManager>(false).FindContractById("AP_Tier1").state);

        Press(ui, "m_scheduleWindowButton");
        var schedule = Object.FindObjectOfType<UI.ScheduleWindow>();
        Assert.Equal(new[] { "AP101" }, Field<UI.DraggableTable>(schedule, "m_timeSlotsTable").GetComponentsInChildren<UI.TimeSlot>().Select(s => s.flightId));
        // The rack holds the newly signed, still unscheduled flights; they are sorted because the
        // rack's order is not asserted.
        Assert.Equal(new[] { "AP301", "AP302" }, Field<UI.DraggableRack>(schedule, "m_timeSlotsRack").GetComponentsInChildren<UI.TimeSlot>().Select(s => s.flightId).OrderBy(f => f));

        // AP101's bar is dragged from 10:00 to 9:00 on its stand as the EventSystem drags it (the pointer 5 px into
        // the bar's quarter-hour cell), and the window's apply button reschedules it.
        var corners = new Vector3[4];
        var container = Field<RectTransform>(Field<UI.DraggableTable>(schedule, "m_timeSlotsTable"), "m_container");
        container.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so corners[1]
        // is the table's top-left. Cells are 17 units wide, and the point is 5 into the cell and
        // 50 below the top. Cell(40) is 40 quarter hours, 10:00; Cell(36) is 9:00, 68 units to the
        // left.
        Vector2 Cell(int quarter) => new Vector2(corners[1].x + quarter * 17 + 5, corners[1].y - 50);
        // A pointerId of -1 is the left mouse button in Unity's EventSystem; pressPosition is
        // where the drag began and position where it is now.
        var drag = new UnityEngine.EventSystems.PointerEventData(null) { pointerId = -1, pressPosition = Cell(40), position = Cell(36) };
        var bar = container.GetComponentInChildren<DraggableItem>();
        // The three calls follow the order in which the EventSystem sends begin, drag and end.
        bar.OnBeginDrag(drag);
        bar.OnDrag(drag);
        bar.OnEndDrag(drag);
        var apply = Field<Button>(Field<ChangesListView>(schedule, "m_changeListView"), "m_applyButton");
        // The drag only records a pending change; the apply button is expected to be enabled by
        // it, and only its click reschedules the flight.
        Assert.True(apply.interactable);
        apply.onClick.Invoke();
        StandInLoop.Run(2);
        // 540 minutes is 9:00, four quarter hours earlier than scheduled.
        Assert.Equal(540, DependencyResolver.Get<ContractsManager>(false).rampSchedule[stand].Single(f => f.flightId == "AP101").time);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ScheduleTimeScaleFollowsTheTableScrolledSideways()
    {
        using var game = new TestGame();
        game.StartGame();
        Press(DependencyResolver.Get<UIController>(false), "m_scheduleWindowButton");
        var schedule = Object.FindObjectOfType<UI.ScheduleWindow>();
        var scroll = Field<ScrollRect>(schedule, "m_timeSlotsScroll");
        // The table is scrolled to the afternoon: the scroll moves its content and tells its listeners.
        scroll.content.anchoredPosition = new Vector2(-800, 0);
        // Setting normalizedPosition makes the ScrollRect raise onValueChanged; the time scale is
        // then expected to copy the content's x of -800.
        scroll.normalizedPosition = new Vector2(0.5f, 1);
        Assert.Equal(-800, Field<RectTransform>(schedule, "m_timeScale").anchoredPosition.x);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void NegotiationWindowRefusesAContractWithNoStandForItsAirliner()
    {
        using var game = new TestGame();
        game.StartGame();
        Press(DependencyResolver.Get<UIController>(false), "m_contractsWindowButton");
        var window = OpenContract("AP301");
        Assert.False(Field<Button>(window, "m_signButton").interactable);
        // The sign button's disabled tooltip must carry the localized no-compatible-ramps text.
        Assert.Equal(LocalizationManager.GetLocalized("THERE_WERE_NO_COMPATIBLE_RAMPS_AND_OR_RUNWAY_FOUND_STRING"), Field<ButtonTooltipDescription>(window, "m_signDescription").disabledDescription);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ConfirmationAndTutorialWindowsOpen()
    {
        using var game = new TestGame();
        game.StartGame();
        var ui = DependencyResolver.Get<UIController>(false);
        ConfirmationWindow.Result? result = null;
        // A click on the dialog's background cancels; its yes button accepts and closes it.
        ui.ShowConfirmationWindow((r, w) => result = r);
        StandInLoop.Run(2);
        // The Button on the confirmation window's root is its background, whose click gives
        // Cancel.
        Object.FindObjectOfType<ConfirmationWindow>().GetComponent<Button>().onClick.Invoke();
        Assert.Equal(ConfirmationWindow.Result.Cancel, result);
        ui.ShowConfirmationWindow((r, w) => result = r);
        StandInLoop.Run(2);
        Field<Button>(Object.FindObjectOfType<ConfirmationWindow>(), "m_yesButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal(ConfirmationWindow.Result.Accept, result);
        // After Accept the confirmation window must no longer be registered.
        Assert.Null(ui.windowManager.GetSpecialWindowWithName("ConfirmationWindow"));

        // Escape is pressed until a pause menu exists, at most three times; if none appears, the
        // lookup below yields null and the test fails.
        for (int i = 0; i < 3 && Object.FindObjectOfType<PauseMenu>() == null; i++)
        {
            StandInPlayer.Press(KeyCode.Escape);
        }
        Field<Button>(Object.FindObjectOfType<PauseMenu>(), "m_tutorialButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.NotNull(ui.windowManager.GetSpecialWindowWithName("TutorialWindow"));
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    /// <summary>
    /// With the contracts window open, unlocks AeroPost's next tier from its row and its tier window, and opens the
    /// contract of the given flight in the negotiation window by the row's sign button.
    /// </summary>
    private static UI.ContractNegotiationWindow OpenContract(string flight)
    {
        // Single requires exactly one AeroPost row in the open contracts window.
        var airline = Object.FindObjectsOfType<UI.AirlineInfoView>().Single(v => Field<TMPro.TMP_Text>(v, "m_name").text == "AeroPost");
        var nextTier = Field<Button>(airline, "m_nextTierButton");
        Assert.True(nextTier.gameObject.activeSelf);
        nextTier.onClick.Invoke();
        StandInLoop.Run(2);
        // The tier window's sign button confirms the unlock; the frames after it let the airline's
        // contract rows appear.
        Field<Button>(Object.FindObjectOfType<TierConfirmationWindow>(), "m_signButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal(1, DependencyResolver.Get<AirlinesManager>(false).airlines["AeroPost"].currentTierNumber);
        // The flight's row is found by its shown flight id, and its state button opens the
        // negotiation window.
        var row = Object.FindObjectsOfType<UI.ContractFlightView>().Single(v => Field<TMPro.TMP_Text>(v, "m_flightId").text == flight);
        Field<Button>(row, "m_stateButton").onClick.Invoke();
        StandInLoop.Run(2);
        return Object.FindObjectOfType<UI.ContractNegotiationWindow>();
    }

    /// <summary>Presses a HUD button and runs the frames that open its window.</summary>
    private static void Press(UIController ui, string button)
    {
        Field<Button>(ui, button).onClick.Invoke();
        // Two frames are enough for the window to be created before callers look it up.
        StandInLoop.Run(2);
    }

    /// <summary>
    /// Reads an instance field, public or not, by name, searching the object's type and then each
    /// base type, because GetField alone does not return private fields declared on a base class.
    /// It returns default, null for references, when no type declares the name, so a wrong name
    /// surfaces as a NullReferenceException where the value is used. A value of another type throws
    /// InvalidCastException.
    /// </summary>
    private static T Field<T>(object target, string name)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (field != null)
            {
                return (T)field.GetValue(target);
            }
        }
        return default;
    }
}
