using System.Collections.Generic;
using ClipperLib;
using Geometry;
using Newtonsoft.Json;
using DrateLix.Utilities;
using UnityEngine;

public class TerrainFragment : MonoBehaviour
{
    /// <summary>
    /// Container struct used to serialize and deserialize a Terrain Fragment regeneration data.
    /// </summary>
    [System.Serializable]
    public class TerrainFragmentEntity : Actor.ActorEntity
    {
        /// <summary>
        /// List of 3 polygons containing the layout of each of the 3 terrain layers
        /// </summary>
        public List<List<IntPoint>> m_layerPolygons;

        /// <summary>
        /// List of the trees contained in this fragment.
        /// </summary>
        public List<TerrainElement.TerrainElementEntity> m_trees;

        /// <summary>
        /// Both lists start empty and non-null, so Init builds nothing for a fresh entity.
        /// </summary>
        public TerrainFragmentEntity()
        {
            this.m_layerPolygons = new List<List<IntPoint>>();
            this.m_trees = new List<TerrainElement.TerrainElementEntity>();
        }
    }

    /// <summary>
    /// Angles returned by the previous polyline generation, passed back into the next one, so
    /// successive layers of a fragment share this state. Null before the first call.
    /// </summary>
    private float[] m_generatedRandomAngles;
    private List<GameObject> m_layerGameObjects;

    /// <summary>
    /// Saved entity attached to this terrain fragment.
    /// </summary>
    private TerrainFragmentEntity m_entity;

    public TerrainFragmentEntity entity
    {
        get { return this.m_entity; }
    }

    #region Procedural methods

    /// <summary>
    /// Generates a random polygon that's clipped by the clippingRectangle parameter 
    /// </summary>
    /// <param name="clippingRect">Clipping rectangle to clip the result to. Setting it to null will result in no clipping</param>
    /// <returns></returns>
    public List<IntPoint> GenerateRandomPolygon(List<IntPoint> clippingRect)
    {
        // We generate a random polyline and then add hexagons to each of those points, and then combine them using the polygon clipper
        ClipperLib.IntPoint[] randomPoly = Geometry.Utils.GenerateRandomPolyline(new ClipperLib.IntPoint(),
            0f,
            new Geometry.Utils.Range<float>(55f, 150f),
            new Geometry.Utils.Range<float>(60f, -60f),
            6,
            this.m_generatedRandomAngles,
            out this.m_generatedRandomAngles);
        bool drawDebug = false;

        ClipperLib.Clipper clipper = new Clipper();

        // The last polyline point gets no hexagon of its own. Each hexagon is sized by the
        // distance from its point to the next one.
        for (int i = 0; i < randomPoly.Length - 1; i++)
        {
            float distanceBetweenPoints = Mathf.Sqrt((randomPoly[i + 1].X - randomPoly[i].X) * (randomPoly[i + 1].X - randomPoly[i].X) +
                                                     (randomPoly[i + 1].Y - randomPoly[i].Y) * (randomPoly[i + 1].Y - randomPoly[i].Y));
            
            ClipperLib.IntPoint[] poly = Geometry.Utils.GenerateHexagon(randomPoly[i], distanceBetweenPoints);
            if (drawDebug)
            {
                Utils.DrawPoly(poly, 5, Color.red, 5, closed: true);
            }

            clipper.AddPath(
                new List<ClipperLib.IntPoint>(poly),
                ClipperLib.PolyType.ptClip,
                true);
        }

        List<List<IntPoint>> solution = new List<List<IntPoint>>();
        clipper.Execute(ClipperLib.ClipType.ctUnion, solution, ClipperLib.PolyFillType.pftNonZero);
        if (solution.Count == 0)
        {
            UnityEngine.Debug.Log("No solutions");
        }

        // And finally we use the clipping Rect
        if (clippingRect == null)
        {
            // With no clipping rectangle, only the first outline of the union is returned. Any
            // further disjoint pieces are dropped.
            return solution[0];
        }

        clipper.Clear();
        for (int i = 0; i < solution.Count; i++) clipper.AddPath(solution[i], ClipperLib.PolyType.ptSubject, true);
        clipper.AddPath(clippingRect, ClipperLib.PolyType.ptClip, true);
        // The intersection overwrites the union result. Null means the new shape does not overlap
        // the clip at all, and the caller takes that as the end of layer generation.
        clipper.Execute(ClipperLib.ClipType.ctIntersection, solution, ClipperLib.PolyFillType.pftEvenOdd);

        if (solution.Count == 0) return null;
        return solution[0];
    }

