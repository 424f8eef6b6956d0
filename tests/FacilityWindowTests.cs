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
using Object = UnityEngine.Object;

public class FacilityWindowTests
{
    [Fact]
    public void AGateClickedOpensItsFacilityWindowShowingItsSlotAndBusPinnedByItsButtonAndEscapeClosesIt()
    {
        using var game = StartInBuildMode();
        TestGame.TerminalWithAGate();
        LeaveBuildMode();
        var gate = Object.FindObjectOfType<CheckPointGate>();
        Assert.True(TestGame.Run(new HireAirfieldStaffCommand("AirfieldBus", gate.facility.parking.id, true)));

        var window = Click(gate);
        var header = Field<ObjectWindowHeader>(window, "m_windowHeader");
        Assert.Equal(gate.entity.name, header.windowHeaderCaption.text);
        // One layout for the gate's one facility: its name, its slot (free) and the vehicles at its parking (its bus).
        var layout = window.GetComponentsInChildren<NewObjectWindowLayout>().Single();
        Assert.Equal(LocalizationManager.GetLocalized(gate.facility.name), Field<TMP_Text>(layout, "m_headerTitle").text);
        Assert.Equal("1", Field<TMP_Text>(window.GetComponentInChildren<SlotInfoPanel>(), "m_index").text);
        Assert.Equal($"1/{gate.facility.parking.capacity}", Field<TMP_Text>(window.GetComponentInChildren<FacilityVehicleList>(), "m_parkingSize").text);

        Field<PushButton>(header, "m_pinWindowButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(window.GetComponent<WindowManager.IWindow>().isPinned);
        StandInPlayer.Press(KeyCode.Escape);
        Assert.False(window.gameObject.activeInHierarchy);
        Assert.False(window.GetComponent<WindowManager.IWindow>().isPinned);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ARampRenamedFromItsWindowHeaderTakesTheNameTypedButNotAnEmptyOne()
    {
        using var game = StartInBuildMode();
        Assert.NotEqual(0ul, TestGame.Place("BaggageRamp", new Vector3(-1300, 0, 1300)));
        LeaveBuildMode();
        var ramp = Object.FindObjectOfType<AirfieldFacilitiesBuilding>();

        var header = Field<ObjectWindowHeader>(Click(ramp), "m_windowHeader");
        Field<Button>(header, "m_renameButton").onClick.Invoke();
        StandInLoop.Run(1);
        var dialog = header.GetComponentInChildren<RenameObjectDialogWindow>();
        var input = Field<TMP_InputField>(dialog, "m_inputField");
        var confirm = Field<Button>(dialog, "m_confirmButton");
        input.text = "";
        Assert.False(confirm.interactable);
        input.text = "Ramp A";
        Assert.True(confirm.interactable);
        confirm.onClick.Invoke();
        StandInLoop.Run(1);
        Assert.Equal("Ramp A", ramp.entity.name);
        Assert.Equal("Ramp A", header.windowHeaderCaption.text);
        Assert.Null(header.GetComponentInChildren<RenameObjectDialogWindow>());
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void HoveringTheDepotOrABuildingPanelButtonShowsTheInfoPanelWithItsTitleAndStats()
    {
        using var game = StartInBuildMode();
        Assert.NotEqual(0ul, TestGame.Place("VehicleDepot", new Vector3(-1300, 0, 1300)));
        LeaveBuildMode();
        var ui = DependencyResolver.Get<UIController>(false);
        var panel = Field<ObjectInfoPanel>(ui, "m_objectInfoPanel");
        Assert.True(panel.isHidden);

        // What the picker does for the object under the cursor.
        var depot = Object.FindObjectOfType<DrateLix.Game.Buildings.AirfieldDepotBuildingFacility>().GetComponent<ObjectEditorLink>();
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
        TestGame.Run(new BuildModeChanged(true));
        return game;
    }

    /// <summary>Leaves build mode; the buildings placed start working.</summary>
    private static void LeaveBuildMode()
    {
        TestGame.Run(new BuildModeChanged(false));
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

    /// <summary>Clicks a building as the picker does, inside a frame; the window it opened.</summary>
    private static FacilityWindow Click(Component building)
    {
        var link = building.GetComponent<ObjectEditorLink>();
        bool opened = false;
        InFrame(() => opened = DependencyResolver.Get<UIController>(false).windowManager.OpenObjectWindow(link));
        Assert.True(opened);
        StandInLoop.Run(2);
        return Object.FindObjectsOfType<FacilityWindow>().Single(w => w.IsShowingInfoFor(link));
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
