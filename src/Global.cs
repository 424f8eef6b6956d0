/*
 * Process-wide static state for the game: feature and log flags, the set of enabled services,
 * resource paths and cursor indices, lazily loaded shared prefabs, loading-state flags with their
 * callbacks, and fixed grid sizes. Fields marked ConfigField get no value from this code beyond
 * their initializer. The combined-service set is derived from enabledServices by
 * UpdateEnabledServices, which has to run again whenever enabledServices changes for the two
 * IsImplemented overloads to agree. Prefabs are loaded through ResourceLoader on first access and
 * reused afterwards.
 */
using Config;
using DrateLix;
using DrateLix.Utilities;
using SuppliesManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireConfig("GLOBAL")]
public static class Global
{
    /// <summary>
    /// Each value is a distinct power of two, so several toggles can be combined into one mask and
    /// tested individually; a new toggle needs the next unused bit (16384) to stay separate.
    /// </summary>
    public enum FeatureToggle
    {
        NoScheduleCheck = 1,
        NoRWYRampCheck = 2,
        DontCancelLowRatingContracts = 4,
        NoAutoSaves = 8,
        AllServicesAvailable = 16,
        UseInTerminalService = 32,
        UseOutTerminalService = 64,
        BuildTerminal = 128,
        Checkin = 256,
        UsePassengersDelivery = 512,
        DontCatchExceptions = 1024,
        MultipleWindows = 2048,
        SearchGatePath = 4096,
        TrafficSystemDebugUpdate = 8192,
    }

    /// <summary>
    /// These are also bit values, so Commands and Tools can be enabled together as 3.
    /// </summary>
    public enum LogTag
    {
        Commands = 1,
        Tools = 2,
    }

    public static class AirportFeatures
    {
        public static string NightMode = nameof(NightMode);
    }

    [ConfigField] public static FlagWrapper<FeatureToggle> featureToggles;
    [ConfigField] public static FlagWrapper<LogTag> enabledLogs;

    [ConfigField] public static HashSet<ServiceType> enabledServices = new HashSet<ServiceType>();
    /// <summary>
    /// This is not a config field: it is rebuilt from enabledServices by UpdateEnabledServices and
    /// stays empty until that runs.
    /// </summary>
    public static HashSet<CombinedServiceType> enabledCombinedServices = new HashSet<CombinedServiceType>();

    /// <summary>
    /// Tests one bit of the configured mask; for example, a mask of 8192 | 8 makes this true.
    /// </summary>
    public static bool enableTrafficSystemDebugUpdate => featureToggles.HasFlag(FeatureToggle.TrafficSystemDebugUpdate);

    public static int RenderQueueApron = 2475;
    public static int TerminalInternalsLayer = 20;

    public static float maxCanvasRatio = 16f / 9f;

    private const string Prefabs = "Prefabs/";
    public static string PassengersPrefabPath = "Prefabs/Humans/Passengers/";
    public static string LuggagePrefabPath = "Prefabs/Luggage/";
    public static string CheckPointsPrefabPath = "Prefabs/CheckPoints/";
    public static string AirfieldBuildingsPrefabPath = "Prefabs/Airfield/Buildings/";
    public const string HumansPrefabPath = "Prefabs/Humans/";
    public const string TerminalStaffPrefabPath = "Prefabs/Humans/Staff/";
    public const string AirfieldStaffPrefabPath = "Prefabs/Airfield/Staff/";
    public const string AirlinersPrefabsPath = "Prefabs/Airliners/";
    public static string RoadPrefabPath = "Prefabs/Road/";
    /// <summary>
    /// Derived paths are concatenated once when the class initializes, so reassigning
    /// RoadPrefabPath later leaves these five names and AuxiliaryLinePrefab pointing at the old
    /// folder.
    /// </summary>
    public static string RoadTaxiWayBigPrefabName = RoadPrefabPath + "TaxiWay/TaxyWayBig";
    public static string RoadTaxiWaySmallPrefabName = RoadPrefabPath + "TaxiWay/TaxyWaySmall";
    public static string RoadRunWayPrefabName = RoadPrefabPath + "RunWay/RunWayRoad";
    public static string RoadStaffPrefabName = RoadPrefabPath + "Staff/StaffRoad";
    public static string RoadPedestrianPrefabName = RoadPrefabPath + "Pedestrian/PedestrianRoad";
    public static string BackgroundElementsPrefabPath = "Prefabs/Background/";
    public static string AirplaneIcons = "Textures/AirplaneIcons/";
    public static string SkyBoxTexturesPath = "Textures/Skybox/";
    public const string TopPanelButtonIconsPath = "Textures/TopPanelButtonIcons/";
    public const string UnitIconsPath = "Textures/UnitIcons/";
    public const string UnitSmallIconsPath = "Textures/NewUnitIcons/";
    public static string ObjectContentLayouts = "Prefabs/UI/ObjectContentLayouts/";
    public static string VehicleContentLayouts = "Prefabs/UI/VehicleContentLayouts/";


