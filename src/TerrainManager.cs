/*
 * Builds and runs the playable ground: the zone outline, the land pieces that are owned or for
 * sale, the fence and grid around owned land, generated trees, fixed buildings and player-placed
 * decorations. NewGame and LoadGame run the same chain: SetupTerrain picks the mode's shape
 * creators, InitLandPieces splits pieces into owned and for-sale, CreateLandPieces unions owned
 * polygons into the current world shape and its holes, CreateFence meshes that outline, and then
 * trees, buildings and decorations are spawned. The world shape and holes then answer placement
 * and obstacle queries from the construction system. PurchaseLand reruns the land and fence steps
 * whenever ownership changes.
 */
using ClipperLib;
using EarCutLib;
using ExtensionMethods;
using Geometry;
using DrateLix;
using DrateLix.Builders;
using DrateLix.Commands;
using DrateLix.Core;
using DrateLix.Structures;
using DrateLix.Utilities;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Extensions;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = DrateLix.Core.Random;

/// <summary>
/// Awake registers this instance with DependencyResolver and Start registers it as a constructor,
/// so PurchaseLandCommand and other code reach it through
/// DependencyResolver.Get&lt;TerrainManager&gt;() rather than through a reference.
/// </summary>
public class TerrainManager : MonoBehaviour, ISaveData, IConstructor, IConstructionTarget, IShapedObject, InputManager.IInputZoneResolver {
    /// <summary>
    /// Prefab names, not paths: GenerateTrees picks one per tree, and CreateElements adds
    /// Global.BackgroundElementsPrefabPath in front when it has to load one.
    /// </summary>
    [SerializeField]
    List<string> m_treePrefabs;

    /// <summary>
    /// Saved state, handed out by SaveGame and replaced whole by NewGame or LoadGame; most methods
    /// below read it, so they must run after one of those two.
    /// </summary>
    TerrainManagerEntity m_entity;

    /// <summary>
    /// Filled only by GenerateRandomBackgroundUsingPolylines; each fragment's entity is also added
    /// to m_entity.fragments.
    /// </summary>
    List<TerrainFragment> m_fragments;

    /// <summary>
    /// Spawned tree elements; removed trees go back to m_treesCache rather than being destroyed.
    /// </summary>
    List<TerrainElement> m_trees;

    List<TerrainElement> m_buildings;

    List<TerrainElement> m_decorations;

    /// <summary>
    /// Each group is the union of decorations whose shapes touch, registered with the construction
    /// manager as a single object; CreateDecorations replaces this list.
    /// </summary>
    [SerializeField]
    List<DecorationsGroup> m_decorationGroups;

    /// <summary>
    /// Container where all world decorations will be created
    /// </summary>
    [SerializeField]
    GameObject m_decorationsContrainer;

    /// <summary>
    ///  Container where all purchased land pieces object will be created
    /// </summary>
    [SerializeField]
    GameObject m_landPiecesContrainer;

    /// <summary>
    /// Parent of the fence objects built around holes; CreateFence clears its children before
    /// rebuilding them.
    /// </summary>
    [SerializeField]
    GameObject m_fencesContrainer;

    GameObject m_treesContainer;

    /// <summary>
    /// The three ground layer prefabs are handed to TerrainFragment.GenerateFragment for every
    /// background fragment.
    /// </summary>
    [SerializeField]
    GameObject m_groundLayer1Prefab;

    [SerializeField]
    GameObject m_groundLayer2Prefab;

    [SerializeField]
    GameObject m_groundLayer3Prefab;

    /// <summary>
    /// Both planes are scaled to m_worldSize by SetupGroundPlane.
    /// </summary>
    [SerializeField]
    GameObject m_baseGroundPlane;

    [SerializeField]
    GameObject m_groundMaskPlane;

    /// <summary>
    /// Unity terrain whose tree instances DestroyElementInPolygon(Shape) filters; OnDestroy writes
    /// the copy made in Awake back.
    /// </summary>
    [SerializeField]
    Terrain m_terrain;

    [SerializeField]
    Transform m_staticContainer;

    /// <summary>
    /// Looked up by game mode name in SetupTerrain, and by the "OldZone" name in LoadGame for saves
    /// that have no land pieces.
    /// </summary>
    [SerializeField]
    TerrainSettings m_terrainSettings;

    /// <summary>
    /// Pool of element objects keyed by prefab name, shared by trees and buildings.
    /// </summary>
    [SerializeField]
    NamedGameObjectsCache m_treesCache;

    public GameObject m_forestAmbience;
    public GameObject m_forestParent;

    /// <summary>
    /// Applied to the base ground plane's renderer together with sorting order -1.
    /// </summary>
    public static string TerrainSortingLayerName = "Terrain";

    /// <summary>
    /// Outline of the cutout creator, or of the zone creator when there is no cutout; falls back to
    /// the world shape, and GetCutoutShape returns it.
    /// </summary>
    private Shape m_cutoutShape;

    /// <summary>
    /// Full zone outline from CalculateWorldShape, either m_shapeCreator's points or an m_worldSize
    /// rectangle; unlike m_currentWorldShape it does not depend on which land is owned.
    /// </summary>
    private Shape m_shape;

    /// <summary>
    /// Each of these two meshes is destroyed before its replacement is generated, so only one of
    /// each exists at a time.
    /// </summary>
    private Mesh m_borderMesh;
    private Mesh m_terrainCutoutMesh;

    /// <summary>
    /// Both creators are replaced in SetupTerrain from the mode's zone prefab, the cutout one from
    /// its "CutOutZone" child.
    /// </summary>
    [SerializeField]
    private ShapeCreator m_shapeCreator;

    [SerializeField]
    ShapeCreator m_cutoutShapeCreator;

    [SerializeField]
    MeshFilter m_terrainPolygonFilter;

    /// <summary>
    /// Its shared mesh is the cross-section swept along the path in GenerateFence.
    /// </summary>
    [SerializeField]
    MeshFilter m_fenceShapeMesh;

    /// <summary>
    /// These two objects host the ExtrudeOnClick component that GenerateFence and
    /// GenerateTerrainCutout add on first use.
    /// </summary>
    [SerializeField]
    GameObject m_fenceObject;

    [SerializeField]
    GameObject m_terrainCutoutObject;

    [SerializeField]
    MeshFilter m_grassPolygonFilter;

    /// <summary>
    /// Receives the same mesh instance as m_grassPolygonFilter, not a copy.
    /// </summary>
    [SerializeField]
    MeshFilter m_grassSolidPolygonFilter;

    [SerializeField]
    Projector m_gridProjector;

    /// <summary>
    /// Rebuilt in place by CreateFence, and created there if nothing is assigned.
    /// </summary>
    [SerializeField]
    Mesh m_worldGridPolygon;

    /// <summary>
    /// Copy of the terrain's tree instances taken in Awake, so OnDestroy can put back trees removed
    /// at runtime.
    /// </summary>
    List<TreeInstance> m_treeInstances;

    public List<string> treePrefabs { get { return m_treePrefabs; } }

    /// <summary>
    /// Ordered points of a polyline; GenerateForestEmitters places ambience objects along each
    /// segment.
    /// </summary>
    public List<Vector3> forestEmitters;

    /// <summary>
    /// Set from m_gridProjector in Awake so other code can reach the grid projector without a
    /// TerrainManager reference.
    /// </summary>
    public static Projector projector;

    /// <summary>
    /// Hole fence meshes owned here; every CreateFence destroys and clears them.
    /// </summary>
    List<Mesh> m_fenceMeshes = new List<Mesh>();

    public bool ignoreWorldBounds {
        get; set;
    } = true;

    public Projector gridProjector { get { return m_gridProjector; } }

    /// <summary>
    /// Half the side of the square whose four corners IsInside tests.
    /// </summary>
    [SerializeField]
    float m_size = 5.0f;

    /// <summary>
    /// Owned-land outline at y = 0, rotated by CreateLandPieces to start at a zone vertex; the main
    /// fence is swept along it and GenerateTrees uses it as a bound.
    /// </summary>
    List<Vector3> m_currentWorldPolygon = new List<Vector3>();

    /// <summary>
    /// Holes left inside the owned-land union; they are obstacles for placement, are excluded by
    /// IsPointInZone and IsShapeInZone, and each gets its own fence.
    /// </summary>
    List<PolygonShapedObject> m_worldHoles = new List<PolygonShapedObject>();
    public List<PolygonShapedObject> worldHoles { get { return m_worldHoles; } }

    /// <summary>
    /// Set from the mode's external roads; GenerateTrees skips points inside the roads polygon
    /// unless they also fall inside one of the tree hole polygons.
    /// </summary>
    FastShape m_roadsShapePolygon;
    FastShape[] m_treeHolePolygons;

    /// <summary>
    /// Used by the rectangle fallback in CalculateWorldShape, by SetupGroundPlane and by the
    /// background fragment layout.
    /// </summary>
    Vector2 m_worldSize = new Vector2(6000, 6000);

    int m_fragmentsCount = 7;

    int m_linesCount = 8;

    int m_treesCount = 400;

    /// <summary>
    /// Only pieces that can be bought; owned land has no LandPiece object and appears as the world
    /// shape instead.
    /// </summary>
    public IReadOnlyList<LandPiece> landPieces { get { return m_landPiecesObjects; } }

    ConstructionManager m_constructionManager;

    /// <summary>
    /// Resolved on first use, since Start and OnDestroy need it and it may not be registered when
    /// this object is created.
    /// </summary>
    public ConstructionManager constructionManager {
        get {
            return m_constructionManager ?? (m_constructionManager = DependencyResolver.Get<ConstructionManager>());
        }
    }

    /// <summary>
    /// Owned and for-sale pieces, both rebuilt from the entity's purchasedLands by InitLandPieces.
    /// </summary>
    List<ShapeMarkup.ShapePiece> m_purchasedLands;

    List<ShapeMarkup.ShapePiece> m_availableForPurchaseLands;

    public Dictionary<string, Settings.LandPieceSettingsCommon> landSettings {
        get { return m_entity.landSettings; }
    }

    /// <summary>
    /// Spacing materials used by GenerateLandPieceArea, read in Awake from the ObjectsContainer.
    /// </summary>
    SpacingAreaLense.Config m_config;