    /// <summary>
    /// Creates a 3D mesh form an array of polygons.
    /// </summary>
    private Mesh GenerateMeshForPolygon(List<ClipperLib.IntPoint> polygon, float yOffset)
    {
        var poly = new UnityEngine.Vector2[polygon.Count];
        for (int i = 0; i < polygon.Count; i++)
        {
            // Integer coordinates are used unscaled. Polygon Y becomes world Z below, and the same
            // values serve as UVs, so the texture maps one unit per world unit.
            poly[i].Set(polygon[i].X, polygon[i].Y);
        }

        var tri = new TriangulatorU(poly);
        var ind = tri.Triangulate();

        var vert = new UnityEngine.Vector3[poly.Length];
        for (int i = 0; i < vert.Length; i++) vert[i] = new Vector3(poly[i].x, yOffset, poly[i].y);

        var mesh = new Mesh
        {
            vertices = vert,
            uv = poly,
            triangles = ind
        };

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        return mesh;
    }

    private void GenerateRandomFragment(int depth, GameObject layer1Prefab, GameObject layer2Prefab, GameObject layer3Prefab)
    {
        List<ClipperLib.IntPoint> currentLayer = null;
        List<List<IntPoint>> layerMerge = null;

        this.m_entity = new TerrainFragmentEntity();

        // Miter limit 2 and arc tolerance 0.25. With jtMiter, corners that would stick out beyond
        // twice the offset are squared off.
        ClipperLib.ClipperOffset offsetClipperer = new ClipperOffset(2, 0.25);
        // Each layer after the first is clipped to the previous layer shrunk inward, so upper
        // layers stay inside lower ones. The loop can stop early, so fewer than depth polygons may
        // be stored. Init uses one prefab per stored polygon, three in all.
        for (int i = 0; i < depth; i++)
        {
            //first we generate the random polygon
            if (layerMerge == null)
            {
                currentLayer = this.GenerateRandomPolygon(null);
            }
            else
            {
                currentLayer = this.GenerateRandomPolygon(layerMerge[0]);
            }

            if (currentLayer == null)
            {
                break;
            }

            this.m_entity.m_layerPolygons.Add(currentLayer);

            //and then we generate a smaller polygon - to scale the layer down
            offsetClipperer.Clear();
            offsetClipperer.AddPath(currentLayer, ClipperLib.JoinType.jtMiter, ClipperLib.EndType.etClosedPolygon);
            List<List<IntPoint>> smallerLayer = new List<List<IntPoint>>();
            // A negative delta shrinks the outline by 15 units. Narrow parts can vanish or split
            // into several outlines, and only the first one is used as the next clip.
            offsetClipperer.Execute(ref smallerLayer, -15f);

            // If shrinking leaves nothing, the previous clip outline is kept.
            if (smallerLayer.Count > 0) layerMerge = smallerLayer;
        }

        this.Init(layer1Prefab, layer2Prefab, layer3Prefab);
    }
    #endregion

    #region Foliage methods

    private void GenerateTreeGroupsForPolygon(List<ClipperLib.IntPoint> currentLayer, int groupsCount)
    {
        //Obtain a list with all the tree prefabs
        var treePrefabs = DependencyResolver.Get<TerrainManager>(true).treePrefabs;

        // Each vertex hosts at most one group. A repeated pick skips that iteration instead of
        // retrying, so fewer than groupsCount groups can result.
        bool[] usedIndices = new bool[currentLayer.Count];

        //Generate the tree groups, picking a random vertex from the Layer1 polygon as a base
        for (int i = 0; i < groupsCount; i++)
        {
            var index = UnityEngine.Random.Range(0, currentLayer.Count);
            if (usedIndices[index]) continue;

            //Convert the IntPoint into Vector2.
            var p = new UnityEngine.Vector2(currentLayer[index].X, currentLayer[index].Y);

            //Generate the tree group for that point and add it to the list.
            this.m_entity.m_trees.AddRange(GenerateTreeGroup(p, UnityEngine.Random.Range(2, 6), treePrefabs));
            usedIndices[index] = true;
        }
    }