    public static int LinkAvailableCursorIndex = 1;
    public static int LinkDisconnectCursorIndex = 2;
    public static int LinkModeCursorIndex = 3;
    public static int BuldoserCursorIndex = 4;

    public static int TerminalPolygonToolCursorIndex = 5;
    public static int TerminalRectToolCursorIndex1 = 6;
    public static int TerminalRectToolCursorIndex2 = 7;
    public static int TerminalEditingToolCursorIndex = 8;
    public static int TerminalEditingToolAddCornerIndex = 9;
    public static int TerminalEditingToolRemoveCornerIndex = 10;

    public static string CurvedLinePrefabPath = "Prefabs/LinkedObjects/CurvedLine";
    public static string AuxiliaryLinePrefab = RoadPrefabPath + "AuxiliaryLineView";
    public static string CameraPrefabPath = "Prefabs/Camera/Camera";

    private static CurvedLineRenderer m_curvedLinePrefab;

    /// <summary>
    /// Loads the prefab on first access and caches it; if the load yields null, the field stays
    /// null and the load is tried again on the next access.
    /// </summary>
    public static CurvedLineRenderer curvedLinePrefab {
        get {
            if (m_curvedLinePrefab == null) {
                m_curvedLinePrefab = ResourceLoader.Load<CurvedLineRenderer>(CurvedLinePrefabPath);
            }
            return m_curvedLinePrefab;
        }
    }

    public static DateTime Epoch = new DateTime(1916, 1, 1, 8, 0, 0);

    public static bool useSnapping = false;
    public static float gridStep;
    public static RoadSnapTo RoadSnappingMask;

    private static CameraItem m_cameraPrefab = null;

    public static CameraItem cameraPrefab {
        get {
            if (m_cameraPrefab == null) {
                m_cameraPrefab = ResourceLoader.Load<CameraItem>(CameraPrefabPath);
            }
            return m_cameraPrefab;
        }
    }

    public static string ResourceTermlessStatus = "Termless";

    private static List<string> m_luggagePrefabList = null;

    /// <summary>
    /// Built once from the PrefabsList asset at Prefabs/Luggage/LuggageList, keeping only each
    /// item's name in asset order; later reads return that same list instance, so any change a
    /// caller makes to it is seen by all callers.
    /// </summary>
    public static List<string> luggagePrefabList {
        get {
            if (m_luggagePrefabList == null) {
                var luggageListObjects = ResourceLoader.Load<PrefabsList>(LuggagePrefabPath + "LuggageList");
                m_luggagePrefabList = new List<string>(luggageListObjects.items.Length);
                foreach (var prefab in luggageListObjects.items) {
                    m_luggagePrefabList.Add(prefab.name);
                }
            }
            return m_luggagePrefabList;
        }
    }

    public static bool isLoading = false;
    public static bool isClearing = false;
    public static Action GameControllerInitialized = null;
    public static Action LoadingFinished = null;
    public static Action PermanentLoadingFinished = null;
    public static bool tooltipBlocked = false;

    public static bool HUDVisibility = true;
    public static string OutboundPaxFlowGraph = "OutboundPaxFlowGraph";
    public static string InboundPaxFlowGraph = "InboundPaxFlowGraph";

    public const double Epsilon = 0.01;

    public static bool loadingFromAnotherVersion = false;
    public static Version saveVersion;
    public static Version createdInVersion;

    public static bool IsImplemented(ServiceType serviceType)
    {
        return enabledServices.Contains(serviceType);
    }

    public static bool IsImplemented(CombinedServiceType service)
    {
        return enabledCombinedServices.Contains(service);
    }

    /// <summary>
    /// Clears and refills the combined set by mapping each enabled service through
    /// ServicesManager.GetCombined. Services that map to the same combined type collapse into one
    /// entry, so a combined type is enabled as long as at least one of its services is.
    /// </summary>
    public static void UpdateEnabledServices()
    {
        enabledCombinedServices.Clear();

        foreach (var service in enabledServices)
        {
            var combinedService = ServicesManager.GetCombined(service);
            enabledCombinedServices.Add(combinedService);
        }
    }

    /// <summary>
    /// These are expression-bodied, so they return the same constants on every read and cannot be
    /// reassigned like the fields above.
    /// </summary>
    public static float terminalGridStep => 5f;
    public static int terminalFloorTileSize => 5;
    public static int apronTileSize => 5;
}