    /// <summary>
    /// Inits field values without processing them (ex. without spawning some objects)
    /// </summary>
    public void InitializeParameters(Vector2 size, int fragmentsCount, int linesCount, int treesCount) {
        m_worldSize = size;
        m_fragmentsCount = fragmentsCount;
        m_linesCount = linesCount;
        m_treesCount = treesCount;
        // Recomputed because the rectangle fallback in CalculateWorldShape depends on m_worldSize.
        m_shape = CalculateWorldShape();
    }

    /// <summary>
    /// Owned-land outline; null until CreateLandPieces gets a union result, and returned by
    /// GetWorldShape and GetShape.
    /// </summary>
    Shape m_currentWorldShape;

    /// <summary>
    /// Created fresh in SetupTerrain; CreateLandPieces clears and refills it.
    /// </summary>
    List<LandPiece> m_landPiecesObjects;

    /// <summary>
    /// Registers with DependencyResolver first so later lookups, including ones made during this
    /// frame's Start calls, can find this instance.
    /// </summary>
    private void Awake() {
        DependencyResolver.Add(this);
        m_shape = CalculateWorldShape();
        projector = m_gridProjector;

        if(m_terrain != null) {
            // Copies the array so that removals made later through terrainData do not reach this
            // list.
            m_treeInstances = new List<TreeInstance>(m_terrain.terrainData.treeInstances);
        }

        ObjectsContainer objectsContainer = DependencyResolver.Get<ObjectsContainer>();
        m_config = objectsContainer.landPiecesConfigObject.config;
    }

    private void Start() {
        constructionManager.RegisterConstructor(this);
        constructionManager.PlaceNewObjectEvent += PlaceNewObjectEvent;
        TreesDensitySettings.UpdateEvent += TreesDensityChanged;
    }

    /// <summary>
    /// Hides every spawned tree and regenerates them; GenerateTrees reads
    /// TreesDensitySettings.densityValue itself, so the density argument is not used directly.
    /// </summary>
    private void TreesDensityChanged(TreesDensitySettings.Density density) {
        foreach(TerrainElement t in m_trees) {
            m_treesCache.HideGameObject(t.entity.elementPrefab, t.gameObject);
        }
        m_trees.Clear();
        CreateTrees(GenerateTrees());
    }

    /// <summary>
    /// When a newly placed object has a shape, Unity terrain trees under its default-layer shape
    /// are removed so they do not poke through it.
    /// </summary>
    private void PlaceNewObjectEvent(ObjectEditor newObject, ulong entityId) {
        IShapedObject shapedObject = newObject.gameObject.GetComponent<IShapedObject>();
        if(shapedObject != null) {
            DestroyElementInPolygon(shapedObject.GetShape(ShapeLayer.Default));
        }
    }

    /// <summary>
    /// Writing the saved instances back undoes the removals DestroyElementInPolygon(Shape) made to
    /// the terrain data during play.
    /// </summary>
    private void OnDestroy() {
        DependencyResolver.Remove<TerrainManager>(this);
        if(m_terrain != null) {
            m_terrain.terrainData.treeInstances = m_treeInstances.ToArray();
        }
        constructionManager.PlaceNewObjectEvent -= PlaceNewObjectEvent;
        TreesDensitySettings.UpdateEvent -= TreesDensityChanged;
    }

    /// <summary>
    /// Lays m_linesCount rows of m_fragmentsCount fragments, each row following its own random
    /// polyline.
    /// </summary>
    void GenerateRandomBackgroundUsingPolylines() {
        m_fragments = new List<TerrainFragment>();

        SetupGroundPlane();

        // Rows start 150 units inside the bottom-left corner; with a 6000 by 6000 world the start
        // is (-2850, -2850) and rows are 6000 / 8 = 750 apart.
        Vector2 startPoint = new Vector2(-m_worldSize.x / 2 + 150, -m_worldSize.y / 2 + 150);

        float scaleX = m_worldSize.x / m_fragmentsCount;
        float offsetPerLine = m_worldSize.y / m_linesCount;
        Vector2[] linePoints;
        float[] rotationZOffsets;

        for(int l = 0; l < m_linesCount; l++) {
            // The polyline gets m_fragmentsCount + 1 points, one more than the fragments, so the
            // loop below can use points 1 through m_fragmentsCount.
            linePoints = Geometry.Utils.GenerateRandomPolyline(startPoint, 0, new Geometry.Utils.Range<float>(scaleX / 2.5f, scaleX), new Geometry.Utils.Range<float>(-5.0f, 15.0f), m_fragmentsCount + 1, null, out rotationZOffsets);
            for(int i = 0; i < m_fragmentsCount; i++) {
                TerrainFragment fragment = TerrainFragment.GenerateFragment(3, m_groundLayer1Prefab, m_groundLayer2Prefab, m_groundLayer3Prefab);

                fragment.transform.SetParent(transform, false);

                // Index i + 1 skips the row's start point, so no fragment sits exactly on
                // startPoint.
                fragment.transform.position = Geometry.Utils.v3Fromv2(linePoints[i + 1]);

                m_entity.fragments.Add(fragment.entity);
                m_fragments.Add(fragment);
            }

            startPoint.y += offsetPerLine;
        }
    }

    /// <summary>
    /// Returns zone of the world we play in.
    /// </summary>
    /// <returns>World zone, represented as polygon.</returns>
    public Shape GetWorldShape() {
        return m_currentWorldShape;
    }

    /// <summary>
    /// Places ambience objects about every 200 units along each segment of the forestEmitters
    /// polyline, parented to m_forestParent.
    /// </summary>
    void GenerateForestEmitters() {
        if(forestEmitters == null || forestEmitters.Count == 0) {
            Debug.LogWarning("no forest emitters");
            return;
        }

        Vector3 previousPoint = forestEmitters[0];

        for(int i = 1; i < forestEmitters.Count; i++) {
            Vector3 curPoint = forestEmitters[i];

            Vector3 direction = curPoint - previousPoint;

            float count = direction.magnitude / 200.0f;

            // Dividing by count rescales the segment to a 200-unit step; a 500-unit segment gives
            // count 2.5, and the loop places objects 200 and 400 units along it, so the segment's
            // own end point gets none.
            Vector3 tempDir = (direction / count);

            Vector3 tempPoint = previousPoint;
            Debug.Log(count);

            for(int f = 1; f <= count; f++) {
                tempPoint += tempDir;

                GameObject temp = Instantiate(m_forestAmbience, tempPoint, Quaternion.identity);
                temp.transform.parent = m_forestParent.transform;
            }

            previousPoint = curPoint;
        }
    }

    /// <summary>
    /// Builds a named object under parent that draws mesh with material; CreateFence uses it for
    /// each hole fence.
    /// </summary>
    static GameObject CreateMeshObject(string objectName, Transform parent, Mesh mesh, Material material) {
        GameObject go = new GameObject(objectName);
        go.transform.SetParent(parent);
        go.GetOrCreateComponent<MeshRenderer>().sharedMaterial = material;
        go.GetOrCreateComponent<MeshFilter>().mesh = mesh;
        return go;
    }

    /// <summary>
    /// Must run after CreateLandPieces, since it reads m_currentWorldPolygon, m_currentWorldShape
    /// and m_worldHoles.
    /// </summary>
    void CreateFence() {
        if(m_borderMesh != null) {
            Destroy(m_borderMesh);
        }
        // The outer fence is built as an open path, while hole fences below are closed.
        m_borderMesh = GenerateFence(m_currentWorldPolygon, false);

        // The outer fence is drawn by this object's own renderer, and its material is reused for
        // the hole fence objects.
        var meshRenderer = gameObject.GetOrCreateComponent<MeshRenderer>();
        gameObject.GetOrCreateComponent<MeshFilter>().mesh = m_borderMesh;

        m_fencesContrainer.transform.Clear();

        //create meshes for holes
        foreach(Mesh m in m_fenceMeshes) {
            Object.Destroy(m);
        }
        m_fenceMeshes.Clear();

        int holeCounter = 1;

        List<List<Vector2>> mask = new List<List<Vector2>>();
        foreach(PolygonShapedObject p in m_worldHoles) {
            Shape holeShape = p.GetShape(ShapeLayer.Default);
            // Each hole outline is also collected into mask, so the grid triangulation below
            // leaves the holes uncovered.
            mask.Add(holeShape.mutablePoints);

            List<Vector3> extrudedMeshPoints = Geometry.Utils.ConvertPoints(holeShape.mutablePoints, (Vector2 v2) => {
                return v2.ToV3(0);
            });

            // Reversed so the hole path runs in the opposite direction to its stored points before
            // the fence is swept along it.
            extrudedMeshPoints.Reverse();

            Mesh m = GenerateFence(extrudedMeshPoints, true);
            m_fenceMeshes.Add(m);

            CreateMeshObject($"HoleFence {holeCounter++}", m_fencesContrainer.transform, m, meshRenderer.sharedMaterial);
        }
        List<Vector2> shape = new List<Vector2>();

        // Triangulates the owned outline with the holes cut out; shape receives the vertex
        // positions that the returned indices point into.
        int[] indices = EarCut.triangulate(m_currentWorldShape.mutablePoints, ref shape, mask);
        if(m_worldGridPolygon == null) {
            m_worldGridPolygon = new Mesh();
        }
        m_worldGridPolygon.Clear();
        m_worldGridPolygon.vertices = Geometry.Utils.ConvertPoints(shape, (Vector2 v2) => {
            return v2.ToV3(0);
        }).ToArray();
        m_worldGridPolygon.triangles = indices;
        m_worldGridPolygon.RecalculateBounds();
        m_worldGridPolygon.RecalculateNormals();

        MeshFilter meshFilter = m_gridProjector.transform.parent.gameObject.GetComponent<MeshFilter>();
        meshFilter.mesh = m_worldGridPolygon;
        int gridStep = (int)Global.gridStep;
        // UVs repeat once per grid step, so the grid texture lines up with Global.gridStep.
        PolygonTiler.SetupMeshFilterUVsForTileAngle(meshFilter, m_currentWorldShape.mutablePoints, new Vector2(gridStep, gridStep), 0);

        SetupGrid(gridStep);
    }

