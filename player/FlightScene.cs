// The player's scene data for aircraft: airliner prefabs, the stand's taxiways, runways and runway exits.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Airliners;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_flightSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // An airliner: its sections, rotors and liveries beside it, its body (the mesh) under "Body", one
        // registration number; Init adds its tracking icons.
        ["Airliner.<sectionsController>k__BackingField"] = owner => owner.GetComponent<AirlinerSectionsController>(),
        ["Airliner.m_rotorsController"] = owner => owner.GetComponent<RotorsController>(),
        ["Airliner.m_liveries"] = owner => owner.GetComponent<AirlinerLiveries>(),
        ["Airliner.m_bodyRenderer"] = owner => owner.transform.Find("Body"),
        ["Airliner.m_registrationNumbers"] = owner => new TMPro.TMP_Text[] { SceneObject<TMPro.TextMeshProUGUI>(owner) },
        ["Airliner.m_trackingIconGroup"] = owner => null,
        ["Airliner.rampAgentSpots"] = owner => RampAgentRoutes(owner),
        ["AirlinerSectionsController.m_sections"] = owner => owner.GetComponentsInChildren<AirlinerSection>(true).ToList(),
        ["AirlinerSection.m_guidComponent"] = owner => owner.GetComponent<GuidComponent>(),
        // A section without art adds its own transfer animation (AirlinerSection.Awake).
        ["AirlinerSection.m_transferAnimator"] = owner => null,
        // The staff at a section are set while it is served.
        ["AirlinerSection.attachingUnit"] = owner => null,
        ["AirlinerSection.deliveryUnit"] = owner => null,
        // A stand's own taxiways: in from its entry point to the spot, out from the spot to its exit point.
        ["AirlinerParking.airlinerParkingSpot"] = owner => SceneObject<Transform>(owner).With(t => t.name = "Spot"),
        ["AirlinerParking.m_inBoundTaxiWay"] = owner => StandTaxiway(owner, s_standEntry, true),
        ["AirlinerParking.m_outBoundTaxiWay"] = owner => StandTaxiway(owner, s_standExit, false),
        // A runway's embedded lines: its runway road; a runway exit is placed on a runway through its wide taxiway.
        ["EmbeddedLinesController.m_embeddedLines"] = owner => owner.GetComponentsInChildren<DrateLix.Builders.EmbeddedLine>(true).ToList(),
        ["NewRunWay.m_acceptRoadTypes"] = owner => new List<TypeId> { "TaxiWayBig" },
        // A runway exit: its wide taxiway from the runway's centre line 60 m out to the side it faces away from,
        // and the junction's shape on the runway (80 m along it, 60 m across); its road is built when it is placed.
        ["RunwayExit.m_runwayConnection"] = owner => SceneObject<Transform>(owner),
        ["RunwayExit.m_taxiwayConnection"] = owner => SceneObject<Transform>(owner).With(t => t.localPosition = new Vector3(0, 0, -60)),
        ["RunwayExit.m_visualExitEndPoint"] = owner => SceneObject<Transform>(owner).With(t => t.localPosition = new Vector3(0, 0, -60)),
        ["RunwayExit.m_roadObject"] = owner => null,
        ["RunwayExit.m_junction"] = owner => SceneObject<TrafficSystem.TrafficSystemJunction>(owner).With(j => SetField(j, "m_junctionSize", new Vector2(80, 60))),
        // The road builder's intersections join the scene's road route, through which road networks connect.
        ["NewRoadBuilderManager.m_route"] = owner => s_scene.Select(o => o.GetComponent<ObjectsContainer>()).First(c => c != null).routeRoads,
        // One livery (a blank texture) per airline of the airlines table.
        ["AirlinerLiveries.liveries"] = owner => SettingsProvider.Get<Dictionary<string, Settings.AirlineSettings>>(SettingsProvider.AirlineConfig).Values.Select(a => a.livery).Distinct()
            .Select(l => new AirlinerLiveries.EditorDictionaryItem { key = l, texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = l } }).ToList(),
    };

    private static readonly (string, Type[])[] s_flightPrefabs =
    {
        ("Prefabs/Airfield/Buildings/RunwayExit", new[] { typeof(AirfieldBuildingsCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(BoxCollider), typeof(DrateLix.Roads.RunwayExit) }),
    };

    /// <summary>An airliner's length (metres, its mesh's x size) by its size class.</summary>
    private static readonly Dictionary<Settings.AirplaneSettings.AirplaneSize, float> s_airlinerLengths = new Dictionary<Settings.AirplaneSettings.AirplaneSize, float>
    {
        [Settings.AirplaneSettings.AirplaneSize.Light] = 10,
        [Settings.AirplaneSettings.AirplaneSize.Medium] = 30,
        [Settings.AirplaneSettings.AirplaneSize.Heavy] = 60,
        [Settings.AirplaneSettings.AirplaneSize.Super] = 75,
    };

    /// <summary>A stand's taxiway connection points, in and out, at its front, a taxiway's width apart.</summary>
    private static readonly Vector3 s_standEntry = new Vector3(-20, 0, -10);
    private static readonly Vector3 s_standExit = new Vector3(20, 0, -10);

    /// <summary>
    /// A stand's one-way taxiway in its traffic controller, between its spot and a connection point, where the
    /// taxiways built to that point join it (within 5 m); the way out meets the way in at a junction on the spot.
    /// </summary>
    private static TrafficSystem.TrafficSystemRoad StandTaxiway(GameObject owner, Vector3 point, bool inbound)
    {
        var controller = owner.GetComponent<TrafficController>() ?? owner.AddComponent<TrafficController>();
        var spot = owner.transform.Find("Spot");
        // The taxiway ends the connection's radius inside the point, so that it is not itself joined there.
        var end = SceneObject<Transform>(owner).With(t => t.localPosition = point + Vector3.forward * 5);
        var road = SceneObject<TrafficSystem.TrafficSystemRoad>(owner).With(r => r.name = inbound ? "InBoundTaxiWay" : "OutBoundTaxiWay");
        road.InitFromScript(typeof(TrafficSystem.TaxiWay), typeof(TrafficSystem.Lane), inbound ? end : spot, inbound ? spot : end, false, 0, 1);
        controller.AddObject(road);
        var connection = SceneObject<TrafficSystem.TrafficSystemConnection>(owner).With(c => c.transform.localPosition = point);
        connection.InitFromScript(road, 5, null);
        SetField(connection, "m_roadIsOutbound", inbound);
        controller.AddObject(connection);
        if (!inbound)
        {
            controller.AddObject(spot.gameObject.AddComponent<TrafficSystem.TrafficSystemJunction>());
        }
        return road;
    }

    /// <summary>
    /// An airliner's ramp agents' routes (the flight checks): one along each side, from the nose 2 m off its body to the
    /// tail, each agent waiting at both (a check spot ends by its animator state's exit, which the Animator stand-in
    /// never plays; a wait spot takes the agent's share of the check's time).
    /// </summary>
    private static RampAgentSpots RampAgentRoutes(GameObject owner)
    {
        float w = owner.transform.Find("Body").GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => v.x) + 2;
        var spots = SceneObject<RampAgentSpots>(owner);
        SetField(spots, "m_routes", new[] { -w, w }.Select(x =>
        {
            var route = SceneObject<RampAgentRoute>(spots.gameObject);
            route.spots = new[] { w, -w }.SelectMany(z => new[] { RampAgentSpot.Type.Navigation, RampAgentSpot.Type.Wait }.Select(type =>
                SceneObject<RampAgentSpot>(route.gameObject).With(s => { s.type = type; s.transform.localPosition = new Vector3(x, 0, z); }))).ToArray();
            return new DrateLix.Game.Buildings.AgentWorkSpots { route = route };
        }).ToList());
        return spots;
    }

    /// <summary>
    /// A runway's length (metres, in whole hundreds): every model of the Landing and TakeOff table lands 50 m from
    /// its start and rolls to its ready-for-taxi point with room to leave, and takes off from its departure point
    /// (95% of its length) towards its start, lifting off before the start.
    /// </summary>
    private static float RunwayLength()
    {
        var table = new Settings.AirplaneLandingTakeOffSettings();
        var types = SettingsProvider.Get<Dictionary<string, Settings.AirplaneSettings>>(SettingsProvider.AirplaneConfig).Values.Select(a => a.airplaneType).Distinct().ToList();
        float landing = types.Max(t => 50 + table.ReadyForTaxiDistance(t)) + 100;
        float takeOff = types.Max(t => table.TakeOffForAirplaneType(t).First(m => m.stageType == Settings.AirplaneLandingTakeOffSettings.ManeuverTypes.LiftOff).Dest) / 0.95f;
        return Mathf.Ceil(Mathf.Max(landing, takeOff) / 100) * 100;
    }

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupFlightPrefabs()
    {
        // A runway exit is placed on a runway, within its collider's width (60 m) of the runway's centre line; it
        // stands over the runway's road: it has no outline among roads.
        var exit = (GameObject)Resources.Load("Prefabs/Airfield/Buildings/RunwayExit", typeof(GameObject));
        var shapes = exit.GetComponent<ObjectBoundsShape>();
        shapes.m_shapes = shapes.m_shapes.Append(new ObjectBoundsShape.ShapeSettings { layer = ShapeLayer.Road, boundsSource = ObjectBoundsShape.BoundsSource.UsePolygon, polygon = new List<Vector3>() }).ToArray();
        SetField(exit.GetComponent<GameObjectInfo>(), "m_placementDestination", GameObjectInfo.PlacementDestination.runwayExit);
        exit.GetComponent<BoxCollider>().size = new Vector3(60, 1, 60);
        var templates = SettingsProvider.Get<Dictionary<string, Settings.FlightTemplate>>(SettingsProvider.FlightTemplateConfig).Values;
        foreach (var settings in SettingsProvider.Get<Dictionary<string, Settings.AirplaneSettings>>(SettingsProvider.AirplaneConfig).Values)
        {
            AirlinerPrefab(settings, templates.First(t => t.airplaneModel == settings.model));
        }
    }

    /// <summary>
    /// An airliner model's prefab (Prefabs/Airliners/&lt;prefab&gt;): its body, a box mesh of its length; its
    /// sections, as many doors, hatches and catering doors as its flight template asks for and a fuel hatch, each
    /// with the jobs done through it (a model with built-in stairs has them at its doors); then the airliner and
    /// its agent proxy, which takes the airliner's agent.
    /// </summary>
    private static void AirlinerPrefab(Settings.AirplaneSettings settings, Settings.FlightTemplate template)
    {
        var go = (GameObject)Resources.Load("Prefabs/Airliners/" + settings.prefab, typeof(GameObject));
        float length = s_airlinerLengths[settings.size];
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        var corner = new Vector3(length, length / 4, length) / 2;
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -corner, corner } };
        body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));

        void Sections<T>(int count, float x, params RegularJobs[] jobs) where T : AirlinerSection
        {
            for (int i = 0; i < count; i++)
            {
                var section = new GameObject(typeof(T).Name + (i + 1));
                section.transform.SetParent(go.transform, false);
                section.transform.localPosition = new Vector3(x, 0, length * (0.3f - 0.2f * i));
                section.transform.localRotation = Quaternion.Euler(0, x < 0 ? -90 : 90, 0);
                section.AddComponent<GuidComponent>();
                if (typeof(T) == typeof(AirlinerDoor) && settings.builtinStairs && jobs.Contains(RegularJobs.TransferPassengers))
                {
                    var stairs = SceneObject<StairPathway>(section);
                    SetField(stairs, "fromTopToBottom", new List<Transform> { SceneObject<Transform>(stairs.gameObject), SceneObject<Transform>(stairs.gameObject).With(t => t.localPosition = new Vector3(0, -1, 1.5f)) });
                }
                var component = AddWired(section, typeof(T));
                SetField(component, "m_supportedJobTypes", jobs.Select(j => new JobTypeProperty().With(p =>
                {
                    SetField(p, "m_jobType", (TypeReferences.ClassTypeReference)typeof(RegularJobs));
                    SetField(p, "m_value", (int)j);
                })).ToList());
            }
        }
        Sections<AirlinerDoor>(template.airplaneDoorsRequiredCount, -length / 10, RegularJobs.TransferPassengers, RegularJobs.HostingPassengers, RegularJobs.CleaningService);
        Sections<AirlinerHatch>(template.airplaneHatchesRequiredCount, length / 10, RegularJobs.TransferLuggage, RegularJobs.TransferULD, RegularJobs.HostingLuggage, RegularJobs.HostingULD, RegularJobs.TransferCargo, RegularJobs.TransferMail);
        Sections<AirlinerDoor>(template.airplaneCateringDoorsRequiredCount, length / 10, RegularJobs.TransferCatering);
        Sections<AirlinerFuelHatch>(1, length / 10, RegularJobs.TransferFuel);
        // The fuel hatch is aft, apart from the hatch and the catering door, so that the fuel truck stands clear of theirs.
        go.transform.Find("AirlinerFuelHatch1").localPosition = new Vector3(length / 10, 0, -0.3f * length);

        foreach (var type in new[] { typeof(AirlinerSectionsController), typeof(RotorsController), typeof(AirlinerLiveries), typeof(Airliner), typeof(AirplaneAgentProxy) })
        {
            AddWired(go, type);
        }
        SetField(go.GetComponent<AirplaneAgentProxy>(), "m_vehicleLength", length);
    }
}
