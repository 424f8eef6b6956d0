/*
 * Runs the in-game HUD. It builds the bottom building panel from settings, filtered by what the
 * lock manager has unlocked, and keeps the money, passenger, airliner, workflow and operations
 * labels current through manager observer callbacks. Windows, helpers and tooltips are opened
 * through it. Awake registers observers and builds the window manager and scroll list.
 * InitDependencies must run before any input-driven method, because those read the inputs manager,
 * lock manager and command manager it fetches. Save and load callbacks reset and refill the
 * counters. Update applies queued label changes, deferred refreshes and price recalculation once
 * per frame.
 */
using Classes.Core;
using DG.Tweening;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Settings;
using Settings.Validation.Attributes;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Core;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TrafficSystem;
using UI;
using static UI.ToolTipWindow;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Registered with the dependency resolver in Awake, so static helpers and other systems reach the
/// single instance through DependencyResolver.Get.
/// </summary>
public class UIController : MonoBehaviour, IConsoleCommandProvider, GameReadyEvent, ISaveData, FinanceManager.IFinancesObserver, PassengersManager.IObserver, AirplanesManager.IObserver, OperationalManager.IListener, ITimeObserver, ITime
{
    #region LOCK CONSTANTS

    /// <summary>
    /// Lock category checked for building items; an item whose name is empty skips the check and is
    /// always listed.
    /// </summary>
    public const string kBuildingsLockCategory = "Buildings";

    #endregion


    #region Settings structures

    /// <summary>
    /// Settings for one bottom-panel button, loaded from the UI config list that LoadUIConfig
    /// reads.
    /// </summary>
    public class TopPanelItemSettings : ISettings
    {
        [Parse] public string name;

        /// <summary>
        /// The {0} placeholder in each resource path is filled from the icon field, giving separate
        /// sprites for the on and off states.
        /// </summary>
        [Resource("icon", new[] { "Textures/TopPanelButtonIcons/{0}_on" })] public Sprite defaultSprite { get;  }
        [Resource("icon", new[] { "Textures/TopPanelButtonIcons/{0}_off" })] public Sprite pushedSprite { get;  }

        [Parse] public string icon;
        [Parse] public string toolName;

        [Parse] public string category;

        /// <summary>
        /// The two optional name/value pairs become entries of toolParams, which is passed to the
        /// tool when the button is selected.
        /// </summary>
        [Parse] private string toolParam1Name;
        /// <summary>
        /// The reference check against building settings applies only to object creation tools that
        /// use just the first parameter.
        /// </summary>
        [Reference(typeof(BuildingsSettingsCommon), null)]
        [ValidateOnlyIf("toolName", "ObjectCreationTool")]
        [ValidateOnlyIf("toolParam2Name", "")]
        [Parse] private string toolParam1Value;

        [Parse] private string toolParam2Name;
        [Parse] private string toolParam2Value;

        public Dictionary<string, object> toolParams = new Dictionary<string, object>();

        public string keyName => "Name";

        /// <summary>
        /// Fills the parsed fields first, then adds each parameter pair whose name is set; if both
        /// names are equal, the second Add throws because dictionary keys must be unique.
        /// </summary>
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            SettingsHelper.LoadFromJson(this, dict);
            if (!string.IsNullOrEmpty(toolParam1Name))
            {
                toolParams.Add(toolParam1Name, toolParam1Value);
            }

            if (!string.IsNullOrEmpty(toolParam2Name))
            {
                toolParams.Add(toolParam2Name, toolParam2Value);
            }
        }

        /// <summary>
        /// Returns null, so these settings are never written back.
        /// </summary>
        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    /// <summary>
    /// Runtime data for one panel button, shared between the per-category list and the flat list
    /// built in LoadUIConfig, so a price refresh on one is seen through both.
    /// </summary>
    public class TopPanelItemInfo
    {
        public string itemName { get;  }
        public Sprite defaultSprite{ get;  }
        public Sprite pushedSprite { get;  }

        public string iconName;
        public string toolName;
        /// <summary>
        /// Set by FetchTopPanelItems when the item sits in the freshly unlocked list, so the button
        /// can mark it as new.
        /// </summary>
        public bool justAppeared = false;
        public Dictionary<string, object> toolParams;
        public float purchasePrice { get; private set; }
        public string toolTipDescription { get; private set; }
        private bool m_pricesDefined ;

        public ObjectInfoPanelData objectInfoPanelData;

        /// <summary>
        /// Fetches prices on first read only; later refreshes come from Update calling InitPrices
        /// directly when UpdateAllPrices has been requested.
        /// </summary>
        public bool pricesDefined
        {
            get
            {
                if (m_pricesDefined == false)
                {
                    InitPrices();
                    m_pricesDefined = true;
                }

                // Reports whether a price exists by comparing against -1; with no tool found,
                // InitPrices stores float.MaxValue instead.
                return purchasePrice != -1f;
            }
        }

        /// <summary>
        /// Sprites come from the icon registry rather than the settings' resource attributes, and
        /// toolParams refers to the settings' own dictionary, not a copy.
        /// </summary>
        public TopPanelItemInfo(TopPanelItemSettings itemSettings, CombinedServiceDescription serviceDescription)
        {
            iconName = itemSettings.icon;
            itemName = itemSettings.name;
            (defaultSprite, pushedSprite) = ObjectInfoPanelDataCreator.AddItemIcon(itemName, iconName);
            toolName = itemSettings.toolName;
            toolParams = itemSettings.toolParams;
            // Runs after the name, sprites and tool are set, because it receives this half-built
            // instance.
            objectInfoPanelData = ObjectInfoPanelDataCreator.CreateForTopPanelButton(this, serviceDescription);

        }

        /// <summary>
        /// Asks the named tool for this item's tooltip text and price; a tool that is missing or is
        /// not a top-panel tool yields an empty tooltip and the largest float as price.
        /// </summary>
        public void InitPrices()
        {
            var topPanelTool = Tool.ToolByName(toolName) as ITopPanelTool;
            if (topPanelTool != null)
            {
                toolTipDescription = topPanelTool.GetToolTipFor(itemName);
                purchasePrice = topPanelTool.GetPriceFor(itemName);
            }
            else
            {
                toolTipDescription = string.Empty;
                purchasePrice = float.MaxValue; 
            }
        }

    }

    /// <summary>
    /// One entry in a units window, built either from staff settings or from a loosely typed
    /// dictionary.
    /// </summary>
    public class UnitWindowItemData
    {
        public Settings.StaffSettings settings;
        public Sprite icon;
        public float cost;
        public string name;
        public string id;
        public string objectType;

        /// <summary>
        /// The settings name serves as both id and object type.
        /// </summary>
        public UnitWindowItemData(Settings.StaffSettings settings)
        {
            this.settings = settings;
            icon = ResourceLoader.Load<Sprite>(settings.iconFileName);
            cost = settings.cost;
            name = settings.shortDescription;
            objectType = settings.name;
            id = settings.name;
        }

        /// <summary>
        /// Each key is optional; a missing key leaves the field at its default (null or 0), and a
        /// value that is not a string turns into null through the as cast.
        /// </summary>
        public UnitWindowItemData(Dictionary<string, object> itemInfo)
        {
            if (itemInfo.ContainsKey("icon"))
            {
                // Icon names are relative to the unit icons folder, so a value "a" loads
                // "Textures/UnitIcons/a".
                var iconPath = "Textures/UnitIcons/" + (itemInfo["icon"] as string);
                icon = ResourceLoader.Load<Sprite>(iconPath);
            }

            if (itemInfo.ContainsKey("cost"))
            {
                // Convert.ToSingle accepts any boxed numeric type, so an integer or double from
                // JSON both work.
                cost = Convert.ToSingle(itemInfo["cost"]);
            }

            if (itemInfo.ContainsKey("name"))
            {
                name = itemInfo["name"] as string;
            }

            if (itemInfo.ContainsKey("objectType"))
            {
                objectType = itemInfo["objectType"] as string;
            }
            
            if (itemInfo.ContainsKey("id"))
            {
                id = itemInfo["id"] as string;
            }
            
        }
    }

    /// <summary>
    /// Data a units window needs: the item list, its title, the item label and the lock category
    /// that blocks it.
    /// </summary>
    public interface IUnitsWindowDataProvider
    {
        List<UnitWindowItemData> items { get; }
        string caption { get; }
        string itemName { get; }
        string blockerCategory { get; }
    }

    /// <summary>
    /// Wraps a list of staff settings into window items, one per setting and in the same order.
    /// </summary>
    public class UnitsWindowModelStaff<T> : IUnitsWindowDataProvider where  T : Settings.StaffSettings
    {
        public List<UnitWindowItemData> items { get; private set; }
        public string caption { get; private set; }
        public string itemName { get; private set; }
        public string blockerCategory { get; private set; }

