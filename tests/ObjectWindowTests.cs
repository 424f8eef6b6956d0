using System;
using System.Linq;
using System.Reflection;
using Classes.Game.UI.InfoPanel;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;
using Object = UnityEngine.Object;

/// <summary>
/// Clicking an object opens its window (ObjectPicker.Finish: WindowManager.OpenObjectWindow, inside a frame): a
/// building's object window with its content layout, a facility building's facility window with its facility layouts,
/// the airliner's window and the land piece's window; from a building's window the player renames, moves, locates,
/// stops and sells it. Hovering a building or a building panel's button shows the info panel.
/// </summary>
public class ObjectWindowTests
{
    [Fact]
    public void AStandAndAGateClickedOpenTheirWindowsWithTheirPanelsAndARenameFromTheStandsSetsItsNumberButNotAnEmptyOne()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        // AP101 on a stand linked to a gate (with its bus) and a baggage ramp; its departing passengers come in at the
        // entrance, check in and go through the security check to the gate.
        ScheduleAtALinkedGate(("Entrance", new Vector3(-1285, 0, 1335), 0), ("CheckInDesk", new Vector3(-1270, 0, 1345), 0), ("SecurityCheck", new Vector3(-1250, 0, 1355), 90));
        for (int i = 0; i < 3; i++)
        {
            Assert.True(Run(new HireTerminalStaffCommand("SecurityOfficer")));
        }
        // Escape first closes the console typed at.
        StandInPlayer.Press(KeyCode.Escape);
        Assert.False(StandInPlayer.console.isShown);
        var stand = Object.FindObjectOfType<AirlinerParking>();

        var window = Click<ObjectWindow>(stand.GetComponent<ObjectEditorLink>());
        Assert.Equal($"Small aircraft stand #{stand.number}", window.windowHeaderCaption.text);
        Assert.True(window.rightPanel.GetComponentInChildren<AirlinerParkingContentLayout>().gameObject.activeSelf);
        // The panel draws the stand's links: the baggage ramp and the gate are highlighted.
        Assert.NotEmpty(Object.FindObjectsOfType<LinkObjectHightlighting>());

        Field<Button>(window, "m_renameButton").onClick.Invoke();
        var dialog = window.GetComponentInChildren<RenameObjectDialogWindow>();
        var input = Field<TMP_InputField>(dialog, "m_inputField");
        var confirm = Field<Button>(dialog, "m_confirmButton");
        input.text = "";
        Assert.False(confirm.interactable);
        input.text = "7";
        Assert.True(confirm.interactable);
        confirm.onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal(7, stand.number);
        Assert.Equal("Small aircraft stand #7", window.windowHeaderCaption.text);
        Assert.Equal("Small aircraft stand #7", stand.entity.name);

        // The panel's unlink-all button unlinks the stand's gate and baggage ramp; its link-all links them again.
        var panel = window.rightPanel.GetComponentInChildren<AirlinerParkingContentLayout>();
        var links = ObjectLinker.GetRelations(stand.GetComponent<ILinkedObject>().id).ToHashSet();
        Assert.Equal(2, links.Count);
        Field<Button>(panel, "m_unlinkAll").onClick.Invoke();
        Assert.Empty(ObjectLinker.GetRelations(stand.GetComponent<ILinkedObject>().id));
        Field<Button>(panel, "m_linkAll").onClick.Invoke();
        Assert.Equal(links, ObjectLinker.GetRelations(stand.GetComponent<ILinkedObject>().id).ToHashSet());

        // Once the departing passengers queue at the gate, its window shows the gate's one facility: its name, the flight
        // boarding through it with its counts, its slot and the vehicles at its parking (its bus).
        var gate = Object.FindObjectOfType<CheckPointGate>();
        Assert.True(StandInPlayer.RunUntil(() => gate.queueLength > 0, 40000));
        var facilityWindow = Click<FacilityWindow>(gate.GetComponent<ObjectEditorLink>());
        var header = Field<ObjectWindowHeader>(facilityWindow, "m_windowHeader");
        Assert.Equal(gate.entity.name, header.windowHeaderCaption.text);
        var layout = facilityWindow.GetComponentsInChildren<NewObjectWindowLayout>().Single();
        Assert.Equal(LocalizationManager.GetLocalized(gate.facility.name), Field<TMP_Text>(layout, "m_headerTitle").text);
        var flight = facilityWindow.GetComponentInChildren<FlightCheckPointInfoPanel>();
        Assert.Equal("AP101", Field<TMP_Text>(flight, "m_flightId").text);
        Assert.Equal(gate.serviced.ToString(), Field<TMP_Text>(flight, "m_serviced").text);
        Assert.Equal(gate.total.ToString(), Field<TMP_Text>(flight, "m_total").text);
        Assert.Equal("1", Field<TMP_Text>(facilityWindow.GetComponentInChildren<SlotInfoPanel>(), "m_index").text);
        Assert.Equal($"1/{gate.facility.parking.capacity}", Field<TMP_Text>(facilityWindow.GetComponentInChildren<FacilityVehicleList>(), "m_parkingSize").text);

