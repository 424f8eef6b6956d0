/*
 * Sets up and tears down a whole game session. Awake registers every manager with
 * DependencyResolver and records the ISaveData managers in m_managers in a fixed order. NewGame,
 * SaveGame and LoadGame walk that list forward, and CleanUp walks it backward. Time-manager events
 * fan out to observer lists, each in-game day triggers an autosave, and Subscribe wires the
 * per-frame and per-day observers. Console commands drive saving, loading, staff, traffic
 * debugging and crash replay, with completion handlers built on reflection and scene lookups.
 * Crash reports are posted as multipart forms and can be downloaded again to rebuild the crashed
 * session, and MoveToScene empties every static registry before the next scene loads.
 */
using System;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Reflection;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using DrateLix;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Console;
using DrateLix.Utilities;
using DrateLix.Builders.Terminals;
using DrateLix.Lenses;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using ExtensionMethods;
using DrateLix.Requests;
using DrateLix.Roads;
using DrateLix.Game.Buildings;
using static DrateLix.Game.Buildings.NewRunWay;
using DrateLix.Game.Gateways;

using Assets.QuadalioConsole.Scripts;
using Classes.Core;
using SuppliesManagement;
using Settings;

using Geometry;

using TrafficSystem;
using static LoadActor;
using Pathfinding;

/// <summary>
/// The controller is itself a console command provider. It is listed first among the providers in
/// Awake, and its AddConsoleCommands registers the save, load and debug commands.
/// </summary>
public class GameController : IConsoleCommandProvider
{
    /// <summary>
    /// Game-update observer that runs a list of plain delegates on each GameUpdate call, in the
    /// order they were added. A delegate that throws stops the remaining ones for that call,
    /// because List.ForEach does not catch.
    /// </summary>
    public class DelegatesUpdater : IGameUpdate
    {
        /// <summary>
        /// The list is public, so delegates can be added either through Add or directly on the
        /// list.
        /// </summary>
        public List<System.Action> m_delegates = new List<System.Action>();

        public void GameUpdate()
        {
            m_delegates.ForEach(x => x());
        }

        public void Add(System.Action a) => m_delegates.Add(a);
    }

    /// <summary>
    /// Batches items of type T and hands the whole batch to one callback on Flush, so many added
    /// items produce a single call.
    /// </summary>
    public class NotificationCollector<T>
    {
        public NotificationCollector(Action<List<T>> action)
        {
            m_action = action;
        }

        public void Add(T t)
        {
            m_collection.Add(t);
        }

        public void Flush()
        {
            // An empty batch is skipped, so the callback never receives an empty list.
            if (m_collection.Count == 0)
            {
                return;
            }
            // The callback receives the live list, which is cleared right after it returns, so it
            // must copy the items if it needs them later. A null callback still clears the batch.
            m_action?.Invoke(m_collection);
            m_collection.Clear();
            return;
        }

        public void Clear()
        {
            m_collection.Clear();
        }

        private Action<List<T>> m_action;

        private List<T> m_collection = new List<T>();
    }

    /// <summary>
    /// Builds the session's service graph. An object is added to DependencyResolver before anything
    /// that looks it up. m_managers receives managers in the order their NewGame, SaveGame,
    /// LoadGame and Loaded steps must run.
    /// </summary>
    public void Awake(string configFolder)
    {
        // Runs first, so every SettingsProvider lookup below happens after the config folder is
        // set.
        SetupConfigs(configFolder);

        // No dependencies
        var loggerTransformer = DependencyResolver.Add(new SelectableLogger<Global.LogTag>(Global.enabledLogs));

        var go = DependencyResolver.Get<DrateLix.ComponentModel.GameObjects>(true);
        Global.UpdateEnabledServices();

        // Kept in a local because the same CameraManager is later added to m_managers and to the
        // console provider list.
        var cameraManager = DependencyResolver.Add(new CameraManager());

        var cm = DependencyResolver.Get<CursorManager>(true);

        cm.ActivateDefaultCursor();

        var ui = DependencyResolver.Get<UIController>(true);
        var controller = DependencyResolver.Get<InputManager>(true);
        // it should asigned before/after any game objects are influenced by it.
        ShowScreenEdgesSettings.UpdateEvent += SwitchCanvasMode;
        // Applies the current setting immediately, since the subscription above only reacts to
        // later UpdateEvent raises. PrepareToLeaveScene removes the same handler.
        SwitchCanvasMode(ShowScreenEdgesSettings.active);

        var objectsContainer = DependencyResolver.Get<ObjectsContainer>(true);

        // The canvas scaler's ratio cap comes from Global and is set before the UI is initialized
        // near the end of Awake.
        objectsContainer.canvasScaler.m_maxRatio = Global.maxCanvasRatio;

        // Leaving for the main menu goes through MoveToScene, so the full PrepareToLeaveScene
        // teardown runs before the menu scene loads.
        ui.ExitToMain = () => MoveToScene("MenuHist2");

        var scenario_player = DependencyResolver.Get<UnityScenarioPlayer>(true);

        var nc = DependencyResolver.Get<NotificationManager>(true);
        // The in-game subtype is required here: trafficRoute is read from it below, and the same
        // object is added to m_managers later.
        var trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true) as TrafficSystemManagerInGame;

        // dependency: trafficSystemManager
        var externalRoadLoader = DependencyResolver.Get<ExternalRoadsLoader>(true);

        // Maps each Route.Type to its route object. The human and road routes come from the scene
        // container, and the traffic-system route comes from the manager fetched above, so that
        // manager must exist first.
        var routesManager = new RoutesManager();
        routesManager.Add(Route.Type.Human, objectsContainer.routeHumans);
        routesManager.Add(Route.Type.Roads, objectsContainer.routeRoads);
        routesManager.Add(Route.Type.TrafficSystem, trafficSystemManager.trafficRoute);
        DependencyResolver.Add(routesManager);

	// dependency: no requirements
        DependencyResolver.Get<EntityLogger>(true);

        // dependency: no requirements
        DependencyResolver.Get<OwnershipManager>(true);

        // Shared random source. It enters m_managers first, through RandomWrapper, so its state is
        // saved, and on load restored, before any other manager runs its step.
        var r = DependencyResolver.Add(new DrateLix.Core.Random());

        var globalSettings = DependencyResolver.Add(new GlobalSettingsManager(SettingsProvider.GlobalSettings));

        // Speed table parsed from the time settings. tm raises the day, year, pause and speed
        // events wired below.
        var tm = DependencyResolver.Add(new TimeManager(TimeSettings.ParseSpeeds(SettingsProvider.TimeSettings)));
        // Fast-forward lock rule over named lockers. The names must match the strings later passed
        // to tm.FastForwardLocker: ActionManager for the action manager, PendingFlightList for the
        // UI blocker and ContractManager for contracts.
        tm.SetLockerRule(Rule.Create("PendingFlightList").And("ContractManager").Or("ActionManager"));

        // Day and year changes fan out to every ITimeObserver. Subscribe adds the era, contracts,
        // research and UI managers to that list.
        tm.dayChanged += (oldDay, newDay) =>
        {
            ObserversManager<ITimeObserver>.ForEach((x) => x.DayChanged());
        };

        tm.yearChanged += (oldYear, newYear) =>
        {
            ObserversManager<ITimeObserver>.ForEach((x) => x.YearChanged(oldYear, newYear));
        };

        // Pause, resume and speed changes go to ITime observers, and speed locking goes to
        // ITimeSpeedLocker observers. PrepareToLeaveScene empties all of these lists.
        tm.pausedEvent += () =>
        {
            ObserversManager<ITime>.ForEach(item => item.OnPause());
        };

        tm.resumedEvent += () =>
        {
            ObserversManager<ITime>.ForEach(item => item.OnResume());
        };

        tm.speedHasChangedEvent += (speed, timeScale) =>
        {
            ObserversManager<ITime>.ForEach(item => item.TimeSpeedHasBeenChanged(speed, timeScale));
        };

        tm.speedLockedEvent += (speed, isLocked) =>
        {
            ObserversManager<ITimeSpeedLocker>.ForEach(notifier => notifier.TimeSpeedLocked(speed, isLocked));
        };

        // The late day change drives autosaving through DayChanged, separately from the dayChanged
        // fan-out above.
        tm.lateDayChangedEvent += (o, n) => DayChanged();

        // The scenario player receives the time manager before the CommandManager is built around
        // both.
        scenario_player.Setup(tm);

        // The command manager gets the scenario player, the time manager, the scenarios folder and
        // the Commands log channel.
        var commandManager = new CommandManager(scenario_player, tm, SaveDataSystem.GetScenariosFolderPath(), loggerTransformer.Get(Global.LogTag.Commands));
        DependencyResolver.Add(commandManager);

        // This proxy is the only path this class uses to start, dump and finish command sessions
        // during new game, save, load and crash reporting.
        m_commandProxy = new CommandManagerProxy(commandManager);

	var eraSettings = SettingsProvider.Get<List<Era.Settings>>(SettingsProvider.EraSettings);
	// The era manager is created before the price list because the price list's era getter closes
	// over it.
	var eraManager = DependencyResolver.Add(new Era.Manager(eraSettings));

        // The era is passed as a lambda, so PriceList reads the current era each time it invokes
        // it, not a value fixed at construction.
        var priceList = DependencyResolver.Add(new PriceList(() => eraManager.currentEra, SettingsProvider.Get<List<PriceList.Settings>>(SettingsProvider.PriceListSettings), SettingsProvider.Get<Dictionary<string, DiscountSettings>>(SettingsProvider.DiscountSettings)));
        // Service prices are selected by combined service type and airplane type, and landing fees
        // by airplane type alone.
        priceList.SetSelectorForCategory<CombinedServiceType, Settings.AirplaneSettings.AirplaneType>(PriceList.Category.ServiceDelivery);
        priceList.SetSelectorForCategory<CombinedServiceType, Settings.AirplaneSettings.AirplaneType>(PriceList.Category.ServicePerUnit);
        priceList.SetSelectorForCategory<Settings.AirplaneSettings.AirplaneType>(PriceList.Category.LandingFee);

        var loadActorManager = DependencyResolver.Add(new Manager(SettingsProvider.LoadActorSettings, SettingsProvider.BaseJobSpeed));

        DependencyResolver.Add(new Reward.Manager(SettingsProvider.RewardConfig));
        var statisticsManager = DependencyResolver.Add(new StatisticsManager(SaveDataSystem.GetStatisticsFolderPath()));
        var lockManager = DependencyResolver.Add(new LockManager(SettingsProvider.Get<Dictionary<string, Settings.LockedFeaturesSettings>>(SettingsProvider.LockedItemsConfig)));
        var questManager = DependencyResolver.Add(new QuestManager(SettingsProvider.TaskConfig, SettingsProvider.QuestConfig));
        // The operational manager is built on the lock manager, and the flight dispatcher on the
        // operational manager. Both read the time-slot config.
        var operationalManager = DependencyResolver.Add(new OperationalManager(lockManager, SettingsProvider.TimeSlotsConfig));
        var flightDispatcherManager = DependencyResolver.Add(new FlightDispatcherManager(operationalManager, SettingsProvider.TimeSlotsConfig));
        var flightsDataManager = DependencyResolver.Add(new FlightsDataManager());
        var finananceManager = DependencyResolver.Add(new FinanceManager(globalSettings, flightsDataManager.flightSettings));
        var airlineTierSettings = SettingsProvider.Get<List<Settings.AirlineTierSettings>>(SettingsProvider.AirlineTiersConfig);
        var airlineFESettings = SettingsProvider.Get<List<Settings.AirlineTierFlightEditorSettings>>(SettingsProvider.AirlineTiersFEConfig);

        // Flight-editor tier settings are applied to the tier list before AirlinesManager receives
        // that same list.
        AirlinesManager.ApplyFESettings(airlineTierSettings, airlineFESettings, true);

        var airlinesManager = DependencyResolver.Add(new AirlinesManager(finananceManager, SettingsProvider.Get<Dictionary<string, Settings.AirlineSettings>>(SettingsProvider.AirlineConfig), airlineTierSettings));

        // The locker name here is one of the names in the lock rule set on tm above.
        DependencyResolver.Add(new ActionManager(tm.FastForwardLocker("ActionManager")));

        var paxSkins = ResourceLoader.Load<SkinData>("Prefabs/Humans/PaxSkins");
        var paxSettings = ResourceLoader.Load<PassengerSkinSettings>("Prefabs/Humans/PaxProperties");
        var skinCreator = new Human.Creator<Human.PassengerProperties, string>(paxSkins.m_skins, paxSettings.m_items, s => s.name);

        // PassengersManager receives a generator that forwards its callback to the skin creator
        // built from the two loaded assets.
        DependencyResolver.Add(new PassengersManager(f => skinCreator.GenerateSkin((x) => f(x))));

        var historyManager = new HistoryManager(tm);
        DependencyResolver.Add(historyManager);

        var airplanesManager = DependencyResolver.Add(new AirplanesManager());

        DependencyResolver.Get<ObjectLayersManager>(true);
        DependencyResolver.Get<ParkingsManager>(true);
        DependencyResolver.Get<QueueManager>(true);

        var blockersManager = DependencyResolver.Add(new BlockersManager("blockersManager"));
        var facilitiesManager = DependencyResolver.Add(new FacilitiesManager());

        // Facility state changes are forwarded to the external road loader fetched earlier.
        facilitiesManager.facilityStateChangedEvent += externalRoadLoader.FacilityStateChangedEvent;