        public UnitsWindowModelStaff(string name, string blockerCategory, string caption, List<T> settings)
        {
            List<UnitWindowItemData> itemDatas = new List<UnitWindowItemData>();
            foreach (var setting in settings)
            {
                itemDatas.Add(new UnitWindowItemData(setting));
            }
            items = itemDatas;
            itemName = name;
            this.blockerCategory = blockerCategory;
            this.caption = caption;
        }
    }

    /// <summary>
    /// Panel categories; ItemsForCategory maps each one except Nothing to a config category string
    /// of the same name, and Nothing means the panel is closed.
    /// </summary>
    public enum TopPanelCategory
    {
        Nothing = 0,
        BuildingTools = 1,
        Facilities = 2,
        AirfieldBuildings = 3,
        CheckPoints = 4,
        TerminalServices = 5,
        RunwaysAndRamps = 6,
        RoadTools = 7,
        TerminalDoors = 8,
        Decorations = 9,
    }
    
    
    #endregion

    #region NONSERIALIZED PROPERTIES

    public bool enabledDebugToolTip { get; set; }

    /// <summary>
    /// Resolved on first use and cached; if the resolver returns null, the lookup is repeated on
    /// the next read.
    /// </summary>
    private TrafficSystemManagerInGame trafficManager
    {
        get
        {
            if (m_trafficManager == null )
            {
                m_trafficManager = DependencyResolver.Get<TrafficSystemManagerInGame>();
            }
            return m_trafficManager;
        }
    }

    

    public CombinedServiceDescription combinedServiceDescription => m_combinedServiceDescription;
    
    public CombinedServiceDescription GetCombinedServiceDescription() {return m_combinedServiceDescription;}

    public LineAugmentationHelper augmentationHelper => m_augmentationHelper;

    #endregion

    #region SERIALIZABLE PROPERTIES

    [Header("Windows")]
    [SerializeField] private NamedPrefabsList m_windowPrefabs = default;
    [SerializeField] private RectTransform m_windowContainer = default;
    [SerializeField] private RectTransform m_fullScreenWindowContainer = default;
    [SerializeField] private RectTransform m_topWindowContainer = default;
    [SerializeField] private RectTransform m_internalWindowContainer = default;
    [SerializeField] private PendingFlightList m_onDemandPanel = default;
    [SerializeField] private NamedGameObjectsCache m_windowCache = default;

    [Header("HUD Labels")]
    [SerializeField] private HUDFPS m_fps = default;
    [SerializeField] private TMP_Text m_moneyLabel = default;
    [SerializeField] private TMP_Text m_workflowLabel = default;
    [SerializeField] private TMP_Text m_airlinersLabel = default;
    [SerializeField] private TMP_Text m_passengersLabel = default;
    [SerializeField] private TMP_Text m_operationsLabel = default;
    [SerializeField] private Image m_operationsImage = default;
    [SerializeField] private Sprite m_badEffSprite = default;
    [SerializeField] private Sprite m_goodEffSprite = default;
    [SerializeField] private Button m_showObjectivesButton = default;
    [SerializeField] private Color m_goodEffColor = Color.green;
    [SerializeField] private Color m_badEffColor = Color.red;

    [Header("Info Helpers")] 
    [SerializeField] private InfoHelper m_roadHelperWindow;
    [SerializeField] private InfoHelper m_buildingHelperWindow;
    [SerializeField] private InfoHelper m_buildingEditingHelperWindow;
    [SerializeField] private InfoHelper m_nightHelperWindow;
    [SerializeField] private InfoHelper m_researchHelperWindow;
    [SerializeField] private InfoHelper m_linkingModeHelperWindow;
    [SerializeField] private InfoHelper m_buldoserHelper;
    [SerializeField] private InfoHelper m_controlsHelper;
    [SerializeField] private InfoHelper m_contractHelperWindow;
    [SerializeField] private DrateLix.Builders.Terminals.UIInfoHelper m_terminalConstructionHelper;
    /// <summary>
    /// Filled by InitHelpers, mapping each helper enum value to its serialized helper window.
    /// </summary>
    private Dictionary<UIHelperWindow, InfoHelper> m_helpers = new Dictionary<UIHelperWindow, InfoHelper>();

    #endregion SERIALIZABLE PROPERTIES

    #region Private fields

    private Tool m_defaultTool;
    private Tool m_eraserTool;
    /// <summary>
    /// Config items grouped by their category string, built by LoadUIConfig.
    /// </summary>
    private Dictionary<string, List<TopPanelItemInfo>> m_topPanelItems;
    /// <summary>
    /// The filtered, unlocked items of the open category; scroll list indexes refer to this list,
    /// not to the full category list.
    /// </summary>
    private List<TopPanelItemInfo> m_panelItems = new List<TopPanelItemInfo>();



    /// <summary>
    /// Units window data keyed by window name, filled in Start.
    /// </summary>
    private Dictionary<string, IUnitsWindowDataProvider> m_unitWindows;

    /// <summary>
    /// Lockable UI elements keyed by locker name, gathered from child objects in Start.
    /// </summary>
    readonly Dictionary<string, ILockedUIElement> m_lockedElements = new Dictionary<string, ILockedUIElement>();
    /// <summary>
    /// Collects label changes so the text is written in Update instead of in every callback.
    /// </summary>
    readonly BatchUIUpdater m_textUpdates = new BatchUIUpdater();
    readonly DelayUpdater<UpdateVariants> m_delayUpdates = new DelayUpdater<UpdateVariants>();

    /// <summary>
    /// Nothing here means the building panel is closed.
    /// </summary>
    private TopPanelCategory m_topPanelCategory = TopPanelCategory.Nothing;
    /// <summary>
    /// Category reopened by TogglePanelCategory and ShowBuildingPanel; it starts as Facilities
    /// until another category is opened.
    /// </summary>
    private TopPanelCategory m_lastTopPanelCategory = TopPanelCategory.Facilities;
    /// <summary>
    /// Category button currently shown as pushed, or null when the panel is closed.
    /// </summary>
    private Button m_topPanelCategoryButton;
    [Header("Tool tip")] 
    [SerializeField] private ToolTipWindow m_toolTip;
    [SerializeField] private ToolTipDescription m_researchToolTipDescription;

    [Header("Bottom scroll")] [SerializeField]
    private GameObject m_topPanel;

    [SerializeField] private TopPanelButton m_topPanelBottomPrefab = default;
    [SerializeField] private float m_topPanelShownY = default;
    [SerializeField] private float m_topPanelHiddenY = default;

    [SerializeField] private ScrollRect m_categoriesItemsScroll = default;
    [SerializeField] private GameObject[] m_scrollArrows = default;
    [SerializeField] private ScrollViewSlider m_scrollSlider = default;
    [SerializeField] private BuildingPanelCategories m_categories = default;
    [SerializeField] private GameObject m_hud = default;
    public AirlinerParkingServices parkingServicesPrefab;
    private SmartSelectableScrollList<TopPanelButton> m_catScrollHelper;

    private Tween m_topPanelTween;
    private List<TopPanelItemInfo> m_allTopPanelItems;

    public WindowManager windowManager;
    private InputsManager m_inputsManager;
    private DrateLix.Commands.CommandManager m_commandsManager;
    /// <summary>
    /// Esc handlers tried in order until one returns true; the order is set in InitEscHandlers.
    /// </summary>
    private List<Func<bool>> m_escHandlers = new List<Func<bool>>();
    private LockManager m_lockManager;
    private TrafficSystemManagerInGame m_trafficManager;
    /// <summary>
    /// Build mode flag, changed only through SwitchMode so the sound, the on-demand panel and the
    /// command stay in step.
    /// </summary>
    bool m_buildMode;

    public Action ExitToMain;
    public Action ConsoleStatusChanged;

    /// <summary>
    /// Keys for deferred refreshes in m_delayUpdates.
    /// </summary>
    public enum UpdateVariants
    {
        moneyChanged = 1,

    }

    [Header("Hud Buttons")] [SerializeField]
    private Button m_buildingToolsButton = default;

    [SerializeField] private Button m_facilitiesButton = default;
    [SerializeField] private Button m_otherBuildingsButton = default;
    [SerializeField] private Button m_checkPointsButton = default;
    [SerializeField] private Button m_terminalServicesButton = default;
    [SerializeField] private Button m_runwaysAndRampsButton = default;
    [SerializeField] private Button m_roadToolsButton = default;
    [SerializeField] private Button m_terminalDoorsButton = default;
    [SerializeField] private Button m_vehiclesWindowButton = default;
    [SerializeField] private Button m_staffWindowButton = default;
    [SerializeField] private Button m_contractsWindowButton = default;
    [SerializeField] private Button m_researchWindowButton = default;
    [SerializeField] private Button m_dailyReportWindowButton = default;
    [SerializeField] private Button m_scheduleWindowButton = default;
    [SerializeField] private Button m_buldoserButton = default;
    [SerializeField] private Button m_fuelManagementWindowButton = default;
    [SerializeField] private Button m_cargoManagementWindowButton = default;
    [SerializeField] private Button m_loansManagementWindowButton = default;
    [SerializeField] private Button m_questWindowButton = default;

