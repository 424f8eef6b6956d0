// The scenes, as the player builds them: scenes are not data here, so each builder creates the scene's root
// GameObjects with the game's own MonoBehaviours. A serialized reference that a scene would hold is filled with a
// blank placeholder GameObject carrying the field's component type (prefab fields get one outside the scene);
// serializable plain fields, lists and arrays are never null, as Unity's deserializer leaves them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrateLix;
using UnityEngine;

public static partial class SceneBuilders
{
    private static T With<T>(this T value, Action<T> set)
    {
        set(value);
        return value;
    }

    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static GameObject s_prefabs;
    private static List<GameObject> s_scene;

    /// <summary>
    /// What the scenes hold where a blank placeholder is not what the code needs: a field left empty where the code
    /// has a path for it, or a particular value (keyed by declaring type and field).
    /// </summary>
    private static readonly Dictionary<string, Func<GameObject, object>> s_sceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // No zone shapes: the world is the rectangle of the world size.
        ["TerrainManager.m_shapeCreator"] = owner => null,
        ["TerrainManager.m_cutoutShapeCreator"] = owner => null,
        ["TerrainManager.m_terrain"] = owner => null,
        ["UIController.m_windowPrefabs"] = owner => Windows(),
        // A window's frame reports to its content when the content is a Window; other contents leave it empty.
        ["SimpleWindow.m_windowDelegate"] = owner => owner.GetComponent<Window>(),
        ["ExternalRoadsLoader.m_externalRoadsData"] = owner => ExternalRoads(),
        // A facility not joined to the supply network shows the icon prefab (not a scene object of the loader's).
        ["ExternalRoadsLoader.m_notConnectedToSupplyNetwork"] = owner => Resources.Load<TrackingIcon>(TrackingIconPath + "NotConnectedToSupplyNetwork"),
        // The boot scene preloads with every loading group, then opens the main menu.
        ["LoadingScreen.m_groups"] = owner => typeof(LoadingScreenGroup).Assembly.GetTypes().Where(t => typeof(LoadingScreenGroup).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (LoadingScreenGroup)AddWiredPlaceholder(Child(owner, t.Name), t, 1)).Select(PreloadTable).ToList(),
        ["LoadingScreen.nextSceneIndex"] = owner => 1,
        // The camera's zoom: zoom steps map linearly onto the distance range, and panning keeps its speed.
        ["NormalCameraMode.m_zoomCurve"] = owner => new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)),
        ["NormalCameraMode.m_moveZoomCoefficient"] = owner => new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1)),
        // GoTo closes a tenth of the way to its target each frame.
        ["NormalCameraMode.m_goToSpeed"] = owner => 0.1f,
        ["UIController.m_fuelIndicator"] = owner => Indicator(owner, RegularJobs.TransferFuel),
        ["UIController.m_cargoIndicator"] = owner => Indicator(owner, RegularJobs.TransferCargo),
        ["LineContentProvider`1.m_lineObjectContents"] = owner => RoadContents(owner),
        // One visual item (no art) per era of the era table.
        ["EraWindow.m_settings"] = owner => ScriptableObject.CreateInstance<EraVisualSettings>().With(v => v.m_items = SettingsProvider.Get<List<Era.Settings>>(SettingsProvider.EraSettings).Select(e => new EraVisualSettings.Item()).ToList()),
        // Rows that windows instantiate: prefabs with their item component.
        ["UnitsWindow.m_unitWindowItem"] = owner => WiredPrefab(typeof(RectTransform), typeof(UnitWindowItem)),
        ["TerrainManager.m_treePrefabs"] = owner => new List<string> { "Tree" },
        ["TerrainManager.m_terrainSettings"] = owner => TerrainScene.Create(),
        // The fence's profile: one upright quad, whose outline is extruded along the world's edge.
        ["TerrainManager.m_fenceShapeMesh"] = owner => PrefabWith(typeof(MeshFilter)).GetComponent<MeshFilter>().With(f => f.sharedMesh = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 2, 0), new Vector3(0.1f, 2, 0), new Vector3(0.1f, 0, 0) },
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
        }),
        // The traffic tool's cursor and path marker: a prefab with a renderer.
        ["TrafficSystemManagerSystem.m_spawnToolCursor"] = owner => PrefabWith(typeof(MeshRenderer)),
        // One cursor texture per index the code sets: CursorType's in the enum's order (the pointer, 0), then Global's link,
        // bulldozer and terminal tool cursors (1 to 10).
        ["CursorManager.m_cursors"] = owner => Enumerable.Range(0, Global.TerminalEditingToolRemoveCornerIndex + 1).Select(c => new Texture2D(32, 32, TextureFormat.RGBA32, false)).ToList(),
        ["TrafficSystemManagerSystem.m_trafficSystemType"] = owner => (TypeReferences.ClassTypeReference)typeof(TrafficSystem.TrafficSystemManager),
        // An airfield building stands on the ground or the apron, a check point in a terminal; on a 20 m square footprint (desk-sized check points set their own).
        // A security check stands in an inner wall, the one passage from the landside room to the airside one.
        ["GameObjectInfo.m_placementDestination"] = owner => owner.GetComponent<DrateLix.Game.Staff.CheckPointSecurityCheck>() != null ? GameObjectInfo.PlacementDestination.innerWall : owner.GetComponent<CheckPoint>() != null ? GameObjectInfo.PlacementDestination.terminal : GameObjectInfo.PlacementDestination.groundAndApron,
        ["ObjectBoundsShape.m_shapes"] = owner => new[] { new ObjectBoundsShape.ShapeSettings { layer = ShapeLayer.Default, boundsSource = ObjectBoundsShape.BoundsSource.UseBounds, bounds = new Bounds(Vector3.zero, new Vector3(20, 0, 20)) } },
        ["TerminalContentProvider.m_contents"] = owner => new List<DrateLix.Builders.Terminals.TerminalContent> { TerminalContent(owner) },
        ["TrafficSystemManagerSystem.m_connectionLaneBuilder"] = owner => (TypeReferences.ClassTypeReference)typeof(SHConnectionLaneBuilder),
        // A row of the daily report: a cell with its texts.
        ["DailyReportWindow.m_tableCellObject"] = owner => AddWiredPlaceholder(PrefabWith(), typeof(DailyReportTableCell), 1).gameObject,
        // An on-demand offer's airplane size icon: one sprite per size.
        ["PendingFlightView.m_airplaneSizeIcons"] = owner => SpriteList(typeof(Settings.AirplaneSettings.AirplaneSize)),
        // A stand: its service facilities (the job done there and by whom; no facility list offers them for linking), and
        // taxiway connection points in and out at its front.
        ["AirlinerParking.m_cargoFacility"] = owner => StandFacility(owner, typeof(LuggageFacilityJob), RegularJobs.TransferLuggage, RegularJobs.TransferCargo),
        ["AirlinerParking.m_paxFacility"] = owner => StandFacility(owner, typeof(PAXFacilityJob), RegularJobs.TransferPassengers),
        ["AirlinerParking.m_fuelingFacility"] = owner => StandFacility(owner, typeof(DrateLix.Game.Buildings.ResourceFacilityJob), RegularJobs.TransferFuel),
        ["AirlinerParking.m_cateringFacility"] = owner => StandFacility(owner, typeof(DrateLix.Game.Buildings.ResourceFacilityJob), RegularJobs.TransferCatering),
        ["AirlinerParking.m_flightCheckFacility"] = owner => StandFacility(owner, typeof(DrateLix.Game.Buildings.AirfieldRampService.RampServiceFacilityJob), RegularJobs.RampService),
        // A runway: its runway road along its length, the touchdown point 50 m from its start, and its arrows.
        ["NewRunWay.m_runwayRoad"] = owner => RunwayRoad(owner),
        ["NewRunWay.m_touchDownPositon"] = owner => SceneObject<Transform>(owner).With(t => t.localPosition = new Vector3(0, 0, 50 - RunwayLength() / 2)),
        ["NewRunWay.arrivalArrow"] = owner => AddWired(owner, typeof(AnimatedDirectionArrow)),
        ["NewRunWay.departureArrow"] = owner => AddWired(owner, typeof(AnimatedDirectionArrow)),
        // A building's connection points are its own (BuildingConnectionPoints.Awake tells each point).
        ["LineConnectionPoint.controller"] = owner => null,
        ["BuildingConnectionPoints.actor"] = owner => owner.GetComponent<Actor>(),
        ["BuildingConnectionPoints.connectionPoints"] = owner => owner.GetComponentsInChildren<DrateLix.Builders.LineConnectionPoint>().ToList(),
        ["AirlinerParking.m_roadAirlinersConnectionPointEntry"] = owner => TaxiwayPoint(owner, s_standEntry),
        ["AirlinerParking.m_roadAirlinersConnectionPointExit"] = owner => TaxiwayPoint(owner, s_standExit),
        // A gate's one facility: buses carry its passengers to stands (tugs the luggage from a baggage ramp); its load actor lets passengers out and in.
        ["CheckPointGate.m_facility"] = owner => CheckPointJob(Facility(owner, typeof(PAXFacilityJobCheckPoint), RegularJobs.TransferPassengers)
            .With(f => SetField(f, "m_parking", owner.GetComponent<DrateLix.Game.Buildings.VirtualParking>())).With(f => SetField(f, "m_loadActor", AddWired(owner, typeof(PAXLoadActorCheckPoint)))), owner),
        // A check point's queue lines people up one behind another, from 2 m in front of it, 0.8 m apart.
        ["Queue.m_slotsCreator"] = owner => ((DefaultQueueSlotCreator)AddWired(owner, typeof(DefaultQueueSlotCreator))).With(c =>
        {
            c.m_start = new Vector3(0, 0, -2);
            c.m_direction = new Vector3(0, 180, 0);
            c.m_slotsDistance = 0.8f;
            c.m_maxAngle = 90;
            c.m_segmentsCount = 2;
            c.m_testMultiplier = 0.8f;
        }),
        // A vehicle parking's vehicles stand on a lane of the building's own traffic road.
        ["VirtualParking.m_slotPosition"] = owner => ParkingPoint(owner),
        // A vehicle does the jobs that the staff table gives its prefab (none for a vehicle of no prefab).
        ["AirfieldStrategyStaff.m_jobsPropertiesList"] = owner => SettingsProvider.Get<Dictionary<string, Settings.StaffSettings>>(SettingsProvider.StaffSettings).Values.Where(s => s.prefabs.Contains(owner.name)).Take(1).SelectMany(s => s.jobTypes)
            .Select(j => new JobTypeTransformLink().With(l => SetField(l, "m_value", j.value))).ToList(),
    };

    /// <summary>
    /// Controls that a prefab holds beside the fields of its class: a child button or toggle whose listener the
    /// editor set to call the class's handler (keyed by the class's name, added once its fields are wired).
    /// </summary>
    private static readonly Dictionary<string, Action<Component>> s_controls = new Dictionary<string, Action<Component>>();

    /// <summary>Prefabs that the code loads from Resources and needs a particular component on (path, components).</summary>
    private static (string, Type[])[] s_prefabComponents =
    {
        (Global.BackgroundElementsPrefabPath + "Tree", new[] { typeof(TerrainElement) }),
        (Global.BackgroundElementsPrefabPath + "AirportEntrance", new[] { typeof(TerrainElement) }),
        ("Prefabs/Airfield/Buildings/ATCTower", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(DrateLix.Game.Buildings.AirfieldATCTower) }),
        // The secondary camera: CameraItem.Awake takes the Camera beside it; it follows targets and records video.
        (Global.CameraPrefabPath, new[] { typeof(Camera), typeof(CameraItem), typeof(CameraFollow), typeof(ScreenRecorder) }),
        ("Prefabs/Humans/Staff/Officer", new[] { typeof(DrateLix.Game.Staff.CheckInControlOfficer) }),
        ("Prefabs/Humans/Staff/SecurityOfficer", new[] { typeof(DrateLix.Game.Staff.SecurityCheckOfficer) }),
        ("Prefabs/Humans/Staff/BorderOfficer", new[] { typeof(DrateLix.Game.Staff.BorderControlOfficer) }),
        ("Prefabs/CheckPoints/Gate", new[] { typeof(CheckPointCreationManager), typeof(ObjectBoundsShape), typeof(DrateLix.Game.Buildings.VirtualParking), typeof(DrateLix.Game.Buildings.CheckPointGate), typeof(GameObjectInfo) }),
        ("Prefabs/Airfield/Staff/AirfieldBus", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldBus), typeof(VehicleAgentProxy) }),
        ("Prefabs/Airfield/Staff/BaggageTug", new[] { typeof(LightsController), typeof(DrateLix.Game.Staff.AirfieldBaggageTug), typeof(VehicleAgentProxy) }),
        ("Prefabs/Airfield/Buildings/Runway", new[] { typeof(CheckPointCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(DrateLix.Game.Buildings.NewRunWay), typeof(DrateLix.Builders.EmbeddedLinesController) }),
        ("Prefabs/Airfield/Buildings/SmallStand", new[] { typeof(AircraftStandCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(LinkObjectComponent), typeof(DrateLix.Game.Buildings.VirtualParking), typeof(DrateLix.Game.Buildings.AirlinerParking), typeof(BuildingConnectionPoints) }),
    };

    private const string TrackingIconPath = "Prefabs/UI/TrackingIcons/";

    /// <summary>The tracking icons that the code loads: each the icon with its image and tooltip, which TrackingIconManager hit-tests and opens.</summary>
    private static readonly (string, Type[])[] s_trackingIconPrefabs = new[]
    {
        "LinkedIcon", "AvailableButLinkedIcon", "UnlinkedIcon", "NeedsMaintenanceIcon", "WaitLoadingIcon", "DisabledBuilding", "NoFuelIcon", "NoCargoIcon", "NoMailIcon",
        "RampIsNotConnectedIcon", "RampExitsAreNotConnectedIcon", "FreeRamp", "NoVehicles", "AirplaneDelayedIcon", "AirplaneNoDepartureRunwayIcon", "NotConnectedToSupplyNetwork",
    }.Select(icon => (TrackingIconPath + icon, new[] { typeof(TrackingIcon), typeof(TooltipPointerHandler), typeof(UI.ToolTipDescription) })).ToArray();

    /// <summary>
    /// The scene data of each part of the game (player/*Scene.cs): each part's entries join the ones above, and its
    /// prefabs the list above, where a part sets them up after their components are wired.
    /// </summary>
    static SceneBuilders()
    {
        foreach (var part in new[] { s_flightSceneData, s_servicesSceneData, s_passengersSceneData, s_suppliesSceneData, s_consoleSceneData, s_windowsSceneData, s_hudWindowsSceneData, s_managementWindowsSceneData, s_objectWindowsSceneData, s_facilityWindowsSceneData })
        {
            foreach (var entry in part)
            {
                s_sceneData.Add(entry.Key, entry.Value);
            }
        }
        foreach (var part in new Dictionary<string, Action<Component>>[] { s_vehiclesWindowsControls, s_suppliesWindowsControls, s_objectWindowsControls, s_windowsControls, s_consoleControls, s_hudWindowsControls })
        {
            foreach (var entry in part)
            {
                s_controls.Add(entry.Key, entry.Value);
            }
        }
        s_prefabComponents = s_prefabComponents.Concat(s_flightPrefabs).Concat(s_servicesPrefabs).Concat(s_passengersPrefabs).Concat(s_suppliesPrefabs).Concat(s_consolePrefabs).Concat(s_decorationsPrefabs).Concat(s_trackingIconPrefabs)
            .Concat(s_managementWindowsPrefabs).Concat(s_objectWindowsPrefabs).Concat(s_facilityWindowsPrefabs).ToArray();
    }

    /// <summary>Gives the Resources placeholders of those prefabs their components, as the prefab assets hold them.</summary>
    public static void RegisterPrefabs()
    {
        foreach (var (path, components) in s_prefabComponents)
        {
            foreach (var type in components)
            {
                Wire(Resources.Load(path, type), 0);
            }
        }
        SetupFlightPrefabs();
        SetupServicesPrefabs();
        SetupPassengersPrefabs();
        SetupSuppliesPrefabs();
        SetupConsolePrefabs();
        SetupInboundPrefabs();
        SetupObjectWindowsPrefabs();
        SetupFacilityWindowsPrefabs();
        // A building's window: the facility window for a building that lists facility content layouts, else the
        // object window (BuildingsWindow, GameObjectInfo's default name).
        foreach (var (path, _) in s_prefabComponents)
        {
            var info = Resources.Load<GameObject>(path).GetComponent<GameObjectInfo>();
            if (info != null && info.GetComponent<FacilityWindow.IContentLayoutProvider>() != null)
            {
                info.windowName = nameof(FacilityWindow);
            }
        }
    }

    public static void BuildBootScene()
    {
        Activate(Root("LoadingScreen", typeof(LoadingScreen)));
    }

    public static void BuildMenuScene()
    {
        Activate(Root("GameLoadingScreenCreator", typeof(Classes.Core.LoadingScreen.GameLoadingScreenCreator)));
        // The menu's sound: its windows play their open and close sounds through it.
        Activate(Root("SoundManager", typeof(SoundManager)));
        Activate(Root("MainMenu", typeof(MainMenu)));
        // Beside the main menu, the agreement that a first launch shows.
        Activate(Root("AgreementWindow", typeof(AgreementWindow)));
    }

    public static void BuildGameScene()
    {
        var cameras = new GameObject("Cameras");
        var mainCamera = new GameObject("Main Camera");
        mainCamera.SetActive(false);
        mainCamera.transform.SetParent(cameras.transform, false);
        mainCamera.tag = "MainCamera";
        mainCamera.AddComponent<Camera>();
        mainCamera.AddComponent<CameraItem>();
        mainCamera.AddComponent<SHCamera>();
        // The camera composites the highlighter's outline of the object under the cursor.
        mainCamera.AddComponent<SelectionBlitter>();
        mainCamera.AddComponent<Highlighter>();
        new GameObject("Cinematics");
        new GameObject("Trajectories");

        var objects = new List<GameObject>
        {
            mainCamera,
            // The HUD is the UIController's canvas, which the HUD key hides and shows.
            Bare("UIController", typeof(UIController)).With(go => go.AddComponent<Canvas>()),
            Bare("InputManager", typeof(InputManager)),
            Bare("CursorManager", typeof(CursorManager)),
            Bare("ObjectsContainer", typeof(ObjectsContainer)),
            Bare("UnityScenarioPlayer", typeof(DrateLix.Commands.UnityScenarioPlayer)),
            Bare("NotificationManager", typeof(NotificationManager)),
            Bare("TrafficSystemManagerInGame", typeof(TrafficSystem.TrafficSystemManagerInGame)),
            Bare("ExternalRoadsLoader", typeof(ExternalRoadsLoader)),
            Bare("TerrainManager", typeof(TerrainManager)),
            Bare("NewRoadBuilderManager", typeof(DrateLix.Roads.NewRoadBuilderManager)),
            Bare("TerminalBuilder", typeof(DrateLix.Builders.Terminals.TerminalBuilder)),
            Bare("ConsoleCanvas", typeof(Assets.QuadalioConsole.Scripts.QuadalioConsole)),
            Bare("DayNight", typeof(DayNight)),
            Bare("InGameInspector", typeof(InGameInspector)),
            Bare("TrackingIconManager", typeof(TrackingIconManager)),
            Bare("InputController", typeof(InputController)),
            Bare("SoundManager", typeof(SoundManager)),
            Bare("GameLoadingScreenCreator", typeof(Classes.Core.LoadingScreen.GameLoadingScreenCreator)),
            Bare("PendingFlightList", typeof(PendingFlightList)),
            Bare("TimePanel", typeof(TimePanel)),
            Bare("RoadSkins", typeof(RoadSkins)),
            Bare("UpdateNotifier", typeof(DrateLix.Utilities.UpdateNotifier)),
        };
        // The time panel's buttons: one child per speed.
        var timePanel = objects.First(o => o.GetComponent<TimePanel>() != null);
        foreach (DrateLix.Time.SpeedType speed in Enum.GetValues(typeof(DrateLix.Time.SpeedType)))
        {
            if (speed != DrateLix.Time.SpeedType.Unknown)
            {
                var item = Child(timePanel, speed.ToString());
                item.AddComponent<UnityEngine.UI.Button>();
                ((TimePanelItem)AddWiredPlaceholder(item, typeof(TimePanelItem), 1)).speedType = speed;
            }
        }
        var loader = Bare("Loader", typeof(Loader));
        SetField(loader.GetComponent<Loader>(), "m_defaultConfig", Resources.Load<TextAsset>("DefaultConfig"));
        objects.Add(loader);

        // Scene references between the scene's own objects first, then placeholders for the rest.
        s_scene = objects;
        foreach (var go in objects)
        {
            foreach (var component in go.GetComponents<MonoBehaviour>())
            {
                Wire(component, 0);
            }
        }
        s_scene = null;
        objects.ForEach(Activate);
    }

    /// <summary>
    /// The external roads' data asset: its route is a staff road from the airport's entry point out of the world,
    /// which the game's entry road is joined to, in the route format that the game writes (NewRoadBuilderManager's
    /// route nodes, BinaryFormatter, Base64); its traffic data, supply connection point and spawn points; no baked trips.
    /// </summary>
    private static ExternalRoadsData ExternalRoads()
    {
        // The route runs from outside the world along the entry road (ExternalRoadsLoader.GetEntryRoadEntity) to its
        // end inside the airport, so that the entry road's two ends each meet a node of it.
        var outside = Pathfinding.PathNode.Create(Pathfinding.PathNode.Mask.RoadStaff, new Vector3(-1400f, 0f, -100f));
        var entry = Pathfinding.PathNode.Create(Pathfinding.PathNode.Mask.RoadStaff, new Vector3(-982.90735f, 0f, 284.96982f));
        var end = Pathfinding.PathNode.Create(Pathfinding.PathNode.Mask.RoadStaff, new Vector3(-951.28253f, 0f, 313.9387f));
        outside.AddConnections(entry, Pathfinding.PathNode.Mask.RoadStaff);
        entry.AddConnections(end, Pathfinding.PathNode.Mask.RoadStaff);
        var nodeType = typeof(DrateLix.Roads.NewRoadBuilderManager).GetNestedType("PN", BindingFlags.NonPublic);
        var nodes = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(nodeType));
        nodes.Add(Activator.CreateInstance(nodeType, outside, nodes));
        foreach (var node in new[] { entry, end })
        {
            nodeType.GetMethod("SetupConnections").Invoke(nodes.Cast<object>().First(n => (Vector3)(DrateLix.Structures.SerializableVector3)nodeType.GetField("position").GetValue(n) == (Vector3)node.position), new object[] { node, nodes });
        }
        var stream = new System.IO.MemoryStream();
#pragma warning disable SYSLIB0011
        new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, nodes);
