using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

/// <summary>The vehicles window, a facility's vehicle shop, the research window and the supplies windows, opened by their callers.</summary>
public class ManagementWindowTests
{
    [Fact]
    public void ResearchWindowListsTheResearchesStartsOneAndAClerkHiredFromItRaisesTheFreeWorkflowUntilFired()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Run(new BuildModeChanged(true));
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        Run(new BuildModeChanged(false));
        var ui = DependencyResolver.Get<UIController>(false);
        var researches = DependencyResolver.Get<Research.Manager>(false);
        var finance = DependencyResolver.Get<FinanceManager>(false);

        Field<Button>(ui, "m_researchWindowButton").onClick.Invoke();
        StandInLoop.Run(2);
        var window = ui.windowManager.GetSpecialWindowWithName("ResearchWindow").GetComponent<ResearchWindow>();
        var pages = Field<List<ResearchWindow.ResearchPage>>(window, "m_pages");
        // Every research stands on its category's page (Services, Passenger_Services, PersonnelOptimization, Construction, Office).
        Assert.Equal(new[] { "", "FastBoarding", "", "ContractNegotiation,LargeStands,ULDLoading", "" }, pages.Select(p => string.Join(",", p.researchList.Select(v => v.id))));
        Assert.All(pages, p => Assert.All(p.researchList, v => Assert.Same(p.container, v.transform.parent)));

        // A research whose prerequisite is not done is refused; its prerequisite (whose own one was done before the game's start) starts.
        var info = Field<ResearchDescriptionWindow>(window, "m_researchInfo");
        // Its item's click shows its description, whose start button starts it.
        void Start(string id)
        {
            Field<Button>(pages[3].researchList.Single(v => v.id == id), "m_button").onClick.Invoke();
            Assert.True(info.gameObject.activeSelf);
            Field<Button>(info, "m_startButton").onClick.Invoke();
        }
        Start("ULDLoading");
        Assert.Equal(Research.State.Available, researches.GetResearch("ULDLoading").state);
        Start("LargeStands");
        var research = researches.GetResearch("LargeStands");
        Assert.Equal(Research.State.InProgress, research.state);
        Field<Button>(pages[3].researchList.Single(v => v.id == "ULDLoading"), "m_button").onClick.Invoke();