    /// <summary>
    /// Centres the grid projector over the owned area's bounds, snapped to whole grid steps. With
    /// step 10, a centre x of 1234.5 becomes 1230, and -1234.5 becomes -1230 because the int cast
    /// truncates toward zero.
    /// </summary>
    public void SetupGrid(int gridStep) {
        Rect rect = Geometry.Utils.PolygonBounds(m_currentWorldShape.mutablePoints);
        Vector3 pos = rect.center.ToV3(m_gridProjector.transform.position.y);
        pos.x = (int)(pos.x / gridStep) * gridStep;
        pos.z = (int)(pos.z / gridStep) * gridStep;
        m_gridProjector.transform.position = pos;
    }

    /// <summary>
    /// Sweeps the fence profile along shape, splitting each edge into segments of about maxDistance
    /// units; expects at least one point, since shape[0] is read first.
    /// </summary>
    Mesh GenerateFence(List<Vector3> shape, bool closed) {
        ExtrudeOnClick eoc = m_fenceObject.GetComponent<ExtrudeOnClick>();
        if(eoc == null) {
            eoc = m_fenceObject.AddComponent<ExtrudeOnClick>();
        }

        float maxDistance = 10;
        List<ExtrudeOnClick.PathPoint> _pathPoints = new List<ExtrudeOnClick.PathPoint>(shape.Count);

        Vector3 prev = shape[0];
        ExtrudeOnClick.PathPoint cp = new ExtrudeOnClick.PathPoint(prev, 1);
        _pathPoints.Add(cp);

        for(int i = 1; i < shape.Count; i++) {
            var currentPosition = shape[i];
            var direction = currentPosition - prev;
            // Segment count is floor(length / 10) with a floor of 1: a 25-unit edge gives 2
            // segments and a 5-unit edge gives 1.
            int lastCount = maxDistance > 0 ? Mathf.FloorToInt(direction.magnitude / maxDistance) : 1;
            if(lastCount == 0) {
                lastCount = 1;
            }

            // Reached only once: after the last point, i is set to -1 and the loop increment
            // brings it to 0, so the edge from the last point back to the first is measured and
            // stored on the first path point. For (0,0,0), (25,0,0), (25,0,5) the counts are 2, 1
            // and then 2 for the closing edge of about 25.5 units.
            if(i == 0) {
                cp = _pathPoints[0];
                cp.segmentsCount = lastCount;
                _pathPoints[0] = cp;
                break;
            } else {
                cp = new ExtrudeOnClick.PathPoint(currentPosition, lastCount);
                _pathPoints.Add(cp);
                prev = currentPosition;
            }

            if(i == shape.Count - 1) {
                i = -1;
            }
        }

        var triangleIndices = new List<int>();
        // When the profile mesh yields manifold edges, they are passed to the extrusion; otherwise
        // the overload without edges is used.
        MeshExtrusion.Edge[] edges = ExtrudeOnClick.BuildManifoldEdgesForMesh(m_fenceShapeMesh.sharedMesh, true);
        ExtrudeOnClick.JointStyle jointStyle = ExtrudeOnClick.JointStyle.None;

        ExtrudeOnClick.MeshData meshData;
        if(edges == null) {
            meshData = eoc.ExtrudeMeshAlongPath(m_fenceShapeMesh.sharedMesh, _pathPoints, closed, jointStyle, triangleIndices);
        } else {
            meshData = eoc.ExtrudeMeshAlongPath(m_fenceShapeMesh.sharedMesh, edges, _pathPoints, closed, jointStyle, triangleIndices);
        }

        return meshData.generatedMesh;
    }

    /// <summary>
    /// Builds the wall mesh around the cutout zone by sweeping a one-edge profile along the closed
    /// point path with corner joints.
    /// </summary>
    Mesh GenerateTerrainCutout(List<Vector3> shape) {
        ExtrudeOnClick eoc = m_terrainCutoutObject.GetComponent<ExtrudeOnClick>();
        if(eoc == null) {
            eoc = m_terrainCutoutObject.AddComponent<ExtrudeOnClick>();
        }

        // A negative maxDistance makes every segment count 1, so each edge of the path is extruded
        // as a single piece.
        float maxDistance = -1;
        List<ExtrudeOnClick.PathPoint> _pathPoints = new List<ExtrudeOnClick.PathPoint>(shape.Count);

        Vector3 prev = shape[0];
        ExtrudeOnClick.PathPoint cp = new ExtrudeOnClick.PathPoint(prev, 1);
        _pathPoints.Add(cp);

        for(int i = 1; i < shape.Count; i++) {
            var currentPosition = shape[i];
            var direction = currentPosition - prev;
            int lastCount = maxDistance > 0 ? Mathf.FloorToInt(direction.magnitude / maxDistance) : 1;
            if(lastCount == 0) {
                lastCount = 1;
            }

            if(i == 0) {
                cp = _pathPoints[0];
                cp.segmentsCount = lastCount;
                _pathPoints[0] = cp;
                break;
            } else {
                cp = new ExtrudeOnClick.PathPoint(currentPosition, lastCount);
                _pathPoints.Add(cp);
                prev = currentPosition;
            }

            if(i == shape.Count - 1) {
                i = -1;
            }
        }

        var triangleIndices = new List<int>();
        Mesh profile = new Mesh();
        // The profile's edge runs from the path point straight down 100 units, with UVs from zero
        // to down.
        profile.vertices = new Vector3[] { Vector3.zero, Vector3.down * 100};
        profile.uv = new Vector2[] { Vector2.zero, Vector2.down};
        MeshExtrusion.Edge[] edges = new MeshExtrusion.Edge[] { new MeshExtrusion.Edge(1, 0) };

        ExtrudeOnClick.JointStyle jointStyle = ExtrudeOnClick.JointStyle.Corner;

        ExtrudeOnClick.MeshData meshData = eoc.ExtrudeMeshAlongPath(profile, edges, _pathPoints, true, jointStyle, triangleIndices);

        return meshData.generatedMesh;
    }

    /// <summary>
    /// Builds a flat polygon mesh from the creator's points at its plane height and tiles UVs in
    /// 40-unit cells.
    /// </summary>
    void GenerateGrass(MeshFilter grassMeshFilter, ShapeCreator shapeCreator, Shape shape) {
        Mesh grassMeshPolygon = new Mesh();

        MeshUtils.Generate(grassMeshPolygon, shapeCreator.points, new Vector3(0, shapeCreator.shapePlaneHeight, 0));
        grassMeshFilter.mesh = grassMeshPolygon;

        PolygonTiler.SetupMeshFilterUVsForTileSnapping(grassMeshFilter, shape.mutablePoints, new Vector2(40, 40), 40);
    }

    /// <summary>
    /// Regenerates the cutout wall mesh, the terrain and grass polygon meshes and the cutout shape,
    /// and returns the world shape; SetupTerrain and InitializeParameters call it after changing
    /// what it reads.
    /// </summary>
    private Shape CalculateWorldShape() {
        if(m_cutoutShapeCreator != null) {
            if(m_terrainCutoutMesh != null) {
                Object.Destroy(m_terrainCutoutMesh);
            }
            m_terrainCutoutMesh = GenerateTerrainCutout(m_cutoutShapeCreator.points);
        }

        Shape shape;
        if(m_shapeCreator != null) {
            // Without a cutout creator, the zone creator also serves as the cutout outline.
            ShapeCreator cutoutZoneCreator = m_cutoutShapeCreator ?? m_shapeCreator;
            m_cutoutShape = new Shape(Geometry.Utils.ConvertPoints(cutoutZoneCreator.points, (Vector3 v3) => {
                return v3.ToV2();
            }));

            // Three points are the fewest that make a fillable polygon, so the polygon and grass
            // meshes are skipped below that.
            if(cutoutZoneCreator.points.Count > 2) {
                Mesh terrainMeshPolygon = new Mesh();

                MeshUtils.Generate(terrainMeshPolygon, cutoutZoneCreator.points, new Vector3(0, cutoutZoneCreator.shapePlaneHeight, 0));
                m_terrainPolygonFilter.mesh = terrainMeshPolygon;

                PolygonTiler.SetupMeshFilterUVsForTileSnapping(m_terrainPolygonFilter, m_cutoutShape.mutablePoints, new Vector2(20, 20), 20);

                GenerateGrass(m_grassPolygonFilter, cutoutZoneCreator, m_cutoutShape);
                m_grassSolidPolygonFilter.mesh = m_grassPolygonFilter.mesh;
            }
            

            shape = new Shape(Geometry.Utils.ConvertPoints(m_shapeCreator.points, (Vector3 v3) => {
                return v3.ToV2();
            }));
        } else {
            // With no zone creator the world is an origin-centred rectangle; a 6000 by 6000 size
            // gives corners at ±3000.
            shape = new Shape(new List<Vector2> {
                new Vector2(-m_worldSize.x / 2, -m_worldSize.y / 2),
                new Vector2(m_worldSize.x / 2, -m_worldSize.y / 2),
                new Vector2(m_worldSize.x / 2, m_worldSize.y / 2),
                new Vector2(-m_worldSize.x / 2, m_worldSize.y / 2)
            });
        }

        if(m_terrainCutoutMesh != null) {
            if(m_terrainCutoutObject.gameObject.GetComponent<MeshRenderer>() == null) {
                m_terrainCutoutObject.gameObject.AddComponent<MeshRenderer>();
            }
            MeshFilter meshFilter = m_terrainCutoutObject.gameObject.GetComponent<MeshFilter>();
            if(meshFilter == null) {
                meshFilter = m_terrainCutoutObject.gameObject.AddComponent<MeshFilter>();
            }
            meshFilter.mesh = m_terrainCutoutMesh;
        }

        // Keeps GetCutoutShape from returning null when no zone creator was set.
        if(m_cutoutShape == null) {
            m_cutoutShape = shape;
        }
        return shape;
    }