#pragma warning restore SYSLIB0011
        var data = ScriptableObject.CreateInstance<ExternalRoadsData>();
        SetField(data, "m_routeData", new TextAsset(Convert.ToBase64String(stream.ToArray())));
        data.bakedData = new List<BakedTrip>();
        // Supplies reach the airport where the external road meets the entry road.
        data.AddConnectionPoint((Vector3)entry.position);
        // The external road's traffic: a lane each way between the world's edge and the entry road, the traffic system
        // data format (road data, BinaryFormatter, Base64). Supplier vehicles come in from the world's edge and leave
        // there; city cars and trucks drive it in and out every 10 minutes.
        var along = ((Vector3)entry.position - (Vector3)outside.position).normalized;
        var right = new Vector3(along.z, 0, -along.x) * 2;
        var lanes = new[]
        {
            new TrafficSystem.Lane((Vector3)outside.position + right, (Vector3)entry.position + right, new TrafficSystem.Lane.LaneData(new TrafficSystem.Lane.LaneId(2304uL), true, true)),
            new TrafficSystem.Lane((Vector3)entry.position - right, (Vector3)outside.position - right, new TrafficSystem.Lane.LaneData(new TrafficSystem.Lane.LaneId(2305uL), true, true)),
        };
        var road = new TrafficSystem.Road(0, 0b100, new Line((Vector3)outside.position, (Vector3)entry.position), lanes[0], lanes[1]) { name = "ExternalRoad" };
        var traffic = new System.IO.MemoryStream();
