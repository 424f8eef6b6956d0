/*
 * Manages the placed staff roads and taxiways on top of the generic LineBuilder. It registers
 * itself with the dependency resolver in Awake and with the ConstructionManager in Start. It
 * re-types staff-group roads when the active skin changes, and raises RoadsUpdated after
 * connections are added or a line is removed. Each real intersection gets a PathNode, which is
 * also added to m_route when one is assigned, and each junction is mirrored into the traffic
 * system. It supplies roads and intersections as construction targets and obstacles, and charges
 * maintenance by road length as a finance provider. It also merges meshes through MeshData, and
 * turns the roads route into a binary graph of PN/PNC records that is read back into PathNode
 * lists through a whitelisting binder.
 */
using DrateLix.Builders;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Structures;
using DrateLix.Utilities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System;
using TrafficSystem;
using UnityEngine;
using UnityEngine.Rendering;
using XNode;
using Pathfinding;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace DrateLix.Roads
{
    public class NewRoadBuilderManager : LineBuilder<TrafficRoadContentProvider, TrafficRoadContent, TrafficRoadObject, TrafficRoadObject.TrafficRoadObjectEntity>, IConstructor, FinanceManager.IServiceProvider, IConsoleCommandProvider
    {
        /// <summary>
        /// Per-road-type cost and display settings, keyed by type name in the
        /// LineBuilderTypesConfig dictionary.
        /// </summary>
        public class LineBuilderTypeSettings : Settings.ISettings
        {
            public string name;
            public float cost;
            public float maintenanceCost;
            [LocalizationManager.LocalizedString(null)]
            public string visibleName;
            [LocalizationManager.LocalizedString(null)]
            public string longDescription;

            public string keyName => "Name";

            /// <summary>
            /// The keys Name, Cost, MaintenanceCost, VisibleName and LongDescription must all be
            /// present, or the dictionary indexer throws KeyNotFoundException. The raw VisibleName
            /// and LongDescription values are passed to the localization lookup, which is keyed by
            /// this type, the field name and the type's name.
            /// </summary>
            public void LoadFromJson(Dictionary<string, object> dict)
            {
                var lm = DependencyResolver.Get<LocalizationManager>();

                this.name = dict[this.keyName] as string;
                this.cost = Convert.ToSingle(dict["Cost"]);
                this.maintenanceCost = Convert.ToSingle(dict["MaintenanceCost"]);
                this.visibleName = lm.GetLocalizedString(this.GetType(), "visibleName", this.name, dict["VisibleName"].ToString());
                this.longDescription = lm.GetLocalizedString(this.GetType(), "longDescription", this.name, dict["LongDescription"].ToString());
            }

            public Dictionary<string, object> SaveToJson()
            {
                return null;
            }
        }

        /// <summary>
        /// Raised after AddConnections and RemoveLine, so listeners see every topology change made
        /// through this manager.
        /// </summary>
        public Action RoadsUpdated;
        public AuxiliaryLineContent auxiliaryLineAroundTerminalContent;
        public LineIntersectionLenseItemContent intersectionLenseContent;

        /// <summary>
        /// Loaded lazily and cached on first access. If the provider returns null, the ?? retries
        /// the load on the next access.
        /// </summary>
        public Dictionary<string, LineBuilderTypeSettings> lineBuilderTypesSettings
        {
            get => this.m_lineBuilderTypesSettings ?? (this.m_lineBuilderTypesSettings = SettingsProvider.Get<Dictionary<string, LineBuilderTypeSettings>>(SettingsProvider.LineBuilderTypesConfig));
        }
        private Dictionary<string, LineBuilderTypeSettings> m_lineBuilderTypesSettings;

        [SerializeField]
        [InspectorButton("SaveExternalRoadsEditor", AlignToRight = true)]
        private bool m_saveExternalRoads = false;

        [SerializeField]
        private Transform m_dumpTarget;

        /// <summary>
        /// Optional route. When it is set, intersection path nodes are added to its node list on
        /// creation and removed from it on removal.
        /// </summary>
        [SerializeField]
        private Route m_route;

        /// <summary>
        /// Unregistered and destroyed on every PrepareToPlacingObjects call. Update ticks only the
        /// lines whose active flag is set.
        /// </summary>
        private List<AuxiliaryLine> m_auxiliaryLineItems = new List<AuxiliaryLine>();

        /// <summary>
        /// Extra targets registered through Add/Remove. TargetsForDestinations reports them after
        /// the road objects.
        /// </summary>
        private List<IConstructionTarget> m_constructionTargets = new List<IConstructionTarget>();

        /// <summary>
        /// Rebuilt by PrepareToPlacingObjects and read by CheckIfRoadAroundTerminal, so it reflects
        /// the state at the last preparation.
        /// </summary>
        private List<TrafficRoadObject> m_roadsAroundTerminal = new List<TrafficRoadObject>();

        private bool m_highlighted = false;

        public GameObject jointPrefab;

        /// <summary>
        /// Public entry that runs Awake again. Calling it in addition to Unity's own Awake
        /// registers the manager and subscribes to the skin event a second time.
        /// </summary>
        public void AAwake()
        {
            this.Awake();
        }

        /// <summary>
        /// Registration and the skin subscription made here are undone in OnDestroy, so the two
        /// must stay paired.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            DependencyResolver.Add<NewRoadBuilderManager>(this);

            this.intersectionLenseContent.Refresh();
            this.auxiliaryLineAroundTerminalContent.Refresh();

            RoadSkins.ActiveStaffRoadHasBeenChanged += ActiveStaffRoadHasBeenChanged;
        }

        /// <summary>
        /// Every road whose type is in the staff road skin group is switched to the newly selected
        /// type id. Other roads, such as taxiways, keep their type.
        /// </summary>
        void ActiveStaffRoadHasBeenChanged(TypeId TypeId)
        {
            var count = m_lineObjects.Count;
            for (int i = 0; i < count; i++)
            {
                var lineObj = m_lineObjects[i];
                if (RoadSkins.IsTheSameGroup(lineObj.typeId))
                {
                    ChangeType(lineObj, TypeId);
                }
            }
        }

        /// <summary>
        /// Relies on the ConstructionManager already being resolvable when Start runs.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            DependencyResolver.Get<ConstructionManager>().RegisterConstructor(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            DependencyResolver.Remove<NewRoadBuilderManager>(this);

            RoadSkins.ActiveStaffRoadHasBeenChanged -= ActiveStaffRoadHasBeenChanged;
        }

        public void Add(IConstructionTarget constructionTarget)
        {
            this.m_constructionTargets.Add(constructionTarget);
        }

        public void Remove(IConstructionTarget constructionTarget)
        {
            this.m_constructionTargets.Remove(constructionTarget);
        }

        protected override List<TrafficRoadObject.TrafficRoadObjectEntity> GetSavedEntity(SaveData saveData)
        {
            return saveData.trafficRoadObjects;
        }

        protected override void SaveEntities(SaveData saveData, List<TrafficRoadObject.TrafficRoadObjectEntity> entities)
        {
            saveData.trafficRoadObjects = entities;
        }

        public override void Loaded(SaveData saveData)
        {
            base.Loaded(saveData);

            this.ShowAdditionalLayers(false);
        }

        /// <summary>
        /// Normalizes the saved or requested type id through RoadSkins before creation. The passed
        /// entity itself is modified.
        /// </summary>
        public override TrafficRoadObject Create(TrafficRoadObject.TrafficRoadObjectEntity entity)
        {
            entity.typeId = RoadSkins.GetRoadTypeId(entity.typeId);
            return base.Create(entity);
        }

        /// <summary>
        /// After building, terrain elements lying inside the road's shape polygon are destroyed, so
        /// the road clears its own footprint.
        /// </summary>
        protected override TrafficRoadObject BuildPrivate(TrafficRoadObject.TrafficRoadObjectEntity entity)
        {
            var result = base.BuildPrivate(entity);
            DependencyResolver.Get<TerrainManager>().DestroyElementInPolygon(result.GetShape());

            return result;
        }

        /// <summary>
        /// Traffic-system lanes and roads are generated right after registration. NewStaffRoad and
        /// NewTaxiWayRoad each build them differently.
        /// </summary>
        protected override TrafficRoadObject CreateAndRegister(TrafficRoadObject.TrafficRoadObjectEntity entity)
        {
            var obj = base.CreateAndRegister(entity);
            obj.GenerateTrafficSystemObjects();

            return obj;
        }

        protected override void AddConnections(TrafficRoadObject lineObject, LineIntersection lineIntersection1, LineIntersection lineIntersection2)
        {
            // Forwards the content's allowedObjectsToMoveHere to the base overload that takes it.
            base.AddConnections(lineObject, lineIntersection1, lineIntersection2, lineObject.content.allowedObjectsToMoveHere);

            RoadsUpdated?.Invoke();
        }

        public override void RemoveLine(TrafficRoadObject lineObject, Vector3 from, Vector3 to)
        {
            base.RemoveLine(lineObject, from, to);

            RoadsUpdated?.Invoke();
        }

        /// <summary>
        /// Calls the base creator directly, bypassing the override below, so the stencil
        /// intersection gets no PathNode and is never added to m_route.
        /// </summary>
        public LineIntersection CreateFakeLineIntersection(Vector3 position)
        {
            var obj = base.CreateLineIntersection(position);
            obj.name = "StencilIntersection";

            return obj;
        }

        protected override LineIntersection CreateLineIntersection(Vector3 position)
        {
            var obj = base.CreateLineIntersection(position);
            // Each real intersection carries a PathNode with Mask.None at its position.
            var pn = PathNode.Create(PathNode.Mask.None, position);
            obj.pathNode = pn;
            if (this.m_route != null)
            {
                this.m_route.nodes.Add(pn);
            }
            return obj;
        }

        protected override void RemoveLineIntersection(LineIntersection lineIntersection)
        {
            // The path node is dropped from the route before the base removal runs.
            if (m_route != null)
            {
                this.m_route.nodes.Remove(lineIntersection.pathNode);
            }

            base.RemoveLineIntersection(lineIntersection);
        }

        protected override void SetupJunction(LineIntersection lineIntersection)
        {
            this.SetupTrafficSystemJunction(lineIntersection);
        }

        /// <summary>
        /// Junctions are looked up by position. An existing traffic junction at the same point is
        /// reused, otherwise a new one is created and added. Destroyed intersections are skipped
        /// entirely.
        /// </summary>
        private void SetupTrafficSystemJunction(LineIntersection lineIntersection)
        {
            if (lineIntersection.wasDestroyed)
            {
                return;
            }

            var tsManager = DependencyResolver.Get<TrafficSystemManagerSystem>();

            var junction = tsManager.GetJunctionAtPoint(lineIntersection.position);
            if (junction == null)
            {
                junction = new Junction(lineIntersection.position, tsManager.trafficSystem.connectionLaneBuilder);
                DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.AddJunction(junction);
            }

            if (lineIntersection != null)
            {
                var polygon = lineIntersection.GetGlobalIntersectionPolygon();
                // An empty polygon leaves the junction with its default setup.
                if (polygon.Count > 0)
                {
                    junction.SetupWithPolygon(polygon);
                }
            }
        }

        public bool SupportsDestination(GameObjectInfo.PlacementDestination destinations)
        {
            // Accepts a destination if it shares any bit with groundAndApron.
            return (destinations & GameObjectInfo.PlacementDestination.groundAndApron) != 0;
        }

        /// <summary>
        /// The destinations argument is not used. All road objects come first, then the extra
        /// registered targets.
        /// </summary>
        public List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
        {
            var result = new List<IConstructionTarget>();

            for (int i = 0; i < this.m_lineObjects.Count; i++)
            {
                result.Add(this.m_lineObjects[i]);
            }
            result.AddRange(this.m_constructionTargets);

            return result;
        }

        public List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
        {
            // Callers receive null rather than an empty list.
            return null;
        }

        protected override void Update()
        {
            base.Update();

            foreach (var auxLine in this.m_auxiliaryLineItems)
            {
                if (auxLine.active)
                {
                    auxLine.Update();
                }
            }
        }

        /// <summary>
        /// Call before placement queries. It resets the terminal-road list and removes every
        /// auxiliary line. It then checks each non-embedded road against each terminal line: a road
        /// counts if either endpoint lies inside. When only one end is inside, a point 1% along
        /// from that end must also be inside. For example, start inside and end outside means
        /// GetPoint(0.01f) is tested. A road matching several terminal lines is added once per
        /// match.
        /// </summary>
        public void PrepareToPlacingObjects()
        {
            this.m_roadsAroundTerminal.Clear();

            foreach (var it in m_auxiliaryLineItems)
            {
                this.Unregister(it);
                it.Destroy();
            }
            this.m_auxiliaryLineItems.Clear();

            var terminalLines = new List<Line>();

            // for every line object
            for (var i = 0; i < this.m_lineObjects.Count; i++)
            {
                var roadObject = this.m_lineObjects[i];

                // if this road is embedded => skip
                if (roadObject.entity.embedded)
                    continue;

                for (var j = 0; j < terminalLines.Count; j++)
                {
                    var terminalLine = terminalLines[j];
                    var containsStart = terminalLine.Contains(roadObject.data.targetLine.p0);
                    var containsEnd = terminalLine.Contains(roadObject.data.targetLine.p1);


                    // if the road object is inside terminal line
                    if (containsStart || containsEnd)
                    {
                        if (containsStart && !containsEnd)
                        {
                            // move point closer to end if we want add road object closest to start of road
                            var possibleContainsPoint = roadObject.data.targetLine.GetPoint(0.01f);

                            // the road is added only if the point closest to its start is contained too
                            if (!terminalLine.Contains(possibleContainsPoint))
                                continue;
                        }
                        else if (!containsStart && containsEnd)
                        {
                            // move point closer to start if we want add road object closest to end of road
                            var possibleContainsPoint = roadObject.data.targetLine.GetPoint(0.99f);

                            if (!terminalLine.Contains(possibleContainsPoint))
                                continue;
                        }

                        this.m_roadsAroundTerminal.Add(roadObject);
                    }
                }
            }
        }

        /// <summary>
        /// Returns every road plus each intersection joining two or more lines. The one exception
        /// is an intersection of exactly two lines whose angles, rounded to two decimals and taken
        /// modulo 180, differ by at most 0.01. For example, 30.0 and 210.0 give 30 and 30, so that
        /// joint is skipped. Negative angles keep their sign under %, so -150 and 30 are not
        /// treated as parallel.
        /// </summary>
        public List<IShapedObject> GetObstacles()
        {
            var result = new List<IShapedObject>();

            for (int i = 0; i < this.m_lineObjects.Count; i++)
            {
                var roadObject = this.m_lineObjects[i];

                result.Add(roadObject);
            }

            foreach (var intersection in this.m_lineIntersections)
            {
                if (intersection.lineDatas.Count > 1)
                {
                    var areParallelRoads = intersection.lineDatas.Count == 2 && Math.Abs(Math.Round(intersection.lineDatas[0].targetLine.angle, 2) % 180 - Math.Round(intersection.lineDatas[1].targetLine.angle, 2) % 180) <= 0.01f;

                    if (!areParallelRoads)
                    {
                        result.Add(intersection);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Refreshes the terminal-road list first, then appends to the caller's list, creating it
        /// if null. Internal roads are excluded. Unlike GetObstacles, intersections with a single
        /// line are included. The parallel exemption applies only when destinations holds every bit
        /// of groundAndApron, because HasFlag is stricter than SupportsDestination.
        /// </summary>
        public List<IShapedObject> ObstaclesForDestination(GameObjectInfo.PlacementDestination destinations, Type destinationManagerType, ref List<IShapedObject> obstacles)
        {
            this.PrepareToPlacingObjects();

            if (obstacles == null)
                obstacles = new List<IShapedObject>();

            for (var i = 0; i < this.m_lineObjects.Count; i++)
            {
                var roadObject = this.m_lineObjects[i];

                if (roadObject.internalObject)
                    continue;

                obstacles.Add(roadObject);
            }

            foreach (var intersection in this.m_lineIntersections)
            {
                var areParallelRoads = destinations.HasFlag(GameObjectInfo.PlacementDestination.groundAndApron) && intersection.lineDatas.Count == 2 && Math.Abs(Math.Round(intersection.lineDatas[0].targetLine.angle, 2) % 180 - Math.Round(intersection.lineDatas[1].targetLine.angle, 2) % 180) <= 0.01;

                if (!areParallelRoads)
                {
                    obstacles.Add(intersection);
                }
            }

            return obstacles;
        }

        public void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations)
        {
        }

        public void ClearSpacingAreas()
        {
        }

        /// <summary>
        /// Answers from the list built by the last PrepareToPlacingObjects call.
        /// </summary>
        public bool CheckIfRoadAroundTerminal(TrafficRoadObject roadObject)
        {
            return this.m_roadsAroundTerminal.Contains(roadObject);
        }

        #region FinanceManager.IServiceProvider
        public string ProviderName => "Roads";
        public float WithdrawalPeriod => 3600;
        public float BillingPeriod => 600;
        public bool withdrawAtNightTime => false;

        /// <summary>
        /// Returns null for a type id that has no config entry.
        /// </summary>
        public LineBuilderTypeSettings GetSettings(TypeId typeId)
        {
            if (this.lineBuilderTypesSettings.TryGetValue((string)typeId, out var settings))
            {
                return settings;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adds length times maintenanceCost for each road in the requested category, then scales
        /// the total by period/3600. For example, a road of length 100 with maintenance 2 gives
        /// 200, and a period of 600 gives 600/3600*200 ≈ 33.3. A road type missing from the
        /// settings makes the indexer throw here.
        /// </summary>
        public float GetCostOfProvidedServices(FinanceManager.ExpenceCategory expenceCategory, float period)
        {
            float resultCost = 0;

            foreach (var road in this.m_lineObjects)
            {
                if (expenceCategory != road.content.expenceCategory)
                    continue;

                var settings = this.lineBuilderTypesSettings[(string)road.typeId];
                var costPerHour = settings.maintenanceCost;
                var length = road.data.targetLine.length;
                resultCost += length * costPerHour;
            }

            return period / 3600 * resultCost;
        }

        /// <summary>
        /// A missing config is logged and treated as free rather than failing.
        /// </summary>
        public float GetCostForTypeId(TypeId typeId)
        {
            if (this.lineBuilderTypesSettings.TryGetValue((string)typeId, out var settings))
            {
                return settings.cost;
            }
            else
            {
                Debug.LogWarning(string.Format("No config for road type {0}", typeId));
                return 0;
            }
        }

        public IEnumerable<FinanceManager.ExpenceCategory> expenceCategories
        {
            get
            {
                yield return FinanceManager.ExpenceCategory.Roads;
                yield return FinanceManager.ExpenceCategory.TaxiWay;
            }
        }

        public IEnumerable<FinanceManager.IncomeCategory> incomeCategories => null;
        #endregion FinanceManager.IServiceProvider

        /// <summary>
        /// Excludes any intersection that touches a TrafficRoadObject flagged
        /// ignoreIntersectionLense.
        /// </summary>
        public override IList<LineIntersection> GetData()
        {
            return this.m_lineIntersections
                .Where(x => x.lineObjects.FirstOrDefault(road =>
                    { return road is TrafficRoadObject obj && obj.ignoreIntersectionLense; }) == null)
                .ToList();
        }

        /// <summary>
        /// roads_length sums the lengths of roads in the staff skin group, and taxiway_length sums
        /// all the others. Both write the total to the Unity log.
        /// </summary>
        public void AddConsoleCommands(DrateLix.Console.ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager)
        {
            interpreter.AddGroup("Roads");

            interpreter.AddCommand("roads_length", () =>
            {
                float lenght = 0;
                foreach (var staffRoad in this.m_lineObjects)
                {
                    if (RoadSkins.IsTheSameGroup(staffRoad.typeId))
                    {
                        lenght += staffRoad.data.targetLine.length;
                    }
                }

                Debug.Log(lenght);
            }, "length of all roads");

            interpreter.AddCommand("taxiway_length", () =>
            {
                float lenght = 0;
                foreach (var staffRoad in this.m_lineObjects)
                {
                    if (!RoadSkins.IsTheSameGroup(staffRoad.typeId))
                    {
                        lenght += staffRoad.data.targetLine.length;
                    }
                }

                Debug.Log(lenght);
            }, "length of all taxiways");
        }

        private Material GetMaterialFromAssets(Material mat)
        {
            // Strips every "_Copied" from the name before the lookup, so "Asphalt_Copied" is found
            // as "Asphalt".
            return this.contentProvider.FindMaterialWithName(mat.name.Replace("_Copied", ""));
        }

        /// <summary>
        /// Accumulates vertices, UVs, triangle indices and submesh ranges from several meshes into
        /// one combined Mesh.
        /// </summary>
        public class MeshData
        {
            List<Vector3> m_verticies;
            List<Vector2> m_uvs;
            List<int> m_triangles;
            List<SubMeshDescriptor> m_submeshes;

            public MeshData()
            {
                this.m_verticies = new List<Vector3>();
                this.m_uvs = new List<Vector2>();
                this.m_triangles = new List<int>();

                this.m_submeshes = new List<SubMeshDescriptor>();
            }


            /// <summary>
            /// Vertices are transformed by m, ignoring any projective row, and the new triangle
            /// indices are shifted by the previous vertex count. For example, with 4 vertices
            /// already present, triangle (0,1,2) becomes (4,5,6). No submesh range is recorded. The
            /// UV list stays aligned with the vertices only if each mesh has one UV per vertex.
            /// </summary>
            public void AppendMesh(Mesh mesh, Matrix4x4 m)
            {
                var vertexOffset = this.m_verticies.Count;

                this.m_verticies.AddRange(mesh.vertices);
                this.m_uvs.AddRange(mesh.uv);

                for (int i = vertexOffset; i < this.m_verticies.Count; i++)
                {
                    this.m_verticies[i] = m.MultiplyPoint3x4(this.m_verticies[i]);
                }

                var startTri = this.m_triangles.Count;
                this.m_triangles.AddRange(mesh.triangles);

                for (int i = startTri; i < this.m_triangles.Count; i++)
                {
                    this.m_triangles[i] = this.m_triangles[i] + vertexOffset;
                }
            }

            /// <summary>
            /// Same index shifting, but with no transform. With asSubMesh set, a descriptor covers
            /// the appended indices. For example, 6 existing indices plus 3 appended give the range
            /// (6, 3).
            /// </summary>
            public void AppendMesh(MeshData meshData, bool asSubMesh)
            {
                var vertexOffset = this.m_verticies.Count;

                this.m_verticies.AddRange(meshData.m_verticies);
                this.m_uvs.AddRange(meshData.m_uvs);

                var startTri = this.m_triangles.Count;
                this.m_triangles.AddRange(meshData.m_triangles);

                for (int i = startTri; i < this.m_triangles.Count; i++)
                {
                    this.m_triangles[i] = this.m_triangles[i] + vertexOffset;
                }

                if (asSubMesh == true)
                {
                    var subMeshDesc = new SubMeshDescriptor(startTri, meshData.m_triangles.Count);
                    this.m_submeshes.Add(subMeshDesc);
                }
            }

            /// <summary>
            /// Vertices are assigned before triangles so the indices are in range. Normals and
            /// bounds are computed before the submesh layout is applied. Unity meshes use 16-bit
            /// indices by default, so the combined vertex count must stay within 65535.
            /// </summary>
            public Mesh GetMesh()
            {
                var mesh = new Mesh();
                mesh.vertices = this.m_verticies.ToArray();
                mesh.uv = this.m_uvs.ToArray();
                mesh.triangles = this.m_triangles.ToArray();
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                mesh.subMeshCount = this.m_submeshes.Count;

                for (int i = 0; i < this.m_submeshes.Count; i++)
                {
                    mesh.SetSubMesh(i, this.m_submeshes[i]);
                }

                return mesh;
            }
        }

        /// <summary>
        /// Builds one PN per distinct exact position in the roads route. A node first created as a
        /// neighbour stub gets its connections when its own route node is reached. Two route nodes
        /// at the same position hit the double-connecting assert. Each lookup is a linear Find, so
        /// the cost grows quadratically with node count.
        /// </summary>
        List<PN> GetRoadsRoute()
        {
            var route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Roads);

            List<PN> nodes = new List<PN>(route.nodes.Count);
            foreach (var node in route.nodes)
            {
                var pathNodePosition = (Vector3)node.position;
                var pn = nodes.Find(item => (Vector3)item.position == pathNodePosition);
                if (pn == null)
                {
                    pn = new PN(node, nodes);
                    nodes.Add(pn);
                }
                else
                {
                    pn.SetupConnections(node, nodes);
                }
            }

            return nodes;
        }

        byte[] GetRoadsRouteBinary()
        {
            List<PN> nodes = this.GetRoadsRoute();

            // BinaryFormatter preserves object identity, so a PN referenced by many connections is
            // written once. The stream capacity is only a size hint.
            BinaryFormatter bf = new BinaryFormatter();
            var stream = new MemoryStream(nodes.Count * 32);
            bf.Serialize(stream, nodes);

            return stream.ToArray();
        }

        public static List<PathNode> LoadNodesFromAsset(TextAsset textAsset)
        {
            // The asset text must be Base64 of the bytes produced by the binary route serializer.
            return NewRoadBuilderManager.LoadNodesFromBinary(Convert.FromBase64String(textAsset.text));
        }

        public static List<PathNode> LoadNodesFromBinary(byte[] bytes)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new RouteNodesBinder();
            var stream = new MemoryStream(bytes);
            // If the root object is not a List<PN>, nodes is null and the next line throws.
            var nodes = bf.Deserialize(stream) as List<PN>;

            List<PathNode> routeNodes = new List<PathNode>(nodes.Count);
            // ConstructNode recurses through connections and skips nodes already built, so each PN
            // yields one PathNode in the order it was first reached.
            foreach (var node in nodes)
            {
                node.ConstructNode(routeNodes);
            }

            return routeNodes;
        }

        /// <summary>
        /// Limits deserialization to the route record types. A type name that fails to resolve, or
        /// any other type, raises SerializationException.
        /// </summary>
        private sealed class RouteNodesBinder : SerializationBinder
        {
            static readonly Type[] s_allowedTypes =
            {
                typeof(List<PN>),
                typeof(PN),
                typeof(PN[]),
                typeof(PNC),
                typeof(PNC[]),
                typeof(SerializableVector3),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type != null && Array.IndexOf(s_allowedTypes, type) >= 0)
                {
                    return type;
                }

                throw new SerializationException(string.Format("Type {0} is not allowed in route data", typeName));
            }
        }

        /// <summary>
        /// Serialized edge: the neighbour PN and the weight passed to PathNode.AddConnection.
        /// </summary>
        [Serializable]
        struct PNC
        {
            public PN node;
            public float weight;
            public PNC(PN node, float weight)
            {
                this.node = node;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Serialized node with a position and outgoing edges. The non-serialized fields hold the
        /// rebuilt PathNode and guard against building it twice.
        /// </summary>
        [Serializable]
        class PN
        {
            [System.NonSerialized]
            bool m_isConstructed;

            [System.NonSerialized]
            PathNode m_pathNode;

            public NewRoadBuilderManager.PNC[] connections;
            public SerializableVector3 position;

            /// <summary>
            /// Stub constructor used for neighbours. Connections stay null until SetupConnections
            /// runs for this node.
            /// </summary>
            public PN(PathNode pathNode)
            {
                this.position = pathNode.position;
            }

            public PN(PathNode pathNode, List<PN> nodes) : this(pathNode)
            {
                this.position = pathNode.position;
                this.SetupConnections(pathNode, nodes);
            }

            /// <summary>
            /// The array is sized to the neighbour count. Each neighbour is matched to an existing
            /// PN by exact position, or a stub is added to the shared list so later route nodes
            /// reuse it.
            /// </summary>
            public void SetupConnections(PathNode pathNode, List<PN> nodes)
            {
                if (this.connections != null)
                {
                    Debug.Assert(false, "Double connecting");
                }

                this.connections = new NewRoadBuilderManager.PNC[pathNode.nearestNodesInfo.Count];
                int i = 0;
                foreach (var node in pathNode.nearestNodesInfo)
                {
                    var relativePathNodePosition = (Vector3)node.pathNode.position;
                    var pn = nodes.Find(item => (Vector3)item.position == relativePathNodePosition);
                    if (pn == null)
                    {
                        pn = new PN(node.pathNode);
                        nodes.Add(pn);
                    }

                    this.connections[i++] = new NewRoadBuilderManager.PNC(pn, node.weight);
                }
            }

            /// <summary>
            /// The node is marked constructed before recursing, so cycles terminate. With A↔B, A
            /// recurses into B, and B links back to A's already created PathNode. Nodes and edges
            /// are all tagged RoadStaff. Very long chains recurse deeply.
            /// </summary>
            public void ConstructNode(List<PathNode> newNodes)
            {
                if (this.m_isConstructed)
                {
                    return;
                }

                this.m_pathNode = new PathNode(PathNode.Mask.RoadStaff, this.position);
                this.m_isConstructed = true;
                newNodes.Add(this.m_pathNode);

                foreach (var it in this.connections)
                {
                    if (it.node.m_isConstructed == false)
                    {
                        it.node.ConstructNode(newNodes);
                    }

                    this.m_pathNode.AddConnection(it.node.m_pathNode, PathNode.Mask.RoadStaff, it.weight);
                }
            }
        }

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();
        }
    }
}