    [Header("Bills Notifications")] [SerializeField]
    private GameObject m_lastBills = default;

    [SerializeField] private BillLabel m_billLabelPrefab = default;

    /// <summary>
    /// The inspector button calls ShowTestBills to preview bill labels.
    /// </summary>
    [InspectorButton(nameof(ShowTestBills))] [SerializeField]
    bool m_showBills;

    [SerializeField] private PauseMenu m_pauseMenu;

    /// <summary>
    /// Names of buildings unlocked since the panel last listed them; FetchTopPanelItems removes
    /// each name as it flags the item as just appeared.
    /// </summary>
    private List<string> m_unlockedItems;

    [SerializeField] private GridPanelButton m_gridPanelButton = default;
    [SerializeField] private RoadSnappingPanel m_roadSnappingPanel = default;
    [SerializeField] private LineAugmentationHelper m_augmentationHelper = default;
    [SerializeField] private ObjectInfoPanel m_objectInfoPanel = default;
    [SerializeField] private CombinedServiceDescription m_combinedServiceDescription;

    private TextDataUpdate<int> m_passengersCounter;
    private TextDataUpdate<int, int> m_airplanesCounter;
    private TextDataUpdate<float> m_moneyCounter;
    private TextDataUpdate<int, int> m_workFlowCounter;
    private TextImageDataUpdate<int, int> m_operationsCounter;
    /// <summary>
    /// Set by UpdateAllPrices; Update recalculates every item price once and clears the flag.
    /// </summary>
    private bool m_needUpdatePrices;

    private PushButton m_buldozerPushButton;
    [SerializeField] private ResourceIndicator m_fuelIndicator = default;
    [SerializeField] private ResourceIndicator m_cargoIndicator = default;

    [Header("debug")] [SerializeField] private DebugPanel m_debugPanel = default;
    [SerializeField] private DebugIMGUI m_debugWindows = default;

    public enum UIHelperWindow
    {
        Road,
        Building,
        BuildingEdit,
        Night,
        Research,
        Linking,
        Buldozer,
        Controls,
        Contracts,
    }

    #endregion

    #region Initialization

    // Awake is called when the script instance is being loaded.
    void Awake()
    {
        // Observers are added here and removed in OnDestroy, so this list and the removal list
        // have to stay matched.
        ObserversManager<GameReadyEvent>.Add(this);
        DependencyResolver.Add(this);
        ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
        ObserversManager<PassengersManager.IObserver>.Add(this);
        ObserversManager<AirplanesManager.IObserver>.Add(this);
        ObserversManager<OperationalManager.IListener>.Add(this);
        ObserversManager<ITime>.Add(this);
        

        m_unlockedItems = new List<string>();

        // Modal and notification windows share one container; each other window type has its own.
        var windowsContainers = new Dictionary<WindowManager.Type, RectTransform>
        {
            { WindowManager.Type.Fullscreen, m_fullScreenWindowContainer },
            { WindowManager.Type.Modal, m_windowContainer },
            { WindowManager.Type.Notification, m_windowContainer },
            { WindowManager.Type.System, m_topWindowContainer },
            { WindowManager.Type.Internal, m_internalWindowContainer },
        };

        m_buldozerPushButton = m_buldoserButton.GetComponent<PushButton>();

        // The esc handler lambdas only read fields when they run, so registering them before
        // InitDependencies fills the inputs manager is fine as long as Esc is not pressed earlier.
        InitHelpers();
        InitEscHandlers();

        // With the multiple-windows feature flag on, the window manager is told to reuse window
        // content.
        bool reuseWindowContent = Global.featureToggles.HasFlag(Global.FeatureToggle.MultipleWindows);

        windowManager = new WindowManager(
            windowsContainers,
            m_windowPrefabs,
            m_windowCache,
            reuseWindowContent);
        
        // Snap distance equals one button's width, so the slider moves by whole buttons.
        m_scrollSlider.SetSnapDistance(((RectTransform) m_topPanelBottomPrefab.transform).rect.width);

        // The scroll list calls UpdateTopPanelButton to fill each visible button; selecting a
        // button reaches TopPanelButtonPressed through itemSelected.
        m_catScrollHelper = new SmartSelectableScrollList<TopPanelButton>(
            m_categoriesItemsScroll,
            m_topPanelBottomPrefab,
            UpdateTopPanelButton, false, true,
            SmartScrollList<TopPanelButton>.Setup.Horizontal);
        m_catScrollHelper.itemSelected += TopPanelButtonPressed;
        
        m_passengersCounter = new TextDataUpdate<int>(m_textUpdates, m_passengersLabel, (x) => x.ToString());
        m_airplanesCounter = new TextDataUpdate<int, int>(m_textUpdates, m_airlinersLabel, (x, y) => $"{x}/{y}");
        // Shows runway-scaled operations; the sign of the effect value picks the colour and
        // sprite, and zero gives white text with the icon hidden, e.g. effect 3 gives the good
        // colour and sprite.
        m_operationsCounter = new TextImageDataUpdate<int, int>(m_textUpdates, m_operationsLabel, m_operationsImage,
            (ops, eff, text) =>
            {
                text.text = $"{ops}";
                text.color = eff == 0? Color.white : eff>0? m_goodEffColor : m_badEffColor;
            },
            (ops, eff, image) =>
            {
                image.gameObject.SetActive(eff != 0);
                image.sprite = eff > 0 ? m_goodEffSprite : m_badEffSprite;
            });

        // In sandbox mode the label shows the word Sandbox instead of an amount; otherwise the
        // formatter returns both the text and the colour.
        m_moneyCounter = new TextDataUpdate<float>(m_textUpdates, m_moneyLabel, (money) =>
        {
            var fm = DependencyResolver.Get<FinanceManager>();
if(fm.isSandbox)return "Sandbox";

            var color = Color.white;

            var result = StringFormatHelper.ConvertToMoneyFormat(money, out color);
            m_moneyLabel.color = color;
            return result;
        });
        // Receives (cost, current) and shows the spare workflow, e.g. cost 3 and current 10
        // display 7.
        m_workFlowCounter = new TextDataUpdate<int, int>(m_textUpdates, m_workflowLabel, (x, y) => $"{y-x}");

        m_researchWindowButton.onClick.AddListener(() =>
        {
            OpenResearchWindow();
        });

        m_fuelManagementWindowButton.onClick.AddListener(() =>
        {
            // The fuel and cargo buttons open the shared resource window flow with their job type,
            // then clear their notification bubble.
            OpenResourceManagement(JobType.CreateJobType(RegularJobs.TransferFuel));
            m_fuelManagementWindowButton.GetComponent<NotificationBubble>().HideBubble();
        });

        m_cargoManagementWindowButton.onClick.AddListener(() =>
        {
            OpenResourceManagement(JobType.CreateJobType(RegularJobs.TransferCargo));
            m_cargoManagementWindowButton.GetComponent<NotificationBubble>().HideBubble();
        });

        m_loansManagementWindowButton.onClick.AddListener(() =>
        {
            ToggleSpecialWindowWithName("LoansWindow", true);
            m_loansManagementWindowButton.GetComponent<NotificationBubble>().HideBubble();
        });

        m_dailyReportWindowButton.onClick.AddListener(() =>
        {
            ToggleSpecialWindowWithName("DailyReportWindow", true);
            m_dailyReportWindowButton.GetComponent<NotificationBubble>().HideBubble();
        });

        m_contractsWindowButton.onClick.AddListener(() =>
        {
            ToggleSpecialWindowWithName("ContractsWindow", true);
            m_contractsWindowButton.GetComponent<NotificationBubble>().HideBubble();
        });

        m_scheduleWindowButton.onClick.AddListener(() =>
        {
            ToggleSpecialWindowWithName("ScheduleWindow", true);
            m_scheduleWindowButton.GetComponent<NotificationBubble>().HideBubble();
        });

        m_fps.gameObject.SetActive(FPSSettings.active);
        FPSSettings.UpdateEvent += ShowFPSEvent;

        // Money changes trigger this refresh so button affordability is redrawn when Update
        // flushes the delayed updates.
        m_delayUpdates.Add(UpdateVariants.moneyChanged, () =>
        {
            m_catScrollHelper.UpdateVisibleItems();
        });
    }

    #endregion Initialization


    /// <summary>
    /// The callback is shared with the on-demand panel's collapse event and is also called after
    /// loading, so it must be set before Loaded or NewGameLoaded runs.
    /// </summary>
    public void SetFFBlockerFunction(Action<bool> action)
    {
        m_ffBlockFunction = action;
        m_onDemandPanel.onCollapsed = m_ffBlockFunction;
    }

    Action<bool> m_ffBlockFunction; 
    
    public bool IsObjectPanelHidden()
    {
        return m_objectInfoPanel.isHidden;
    }
    
