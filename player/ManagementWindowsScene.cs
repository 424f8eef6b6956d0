// The player's scene data for the vehicles, vehicle shop, research and supplies windows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_managementWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The vehicles window's shop button carries its tooltip (the window keeps its title as the disabled hint) and its label's text;
        // it shows and hides the shop.
        ["VehiclesWindow.m_vehicleShopButton"] = owner => SceneObject<Button>(owner, typeof(UI.ToolTipDescription)).Calling(owner.GetComponent<VehiclesWindow>().ShowVehiclePurchaseWindow).gameObject,
        ["VehiclesWindow.m_vehicleButtonLabel"] = owner => SceneObject<TMPro.TextMeshProUGUI>(owner).gameObject,
        // The parking rows: a parking's name and fill, selected by a click.
        ["VehiclesWindow.m_garageListItemPrefab"] = owner => WiredPrefab(typeof(RectTransform), typeof(GarageListItem)),
        // The vehicles list shows eight rows (of the row prefab's 100) before the window grows.
        ["VehiclesWindow.m_vehiclesScrollRect"] = owner => ((ScrollRect)AddWiredPlaceholder(Child(owner, "Vehicles"), typeof(ScrollRect), 1)).With(s => s.viewport.sizeDelta = new Vector2(100, 800)),
        // A vehicle row: its background image, a condition bar sprite per tenth of maintenance, a frame per size, three size pips.
        ["VehiclesWindow.m_vehicleTableItemPrefab"] = owner => WiredPrefab(typeof(RectTransform), typeof(Image), typeof(VehiclesTableItem)).GetComponent<VehiclesTableItem>(),
        ["VehiclesTableItem.m_conditionFillerSprites"] = owner => ManagementSprites("Condition", 10),
        ["VehiclesTableItem.m_vehicleContainerSprites"] = owner => ManagementSprites("VehicleFrame", 3),
        ["VehiclesTableItem.m_vehicleSize"] = owner => VehicleSizePips(owner).transform,
        // A shop row: a frame per size, three size pips and its background image.
        ["VehiclesShopItem.m_vehicleContainerSprites"] = owner => ManagementSprites("VehicleFrame", 3),
        ["VehiclesShopItem.m_vehicleSize"] = owner => VehicleSizePips(owner).transform,
        ["VehiclesShopItem.m_backgroundImage"] = owner => SceneObject<Image>(owner).rectTransform,
        // A filter item is a button on its icon image (the image shows the filter's state), with its count.
        ["VehiclesWindow.m_vehicleFilterItemPrefab"] = owner => WiredPrefab(typeof(RectTransform), typeof(Image), typeof(Button), typeof(VehiclesFilterItem)).GetComponent<VehiclesFilterItem>(),
        ["VehiclesFilterItem.button"] = owner => owner.GetComponent<Button>().With(b => b.targetGraphic = owner.GetComponent<Image>()),
        // The shop panel's selected vehicle: its texts, image, purchase button and three size pips; the purchase button buys the
        // selected vehicle into the selected parking.
        ["VehiclesWindow.m_vehicleShopWindow"] = owner => ManagementControlGroup(typeof(VehiclesWindow).GetField("m_vehicleShopWindow", Fields).FieldType, owner)
            .With(w => w.GetType().GetField("selectedVehicleOccupancy").SetValue(w, VehicleSizePips(owner)))
            .With(w => ((Button)w.GetType().GetField("purchaseButton").GetValue(w)).Calling(owner.GetComponent<VehiclesWindow>().PurchaseSelectedItem)),
        // A facility's vehicle row's show button (shown while the vehicle is away from its parking) takes the camera to the vehicle.
        ["VehicleInfoListItem.m_showButton"] = owner => SceneObject<Button>(owner).Calling(owner.GetComponent<VehicleInfoListItem>().ShowVehicle),
        // A relocation row's go-to button takes the camera to its parking.
        ["ParkingItem.m_goto"] = owner => SceneObject<Button>(owner).Calling(owner.GetComponent<ParkingItem>().GoTo),
        // An HR row's fire button fires one unit of its kind.
        ["UnitWindowItem.m_fireButton"] = owner => SceneObject<Button>(owner).Calling(owner.GetComponent<UnitWindowItem>().RemoveUnit),
        // The research window's pages, one per research category in the order of the window's category index: each
        // its tab toggle, its badge, the container its researches stand in and the lines between them.
        ["ResearchWindow.m_pages"] = owner => new[] { "Services", "Passenger_Services", "PersonnelOptimization", "Construction", "Office" }.Select(category =>
        {
            var page = Child(owner, category);
            return new ResearchWindow.ResearchPage
            {
                toggle = SceneObject<Toggle>(page),
                badge = SceneObject<Image>(page),
                container = Child(page, "Container").GetComponent<RectTransform>(),
                lines = SceneObject<UnityEngine.UI.Extensions.UILineRenderer>(page),
            };
        }).ToList(),
        // A facility's status icon: one sprite per ObjectStatus, in the enum's order (the shop and the supplies window's rows).
        ["VehiclePurchaseWindow.m_statusTextures"] = owner => ObjectStatusSprites(),
        ["OperationViewItem.m_statusTextures"] = owner => ObjectStatusSprites(),
        // The supplies window's new contract panel is hidden until its button shows it, after the window has told
        // its panels the resource (the negotiation view is a child of it).
        ["ResourceManagementWindow.m_newContractWindow"] = owner => AddWiredPlaceholder(Child(owner, "NewContractWindow").With(go => go.SetActive(false)), typeof(SuppliesManagement.NewContractWindow), 1),
        // The negotiation view's contract type tabs: a button on its background image for each contract type.
        ["ContractNegotiationView.m_contractTypeButtons"] = owner => Enum.GetValues(typeof(SuppliesManagement.ContractType)).Cast<SuppliesManagement.ContractType>()
            .Where(type => type != SuppliesManagement.ContractType.Unknown).Select(type =>
            {
                var tab = Child(owner, type.ToString());
                tab.AddComponent<Button>().targetGraphic = tab.AddComponent<Image>();
                return ((SuppliesManagement.ContractTypeButton)AddWiredPlaceholder(tab, typeof(SuppliesManagement.ContractTypeButton), 2)).With(b => b.m_contractType = type)
                    .With(b => UnityEditor.Events.UnityEventTools.AddObjectPersistentListener(tab.GetComponent<Button>().onClick, owner.GetComponent<SuppliesManagement.ContractNegotiationView>().ShowContract, b));
            }).ToList(),
        // The negotiation view's sign button signs the contract shown.
        ["ContractNegotiationView.m_signButton"] = owner => SceneObject<Button>(owner).Calling(owner.GetComponent<SuppliesManagement.ContractNegotiationView>().Sign),
        // The new contract panel's button stands in the supplies window beside the panel: it shows the panel and
        // turns itself off (the panel's Close turns it on again).
        ["NewContractWindow.m_newContractButton"] = owner => SceneObject<Button>(owner.transform.parent.gameObject).With(b =>
        {
            UnityEditor.Events.UnityEventTools.AddBoolPersistentListener(b.onClick, owner.SetActive, true);
            UnityEditor.Events.UnityEventTools.AddBoolPersistentListener(b.onClick, (UnityEngine.Events.UnityAction<bool>)Delegate.CreateDelegate(typeof(UnityEngine.Events.UnityAction<bool>), b, typeof(Selectable).GetProperty(nameof(Selectable.interactable)).SetMethod), false);
        }),
        // A facility row's boost button turns the facility's boost on or off.
        ["OperationViewItem.m_boostButton"] = owner => SceneObject<Button>(owner).Calling(owner.GetComponent<SuppliesManagement.OperationViewItem>().OnBoostButtonClicked),
        // The loans window's new loan and repay panels are hidden until its new loan button or a row's repay button
        // shows them.
        ["LoansWindow.m_newLoanWindow"] = owner => AddWiredPlaceholder(Child(owner, "NewLoanWindow").With(go => go.SetActive(false)), typeof(NewLoanWindow), 1),
        ["LoansWindow.m_returnLoanWindow"] = owner => AddWiredPlaceholder(Child(owner, "ReturnLoanWindow").With(go => go.SetActive(false)), typeof(ReturnLoanWindow), 1),
        // The new loan button shows the new loan panel.
        ["LoansWindow.m_newLoanButton"] = owner => SceneObject<Button>(owner).Calling(owner.GetComponent<LoansWindow>().OpenNewLoanWindow),
        // A loan row stands in the window (the list hides it and shows its clones): its repay button shows the repay
        // panel for the row's loan.
        ["LoansWindow.m_loanItemPrefab"] = owner => ((LoanItemView)AddWiredPlaceholder(Child(owner, "LoanItem"), typeof(LoanItemView), 1))
            .With(row => UnityEditor.Events.UnityEventTools.AddObjectPersistentListener(SceneObject<Button>(row.gameObject).With(b => b.name = "Repay").onClick, owner.GetComponent<LoansWindow>().OpenReturnLoanWindow, row)),
    };

    /// <summary>The vehicles, shop, HR and staff windows' and rows' buttons that their classes hold no field for, each named for tests to find.</summary>
    private static readonly Dictionary<string, Action<Component>> s_vehiclesWindowsControls = new Dictionary<string, Action<Component>>
    {
        // A facility's vehicle list: its buy button opens the vehicle shop for the facility's parking.
        ["FacilityVehicleList"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Buy").Calling(((FacilityVehicleList)c).ShowShopPanel),
        // The vehicles window's filter button, a push button: its click passes it to the window, which flips it and shows or hides the vehicle type filters.
        ["VehiclesWindow"] = c => SceneObject<Button>(c.gameObject, typeof(PushButton)).With(b => b.name = "Filter")
            .With(b => UnityEditor.Events.UnityEventTools.AddObjectPersistentListener(b.onClick, ((VehiclesWindow)c).ToggleVehiclesFilter, b.GetComponent<PushButton>())),
        // A vehicle row: its open button opens the vehicle's window, its fire button fires the vehicle.
        ["VehiclesTableItem"] = c =>
        {
            SceneObject<Button>(c.gameObject).With(b => b.name = "Open").Calling(((VehiclesTableItem)c).OnClick);
            SceneObject<Button>(c.gameObject).With(b => b.name = "Fire").Calling(((VehiclesTableItem)c).FireVehicle);
        },
        // A parking row's click selects or deselects its parking.
        ["GarageListItem"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Select").Calling(((GarageListItem)c).PointerClicked),
        // A parking's vehicle view: its click opens the vehicle's window.
        ["VehicleParkingVehicleView"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Open").Calling(((VehicleParkingVehicleView)c).OnClick),
        // A facility's vehicle row: its open button opens the vehicle's window, its fire button fires the vehicle.
        ["VehicleInfoListItem"] = c =>
        {
            SceneObject<Button>(c.gameObject).With(b => b.name = "Open").Calling(((VehicleInfoListItem)c).OpenVehicleWindow);
            SceneObject<Button>(c.gameObject).With(b => b.name = "Fire").Calling(((VehicleInfoListItem)c).FireVehicle);
        },
        // A relocation row's relocate button sends the vehicle to its parking.
        ["ParkingItem"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Relocate").Calling(((ParkingItem)c).Relocate),
        // The vehicle shop's facility button opens the facility's window.
        ["VehiclePurchaseWindow"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Facility").Calling(((VehiclePurchaseWindow)c).OpenFacilityWindow),
        // The HR window's close button hides it.
        ["UnitsWindow"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Close").Calling(((UnitsWindow)c).HideWindow),
        // An HR row's hire button hires one unit of its kind.
        ["UnitWindowItem"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Hire").Calling(((UnitWindowItem)c).AddUnit),
        // A staff member's window: its locate button.
        ["StaffWindow"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Locate").Calling(((StaffWindow)c).LocateTarget),
    };

    private static readonly (string, Type[])[] s_managementWindowsPrefabs =
    {
        // A clerk, hired from the research window into an office: a terminal staff member that takes no check
        // point's requests.
        ("Prefabs/Humans/Staff/Clerk", new[] { typeof(DrateLix.Game.Staff.Clerk) }),
    };

    /// <summary>Blank sprites, one per step of a bar or frame.</summary>
    private static List<Sprite> ManagementSprites(string name, int count)
    {
        return Enumerable.Range(0, count).Select(i => Resources.Load<Sprite>(name + "/" + i)).ToList();
    }

    /// <summary>A vehicle's size pips: three children, one shown per parking space the vehicle takes.</summary>
    private static GameObject VehicleSizePips(GameObject owner)
    {
        var pips = Child(owner, "Size");
        for (int i = 0; i < 3; i++)
        {
            Child(pips, "Pip" + i);
        }
        return pips;
    }

    /// <summary>
    /// A plain serializable group of a window's controls, each control a scene object under the window (Wire leaves
    /// the controls of a plain object empty, having no object to put them under).
    /// </summary>
    private static object ManagementControlGroup(Type type, GameObject owner)
    {
        var value = Activator.CreateInstance(type, true);
        foreach (var f in SerializedFields(type))
        {
            f.SetValue(value, Placeholder(f.FieldType, f.Name, owner, 1));
        }
        return value;
    }

    /// <summary>The supplies and loans windows' controls that their classes hold no field for.</summary>
    private static readonly Dictionary<string, Action<Component>> s_suppliesWindowsControls = new Dictionary<string, Action<Component>>
    {
        // The new contract panel's close button hides it.
        ["NewContractWindow"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "Close").Calling(((SuppliesManagement.NewContractWindow)c).Close),
        // The negotiation view's arrows step the amount and the delivery time down and up.
        ["ContractNegotiationView"] = c =>
        {
            var view = (SuppliesManagement.ContractNegotiationView)c;
            SceneObject<Button>(c.gameObject).With(b => b.name = "LeftArrow").Calling(view.OnLeftArrow);
            SceneObject<Button>(c.gameObject).With(b => b.name = "RightArrow").Calling(view.OnRightArrow);
            SceneObject<Button>(c.gameObject).With(b => b.name = "LeftArrowDeliveryTime").Calling(view.OnLeftArrowDeliveryTime);
            SceneObject<Button>(c.gameObject).With(b => b.name = "RightArrowDeliveryTime").Calling(view.OnRightArrowDeliveryTime);
        },
        // A facility row's name button opens the facility's window.
        ["OperationViewItem"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "OpenFacilityWindow").Calling(((SuppliesManagement.OperationViewItem)c).OpenFacilityWindow),
        // A storage panel's refill button opens the supplies window of its resource.
        ["ResourceInfoPanel"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "RefillNow").Calling(((ResourceInfoPanel)c).RefillNow),
        // The loans window's button behind the repay panel closes it.
        ["LoansWindow"] = c => SceneObject<Button>(c.gameObject).With(b => b.name = "CloseReturnLoanWindow").Calling(((LoansWindow)c).CloseReturnLoanWindow),
        // The new loan panel's accept button takes the loan shown; its close button hides it.
        ["NewLoanWindow"] = c =>
        {
            SceneObject<Button>(c.gameObject).With(b => b.name = "Accept").Calling(((NewLoanWindow)c).Accept);
            SceneObject<Button>(c.gameObject).With(b => b.name = "Close").Calling(((NewLoanWindow)c).Close);
        },
        // The repay panel's accept button repays its loan; its close button hides it.
        ["ReturnLoanWindow"] = c =>
        {
            SceneObject<Button>(c.gameObject).With(b => b.name = "Accept").Calling(((ReturnLoanWindow)c).Accept);
            SceneObject<Button>(c.gameObject).With(b => b.name = "Close").Calling(((ReturnLoanWindow)c).Close);
        },
    };
}