    /// <summary>
    /// Produces tree entities on a grid inside the cutout zone, jittered, snapped to terrain height
    /// and kept off roads. Needs SetupTerrain and CreateLandPieces to have run, since it reads
    /// m_cutoutShapeCreator and m_currentWorldPolygon.
    /// </summary>
    public List<TerrainElement.TerrainElementEntity> GenerateTrees() {
        List<TerrainElement.TerrainElementEntity> trees = new List<TerrainElement.TerrainElementEntity>();
        int densityValue = TreesDensitySettings.densityValue;

        // Points go to IntPoint at 10 times scale, and grid points come back divided by 10 below.
        List<IntPoint> cutoutShapePoints = Geometry.Utils.ConvertPoints(m_cutoutShapeCreator.points, (v3) => {
            return new IntPoint(v3.x * 10, v3.z * 10);
        });
        List<IntPoint> worldPolygon = Geometry.Utils.ConvertPoints(m_currentWorldPolygon, (v3) => {
            return new IntPoint(v3.x * 10, v3.z * 10);
        });
        var rnds = PolygonTiler.GenerateGridPoints(cutoutShapePoints, worldPolygon, densityValue, densityValue, false);

        // Seeded from the saved seed, so the same layout, density and road polygons give the same
        // trees on every load.
        Random random = new Random(m_entity.seed);

        // densityValue / 10 is integer division: a density of 45 gives 4, then 4 / √2 / 2 ≈ 1.41,
        // and each tree moves between 0.71 and 1.41 units in a random direction.
        float offset = densityValue / 10 / Mathf.Sqrt(2) / 2;

        Debug.Log($"trees generated - {rnds.Length}");

        float angleOldValue = random.FromRange(-90, 90);
        
        int rndX = rnds.GetUpperBound(0);
        int rndY = rnds.GetUpperBound(1);
        var terrain = Terrain.activeTerrain;
        for(int x = 0; x < rndX; x++) {
            for(int y = 0; y < rndY; y++) {
                if(rnds[x, y].Item2) {
                    float angle = random.FromRange(0, 1) * Mathf.PI * 2;
                    var posOffset = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * random.FromRange(offset / 2, offset);
                    Vector3 pos = (rnds[x, y].Item1 / 10 + posOffset).ToV3(0);
                    // The tree is first sunk 0 to 3 units, then raised by the sampled terrain
                    // height, so trunks sit slightly into the ground.
                    pos -= new Vector3(0, random.FromRange(0, 3), 0);

                    float height = terrain == null ? 0 : terrain.SampleHeight(pos);
                    pos.y += height;

                    // Inside the roads polygon a tree survives only if a tree hole polygon also
                    // contains it; when there are no hole polygons, every road point is skipped.
                    if(m_roadsShapePolygon != null && m_roadsShapePolygon.ContainsPoint(pos.ToV2())) {
                        if(m_treeHolePolygons == null) {
                            continue;
                        }
                        bool holeFound = false;
                        foreach(var p in m_treeHolePolygons) {
                            if(p.ContainsPoint(pos.ToV2())) {
                                holeFound = true;
                                break;
                            }
                        }
                        if(!holeFound) {
                            continue;
                        }
                    }

                    Vector3 scale = Vector3.one;
                    Vector3 rotation = Vector3.zero;
                    //rotation
                    float angleOffset = 15 + random.FromRange(30, 60);
                    angleOldValue += angleOffset;

                    rotation.y = angleOldValue % 360;
                    //scale
                    float treeScale = random.FromRange(0.75f, 1.1f);

                    // Height is stretched 1.5 times and the whole scale tripled: a draw of 1.0
                    // gives (3, 4.5, 3).
                    scale.Set(treeScale, treeScale * 1.5f, treeScale);

                    //generation
                    TerrainElement.TerrainElementEntity tree = new TerrainElement.TerrainElementEntity(m_treePrefabs[random.FromRange(0, m_treePrefabs.Count - 1)],
                        pos, scale * 3, Quaternion.Euler(rotation));

                    trees.Add(tree);
                }
            }
        }
        return trees;
    }

    /// <summary>
    /// Replaces m_trees with a new list, so any trees still spawned must be hidden first, as
    /// TreesDensityChanged and PrepareToLoadGame do.
    /// </summary>
    public void CreateTrees(List<TerrainElement.TerrainElementEntity> trees) {
        m_trees = new List<TerrainElement>();
        CreateElements(trees, transform, ref m_trees);
    }

    /// <summary>
    /// Adds the one fixed building entity; called only when the entity has no building list yet.
    /// </summary>
    void GenerateBuildings() {
        TerrainElement.TerrainElementEntity airport = new TerrainElement.TerrainElementEntity("AirportEntrance",
            new Vector3(-964.25f, 0, 302.12f), Vector3.one, Quaternion.Euler(new Vector3(0, -133.2f, 0)));

        m_entity.buildings.Add(airport);
    }

    void CreateBuildings() {
        m_buildings = new List<TerrainElement>();
        CreateElements(m_entity.buildings, transform, ref m_buildings);
    }

    /// <summary>
    /// Resets both lists and respawns every saved decoration; groups are rebuilt from scratch as
    /// each decoration is added.
    /// </summary>
    void CreateDecorations() {
        m_decorations = new List<TerrainElement>();
        m_decorationGroups = new List<DecorationsGroup>();

        foreach(var de in m_entity.decorations) {
            CreateDecoration(de);
        }
    }

    /// <summary>
    /// Takes a pooled object for each entity, loading and instantiating its prefab only when the
    /// pool has none, then parents all of elements under a new unnamed container and applies each
    /// entity's transform.
    /// </summary>
    void CreateElements(IList<TerrainElement.TerrainElementEntity> entities, Transform containerParent, ref List<TerrainElement> elements) {
        GameObject container = new GameObject();
        if(containerParent != null) {
            container.transform.SetParent(containerParent, false);
        }

        // Keeps the built resource path per prefab name so repeated names within this call reuse
        // the same string.
        Dictionary<string, string> _loadedKeys = new Dictionary<string, string>();

        for(int i = 0; i < entities.Count; i++) {
            var tree = entities[i];

            GameObject go = m_treesCache.GetGameObjectByName(tree.elementPrefab);
            if(go == null) {
                if(!_loadedKeys.TryGetValue(tree.elementPrefab, out var key)) {
                    key = Global.BackgroundElementsPrefabPath + tree.elementPrefab;
                    _loadedKeys.Add(tree.elementPrefab, key);
                }
                GameObject prefab = ResourceLoader.Load(key) as GameObject;
                go = Instantiate(prefab, Vector3.zero, Quaternion.identity);
                // The prefab, not the new instance, is registered under the name.
                m_treesCache.AddGameObjectWithName(tree.elementPrefab, prefab);
            }
            go.SetActive(true);
            var treeComponent = go.GetComponent<TerrainElement>();
            treeComponent.entity = tree;
            elements.Add(treeComponent);
        }

        // Runs over the whole elements list, so entries already in it before the call are
        // reparented into the new container too.
        foreach(var tree in elements) {
            tree.transform.SetParent(container.transform);
            tree.entity.ApplyToTransform(tree.transform);
        }
    }

    /// <summary>
    /// Rebuilds the for-sale land piece objects, then unions all owned polygons to get the owned
    /// outline and its holes. Must follow InitLandPieces.
    /// </summary>
    void CreateLandPieces() {
        m_landPiecesContrainer.transform.Clear();
        m_landPiecesObjects.Clear();

        foreach(var sp in m_availableForPurchaseLands) {
            GameObject lp = new GameObject(sp.settingsId);
            lp.transform.SetParent(m_landPiecesContrainer.transform);

            GenerateLandPieceArea(lp, sp);
        }

        Clipper clipper = new Clipper(0);

        for(int i = 0; i < m_purchasedLands.Count; i++) {
            // Coordinates are scaled by 1000 into Clipper's integer space, keeping three decimal
            // places; x and z become the 2D axes.
            List<IntPoint> paperPolygon = Geometry.Utils.ConvertPoints(m_purchasedLands[i].polygon, (SerializableVector3 v3) => {
                return new IntPoint(v3.x * 1000, v3.z * 1000);
            });

            clipper.AddPath(paperPolygon, PolyType.ptSubject, true);
        }

        PolyTree solution2 = new PolyTree();

        // With non-zero fill, overlapping or adjoining owned pieces merge into one outline.
        if(clipper.Execute(ClipType.ctUnion, solution2, PolyFillType.pftNonZero)) {
            // The zone creator's first and last vertices pick which union polygon is the world: it
            // must contain both points exactly at this scale.
            IntPoint lastShapePoint = (m_shapeCreator.points.Last().ToV2() * 1000).ToIntPoint();
            IntPoint firstShapePoint = (m_shapeCreator.points[0].ToV2() * 1000).ToIntPoint();

            int lastPointIndex = -1;
            int firstPointIndex = -1;
            List<IntPoint> worldPolygon = null;

            for(int n = 0; n < solution2.ChildCount; n++) {
                PolyNode node = solution2.Childs[n];
                lastPointIndex = node.m_polygon.IndexOf(lastShapePoint);
                firstPointIndex = node.m_polygon.IndexOf(firstShapePoint);

                if(lastPointIndex != -1 && firstPointIndex != -1) {
                    worldPolygon = node.m_polygon;
                    m_worldHoles.Clear();

                    // Holes are read only from the matching top-level polygon's children; polygons
                    // nested inside those holes are ignored.
                    if(node.IsHole || node.ChildCount <= 0) {
                        break;
                    }

                    for(int h = 0; h < node.ChildCount; h++) {
                        if(node.Childs[h].IsHole) {
                            m_worldHoles.Add(new PolygonShapedObject(node.Childs[h].m_polygon));
                        }
                    }
                    break;
                }
            }

            // The polygon is rotated to start at the later of the two matched indices: with 6
            // points and indices 2 and 3, the order becomes 3, 4, 5, 0, 1, 2, so it starts and
            // ends at the zone's seam.
            int startIndex = Mathf.Max(lastPointIndex, firstPointIndex);

            m_currentWorldPolygon = new List<Vector3>(worldPolygon.Count);
            for(int q = 0; q < worldPolygon.Count; q++) {
                IntPoint point = worldPolygon[(startIndex + q) % worldPolygon.Count];
                Vector3 vertex = new Vector3(point.X / 1000f, 0f, point.Y / 1000f);
                m_currentWorldPolygon.Add(vertex);
            }

            m_currentWorldShape = new Shape(Geometry.Utils.ConvertPoints(m_currentWorldPolygon, (Vector3 v3) => {
                return v3.ToV2();
            }));
        }
    }

