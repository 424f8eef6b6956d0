using System;
using System.Linq;
using System.Reflection;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;
using Object = UnityEngine.Object;

/// <summary>
/// Clicking an object opens its window (ObjectPicker.Finish: WindowManager.OpenObjectWindow, inside a frame): a
/// building's object window with its content layout, the airliner's window and the land piece's window; from a
/// building's window the player renames, locates, stops and sells it.
/// </summary>
public class ObjectWindowTests
{
    [Fact]
    public void AStandClickedOpensItsWindowWithItsPanelAndARenameSetsItsNumberButNotAnEmptyOne()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("SmallStand", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        BaggageRamp(new Vector3(-400, 0, 0), stand);

        var window = Click<ObjectWindow>(stand.GetComponent<ObjectEditorLink>());
        Assert.Equal($"Small aircraft stand #{stand.number}", window.windowHeaderCaption.text);
        Assert.True(window.rightPanel.GetComponentInChildren<AirlinerParkingContentLayout>().gameObject.activeSelf);
        // The panel draws the stand's links: the baggage ramp is highlighted.
        Assert.NotEmpty(Object.FindObjectsOfType<LinkObjectHightlighting>());

        Field<Button>(window, "m_renameButton").onClick.Invoke();
        var dialog = window.GetComponentInChildren<RenameObjectDialogWindow>();
        var input = Field<TMPro.TMP_InputField>(dialog, "m_inputField");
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
    public void TheAirlinerOnAStandClickedShowsItsFlightAndServices()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Assert.NotEqual(0ul, Place("SmallStand", new Vector3(-500, 0, 0)));
        StandInLoop.Run(2);
        var stand = Object.FindObjectOfType<AirlinerParking>();
        StandInPlayer.Type($"spawn_airliner_on_ramp {stand.number} Biplane");
        StandInPlayer.Type($"assign_flight {stand.number} {stand.airliner.name} AP101");
        StandInLoop.Run(2);

        var window = Click<AirplaneWindow>(stand.airliner);
        Assert.Equal("AP101", Field<TMPro.TMP_Text>(window, "m_flightName").text);
        // Each of the flight's services has its row.
        var rows = window.GetComponentsInChildren<ServiceViewItem>().Select(row => Field<IAirlinerService>(row, "m_serviceData")).ToHashSet();
        Assert.Subset(rows, stand.airliner.flightDispatcher.visibleServices.ToHashSet());
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ALandPieceClickedShowsItsPriceAndBuyingItThereClosesTheWindow()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 100000");
        var land = Object.FindObjectOfType<LandPiece>();
        var window = Click<ObjectWindow>(land);
        var layout = window.rightPanel.GetComponentInChildren<LandPieceContentLayout>();
        Assert.Contains("$40000", Field<TMPro.TextMeshProUGUI>(layout, "m_purchaseButtonText").text);
        Assert.True(Field<Button>(layout, "m_purchaseButton").interactable);

        // The purchase button's call.
        layout.PurchaseLand();
        StandInLoop.Run(2);
        Assert.Equal(60000, DependencyResolver.Get<FinanceManager>(false).playerBalance);
        Assert.False(window.gameObject.activeInHierarchy);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    /// <summary>Clicks an object as ObjectPicker.Finish does, inside a frame; the window it opened (the one open of its type).</summary>
    private static T Click<T>(IClickableObject clickable) where T : Component
    {
        bool opened = false;
        Action click = () => opened = DependencyResolver.Get<UIController>(false).windowManager.OpenObjectWindow(clickable);
        StandInLoop.afterUpdate += click;
        StandInLoop.RunFrame();
        StandInLoop.afterUpdate -= click;
        StandInLoop.Run(2);
        Assert.True(opened);
        return Object.FindObjectsOfType<T>().Single(w => w.gameObject.activeInHierarchy);
    }

    private static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
}