        // A clerk hired from the window brings the workflow of its reward.
        float free = finance.freeWorkflow;
        Field<Button>(window, "m_hireButton").onClick.Invoke();
        Assert.Equal(1, DependencyResolver.Get<StatisticsManager>(false).StaffCount("Clerk"));
        Assert.Equal(free + 10, finance.freeWorkflow);
        Assert.Equal("1", Field<TMPro.TMP_Text>(window, "m_numberOfOfficers").text);
        Assert.Equal((free + 10).ToString(), Field<TMPro.TMP_Text>(window, "m_researchAvailable").text);
        // The research progresses by the free workflow a day.
        float progress = research.progress;
        var end = TimeManager.Now.AddHours(2);
        StandInPlayer.Type("wait 0.02:00 30");
        // Another research is shown: the started one's progress no longer redraws the description.
        Assert.True(StandInPlayer.RunUntil(() => research.progress > progress, 6000));
        Assert.Equal(researches.GetResearch("ULDLoading").settings.name, Field<TMPro.TMP_Text>(info, "m_name").text);
        Assert.True(StandInPlayer.RunUntil(() => TimeManager.Now >= end, 6000));
        Assert.Equal(progress + (free + 10) * 120 / 1440, research.progress, 2);
        // Fired from the window, the clerk takes his workflow with him.
        Field<Button>(window, "m_fireButton").onClick.Invoke();
        Assert.Equal(0, DependencyResolver.Get<StatisticsManager>(false).StaffCount("Clerk"));
        Assert.Equal(free, finance.freeWorkflow);
        Assert.Empty(DependencyResolver.Get<TerminalStaffManager>(false).objects);
        Assert.Empty(game.errors);
        Assert.False(StandInLoop.quitRequested);
    }

    [Fact]
    public void VehicleShopBuysIntoAFacilitysParkingUntilItIsFullAndUpgradesIt()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        TerminalWithAGate();
        StandInLoop.Run(2);
        var finance = DependencyResolver.Get<FinanceManager>(false);
        var gate = UnityEngine.Object.FindObjectOfType<CheckPointGate>();
        var parking = gate.facility.parking;

        // The gate's vehicle shop offers the gate's buses.
        var shop = OpenVehicleShop(gate);
        StandInLoop.Run(2);
        Assert.Equal("Gate #1", Field<TMPro.TMP_Text>(shop, "m_facilityName").text);
        var bus = Assert.Single(shop.GetComponentsInChildren<VehiclePurchaseItem>().Where(i => i.gameObject.activeSelf && ((RectTransform)i.transform).anchoredPosition.x < 1000));
        Assert.Equal("AirfieldBus", Field<TMPro.TMP_Text>(bus, "m_name").text);
        float money = finance.playerBalance;
        Field<Button>(bus, "m_button").onClick.Invoke();
        Assert.Equal(1, parking.attachedVehiclesCount);
        Assert.Equal(money - 8000, finance.playerBalance);
        Assert.Equal("1/1", Field<TMPro.TMP_Text>(shop, "m_parkingSize").text);
        // Pointed at, the bought bus shows its own name in the info panel, and the shop's bus then its model's title.
        var panel = Field<ObjectInfoPanel>(DependencyResolver.Get<UIController>(false), "m_objectInfoPanel");
        DependencyResolver.Get<UIController>(false).ShowObjectInfoPanel(UnityEngine.Object.FindObjectOfType<AirfieldStaff>().GetObjectInfoData());
        Assert.Equal("AirfieldBus #1", Field<TMPro.TMP_Text>(panel, "title").text);
        bus.OnPointerEnter(null);
        Assert.Equal("AirfieldBus", Field<TMPro.TMP_Text>(panel, "title").text);
        // The parking is full: the next bus is refused.
        Field<Button>(bus, "m_button").onClick.Invoke();
        Assert.Equal(1, parking.attachedVehiclesCount);
        // The upgraded parking takes one more.
        Field<Button>(shop, "m_parkingUpgrade").onClick.Invoke();
        Assert.Equal(money - 8000 - 3000, finance.playerBalance);
        Field<Button>(bus, "m_button").onClick.Invoke();
        Assert.Equal(2, parking.attachedVehiclesCount);
        Assert.Equal("2/2", Field<TMPro.TMP_Text>(shop, "m_parkingSize").text);
        StandInLoop.Run(2);
        Assert.Empty(game.errors);
        Assert.False(StandInLoop.quitRequested);
    }

    [Fact]
    public void VehiclesWindowListsTheVehiclesByParkingAndItsShopBuysIntoTheSelectedParkingUntilItIsFull()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Run(new BuildModeChanged(true));
        Assert.NotEqual(0ul, Place("VehicleParking", new Vector3(-500, 0, 0)));
        TerminalWithAGate();
        Run(new BuildModeChanged(false));
        StandInLoop.Run(2);
        var parking = UnityEngine.Object.FindObjectOfType<AirfieldVehiclesParking>();
        Assert.True(Run(new HireAirfieldStaffCommand("BeltLoader", parking.id)));
        Assert.True(Run(new HireAirfieldStaffCommand("AirfieldBus", UnityEngine.Object.FindObjectOfType<CheckPointGate>().facility.parking.id, true)));
        var ui = DependencyResolver.Get<UIController>(false);

        Field<Button>(ui, "m_vehiclesWindowButton").onClick.Invoke();
        StandInLoop.Run(2);
        var window = ui.windowManager.GetSpecialWindowWithName("VehiclesWindow").GetComponent<VehiclesWindow>();
        string Rows() => string.Join(",", Field<ScrollRect>(window, "m_vehiclesScrollRect").content.GetComponentsInChildren<VehiclesTableItem>()
            .Where(r => ((RectTransform)r.transform).anchoredPosition.x < 1000).Select(r => Field<TMPro.TextMeshProUGUI>(r, "m_vehicleName").text));
        // All parkings: every vehicle of the airfield.
        Assert.Equal("BeltLoader #1,AirfieldBus #1", Rows());
        var item = Assert.Single(Field<GameObject>(window, "m_garagesList").GetComponentsInChildren<GarageListItem>());
        Assert.Equal("Parking 1\n1/4", Field<TMPro.TextMeshProUGUI>(item, "m_caption").text);
        var shopButton = Field<GameObject>(window, "m_vehicleShopButton").GetComponent<Button>();
        Assert.False(shopButton.interactable);

        // A parking selected (its row clicked): its vehicles, and the shop can be opened for it.
        item.transform.Find("Select").GetComponent<Button>().onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal("BeltLoader #1", Rows());
        Assert.True(shopButton.interactable);
        // The shop button shows the shop.
        shopButton.onClick.Invoke();
        StandInLoop.Run(2);
        Assert.True(Field<GameObject>(window, "m_vehicleShop").activeSelf);
        var rows = Field<ScrollRect>(window, "m_vehicleShopScrollRect").content.GetComponentsInChildren<VehiclesShopItem>();
        Assert.Equal("AirfieldBus", rows.First().airfieldStaffSettings.name);

        // A baggage tug chosen in the shop is bought into the selected parking until it is full; then the window refuses.
        rows.Single(r => r.airfieldStaffSettings.name == "BaggageTug").ItemClicked();
        var buy = Field<Button>(Field<object>(window, "m_vehicleShopWindow"), "purchaseButton");
        for (int i = 0; i < 4; i++)
        {
            buy.onClick.Invoke();
        }
        StandInLoop.Run(2);
        Assert.Equal("BeltLoader #1,BaggageTug #1,BaggageTug #2,BaggageTug #3", Rows());
        Assert.Equal("Parking 1\n4/4", Field<TMPro.TextMeshProUGUI>(Field<GameObject>(window, "m_garagesList").GetComponentInChildren<GarageListItem>(), "m_caption").text);
        Assert.Contains(game.log, line => line.Contains("There is no space for BaggageTug"));

        // A unit row given without staff settings fires a vehicle of its type, and its hire, with the vehicles window
        // closed as the staff window opened, is refused for want of a parking.
        ui.ToggleHRWindow();
        StandInLoop.Run(2);
        var unit = UnityEngine.Object.FindObjectsOfType<UnitWindowItem>().First();
        unit.itemInfo = new UIController.UnitWindowItemData(new Dictionary<string, object> { { "objectType", "BaggageTug" } });
        Field<Button>(unit, "m_fireButton").onClick.Invoke();
        Assert.Equal(2, parking.GetAll("BaggageTug").Count);
        unit.transform.Find("Hire").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(2, parking.GetAll("BaggageTug").Count);
        Assert.Contains(game.log, line => line.Contains("Can't find parking with id 0"));
        Assert.Empty(game.errors);
        Assert.False(StandInLoop.quitRequested);
    }

    [Fact]
    public void SuppliesWindowsListTheStoragesAndTheOffersAndTheFuelWindowSignsASupplyContract()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        // A fuel storage whose front meets a staff road from the entry road's end; a cargo and a mail storage.
        var entry = new Vector3(-951.28253f, 0, 313.9387f);
        var roadEnd = entry + Quaternion.Euler(0, -90, 0) * (entry - new Vector3(-982.90735f, 0, 284.96982f)).normalized * 40;
        Commands.CheckAndExecute(new BuildRoadCommand("StaffRoad", roadEnd, entry));
        Assert.NotEqual(0ul, Place("FuelStorage", roadEnd + new Vector3(0, 0, 15)));
        Assert.NotEqual(0ul, Place("CargoStorage", new Vector3(-800, 0, 0)));
        Assert.NotEqual(0ul, Place("MailStorage", new Vector3(-800, 0, 100)));
        StandInLoop.Run(2);
        var ui = DependencyResolver.Get<UIController>(false);
        var contracts = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>(false);

        // The cargo window from its button, the mail window as a mail storage's panel opens it: each its storage and its supplier.
        Field<Button>(ui, "m_cargoManagementWindowButton").onClick.Invoke();
        Assert.Equal(("Cargo storage", "FreightCo"), StorageAndOffer(ui, "CargoManagementWindow"));
        ui.OpenResourceManagement(JobType.CreateJobType(RegularJobs.TransferMail));
        Assert.Equal(("Mail storage", "PostOffice"), StorageAndOffer(ui, "MailManagementWindow"));

        // The fuel window from its button: its new contract button shows the new contract panel and turns itself off.
        Field<Button>(ui, "m_fuelManagementWindowButton").onClick.Invoke();
        StandInLoop.Run(2);
        var newContract = ui.windowManager.GetSpecialWindowWithName("FuelManagementWindow").GetComponentInChildren<SuppliesManagement.NewContractWindow>(true);
        Assert.False(newContract.gameObject.activeSelf);
        Field<Button>(newContract, "m_newContractButton").onClick.Invoke();
        Assert.True(newContract.gameObject.activeSelf);
        Assert.False(Field<Button>(newContract, "m_newContractButton").interactable);
        Assert.Equal(("Fuel storage", "FuelCo"), StorageAndOffer(ui, "FuelManagementWindow"));
        var negotiation = ui.windowManager.GetSpecialWindowWithName("FuelManagementWindow").GetComponentInChildren<SuppliesManagement.ContractNegotiationView>();
        var tabs = Field<List<SuppliesManagement.ContractTypeButton>>(negotiation, "m_contractTypeButtons");
        // The supplier's contract types: the others' tabs are hidden.
        Assert.Equal(new[] { "TakeOrPay", "Flexible", "Instant" }, tabs.Where(t => t.gameObject.activeSelf).Select(t => t.m_contractType.ToString()));
        // A flexible contract for one step more than the least, delivered a step after midnight, signed: the tab, the arrows and the sign button pressed.
        tabs.Single(t => t.m_contractType == SuppliesManagement.ContractType.Flexible).GetComponent<Button>().onClick.Invoke();
        negotiation.transform.Find("RightArrow").GetComponent<Button>().onClick.Invoke();
        negotiation.transform.Find("RightArrowDeliveryTime").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("750", Field<TMPro.TMP_Text>(negotiation, "m_amount").text);
        Assert.True(Field<Button>(negotiation, "m_signButton").interactable);
        Field<Button>(negotiation, "m_signButton").onClick.Invoke();
        var contract = Assert.Single(contracts.GetData(RegularJobs.TransferFuel).signedContracts);
        Assert.Equal(("FuelFlexible", 750f, 15), (contract.settingsId, contract.amount, (int)Math.Round(contract.deliveryTime.TotalMinutes)));
        game.log.Clear();
        StandInPlayer.Type("sdstat TransferFuel");
        Assert.Contains(game.log, line => line.Contains("FuelFlexible") && line.Contains("750"));
        Assert.Empty(game.errors);
        Assert.False(StandInLoop.quitRequested);
    }

    [Fact]
    public void TheNewContractPanelShownAgainKeepsTheContractTypeChosenInIt()
    {
        using var game = new TestGame();
        game.StartGame();
        var ui = DependencyResolver.Get<UIController>(false);
        Field<Button>(ui, "m_fuelManagementWindowButton").onClick.Invoke();
        StandInLoop.Run(2);
        var window = ui.windowManager.GetSpecialWindowWithName("FuelManagementWindow");
        var newContract = window.GetComponentInChildren<SuppliesManagement.NewContractWindow>(true);
        Field<Button>(newContract, "m_newContractButton").onClick.Invoke();
        StandInLoop.Run(2);
        var negotiation = newContract.GetComponentInChildren<SuppliesManagement.ContractNegotiationView>();
        var tabs = Field<List<SuppliesManagement.ContractTypeButton>>(negotiation, "m_contractTypeButtons");
        tabs.Single(t => t.m_contractType == SuppliesManagement.ContractType.Flexible).GetComponent<Button>().onClick.Invoke();

        // Closed and shown again, the panel still shows the flexible contract, which its sign button would sign.
        newContract.transform.Find("Close").GetComponent<Button>().onClick.Invoke();
        Field<Button>(newContract, "m_newContractButton").onClick.Invoke();
        StandInLoop.Run(2);
        Assert.Equal("FuelFlexible", Field<SuppliesManagement.ResourceContract>(negotiation, "resourceContract").settingsId);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AClerkKeepsToHisOfficeAndOutOfABorderChecksPostAndLoadsBack()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Terminal(-640, -160, -580, -60);
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        Assert.NotEqual(0ul, Place("BorderControl", new Vector3(-610, 0, -120)));
        Assert.NotEqual(0ul, Place("StaffRoom", new Vector3(-620, 0, -80)));
        StandInLoop.Run(2);
        Assert.True(Run(new HireTerminalStaffCommand("Clerk", 2)));
        StandInPlayer.Type("wait 0.00:30 20");
        var check = UnityEngine.Object.FindObjectOfType<CheckPointBorderControl>();
        // The booth asks for a border officer: no clerk answers it.
        Assert.False(StandInPlayer.RunUntil(() => check.entity.staffEntities.Count > 0, 3000));
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 6000));
        StandInPlayer.Type("save clerks");
        StandInPlayer.Type("load clerks");
        StandInLoop.Run(30);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Clerk>().Length);
        Assert.Empty(game.errors);
        Assert.False(StandInLoop.quitRequested);
    }

    /// <summary>
    /// The first facility row of an open supplies window, and the first supplier its new contract panel offers once
    /// the panel's button has shown it.
    /// </summary>
    private static (string, string) StorageAndOffer(UIController ui, string name)
    {
        StandInLoop.Run(2);
        var window = ui.windowManager.GetSpecialWindowWithName(name);
        string Shown<T>(Component parent, string text) where T : Component => Field<TMPro.TMP_Text>(parent.GetComponentsInChildren<T>().First(r => ((RectTransform)r.transform).anchoredPosition.x < 1000), text).text;
        var newContract = window.GetComponentInChildren<SuppliesManagement.NewContractWindow>(true);
        newContract.gameObject.SetActive(true);
        StandInLoop.Run(2);
        return (Shown<SuppliesManagement.OperationViewItem>(window.transform, "m_facilityName"), Shown<SuppliesManagement.SupplierItem>(newContract, "m_name"));
    }

    /// <summary>Opens a facility's vehicle shop from the building's window: its vehicle list's buy button.</summary>
    private static VehiclePurchaseWindow OpenVehicleShop(Component building)
    {
        var windows = DependencyResolver.Get<UIController>(false).windowManager;
        Assert.True(windows.OpenObjectWindow(building.GetComponent<ObjectEditorLink>()));
        StandInLoop.Run(2);
        var list = UnityEngine.Object.FindObjectsOfType<FacilityVehicleList>().Single(l => l.gameObject.activeInHierarchy);
        list.transform.Find("Buy").GetComponent<Button>().onClick.Invoke();
        return windows.IsWindowsActive<VehiclePurchaseWindow>("VehiclePurchase");
    }

    private static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
}