        // From here on, the order of m_managers is the order of every forward pass (NewGame,
        // NewGameLoaded, SaveGame, LoadGame, Loaded). CleanUp's PrepareToLoadGame pass runs in the
        // reverse order. The inline notes record the known ordering needs.
        m_managers.Add(new RandomWrapper(r, "Random"));
        m_managers.Add(lockManager);
        m_managers.Add(DependencyResolver.Get<ActorsCountManager>(true));
        // The price list and, further down, the blockers manager enter the list wrapped in
        // SaveDataContainer rather than directly.
        m_managers.Add(new SaveDataContainer(priceList));
        m_managers.Add(cameraManager);
        m_managers.Add(tm);
	m_managers.Add(eraManager);
	m_managers.Add(loadActorManager);
        m_managers.Add(DependencyResolver.Get<WorkersManager>(true));
        m_managers.Add(facilitiesManager);
        // Registered now so the resource contract manager and monitor fetched next can find it. It
        // joins m_managers only near the end of the list.
        DependencyResolver.Add(new ResourceStorageManager(1));
        var resourceContractManager = DependencyResolver.Get<ResourceContractManager>(true);
        m_managers.Add(resourceContractManager);
        m_managers.Add(DependencyResolver.Get<ResourceMonitor>(true));
        var terrainManager = DependencyResolver.Get<TerrainManager>(true);

        //Area: 6x6 square km
        terrainManager.InitializeParameters(new Vector2(6000, 6000), 7, 8, 400);

        m_managers.Add(terrainManager);
        m_managers.Add(new SaveDataContainer(blockersManager));

        // need to setup before finances if we want to show income/expenses
        m_managers.Add(statisticsManager);
        m_managers.Add(questManager);
        m_managers.Add(historyManager);

	// The research manager is built on the lock manager, which already sits earlier in m_managers.
	var researchManager = DependencyResolver.Add(new Research.Manager(SettingsProvider.ResearchSettings, lockManager));

        m_managers.Add(researchManager);

        // Should setup staff before loading aircrafts and flight and calculating statistics
        m_managers.Add(flightsDataManager);
        m_managers.Add(DependencyResolver.Get<TimeSlotsManager>(true));
        m_managers.Add(flightDispatcherManager);
        m_managers.Add(DependencyResolver.Get<TransferableObjectsManager>(true));
        m_managers.Add(DependencyResolver.Get<ContainersManager>(true));
        // Airplanes rely on model settings
        m_managers.Add(airplanesManager);
        // AirlinerManager must be after airplane manager. It uses aircraft settings
        m_managers.Add(airlinesManager);
        // AirfieldBuildingsManager must be setup before check points manager

        var airfieldBuildingsManager = DependencyResolver.Add(new AirfieldBuildingsManager(SettingsProvider.Get<Dictionary<string, Settings.BuildingsSettingsCommon>>("BuildingsCommon")));
        // Check points are built on the blockers and facilities managers, both registered above.
        var checkPointsManager = DependencyResolver.Add(new CheckPointsManager(blockersManager, facilitiesManager, SettingsProvider.Get<Dictionary<string, Settings.CheckPointSettings>>(SettingsProvider.CheckPointConfig)));
        var airfieldStaffManager = DependencyResolver.Add(new AirfieldStaffManager());
        var terminalStaffManager = DependencyResolver.Add(new TerminalStaffManager());

        m_managers.Add(trafficSystemManager);
        m_managers.Add(externalRoadLoader);
        // schedule manager requires lock / unlock functionality from operational manager
        m_managers.Add(operationalManager);
        m_managers.Add(checkPointsManager);
        m_managers.Add(DependencyResolver.Get<PassengersManager>(true));

        // setup terminal staff manager
        m_managers.Add(terminalStaffManager);

        m_managers.Add(DependencyResolver.Get<SHCamera>(true));

        // We need to process all requests before saving the game, so GetReferenceEntity functions would work properly
        m_managers.Add(DependencyResolver.Get<RequestsManager>(true));

        var newRoadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(true);

        m_managers.Add(newRoadBuilderManager);

        m_managers.Add(airfieldBuildingsManager);

        // This should be before airfield staff manager...

        ui.SetFFBlockerFunction(tm.FastForwardLocker("PendingFlightList"));

        // Airfield staff comes after airfield buildings in the list, so on load the buildings are
        // restored before the staff.
        m_managers.Add(airfieldStaffManager);

        m_managers.Add(DependencyResolver.Get<TerminalBuilder>(true));
        m_managers.Add(ui);
        m_managers.Add(nc);

        // Contracts get a fast-forward locker named ContractManager, the dispatcher's
        // TryAddNewFlight as their way to add flights, and the contract settings.
        var contractManager = DependencyResolver.Add(new ContractsManager(
            tm.FastForwardLocker("ContractManager"),
            flightDispatcherManager.TryAddNewFlight,
            SettingsProvider.Get<Dictionary<string, Contract.Settings>>(SettingsProvider.ContractSettings)));

        // Airlines listen to contract statistics, and dispatcher changes call back into the
        // contracts manager.
        contractManager.AddStatsListener(airlinesManager);
        flightDispatcherManager.notifyAction = contractManager.FlightDispatcherHasBeenChanged;

        m_managers.Add(contractManager);

        m_managers.Add(finananceManager);

        m_managers.Add(DependencyResolver.Get<AirlinerDeadlineManager>(true));

        m_managers.Add(DependencyResolver.Get<LoansManager>(true));

        m_managers.Add(DependencyResolver.Get<ConstructionManager>(true));

        m_managers.Add(DependencyResolver.Get<ResourceStorageManager>(true));

        DependencyResolver.Add(new ServicesManager());

        // The era window opens for each era up to the configured final era, except in Tutorial
        // mode. m_mode is read when the event fires, not when the handler is attached. Background
        // music is replayed for every era change.
        eraManager.eraChangedEvent += (newEra) =>
        {
            if (m_mode != "Tutorial" && newEra <= globalSettings.finalEra)
            {
                ui.windowManager.OpenWindow<EraWindow>("EraWindow").ShowEra(newEra);
            }

            SoundManager.mainAudio.PlayBackgroundMusic(true);
        };

        // A second handler refreshes the contracts manager's cached info after every era change.
        eraManager.eraChangedEvent += (newEra) =>
        {
            contractManager.UpdateCachedInfo();
        };

        ui.LoadUIConfig(SettingsProvider.TopPanel);

        // post system:
        // should be called after all other classes

        finananceManager.RegisterServiceProvider(DependencyResolver.Get<NewRoadBuilderManager>(true));
        // Each of these managers is registered with finance as a service provider, after all of
        // them exist.
        finananceManager.RegisterServiceProvider(airfieldBuildingsManager);
        finananceManager.RegisterServiceProvider(airfieldStaffManager);
        finananceManager.RegisterServiceProvider(checkPointsManager);
        finananceManager.RegisterServiceProvider(terminalStaffManager);
        finananceManager.RegisterServiceProvider(loadActorManager);

        // Every provider here registers console commands in InitConsole, in list order, so this
        // controller's commands are added before any manager's.
        var consoleCommandProviders = new List<IConsoleCommandProvider> { this, cameraManager, tm, m_commandProxy, eraManager, priceList, DependencyResolver.Get<Reward.Manager>(true), lockManager, questManager, operationalManager, flightDispatcherManager, finananceManager, airlinesManager, DependencyResolver.Get<PassengersManager>(true), historyManager, airplanesManager, facilitiesManager, resourceContractManager, researchManager, checkPointsManager, airfieldStaffManager, newRoadBuilderManager, DependencyResolver.Get<ServicesManager>(true), ui };

        // InitConsole must come first: it assigns m_consoleInterpreter, which the test script
        // player receives next.
        InitConsole(commandManager, consoleCommandProviders);
        m_testScriptsPlayer = CreateTestScriptPlayer(m_consoleInterpreter, statisticsManager);
        m_testScriptsPlayer.AddConsoleCommands(m_consoleInterpreter, commandManager);
        InitNotifications(nc);
        // Registers the update and time observers; PrepareToLeaveScene removes them again through
        // Unsubscribe.
        Subscribe(true);
        RegisterTools();
        RegisterLenses();

        // UI and input dependencies are initialized only after tools and lenses have been
        // registered.
        ui.InitDependencies();
        controller.InitDependencies();