    /// <summary>
    /// Builds the hidden spacing area and outline for a for-sale piece and attaches a LandPiece
    /// component that later shows them.
    /// </summary>
    void GenerateLandPieceArea(GameObject obj, ShapeMarkup.ShapePiece shapePiece) {
        float yRotation = 0;
        float yOffset = 0;

        Vector2 startNormal = new Vector2(40, 40);

        List<Vector2> polygon = shapePiece.polygon.ConvertAll(v => new Vector2(v.x, v.z));
        LandPiece pieceComponent;

        {
            GameObject areaGameobject = new GameObject("SpacingArea");
            areaGameobject.transform.SetParent(obj.transform);

            MeshFilter meshFilter = areaGameobject.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = areaGameobject.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.sharedMaterial = RenderQueueMaterialResolver.Get(m_config.objectSpacingMaterial, m_config.objectSpacingMaterial.renderQueue);

            // The area mesh sits 0.01 above yOffset, presumably to avoid fighting with the ground
            // surface.
            var mesh = SpacingAreaLense.GenerateMeshForPolygon(polygon, yOffset + 0.01f);
            meshFilter.mesh = mesh;

            List<Vector3> points3D = polygon.ConvertAll(v => new Vector3(v.x, yOffset + 0.01f, v.y));

            PolygonTiler.SetupMeshFilterUVsForTileAngle(meshFilter, polygon, startNormal, yRotation);

            meshRenderer.sharedMaterial.renderQueue = 3000;
            m_config.objectSpacingMaterial.color = new Color(50f / 255f, 184 / 255f, 250 / 255f, 255 / 255f);
            m_config.objectSpacingOutlineMaterial.color = new Color(50f / 255f, 184 / 255f, 250 / 255f, 255 / 255f);

            GameObject spacingOutline = new GameObject("Spacing Outline");

            // Miter limit 2 and arc tolerance 0.25, in the 1000-times integer space used below.
            ClipperOffset co = new ClipperOffset(2, 0.25);

            var solution = new List<List<IntPoint>>();
            var polyToSet = Geometry.Utils.ConvertPoints(shapePiece.polygon, v3 => new IntPoint(v3.x * 1000, v3.z * 1000));

            co.AddPath(polyToSet, JoinType.jtRound, EndType.etClosedPolygon);
            // A negative delta shrinks the polygon: -5 * 1000 moves the edges 5 units inward, with
            // rounded corners.
            co.Execute(ref solution, -5 * 1000);

            List<Vector2> vectors = Geometry.Utils.ConvertPoints(solution[0], intPoint => new Vector2((float)intPoint.X / 1000, (float)intPoint.Y / 1000));
            List<Vector2> shape = new List<Vector2>();
            // The original polygon is the outer ring and the shrunk one a hole, so the outline
            // mesh is a band 5 units wide along the piece's border.
            int[] indices = EarCut.triangulate(polygon, ref shape, new List<List<Vector2>> { vectors });
            Mesh m = new Mesh();
            m.vertices = Geometry.Utils.ConvertPoints(shape, v2 => v2.ToV3(yOffset + 0.01f)).ToArray();
            m.triangles = indices;

            SetupMeshRendererForObject(spacingOutline, m, m_config.objectSpacingOutlineMaterial);

            spacingOutline.transform.SetParent(areaGameobject.transform, false);
            var spacingRenderer = spacingOutline.GetComponent<Renderer>();
            spacingRenderer.shadowCastingMode = ShadowCastingMode.Off;
            spacingRenderer.sharedMaterial = RenderQueueMaterialResolver.Get(spacingOutline.GetComponent<Renderer>().sharedMaterial, 1);

            // The collider takes no explicit mesh here; the LandPiece component then gets the area
            // renderer and outline to show on demand.
            areaGameobject.AddComponent<MeshCollider>();
            pieceComponent = areaGameobject.AddComponent<LandPiece>();
            pieceComponent.SetupWithLandId(shapePiece.settingsId);
            pieceComponent.spacingArea = meshRenderer;
            pieceComponent.spacingOutline = spacingOutline;

            m_landPiecesObjects.Add(pieceComponent);

            // Both start hidden; the LandPiece component holds the references needed to show them.
            meshRenderer.enabled = false;
            spacingOutline.SetActive(false);
        }
    }