    public void ShowObjectInfoPanel(ObjectInfoPanelData data)
    {
        if(data == null)
        {
            return;
        }
        m_objectInfoPanel.Show(data);
    }

    /// <summary>
    /// With ignoreIfMouseOverPanel set, the panel stays open while the cursor is over it.
    /// </summary>
    public void HideObjectInfoPanel(bool ignoreIfMouseOverPanel = false)
    {
        if(ignoreIfMouseOverPanel && m_objectInfoPanel.IsOverUI(Input.mousePosition))
        {
            return;
        }

        m_objectInfoPanel.Hide();
    }
    
    private void ShowFPSEvent(bool active)
    {
        m_fps.gameObject.SetActive(active);
    }

    /// <summary>
    /// Opens the research window and, when a research is given, scrolls it to that research's id.
    /// </summary>
    public void OpenResearchWindow(Research research = null)
    {
        var win = windowManager.OpenWindow<ResearchWindow>("ResearchWindow");
        m_researchWindowButton.GetComponent<NotificationBubble>().HideBubble();
        if (research != null)
        {
            win.GoToTheResearch(research.settings.id);
        }
    }


    void OnEnable()
    {
    }

    void OnDisable()
    {
    }

    /// <summary>
    /// Opens the error window on assertions and exceptions; other log types are ignored.
    /// </summary>
    void HandleLog(string logString, string stackTrace, LogType type)
    {
        if (type == LogType.Assert || type == LogType.Exception)
        {
            ToggleSpecialWindowWithName("ErrorWindow", false);
        }
    }

    /// <summary>
    /// The night helper is shown when the operational manager reports no operations.
    /// </summary>
    public void OnGameReady()
    {
        ShowHelper(UIHelperWindow.Controls, true);
        ShowHelper(UIHelperWindow.Night, !DependencyResolver.Get<OperationalManager>().HasOperations());
    }

    /// <summary>
    /// Fetches managers and subscribes to lock and airline events; the panel, esc and tool methods
    /// depend on the fields set here.
    /// </summary>
    public void InitDependencies()
    {
        m_inputsManager = DependencyResolver.Get<InputsManager>();

        m_eraserTool = Tool.GetTool<BulldozerTool>();

        // Object picking becomes the tool that ActivateDefaultTool returns to.
        m_inputsManager.gameInput.SetDefaulTool(Tool.GetTool<ObjectPickingTool>());
		
		m_commandsManager = DependencyResolver.Get<DrateLix.Commands.CommandManager>();

        m_lockManager = DependencyResolver.Get<LockManager>();
        DependencyResolver.Get<RunwaysManager>().runwaysCounterChanged += OnRunwayCounterChanged;
        m_lockManager.AddLockerListener("UI", UnlockUIElement);
        m_lockManager.AddLockerListener(kBuildingsLockCategory, BuildingUnlocked);
        AirlinesManager airlinesManager = DependencyResolver.Get<AirlinesManager>();
        // New contracts and unlocked tiers both light the contracts bubble, but only once the
        // UI/ContractWindow feature is available.
        airlinesManager.NewContractListener += airlines =>
        {
            ShowNotificationBubbleForButton(m_contractsWindowButton, "UI", "ContractWindow");
        };
        airlinesManager.TierUnlocked += airlines =>
        {
            ShowNotificationBubbleForButton(m_contractsWindowButton, "UI", "ContractWindow");
        };
        m_lockManager.AddLockerListener("Airlines", (name, unlock) =>
        {
            ShowNotificationBubbleForButton(m_scheduleWindowButton, "UI", "Schedule");
        });
        m_lockManager.AddLockerListener("Research", (name, unlock) =>
        {
            ShowNotificationBubbleForButton(m_researchWindowButton, "UI", "ResearchWindow");
        });
    }

    /// <summary>
    /// Builds the HR window data from staff settings whose names contain "Officer", then sets
    /// lockable elements and category buttons to match the current lock state.
    /// </summary>
    void Start()
    {
        ShowGridSettings(false);

        m_unitWindows = new Dictionary<string, IUnitsWindowDataProvider>();
        List<Settings.StaffSettings> staff =
            new List<Settings.StaffSettings>(DependencyResolver.Get<DrateLix.Game.Staff.TerminalStaffManager>().staffSettings.Values.Where((x) => x.name.Contains("Officer")));
        m_unitWindows.Add("HRWindow", new UnitsWindowModelStaff<Settings.StaffSettings>("Staff", "Staff", "HUMAN RESOURCES", staff));

        GatherLockableUIElements();
        UpdateLockedElements();
        UpdateCategoryButtons();
    }

    void OnDestroy()
    {
        DependencyResolver.Remove(this);
        ObserversManager<GameReadyEvent>.Remove(this);
        ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
        ObserversManager<AirplanesManager.IObserver>.Remove(this);
        ObserversManager<PassengersManager.IObserver>.Remove(this);
        ObserversManager<OperationalManager.IListener>.Remove(this);
        ObserversManager<ITime>.Remove(this);
        FPSSettings.UpdateEvent -= ShowFPSEvent;
    }

    #region Core methods
    public void DisableQuestButton()
    {
        m_showObjectivesButton.enabled = false;
    }

    /// <summary>
    /// Runs handlers until one reports it handled the key; an exception stops the chain and is
    /// logged instead of propagating.
    /// </summary>
    public void EscPressed()
    {
        try
        {
            foreach (var fun in m_escHandlers)
            {
                if (fun.Invoke()) return;
            }
        }
        catch (Exception)
        {
            Debug.LogError("Something went wrong in UIController.EscPressed");
        }
    }

    #endregion

    #region Methods

    public void ShowHelpWindow()
    {
        ToggleSpecialWindowWithName("HelpWindow", false);
    }

    public void ShowHUD(bool show)
    {
        m_hud.SetActive(show);
    }

    public void ToggleSpecialWindow(string name)
    {
        windowManager.ToggleSpecialWindowWithName(name, true);
    }

    /// <summary>
    /// With showOnly true an open window is left open; with false a second call closes it.
    /// </summary>
    GameObject ToggleSpecialWindowWithName(string name, bool showOnly = false)
    {
        return windowManager.ToggleSpecialWindowWithName(name, showOnly);
    }

    /// <summary>
    /// Closes the building panel before toggling the schedule window.
    /// </summary>
    public void ToggleScheduleWindow()
    {
        HideBuildingPanel();
        ToggleSpecialWindowWithName("ScheduleWindow", false);
        m_contractsWindowButton.GetComponent<NotificationBubble>().HideBubble();
    }

    public void ToggleMailWindow()
    {
        ToggleSpecialWindowWithName("MailWindow", true);
    }

    public void MakeSureObjectivesAreVisible()
    {
    }

    public void ToggleContractWindow()
    {
        ToggleSpecialWindowWithName("ContractsWindow", false);
    }

    public void ToggleDailyReportWindow()
    {
        var win = windowManager.OpenWindow<DailyReportWindow>("DailyReportWindow");
        win.DataUpdated();
    }

    public void ToggleWinWindow()
    {
        ToggleSpecialWindowWithName("WinWindow", false);
    }

    /// <summary>
    /// Opening the report also enables its button and gives it the normal title.
    /// </summary>
    public DailyReportWindow OpenDailyReport()
    {
        var win = windowManager.OpenWindow<DailyReportWindow>("DailyReportWindow");
        m_dailyReportWindowButton.interactable = true;
        m_dailyReportWindowButton.GetComponent<ToolTipDescription>().title =
            LocalizationManager.GetLocalized("NewCanvas_DailyReportWindow_Title");
        return win;
    }

    /// <summary>
    /// Opens the window matching the job type, then sends "ShowWithJobType" to every component
    /// under it, inactive ones included, so the window shows that job type.
    /// </summary>
    public void OpenResourceManagement(JobType jobType)
    {
        var window = ToggleSpecialWindowWithName(GetResourceManagementWindow(jobType), true);

        MessengerExtensions.MessengerThatIncludesInactiveElements.SendMessageToAll(window, "ShowWithJobType", new object[] { jobType });
    }

    /// <summary>
    /// Compares against freshly created job types; any type other than fuel, mail or cargo gives an
    /// empty name.
    /// </summary>
    string GetResourceManagementWindow(JobType jobType)
    {
        if (JobType.CreateJobType(RegularJobs.TransferFuel) == jobType)
        {
            return "FuelManagementWindow";
        }

        if (JobType.CreateJobType(RegularJobs.TransferMail) == jobType)
        {
            return "MailManagementWindow";
        }

        if (JobType.CreateJobType(RegularJobs.TransferCargo) == jobType)
        {
            return "CargoManagementWindow";
        }

        return string.Empty;
    }

    public void ToggleVehiclesWindow()
    {
        var win = windowManager.OpenWindow<VehiclesWindow>("VehiclesWindow");
        win.UpdateData();
        m_vehiclesWindowButton.GetComponent<NotificationBubble>().HideBubble();
    }