#pragma warning disable SYSLIB0011
        new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(traffic, new List<object> { road.GetData() });
#pragma warning restore SYSLIB0011
        SetField(data, "m_trafficData", new TextAsset(Convert.ToBase64String(traffic.ToArray())));
        data.AddSpawnPoint(ExternalRoadsData.AgentSpawnPointType.startPoint, "SupplyIn", lanes[0].GetLaneId(), lanes[0].startPoint, lanes[0].direction, ExternalRoadsData.SpawnVehiclesType.AirportSupplyVehicles, 10, 1);
        data.AddSpawnPoint(ExternalRoadsData.AgentSpawnPointType.endPoint, "SupplyOut", lanes[1].GetLaneId(), lanes[1].endPoint, lanes[1].direction, ExternalRoadsData.SpawnVehiclesType.AirportSupplyVehicles, 10, 1);
        var city = ExternalRoadsData.SpawnVehiclesType.WorldCarVehicles | ExternalRoadsData.SpawnVehiclesType.WorldTruckVehicles;
        foreach (var lane in lanes)
        {
            var id = lane.GetLaneId();
            data.AddSpawnPoint(ExternalRoadsData.AgentSpawnPointType.startPoint, "CityFrom" + id, id, lane.startPoint, lane.direction, city, 10, 1);
            data.AddSpawnPoint(ExternalRoadsData.AgentSpawnPointType.endPoint, "CityTo" + id, id, lane.endPoint, lane.direction, city, 10, 1);
        }
        return data;
    }

    /// <summary>Line widths of the road types (metres), and which objects may move on them.</summary>
    private static readonly Dictionary<string, (float, Pathfinding.PathNode.Mask)> s_roads = new Dictionary<string, (float, Pathfinding.PathNode.Mask)>
    {
        ["TaxiWayBig"] = (40, Pathfinding.PathNode.Mask.Airliners),
        ["TaxiWaySmall"] = (25, Pathfinding.PathNode.Mask.Airliners),
        ["RunWay"] = (60, Pathfinding.PathNode.Mask.Airliners),
    };

    /// <summary>
    /// The road builder's contents, one per road type of the LineBuilderTypes table: one layer of the type's width
    /// (staff roads 8 m), no art, and the road object that joins it to the traffic system. Road types of one kind
    /// (taxiways, staff roads) combine; all may cross.
    /// </summary>
    private static List<DrateLix.Roads.TrafficRoadContent> RoadContents(GameObject owner)
    {
        var types = SettingsProvider.Get<Dictionary<string, DrateLix.Roads.NewRoadBuilderManager.LineBuilderTypeSettings>>(SettingsProvider.LineBuilderTypesConfig).Keys.ToList();
        string Kind(string id) => id.StartsWith("StaffRoad") ? "StaffRoad" : id.StartsWith("TaxiWay") ? "TaxiWay" : id;
        return types.Select(id =>
        {
            var (width, mask) = s_roads.TryGetValue(id, out var road) ? road : (8f, Pathfinding.PathNode.Mask.RoadStaff);
            var content = (DrateLix.Roads.TrafficRoadContent)AddWiredPlaceholder(Child(owner, id), typeof(DrateLix.Roads.TrafficRoadContent), 1);
            content.typeId = id;
            content.relatedType = Kind(id) == "StaffRoad" ? typeof(DrateLix.Roads.NewStaffRoad) : Kind(id) == "TaxiWay" ? typeof(DrateLix.Roads.NewTaxiWayRoad) : typeof(DrateLix.Roads.RunWayRoad);
            content.allowedObjectsToMoveHere = mask;
            content.layers = new List<DrateLix.Builders.LineObjectLayerContent> { (DrateLix.Builders.LineObjectLayerContent)AddWiredPlaceholder(Child(content.gameObject, "Layer"), typeof(DrateLix.Builders.LineObjectLayerContent), 2) };
            content.layers[0].size = width;
            content.layers[0].visualSize = width;
            content.combiningWith = types.Where(other => Kind(other) == Kind(id)).Select(other => (TypeId)other).ToList();
            content.crossinggWith = types.Select(other => (TypeId)other).ToList();
            return content;
        }).ToList();
    }

    /// <summary>The table whose entries a preloading group of the boot scene loads the prefabs of.</summary>
    private static LoadingScreenGroup PreloadTable(LoadingScreenGroup group)
    {
        var table = group is LoadingScreenGroupAirlinersSettings ? SettingsProvider.AirplaneConfig
            : group is LoadingScreenGroupAirfieldStaffSettings ? SettingsProvider.StaffSettings
            : group is LoadingScreenGroupAirfieldBuildingsSettings ? SettingsProvider.BuildingsCommon : null;
        group.GetType().GetField("settingsAsset")?.SetValue(group, table);
        return group;
    }

    /// <summary>One terminal type, "Terminal": placeholder walls, corners and one floor, one plain material a side (no art).</summary>
    private static DrateLix.Builders.Terminals.TerminalContent TerminalContent(GameObject owner)
    {
        var content = (DrateLix.Builders.Terminals.TerminalContent)AddWiredPlaceholder(Child(owner, "Terminal"), typeof(DrateLix.Builders.Terminals.TerminalContent), 1);
        content.typeId = "Terminal";
        content.floors.Add((DrateLix.Builders.Terminals.RoomFloorContent)AddWiredPlaceholder(Child(content.gameObject, "Floor"), typeof(DrateLix.Builders.Terminals.RoomFloorContent), 2));
        // The floor and its stroke draw with one renderer item each.
        content.floors[0].rendererItems = new[] { new DrateLix.ComponentModel.RendererItem() };
        content.floors[0].floorStrokeContent.rendererItems = new[] { new DrateLix.ComponentModel.RendererItem() };
        // A wall draws its left, right and top faces with one renderer item each.
        content.wall.rendererItems = new[] { new DrateLix.ComponentModel.RendererItem(), new DrateLix.ComponentModel.RendererItem(), new DrateLix.ComponentModel.RendererItem() };
        content.externalSideMaterials.Add(new Material(Shader.Find("Standard")));
        content.internalSideMaterials.Add(new Material(Shader.Find("Standard")));
        return content;
    }

    /// <summary>A stand's facility: its airliner's end of a service, which the stand panel's link-all and every facility list leave out.</summary>
    private static FacilityWithSlots StandFacility(GameObject owner, Type job, params RegularJobs[] jobs)
    {
        return Facility(owner, job, jobs).With(f => SetField(f, "m_ignoreLinking", true));
    }

    /// <summary>
    /// A building's facility whose staff do the given jobs, reached by the staff roads at the building's back; its
    /// vehicles come in on its parking road's inward lane to the road's start, one at a time for each of its jobs, and
    /// leave on the other lane.
    /// </summary>
    private static FacilityWithSlots Facility(GameObject owner, Type job, params RegularJobs[] jobs)
    {
        var facility = new FacilityWithSlots();
        SetField(facility, "m_facilityJobType", (TypeReferences.ClassTypeReference)job);
        SetField(facility, "m_jobDescriptionProviderType", (TypeReferences.ClassTypeReference)typeof(JobTypeDescriptionProvider));
        facility.m_jobDescriptionConfig = ScriptableObject.CreateInstance<JobTypeConfig>().With(c => SetField(c, "m_regularJobs", jobs.ToList()));
        facility.boundsShape = owner.GetComponent<ObjectBoundsShape>();
        var container = SceneObject<AirlinerParkingSlotsContainer>(owner).With(c => Wire(c, 1));
        var road = owner.transform.Find("ParkingRoad")?.GetComponent<TrafficSystem.TrafficSystemRoad>();
        if (road != null)
        {
            FacilityWithSlots.LaneWithType Lane(int lane, FacilityWithSlots.LaneWithType.LaneType type) => new FacilityWithSlots.LaneWithType { type = type, lane = new FacilityWithSlots.TrafficSystemLane().With(l =>
            {
                SetField(l, "m_laneSource", FacilityWithSlots.TrafficSystemLane.Source.road);
                SetField(l, "m_source", road);
                SetField(l, "m_lane", lane);
            }) };
            SetField(container, "m_entryPoint", road.roadPoints[0]);
            SetField(container, "m_slotsData", new AirlinerParkingSlotsContainer.AirlinerParkingSlot.Data().With(d => SetField(d, "m_slots", jobs.Select(j => new AirlinerParkingSlotsContainer.AirlinerParkingSlot().With(slot =>
            {
                SetField(slot, "m_position", road.roadPoints[0]);
                SetField(slot, "m_jobType", new JobTypeProperty().With(p =>
                {
                    SetField(p, "m_jobType", (TypeReferences.ClassTypeReference)typeof(RegularJobs));
                    SetField(p, "m_value", (int)j);
                }));
            })).ToList())));
            SetField(container, "m_lanes", new List<FacilityWithSlots.LaneWithType> { Lane(0, FacilityWithSlots.LaneWithType.LaneType.entryLane), Lane(1, FacilityWithSlots.LaneWithType.LaneType.exitLane) });
        }
        SetField(facility, "m_slotsContainer", container);
        SetField(facility, "m_roadNetworkAgent", StaffRoadAgent(owner));
        Wire(facility, 1);
        return facility;
    }

    /// <summary>A stand's small-taxiway connection point, facing out of the stand.</summary>
    private static AirlinerParkignConnectionPoint TaxiwayPoint(GameObject owner, Vector3 position)
    {
        var point = SceneObject<AirlinerParkignConnectionPoint>(owner);
        point.transform.localPosition = position;
        point.transform.localRotation = Quaternion.Euler(0, 180, 0);
        point.combinedWith = new List<TypeId> { "TaxiWaySmall" };
        AirlinersAgent(point.gameObject, owner);
        Wire(point, 1);
        return point;
    }

    /// <summary>
    /// A point 10 m along a two-way road of the building's traffic controller, 4 m to the side of its centre (clear of
    /// a stand's spot junction), from 1 m before its staff-road agent, where the staff road built to that agent joins
    /// it, to its front, where a junction turns vehicles round.
    /// </summary>
    private static FacilityWithSlots.PointOnLane ParkingPoint(GameObject owner)
    {
        var agent = StaffRoadAgent(owner).transform.localPosition;
        var road = BuildingRoad(owner, "ParkingRoad", agent + new Vector3(4, 0, -1), new Vector3(4, 0, -10), agent);
        owner.GetComponent<TrafficController>().AddObject(road.roadPoints[1].gameObject.AddComponent<TrafficSystem.TrafficSystemJunction>());
        return new FacilityWithSlots.PointOnLane { source = road }.With(p => SetField(p, "m_destination", 10f));
    }

    /// <summary>
    /// A two-way 4 m staff road of the building's traffic controller, from one local point to another, with a
    /// connection at the point where the staff road built to the building joins it.
    /// </summary>
    private static TrafficSystem.TrafficSystemRoad BuildingRoad(GameObject owner, string name, Vector3 from, Vector3 to, Vector3 joint)
    {
        var road = SceneObject<TrafficSystem.TrafficSystemRoad>(owner).With(r => r.roadClassType = typeof(TrafficSystem.StaffRoad));
        road.name = name;
        SetField(road, "m_roadPoints", new List<Transform> { SceneObject<Transform>(road.gameObject).With(t => t.localPosition = from), SceneObject<Transform>(road.gameObject).With(t => t.localPosition = to) });
        SetField(road, "m_twoWayTraffic", true);
        SetField(road, "m_roadWidth", 4);
        Wire(road, 1);
        var connection = SceneObject<TrafficSystem.TrafficSystemConnection>(owner);
        connection.transform.localPosition = joint;
        // Not wired: its road to snap to stays none.
        connection.InitFromScript(road, 5, null);
        var controller = owner.GetComponent<TrafficController>() ?? owner.AddComponent<TrafficController>();
        controller.AddObject(road);
        controller.AddObject(connection);
        return road;
    }

    /// <summary>A runway's runway road, end to end, of the runway's length; its road-network agent is at its start, on the road's end.</summary>
    private static NewEmbeddedRoad RunwayRoad(GameObject owner)
    {
        var road = SceneObject<NewEmbeddedRoad>(owner);
        road.typeId = "RunWay";
        SetField(road, "p0", SceneObject<Transform>(road.gameObject).With(t => t.localPosition = new Vector3(0, 0, -RunwayLength() / 2)));
        SetField(road, "p1", SceneObject<Transform>(road.gameObject).With(t => t.localPosition = new Vector3(0, 0, RunwayLength() / 2)));
        AirlinersAgent(road.lineStart.gameObject, owner);
        Wire(road, 1);
        return road;
    }

    /// <summary>The road-network agent by which airliners reach a building's point or road (its group shows what is connected).</summary>
    private static void AirlinersAgent(GameObject go, GameObject building)
    {
        go.AddComponent<RoadNetworkAgent>().InitFromScript(building.GetComponent<GameObjectInfo>(), Pathfinding.PathNode.Mask.Airliners);
    }

    /// <summary>A resource indicator of the top panel, for the storage of one transfer job.</summary>
    private static ResourceIndicator Indicator(GameObject owner, RegularJobs job)
    {
        var indicator = (ResourceIndicator)AddWiredPlaceholder(Child(owner, job.ToString()), typeof(ResourceIndicator), 1);
        var property = new JobTypeProperty();
        SetField(property, "m_jobType", (TypeReferences.ClassTypeReference)typeof(RegularJobs));
        SetField(property, "m_value", (int)job);
        SetField(indicator, "m_jobType", property);
        return indicator;
    }

    /// <summary>An enum's sprite list: one (blank) sprite per value, in the enum's order.</summary>
    private static EnumFlagsSpriteListObject SpriteList(Type enumType)
    {
        var list = ScriptableObject.CreateInstance<EnumFlagsSpriteListObject>();
        var field = typeof(EnumFlagsSpriteListObject).GetField("m_sprites", Fields);
        var sprites = Activator.CreateInstance(field.FieldType, enumType);
        SetField(sprites, "m_objects", Enum.GetNames(enumType).Select(n => Resources.Load<Sprite>(enumType.Name + "/" + n)).ToList());
        field.SetValue(list, sprites);
        return list;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A root object with its component wired, inactive until activated.</summary>
    public static GameObject Root(string name, Type component)
    {
        var go = Bare(name, component);
        Wire(go.GetComponent(component), 0);
        return go;
    }

    /// <summary>A root object, inactive until the whole scene is built; the scene wires it with the others.</summary>
    private static GameObject Bare(string name, Type component)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<RectTransform>();
        go.AddComponent(component);
        return go;
    }

    public static void Activate(GameObject go)
    {
        go.SetActive(true);
    }

    public static Component AddWired(GameObject go, Type type)
    {
        var component = go.AddComponent(type);
        Wire(component, 0);
        return component;
    }

    private static void SetField(object target, string name, object value)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, Fields);
            if (f != null)
            {
                f.SetValue(target, value);
                return;
            }
        }
    }

    private static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
        {
            foreach (var f in t.GetFields(Fields))
            {
                if (!f.IsInitOnly && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                {
                    yield return f;
                }
            }
        }
    }

    /// <summary>Fills what Unity's deserializer would: blank placeholders, empty lists, plain serializable objects.</summary>
    public static void Wire(object target, int depth)
    {
        var owner = (target as Component)?.gameObject;
        foreach (var f in SerializedFields(target.GetType()))
        {
            if (s_sceneData.TryGetValue(f.DeclaringType.Name + "." + f.Name, out var data))
            {
                f.SetValue(target, data(owner));
                continue;
            }
            if (f.FieldType == typeof(TypeReferences.ClassTypeReference) && ((f.GetValue(target) as TypeReferences.ClassTypeReference)?.Type == null))
            {
                f.SetValue(target, (TypeReferences.ClassTypeReference)RelatedType(target.GetType(), f));
                continue;
            }
            if (f.GetValue(target) != null && !(f.GetValue(target) is UnityEngine.Object o && o == null))
            {
                continue;
            }
            var value = Placeholder(f.FieldType, f.Name, owner, depth);
            if (value != null)
            {
                f.SetValue(target, value);
            }
        }
        if (target is Component component && s_controls.TryGetValue(target.GetType().Name, out var controls))
        {
            controls(component);
        }
    }

    /// <summary>The button's click calls the handler, as a listener set in the editor: the prefab keeps it, and a clone's button calls the clone's own object.</summary>
    private static UnityEngine.UI.Button Calling(this UnityEngine.UI.Button button, UnityEngine.Events.UnityAction handler)
    {
        UnityEditor.Events.UnityEventTools.AddPersistentListener(button.onClick, handler);
        return button;
    }

    /// <summary>
    /// A content's related type: the class its name stands for (TrafficRoadContent: TrafficRoadObject); the line
    /// intersections are the road builder's, the only line builder: traffic road intersections.
    /// </summary>
    private static Type RelatedType(Type owner, FieldInfo field)
    {
        if (owner == typeof(LineIntersectionContent))
        {
            return typeof(DrateLix.Roads.TrafficRoadIntersection);
        }
        var constraint = field.GetCustomAttribute<TypeReferences.ClassExtendsAttribute>();
        var name = owner.Name.EndsWith("Content") ? owner.Name.Substring(0, owner.Name.Length - "Content".Length) : null;
        return owner.Assembly.GetTypes().FirstOrDefault(t => (t.Name == name || t.Name == name + "Object") && !t.IsAbstract && (constraint == null || constraint.BaseType.IsAssignableFrom(t)));
    }

    private static object Placeholder(Type type, string name, GameObject owner, int depth)
    {
        if (type == typeof(string))
        {
            return string.Empty;
        }
        if (type.IsArray)
        {
            return Array.CreateInstance(type.GetElementType(), 0);
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            return Activator.CreateInstance(type);
        }
        if (depth > 4 || type.IsInterface || type.IsPointer || type.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(type))
        {
            return null;
        }
        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
        {
            return ObjectPlaceholder(type, name, owner, depth);
        }
        var paramsCtor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].IsDefined(typeof(ParamArrayAttribute)));
        if (type.IsClass && type.IsDefined(typeof(SerializableAttribute)) && (type.GetConstructor(Type.EmptyTypes) != null || paramsCtor != null))
        {
            var value = type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : paramsCtor.Invoke(new object[] { Array.CreateInstance(paramsCtor.GetParameters()[0].ParameterType.GetElementType(), 0) });
            Wire(value, depth + 1);
            return value;
        }
        return null;
    }

    private static UnityEngine.Object ObjectPlaceholder(Type type, string name, GameObject owner, int depth)
    {
        bool prefab = name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0;
        if (typeof(Component).IsAssignableFrom(type) && type.Assembly == typeof(SceneBuilders).Assembly.GetReferencedAssemblies().Select(Assembly.Load).First(a => a.GetName().Name == "Game") && !(type.Namespace ?? "").StartsWith("UnityEngine") && !(type.Namespace ?? "").StartsWith("TMPro") && s_scene != null && !prefab)
        {
            var scene = s_scene.Select(o => o.GetComponent(type)).FirstOrDefault(c => c != null);
            if (scene != null)
            {
                return scene;
            }
        }
        if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
        {
            var concrete = Concrete(type);
            if (concrete == null || owner == null)
            {
                return null;
            }
            var go = new GameObject(name.TrimStart('m', '_'));
            go.SetActive(false);
            var rect = go.AddComponent<RectTransform>();
            if (concrete == typeof(RectTransform))
            {
                go.transform.SetParent(owner.transform, false);
                go.SetActive(true);
                return rect;
            }
            Component component = concrete == typeof(GameObject) || concrete == typeof(Transform) ? null : AddWiredPlaceholder(go, concrete, depth);
            go.transform.SetParent(prefab ? Prefabs().transform : owner.transform, false);
            go.SetActive(true);
            if (concrete == typeof(GameObject))
            {
                return go;
            }
            return concrete == typeof(Transform) ? go.transform : component;
        }
        if (type == typeof(GUISkin))
        {
            // The debug windows' skin, with the custom styles that CustomStyles looks up by name.
            var skin = ScriptableObject.CreateInstance<GUISkin>();
            skin.customStyles = new[] { "selected_label", "small_button", "medium_button", "long_label", "close_window_button" }.Select(n => new GUIStyle { name = n }).ToArray();
            return skin;
        }
        if (typeof(ScriptableObject).IsAssignableFrom(type))
        {
            var concrete = Concrete(type);
            if (concrete == null)
            {
                return null;
            }
            var asset = ScriptableObject.CreateInstance(concrete);
            Wire(asset, depth + 1);
            return asset;
        }
        if (type == typeof(TextAsset))
        {
            return null;
        }
        var ctor = type.IsAbstract ? null : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        return ctor == null ? null : (UnityEngine.Object)ctor.Invoke(null);
    }

    private static Component AddWiredPlaceholder(GameObject go, Type type, int depth)
    {
        var component = go.AddComponent(type);
        if (component is UnityEngine.UI.ScrollRect scroll)
        {
            scroll.viewport = new GameObject("Viewport").AddComponent<RectTransform>();
            scroll.viewport.SetParent(go.transform, false);
            scroll.content = new GameObject("Content").AddComponent<RectTransform>();
            scroll.content.SetParent(scroll.viewport, false);
        }
        if (component is UnityEngine.UI.InputField input)
        {
            var text = new GameObject("Text").AddComponent<UnityEngine.UI.Text>();
            text.transform.SetParent(go.transform, false);
            input.textComponent = text;
        }
        if (component is MeshFilter filter)
        {
            filter.sharedMesh = new Mesh();
        }
        if (component is Renderer renderer)
        {
            renderer.sharedMaterial = new Material(Shader.Find("Standard"));
        }
        Wire(component, depth + 1);
        return component;
    }

    /// <summary>
    /// The window prefabs, by the names the code opens them with: a SimpleWindow frame with its content, the
    /// Window class of that name or the content class that a name stands for.
    /// </summary>
    private static readonly Dictionary<string, Type> s_windowNames = new Dictionary<string, Type>
    {
        ["SaveFileDialog"] = typeof(OpenFileDialog),
        ["HRWindow"] = typeof(UnitsWindow),
        ["NegotiationWindow"] = typeof(UI.ContractNegotiationWindow),
        ["ContractsWindow"] = typeof(UI.AirlinesList),
        ["WinWindow"] = typeof(WinWindow),
        ["AirlinerWindow"] = typeof(AirplaneWindow),
        ["BuildingsWindow"] = typeof(ObjectWindow),
        ["LandPieceWindow"] = typeof(ObjectWindow),
        ["ErrorWindow"] = typeof(ConfirmationWindow),
        // A facility's vehicle shop (FacilityVehicleList.ShowShopPanel) and the supplies window of each resource (UIController.GetResourceManagementWindow).
        ["VehiclePurchase"] = typeof(VehiclePurchaseWindow),
        ["FuelManagementWindow"] = typeof(SuppliesManagement.ResourceManagementWindow),
        ["CargoManagementWindow"] = typeof(SuppliesManagement.ResourceManagementWindow),
        ["MailManagementWindow"] = typeof(SuppliesManagement.ResourceManagementWindow),
    };

    private static NamedPrefabsList Windows()
    {
        var list = ScriptableObject.CreateInstance<NamedPrefabsList>();
        var windows = typeof(Window).Assembly.GetTypes().Where(t => (typeof(Window).IsAssignableFrom(t) || typeof(WindowManager.IWindow).IsAssignableFrom(t)) && !t.IsAbstract && typeof(Component).IsAssignableFrom(t))
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
        foreach (var alias in s_windowNames)
        {
            windows[alias.Key] = alias.Value;
        }
        list.items = windows.Select(w => new NamedPrefabsList.PrefabInfo { name = w.Key, prefab = WindowPrefab(w.Key, w.Value) }).ToArray();
        return list;
    }

    private static GameObject WindowPrefab(string name, Type content)
    {
        return WindowObject(Child(Prefabs(), name), content);
    }

    /// <summary>A window's object: its content, in a SimpleWindow frame unless the content is a window of its own.</summary>
    private static GameObject WindowObject(GameObject go, Type content)
    {
        var component = go.AddComponent(content);
        if (!(component is WindowManager.IWindow))
        {
            go.AddComponent<SimpleWindow>();
        }
        foreach (var c in go.GetComponents<MonoBehaviour>())
        {
            Wire(c, 1);
        }
        return go;
    }

    /// <summary>A scene object under the owner carrying the component asked for and the others given.</summary>
    private static T SceneObject<T>(GameObject owner, params Type[] others) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.AddComponent<RectTransform>();
        var component = go.AddComponent<T>();
        foreach (var type in others)
        {
            Wire(go.AddComponent(type), 1);
        }
        go.transform.SetParent(owner.transform, false);
        go.SetActive(true);
        return component;
    }

    /// <summary>A prefab placeholder carrying the given components.</summary>
    private static GameObject PrefabWith(params Type[] components)
    {
        var go = new GameObject("prefab");
        go.transform.SetParent(Prefabs().transform, false);
        foreach (var type in components)
        {
            if (go.AddComponent(type) is Renderer renderer)
            {
                renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            }
        }
        return go;
    }

    private static GameObject WiredPrefab(params Type[] components)
    {
        var go = PrefabWith(components);
        foreach (var c in go.GetComponents<MonoBehaviour>())
        {
            Wire(c, 1);
        }
        return go;
    }

    /// <summary>The prefab placeholders live under an inactive root that no scene change destroys, as assets do.</summary>
    private static GameObject Prefabs()
    {
        if (s_prefabs == null)
        {
            s_prefabs = new GameObject("[Prefabs]");
            s_prefabs.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_prefabs);
        }
        return s_prefabs;
    }

    private static Type Concrete(Type type)
    {
        if (!type.IsAbstract)
        {
            return type;
        }
        return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .FirstOrDefault(t => !t.IsAbstract && !t.IsGenericTypeDefinition && type.IsAssignableFrom(t));
    }
}