    /// <summary>
    /// Generate a tree group for a Vector2 position. 
    /// </summary>
    /// <param name="position">Position of the base tree</param>
    /// <param name="numberOfTrees">Number of trees in the group</param>
    /// <param name="treePrefabNames">Prefabs that can be form the base tree. They are all assigned randomly</param>
    /// <returns></returns>
    public static List<TerrainElement.TerrainElementEntity> GenerateTreeGroup(UnityEngine.Vector2 position, int numberOfTrees, List<string> treePrefabNames)
    {
        List<TerrainElement.TerrainElementEntity> groupEntities = new List<TerrainElement.TerrainElementEntity>();
        var scale = UnityEngine.Vector3.one;
        var rot = Quaternion.identity;

        float[] buffer;
        float randomAngle = UnityEngine.Random.Range(-180f, 180f);
            //choose a random angle at which the trees will be arranged at. 

        //Generate a random polyline that will be used to position the trees in a "organic" looking way
        var randomPositions = Utils.GenerateRandomPolyline(position, randomAngle, new Utils.Range<float>(2f, 4f), new Utils.Range<float>(-15f, 15f), numberOfTrees, null, out buffer);

        for (int i = 0; i < numberOfTrees; i++)
        {
            var pos = Utils.v3Fromv2(randomPositions[i], 0f);

            var randomScale = UnityEngine.Random.Range(0.75f, 1.1f);
            scale.Set(randomScale, randomScale, randomScale);

            TerrainElement.TerrainElementEntity entity = new TerrainElement.TerrainElementEntity(treePrefabNames[UnityEngine.Random.Range(0, treePrefabNames.Count)],
                pos, scale, rot);

            groupEntities.Add(entity);
        }

        return groupEntities;
    }
    #endregion

    #region Initialization methods
    public void Init(GameObject layer1Prefab, GameObject layer2Prefab, GameObject layer3Prefab)
    {
        GameObject terrainLayerInstance;
        //Create the terrain layers
        GameObject[] terrainLayersPrefabs = {layer1Prefab, layer2Prefab, layer3Prefab};
        this.m_layerGameObjects = new List<GameObject>();

        for (int i = 0; i < this.m_entity.m_layerPolygons.Count; i++)
        {
            terrainLayerInstance = GameObject.Instantiate(terrainLayersPrefabs[i], UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            // worldPositionStays is false, so the layer keeps a zero local offset from the
            // fragment.
            terrainLayerInstance.transform.SetParent(this.transform, false);

            terrainLayerInstance.GetComponent<MeshFilter>().mesh = this.GenerateMeshForPolygon(this.m_entity.m_layerPolygons[i], 0f);

            //We sort the layers
            var renderer = terrainLayerInstance.GetComponent<MeshRenderer>();
            // The layer index sets the draw order, so later, inner layers render over the ones
            // before them.
            renderer.sortingOrder = i;
            renderer.sortingLayerName = TerrainManager.TerrainSortingLayerName;

            this.m_layerGameObjects.Add(terrainLayerInstance);

            var position = terrainLayerInstance.transform.position;
            position.y = (i + 1) * 0f;
            terrainLayerInstance.transform.position = position;
        }

        for (int i = 0; i < this.m_entity.m_trees.Count; i++)
        {
            var e = this.m_entity.m_trees[i];
            terrainLayerInstance = GameObject.Instantiate(ResourceLoader.Load(Global.BackgroundElementsPrefabPath + e.elementPrefab) as GameObject, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            // The world position is kept here. ApplyToTransform then sets the saved placement.
            terrainLayerInstance.transform.SetParent(this.transform);

            //And reload the trees from the entity.
            e.ApplyToTransform(terrainLayerInstance.transform);
        }
    }
    #endregion

    #region static methods
    /// <summary>
    /// Rebuilds a fragment from saved data without any randomness. The entity is held by reference,
    /// so it is shared with the caller.
    /// </summary>
    public static TerrainFragment Create(TerrainFragmentEntity entity, GameObject layer1Prefab, GameObject layer2Prefab,
        GameObject layer3Prefab)
    {
        GameObject terrainFragmentGO = new GameObject();
        TerrainFragment retval = terrainFragmentGO.AddComponent<TerrainFragment>();
        // Must be set before Init, which reads the layer polygons and trees from it.
        retval.m_entity = entity;

        retval.Init(layer1Prefab, layer2Prefab, layer3Prefab);

        return retval;
    }


    public static TerrainFragment GenerateFragment(int depth, GameObject layer1Prefab, GameObject layer2Prefab, GameObject layer3Prefab)
    {
        GameObject terrainFragment = new GameObject();
        TerrainFragment retval = terrainFragment.AddComponent<TerrainFragment>();

        retval.GenerateRandomFragment(depth, layer1Prefab, layer2Prefab, layer3Prefab);

        return retval;
    }
    #endregion
}