    /// <summary>
    /// Opens the vehicles window, optionally with the purchase view, and selects the given parking.
    /// </summary>
    public void ToggleVehiclesWindow(IVehicleParking selectedDepotBuilding, bool showPurchaseWindow = false)
    {
        var obj = ToggleSpecialWindowWithName("VehiclesWindow", true);
        var win = obj.GetComponent<VehiclesWindow>();

        if (showPurchaseWindow)
        {
            win.ShowVehiclePurchaseWindow();
        }

        win.SelectParking(selectedDepotBuilding);
    }

    public void ToggleHRWindow()
    {
        var win = windowManager.OpenWindow<UnitsWindow>("HRWindow");
        win.unitsWindow = m_unitWindows["HRWindow"];
        m_staffWindowButton.GetComponent<NotificationBubble>().HideBubble();
    }

    /// <summary>
    /// A null button is ignored; unpushing a button also clears the scroll list selection, and
    /// either way the button's bubble is hidden.
    /// </summary>
    void ToggleCategoryButton(Button button, bool toggle)
    {
        if (button == null)
        {
            return;
        }

        SoundManager.mainAudio.PlaySound("Play_UI_Switch");
        button.GetComponent<IPushButton>().pushed = toggle;

        if (!toggle)
        {
            m_catScrollHelper.DeselectAll(true);
        }
        
        button.GetComponent<NotificationBubble>().HideBubble();

    }

    /// <summary>
    /// Unpushes the previous category button before pushing the new one; passing null just clears
    /// the selection.
    /// </summary>
    private void SetSelectedCategory(Button button)
    {
       ToggleCategoryButton(m_topPanelCategoryButton, false);
       m_topPanelCategoryButton = button;
       ToggleCategoryButton(m_topPanelCategoryButton, true);
    }

    public void LoadGame(SaveData saveData)
    {
        // The daily report is enabled only after at least one day has passed, and the tooltip
        // title changes with it.
        m_dailyReportWindowButton.interactable = TimeManager.DaysSinceBeginning() > 0;
        if (m_dailyReportWindowButton.interactable)
        {
            m_dailyReportWindowButton.GetComponent<ToolTipDescription>().title =
                LocalizationManager.GetLocalized("NewCanvas_DailyReportWindow_Title");
        }
        else
        {
            m_dailyReportWindowButton.GetComponent<ToolTipDescription>().title =
                LocalizationManager.GetLocalized("DAILY_REPORT_WILL_BE_AVAILABLE_TOMORROW");
        }

        UpdateLockedElements();
        UpdateCategoryButtons();
    }

    public void NewGame(GameSetup gameSetup)
    {
        m_inputsManager.gameInput.Reset();
        m_dailyReportWindowButton.interactable = false;
        m_dailyReportWindowButton.GetComponent<ToolTipDescription>().title = LocalizationManager.GetLocalized("DAILY_REPORT_WILL_BE_AVAILABLE_TOMORROW");
        UpdateLockedElements();
        UpdateCategoryButtons();
    }

    /// <summary>
    /// Clears debug windows, notifications, helpers, the building panel (without animation), tools
    /// and open windows before a save is applied.
    /// </summary>
    public void PrepareToLoadGame()
    {
        m_debugWindows.Clear();
        ScreenNotifications.ResetAll();
        InfoHelper.Clear();
        HideBuildingPanel(true);
        m_inputsManager.gameInput.ResetTools();
        windowManager.ClearWindows();
    }

    /// <summary>
    /// Refills the airliner and operations counters from the loaded managers and writes the text at
    /// once rather than waiting for Update.
    /// </summary>
    public void Loaded(SaveData saveData)
    {
        var operationalManager = DependencyResolver.Get<OperationalManager>();
        var airplanesManager = DependencyResolver.Get<AirplanesManager>();

        m_airplanesCounter.SetNewDataFirst(airplanesManager.activeAirliners);
        var opInfo = operationalManager.GetCurrentBaseOps();
        m_airplanesCounter.SetNewDataSecond(opInfo.maxLanded);
        var runwaysCount = DependencyResolver.Get<RunwaysManager>().GetRunWays().Count;
        // Operations scale with runway count, e.g. 2 runways with maxOps 10 and effects -1 show 20
        // with the bad-efficiency style.
        m_operationsCounter.SetNewData(runwaysCount*opInfo.maxOps, runwaysCount*opInfo.effects);
        m_inputsManager.gameInput.Reset();

        m_textUpdates.UpdateAll();

        SetupIndicators();
        // Reports whether the on-demand panel is expanded once the load is done.
        m_ffBlockFunction((!m_onDemandPanel.collapsed));
    }

    public void SaveGame(SaveData saveData)
    {
    }

    /// <summary>
    /// Sets every counter for a fresh game: passengers start at 0, and money and workflow come from
    /// the finance manager.
    /// </summary>
    public void NewGameLoaded(GameSetup gameSetup)
    {
        m_ffBlockFunction((!m_onDemandPanel.collapsed));
        var operationalManager = DependencyResolver.Get<OperationalManager>();
        var airplanesManager = DependencyResolver.Get<AirplanesManager>();
        var opInfo = operationalManager.GetCurrentBaseOps();

        m_airplanesCounter.SetNewDataFirst(airplanesManager.activeAirliners);
        m_airplanesCounter.SetNewDataSecond(opInfo.maxLanded);
        var runwaysCount = DependencyResolver.Get<RunwaysManager>().GetRunWays().Count;
        m_operationsCounter.SetNewData(runwaysCount*opInfo.maxOps, runwaysCount*opInfo.effects);
        m_passengersCounter.SetNewData(0);
        
        var financeManager = DependencyResolver.Get<FinanceManager>();
        m_moneyCounter.SetNewData(financeManager.playerBalance);
        m_workFlowCounter.SetNewData(financeManager.workFlowCost, financeManager.currentWorkFlow);

        m_textUpdates.UpdateAll();

        // Clears the bubble of every category button that has one; categories without a button are
        // skipped.
        foreach (TopPanelCategory category in Enum.GetValues(typeof(TopPanelCategory)))
        {
            Button btn = GetButtonForCategory(category);
            if (btn == null) continue;
            var notification = btn.GetComponent<NotificationBubble>();
            if (notification == null)continue;
            notification.HideBubble();
        }

        // Nothing counts as newly unlocked at the start of a new game.
        m_unlockedItems.Clear();

        SetupIndicators();
    }

    /// <summary>
    /// Each indicator is optional and is set up only when assigned.
    /// </summary>
    private void SetupIndicators()
    {
        if (m_fuelIndicator != null)
        {
            m_fuelIndicator.Setup();
        }

        if (m_cargoIndicator != null)
        {
            m_cargoIndicator.Setup();
        }
    }

    public void PlayerBalanceChanged(float newBalance)
    {
        m_delayUpdates.Trigger(UpdateVariants.moneyChanged);
        m_moneyCounter.SetNewData(newBalance);
    }

    public void PlayerRatingChanged(float newBalance)
    {
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
        m_workFlowCounter.SetNewData(workFlowCost, currentWorkFlow);
        // The research tooltip's default title is formatted with current workflow, cost and their
        // difference, in that order.
        m_researchToolTipDescription.title = string.Format(m_researchToolTipDescription.defaultTitle, currentWorkFlow,
            workFlowCost, currentWorkFlow - workFlowCost);
    }

    /// <summary>
    /// Silent entries and amounts under 1 in absolute value, such as 0.5, create no label or sound.
    /// </summary>
    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
        if (silent || Mathf.Abs(value) < 1) return;

        // Hides the child five places before the end prior to adding the new one, so with 7
        // children child 2 is hidden and children 3 to 7 stay the last five visible.
        var billCount = m_lastBills.transform.childCount;
        if (billCount >= 5)
        {
            var lastBill = m_lastBills.transform.GetChild(billCount - 5).gameObject;
            if (lastBill != null)
            {
                lastBill.SetActive(false);
            }
        }

        if (value < 0)
        {
            SoundManager.mainAudio.PlaySound("Play_MoneyLost");
        }
        else
        {
            SoundManager.mainAudio.PlaySound("Play_MoneyGain");
        }

