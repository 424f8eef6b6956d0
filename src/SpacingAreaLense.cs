/*
 * Draws flat, tiled spacing zones under placed objects while the lens is active. Activate and
 * Update rebuild the zones for the target placement stored by SetupForRoadAreas or SetStencil. The
 * rebuild is skipped when that placement equals the one last drawn, and ClearSpacingAreas resets
 * it to unknown so the next call rebuilds. Plain outlines are scaled to Clipper integer points,
 * welded to nearby vertices of earlier outlines and grouped by placement. They are then
 * triangulated into meshes with an extruded outline, while objects with complex polygons go
 * through an ear-cut path that supports holes. SetStencil builds one zone parented to a stencil
 * object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Extensions;
using DrateLix.Lenses;
using ClipperLib;
using System;
using System.Linq;
using EarCutLib;
using Geometry;
using Simplifynet;
using ExtensionMethods;
using DrateLix;

public class SpacingAreaLense : BaseLense<IGameObjectInfo>
{
    /// <summary>
    /// The two materials have their color set whenever zones are generated, so the change affects
    /// every user of those material objects.
    /// </summary>
    [Serializable]
    public class Config
    {
        public Texture spacingTiledTexture;
        public Material objectSpacingMaterial;
        public Material objectSpacingOutlineMaterial;
    }

    private GameObjectInfo.PlacementDestination m_placement;
    private GameObjectInfo.PlacementDestination m_newPlacement;
    /// <summary>
    /// When true, m_overridedShapeLayer replaces the placement-based layer choice.
    /// SetupForRoadAreas sets it and SetStencil clears it.
    /// </summary>
    private bool m_overrideShapeLayerMask = false;
    private ShapeLayer m_overridedShapeLayer;
    private GameObject m_spacingContainer;
    private Config m_config;

    public SpacingAreaLense(ConstructionManager dataProvider, Config config, Transform lenseObjectsContainer = null) : base(dataProvider, lenseObjectsContainer)
    {
        // The container is dereferenced here, so callers must pass one despite the null default.
        m_spacingContainer = lenseObjectsContainer.gameObject;
        m_config = config;
    }

    protected override void Activate(IList<IGameObjectInfo> objects)
    {
        base.Activate(objects);
        // Uses the target placement stored earlier, not one derived from the objects.
        DisplaySpacingAreasPlacementDestination(objects, m_newPlacement);
    }

    protected override void Update(IList<IGameObjectInfo> objects)
    {
        DisplaySpacingAreasPlacementDestination(objects, m_newPlacement);
    }

    protected override void Deactivate(IList<IGameObjectInfo> objects)
    {
        base.Deactivate(objects);
        ClearSpacingAreas();
    }

    /// <summary>
    /// One world unit is 131072 integer units, so x = 1.5 becomes 196608. GetNearestPoint uses the
    /// same value as its tolerance, which makes that tolerance one world unit.
    /// </summary>
    private const int scale = 131072;
  
    public void DisplaySpacingAreasPlacementDestination(IList<IGameObjectInfo> objects, GameObjectInfo.PlacementDestination placementDestination)
    {
        // Rebuilds only when the target placement differs from the one drawn last; a changed
        // object list alone does not trigger a rebuild.
        if (m_placement == placementDestination) return;

        ClearSpacingAreas();
        m_placement = placementDestination;

        List<IComplexShapedObject> polygons0 = new List<IComplexShapedObject>();
        List<List<IntPoint>> polygons1 = new List<List<IntPoint>>();
        List<List<IntPoint>> polygons2 = new List<List<IntPoint>>();

        // Every branch picks Default, so only the override changes which shape layer is read.
        ShapeLayer shapeLayer = ShapeLayer.Default;
        if (placementDestination == GameObjectInfo.PlacementDestination.terminal)
        {
            shapeLayer = ShapeLayer.Default;
        }
        else if ((placementDestination & GameObjectInfo.PlacementDestination.groundAndApron) != 0)
        {
            shapeLayer = ShapeLayer.Default;
        }

        if(m_overrideShapeLayerMask)
        {
            shapeLayer = m_overridedShapeLayer;
        }

        for (int i = 0; i < objects.Count; i++)
        {
            IGameObjectInfo obj = objects[i];
            // Null objects, objects not flagged for a zone, inactive objects and objects without a
            // shape produce no zone.
            if (obj == null || !obj.displaySpacingZone) continue;

            GameObjectInfo.PlacementDestination type = obj.placementDestination;

            if (obj.gameObject && !obj.gameObject.activeSelf)
            {
                continue;
            }

            IShapedObject shapedObject = obj.shapeObject;
            if (shapedObject == null) continue;

            IComplexShapedObject complexShapedObject = shapedObject as IComplexShapedObject;
            // Objects with a complex polygon are collected whole and meshed with their holes
            // later, not as flat outlines.
            if (complexShapedObject != null && complexShapedObject.GetComplexPolygon() != null)
            {
                polygons0.Add(complexShapedObject);
                continue;
            }

            List<Vector2> shape = shapedObject.GetShape(shapeLayer, false).mutablePoints;
            List<IntPoint> polygon = ToIntPoints(shape);

            List<List<IntPoint>> polygonsList = polygons2;
            // An object goes to polygons1 when its ground-and-apron bits share nothing with the
            // target placement, and to polygons2 otherwise. An object with no ground-and-apron
            // bits therefore always lands in polygons1.
            if (((type & GameObjectInfo.PlacementDestination.groundAndApron) & placementDestination) == 0)
            {
                polygonsList = polygons1;
            }



            // Each vertex is compared only against polygons already in the same list. A vertex at
            // (10.0, 5.0) world units next to an earlier (10.4, 5.2) is within one unit on both
            // axes and adopts the earlier point exactly, so neighbouring zones share edges.
            for (int j = 0; j < polygon.Count; j++) polygon[j] = GetNearestPoint(polygonsList, polygon[j], scale);


            polygonsList.Add(polygon);

           

        }

        // Non-matching and complex zones go on layer 0 slightly higher; matching zones go on the
        // terminal internals layer.
        ShowSpacingArea(polygons1, 0.100000024f, 5, 0);
        ShowSpacingAreaComplex(polygons0, 0.100000024f, 5, 0);
        ShowSpacingArea(polygons2, 0.1f, 1, ObjectLayersManager.TerminalInternalsLayer);
    }

    IntPoint GetNearestPoint(List<List<IntPoint>> polygons, IntPoint point, int accuracy)
    {
       
        // Returns the first vertex found within tolerance, not the closest one, and scans every
        // vertex of every polygon for each lookup.
        foreach (var t in polygons)
            foreach (var p in t)
            {
                if (Mathf.Abs(point.X - p.X) < accuracy &&
                    Mathf.Abs(point.Y - p.Y) < accuracy)
                    return p;
            }

        return point;
        
    }

    public void ClearSpacingAreas()
    {
        // Unknown means nothing has been drawn, so there is nothing to clear.
        if(m_placement == GameObjectInfo.PlacementDestination.unknown) return;

        // Meshes created at runtime are not freed along with their GameObjects, so they are
        // destroyed explicitly before the children are cleared.
        DestroyMeshes(m_spacingContainer);
        m_spacingContainer.transform.Clear();

        m_placement = GameObjectInfo.PlacementDestination.unknown;

        LenseManager.Deactivate<DirectionArrowsLense>();
    }
 
    private static void DestroyMeshes(GameObject root)
    {
        // Passing true also reaches inactive children.
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
    }

    private void ShowSpacingArea(List<List<IntPoint>> polygons, float height, float tileWidth, int layer)
    {
        Vector2 tileSize = new Vector2(5, 5);
        bool merge = false;
        List<List<IntPoint>> list = polygons;

        if (merge)
        {
            Clipper clipper = new Clipper();
            clipper.AddPaths(polygons, PolyType.ptSubject, true);

            list = new List<List<IntPoint>>();
            if (!clipper.Execute(ClipType.ctUnion, list, PolyFillType.pftNonZero, PolyFillType.pftNonZero))
            {
                list = polygons;
            }
        }
        

        // Empty polygons are skipped; each remaining polygon becomes its own child of the
        // container.
        for (int i = 0; i < list.Count; i++)
        {
            if(list[i].Count == 0) continue;

            GameObject go = GenerateSpacingForPolygon(list[i], height, tileSize,  layer);
            go.transform.SetParent(m_spacingContainer.transform, false);
        }
        
    }

    private void ShowSpacingAreaComplex(IList<IComplexShapedObject> complexPolygons, float height, float tileWidth, int layer)
    {
        Vector2 tileSize = new Vector2(5, 5);

        // Reused for every node. This is possible because GenerateMeshForPolygon copies the holes
        // into new lists before the next Clear.
        List<IList<IntPoint>> holes = new List<IList<IntPoint>>();

        var list = new List<PolyNode>();
        for (int i = 0; i < complexPolygons.Count; i++)
        {
            var complexShape = complexPolygons[i];
            // Each shape carries its own integer scale, used to convert its points back to world
            // units.
            float polygonsScale = complexShape.GetComplexPolygonScale();

            list.Add(complexShape.GetComplexPolygon());
            for(int j = 0; j < list.Count; j++)
            {
                holes.Clear();
                var node = list[j];
                for(int k = 0; k < node.ChildCount; k++)
                {
                    var child = node.m_Childs[k];
                    if(child.IsHole)
                    {
                        holes.Add(child.m_polygon);
                        if(child.ChildCount > 0)
                        {
                            list.AddRange(child.Childs);
                        }
                    }
                }

                GameObject go = GenerateSpacingForComplexPolygon(node.m_polygon, holes, height, tileSize, polygonsScale, layer);
                go.transform.SetParent(m_spacingContainer.transform, false);


            }
            // Emptied so the next shape's tree starts from its own root only.
            list.Clear();
        }
    }

    private GameObject GenerateSpacingForPolygon(List<IntPoint> polygon, float yOffset, Vector2 tileSize, int layer)
    {
        return GenerateSpacingForPolygon(polygon, yOffset, tileSize, 0, layer);
    }

    private GameObject GenerateSpacingForPolygon(List<IntPoint> polygon, float yOffset, Vector2 tileSize, float uvRotationAngle, int layer)
    {
        GameObject go = new GameObject("SpacingArea");


        polygon = SimplifyUtility.SimplifyArray(polygon, 0.3, true);

        List<Vector2> vectorPolygon = ToVector2(polygon);
        // Drops a vertex closer than 0.01 units to its successor (squared distance at most
        // 0.0001). It then steps back one index so the new neighbour is checked too. Comparisons
        // run up to the third-last vertex.
        for (int i = 0; i < vectorPolygon.Count - 2; i++)
        {
            if ((vectorPolygon[i] - vectorPolygon[i + 1]).sqrMagnitude <= 0.0001f)
            {
                vectorPolygon.RemoveAt(i);
                i--;
            }
        }

        go.layer = ObjectLayersManager.TerminalInternalsLayer;
        MeshFilter mf = go.AddComponent<MeshFilter>();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.sharedMaterial = RenderQueueMaterialResolver.Get(m_config.objectSpacingMaterial, m_config.objectSpacingMaterial.renderQueue);

        if (vectorPolygon.Count > 10)
            Geometry.Utils.DrawPoly(vectorPolygon, 10, Color.red, 2, true);


        // Lifted 0.01 above the requested height; the outline uses the same offset.
        Mesh mesh = GenerateMeshForPolygon(vectorPolygon, yOffset + 0.01f);
        mf.mesh = mesh;
        PolygonTiler.SetupMeshFilterUVsForTileAngle(mf, vectorPolygon, tileSize, uvRotationAngle);

        // The render queue is set on whatever material the resolver returned.
        mr.sharedMaterial.renderQueue = 3000;
        m_config.objectSpacingMaterial.color = new Color(50f / 255, 184f / 255, 250f / 255, 1);

        // The outline is parented under this zone, so the layer change below reaches it as well.
        GenerateSpacingOutline(vectorPolygon, yOffset, go.transform);
        
        // Applied last so the outline child created above also gets the layer, replacing the layer
        // set earlier.
        ObjectLayersManager.SetLayerRecursively(go, layer);
        return go;
    }

    private GameObject GenerateSpacingOutline(List<Vector2> polygon2d, float yOffset, Transform parentTransform)
    {
        var polygon3d = ToVector3(polygon2d, yOffset + 0.01f);
        // The two-point profile is swept along the closed polygon path with corner joints to form
        // the outline band.
        var shape = new Extruder.ExtrusionShape(new Vector2[] { Vector2.zero, new Vector2(-1f, 0) });
        var path = Extruder.PathForPolygon(polygon3d, -1f);
        Extruder extruder = new Extruder();
        var meshData = extruder.ExtrudeShapeAlongPath(shape, path, true, Extruder.JointStyle.Corner);

        m_config.objectSpacingOutlineMaterial.color = new Color(50f / 255, 184f / 255, 250f / 255, 1);
        var go = Extruder.GenerateGameObjectForMeshData(meshData, m_config.objectSpacingOutlineMaterial, "Spacing Outline");

        if(parentTransform != null)
            go.transform.SetParent(parentTransform, false);

        var mr = go.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.sharedMaterial = RenderQueueMaterialResolver.Get(go.GetComponent<MeshRenderer>().sharedMaterial, 1);

        return go;
    }

    private GameObject GenerateSpacingForComplexPolygon(IList<IntPoint> polygon, IList<IList<IntPoint>> holes, float yOffset, Vector2 tileSize, float polygonsScale, int layer)
    {
        return GenerateSpacingForComplexPolygon(polygon, holes, yOffset, tileSize, 0, polygonsScale, layer);
    }

    private GameObject GenerateSpacingForComplexPolygon(IList<IntPoint> polygon, IList<IList<IntPoint>> holes, float yOffset, Vector2 tileSize, float uvRotationAngle, float polygonsScale, int layer)
    {
        GameObject go = new GameObject("SpacingArea");

        go.layer = ObjectLayersManager.TerminalInternalsLayer;
        MeshFilter mf = go.AddComponent<MeshFilter>();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.sharedMaterial = RenderQueueMaterialResolver.Get(m_config.objectSpacingMaterial, m_config.objectSpacingMaterial.renderQueue);

        (Mesh mesh, List<Vector2> v2points, List<List<Vector2>> holesPoints) = GenerateMeshForPolygon(polygon, holes, yOffset + 0.01f, polygonsScale);
        mf.mesh = mesh;

        PolygonTiler.SetupMeshFilterUVsForTileAngle(mf, v2points, tileSize, uvRotationAngle);

        mr.sharedMaterial.renderQueue = 3000;

        if (v2points.Count > 10)
            Geometry.Utils.DrawPoly(v2points, 10, Color.red, 2, true);

        m_config.objectSpacingMaterial.color = new Color(50f / 255, 184f / 255, 250f / 255, 1);

        GenerateSpacingOutline(v2points, yOffset, go.transform);
        // Every hole gets its own outline, so cut-outs are bordered like the outer edge.
        foreach (var holePoints in holesPoints)
        {
            GenerateSpacingOutline(holePoints, yOffset, go.transform);
        }

        ObjectLayersManager.SetLayerRecursively(go, layer);
        return go;
    }

 
    private List<Vector3> ToVector3(List<Vector2> polygon, float height)
    {
        return polygon.ConvertAll((v) => new Vector3(v.x, height, v.y));
    }

    private List<IntPoint> ToIntPoints(List<Vector2> vectorPoints)
    {
        // Multiplying by scale maps 0.5 to 65536. IntPoint's constructor decides the rounding.
        return vectorPoints.ConvertAll((v) => new IntPoint(v.x * scale, v.y * scale));
    }

    private List<Vector2> ToVector2(List<IntPoint> intPoints)
    {
        // Dividing by scale reverses ToIntPoints up to that rounding.
        return intPoints.ConvertAll((v) => new Vector2(v.X / (float)scale, v.Y / (float)scale));
    }

    public static Mesh GenerateMeshForPolygon(IList<IntPoint> polygon, float yOffset)
    {
        // Copies the raw integer coordinates without dividing by scale, so the mesh comes out in
        // whatever units the points carry.
        var pointsFlat = new Vector2[polygon.Count];
        for (int i = 0; i < polygon.Count; i++)
        {
            pointsFlat[i].Set(polygon[i].X, polygon[i].Y);
        }

        // The triangle indices refer to pointsFlat order, so the vertices are built in that same
        // order and the UVs are the planar XY coordinates.
        var triangulator = new TriangulatorU(pointsFlat);

        int[] indices = triangulator.Triangulate();

        var vertices = new Vector3[pointsFlat.Length];

        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(pointsFlat[i].x, yOffset, pointsFlat[i].y);
        }

        var mesh = new Mesh
        {
            vertices = vertices,
            uv = pointsFlat,
            triangles = indices,
        };

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static Mesh GenerateMeshForPolygon(IList<Vector2> polygon, float yOffset)
    {
        var pointsFlat = new Vector2[polygon.Count];
        for (int i = 0; i < polygon.Count; i++)
        {
            pointsFlat[i] = polygon[i];
        }

        var triangulator = new TriangulatorU(pointsFlat);

        int[] indices = triangulator.Triangulate();

        var vertices = new Vector3[pointsFlat.Length];

        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(pointsFlat[i].x, yOffset, pointsFlat[i].y);
        }

        var mesh = new Mesh
        {
            vertices = vertices,
            uv = pointsFlat,
            triangles = indices,
        };

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static (Mesh, List<Vector2>, List<List<Vector2>>) GenerateMeshForPolygon(IList<IntPoint> polygon, IList<IList<IntPoint>> holes, float yOffset, float polygonsScale)
    {
        // Coordinates are divided by the shape's own scale. With scale 1000, X = 2500 becomes 2.5.
        var v2points = Geometry.Utils.ConvertPoints(polygon, ip => new Vector2(ip.X/ polygonsScale, ip.Y / polygonsScale));

        var holesPoints = new List<List<Vector2>>(holes != null ? holes.Count : 0);
        foreach (var hole in holes)
        {
            List<Vector2> holePoints = Geometry.Utils.ConvertPoints(hole, ip => new Vector2(ip.X / polygonsScale, ip.Y / polygonsScale));
            holesPoints.Add(holePoints);
        }

        var resultV2Points = new List<Vector2>();
        // The indices refer to resultV2Points, which EarCut fills, so the vertices and UVs are
        // built from that list rather than from v2points.
        var indices = EarCut.triangulate(v2points, ref resultV2Points, holesPoints);


        var vertices = new Vector3[resultV2Points.Count];

        for (int i = 0; i < resultV2Points.Count; i++)
        {
            vertices[i] = new Vector3(resultV2Points[i].x, yOffset, resultV2Points[i].y);
        }

        var mesh = new Mesh
        {
            vertices = vertices,
            uv = resultV2Points.ToArray(),
            triangles = indices,
        };

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return (mesh, resultV2Points, holesPoints);
    }

    public void SetupForRoadAreas()
    {
        // Road areas read the Road shape layer and target ground-and-apron placements.
        m_overrideShapeLayerMask = true;
        m_overridedShapeLayer = ShapeLayer.Road;
        m_newPlacement = GameObjectInfo.PlacementDestination.groundAndApron;
    }

    public void SetStencil(StencilDesc stencilDesc)
    {
        m_overrideShapeLayerMask = false;
        // The target combines the stencil's placement and extra destinations bitwise.
        m_newPlacement = stencilDesc.creationManager.objectInfo.placementDestination | stencilDesc.creationManager.objectInfo.extraDestinations;

        GameObjectInfo objInfo = stencilDesc.gameObject.GetComponent<GameObjectInfo>();
        if ( objInfo == null )
        {
            return;
        }

        if( !objInfo.gameObject.activeSelf )
        {
            return;
        }

        IShapedObject shapedObject = objInfo.GetComponent<IShapedObject>();
        if( shapedObject == null )
        {
            return;
        }

        // The previous zone and its meshes are destroyed before a new one replaces it.
        if( stencilDesc.spacingZone != null )
        {
            DestroyMeshes( stencilDesc.spacingZone );
            UnityEngine.Object.Destroy( stencilDesc.spacingZone );
        }

        List<Vector2> shape = shapedObject.GetShape( ShapeLayer.Default, false ).mutablePoints;
        // Shape points are world XZ positions. They are moved into the stencil's local space
        // because the zone is parented without keeping world position.
        shape = shape.ConvertAll( x => objInfo.transform.InverseTransformPoint( x.x, 0, x.y ).ToV2() );
        List<IntPoint> polygon = ToIntPoints( shape );
        // Built at height 0.1 with 5×5 tiles on layer 1.
        GameObject spacing = GenerateSpacingForPolygon( polygon, 0.1f, new Vector2(5, 5), 1 );
        stencilDesc.spacingZone = spacing;
        spacing.transform.SetParent( stencilDesc.gameObject.transform, false );
    }
}