    /// <summary>
    /// Reuses the filter and renderer when present, so it can be called more than once on the same
    /// object.
    /// </summary>
    void SetupMeshRendererForObject(GameObject go, Mesh mesh, Material material) {
        var meshFilter = go.GetComponent<MeshFilter>();
        if(meshFilter == null) {
            meshFilter = go.AddComponent<MeshFilter>();
        }
        meshFilter.mesh = mesh;

        var meshRenderer = go.GetComponent<MeshRenderer>();
        if(meshRenderer == null) {
            meshRenderer = go.AddComponent<MeshRenderer>();
        }
        meshRenderer.sharedMaterial = material;
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>
    /// Hides every spawned tree whose position lies in rect, walking backwards so RemoveAt does not
    /// skip entries.
    /// </summary>
    public void DestroyElementInRect(Rect rect) {
        if(m_trees == null || m_trees.Count == 0) {
            return;
        }

        for(int i = m_trees.Count - 1; i >= 0; i--) {
            var tree = m_trees[i];
            Debug.Log(tree.transform.position);
            if(rect.Contains(Geometry.Utils.v2Fromv3(tree.transform.position))) {
                m_treesCache.HideGameObject(tree.gameObject);
                m_trees.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Hides spawned tree elements inside a land polygon given by x and z; PurchaseLand calls it
    /// for the bought piece.
    /// </summary>
    public void DestroyElementInPolygon(List<SerializableVector3> polygon) {
        if(m_trees == null || m_trees.Count == 0) {
            return;
        }

        FastShape poly = new FastShape(
            new Shape(Geometry.Utils.ConvertPoints(polygon, v3 => new Vector2(v3.x, v3.z)))
        );
        for(int i = m_trees.Count - 1; i >= 0; i--) {
            var tree = m_trees[i];
            if(poly.ContainsPoint(tree.transform.position.ToV2())) {
                m_treesCache.HideGameObject(tree.entity.elementPrefab, tree.gameObject);
                m_trees.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Resolves owned ids to pieces, then lists their neighbours that are not owned, each once.
    /// Owned ids [1, 2] with neighbours [2, 3] and [3, 4] give for-sale pieces [3, 4].
    /// </summary>
    void InitLandPieces(List<int> ids) {
        ShapeMarkup.ShapePiece GetPieceWithId(List<ShapeMarkup.ShapePiece> pieces, int id) {
            return pieces.FirstOrDefault(shapePiece => shapePiece.polygonId == id);
        }

        m_purchasedLands = new List<ShapeMarkup.ShapePiece>(ids.Count);

        for(int i = 0; i < ids.Count; i++) {
            m_purchasedLands.Add(GetPieceWithId(m_entity.landPieces, ids[i]));
        }

        List<int> availeNeighbours = new List<int>(m_entity.landPieces.Count);
        foreach(var piece in m_purchasedLands) {
            foreach(int nId in piece.neighboursIds) {
                if(!ids.Contains(nId) && !availeNeighbours.Contains(nId)) {
                    availeNeighbours.Add(nId);
                }
            }
        }

        m_availableForPurchaseLands = new List<ShapeMarkup.ShapePiece>(availeNeighbours.Count);
        for(int i = 0; i < availeNeighbours.Count; i++) {
            m_availableForPurchaseLands.Add(GetPieceWithId(m_entity.landPieces, availeNeighbours[i]));
        }
    }

    public void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations) {
    }

    /// <summary>
    /// Filters the Unity terrain's tree instances rather than spawned elements; skipped when the
    /// terrain is missing or inactive.
    /// </summary>
    public void DestroyElementInPolygon(Shape shape) {
        if(m_terrain == null || !m_terrain.gameObject.activeSelf) {
            return;
        }

        Geometry.FastShape poly = new Geometry.FastShape(shape);

        int lenght = m_terrain.terrainData.treeInstances.Length;

        var instances = new List<TreeInstance>();
        TreeInstance[] terrainTrees = m_terrain.terrainData.treeInstances;
        for(int i = 0; i < lenght; i++) {
            TreeInstance t = terrainTrees[i];

            // Tree positions are normalised to the terrain: (0.5, 0, 0.25) on a terrain of size
            // (1000, 600, 2000) at (-500, 0, -1000) gives (0, 0, -500).
            Vector3 pos = Vector3.Scale(t.position, m_terrain.terrainData.size) + m_terrain.transform.position;
            if(!poly.ContainsPoint(pos.ToV2())) {
                instances.Add(t);
            }
        }

        m_terrain.terrainData.treeInstances = instances.ToArray();
    }

    /// <summary>
    /// True when any corner of a square of half-side m_size around p is inside polygon or on its
    /// edge. For p = (100, 100) and m_size 5 the corners tested are (95, 105), (95, 95), (105, 95)
    /// and (105, 105).
    /// </summary>
    private bool IsInside(IList<Vector2> polygon, Vector2 p) {
        bool isInside = false;
        Vector2[] square = new Vector2[4];
        square[0] = p + new Vector2(-m_size, m_size);
        square[1] = p + new Vector2(-m_size, -m_size);
        square[2] = p + new Vector2(m_size, -m_size);
        square[3] = p + new Vector2(m_size, m_size);
        for(int i = 0; i < square.Length; i++) {
            isInside |= (Geometry.Utils.PolygonContainsPoint(polygon, square[i]) & Geometry.PositionInPolygon.inPolygonOrOnEdge) != 0;
            if(isInside) {
                break;
            }
        }
        return isInside;
    }

    private void SetupGroundPlane() {
        // Scaled by a tenth of the world size, as a 10-unit plane needs a scale of 600 to span
        // 6000.
        Vector3 localScale = new Vector3(m_worldSize.x / 10, 1, m_worldSize.y / 10);
        m_baseGroundPlane.transform.localScale = localScale;
        m_groundMaskPlane.transform.localScale = localScale;

        Renderer rendHere = m_baseGroundPlane.GetComponent<Renderer>();
        rendHere.sortingOrder = -1;
        rendHere.sortingLayerName = TerrainSortingLayerName;
    }

    /// <summary>
    /// Finds the group the decoration overlaps, walking from the end; the first hit becomes the
    /// target and any later hit is removed, unregistered and merged into it, so one new decoration
    /// can fuse several groups. Removing at index i is safe going backwards.
    /// </summary>
    DecorationsGroup GetGroupForDecoration(TerrainElement decoration) {
        Shape decShape = decoration.GetComponent<IShapedObject>().GetShape();

        DecorationsGroup targetGroup = null;

        for(int i = m_decorationGroups.Count - 1; i >= 0; i--) {
            DecorationsGroup group = m_decorationGroups[i];

            var relation = group.GetShape().RelationWithShape(decShape);
            if((relation & (Geometry.PolygonsRelation.Intersects | Geometry.PolygonsRelation.Contains)) != 0) {
                if(targetGroup != null) {
                    m_decorationGroups.Remove(group);
                    constructionManager.UnregisterObject(group);
                    targetGroup.Merge(group);
                    continue;
                } else {
                    targetGroup = group;
                }
            }
        }

        return targetGroup;
    }

    /// <summary>
    /// Creates a decoration entity from the stencil's transform, stores it in the save state and
    /// spawns it.
    /// </summary>
    public TerrainElement BuyDecoration(string settingsId, Transform stencilTransform) {
        TerrainElement.TerrainElementEntity decorationEntity = new TerrainElement.TerrainElementEntity(null, stencilTransform);
        decorationEntity.elementSettingsId = settingsId;

        return CreateAndRegisterDecoration(decorationEntity);
    }

    /// <summary>
    /// Adds to m_entity.decorations before spawning so the decoration is saved; CreateDecorations
    /// uses CreateDecoration directly, since its entities are already saved.
    /// </summary>
    public TerrainElement CreateAndRegisterDecoration(TerrainElement.TerrainElementEntity decorationEntity) {
        m_entity.decorations.Add(decorationEntity);

        return CreateDecoration(decorationEntity);
    }

    TerrainElement CreateDecoration(TerrainElement.TerrainElementEntity decorationEntity) {
        DependencyResolver.Has<ConstructionManager>();

        // Spawned from the construction manager's prefab for the settings id, under the
        // decorations container.
        var decoration = Instantiate(constructionManager.ActorPrefabBySettingsId<TerrainElement>(decorationEntity.elementSettingsId), m_decorationsContrainer.transform);
        decorationEntity.ApplyToTransform(decoration.transform);
        decoration.entity = decorationEntity;
        decoration.gameObject.SetActive(true);

        var goi = decoration.GetComponent<IGameObjectInfo>();
        if(goi != null) {
            DependencyResolver.Get<ConstructionManager>().RegisterObject(goi);
        }

        m_decorations.Add(decoration);

        // The group's shape is recomputed in AddDecoration, which also covers decorations just
        // merged in by GetGroupForDecoration.
        DecorationsGroup existingGroup = GetGroupForDecoration(decoration);
        if(existingGroup == null) {
            existingGroup = new DecorationsGroup();
            constructionManager.RegisterObject(existingGroup);
            m_decorationGroups.Add(existingGroup);
        }

        existingGroup.AddDecoration(decoration);

        return decoration;
    }

    /// <summary>
    /// Linear search by entity id; null when no spawned decoration matches.
    /// </summary>
    public TerrainElement GetDecoration(ulong entityId) {
        foreach(TerrainElement d in m_decorations) {
            if(d.entity.id == entityId) {
                return d;
            }
        }

        return null;
    }

    /// <summary>
    /// A group holding only this decoration is dropped and unregistered instead of emptied, so
    /// UpdateShapeObject is never run on an empty group from here.
    /// </summary>
    public void DestroyDecoration(TerrainElement decoration) {
        if(decoration.group != null) {
            DecorationsGroup group = decoration.group as DecorationsGroup;

            if(group.decorationsCount == 1) {
                m_decorationGroups.Remove(group);
                constructionManager.UnregisterObject(group);
            }else {
                decoration.group.RemoveDecoration(decoration);
            }

        }

        m_decorations.Remove(decoration);
        m_entity.decorations.Remove(decoration.entity);
        Destroy(decoration.gameObject);
    }

    /// <summary>
    /// Fills in anything older saves lack, then runs the same land, fence, tree, building and
    /// decoration chain as NewGame. SetupTerrain must come first because the later steps read the
    /// creators it sets.
    /// </summary>
    public void LoadGame(SaveData saveData) {
        m_entity = saveData.terrainManager;
        SetupTerrain(saveData.gameMode);

        if(m_entity.landPieces == null) {
            // Saves without land pieces take their pieces and markup from the "OldZone" settings
            // entry.
            ShapeMarkup shapeMock = TerrainSettings.GetData(m_terrainSettings, "OldZone").zonePrefab.GetComponent<ShapeMarkup>();
            m_entity.landPieces = new List<ShapeMarkup.ShapePiece>(shapeMock.pieces);
            m_entity.landMarkupData = shapeMock.markupData;
        }

        if(m_entity.landSettings == null) {
            m_entity.landSettings = constructionManager.landSettings;
        }
        if(m_entity.landSettings != null) {
            LocalizationManager lm = DependencyResolver.Get<LocalizationManager>();
            foreach(var kv in m_entity.landSettings) {
                kv.Value.Awake(lm);
            }
        }

        // With no purchase list, every known piece counts as owned.
        if(m_entity.purchasedLands == null) {
            m_entity.purchasedLands = new List<int>();
            m_entity.purchasedLands.AddRange(m_entity.landPieces.Select(p => p.polygonId).ToList());
        }

        InitLandPieces(m_entity.purchasedLands);

        CreateLandPieces();

        // Must follow CreateLandPieces, which sets the outline and holes it reads.
        CreateFence();

        CreateTrees(GenerateTrees());

        if(m_entity.buildings == null) {
            m_entity.buildings = new List<TerrainElement.TerrainElementEntity>();
            GenerateBuildings();
        }
        CreateBuildings();
        if(m_entity.decorations == null) {
            m_entity.decorations = new List<TerrainElement.TerrainElementEntity>();
        }
        CreateDecorations();
    }

    /// <summary>
    /// The seed is an int from 0 to 999, as UnityEngine.Random.Range excludes the upper int bound;
    /// it fixes the tree layout for this save.
    /// </summary>
    public void NewGame(GameSetup gameSetup) {
        m_entity = new TerrainManagerEntity();
        m_entity.seed = UnityEngine.Random.Range(0, 1000);

        ShapeMarkup shapeMock = SetupTerrain(gameSetup.mode);
        m_entity.landPieces = new List<ShapeMarkup.ShapePiece>(shapeMock.pieces);
        m_entity.landMarkupData = shapeMock.markupData;
        m_entity.landSettings = constructionManager.landSettings;

        // Only pieces marked available on new game start as owned; their neighbours become for
        // sale in InitLandPieces.
        foreach(ShapeMarkup.ShapePiece p in shapeMock.pieces) {
            if(p.availableOnNewGame) {
                m_entity.purchasedLands.Add(p.polygonId);
            }
        }

        InitLandPieces(m_entity.purchasedLands);

        CreateLandPieces();

        CreateFence();

        CreateTrees(GenerateTrees());
        GenerateBuildings();
        CreateBuildings();
        CreateDecorations();
    }

    /// <summary>
    /// Trees and buildings are returned to the cache and decorations are destroyed. LoadGame later
    /// recreates them all.
    /// </summary>
    public void PrepareToLoadGame() {
        if(m_trees != null) {
            for(int i = m_trees.Count - 1; i >= 0; i--) {
                var tree = m_trees[i];
                if(tree.gameObject != null) {
                    m_treesCache.HideGameObject(tree.entity.elementPrefab, tree.gameObject);
                }
            }
            m_trees.Clear();
        }
        if(m_buildings != null) {
            foreach(var b in m_buildings) {
                if(b.gameObject != null) {
                    m_treesCache.HideGameObject(b.entity.elementPrefab, b.gameObject);
                }
            }
            m_buildings.Clear();
        }
        if(m_decorations != null) {
            foreach(var d in m_decorations) {
                if(d.gameObject != null) {
                    Destroy(d.gameObject);
                }
            }
            m_decorations.Clear();
        }
    }

    /// <summary>
    /// Hands over the live entity, so later changes to it also reach saveData.
    /// </summary>
    public void SaveGame(SaveData saveData) {
        saveData.terrainManager = m_entity;
    }

    public void Loaded(SaveData saveData) {

    }

    public void NewGameLoaded(GameSetup gameSetup) {

    }

    /// <summary>
    /// Accepts any destination set that includes the ground flag.
    /// </summary>
    public bool SupportsDestination(GameObjectInfo.PlacementDestination destinations) {
        return (destinations & GameObjectInfo.PlacementDestination.ground) != 0;
    }

    public List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations) {
        return new List<IConstructionTarget>
        {
            this
        };
    }

    public List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations) {
        return null;
    }

    /// <summary>
    /// World holes are always obstacles; decoration groups are added only for ground-and-apron or
    /// runway-exit destinations. The list passed in is extended and also returned.
    /// </summary>
    public List<IShapedObject> ObstaclesForDestination(GameObjectInfo.PlacementDestination destinations, System.Type destinationManagerType, ref List<IShapedObject> obstacles) {
        if(obstacles == null) {
            obstacles = new List<IShapedObject>();
        }

        obstacles.AddRange(m_worldHoles);

        // When the asking manager is a TerrainManager, only the holes count.
        if(destinationManagerType == typeof(TerrainManager)) {
            return obstacles;
        }

        if((destinations & GameObjectInfo.PlacementDestination.groundAndApron) != 0 || ((destinations & GameObjectInfo.PlacementDestination.runwayExit) != 0)) {
            for(int i = 0; i < m_decorationGroups.Count; i++) {
                var group = m_decorationGroups[i];

                var goi = group.gameObjectInfo;
                if(goi == null) {
                    continue;
                }
                // With the runway-exit flag set, every group with object info counts, whatever its
                // own destination.
                if((goi.placementDestination & destinations) != 0 || (destinations & GameObjectInfo.PlacementDestination.runwayExit) != 0) {
                    obstacles.Add(group);
                }
            }
        }

        return obstacles;
    }

    public void ClearSpacingAreas() {
    }

    public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget) {
        return true;
    }

    /// <summary>
    /// Reused on every CanAcceptInput call, so a caller's result list is cleared by the next call.
    /// </summary>
    readonly List<TargetInputResult> m_cachedResults = new List<TargetInputResult>(1);

    private const float m_reallyBigDistance = 1e9F;

    /// <summary>
    /// Only CreationManager objects are answered; the result records whether the object's shape
    /// lies outside the owned world shape, and strict requests get distance 0 instead of 1e9.
    /// </summary>
    public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict) {
        CreationManager creationManager = constructionObject as CreationManager;
        if(creationManager == null) {
            return null;
        }

        Shape shape = creationManager.shapeObject.GetShape();
        
        bool isIn = GetWorldShape().RelationWithPolygon(shape.mutablePoints) == Geometry.PolygonsRelation.Contains;

        m_cachedResults.Clear();
        m_cachedResults.Add(new TargetInputResult(this, strict ? 0 : m_reallyBigDistance, new TransformInfo(constructionObject.rotation, inputData.position, Vector3.one), !isIn));
        return m_cachedResults;
    }

    public void AcceptInput(IConstructionObject constructionObject) {
        //do nothing
    }

    public void DiscardLastChanges() { }

    public void ApplyLastChanges() { }

    public void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor) {
    }

    public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager) {
        //nothing to do
    }