        // Its header's pin button pins it; Escape closes it all the same.
        Field<PushButton>(header, "m_pinWindowButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(facilityWindow.GetComponent<WindowManager.IWindow>().isPinned);
        StandInPlayer.Press(KeyCode.Escape);
        Assert.False(facilityWindow.gameObject.activeInHierarchy);
        Assert.False(facilityWindow.GetComponent<WindowManager.IWindow>().isPinned);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void FromADepotsWindowLocateTakesTheCameraToItStopStopsItAndSellRemovesItForItsSellingPrice()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 100000");
        ulong depot = Place("VehicleDepot", new Vector3(-500, 0, 0));
        var editor = DependencyResolver.Get<ConstructionManager>(false).GetObjectEditor(depot);
        var window = Click<ObjectWindow>(editor.gameObject.GetComponent<ObjectEditorLink>());
        Assert.True(window.rightPanel.GetComponentInChildren<GarageInfoPanel>().gameObject.activeSelf);

        // Locate (the window's locate button) takes the camera where going to the depot's position does.
        var camera = SHCamera.active.transform;
        var start = camera.position;
        window.LocateObject();
        StandInLoop.Run(90);
        var located = camera.position;
        Assert.True(Vector3.Distance(start, located) > 100);
        SHCamera.instance.GoTo(editor.gameObject.transform.position);
        StandInLoop.Run(90);
        Assert.True(Vector3.Distance(located, camera.position) < 1);

        // Switched off, the depot stops and can be sold.
        Field<Toggle>(window, "m_statusSwitch").isOn = false;
        Assert.True(editor.IsStopped());
        float balance = DependencyResolver.Get<FinanceManager>(false).playerBalance;
        var sell = Field<Button>(window, "m_deleteButton");
        Assert.True(sell.interactable);
        sell.onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Null(DependencyResolver.Get<ConstructionManager>(false).GetObjectEditor(depot));
        Assert.Equal(balance + 7500, DependencyResolver.Get<FinanceManager>(false).playerBalance);
        Assert.False(window.gameObject.activeInHierarchy);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ASecurityCheckMovedFromItsWindowAndCancelledWithEscapeKeepsItsOpeningInItsWall()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        Run(new BuildModeChanged(true));
        TerminalWithAGate();
        Assert.NotEqual(0ul, Place("SecurityCheck", new Vector3(-1250, 0, 1355), 90));
        StandInLoop.Run(2);
        Run(new BuildModeChanged(false));
        // Escape first closes the console typed at.
        StandInPlayer.Press(KeyCode.Escape);
        var wall = DependencyResolver.Get<DrateLix.Builders.Terminals.TerminalBuilder>(false).terminals.SelectMany(t => t.walls).Cast<DrateLix.Builders.Terminals.Wall>().Single(w => w.holes.Count > 0);
        var opening = wall.holes.Values.Single().Select(p => (Vector3)p).ToList();

        // The opening is lifted while the security check is moved, and put back where it was when the move is cancelled.
        var window = Click<ObjectWindow>(Object.FindObjectOfType<DrateLix.Game.Staff.CheckPointSecurityCheck>().GetComponent<ObjectEditorLink>());
        Field<Button>(window, "m_moveButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Empty(wall.holes);
        StandInPlayer.Press(KeyCode.Escape);
        Assert.Equal(opening, wall.holes.Values.Single().Select(p => (Vector3)p));
        Assert.Empty(game.errors);
    }

    static AirlinerParking StandWithAnAirlinerOfFlightAP101()
    {
        Assert.NotEqual(0ul, Place("SmallStand", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        StandInPlayer.Type($"spawn_airliner_on_ramp {stand.number} Biplane");
        StandInPlayer.Type($"assign_flight {stand.number} {stand.airliner.name} AP101");
        StandInLoop.Run(2);
        return stand;
    }

    [Fact]
    public void TheAirlinerOnAStandClickedShowsItsFlightAndServices()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        var stand = StandWithAnAirlinerOfFlightAP101();

        var window = Click<AirplaneWindow>(stand.airliner);
        Assert.Equal("AP101", Field<TMP_Text>(window, "m_flightName").text);
        // Each of the flight's services has its row.
        var rows = window.GetComponentsInChildren<ServiceViewItem>().Select(row => Field<IAirlinerService>(row, "m_serviceData")).ToHashSet();
        Assert.Subset(rows, stand.airliner.flightDispatcher.visibleServices.ToHashSet());

        // The release button cancels the flight: no service is left to do, and the button hides.
        var release = Field<Button>(window, "m_releaseAirlinerButton");
        Assert.True(release.gameObject.activeSelf);
        release.onClick.Invoke();
        Assert.All(stand.airliner.flightDispatcher.visibleServices, s => Assert.True(s.done || s.cancelled));
        Assert.False(release.gameObject.activeSelf);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void TheStandOfAnAfternoonFlightShowsItsTimesOnTheTwentyFourHourClock()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        StandInPlayer.Type("set_time 15:00");
        var stand = StandWithAnAirlinerOfFlightAP101();

        // AP101 assigned at 15:00 arrives then and leaves at 16:30.
        var window = Click<ObjectWindow>(stand.GetComponent<ObjectEditorLink>());
        var times = Field<FlightInformationView>(window.rightPanel.GetComponentInChildren<AirlinerParkingContentLayout>(), "m_flightInformationView");
        Assert.Equal("15:00", times.eta.text);
        Assert.Equal("16:30", times.etd.text);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ALandPieceClickedShowsItsPriceAndBuyingItThereClosesTheWindow()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 100000");
        var land = Object.FindObjectOfType<LandPiece>();
        string id = land.settingsId;
        var window = Click<ObjectWindow>(land);
        var layout = window.rightPanel.GetComponentInChildren<LandPieceContentLayout>();
        Assert.Contains("$40000", Field<TextMeshProUGUI>(layout, "m_purchaseButtonText").text);
        Assert.True(Field<Button>(layout, "m_purchaseButton").interactable);

        Field<Button>(layout, "m_purchaseButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal(60000, DependencyResolver.Get<FinanceManager>(false).playerBalance);
        // It is the airport's: no longer for sale.
        Assert.DoesNotContain(Object.FindObjectsOfType<LandPiece>(), l => l.settingsId == id);
        Assert.False(window.gameObject.activeInHierarchy);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ALandPieceRenamedFromItsWindowTakesTheNameTyped()
    {
        using var game = new TestGame();
        game.StartGame();
        var window = Click<ObjectWindow>(Object.FindObjectOfType<LandPiece>());
        Field<Button>(window, "m_renameButton").onClick.Invoke();
        var dialog = window.GetComponentInChildren<RenameObjectDialogWindow>();
        Field<TMP_InputField>(dialog, "m_inputField").text = "North field";
        Field<Button>(dialog, "m_confirmButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal("North field", window.windowHeaderCaption.text);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ARampRenamedFromItsWindowHeaderTakesTheNameTypedButNotOneABuildingHas()
    {
        using var game = StartInBuildMode();
        Assert.NotEqual(0ul, Place("BaggageRamp", new Vector3(-1300, 0, 1300)));
        TerminalWithAGate();
        LeaveBuildMode();
        var ramp = Object.FindObjectOfType<AirfieldFacilitiesBuilding>();

        var header = Field<ObjectWindowHeader>(Click<FacilityWindow>(ramp.GetComponent<ObjectEditorLink>()), "m_windowHeader");
        Field<Button>(header, "m_renameButton").onClick.Invoke();
        StandInLoop.Run(1);
        var dialog = header.GetComponentInChildren<RenameObjectDialogWindow>();
        var input = Field<TMP_InputField>(dialog, "m_inputField");
        var confirm = Field<Button>(dialog, "m_confirmButton");
        // The header refuses a name that a building already has (the ramp's own).
        input.text = ramp.entity.name;
        Assert.False(confirm.interactable);
        input.text = "Ramp A";
        Assert.True(confirm.interactable);
        confirm.onClick.Invoke();
        StandInLoop.Run(1);
        Assert.Equal("Ramp A", ramp.entity.name);
        Assert.Equal("Ramp A", header.windowHeaderCaption.text);
        Assert.Null(header.GetComponentInChildren<RenameObjectDialogWindow>());

        // A gate (no airfield building) is renamed from its header too, but not to an empty name.
        StandInPlayer.Press(KeyCode.Escape);
        var gate = Object.FindObjectOfType<CheckPointGate>();
        header = Field<ObjectWindowHeader>(Click<FacilityWindow>(gate.GetComponent<ObjectEditorLink>()), "m_windowHeader");
        Field<Button>(header, "m_renameButton").onClick.Invoke();
        StandInLoop.Run(1);
        dialog = header.GetComponentInChildren<RenameObjectDialogWindow>();
        input = Field<TMP_InputField>(dialog, "m_inputField");
        confirm = Field<Button>(dialog, "m_confirmButton");
        input.text = "";
        Assert.False(confirm.interactable);
        input.text = "Gate A";
        confirm.onClick.Invoke();
        StandInLoop.Run(1);
        Assert.Equal("Gate A", gate.entity.name);
        Assert.Equal("Gate A", header.windowHeaderCaption.text);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void HoveringTheDepotOrABuildingPanelButtonShowsTheInfoPanelWithItsTitleAndStats()
    {
        using var game = StartInBuildMode();
        Assert.NotEqual(0ul, Place("VehicleDepot", new Vector3(-1300, 0, 1300)));
        LeaveBuildMode();
        var ui = DependencyResolver.Get<UIController>(false);
        var panel = Field<ObjectInfoPanel>(ui, "m_objectInfoPanel");
        Assert.True(panel.isHidden);

        // What the picker does for the object under the cursor.
        var depot = Object.FindObjectOfType<AirfieldDepotBuildingFacility>().GetComponent<ObjectEditorLink>();
        InFrame(() => ui.ShowObjectInfoPanel(depot.GetObjectInfoData()));
        AssertShows(panel, "Vehicle depot", 80);
        InFrame(() => ui.HideObjectInfoPanel());

        // The building panel's catering button (in the category that the Build Mode key opens first), pointed at.
        StandInPlayer.Press(KeyCode.B);
        var button = Object.FindObjectsOfType<TopPanelButton>().Single(b => b.itemInfo?.itemName == "CateringFacility");
        Assert.True(panel.isHidden);
        Field<UI.ToolTipDescription>(button, "m_toolTip").OnPointerEnter(null);
        AssertShows(panel, "Catering", 150);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    /// <summary>Starts the game with money (typed at the console, which Escape then closes) and switches to build mode.</summary>
    private static TestGame StartInBuildMode()
    {
        var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        StandInPlayer.Press(KeyCode.Escape);
        Assert.False(StandInPlayer.console.isShown);
        Run(new BuildModeChanged(true));
        return game;
    }

    /// <summary>Leaves build mode; the buildings placed start working.</summary>
    private static void LeaveBuildMode()
    {
        Run(new BuildModeChanged(false));
        StandInLoop.Run(2);
    }

    /// <summary>The info panel shows a building's title, its cost and its upkeep.</summary>
    private static void AssertShows(ObjectInfoPanel panel, string title, int upkeep)
    {
        Assert.False(panel.isHidden);
        Assert.Equal(title, Field<TMP_Text>(panel, "title").text);
        var stats = panel.GetComponentsInChildren<ObjectInfoPanelStatTextItem>().Where(s => s.gameObject.activeInHierarchy).ToDictionary(s => s.title.text, s => s.statText.text);
        Assert.Equal(StringFormatHelper.ConvertToMoneyFormat(-upkeep, out _), stats[LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_UPKEEP_TITLE_STRING")]);
        Assert.Contains(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_COST_TITLE_STRING"), stats.Keys);
    }

    /// <summary>Clicks an object as ObjectPicker.Finish does, inside a frame; the window it opened (the one open of its type).</summary>
    private static T Click<T>(IClickableObject clickable) where T : Component
    {
        bool opened = false;
        InFrame(() => opened = DependencyResolver.Get<UIController>(false).windowManager.OpenObjectWindow(clickable));
        StandInLoop.Run(2);
        Assert.True(opened);
        return Object.FindObjectsOfType<T>().Single(w => w.gameObject.activeInHierarchy);
    }

    private static void InFrame(Action action)
    {
        StandInLoop.afterUpdate += action;
        StandInLoop.RunFrame();
        StandInLoop.afterUpdate -= action;
    }

    private static T Field<T>(object target, string name)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (f != null)
            {
                return (T)f.GetValue(target);
            }
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }
}