        // Raised last, when managers, commands, tools and lenses are all in place.
        Global.GameControllerInitialized?.Invoke();
    }

    /// <summary>
    /// The tools share one logger from the Tools channel, and the editing and picking tools also
    /// get the UI controller. Tool.Clear in PrepareToLeaveScene removes them.
    /// </summary>
    public void RegisterTools()
    {
        Tool.RegisterTool(new LinkTool());

        var roadBuilderLogger = DependencyResolver.Get<SelectableLogger<Global.LogTag>>(true).Get(Global.LogTag.Tools);

        Tool.RegisterTool(new ObjectCreationTool(roadBuilderLogger));
        Tool.RegisterTool(new BulldozerTool());
        Tool.RegisterTool(new RoadBuilderTool(roadBuilderLogger));
        Tool.RegisterTool(new TreeRemovingTool());
        Tool.RegisterTool(new ObjectEditingTool(DependencyResolver.Get<UIController>(true), roadBuilderLogger));
        Tool.RegisterTool(new ObjectPickingTool(DependencyResolver.Get<UIController>(true)));
    }

    /// <summary>
    /// Three lenses work on the construction manager and one on the check-point manager, each given
    /// its container or config from the scene's ObjectsContainer. LenseManager.ClearAll removes
    /// them on scene exit.
    /// </summary>
    private void RegisterLenses()
    {
        var objectsContainer = DependencyResolver.Get<ObjectsContainer>(true);

        LenseManager.Register(new ConnectionPointsLense(DependencyResolver.Get<ConstructionManager>(true), objectsContainer.connectionPointsLenseContainer.transform, objectsContainer.connectionPointsLenseJoint));
        LenseManager.Register(new SpacingAreaLense(DependencyResolver.Get<ConstructionManager>(true), objectsContainer.spacingAreaConfigObject.config, objectsContainer.spacingAreaContainer));
        LenseManager.Register(new DirectionArrowsLense(DependencyResolver.Get<ConstructionManager>(true), null));
        LenseManager.Register(new CheckPointPathLense(DependencyResolver.Get<CheckPointsManager>(true), objectsContainer.checkPointLensesConfigObject.config, objectsContainer.spacingAreaContainer));
    }

    /// <summary>
    /// Set by LoadGame, and by SaveGame unless the save folder was missing. SendCrashReport takes
    /// the attached file name from it.
    /// </summary>
    public SaveData currentSaveData { get => m_currentSaveData; }

    /// <summary>
    /// Runs after Awake. It sets the frame rate target to the display's refresh rate with vertical
    /// sync on, stops the scene-loading timer and tells scene observers the scene was entered.
    /// </summary>
    public void Start()
    {
        ScreenSettingsData.Setup();
        Application.targetFrameRate = Screen.currentResolution.refreshRate;
        QualitySettings.vSyncCount = 1;

        LoadingSceneSingleton.Instance.Timer?.Stop();
        // The ?. operators leave the elapsed value empty in the log when no timer exists.
        Debug.Log("scene loading time = " + LoadingSceneSingleton.Instance.Timer?.ElapsedMilliseconds);
        ObserversManager<ISceneChangedObserver>.ForEach(x => x.OnSceneEnter());
    }

    private void Unsubscribe()
    {
        Subscribe(false);
    }

    /// <summary>
    /// One method both adds and removes, so unsubscribing always covers exactly the observers
    /// subscribed here. An observer added here is removed on scene exit as well.
    /// </summary>
    private void Subscribe(bool subscribe = true)
    {
        var actionManager = DependencyResolver.Get<ActionManager>(true);
        // The contracts manager is registered in four lists: game update, time, operational
        // listener and Unity update.
        var contractManager = DependencyResolver.Get<ContractsManager>(true);

        // Game update loop
        ObserversManager<IGameUpdate>.AddOrRemove(actionManager, subscribe);
        ObserversManager<IGameUpdate>.AddOrRemove(DependencyResolver.Get<TimeManager>(true), subscribe);
        ObserversManager<IGameUpdate>.AddOrRemove(DependencyResolver.Get<FinanceManager>(true), subscribe);
        ObserversManager<IGameUpdate>.AddOrRemove(contractManager, subscribe);
        ObserversManager<IGameUpdate>.AddOrRemove(DependencyResolver.Get<PassengersManager>(true), subscribe);
        // DayChange
        ObserversManager<ITimeObserver>.AddOrRemove(DependencyResolver.Get<Era.Manager>(true), subscribe);
        ObserversManager<ITimeObserver>.AddOrRemove(DependencyResolver.Get<ContractsManager>(true), subscribe);
        ObserversManager<ITimeObserver>.AddOrRemove(DependencyResolver.Get<Research.Manager>(true), subscribe);
        ObserversManager<ITimeObserver>.AddOrRemove(DependencyResolver.Get<UIController>(true), subscribe);
        // Operational manager
        ObserversManager<OperationalManager.IListener>.AddOrRemove(DependencyResolver.Get<ContractsManager>(true), subscribe);
        // Unity update
        ObserversManager<IUnityUpdate>.AddOrRemove(contractManager, subscribe);
    }

    /// <summary>
    /// The loading screen runs the teardown and the scene load inside its callback.
    /// </summary>
    private void MoveToScene(string sceneName)
    {
        Classes.Core.LoadingScreen.GameLoadingScreen.instance.Show(() =>
        {
            PrepareToLeaveScene();

            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        });
    }

    /// <summary>
    /// Order matters. Observers hear of the exit first, the console input is written out, and
    /// CleanUp runs with isLoading raised. Unsubscribe runs while DependencyResolver still holds
    /// the managers it looks up, and only then are the resolver and the static registries cleared.
    /// </summary>
    private void PrepareToLeaveScene()
    {
        ObserversManager<ISceneChangedObserver>.ForEach(x => x.OnSceneExit());

        SaveConsoleLogs();

        // isLoading is true only for the duration of CleanUp here.
        Global.isLoading = true;
        CleanUp();
        Global.isLoading = false;
        Unsubscribe();

        Tool.Clear();

        ShowScreenEdgesSettings.UpdateEvent -= SwitchCanvasMode;

        LenseManager.ClearAll();

        // ActionManager is fetched through the resolver, so it must be destroyed before
        // DependencyResolver.Clear.
        DependencyResolver.Get<ActionManager>(true).Destroy();
        DependencyResolver.Clear();

        StencilMaterials.Clear();
        RenderQueueMaterialResolver.Clear();
        InfoHelper.Clear();
        // Emptied so no manager of this scene takes part in a later save or load pass on this
        // instance.
        m_managers.Clear();

        ObjectLinker.Clear();

        // Every static observer list is emptied, including lists Subscribe never filled, so none
        // of them keeps a reference to this scene's objects.
        ObserversManager<IGameUpdate>.RemoveAll();
        ObserversManager<ITime>.RemoveAll();
        ObserversManager<IDrawGizmos>.RemoveAll();
        ObserversManager<ITimeObserver>.RemoveAll();
        ObserversManager<IRequest>.RemoveAll();
        ObserversManager<IUnityUpdate>.RemoveAll();
        ObserversManager<ITimeSpeedLocker>.RemoveAll();
        ObserversManager<IRunwayStatusListener>.RemoveAll();
        ObserversManager<OperationalManager.IListener>.RemoveAll();
        ObserversManager<IRunwayListener>.RemoveAll();
        ObserversManager<IWorkerListener>.RemoveAll();
        ObserversManager<IBaggageClaimListener>.RemoveAll();
        ObserversManager<DrateLix.Game.Zones.IMarker>.RemoveAll();
        ObserversManager<IGatewayChanges>.RemoveAll();
        ObserversManager<AirlinesManager.IObserver>.RemoveAll();
        ObserversManager<AirplanesManager.IObserver>.RemoveAll();
        ObserversManager<PassengersManager.IObserver>.RemoveAll();
        ObserversManager<ContractsManager.IContractsObserver>.RemoveAll();
        ObserversManager<FinanceManager.IFinancesObserver>.RemoveAll();
        ObserversManager<LockManager.ILockerObserver>.RemoveAll();
        ObserversManager<StatisticsManager.IStatisticObserver>.RemoveAll();
        ObserversManager<ContractsManager.IVariableObserver>.RemoveAll();
        ObserversManager<ContractsManager.IContractsStatsObserver>.RemoveAll();
        ObserversManager<DrateLix.Airliners.IAirlinerState>.RemoveAll();
        // Clear(true) resets DOTween entirely, whereas CleanUp only kills the running tweens.
        DG.Tweening.DOTween.Clear(true);
        ActorsManager.Clear();
        RoadNetwork.ClearAll();
        TerminalNetwork.ClearAll();
        TrafficSystemManager.Clear();
    }

    /// <summary>
    /// Simple canvas mode is the inverse of the screen-edges setting: showing the edges turns
    /// simple mode off.
    /// </summary>
    private void SwitchCanvasMode(bool active)
    {
        DependencyResolver.Get<ObjectsContainer>(true).canvasScaler.simpleMode = !active;
    }

    private void SetupConfigs(string configFolder)
    {
        SettingsProvider.SetConfigFolder(configFolder);
    }

    /// <summary>
    /// The player lives on a new scene GameObject, so its lifetime follows that object and not this
    /// controller.
    /// </summary>
    private TestScriptsPlayer CreateTestScriptPlayer(DrateLix.Console.ConsoleInterpreter consoleInterpreter, StatisticsManager statisticManager)
    {
        GameObject g = new GameObject("Test scripts player");
        TestScriptsPlayer testScriptsPlayer = g.AddComponent<TestScriptsPlayer>();
        testScriptsPlayer.Setup(consoleInterpreter, statisticManager, DependencyResolver.Get<TimeManager>(true));
        return testScriptsPlayer;
    }

    public void StartTest(string testScript, string logFileName, string resultFileName)
    {
        m_testScriptsPlayer.StartTest(testScript, logFileName, resultFileName);
    }

    /// <summary>
    /// Called from the time manager's late day change, so each in-game day produces an autosave.
    /// </summary>
    public void DayChanged()
    {
        AutoSave();
    }

    public void OnApplicationQuit()
    {
        AutoSave();
    }

    /// <summary>
    /// The autosave name is AutoSaveName, an underscore and the index from MaxAutoSavesSettings; an
    /// index of 2 gives AutoSaveName_2. The NoAutoSaves feature flag disables all autosaves,
    /// including the one on quit.
    /// </summary>
    public void AutoSave()
    {
        if (!Global.featureToggles.HasFlag(Global.FeatureToggle.NoAutoSaves))
        {
            var saveData = new SaveData($"{SaveDataSystem.AutoSaveName}_{MaxAutoSavesSettings.GetNextAutoSaveIndex()}", DateTime.Now);
            SaveGame(saveData);
        }
    }

    public void YearChanged(int oldYear, int newYear)
    {
        // do nothing
    }

    /// <summary>
    /// Console and menu entry point: wraps the mode in a GameSetup and shows the loading screen.
    /// </summary>
    public void NewGame(string mode)
    {
        var setup = new GameSetup() { mode = mode };
        NewGame(setup, true);
    }

    private List<ISaveData> m_managers = new List<ISaveData>();

    private bool m_hasBeenLoaded;

    private Assets.QuadalioConsole.Scripts.QuadalioConsole m_console;
    private ConsoleInterpreter m_consoleInterpreter;
    private TestScriptsPlayer m_testScriptsPlayer;
    private StringBuilder m_consoleInputBuilder;
    private Dictionary<string, (object, string)> m_requestHolders = new Dictionary<string, (object, string)>();

    private CommandManagerProxy m_commandProxy;
    private string m_mode;

    private SaveData m_currentSaveData;

    /// <summary>
    /// In both branches, NewGame(setup) resolves to the private single-parameter overload, because
    /// C# prefers a candidate that needs no default arguments, so this method does not recurse.
    /// GameReadyEvent is raised even when setup throws, and the exception is logged and then
    /// rethrown.
    /// </summary>
    public void NewGame(GameSetup setup, bool showLoadingScreen = true)
    {
        if (showLoadingScreen)
        {
            Classes.Core.LoadingScreen.GameLoadingScreen.instance.Show(() =>
            {
                try
                {
                    NewGame(setup);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
                finally
                {
                    ObserversManager<GameReadyEvent>.ForEach(x => x.OnGameReady());
                }
            });
        }
        else
        {
            NewGame(setup);
            ObserversManager<GameReadyEvent>.ForEach(x => x.OnGameReady());
        }
    }

    /// <summary>
    /// Runs two passes over m_managers: every manager runs NewGame before any runs NewGameLoaded,
    /// so the second pass can rely on all managers having their new-game state. CleanUp is skipped
    /// on the first call, when nothing exists yet.
    /// </summary>
    private void NewGame(GameSetup setup)
    {
        // For a fresh game both versions equal the running build; LoadGame takes them from the
        // save header instead.
        Global.saveVersion = new Version(Application.version);

        // but if it is created from scratch then also createdVersion = version (currentVersion)
        Global.createdInVersion = new Version(Application.version);

        m_mode = setup.mode;

        // It is faster jut to create another objects and load all the objects
        // thena to do clean ups for all 
        if (m_hasBeenLoaded)
        {
            CleanUp();
        }
        else
        {
            m_hasBeenLoaded = true;
        }

        foreach (var m in m_managers)
        {
            m.NewGame(setup);
        }

        foreach (var m in m_managers)
        {
            m.NewGameLoaded(setup);
        }

        SoundManager.mainAudio.PlayBackgroundMusic(false);

        var remove_unncessary_commands = false;

        m_commandProxy.StartNewSession(remove_unncessary_commands, setup);
    }

    /// <summary>
    /// Writes to the default path derived from the save's name.
    /// </summary>
    public void SaveGame(SaveData saveData)
    {
        SaveGame(saveData, null);
    }

    /// <summary>
    /// Hanging links are removed before anything is written, so ObjectLinker.Save stores only
    /// relations whose ids are still in use. Entities and road and terminal networks are written
    /// first, then the managers in list order, and the object links last.
    /// </summary>
    public void SaveGame(SaveData saveData, string path)
    {
        FixHangingLinks(out var hadHangingLinks);
        if (hadHangingLinks)
        {
            Debug.LogError($"Error: hanging links has been found");
        }
        // The current command session is dumped with the _save_ prefix before the state it led to
        // is written.
        m_commandProxy.DumpSessionWithPrefix("_save_");

        Entities.SaveGame(saveData);

        RoadNetwork.Save(saveData);
        TerminalNetwork.Save(saveData);

        saveData.gameMode = m_mode;

        foreach (var manager in m_managers)
        {
            manager.SaveGame(saveData);
        }

        ObjectLinker.Save(saveData);

        // A null or empty path falls back to the path SaveDataSystem builds from the save's name.
        if (string.IsNullOrEmpty(path))
        {
            path = SaveDataSystem.GetFullPathByName(saveData.name);
        }
        var res = SaveDataSystem.SaveAtPath(saveData, path);

        // An on-screen message reports success or failure for every result.
        ScreenNotifications.Add(res == SaveDataSystem.SaveResult.Success ? string.Format(LocalizationManager.GetLocalized("GAME_HAS_BEEN_SAVED"), saveData.name) : string.Format(LocalizationManager.GetLocalized("GAME_HAS_NOT_BEEN_SAVED"), saveData.name));

        // Only a missing folder adds the failure notification and leaves m_currentSaveData
        // unchanged. Any other non-success result still records saveData as current.
        if (res == SaveDataSystem.SaveResult.FolderDoesntExist)
        {
            NotificationManager.ShowFail(NotificationData.Type.System, "Saving Failed", $"The game has not been saved, probably some cloud service has blocked an access to the file {saveData.name}");
        }
        else
        {
            m_currentSaveData = saveData;
        }

        // A new command session starts from this save only when writing succeeded.
        if (res == SaveDataSystem.SaveResult.Success)
        {
            m_commandProxy.StartSessionWithData(m_currentSaveData);
        }
    }

    /// <summary>
    /// Resets the world to empty before a new game or a load. Managers prepare in reverse list
    /// order, so each one prepares before the managers registered ahead of it. The list is copied
    /// so m_managers keeps its own order. isClearing stays raised for the whole method.
    /// </summary>
    private void CleanUp()
    {
        Global.isClearing = true;

        RoadSkins.Reset();

        ActorsManager.PrepareToLoad();

        DependencyResolver.Get<ParkingsManager>(true).Reset();

        var managers = new List<ISaveData>(m_managers);

        managers.Reverse();

        foreach (var m in managers)
        {
            m.PrepareToLoadGame();
        }

        // KillAll(false) stops running tweens without completing them, before the action manager
        // is reset.
        DG.Tweening.DOTween.KillAll(false);
        DependencyResolver.Get<ActionManager>(true).Reset();

        DependencyResolver.Get<EntityLogger>(true).Clear();

        RoadNetwork.Clear();
        TerminalNetwork.Clear();
        Entities.Clear();
        // Should clear entities before ownership
        DependencyResolver.Get<OwnershipManager>(true).Clear();

        ObjectLinker.Clear();

        DestroyAllEntities();

        // Lane usage counts start over with a fresh dictionary.
        ActionMoveTS.m_actualLaneUsages = new Dictionary<Lane, int>();

        Global.isClearing = false;
    }

    private void DestroyAllEntities()
    {
    }

    /// <summary>
    /// Loads by file name behind the loading screen. As in NewGame, GameReadyEvent fires from the
    /// finally block even if loading throws, and the exception is rethrown after being logged.
    /// </summary>
    public void LoadFile(string filename)
    {
        Classes.Core.LoadingScreen.GameLoadingScreen.instance.Show(() =>
        {
            try
            {
                LoadGame(SaveDataSystem.Load(filename), false);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            finally
            {
                ObserversManager<GameReadyEvent>.ForEach(x => x.OnGameReady());
            }
        });
    }

    /// <summary>
    /// Used by the save console commands, including the quick save; the save is named after the
    /// given file name and stamped with local time.
    /// </summary>
    public void SaveFile(string filename)
    {
        SaveGame(new SaveData(filename, DateTime.Now));
    }

    /// <summary>
    /// Loads without the loading screen and raises GameReadyEvent directly once loading returns.
    /// </summary>
    public void LoadGame(SaveData saveData)
    {
        Debug.Log("LoadGame(1)");

        LoadGame(saveData, false);

        Debug.Log("LoadGame(2)");

        ObserversManager<GameReadyEvent>.ForEach(x => x.OnGameReady());

        Debug.Log("LoadGame(3)");
    }

    /// <summary>
    /// Restores a save in a fixed order. The command session ends, the world is cleared, entities
    /// and networks load, managers run LoadGame in list order, object links load, and managers run
    /// Loaded in the same order. Global.isLoading stays true throughout and is cleared before the
    /// finished events fire.
    /// </summary>
    public void LoadGame(SaveData saveData, bool noLog)
    {
        // A null save is rejected before any state or flag is touched.
        if (saveData == null)
        {
            Debug.LogError("null saveData");
            return;
        }

        Debug.Log("LoadGame(1)_2");

        m_currentSaveData = saveData;

        // Cleared so that only handlers attached during this load are invoked at the end.
        Global.LoadingFinished = null;

        Global.isLoading = true;
        Global.saveVersion = saveData.header.version;
        Global.createdInVersion = saveData.header.createdInVersion;
        // Compared with the running build, so this is true for any save written by a different
        // version, older or newer.
        Global.loadingFromAnotherVersion = Global.saveVersion != new Version(Application.version);

        m_mode = saveData.gameMode;

        // The running command session ends before the world it recorded is cleared.
        m_commandProxy.FinishSession();

        // It is faster jut to create another objects and load all the objects
        // then to do clean ups for all 
        if (m_hasBeenLoaded)
        {
            CleanUp();
        }
        else
        {
            m_hasBeenLoaded = true;
        }

        Debug.Log("LoadGame(2)_2");

        Entities.LoadGame(saveData);

        RoadNetwork.Load(saveData);
        TerminalNetwork.Load(saveData);

        // A zero in the save leaves the current lane id counter untouched.
        if (saveData.currentLaneIndex != 0)
        {
            Lane.SetupCurrentLaneId(saveData.currentLaneIndex);
        }

        Debug.Log("LoadGame(3)_2");

        for (int i = 0; i < m_managers.Count; i++)
        {
            Debug.Log($"LoadGame(4)_2_{i}");
            m_managers[i].LoadGame(saveData);
        }

        // Links are restored after every manager's LoadGame and before any Loaded call, so the
        // Loaded steps can follow them.
        ObjectLinker.Load(saveData);

        Debug.Log("LoadGame(5)_2");
        // The stopwatch covers only the Loaded pass, and the log prints raw Stopwatch ticks, not
        // milliseconds.
        var timer = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < m_managers.Count; i++)
        {
            Debug.Log($"LoadGame(5)_2_{i}");
            m_managers[i].Loaded(saveData);
        }
        Debug.Log("LoadGame(6)_2");

        timer.Stop();
        Debug.Log($"Loading time {timer.ElapsedTicks}");

        SoundManager.mainAudio.PlayBackgroundMusic(false);

        // The fast-forward state of actions and contracts is recomputed from the loaded data.
        DependencyResolver.Get<ActionManager>(true).UpdateFastForward();
        DependencyResolver.Get<ContractsManager>(true).UpdateFastForward();

        var isRecordMode = false;

        Debug.Log("LoadGame(7)_2");

        // Saves from builds older than a fixed version have their unlocked features rebuilt from
        // building counts.
        if (Global.loadingFromAnotherVersion)
        {
            if (Global.saveVersion.LessThan(0, 7, 5, 238))
            {
                UpdateUnlockedFeatures();
            }
        }

        // The new command session starts from the loaded data, with noLog forwarded and record
        // mode off.
        m_commandProxy.StartSessionWithData(saveData, noLog, isRecordMode);

        // Both flags are cleared before the finished events fire, so handlers see a completed
        // load.
        Global.loadingFromAnotherVersion = false;
        Global.isLoading = false;

        Global.LoadingFinished?.Invoke();
        Global.PermanentLoadingFinished?.Invoke();

        // Hanging links are cleaned once the load is complete.
        FixHangingLinks(out var hanging);

        // Only the in-game traffic manager subtype cleans hanging lanes; any other subtype skips
        // this step.
        if (DependencyResolver.Get<TrafficSystemManagerSystem>(true) is TrafficSystemManagerInGame trafficSystemManagerInGame)
            trafficSystemManagerInGame.CleanUpHangingLanes();

        Debug.Log("LoadGame(8)_2");

        Debug.Log($"Finished loading {saveData.initialFileName} created {saveData.header.saveTime}");
    }

    /// <summary>
    /// Collects every id still referenced by facilities, airliner parkings and gate check points.
    /// ObjectLinker then drops relations to ids outside that set, and hadHangingLinks reports
    /// whether any was dropped. Null parking or gate lists add nothing.
    /// </summary>
    private void FixHangingLinks(out bool hadHangingLinks)
    {
        var facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
        var airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>(true);
        var checkPointsManager = DependencyResolver.Get<CheckPointsManager>(true);

        var airlinerParkings = airfieldBuildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));
        var checkPointGates = checkPointsManager.GetCheckPoints(CheckPoint.Type.Gate);

        HashSet<ulong> idsInUse = new HashSet<ulong>();
        idsInUse.UnionWith(facilitiesManager.availableFacilities.Keys);

        if (airlinerParkings != null)
            idsInUse.UnionWith(airlinerParkings.ConvertAll(x => x.GetEntityId()));
        if (checkPointGates != null)
        {
            // Gates contribute their facility's id, not their own entity id.
            var ids = checkPointGates.ConvertAll(x => (x as CheckPointGate).facility.id);
            idsInUse.UnionWith(ids);
        }

        hadHangingLinks = ObjectLinker.RemoveRelationNotInList(idsInUse);
    }

    /// <summary>
    /// Rebuilds unlock state from what is already built. Each building type with at least one built
    /// instance adds one count to each item it unlocks, so an item's metric is the number of
    /// distinct built types that unlock it. Example: types A (three built) and B (one built) both
    /// unlock X, and C (none built) unlocks Y, so X gets 2 and Y gets no entry.
    /// </summary>
    public void UpdateUnlockedFeatures()
    {
        var statisticsManager = DependencyResolver.Get<StatisticsManager>(true);

        var unlockables = new HashSet<string>();
        var buildingSettings = SettingsProvider.Get<Dictionary<string, Settings.BuildingsSettingsCommon>>("BuildingsCommon");

        var lockedBuildings = new Dictionary<string, int>();
        foreach (var building in buildingSettings.Values)
        {
            if (building.unlockableItems.Count > 0)
            {
                var buildingCount = statisticsManager.BuildingCount(building.name);
                foreach (var unlockableItem in building.unlockableItems)
                {
                    if (buildingCount > 0)
                    {
                        lockedBuildings.IncrementCount(unlockableItem.rawName);
                        unlockables.Add(unlockableItem.rawName);
                    }
                }
            }
        }

        // These counts overwrite the statistics metrics of the same names.
        foreach (var lockedBuilding in lockedBuildings)
        {
            statisticsManager.SetMetric(lockedBuilding.Key, lockedBuilding.Value);
        }

        var lockManager = DependencyResolver.Get<LockManager>(true);

        // Only items with at least one built unlocking type are visited. An available item is
        // locked when its metric reads zero, and an unavailable item is unlocked when its metric
        // is non-zero.
        foreach (var item in unlockables)
        {
            var metric = statisticsManager.GetMetric(item);
            var feature = Settings.LockedFeature.Create(item);
            if (lockManager.IsItemAvailable(feature.category, feature.name))
            {
                if (metric == 0)
                {
                    lockManager.LockItem(feature);
                }
            }
            else
            {
                if (metric != 0)
                {
                    lockManager.UnlockItem(feature);
                }
            }
        }
    }

    /// <summary>
    /// Hooks two notification sources. A completed research shows its name, plus its after-research
    /// description when present, and pauses time. Newly unlocked airline contracts produce one info
    /// message naming the airlines.
    /// </summary>
    private void InitNotifications(NotificationManager notificationManager)
    {
        var lockManager = DependencyResolver.Get<LockManager>(true);
        var researchManager = DependencyResolver.Get<Research.Manager>(true);

        lockManager.AddLockerListener("Research", (locker, unlocked) =>
        {
            if (unlocked)
            {
                var research = researchManager.GetResearch(locker);
                // The description is appended only when non-empty, after a colon and a line break.
                NotificationManager.Show(UI.ResearchNotificationWindow.Data.Create(NotificationData.Level.Info, NotificationData.Type.Business, LocalizationManager.GetLocalized("RESEARCH_COMPLETED_NOTIFICATION_WINDOW_TITLE"), research.settings.name + (string.IsNullOrEmpty(research.settings.afterResearchDescription) ? string.Empty : ":\n" + research.settings.afterResearchDescription), locker), false);
                TimeManager.Pause();
            }
        });

        var c = DependencyResolver.Get<ContractsManager>(true);

        var airlinesManager = DependencyResolver.Get<AirlinesManager>(true);

        airlinesManager.NewContractListener += (List<string> airlinesList) =>
        {
            // Airline names are joined with a comma and a space, so two airlines A and B give 'A,
            // B'.
            var airlines = string.Join(", ", airlinesList);
            NotificationManager.ShowInfo(NotificationData.Type.Business, "New Contracts", $"New contracts were unlocked for companies {airlines}");
        };
    }

    /// <summary>
    /// Creates the interpreter with the console's clear, close and option-display callbacks, and
    /// lets each provider register its commands. It then wraps the interpreter so every entered
    /// line is also appended to m_consoleInputBuilder.
    /// </summary>
    private void InitConsole(CommandManager commandManager, List<IConsoleCommandProvider> consoleCommandProviders)
    {
        m_console = DependencyResolver.Get<Assets.QuadalioConsole.Scripts.QuadalioConsole>(true);

        InputsManager inputsManager = DependencyResolver.Get<InputsManager>(true);
        m_consoleInterpreter = new ConsoleInterpreter(() => m_console.Clear(false), () => m_console.Close(), m_console.ShowOptions);

        foreach (var g in consoleCommandProviders)
        {
            g.AddConsoleCommands(m_consoleInterpreter, commandManager);
        }

        // console history
        m_consoleInputBuilder = new StringBuilder();
        // The collected lines are written out by SaveConsoleLogs on scene exit.
        LogInterpreterWrapper logInterpreterWrapper = new LogInterpreterWrapper(m_consoleInterpreter, (text) => m_consoleInputBuilder.AppendLine(text));
        m_console.SetInput(inputsManager.consoleInput);
        m_console.SetInterpreter(logInterpreterWrapper);

        // load console history
        FileInfo historyFile = new FileInfo(SaveDataSystem.GetLogsFolderPath() + "history_console.log");
        // The history file name is appended to the logs folder path with no separator, so that
        // path must end with one; SaveConsoleLogs appends to the same file. A missing file leaves
        // the history empty.
        if (historyFile.Exists)
        {
            using (StreamReader reader = new StreamReader(historyFile.FullName))
            {
                List<string> history = new List<string>();
                while (!reader.EndOfStream)
                {
                    history.Add(reader.ReadLine());
                }

                m_console.LoadHistory(history);
            }
        }
    }

    /// <summary>
    /// Registers this controller's console commands under AddGroup headings. Commands sharing a
    /// name are overloads told apart by argument count: save with no argument writes the quick
    /// save, and save &lt;name&gt; writes a named file.
    /// </summary>
    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        var entityLogger = DependencyResolver.Get<EntityLogger>(true);

        interpreter.AddGroup("Save/Load");
        // A slash is appended to the given folder name, then the game scene is reloaded through
        // MoveToScene, so the full teardown runs first.
        interpreter.AddCommand<string>("config", (config) =>
        {
            SettingsProvider.SetConfigFolder(config + "/");
            MoveToScene("GameScene");
        }, "setup different config set and restart scene");

        interpreter.AddCommand("save", () => { SaveFile(SaveDataSystem.QuickSaveName); }, "save quick file name");
        // The completion list is read from the saves folder each time completion runs.
        interpreter.AddCommand<string>("save", (filename) => { SaveFile(filename); }, "save specific file", interpreter.ListCompletion(() => SaveDataSystem.LoadSavesFiles().Select(x => x.fileName).ToList()));

        interpreter.AddCommand("load", () => { LoadFile(SaveDataSystem.QuickSaveName); }, "load quick save file");
        interpreter.AddCommand<string>("load", (filename) => { LoadFile(filename); }, "load specific file", interpreter.ListCompletion(() => SaveDataSystem.LoadSavesFiles().Select(x => x.fileName).ToList()));

        // Saves whose version is not valid are listed as Old Version.
        interpreter.AddCommand("ls", () => { SaveDataSystem.LoadSavesFiles().ForEach(info => { var version = info.version.isValid ? info.version.WithStatus() : "Old Version"; Debug.Log(info.date + " (" + version + ") : " + info.fileName); }); }, "list all saves");

        interpreter.AddCommand("rm", () => { SaveDataSystem.Remove(SaveDataSystem.QuickSaveName); }, "remove quick save file");
        interpreter.AddCommand<string>("rm", (filename) => SaveDataSystem.Remove(filename), "remove specific save file");

        interpreter.AddCommand<string>("rn", (newName) => SaveDataSystem.Rename(SaveDataSystem.QuickSaveName, newName), "rename quick save file");
        interpreter.AddCommand<string, string>("rn", (filename, newName) => SaveDataSystem.Rename(filename, newName), "rename specific file");

        interpreter.AddCommand("newgame", () => NewGame("Normal"), "new game");
        interpreter.AddCommand<string>("newgame", (mode) => { NewGame(mode); }, "new game mode");

        interpreter.AddGroup("Cheats");
        interpreter.AddCommand("rebuild_queues", () => DependencyResolver.Get<QueueManager>(true).RebuildQueues(), "rebuild all queues");

        interpreter.AddGroup("Statistics");
        var statManager = DependencyResolver.Get<StatisticsManager>(true);
        interpreter.AddCommand("stats", () => Debug.Log(statManager.ToString()), "show all statistic for a game");
        interpreter.AddCommand("stat_window", () => UIController.ShowDebugWindowFor(statManager), "show some game stats");
        interpreter.AddCommand("version", () => Debug.Log($"{Global.saveVersion}"), "shows save version (if applicable)");

        interpreter.AddGroup("Logs");
        // Entity ids are parsed as ulong; logt filters that entity's messages by a single tag.
        interpreter.AddCommand<ulong>("log", (entity) => { entityLogger.GetMessages(entity).ForEach(log => Debug.Log(log)); }, "log <entityid> log everything for entity id");
        interpreter.AddCommand<ulong, string>("logt", (entity, tag1) => { var messages = entityLogger.GetMessages(entity, new List<string> { tag1 }); messages.ForEach(log => Debug.Log(log)); }, "log <entityId> <tag> log entityid and tag");

        // Dereferences null, so a NullReferenceException is thrown from the console.
        interpreter.AddCommand("crash", () => { ((object)null).GetHashCode(); }, "crash the game");

        interpreter.AddGroup("Hire");
        interpreter.AddCommand("tlist", () =>
        {
            var list = DependencyResolver.Get<TerminalStaffManager>(true).staffSettings.ToList();
            list.ForEach(pair => Debug.Log(pair.Key));
        }, "list officers");

        // Staff hire and fire commands go through CheckAndExecute, one unit at a time, so the
        // command manager checks them before running.
        interpreter.AddCommand<string>("thire", (settingsId) =>
        {
            AgentStaffInstantiateCommand staffInstantiateCommand = new HireTerminalStaffCommand(settingsId, 1);
            commandManager.CheckAndExecute(staffInstantiateCommand);
        }, "Hire specified officer");

        interpreter.AddCommand<string>("tfire", (settingsId) =>
        {
            AgentStaffRemoveCommand agentStaffRemoveCommand = new FireTerminalStaffCommand(settingsId, 1);
            commandManager.CheckAndExecute(agentStaffRemoveCommand);
        }, "Fire specified officer");

        interpreter.AddCommand("alist", () =>
        {
            var list = DependencyResolver.Get<AirfieldStaffManager>(true).staffSettings.ToList();
            list.ForEach(pair => Debug.Log(pair.Key));
        }, "list all vehicles");

        interpreter.AddCommand<string>("ahire", (settingsId) =>
        {
            // Into the first vehicle parking that takes this vehicle and has room, as the windows hand one.
            var parking = UnityEngine.Object.FindObjectsOfType<VirtualParking>().FirstOrDefault(p => p.settings?.workersId.Contains(settingsId) == true && p.spaceOccupied < p.capacity);
            // A parking id of 0 is passed when no parking qualifies.
            AgentStaffInstantiateCommand staffInstantiateCommand = new HireAirfieldStaffCommand(settingsId, parking?.id ?? 0, false);
            commandManager.CheckAndExecute(staffInstantiateCommand);
        }, "Hire specified vehicle");

        interpreter.AddCommand<string>("afire", (settingsId) =>
        {
            AgentStaffRemoveCommand agentStaffRemoveCommand = new FireAirfieldRandomStaffCommand(settingsId);
            commandManager.CheckAndExecute(agentStaffRemoveCommand);
        }, "Fire specified vehicle");

        interpreter.AddGroup("Ramps/Contracts");
        interpreter.AddCommand("rlist", () =>
        {
            var parkings = DependencyResolver.Get<AirfieldBuildingsManager>(true).GetAirfieldBuildings(typeof(AirlinerParking));
            // A null building list prints nothing.
            parkings?.ForEach(parking => Debug.Log("parking: " + (parking as AirlinerParking).rampName));
        }, "list all ramps");

        interpreter.AddGroup("Passenger spawn");

        interpreter.AddCommand("spawnlist", () => { ShowSpawnPoints(); }, "shows spawn points");
        interpreter.AddCommand<int>("spawntypes", (id) => { ShowSpawnPointTypes(id); }, "show spawn point's type: spawntypes <spawnid>");
        interpreter.AddCommand<int>("spawnstrat", (id) => { ShowSpawnPointStrategies(id); }, "show spawn point's strategies: spawnstrat <spawnid>");
        interpreter.AddCommand<int, int>("sss", (id, stratNum) => { SetSpawnPointStrategy(id, stratNum); }, "set spawn point's strat: sss <spawnid, strategyId>");
        // Spawn commands address a PassengerEmitter by the unique id that spawnlist prints.
        interpreter.AddCommand<int, string, int>("spawn", (id, type, count) => { Spawn(id, type, count); }, "spawn <spawnid> <type> <count>");

        interpreter.AddGroup("FuelStorages");
        // The type is lowercased, so Fuel or CARGO also match; any other type leaves the job
        // Invalid and nothing happens. A negative amount takes resources (add fuel -50 takes 50),
        // and zero or more adds them with the termless status.
        interpreter.AddCommand<string, int>("add", (type, amount) =>
        {
            JobType job = JobType.Invalid;
            type = type.ToLower();
            switch (type)
            {
                case "fuel":
                    job = JobType.CreateJobType(RegularJobs.TransferFuel);
                    break;
                case "cargo":
                    job = JobType.CreateJobType(RegularJobs.TransferCargo);
                    break;
            }
            if (job != JobType.Invalid)
            {
                var data = DependencyResolver.Get<ResourceStorageManager>(true).GetStorageData(job);

                if (amount < 0)
                {
                    data.TakeResources(-amount);
                }
                else
                {
                    data.AddResources(Global.ResourceTermlessStatus, amount);
                }
            }
        }, "Add fuel to fuel storages");

        interpreter.AddGroup("Terminal NavMesh");

        interpreter.AddCommand("navmesh_tool", () =>
        {
            // The tool is looked up by name and must be a NavMeshTool; otherwise an error is
            // logged.
            if (!(Tool.ToolByName("NavMeshTool") is NavMeshTool tool))
            {
                Debug.LogError("NavMeshTool not found");
                return;
            }

            var im = DependencyResolver.Get<InputManager>(true);

            im.SetActiveTool(tool);
        }, "activate nav mesh path finding tool");

        interpreter.AddCommand<Vector3, Vector3>("navmesh_find_path", (from, to) =>
        {

        }, "navmesh find path <from> <to>");

        interpreter.AddGroup("Traffic System");

        // ast selects an agent type on the AgentSpawnTool and makes it the active tool. Completion
        // offers staff setting names first and falls back to airplane setting names.
        interpreter.AddCommand<string>("ast", (agentType) =>
        {
            AgentSpawnTool vehicleSpawnTool = Tool.ToolByName("AgentSpawnTool") as AgentSpawnTool;
            if (vehicleSpawnTool == null)
            {
                Debug.LogError("AgentSpawnTool not found");
                return;
            }

            if (!vehicleSpawnTool.SetAgentType(agentType))
            {
                Debug.LogError("AgentSpawnTool: agent with type '" + agentType + "' not found");
                return;
            }

            var im = DependencyResolver.Get<InputManager>(true);

            im.SetActiveTool(vehicleSpawnTool);

        }, "ast <agent_type>", VehicleTypesCompletionHandler);

        // Same as the one-argument ast, but also sets the name of the agent to spawn.
        interpreter.AddCommand<string, string>("ast", (agentType, agentName) =>
        {
            AgentSpawnTool vehicleSpawnTool = Tool.ToolByName("AgentSpawnTool") as AgentSpawnTool;
            if (vehicleSpawnTool == null)
            {
                Debug.LogError("AgentSpawnTool not found");
                return;
            }

            if (!vehicleSpawnTool.SetAgentType(agentType))
            {
                Debug.LogError("AgentSpawnTool: agent with type '" + agentType + "' not found");
                return;
            }

            vehicleSpawnTool.SetAgentName(agentName);
            var im = DependencyResolver.Get<InputManager>(true);

            im.SetActiveTool(vehicleSpawnTool);

        }, "ast <agent_type>", VehicleTypesCompletionHandler, null);

        // After activating the tool, it sets a trip between start and end positions parsed with
        // Utils.StringToVector3.
        interpreter.AddCommand<string, string, string>("astf", (agentType, startPosition, endPosition) =>
        {
            AgentSpawnTool vehicleSpawnTool = Tool.ToolByName("AgentSpawnTool") as AgentSpawnTool;
            if (vehicleSpawnTool == null)
            {
                Debug.LogError("AgentSpawnTool not found");
                return;
            }

            if (!vehicleSpawnTool.SetAgentType(agentType))
            {
                Debug.LogError("AgentSpawnTool: agent with type '" + agentType + "' not found");
                return;
            }

            var im = DependencyResolver.Get<InputManager>(true);

            im.SetActiveTool(vehicleSpawnTool);
            vehicleSpawnTool.SetCurrentTrip(Utils.StringToVector3(startPosition), Utils.StringToVector3(endPosition));

        }, "astf <agent_type> <start_position> <end_position>");

        // Only sets the road mask; the tool is not activated.
        interpreter.AddCommand<string>("astt", (roadMask) =>
        {
            AgentSpawnTool vehicleSpawnTool = Tool.ToolByName("AgentSpawnTool") as AgentSpawnTool;
            if (vehicleSpawnTool == null)
            {
                Debug.LogError("AgentSpawnTool not found");
                return;
            }
            vehicleSpawnTool.roadMask = roadMask;

        }, "ast <road_mask>");

        // Finds the scene object by name with GameObject.Find and hands it to the tool as the
        // agent.
        interpreter.AddCommand<string>("asta", (agentObjectName) =>
        {
            AgentSpawnTool vehicleSpawnTool = Tool.ToolByName("AgentSpawnTool") as AgentSpawnTool;
            if (vehicleSpawnTool == null)
            {
                Debug.LogError("AgentSpawnTool not found");
                return;
            }

            var agentObject = GameObject.Find(agentObjectName);
            if (!vehicleSpawnTool.SetAgent(agentObject))
            {
                Debug.LogError("AgentSpawnTool: agent with name '" + agentObjectName + "' not found");
            }
            var im = DependencyResolver.Get<InputManager>(true);

            im.SetActiveTool(vehicleSpawnTool);

        }, "asta <agent_object_name>", TrafficAgentCompletionHandler);

        // tsh highlights traffic objects: with a type and one or two ids, or, with four ids and no
        // type, a lane.
        interpreter.AddCommand<string, ulong>("tsh", (objectType, objectId) =>
        {
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).HighlightObject(objectType, new ulong[] { objectId }))
            {
                Debug.Log($"Object with type: {objectType} and id: {objectId} not found");
            }
        }, "tsh <objectType> <objectId>", interpreter.ListCompletion(() => new List<string> { "lane", "junction" }));

        interpreter.AddCommand<string, ulong, ulong>("tsh", (objectType, objectId, objectId2) =>
        {
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).HighlightObject(objectType, new ulong[] { objectId, objectId2 }))
            {
                Debug.Log($"Object with type: {objectType} and id: {objectId} not found");
            }
        }, "tsh <objectType> <objectId> <objectId2>", interpreter.ListCompletion(() => new List<string> { "lane", "junction" }));

        // Lane ids come in pairs, each id with an extra part, as the message ((a, b), (c, d))
        // shows.
        interpreter.AddCommand<ulong, ulong, ulong, ulong>("tsh", (objectId, objectIdExtra, objectId2, objectId2Extra) =>
        {
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).HighlightObject("lane", new ulong[] { objectId, objectIdExtra, objectId2, objectId2Extra }))
            {
                Debug.Log($"Lane with id: ({objectId}, {objectIdExtra}), ({objectId2}, {objectId2Extra}) not found");
            }
        }, "tsh <objectId> <objectIdExtra> <objectId2> <objectId2Extra>");

        // tsr resets objects instead of highlighting them, with the same id forms as tsh.
        interpreter.AddCommand<string, ulong>("tsr", (objectType, objectId) =>
        {
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).ResetObject(objectType, new ulong[] { objectId }))
            {
                Debug.Log($"Object with type: {objectType} and id: {objectId} not found");
            }
        }, "tsr <objectType> <objectId>", interpreter.ListCompletion(() => new List<string> { "lane", "junction" }));

        interpreter.AddCommand<string, ulong, ulong>("tsr", (objectType, objectId, objectId2) =>
        {
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).ResetObject(objectType, new ulong[] { objectId, objectId2 }))
            {
                Debug.Log($"Object with type: {objectType} and id: {objectId} not found");
            }
        }, "tsh <objectType> <objectId> <objectId2>", interpreter.ListCompletion(() => new List<string> { "lane", "junction" }));

        // Sets one lane property to an integer value; completion is offered on the property
        // argument.
        interpreter.AddCommand<ulong, ulong, string, int>("tsm", (objectId, objectId2, laneProperty, newValue) =>
        {
            if (!DependencyResolver.Get<TrafficSystemManagerSystem>(true).ModifyLaneData(new ulong[] { objectId, objectId2 }, laneProperty, newValue))
            {
                Debug.Log($"Lane with id: {{{objectId},{objectId2}}} not found or '{laneProperty}' notFound");
            }
        }, "tsm <objectId> <objectId2> <laneProperty> <newValue>", null, null, interpreter.ListCompletion(() => new string[] { "laneOccupation", "laneLoad", "laneUsage", "laneUsage", "isActive" }));

        // The method group is bound at registration, to the traffic manager the resolver holds at
        // that moment.
        interpreter.AddCommand<string>("tps", DependencyResolver.Get<TrafficSystemManagerSystem>(true).LoadPriorities, "tps <jsonString>");

        interpreter.AddCommand<bool>("tsd", toggle => { DependencyResolver.Get<TrafficSystemManagerSystem>(true).drawDebugGizmos = toggle; }, "tsd <toggle>", interpreter.ListCompletion(() => new string[] { "true", "false" }));
        // The three-argument form also turns lane drawing on. all draws every lane, and usedOnly
        // keeps only simulated, used and loaded lanes. Any other option keeps the previous filters
        // but still applies the toggle.
        interpreter.AddCommand<bool, string, bool>("tsd", (toggle, options, drawIndependentLanes) =>
        {
            var trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true);
            trafficSystemManager.drawSettings.drawIndependentLanes = drawIndependentLanes;
            trafficSystemManager.drawSettings.drawLanes = true;
            switch (options)
            {
                case "all":
                    trafficSystemManager.drawSettings.drawOnlySimulatedLanes = false;
                    trafficSystemManager.drawSettings.drawOnlyUsedLanes = false;
                    trafficSystemManager.drawSettings.drawOnlyLanesWithLoad = false;
                    break;
                case "usedOnly":
                    trafficSystemManager.drawSettings.drawOnlySimulatedLanes = true;
                    trafficSystemManager.drawSettings.drawOnlyUsedLanes = true;
                    trafficSystemManager.drawSettings.drawOnlyLanesWithLoad = true;
                    break;
                default:
                    Debug.Log("Uknkown options");
                    break;
            }
            trafficSystemManager.drawDebugGizmos = toggle;
        }, "tsd <toggle> <options> <drawIndependentLanes>", interpreter.ListCompletion(() => new string[] { "true", "false" }), interpreter.ListCompletion(() => new string[] { "all", "usedOnly" }), interpreter.ListCompletion(() => new string[] { "true", "false" }));


        // The inspector shows the trips debugger while the toggle is on and nothing when it is
        // off.
        interpreter.AddCommand<bool>("trips_debugger", toggle => { DependencyResolver.Get<InGameInspector>(true).inspectorTarget = toggle ? FlightDispatcherUtils.tripsDebugger : null; }, "trips_debugger <toggle>", interpreter.ListCompletion(() => new string[] { "true", "false" }));

        interpreter.AddCommand("tsstat", () =>
        {
            TrafficSystemManagerSystem trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true);

            Debug.Log($"Simulated lanes count: {trafficSystemManager.trafficSystem.simulatedLanesCount}");
            Debug.Log($"Independent lanes count: {trafficSystemManager.trafficSystem.independentLanes.Count}");
            Debug.Log($"Simulated junctions count: {trafficSystemManager.trafficSystem.simulatedJunctionsCount}");
            Debug.Log($"Traffic agents count: {trafficSystemManager.trafficSystem.trafficAgents.Count}");
        }, "tsstat");

        interpreter.AddCommand("clear_notification", () =>
        {
            NotificationManager.ClearNotifications();
        }, "clear_notification");

        // true enforces world bounds on both terrain and camera; false makes both ignore them.
        interpreter.AddCommand<bool>("toggle_world_bounds", toggle =>
        {
            DependencyResolver.Get<TerrainManager>(true).ignoreWorldBounds = !toggle;
            DependencyResolver.Get<SHCamera>(true).ignoreWorldBounds = !toggle;
        }, "toggle_world_bounds <toggle>", interpreter.ListCompletion(() => new string[] { "true", "false" }));

        // Buys a land piece by settings id through the command manager; completion lists every
        // land piece id.
        interpreter.AddCommand<string>("purchase_land", landId =>
        {
            var command = new TerrainManager.PurchaseLandCommand(landId, true);
            DependencyResolver.Get<CommandManager>(true).CheckAndExecute(command);
        }, "purchase_land <landId>", interpreter.ListCompletion(() => DependencyResolver.Get<TerrainManager>(true).landPieces.Select(lp => lp.settingsId).ToList()));

        // The command runs only if CheckCommand passes, and the blocker is not reported.
        // Completions list root objects carrying a VehicleAgentProxy and contracts not yet signed.
        interpreter.AddCommand<int, string, string>("assign_flight", (rampNumber, airlinerObjectName, flightName) =>
        {
            AirlinerAssignCommand airfieldServeCommand = new AirlinerAssignCommand(rampNumber, airlinerObjectName, flightName);
            if (DependencyResolver.Get<CommandManager>(true).CheckCommand(airfieldServeCommand, out var commandBlocker))
            {
                DependencyResolver.Get<CommandManager>(true).ExecuteCommand(airfieldServeCommand);
            }
        }, "serve <RampNumber> <AirlinerObjectName> <flightName>", null, interpreter.ListCompletion(() =>
        {
            var objects = new List<GameObject>();
            SceneManager.GetActiveScene().GetRootGameObjects(objects);

            return objects.Where(o => o.GetComponent<VehicleAgentProxy>() != null).Select(o => o.name).ToList();
        }), interpreter.ListCompletion(() => DependencyResolver.Get<ContractsManager>(true).contracts.Where(con => con.state != Contract.State.signed).Select(con => con.contractId).ToList()));

        // Spawns with an empty third argument, after the same check as assign_flight.
        interpreter.AddCommand<int, string>("spawn_airliner_on_ramp", (rampNumber, airlinerTypeId) =>
        {
            AirlinerSpawnCommand airlinerSpawnCommand = new AirlinerSpawnCommand(rampNumber, airlinerTypeId, string.Empty);
            if (DependencyResolver.Get<CommandManager>(true).CheckCommand(airlinerSpawnCommand, out var commandBlocker))
            {
                DependencyResolver.Get<CommandManager>(true).ExecuteCommand(airlinerSpawnCommand);
            }
        }, "spawn_airliner_on_ramp <RampNumber> <AirlinerTypeId>", null, new CompletionHandler(AirlinerTypesCompletionHandler));

        // Each call flips the agent's stopped flag.
        interpreter.AddCommand<string>("ass", (agentName) =>
        {
            var parkingStaffObject = GameObject.Find(agentName);
            if (parkingStaffObject == null)
            {
                Debug.LogError("Agent with name '" + agentName + "' not found");
                return;
            }
            var trafficAgentProxy = parkingStaffObject.GetComponent<VehicleAgentProxy>();
            trafficAgentProxy.trafficAgent.stopped = !trafficAgentProxy.trafficAgent.stopped;
        }, "ass <agentName>", TrafficAgentCompletionHandler);

        // Strategy types are found by class name among subclasses of
        // AirfieldStrategyStaff.Strategy, and the first match runs inside a console app.
        interpreter.AddCommand<string, string>("start_strategy", (agentObjectName, strategyName) =>
        {
            var parkingStaffObject = GameObject.Find(agentObjectName);
            if (parkingStaffObject == null)
            {
                Debug.LogError("Agent with name '" + agentObjectName + "' not found");
                return;
            }
            var strategyStaff = parkingStaffObject.GetComponent<AirfieldStrategyStaff>();
            if (strategyStaff == null)
            {
                Debug.LogError("Agent isn't AirfieldStrategyStaff");
                return;
            }

            var strategyType = GetAirfieldStaffStrategyByName(strategyName);
            if (strategyType.Count == 0)
            {
                Debug.LogError("Strategy with name '" + strategyName + "' not found");
                return;
            }

            m_console.LaunchConsoleApp(new StrategyTestApp(m_console, parkingStaffObject, strategyType[0]));
        }, "start_strategy <agentObjectName> <strategyName>", TrafficAgentCompletionHandler, AirfieldStaffStrategiesCompletionHandler);

        // Creates the strategy with the staff and a null second argument, and assigns it to the
        // staff. It then invokes, with no arguments, the first method whose test attribute carries
        // the given name.
        interpreter.AddCommand<string, string, string>("start_strategy", (agentObjectName, strategyName, testName) =>
        {
            var parkingStaffObject = GameObject.Find(agentObjectName);
            if (parkingStaffObject == null)
            {
                Debug.LogError("Agent with name '" + agentObjectName + "' not found");
                return;
            }
            var strategyStaff = parkingStaffObject.GetComponent<AirfieldStrategyStaff>();
            if (strategyStaff == null)
            {
                Debug.LogError("Agent isn't AirfieldStrategyStaff");
                return;
            }

            var strategyType = GetAirfieldStaffStrategyByName(strategyName);
            if (strategyType.Count == 0)
            {
                Debug.LogError("Strategy with name '" + strategyName + "' not found");
                return;
            }

            MethodInfo[] m = strategyType[0].GetMethodsThatHasAttribute<AirfieldStrategyStaff.StrategyTestCaseAttribute>((x) => x.testCaseName == testName);

            if (m == null || m.Length == 0)
            {
                Debug.LogError("Strategy test with name '" + testName + "' not found");
                return;
            }

            var strategyInstance = (AirfieldStrategyStaff.Strategy)Activator.CreateInstance(strategyType[0], new object[] { strategyStaff, null });
            strategyStaff.strategy = strategyInstance;
            m[0].Invoke(strategyInstance, null);
        }, "start_strategy <agentObjectName> <strategyName> <test>", TrafficAgentCompletionHandler, AirfieldStaffStrategiesCompletionHandler, AirfieldStaffStrategyTestCompletionHandler);

        // The rebuild flag is set before RegenerateRoute is called.
        interpreter.AddCommand("trb", () =>
        {
            var trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true);
            trafficSystemManager.needToRebuildRoute = true;
            trafficSystemManager.RegenerateRoute();
        }, "rebuilding traffic route navigation");

        // Does nothing when no object has that name; a found object without the inspection tool
        // logs an error.
        interpreter.AddCommand<string>("rit", (routeName) =>
        {
            GameObject routeObject = GameObject.Find(routeName);
            if (routeObject != null)
            {
                Route route = routeObject.GetComponent<Route>();
                if (!(Tool.ToolByName("RouteInspectionTool") is RouteInspectionTool tool))
                {
                    Debug.LogError("RouteInspectionTool not found");
                    return;
                }

                tool.SetRoute(route);

                var im = DependencyResolver.Get<InputManager>(true);
                im.SetActiveTool(tool);
            }

        }, "rit <routeObjectName>", GameObjectWithComponentCompletionHandler<Route>);

        // Tries to route between lanes of different connection points and logs each connection
        // found or missing. A lane's direction flag is the point's outbound flag when the lane's
        // angle matches the road's, and its inverse otherwise. With the argument false, only lanes
        // whose flag is false serve as starts; with it true, lanes whose flag is true pair only
        // with points on the same object.
        interpreter.AddCommand<bool>("check_ts_integrity", (checkEntryToExitConnection) =>
        {
            TrafficSystemManagerSystem trafficSysemManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true);

            Seeker seeker = Seeker.Create();
            var connectionPoints = trafficSysemManager.trafficSystem.connectionPoints;
            for (int i = 0; i < connectionPoints.Count; ++i)
            {
                ConnectionPoint cpToCompare = connectionPoints[i];
                bool isOutBoundI = cpToCompare.IsRoadOutbound;
                var net1 = cpToCompare.userData as RoadNetworkAgent;
                var lanesI = cpToCompare.connectedRoad.lanes;
                for (int l = 0; l < lanesI.Count; ++l)
                {
                    Lane laneToCompare = lanesI[l];
                    // Example: on an outbound point, a lane angled like its road gets true, and a
                    // lane with another angle gets false.
                    bool dirI = laneToCompare.directionAngle == cpToCompare.connectedRoad.directionAngle ? isOutBoundI : !isOutBoundI;
                    if (!checkEntryToExitConnection && dirI)
                        continue;
                    for (int j = 0; j < connectionPoints.Count; ++j)
                    {
                        if (i == j)
                            continue;
                        ConnectionPoint cpIntoCompare = connectionPoints[j];
                        var net2 = cpIntoCompare.userData as RoadNetworkAgent;
                        // When both points carry road network agents, pairs in different road
                        // groups are skipped; a point without an agent is compared with every
                        // other point.
                        if (net1 != null && net2 != null && !RoadNetwork.CheckIfObjectsInTheSameGroup(net1, net2))
                            continue;

                        if (checkEntryToExitConnection && dirI)
                        {
                            if (net1.gameObjectInfo != net2.gameObjectInfo)
                                continue;
                        }

                        bool isOutBoundJ = cpIntoCompare.IsRoadOutbound;
                        var lanesJ = cpIntoCompare.connectedRoad.lanes;
                        for (int k = 0; k < lanesJ.Count; ++k)
                        {
                            Lane laneIntoCompare = lanesJ[k];
                            bool dirJ = laneIntoCompare.directionAngle == cpIntoCompare.connectedRoad.directionAngle ? isOutBoundJ : !isOutBoundJ;
                            if (dirI == dirJ)
                                continue;
                            var path = TrafficSystem.TrafficRoute.TrafficPathInfo.Create((DrateLix.Structures.SerializableVector3)laneToCompare.startPoint, (DrateLix.Structures.SerializableVector3)laneIntoCompare.endPoint, false, PathNode.Mask.RoadStaff, laneToCompare, laneIntoCompare);
                            // A null trip counts as no connection and is logged as a warning.
                            var finderResult = trafficSysemManager.BuildTrip(seeker, path);
                            if (finderResult.trip == null)
                            {
                                Debug.LogWarning($"No connection between: {net1?.gameObjectInfo.name}:{cpToCompare.name}({laneToCompare.GetLaneId()}) and {net2?.gameObjectInfo.name}{cpIntoCompare.name}({laneIntoCompare.GetLaneId()})");
                            }
                            else
                            {
                                Debug.Log("Connection between: " + net1?.gameObjectInfo.name + "(" + cpToCompare.name + ") and " + net2?.gameObjectInfo.name + "(" + cpIntoCompare.name + ") found");
                            }
                        }
                    }
                }
            }
        }, "check_ts_integrity <checkEntryToExitConnection>", interpreter.ListCompletion(() => new string[] { "true", "false" }));

        interpreter.AddGroup("Entities Toolbox");

        // dump prints an entity as TypeName:json, and the other form reads the same shape,
        // allowing single quotes in place of double quotes. Example: Ns.Road:{'w':3} gives type
        // Ns.Road and the JSON {"w":3}.
        interpreter.AddCommand<string, string, string>("etb", (command, managerName, param) =>
        {
            string json;
            if (command == "dump")
            {
                //param = entityId
                TrafficRoadObject roadObject = DependencyResolver.Get<NewRoadBuilderManager>(true).Get(ulong.Parse(param));
                json = JsonUtility.ToJson(roadObject.entity);
                Debug.Log(roadObject.entity.GetType()?.ToString() + ":" + json);
            }
            else
            {
                //param = jsonEntity
                json = param;
                var objectTypeEndIdx = json.IndexOf(':');
                // Type.GetType must resolve the name before the first colon, such as the full name
                // that dump prints.
                var objectType = Type.GetType(json.Substring(0, objectTypeEndIdx)); //objectType
                json = json.Substring(objectTypeEndIdx + 1);

                json = json.Replace('\'', '"');

                var entity = (TrafficRoadObject.TrafficRoadObjectEntity)JsonUtility.FromJson(json, objectType);
                DependencyResolver.Get<NewRoadBuilderManager>(true).Build(entity);
            }
        }, "etb <dump|create> <managerName> <entityId|json>");

        // show_eid and hide_eid switch the hover debug tooltip on and off.
        interpreter.AddCommand("show_eid", () =>
        {
            var ui = DependencyResolver.Get<UIController>(true);
            ui.enabledDebugToolTip = true;
        }, "show eid when hover the objects");

        interpreter.AddCommand("hide_eid", () =>
        {
            var ui = DependencyResolver.Get<UIController>(true);
            ui.enabledDebugToolTip = false;
        }, "hide eid when hover the objects");

        interpreter.AddCommand<ulong, string>("uv", ((vehicleId, newVehicleSettingsId) =>
        {
            UpgradeVehicleCommand upgradeVehicleCommand = new UpgradeVehicleCommand(vehicleId, newVehicleSettingsId);
            commandManager.CheckAndExecute(upgradeVehicleCommand);
        }), "upgrade the specific vehicle");

        interpreter.AddCommand<ulong, string>("ua", ((aiplaneId, newAirplaneModel) =>
        {
            UpgradeAirlinerCommand upgradeAirlinerCommand = new UpgradeAirlinerCommand(aiplaneId, newAirplaneModel);
            commandManager.CheckAndExecute(upgradeAirlinerCommand);
        }), "upgrade the specific airplane");

        interpreter.AddGroup("Temp");

        // The time is parsed as a TimeSpan and added to the current game date, so 13:30 gives that
        // date plus 48600 seconds. The command is executed without a prior check.
        interpreter.AddCommand<ulong, string>("start_rotors", ((airplaneId, time) =>
        {
            TimeSpan timeSpan = TimeSpan.Parse(time);
            DateTime timeStamp = TimeManager.Now.Date.AddSeconds(timeSpan.TotalSeconds);
            commandManager.ExecuteCommand(new StartRotorsCommand(airplaneId, timeStamp));
        }), "start rotors for specific airplane");

        // Executed directly, without a prior check.
        interpreter.AddCommand<ulong, bool, int>("open_depot_gate", ((depotId, open, gateIndex) =>
        {
            commandManager.ExecuteCommand(new OpenDepotGateCommand(depotId, open, gateIndex));
        }), "start rotors for specific airplane");

        interpreter.AddCommand<string, string, string>("show_notification", (notificationLevel, notificationType, text) =>
        {
            // Names are parsed ignoring case; an unknown level falls back to Fail and an unknown
            // type to Flight.
            var correctNotificationLevel = Enum.TryParse(notificationLevel, true, out NotificationData.Level parsedLevel);
            if (!correctNotificationLevel)
            {
                parsedLevel = NotificationData.Level.Fail;
            }

            var correctNotificationType = Enum.TryParse(notificationType, true, out NotificationData.Type parsedType);
            if (!correctNotificationType)
            {
                parsedType = NotificationData.Type.Flight;
            }

            NotificationManager.Show(parsedLevel, parsedType, $"Dummy Notification", text, 0);
        }, "show_notification NotificationLevel NotificationType text", interpreter.ListCompletion(() => Enum.GetNames(typeof(NotificationData.Level))), interpreter.ListCompletion(() => Enum.GetNames(typeof(NotificationData.Type))));

        // Downloads a crash report by guid and fetches its attached save and scenario into the
        // saves and scenarios folders, named after the guid. It writes the crashed command beside
        // them and replays with PlaybackCrash. The keys read here match the ones
        // CrashReport.ToFormData sends.
        interpreter.AddCommand<string>("load_crash", (crashGuid) =>
        {
            WebClient client = new WebClient();
            try
            {
                // Lowercased so the request path and the file names all use the same spelling of
                // the guid.
                crashGuid = crashGuid.ToLowerInvariant();
                var folderUrl = crashServerAddress;
                Stream stream = client.OpenRead(folderUrl + "/crashes/" + crashGuid);
                var reader = new StreamReader(stream);
                var result = reader.ReadToEnd();

                stream.Close();
                reader.Close();

                var report = MiniJSON.Json.Deserialize(result) as Dictionary<string, object>;

                var scenarioFile = (report["ScenarioFile"] as List<object>)?.FirstOrDefault() as Dictionary<string, object>;
                var saveFile = (report["SaveFile"] as List<object>)?.FirstOrDefault() as Dictionary<string, object>;

                string saveName = crashGuid + "." + SaveDataSystem.Extension;
                string saveFilePath = string.Empty;
                string scenarioName = crashGuid + ".json";
                string scenarioFilePath = string.Empty;
                // Reports from game versions above a fixed version are fetched compressed and
                // decompressed on arrival, matching the compression in CrashReport.ToFormData.
                // Reports from earlier versions are downloaded as they are.
                bool remoteCrashSupport = new Version(report["GameVersion"] as string) > new Version(0, 5, 1, 55);

                if (saveFile != null)
                {
                    Debug.Log("Downloading Save File attached to crash report.");
                    saveFilePath = $"{SaveDataSystem.GetSavesFolderPath()}{Path.DirectorySeparatorChar}{saveName}";
                    if (remoteCrashSupport == false)
                    {
                        client.DownloadFile($"{folderUrl}{saveFile["url"]}", saveFilePath);
                    }
                    else
                    {
                        CompressionUtils.DownloadAndDecompressFile(client, $"{folderUrl}{saveFile["url"]}", saveFilePath);
                    }
                    Debug.Log("Save File Downloaded with name " + saveName);
                }

                if (scenarioFile != null)
                {
                    Debug.Log("Downloading Scenario File attached to crash report.");
                    scenarioFilePath = $"{SaveDataSystem.GetScenariosFolderPath()}{Path.DirectorySeparatorChar}{scenarioName}";
                    if (remoteCrashSupport == false)
                    {
                        client.DownloadFile($"{folderUrl}{scenarioFile["url"]}", scenarioFilePath);
                    }
                    else
                    {
                        CompressionUtils.DownloadAndDecompressFile(client, $"{folderUrl}{scenarioFile["url"]}", scenarioFilePath);
                    }
                    Debug.Log("Scenario File Downloaded with name " + scenarioName);
                }

                string crashedCommand = report["CrashedCommand"] as string;
                if (!string.IsNullOrEmpty(crashedCommand))
                {
                    Debug.Log("Crashed Command data presented in report");
                    string commandFileFolderPath = $"{SaveDataSystem.GetScenariosFolderPath()}{Path.DirectorySeparatorChar}{crashGuid}.command";
                    System.IO.File.WriteAllText(commandFileFolderPath, crashedCommand);
                    Debug.Log("Crashed Command Data Written to: " + scenarioName);
                }

                // Only the names of files actually downloaded are passed; the others are null.
                PlaybackCrash(saveFile != null ? saveName : null, scenarioFile != null ? scenarioName : null, crashedCommand);
            }
            catch (WebException e)
            {
                // Only web errors are handled: NotFound means the guid is unknown, and any other
                // web error is reported as a connection problem. Other exceptions propagate.
                HttpWebResponse httpResponse = e.Response as HttpWebResponse;
                if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    Debug.Log("Crash for that guid didn't found.");
                }
                else
                {
                    Debug.Log("Check your internet connection.");
                }
            }
        }, "load_crash <guid>");

        interpreter.AddCommand<string>("test_error_log", text =>
        {
            Debug.LogError(text);
        }, "test error log");

        StringBuilder helpBuilder = new StringBuilder();
        helpBuilder.AppendLine($"show all requests");
        m_requestHolders.Select(x => helpBuilder.AppendFormat($"{x.Key}: {x.Value.Item2}"));

        // Looks up a holder by key in m_requestHolders and logs its ToString; an unknown key logs
        // an error.
        interpreter.AddCommand<string>("show_requests", x =>
        {
            if (m_requestHolders.TryGetValue(x, out var requests))
            {
                Debug.Log(requests.Item1.ToString());
            }
            else
            {
                Debug.LogError("failed to find requests holder for " + x);
            }
        }, helpBuilder.ToString(), interpreter.ListCompletion(() => m_requestHolders.Keys.ToList()));

        interpreter.AddCommand<string>("execute_command", commandFile =>
        {
            ExecuteCommandFromFile(commandFile);
        }, "execute_command <command_file_name>");
    }

    /// <summary>
    /// Completes over dictionary keys that start with str. No match gives an empty string, and one
    /// match gives that key. Several matches are shown as options and reduced with
    /// ConsoleInterpreter.BestCommonPrefix. Callers test for the empty result to try another
    /// source.
    /// </summary>
    private string BestCommonForDictionaryKeys<TValue>(string str, Dictionary<string, TValue> dictionary)
    {
        var matches = dictionary.Keys.Where(s => s.StartsWith(str)).ToArray();

        switch (matches.Length)
        {
            case 0:
                return "";

            case 1:
                return matches[0];

            default:
                m_console.ShowOptions(matches);
                return ConsoleInterpreter.BestCommonPrefix(str, matches, a => a);
        }
    }

    /// <summary>
    /// Staff settings are tried first, and only an empty result falls back to airplane settings. A
    /// prefix that matches no vehicle but does match an airliner model completes to the airliner.
    /// </summary>
    private string VehicleTypesCompletionHandler(string[] args, int argIndex)
    {
        var airfieldConfigs = DependencyResolver.Get<AirfieldStaffManager>(true).staffSettings;
        string arg = args[argIndex];

        string result = BestCommonForDictionaryKeys(arg, airfieldConfigs);

        if (string.IsNullOrEmpty(result))
        {
            var trafficSystemConfigs = DependencyResolver.Get<AirplanesManager>(true).airplanesSettings;

            return BestCommonForDictionaryKeys(arg, trafficSystemConfigs);
        }

        return result;
    }

    private string AirlinerTypesCompletionHandler(string[] args, int argIndex)
    {
        var trafficSystemConfigs = DependencyResolver.Get<AirplanesManager>(true).airplanesSettings;
        string arg = args[argIndex];

        return BestCommonForDictionaryKeys(arg, trafficSystemConfigs);
    }

    /// <summary>
    /// Completes the argument against the names of enum T.
    /// </summary>
    private string AutocompleteEnum<T>(string[] args, int argIndex)
    {
        string arg = args[argIndex];

        var values = Enum.GetNames(typeof(T));

        return ConsoleInterpreter.BestCommonPrefix(arg, values, value => value);
    }

    /// <summary>
    /// Searches the direct children of two fixed scene paths for traffic agents whose name starts
    /// with the argument, so both objects must exist. Several matches are reduced to a prefix but,
    /// unlike the dictionary helper, are not shown as options.
    /// </summary>
    private string TrafficAgentCompletionHandler(string[] args, int argIndex)
    {
        var parkingStaff = GameObject.Find("Airfield/Staff");
        var matches = new List<TrafficAgent>();

        string arg = args[argIndex];

        foreach (var tr in parkingStaff.transform)
        {
            var trafficAgent = (tr as Transform)?.GetComponent<VehicleAgentProxy>()?.trafficAgent;
            if (trafficAgent != null && trafficAgent.agentName.StartsWith(arg))
            {
                matches.Add(trafficAgent);
            }
        }

        var supplyStaff = GameObject.Find("ExternalTraffic/SupplyStaff");

        foreach (var tr in supplyStaff.transform)
        {
            var trafficAgent = (tr as Transform)?.GetComponent<VehicleAgentProxy>()?.trafficAgent;
            if (trafficAgent != null && trafficAgent.agentName.StartsWith(arg))
            {
                matches.Add(trafficAgent);
            }
        }


        switch (matches.Count)
        {
            case 0:
                return "";

            case 1:
                return matches[0].agentName;

            default:
                return ConsoleInterpreter.BestCommonPrefix(arg, matches, a => a.agentName);
        }
    }

    /// <summary>
    /// Reflects over loaded types for subclasses of AirfieldStrategyStaff.Strategy, excluding the
    /// base class, and completes on their class names.
    /// </summary>
    private string AirfieldStaffStrategiesCompletionHandler(string[] args, int argIndex)
    {
        var strategyBaseClassType = typeof(AirfieldStrategyStaff.Strategy);

        List<Type> types = TypesUtils.GetFilteredTypes((type) =>
        {
            if (strategyBaseClassType.IsAssignableFrom(type) == true && strategyBaseClassType != type)
            {
                return true;
            }

            return false;
        });


        return ConsoleInterpreter.BestCommonPrefix(args[argIndex], types, (s) => s.Name);
    }

    /// <summary>
    /// Reads the strategy name from the argument before the one being completed, so it fits only an
    /// argument that follows a strategy name. An unknown strategy, or one without test methods,
    /// returns the typed text unchanged.
    /// </summary>
    private string AirfieldStaffStrategyTestCompletionHandler(string[] args, int argIndex)
    {
        string strategyName = args[argIndex - 1];
        Type strategyType = GetAirfieldStaffStrategyByName(strategyName)?.FirstOrDefault();

        string testName = args[argIndex];

        if (strategyType == null)
        {
            return testName;
        }

        var methodAndAttributes = strategyType.GetMethodsWithCustomAttribute<AirfieldStrategyStaff.StrategyTestCaseAttribute>((x) => true);
        if (methodAndAttributes == null || methodAndAttributes.Length == 0)
        {
            return testName;
        }

        return ConsoleInterpreter.BestCommonPrefix(testName, methodAndAttributes, (s) => s.attribute.testCaseName);
    }

    /// <summary>
    /// Uses the completion handler's filter plus an exact class-name match. The list may be empty,
    /// or hold several same-named types from different namespaces, in which case callers take the
    /// first.
    /// </summary>
    private List<Type> GetAirfieldStaffStrategyByName(string strategyName)
    {
        var strategyBaseClassType = typeof(AirfieldStrategyStaff.Strategy);

        List<Type> types = TypesUtils.GetFilteredTypes((type) =>
        {
            if (strategyBaseClassType.IsAssignableFrom(type) == true && strategyBaseClassType != type && type.Name == strategyName)
            {
                return true;
            }

            return false;
        });

        return types;
    }

    /// <summary>
    /// Completes the names of scene objects carrying component T by prefix, handling zero, one and
    /// several matches as BestCommonForDictionaryKeys does.
    /// </summary>
    private string GameObjectWithComponentCompletionHandler<T>(string[] args, int argIndex) where T : MonoBehaviour
    {
        T[] objects = GameObject.FindObjectsOfType<T>();
        string arg = args[argIndex];

        var matches = objects.Where(s => s.name.StartsWith(arg)).Select(s => s.name).ToArray();

        switch (matches.Length)
        {
            case 0:
                return "";

            case 1:
                return matches[0];

            default:
                m_console.ShowOptions(matches);
                return ConsoleInterpreter.BestCommonPrefix(arg, matches, o => o);
        }
    }

    /// <summary>
    /// Writes this session's console input twice. It goes to a new file named by the Unix-seconds
    /// timestamp and is appended to the shared history that InitConsole loads. The folder is
    /// created first if it is missing.
    /// </summary>
    private void SaveConsoleLogs()
    {
        var logsFolder = SaveDataSystem.GetLogsFolderPath();
        var consoleFile = new FileInfo(logsFolder + GetTimeStamp().ToString() + "_console.log");
        var historyFile = new FileInfo(logsFolder + "history_console.log");

        if (!consoleFile.Directory.Exists)
        {
            consoleFile.Directory.Create();
        }

        using (StreamWriter writer = new StreamWriter(consoleFile.FullName))
        {
            writer.Write(m_consoleInputBuilder.ToString());
        }

        using (StreamWriter writer = new StreamWriter(historyFile.FullName, true))
        {
            writer.Write(m_consoleInputBuilder.ToString());
        }
    }

    /// <summary>
    /// Scans every root object's PassengerEmitter children and acts on the first emitter with the
    /// given id; an unknown id does nothing. The spawn-point helpers below use the same scan.
    /// </summary>
    private void Spawn(int id, string type, int amount)
    {
        Scene scene = SceneManager.GetActiveScene();
        var rootObjects = scene.GetRootGameObjects();
        foreach (var rootObject in rootObjects)
        {
            var emitters = rootObject.GetComponentsInChildren<PassengerEmitter>();
            foreach (var em in emitters)
            {
                if (id == em.GetUniqueId())
                {
                    em.Create(type, amount);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Prints each strategy name with its index, the number that sss expects.
    /// </summary>
    private void ShowSpawnPointStrategies(int id)
    {
        Scene scene = SceneManager.GetActiveScene();
        var rootObjects = scene.GetRootGameObjects();
        foreach (var rootObject in rootObjects)
        {
            var emitters = rootObject.GetComponentsInChildren<PassengerEmitter>();
            foreach (var em in emitters)
            {
                if (id == em.GetUniqueId())
                {
                    int counter = 0;
                    foreach (var i in em.strategyNames)
                    {
                        Debug.Log(counter + ": " + i);
                        ++counter;
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Sets the emitter's strategy index, as listed by spawnstrat.
    /// </summary>
    private void SetSpawnPointStrategy(int id, int stratNum)
    {
        Scene scene = SceneManager.GetActiveScene();
        var rootObjects = scene.GetRootGameObjects();
        foreach (var rootObject in rootObjects)
        {
            var emitters = rootObject.GetComponentsInChildren<PassengerEmitter>();
            foreach (var em in emitters)
            {
                if (id == em.GetUniqueId())
                {
                    em.currentStrategyId = stratNum;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Prints each passenger type of the matching emitter on its own line.
    /// </summary>
    private void ShowSpawnPointTypes(int id)
    {
        Scene scene = SceneManager.GetActiveScene();
        var rootObjects = scene.GetRootGameObjects();
        foreach (var rootObject in rootObjects)
        {
            var emitters = rootObject.GetComponentsInChildren<PassengerEmitter>();
            foreach (var em in emitters)
            {
                if (id == em.GetUniqueId())
                {
                    foreach (var i in em.PaxTypes)
                    {
                        Debug.Log(" " + i);
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Prints the id of every emitter under every root object.
    /// </summary>
    private void ShowSpawnPoints()
    {
        Scene scene = SceneManager.GetActiveScene();
        var rootObjects = scene.GetRootGameObjects();
        foreach (var rootObject in rootObjects)
        {
            var emitters = rootObject.GetComponentsInChildren<PassengerEmitter>();
            foreach (var em in emitters)
            {
                Debug.Log(" " + em.GetUniqueId());
            }
        }
    }

    /// <summary>
    /// Returns whole seconds since the Unix epoch in UTC; the cast drops the fraction, so 90.7
    /// seconds after the epoch gives 90.
    /// </summary>
    public static ulong GetTimeStamp()
    {
        return (UInt64)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds;
    }

    /// <summary>
    /// The crash-report server's address, set by Loader from the -crashServerUrl flag; when empty, the game's own
    /// server is used.
    /// </summary>
    public static string CrashServerUrl = string.Empty;

    /// <summary>
    /// A configured URL wins; null and empty both fall back to the built-in address.
    /// </summary>
    private static string crashServerAddress => string.IsNullOrEmpty(CrashServerUrl) ? "http://api.crashdesk.example:1337" : CrashServerUrl;

    /// <summary>
    /// Holds the parts of one crash report and turns them into the multipart form that
    /// SendCrashReport posts.
    /// </summary>
    private class CrashReport
    {
        private Guid m_guid;
        private string m_crashHeader;
        private string m_crashDescription;
        private string m_saveFilePath;
        private (string, byte[], string) m_scenarioData;
        private string m_crashedCommand;

        /// <summary>
        /// A null header, description or command becomes an empty string; a null save path means no
        /// save file is attached.
        /// </summary>
        public CrashReport(Guid guid, string crashHeader, string crashDescription, string saveFile, (string filename, byte[] filedata, string mimeType) scenarioData, string crashedCommand)
        {
            m_guid = guid;
            m_crashHeader = crashHeader ?? string.Empty;
            m_crashDescription = crashDescription ?? string.Empty;
            m_saveFilePath = saveFile;
            m_scenarioData = scenarioData;
            m_crashedCommand = crashedCommand ?? string.Empty;
        }

        /// <summary>
        /// The data section is JSON built by hand: strings are escaped and quoted with
        /// JsonConvert.ToString, while the guid, version and time are placed inside literal quotes.
        /// The save file is read from disk and compressed, and the scenario bytes are compressed
        /// when present.
        /// </summary>
        public List<UnityEngine.Networking.IMultipartFormSection> ToFormData()
        {
            var data = new List<UnityEngine.Networking.IMultipartFormSection>();
            var escapedMessage = Newtonsoft.Json.JsonConvert.ToString(m_crashHeader);
            var escapedDescription = Newtonsoft.Json.JsonConvert.ToString(m_crashDescription);
            // Game time at the moment the form is built is sent as CrashedCommandTime.
            DateTime time = DependencyResolver.Get<TimeManager>(true).now;
            var dataString = $"{{\"guid\":\"{m_guid}\", \"CrashedCommand\":{Newtonsoft.Json.JsonConvert.ToString(m_crashedCommand)}, \"Message\":{escapedMessage}, \"Description\":{escapedDescription}, \"GameVersion\":\"{Application.version}\", \"CrashedCommandTime\":\"{time}\"}}";
            data.Add(new UnityEngine.Networking.MultipartFormDataSection("data", dataString));

            if (m_saveFilePath != null)
            {
                var saveFileData = CompressionUtils.Compress(File.ReadAllBytes(m_saveFilePath));
                data.Add(new UnityEngine.Networking.MultipartFormFileSection("files.SaveFile", saveFileData, Path.GetFileName(m_saveFilePath), "application/x-binary"));
            }

            if (m_scenarioData.Item2 != null)
            {
                data.Add(new UnityEngine.Networking.MultipartFormFileSection("files.ScenarioFile", CompressionUtils.Compress(m_scenarioData.Item2), m_scenarioData.Item1, m_scenarioData.Item3));
            }

            return data;
        }

        public override string ToString()
        {
            return $"guid: {m_guid}, message:\"{m_crashHeader}\", saveFile: {m_saveFilePath}, hasScenario: {m_scenarioData.Item2 != null}";
        }
    }

    /// <summary>
    /// Coroutine. It gathers the current save file name and the command session, posts the form to
    /// the crash server's crashes endpoint, and logs the outcome once the request completes.
    /// </summary>
    public IEnumerator SendCrashReport(string crashHeader, string crashDescription, Guid guid)
    {
        var saveFile = m_currentSaveData?.initialFileName;
        // While a file is being loaded, its name takes precedence over the last current save.
        if (SaveDataSystem.isLoading && SaveDataSystem.loadingFileName != null)
        {
            saveFile = SaveDataSystem.loadingFileName;
        }
        var report = new CrashReport(guid, crashHeader, crashDescription, saveFile, m_commandProxy.DumpSession(), m_commandProxy.DumpCurrentCommand());
        Debug.Log($"Crash report: {report}");
        var www = UnityEngine.Networking.UnityWebRequest.Post(crashServerAddress + "/crashes", report.ToFormData());

        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
            Debug.Log("Crash report not sent: " + www.error);
        else
            Debug.Log("Crash report sent!");
    }

    /// <summary>
    /// Reads a JSON command from the scenarios folder path plus the name plus .command, using the
    /// command manager's serializer settings, and executes it. A missing file logs a message, and
    /// anything that does not deserialize to ICommand is ignored.
    /// </summary>
    public void ExecuteCommandFromFile(string commandFileName)
    {
        var scenariosFolder = SaveDataSystem.GetScenariosFolderPath();

        string commandFileFullPath = scenariosFolder + commandFileName + ".command";

        if (!File.Exists(commandFileFullPath))
        {
            Debug.Log("Command file not found.");
            return;
        }

        ICommand command = null;
        var commandManager = DependencyResolver.Get<CommandManager>(true);

        using (StreamReader file = new StreamReader(commandFileFullPath))
        using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(file))
        {
            Newtonsoft.Json.JsonSerializer serializer = Newtonsoft.Json.JsonSerializer.Create(commandManager.serializerSettings);
            command = serializer.Deserialize(reader) as ICommand;
        }

        if (command != null)
        {
            commandManager.ExecuteCommand(command);
        }
    }

    /// <summary>
    /// Replays a crash. When the scenario yields a setup, a new game starts from it with the
    /// scenario's random data and the scenario plays. Otherwise the save file, if given, is loaded,
    /// and the scenario, if given, plays afterwards.
    /// </summary>
    public void PlaybackCrash(string saveFileName, string scenarioFileName, string crashedCommand)
    {
        var commandManager = DependencyResolver.Get<CommandManager>(true);
        Scenario scenario = null;


        if (scenarioFileName != null)
        {
            scenario = commandManager.LoadScenario(Path.GetFileNameWithoutExtension(scenarioFileName));
        }

        if (scenario != null)
        {
            object rndData = scenario.GetRandomizerData();
            if (rndData != null)
            {
                // Set before NewGame so that the new game's random state comes from the scenario.
                DrateLix.Core.Random.predefinedRandom = rndData;
            }

            GameSetup setup = scenario.GetGameSetup() as GameSetup;
            if (setup == null)
            {
                // When the scenario carries no setup, a default one is built from the same random
                // data.
                setup = GameSetup.CreateDefault(rndData);
            }

            if (setup != null)
            {
                Debug.Log("Setup predefined random from scenario.");
                // Resolves to the private single-argument overload, so no loading screen is shown
                // and no GameReadyEvent is raised.
                NewGame(setup);
                commandManager.PlayScenario(scenario, SpeedType.Normal);
                return;
            }
        }

        if (saveFileName != null)
        {
            // The extension is stripped because LoadFile takes a save name.
            LoadFile(Path.GetFileNameWithoutExtension(saveFileName));
        }

        if (scenario != null)
        {
            commandManager.PlayScenario(scenario, SpeedType.Normal);
        }
    }
}