    public ShapeLayer GetShapeLayer() {
        return ShapeLayer.Default;
    }

    /// <summary>
    /// Returns the owned-land outline whatever mask is given.
    /// </summary>
    public Shape GetShape(ShapeLayer mask, bool async = false) {
        return m_currentWorldShape;
    }

    public Shape GetCutoutShape() {
        return m_cutoutShape;
    }

    public virtual IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false) {
        yield return GetShape(mask);
    }

    public Shape[] GetShapes(ShapeLayer mask, bool async = false) {
        return new Shape[1] {
            GetShape(mask)
        };
    }

    public bool IsShapeObjectFor(GameObject gameObject) {
        return gameObject == this.gameObject;
    }

    public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination) {
        return GetShapeLayer();
    }

    /// <summary>
    /// A point counts only if strictly inside the world shape and not strictly inside any hole;
    /// points on an edge are rejected.
    /// </summary>
    public bool IsPointInZone(Vector3 point) {
        Vector2 p = Geometry.Utils.v2Fromv3(point);
        if(!m_currentWorldShape.ContainsPoint(p, Geometry.PositionInPolygon.inPolygon)) {
            return false;
        }
        foreach(PolygonShapedObject h in m_worldHoles) {
            if(h.GetShape(ShapeLayer.Default).ContainsPoint(p, Geometry.PositionInPolygon.inPolygon)) {
                return false;
            }
        }

        return true;
    } 

    /// <summary>
    /// The shape must lie inside the world outline and must not intersect or be contained by any
    /// hole.
    /// </summary>
    public bool IsShapeInZone(Shape shape) {
        if(m_currentWorldShape.RelationWithPolygon(shape.mutablePoints) != Geometry.PolygonsRelation.Contains) {
            return false;
        }

        foreach(PolygonShapedObject h in m_worldHoles) {
            if(h.GetShape(ShapeLayer.Default).IntersectsWith(shape, Geometry.PolygonsRelation.Intersects | Geometry.PolygonsRelation.Contains)) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Run from the inspector button on m_processTerrain; scans m_unityTerrain, which is separate
    /// from m_terrain.
    /// </summary>
    public void ProcessTerrain() {
        FindMountains(m_unityTerrain.terrainData, m_unityTerrain.transform.position);
    }

    /// <summary>
    /// Switches to the mode's zone prefab, rebuilds the world shape, road polygons and static
    /// objects, and returns the prefab's markup for the caller's land pieces.
    /// </summary>
    ShapeMarkup SetupTerrain(string mode) {
        TerrainSettings.Data data = TerrainSettings.GetData(m_terrainSettings, mode);

        m_shapeCreator = data.zonePrefab.GetComponent<ShapeCreator>();
        m_cutoutShapeCreator = data.zonePrefab.transform.Find("CutOutZone").GetComponent<ShapeCreator>();

        m_landPiecesObjects = new List<LandPiece>();

        m_shape = CalculateWorldShape();

        ShapeMarkup markup = data.zonePrefab.GetComponent<ShapeMarkup>();

        m_staticContainer.Clear();
        // When the mode has no external roads, the previous road polygons are kept.
        if(data.externalRoads != null) {
            m_roadsShapePolygon = data.externalRoads.GetRoadsShapePolygon();
            m_treeHolePolygons = data.externalRoads.GetTreeHolePolygons();
        }

        if(data.staticObjectsPrefab != null) {
            Instantiate(data.staticObjectsPrefab, m_staticContainer);
        }

        return markup;
    }
    
    /// <summary>
    /// Serializable command that buys a land piece by settings id through the registered
    /// TerrainManager.
    /// </summary>
    [System.Serializable]
    public class PurchaseLandCommand : ICommand {
        string m_landId;
        bool m_forced;

        public PurchaseLandCommand(string landId, bool forced = false) {
            m_landId = landId;
            m_forced = forced;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason) {
            // The blocker always reads as not enough money, including when the id is not for sale.
            bool result = DependencyResolver.Get<TerrainManager>().CanPurchaseLand(m_landId, out float _);

            reason = result ? CommandBlocker.NoBlockers : new CommandBlocker(CommandBlocker.Reason.NotEnoughResources, "Not enough money");

            return result;
        }

        public void Execute(IBlackBoard commandBoard) {
            DependencyResolver.Get<TerrainManager>().PurchaseLand(m_landId, m_forced);
        }

        public void UpdateData(IBlackBoard commandBoard) {
        }
    }

    bool CanPurchaseLand(string landId, out float price) {
        // m_landPiecesObjects holds only pieces currently for sale, so only those ids can be
        // priced here. An owned or unknown id cannot be bought.
        LandPiece landPiece = m_landPiecesObjects.FirstOrDefault(p => p.settingsId == landId);
        if(landPiece == null) {
            price = 0;
            return false;
        }

        FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();
        price = landPiece.landSettings.price;
        return financeManager.CanBuyItemWithCost(price);
    }

    /// <summary>
    /// Returns false for land already owned; a forced purchase skips both the affordability check
    /// and the withdrawal.
    /// </summary>
    bool PurchaseLand(string landId, bool forcePurchase) {
        ShapeMarkup.ShapePiece piece = m_purchasedLands.FirstOrDefault(p => p.settingsId == landId);

        if(piece != null) {
            //already bought
            return false;
        }

        if(!forcePurchase) {
            if(!CanPurchaseLand(landId, out float price)) {
                return false;
            }
            DependencyResolver.Get<FinanceManager>().WithdrawFunds(price, FinanceManager.ExpenceCategory.Construction);
        }
        // Looked up among all pieces, so a forced purchase can take a piece that is not yet for
        // sale.
        piece = m_entity.landPieces.FirstOrDefault(p => p.settingsId == landId);

        // Spawned trees on the new piece are hidden; trees are not regenerated for the enlarged
        // area.
        DestroyElementInPolygon(piece.polygon);

        m_entity.purchasedLands.Add(piece.polygonId);

        InitLandPieces(m_entity.purchasedLands);

        CreateLandPieces();

        CreateFence();

        return true;
    }

    /// <summary>
    /// Debug scan of a heightmap: each raised sample not inside a known piece's bounds starts a new
    /// piece, and markers and piece rectangles are drawn for 10 seconds.
    /// </summary>
    void FindMountains(TerrainData terrainData, Vector3 positionOffset) {
        List<TerrainPiece> pieces = new List<TerrainPiece>();
        // Metres per heightmap sample along each axis, used to map sample indices to world
        // positions.
        float offsetX = terrainData.size.x / terrainData.heightmapResolution;
        float offsetY = terrainData.size.z / terrainData.heightmapResolution;

        float[,] heights = terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);

        for(int y = 0; y < heights.GetLength(0); y++) {
            for(int x = 0; x < heights.GetLength(1); x++) {
                // Search for a piece containing the sample; bounds are inclusive on both ends.
                TerrainPiece p = pieces.FirstOrDefault(tp => tp.Contains(x, y));

                float height = heights[y, x];

                if(height > 0) {
                    Vector3 target = new Vector3(x * offsetX, height * terrainData.size.y, y * offsetY) + positionOffset;
                    Debug.DrawLine(target, target + Vector3.up * 2, Color.red, 10);
                    if(p == null) {
                        var newPiece = FindTerrainPiece(heights, x, y);
                        pieces.Add(newPiece);
                    }
                }
            }
        }

        Color[] colors = { Color.red, Color.green, Color.blue };
        int i = 0;
        foreach(var p in pieces) {
            Geometry.Utils.DrawRect(new Rect(new Vector2(p.bounds.xMin * offsetX, p.bounds.yMin * offsetY) + positionOffset.ToV2(), new Vector2(p.bounds.size.x * offsetX, p.bounds.size.y * offsetY)), 10, colors[i++ % colors.Length], 10);
        }
    }

    /// <summary>
    /// Bounding box, in heightmap sample indices, of one raised region.
    /// </summary>
    class TerrainPiece {
        public BoundsInt bounds;

        public TerrainPiece(int x, int y) {
            bounds = new BoundsInt(x, y, 0, 0, 0, 0);
        }

        public bool Contains(int x, int y) {
            return (x >= bounds.xMin && x <= bounds.xMax && y >= bounds.yMin && y <= bounds.yMax);
        }
    }

    /// <summary>
    /// Grows a box row by row from yStart: each run of non-zero heights that overlaps the current x
    /// range widens it. Starting at (3, 0), a run 3 to 6 gives x 3 to 6; a run 5 to 9 on row 1
    /// widens it to 3 to 9; a row whose only run is 12 to 14 stops the scan.
    /// </summary>
    private TerrainPiece FindTerrainPiece(float[,] heights, int xStart, int yStart) {
        var piece = new TerrainPiece(xStart, yStart);

        int Ymax = heights.GetLength(0);
        int Xmax = heights.GetLength(1);

        void ApplyNewRangeToBounds(TerrainPiece tp, int xMin, int xMax, int curY) {
            tp.bounds.xMin = Mathf.Min(tp.bounds.xMin, xMin);
            tp.bounds.xMax = Mathf.Max(tp.bounds.xMax, xMax);
            tp.bounds.yMax = Mathf.Max(tp.bounds.yMax, curY);
        }
        bool ResolveNewRange(TerrainPiece tp, int xMin, int xMax, int curY) {
            bool foundSomething = false;

            // A run of one sample has no max yet (-1), so its max becomes its min.
            xMax = Mathf.Max(xMax, xMin);

            // The four checks cover every overlap between the run and the current x range: either
            // end of the run inside it, or either end of it inside the run.
            if(xMin >= tp.bounds.xMin && xMin <= tp.bounds.xMax) {
                ApplyNewRangeToBounds(tp, xMin, xMax, curY);
                foundSomething = true;
            } else if(xMax >= tp.bounds.xMin && xMax <= tp.bounds.xMax) {
                ApplyNewRangeToBounds(tp, xMin, xMax, curY);
                foundSomething = true;
            } else if(tp.bounds.xMin >= xMin && tp.bounds.xMin <= xMax) {
                ApplyNewRangeToBounds(tp, xMin, xMax, curY);
                foundSomething = true;
            } else if(tp.bounds.xMax >= xMin && tp.bounds.xMax <= xMax) {
                ApplyNewRangeToBounds(tp, xMin, xMax, curY);
                foundSomething = true;
            }

            return foundSomething;
        }

        int xCurrentNewRangeMin = -1;
        int xCurrentNewRangeMax = -1;
        for(int y = yStart; y < Ymax; y++) {
            bool sameLineNewRange = false;

            for(int x = 0; x < Xmax; x++) {
                float height = heights[y, x];
                if(height != 0) {
                    if(xCurrentNewRangeMin == -1) {
                        xCurrentNewRangeMin = x;
                    } else {
                        xCurrentNewRangeMax = x;
                    }
                } else if(xCurrentNewRangeMin != -1) {
                    sameLineNewRange |= ResolveNewRange(piece, xCurrentNewRangeMin, xCurrentNewRangeMax, y);

                    xCurrentNewRangeMin = -1;
                    xCurrentNewRangeMax = -1;
                }
            }
            if(xCurrentNewRangeMin != -1) {
                sameLineNewRange |= ResolveNewRange(piece, xCurrentNewRangeMin, xCurrentNewRangeMax, y);
            }

            // A row with no overlapping run ends the region.
            if(!sameLineNewRange) {
                break;
            }
        }

        return piece;
    }


    /// <summary>
    /// Draws a button in the inspector that calls ProcessTerrain.
    /// </summary>
    [SerializeField]
    [InspectorButton(nameof(ProcessTerrain))]
    bool m_processTerrain;

    public Terrain m_unityTerrain;

    /// <summary>
    /// Serialized terrain state; landPieces, landMarkupData and landSettings stay null until
    /// NewGame or LoadGame sets them.
    /// </summary>
    [System.Serializable]
    public class TerrainManagerEntity : GlobalEntity {
        public List<TerrainFragment.TerrainFragmentEntity> fragments;
        public List<TerrainElement.TerrainElementEntity> buildings;
        public List<TerrainElement.TerrainElementEntity> decorations;
        public List<int> purchasedLands;
        public List<ShapeMarkup.ShapePiece> landPieces;
        public ShapeEasyMarkupTool.MarkupData landMarkupData;
        public Dictionary<string, Settings.LandPieceSettingsCommon> landSettings;
        public int seed;

        public TerrainManagerEntity() {
            fragments = new List<TerrainFragment.TerrainFragmentEntity>();
            buildings = new List<TerrainElement.TerrainElementEntity>();
            decorations = new List<TerrainElement.TerrainElementEntity>();
            purchasedLands = new List<int>();
            landPieces = null;
            landMarkupData = null;
            landSettings = null;
        }
    }

    /// <summary>
    /// Obstacle made of touching decorations; its shape is the Clipper union of their shapes at
    /// scale 1e6.
    /// </summary>
    [System.Serializable]
    public class DecorationsGroup : IComplexShapedObject, IShapedObject, IGameObjectInfo {
        const float scale = 1e6f;

        Shape m_groupShape;

        Shape[] m_shapes;

        List<TerrainElement> m_decorations;

        PolyNode m_complexPolygon;

        [SerializeField]
        [InspectorButton(nameof(DrawGroupShape))]
        bool drawGroupShape;

        /// <summary>
        /// Taken from the first decoration, so it assumes the group is not empty.
        /// </summary>
        public GameObjectInfo gameObjectInfo { get { return m_decorations[0].GetComponent<GameObjectInfo>(); } }

        public GameObject gameObject { get { return null; } }

        public string windowName { get { return null; } }

        public GameObjectInfo.PlacementDestination placementDestination { get { return gameObjectInfo.placementDestination; } }

        public IShapedObject shapeObject { get { return this; } }

        public List<LineConnectionPoint> connectionPoints { get { return null; } }

        public bool displaySpacingZone { get { return true; } }

        public int decorationsCount { get { return m_decorations.Count; } }

        void DrawGroupShape() {
            Geometry.Utils.DrawPoly(m_groupShape.mutablePoints, 2, Color.blue, 5, true, true);
        }

        /// <summary>
        /// m_shapes is allocated once and its single slot is refilled by UpdateShapeObject, so
        /// arrays returned by GetShapes see later updates.
        /// </summary>
        public DecorationsGroup() {
            m_decorations = new List<TerrainElement>();
            m_shapes = new Shape[] { m_groupShape };
        }

        /// <summary>
        /// Sets the back reference that DestroyDecoration uses and recomputes the union.
        /// </summary>
        public void AddDecoration(TerrainElement decoration) {
            m_decorations.Add(decoration);
            decoration.group = this;
            UpdateShapeObject();
        }

        /// <summary>
        /// Returns without changes when the decoration is not in this group.
        /// </summary>
        public void RemoveDecoration(TerrainElement decoration) {
            if(!m_decorations.Remove(decoration)) {
                return;
            }
            decoration.group = null;
            UpdateShapeObject();
        }

        /// <summary>
        /// Unions all decoration outlines and keeps the first polygon as the group shape; when the
        /// union holds more than one polygon, that node is also kept as the complex polygon.
        /// </summary>
        void UpdateShapeObject() {
            List<Vector2> groupPoints;
            List<List<IntPoint>> decorationPolygons = new List<List<IntPoint>>();

            foreach(TerrainElement decoration in m_decorations) {
                List<IntPoint> polygon = Geometry.Utils.ConvertPoints(decoration.GetComponent<IShapedObject>().GetShape(ShapeLayer.Default).mutablePoints, (Vector2 v2) => {
                    return new IntPoint(v2.x * scale, v2.y * scale);
                });
                decorationPolygons.Add(polygon);
            }

            Clipper clipper = new Clipper(0);
            clipper.AddPaths(decorationPolygons, PolyType.ptSubject, true);
            PolyTree solution = new PolyTree();
            clipper.Execute(ClipType.ctUnion, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            if(solution.Total >= 1) {
                PolyNode node = solution.m_AllPolys[0];
                groupPoints = Geometry.Utils.ConvertPoints(node.m_polygon, (IntPoint ip) => {
                    return new Vector2(ip.X / scale, ip.Y / scale);
                });
                m_complexPolygon = solution.Total > 1 ? node : null;
            } else {
                // With an empty union, the first decoration's own outline is used.
                groupPoints = Geometry.Utils.ConvertPoints(decorationPolygons[0], (IntPoint ip) => {
                    return new Vector2(ip.X / scale, ip.Y / scale);
                });
            }

            m_groupShape = new Shape(groupPoints);
            m_shapes[0] = m_groupShape;
        }

        public Shape GetShape(ShapeLayer mask, bool async = false) {
            return m_groupShape;
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false) {
            return m_shapes;
        }

        public IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false) {
            yield return GetShape(mask, async);
        }

        public bool IsShapeObjectFor(GameObject gameObject) {
            return false;
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination) {
            return ShapeLayer.Default;
        }

        /// <summary>
        /// Moves the other group's decorations here and empties it, without recomputing this
        /// group's shape; CreateDecoration's next AddDecoration does that.
        /// </summary>
        public void Merge(DecorationsGroup decorationsGroup) {
            foreach(TerrainElement decoration in decorationsGroup.m_decorations) {
                decoration.group = this;
            }
            m_decorations.AddRange(decorationsGroup.m_decorations);
            decorationsGroup.m_decorations.Clear();
        }

        /// <summary>
        /// Tests each decoration's own shape rather than the union, so gaps between decorations do
        /// not count as hits.
        /// </summary>
        public bool IntersectsWith(FastShape shape, ShapeLayer shapeLayer) {
            Vector2[] points = shape.points;
            foreach(TerrainElement decoration in m_decorations) {
                if(decoration.GetComponent<IShapedObject>().GetShape(shapeLayer).IntersectsWith(points)) {
                    return true;
                }
            }
            return false;
        }

        public PolyNode GetComplexPolygon() {
            return m_complexPolygon;
        }

        /// <summary>
        /// Lets users of GetComplexPolygon convert its integer points back by dividing by 1e6.
        /// </summary>
        public float GetComplexPolygonScale() {
            return scale;
        }
    }

    /// <summary>
    /// Fixed single-shape obstacle; CreateLandPieces uses it for world holes.
    /// </summary>
    public class PolygonShapedObject : IShapedObject {
        readonly Shape[] m_shapes = new Shape[1];

        /// <summary>
        /// Divides by 1000 to undo the scale CreateLandPieces applies before the Clipper union.
        /// </summary>
        public PolygonShapedObject(IList<IntPoint> polygon) {
            m_shapes[0] = new Shape(Geometry.Utils.ConvertPoints(polygon, (IntPoint ip) => {
                return new Vector2(ip.X / 1000f, ip.Y / 1000f);
            }));
        }

        public PolygonShapedObject(IList<Vector3> polygon) {
            m_shapes[0] = new Shape(Geometry.Utils.ConvertPoints(polygon, (Vector3 v3) => {
                return v3.ToV2();
            }));
        }

        public Shape GetShape(ShapeLayer mask, bool async = false) {
            return m_shapes[0];
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false) {
            return m_shapes;
        }

        public IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false) {
            yield return GetShape(mask, async);
        }

        public bool IsShapeObjectFor(GameObject gameObject) {
            return false;
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination) {
            return ShapeLayer.Default;
        }
    }
}