        Instantiate(m_billLabelPrefab, m_lastBills.transform).SetPayment(value, category);
    }

    /// <summary>
    /// These handlers are wired from category buttons, which pass themselves so the pushed state
    /// can follow.
    /// </summary>
    public void SelectBuildingTools(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.BuildingTools);
    }

    public void SelectFacilities(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.Facilities);
    }

    public void SelectOtherBuildings(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.AirfieldBuildings);
    }

    public void SelectTerminalDoors(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.TerminalDoors);
    }

    public void SelectCheckPoints(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.CheckPoints);
    }

    public void SelectTerminalServices(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.TerminalServices);
    }

    public void SelectRampsAndRunways(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.RunwaysAndRamps);
    }

    public void SelectRoadTools(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.RoadTools);
    }

    public void SelectDecorations(Button btn)
    {
        ShowPanelForCategory(btn, TopPanelCategory.Decorations);
    }

    /// <summary>
    /// Reopens the last used category when the panel is closed, otherwise closes it.
    /// </summary>
    public void TogglePanelCategory()
    {
        if(m_topPanelCategory == TopPanelCategory.Nothing)
            ShowPanelForCategory(m_categories.GetButton(m_lastTopPanelCategory), m_lastTopPanelCategory);
        else
            HideBuildingPanel();
    }

    /// <summary>
    /// Choosing the open category closes the panel, and nothing changes while the active tool
    /// blocks the panel; otherwise build mode is entered, the eraser is dropped and the category's
    /// unlocked items fill the scroll list.
    /// </summary>
    private void ShowPanelForCategory(Button btn, TopPanelCategory category)
    {
        if (category == m_topPanelCategory)
        {
            HideBuildingPanel(false);
            return;
        }

        if (m_inputsManager.gameInput.activeBuildingTool is ITopPanelBlocker)
        {
            return;
        }

        m_buldozerPushButton.pushed = false;

        if (m_inputsManager.gameInput.activeBuildingTool == m_eraserTool)
        {
            m_inputsManager.gameInput.ActivateDefaultTool();
        }

        if(!m_buildMode) SwitchMode();

        // The default tool is activated even after the eraser check, so no earlier item tool stays
        // active in the new category.
        m_inputsManager.gameInput.ActivateDefaultTool();
        m_topPanelCategory = category;
        m_lastTopPanelCategory = category;
        FetchTopPanelItems();
        ShowTopPanel(true);

        SetSelectedCategory(btn);
    }

    /// <summary>
    /// Returns true only when it had to open the panel.
    /// </summary>
    public bool ShowBuildingPanel()
    {
        if (m_topPanelCategory == TopPanelCategory.Nothing)
        {
            ShowPanelForCategory(m_categories.GetButton(m_lastTopPanelCategory), m_lastTopPanelCategory);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false when the panel is already closed, which lets the esc chain fall through to the
    /// pause menu; silent skips the slide animation.
    /// </summary>
    public bool HideBuildingPanel(bool silent = false)
    {
        if (m_topPanelCategory == TopPanelCategory.Nothing)
        {
            return false;
        }

        if (m_buildMode) SwitchMode();

        m_topPanelCategory = TopPanelCategory.Nothing;

        if (m_buldozerPushButton != null)
        {
            m_buldozerPushButton.pushed = false;
        }

        FetchTopPanelItems();
        ShowTopPanel(false, silent);
        SetSelectedCategory(null);
        m_inputsManager.gameInput.ActivateDefaultTool();
        return true;
    }

    /// <summary>
    /// The grid counts as shown when the terrain grid projector is enabled.
    /// </summary>
    public bool IsGridShown()
    {
        return DependencyResolver.Get<TerrainManager>().gridProjector.enabled;
    }

    public void ShowGridSettings(bool show)
    {
        m_gridPanelButton.gameObject.SetActive(show);
        DependencyResolver.Get<TerrainManager>().gridProjector.enabled = show;
    }

    public RoadGridPanel GetGridPanel()
    {
        return m_gridPanelButton.panel;
    }

    public RoadSnappingPanel GetRoadSnappingPanel()
    {
        return m_roadSnappingPanel;
    }

    public bool isBuildMode => m_buildMode;

    /// <summary>
    /// Only switches when the requested mode differs, because SwitchMode flips the flag.
    /// </summary>
    public void SetBuildMode(bool buildMode)
    {
        if (buildMode != m_buildMode)
        {
            SwitchMode();
        }
    }

    /// <summary>
    /// In build mode the on-demand panel is hidden; each switch plays a sound and sends a
    /// BuildModeChanged command.
    /// </summary>
    private void SwitchMode()
    {
        m_buildMode = !m_buildMode;
        if (m_buildMode)
        {
            SoundManager.mainAudio.PlaySound("Play_BuildingPanel_SlideUp");
            m_onDemandPanel.gameObject.SetActive(false);
        }
        else
        {
            SoundManager.mainAudio.PlaySound("Play_BuildingPanel_SlideDown");
            m_onDemandPanel.gameObject.SetActive(true);
        }
        DrateLix.Commands.ICommand cmd = new BuildModeChanged(m_buildMode);
        if (m_commandsManager != null)
        {
            m_commandsManager.ExecuteCommand(cmd);
        }
        else
        {
            // A null command manager means InitDependencies never ran or this object is torn down,
            // so the command is not sent.
            Debug.LogError("Ui contoller has probably been destroyed, but some links still there");
        }
    }

    /// <summary>
    /// Toggles the grid along with the panel and moves the panel's anchored y to the shown or
    /// hidden value.
    /// </summary>
    void ShowTopPanel(bool show, bool silent = false)
    {
        ShowGridSettings(show);
        float y = m_topPanelHiddenY;
        RectTransform rt = m_topPanel.transform as RectTransform;
        if (show)
        {
            y = m_topPanelShownY;
        }

        // A running slide is killed first so two tweens never drive the panel at once.
        if (m_topPanelTween != null)
        {
            m_topPanelTween.Kill();
        }

        if (silent)
        {
            var v2 = rt.anchoredPosition;
            v2.y = y;
            rt.anchoredPosition = v2;
        }
        else
        {
            // Animates only the y coordinate over 0.7 seconds with a bounce, keeping x as it is.
            m_topPanelTween = DOTween.To(() => rt.anchoredPosition.y, (v) =>
            {
                Vector2 v2 = rt.anchoredPosition;
                v2.y = v;
                rt.anchoredPosition = v2;
            }, y, 0.7f).SetEase(Ease.OutBounce);
        }
    }

    void FetchTopPanelItems()
    {
        // Nothing, or a category absent from the config, empties the list and hides the arrows and
        // slider.
        List<TopPanelItemInfo> itemsForCategory = ItemsForCategory(m_topPanelCategory);
        if (itemsForCategory == null)
        {
            m_catScrollHelper.SetCount(0);
            m_catScrollHelper.UpdateVisibleItems();

            foreach (var arrow in m_scrollArrows)
            {
                arrow.SetActive(false);
            }
            m_scrollSlider.gameObject.SetActive(false);

            return;
        }
        m_panelItems.Clear();

        for (int i = 0; i < itemsForCategory.Count; ++i)
        {
            TopPanelItemInfo item = itemsForCategory[i];
            // Items with an empty name or an unlocked building name are listed; the rest stay
            // hidden until unlocked.
            if (string.IsNullOrEmpty(item.itemName) ||
                m_lockManager.IsItemAvailable(kBuildingsLockCategory, item.itemName))
            {
                // Removing the name means an item is flagged as just appeared only the first time
                // it is listed after unlocking.
                var oldIndex = m_unlockedItems.IndexOf(item.itemName);
                if (oldIndex >= 0)
                {
                    m_unlockedItems.RemoveAt(oldIndex);
                }

                item.justAppeared = oldIndex >=0 ;
                m_panelItems.Add(item);
            }
        }

        m_catScrollHelper.SetCount(m_panelItems.Count);
        m_catScrollHelper.UpdateVisibleItems();
        // The scroll returns to the start for each new list, and the arrows and slider are shown
        // only when the list overflows.
        m_catScrollHelper.ResetScroll(true);

        foreach (var arrow in m_scrollArrows)
        {
            arrow.SetActive(m_catScrollHelper.needSlider);
        }
        m_scrollSlider.gameObject.SetActive(m_catScrollHelper.needSlider);
    }

    /// <summary>
    /// The index comes from the scroll list and points into the filtered m_panelItems.
    /// </summary>
    void UpdateTopPanelButton(int index, TopPanelButton t)
    {
        var itemsForCategory = ItemsForCategory(m_topPanelCategory);
        t.SetItemInfo(index, this, m_panelItems[index]);
    }

    public void DiscardSelectedTopPanelButton()
    {
        m_inputsManager.gameInput.ActivateDefaultTool();
        if (m_catScrollHelper.hasSelected)
            m_catScrollHelper.DeselectAll(true);
    }

    /// <summary>
    /// Always falls back to the default tool first; only a selection activates the item's tool with
    /// its parameters.
    /// </summary>
    public void TopPanelButtonPressed(int index, bool selected)
    {
        m_inputsManager.gameInput.ActivateDefaultTool();
        if (selected)
        {
            var itemsForCategory = ItemsForCategory(m_topPanelCategory);
            TopPanelItemInfo item = m_panelItems[index];
            m_inputsManager.gameInput.ActivateTool(item.toolName, item.toolParams);
        }
    }

    /// <summary>
    /// The price refresh is deferred to the next Update so several requests in one frame cost one
    /// pass.
    /// </summary>
    public void UpdateAllPrices()
    {
        m_needUpdatePrices = true;
    }

    /// <summary>
    /// Rebuilds both the per-category map and the flat list from the named settings; category
    /// strings must match those used in ItemsForCategory to be reachable.
    /// </summary>
    public void LoadUIConfig(string config)
    {
        var items = SettingsProvider.Get<List<TopPanelItemSettings>>(config);
        m_topPanelItems = new Dictionary<string, List<TopPanelItemInfo>>();
        m_allTopPanelItems = new List<TopPanelItemInfo>();
        foreach (var itemInfo in items)
        {
            var category = itemInfo.category;
            List<TopPanelItemInfo> buildingsOfCategory;
            if (!m_topPanelItems.TryGetValue(category, out buildingsOfCategory))
            {
                buildingsOfCategory = new List<TopPanelItemInfo>();
                m_topPanelItems[category] = buildingsOfCategory;
            }

            TopPanelItemInfo info = new TopPanelItemInfo(itemInfo, m_combinedServiceDescription);
            buildingsOfCategory.Add(info);
            m_allTopPanelItems.Add(info);
        }
    }

    /// <summary>
    /// Returns the config list for a category, or null for Nothing, an unmapped value or a category
    /// missing from the config.
    /// </summary>
    private List<TopPanelItemInfo> ItemsForCategory(TopPanelCategory category)
    {
        string cat;
        switch (category)
        {
            case TopPanelCategory.BuildingTools:
                cat = "BuildingTools";
                break;
            case TopPanelCategory.Facilities:
                cat = "Facilities";
                break;
            case TopPanelCategory.AirfieldBuildings:
                cat = "AirfieldBuildings";
                break;
            case TopPanelCategory.CheckPoints:
                cat = "CheckPoints";
                break;
            case TopPanelCategory.TerminalServices:
                cat = "TerminalServices";
                break;
            case TopPanelCategory.RunwaysAndRamps:
                cat = "RunwaysAndRamps";
                break;
            case TopPanelCategory.RoadTools:
                cat = "RoadTools";
                break;
            case TopPanelCategory.TerminalDoors:
                cat = "TerminalDoors";
                break;
            case TopPanelCategory.Decorations:
                cat = "Decorations";
                break;
            default:
                return null;
        }

        List<TopPanelItemInfo> its;
        if (!m_topPanelItems.TryGetValue(cat, out its))
        {
            return null;
        }

        return its;
    }

    /// <summary>
    /// Counts items the panel would show for a category, using the same empty-name or unlocked rule
    /// as FetchTopPanelItems.
    /// </summary>
    int UnlockedItemsCountForCategory(TopPanelCategory category)
    {
        List<TopPanelItemInfo> buildingItems = ItemsForCategory(category);
        if (buildingItems == null) return 0;
        int items = 0;
        foreach (var item in buildingItems)
        {
            if (string.IsNullOrEmpty(item.itemName) ||
                m_lockManager.IsItemAvailable(kBuildingsLockCategory, item.itemName))
            {
                items++;
            }
        }

        return items;
    }

    /// <summary>
    /// Returns the first item whose name equals the id, or null.
    /// </summary>
    public TopPanelItemInfo GetIconForObject(string settingsId)
    {
        return m_allTopPanelItems.Find(x => x.itemName == settingsId);
    }

    #endregion

    #region GameController.IFacilitiesSystemObserver methods

    public void OnPause()
    {
    }

    /// <summary>
    /// Closes the building panel with animation on resume and drops the bulldozer selection if it
    /// is active.
    /// </summary>
    public void OnResume()
    {
        HideBuildingPanel(false);
        if (m_inputsManager.gameInput.activeBuildingTool == m_eraserTool)
        {
            DiscardSelectedTopPanelButton();
        }
    }

    public void OnNewGame()
    {
        windowManager.ClearWindows();
        DependencyResolver.Get<GameController>().NewGame("Normal");
    }

    public void OnExitToMain()
    {

        ExitToMain?.Invoke();
    }

    public void OnExitToDesktop()
    {
        Application.Quit();
    }

    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
    }
    #endregion GameController.IFacilitiesSystemObserver methods
    #region WIP helpers

    /// <summary>
    /// Scans every category list and parses the key of the first match into the enum; with no match
    /// it returns Nothing.
    /// </summary>
    TopPanelCategory FindCategoryForItem(string itemName)
    {
        foreach (var pair in m_topPanelItems)
        {
            var itemList = pair.Value;
            for (int i = 0; i < itemList.Count; ++i)
            {
                if (itemList[i].itemName == itemName)
                {
                    return EnumUtils.EnumFromString<TopPanelCategory>(pair.Key);
                }
            }
        }

        return TopPanelCategory.Nothing;
    }

    /// <summary>
    /// Decorations and Nothing have no button here, so callers get null for them.
    /// </summary>
    Button GetButtonForCategory(TopPanelCategory category)
    {
        switch (category)
        {
            case TopPanelCategory.Nothing:
                return null;
            case TopPanelCategory.BuildingTools:
                return m_buildingToolsButton;
            case TopPanelCategory.Facilities:
                return m_facilitiesButton;
            case TopPanelCategory.AirfieldBuildings:
                return m_otherBuildingsButton;
            case TopPanelCategory.CheckPoints:
                return m_checkPointsButton;
            case TopPanelCategory.TerminalServices:
                return m_terminalServicesButton;
            case TopPanelCategory.RunwaysAndRamps:
                return m_runwaysAndRampsButton;
            case TopPanelCategory.RoadTools:
                return m_roadToolsButton;
            case TopPanelCategory.TerminalDoors:
                return m_terminalDoorsButton;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only active children are found by this call, and a repeated locker name makes Add throw.
    /// </summary>
    void GatherLockableUIElements()
    {
        ILockedUIElement[] elements = GetComponentsInChildren<ILockedUIElement>();
        foreach (var element in elements)
        {
            m_lockedElements.Add(element.lockerName, element);
        }
    }

    /// <summary>
    /// With both feature arguments set, the bubble appears only when that feature is available;
    /// leaving either out shows it directly.
    /// </summary>
    void ShowNotificationBubbleForButton(Button button, string featureCategory = null, string featureName = null)
    {
        if (!string.IsNullOrEmpty(featureName) && !string.IsNullOrEmpty(featureCategory) &&
            !m_lockManager.IsItemAvailable(featureCategory, featureName))
        {
            return;
        }

        var bubble = button.GetComponent<NotificationBubble>();
        if (bubble != null)
        {
            bubble.ShowBubble();
        }
    }

    /// <summary>
    /// Records unlocked names for the just-appeared flag, shows the category button and lights its
    /// bubble unless that category is already open.
    /// </summary>
    void BuildingUnlocked(string name, bool unlock)
    {
        TopPanelCategory category = FindCategoryForItem(name);

        if (category == TopPanelCategory.Nothing)
        {
            Debug.LogError("Category for building with " + name + " not found");
        }
        else
        {
            if (unlock)
            {
                m_unlockedItems.Add(name);
            }

            var button = GetButtonForCategory(category);
            if (button != null)
            {
                button.gameObject.SetActive(true);
                if (m_topPanelCategoryButton != button)
                {
                    ShowNotificationBubbleForButton(button, null);
                }
            }
        }

        // With a category open, the list is rebuilt so the new item shows, and the button is
        // pushed again.
        if (m_topPanelCategoryButton != null)
        {
            FetchTopPanelItems();

            ToggleCategoryButton(m_topPanelCategoryButton, true);
        }
    }

    /// <summary>
    /// Unknown element names are logged as a warning.
    /// </summary>
    void UnlockUIElement(string elementName, bool unlock)
    {
        ILockedUIElement element;
        if (m_lockedElements.TryGetValue(elementName, out element))
        {
            element.SetActive(unlock);
        }
        else
        {
            Debug.LogWarning("no ui element with a name:" + elementName);
        }
    }

    /// <summary>
    /// The lock manager is fetched here too, since Start can call this before InitDependencies has
    /// set the field.
    /// </summary>
    void UpdateLockedElements()
    {
        if(m_lockManager == null)
        {
            m_lockManager = DependencyResolver.Get<LockManager>();
        }

        foreach (var element in m_lockedElements.Values)
        {
            bool lockState = m_lockManager.IsItemAvailable("UI", element.lockerName);
            element.SetActive(lockState);
        }
    }

    /// <summary>
    /// Hides each listed category's button while it has no available items.
    /// </summary>
    void UpdateCategoryButtons()
    {
        TopPanelCategory[] enums = new TopPanelCategory[]
        {
            TopPanelCategory.RoadTools,
            TopPanelCategory.CheckPoints,
            TopPanelCategory.BuildingTools,
            TopPanelCategory.TerminalDoors,
            TopPanelCategory.TerminalServices,
            TopPanelCategory.AirfieldBuildings,
            TopPanelCategory.Facilities,
            TopPanelCategory.RunwaysAndRamps,
        };
        foreach (var category in enums)
        {
            int unlockedCount = UnlockedItemsCountForCategory(category);
            var button = GetButtonForCategory(category);
            if (button != null)
            {
                button.gameObject.SetActive(unlockedCount > 0);
            }
        }
    }

    #endregion
    #region NEW METHODS

    /// <summary>
    /// The confirmation window is toggled and the callback subscribed to its Closed event.
    /// </summary>
    public void ShowConfirmationWindow(Action<ConfirmationWindow.Result, ConfirmationWindow> windowClosed)
    {
        var window = ToggleSpecialWindowWithName("ConfirmationWindow");
        var confirmationWindow = window.GetComponent<ConfirmationWindow>();
        confirmationWindow.Closed += windowClosed;
    }

    /// <summary>
    /// Priority for Esc: active tool, debug windows, debug panel, top window, on-demand panel,
    /// building panel; the last handler always consumes the key and opens the pause menu.
    /// </summary>
    void InitEscHandlers()
    {
        m_escHandlers.Add( ()=> m_inputsManager.gameInput.activeBuildingTool.EscPressed());
        m_escHandlers.Add( ()=> m_debugWindows.CloseTopMost());
        m_escHandlers.Add( ()=>
        {
            if (m_debugPanel.isShown)
            {
                m_debugPanel.Hide();
                return true;
            }

            return false;
        });
        m_escHandlers.Add( ()=> windowManager.CloseTopMost());
        m_escHandlers.Add( ()=>
        {
            if (m_onDemandPanel.isShown)
            {
                m_onDemandPanel.isShown = false;
                return true;
            }

            return false;
        });

        m_escHandlers.Add( ()=>
        {
            return HideBuildingPanel();
        });
        m_escHandlers.Add( ()=>
        {
            ShowPauseMenu();
            return true;
        });

    }
    
    #endregion
    #region HELPERS

    void InitHelpers()
    {
            m_helpers.Add(UIHelperWindow.Road, m_roadHelperWindow);
            m_helpers.Add(UIHelperWindow.Building, m_buildingHelperWindow);
            m_helpers.Add(UIHelperWindow.BuildingEdit, m_buildingEditingHelperWindow);
            m_helpers.Add(UIHelperWindow.Night, m_nightHelperWindow);
            m_helpers.Add(UIHelperWindow.Research, m_researchHelperWindow);
            m_helpers.Add(UIHelperWindow.Linking, m_linkingModeHelperWindow);
            m_helpers.Add(UIHelperWindow.Buldozer, m_buldoserHelper);
            m_helpers.Add(UIHelperWindow.Controls, m_controlsHelper);
            m_helpers.Add(UIHelperWindow.Contracts, m_contractHelperWindow);

    }

    /// <summary>
    /// Returns null for a helper with no registered window.
    /// </summary>
    InfoHelper GetHelper(UIHelperWindow helper)
    {
         InfoHelper item;
        m_helpers.TryGetValue(helper, out item);
        return item;
    }

    public void ShowHelper(UIHelperWindow helper, bool show)
    {
        var item = GetHelper(helper);
        if (null != item)
        {
            item.Show(show);
        }
    }


    /// <summary>
    /// Toggles the bulldozer: enabling clears the item selection and pushes its button, pressing
    /// again returns to the default tool.
    /// </summary>
    public void SelectBuldoser(Button a = null)
    {
        var activeBuildingTool = m_inputsManager.gameInput.activeBuildingTool;
        bool isEraser = activeBuildingTool == m_eraserTool;
        if (!isEraser)
        {
            m_catScrollHelper.DeselectAll(true);
            m_buldozerPushButton.pushed = true;
            m_inputsManager.gameInput.SetActiveTool(m_eraserTool);
        }
        else
        {
            DiscardSelectedTopPanelButton();
        }
    }

    private bool m_lastBuildMode;
    
    /// <summary>
    /// Showing pauses time and forces build mode after remembering the previous mode; hiding leaves
    /// build mode only when it was off before.
    /// </summary>
    public void ShowBuldoserHelper(bool show)
    {
        if (show)
        {
            m_lastBuildMode = m_buildMode;
            TimeManager.Pause();
            SetBuildMode(true);
        }
        else
        {
            if (!m_lastBuildMode)
            {
                SetBuildMode(false);
            }
            m_buldozerPushButton.pushed = false;
        }
        ShowHelper(UIHelperWindow.Buldozer, show);
    }

    public void ShowTerminalConstructionHelper(bool show)
    {
        m_terminalConstructionHelper.Show(show);
    }

    public void ShowToolTip(string title, float? overridenDelay = null)
    {
        m_toolTip.Show(title, overridenDelay);
    }

    public void ShowInstantToolTip(string title, float duration)
    {
        m_toolTip.ShowInstant(title, duration);
    }

    public void HideToolTip()
    {
        m_toolTip.Hide();
    }


    #endregion

    public void PassengersCountUpdated(int newPassengerCount)
    {
        m_passengersCounter.SetNewData(newPassengerCount);
    }

    public void AirplaneCountUpdated(int newAirplaneCount)
    {
        m_airplanesCounter.SetNewDataFirst(newAirplaneCount);
    }

    /// <summary>
    /// Writes pending label text for active labels, runs delayed refreshes, then refreshes every
    /// price once if requested.
    /// </summary>
    void Update()
    {
        m_textUpdates.UpdateAllActive();
        m_delayUpdates.Flush();

        if (m_needUpdatePrices)
        {
            m_needUpdatePrices = false;
            foreach (var info in m_allTopPanelItems)
            {
                info.InitPrices();
            }

            m_catScrollHelper.UpdateVisibleItems();
        }
    }

    /// <summary>
    /// Recomputes the operations label with the new runway count, e.g. 3 runways and maxOps 4 give
    /// 12.
    /// </summary>
    public void OnRunwayCounterChanged()
    {
        OperationalManager.OpInfo opInfo = DependencyResolver.Get<OperationalManager>().GetCurrentBaseOps();
        int runwaysCount = DependencyResolver.Get<RunwaysManager>().GetRunWays().Count;
        m_operationsCounter.SetNewData(runwaysCount * opInfo.maxOps, runwaysCount * opInfo.effects);
    }

    /// <summary>
    /// The night helper shows while no airliner can land, that is while maxLanded is 0.
    /// </summary>
    public void OperationsChanged(OperationalManager.OpInfo newInfo)
    {
        m_airplanesCounter.SetNewDataSecond(newInfo.maxLanded);
        var runwaysCount = DependencyResolver.Get<RunwaysManager>().GetRunWays().Count;
        m_operationsCounter.SetNewData(runwaysCount*newInfo.maxOps, runwaysCount*newInfo.effects);
        ShowHelper(UIHelperWindow.Night, newInfo.maxLanded == 0);
    }

    public void ShowPauseMenu()
    {
        ToggleSpecialWindow("PauseMenu");
    }

    public void ToggleTutorialWindow()
    {
        ToggleSpecialWindowWithName("TutorialWindow", false);
    }

    public void ToggleOptionsWindow()
    {
        ToggleSpecialWindowWithName("SettingsWindow", false);
    }

    /// <summary>
    /// Sample bills: one cost and one income, to preview the label stack.
    /// </summary>
    void ShowTestBills()
    {
        NewPaymentOrIncome(-100, "Construction", false);
        NewPaymentOrIncome(10, "Orvile Airmail OA 1070 <b><color=#FFFFFF>Parking</b>", false);
    }

    public void AddConsoleCommands(ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager)
    {
        interpreter.AddGroup("UI Controller");
        interpreter.AddCommand("show_fps", new Executor0(() => { m_fps.gameObject.SetActive(true);}), "show fps counter");
        interpreter.AddCommand("hide_fps", new Executor0(() => { m_fps.gameObject.SetActive(false);}), "hide fps counter");
    }

    public void DayChanged()
    {
    }
    /// <summary>
    /// A year change requests a price refresh, applied on the next Update.
    /// </summary>
    public void YearChanged(int oldYear, int newYear)
    {
        UpdateAllPrices();
    }
    
    /// <summary>
    /// Shows or hides the whole canvas and mirrors the state into the global HUD flag.
    /// </summary>
    public void SwitchHUDVisibility(bool visible)
    {
        var v = GetComponent<Canvas>();
        v.enabled = visible;
        Global.HUDVisibility = v.enabled;
    }
    
    public  void SwitchHUDVisibility()
    {
        var v = GetComponent<Canvas>();
        v.enabled = !v.enabled;
        Global.HUDVisibility = v.enabled;    
    }

    /// <summary>
    /// Static entry point that reaches the registered instance's debug panel.
    /// </summary>
    public static void ShowDebugPanel(object obj)
    {
        var ui = DependencyResolver.Get<UIController>();
        ui.m_debugPanel.Show(obj);
    }

    public static void ShowDebugWindowFor(object obj)
    {
        var ui = DependencyResolver.Get<UIController>();
        ui.m_debugWindows.Show(obj);
    }

} // class UIController
