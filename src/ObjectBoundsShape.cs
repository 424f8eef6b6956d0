/*
 * Supplies footprint shapes and bounds for a placed object, with one ShapeSettings entry per
 * ShapeLayer. A lookup maps the requested layer to its settings, falling back to the Default
 * layer. Bounds are then derived from a mesh, a renderer, serialized bounds or a polygon.
 * GetShapeForSettings turns those bounds into four ground-plane corners, using either the live
 * transform or the TransformInfo taken in Awake; polygons are transformed point by point instead.
 * Renderer and mesh bounds are cached per layer when the settings dictionary is first built, and
 * locked layers yield Shape.Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Attributes;
using UnityEngine;
using Settings;
using Geometry;
using DrateLix.Structures;

public class ObjectBoundsShape : MonoBehaviour, IShapedObject, IBoundsObject
{
    /// <summary>
    /// Per-layer caches are filled once and never refreshed, so a later change to the renderer or
    /// mesh is not picked up.
    /// </summary>
    Dictionary<ShapeLayer, Bounds> m_cachedRenderer = new Dictionary<ShapeLayer, Bounds>();
    Dictionary<ShapeLayer, Bounds> m_cachedMeshRendererBounds = new Dictionary<ShapeLayer, Bounds>();

    /// <summary>
    /// When set, shape corners are rounded to one decimal place.
    /// </summary>
    [SerializeField]
    bool truncateValues = false;

    [Serializable]
    public class ShapeSettings
    {
        public ShapeLayer layer;

        public BoundsSource boundsSource;
        
        public BoundsDimension boundsDimension;

        public MeshRenderer boundsTargetRenderer;

        public Bounds bounds;

        [SerializeField, FancyArray, PositionHandle(false)]
        public List<Vector3> polygon;
    }

    public enum BoundsSource
    {
        UseMeshBounds,
        UseObjectScales,
        UseRendererBounds,
        UseBounds,
        UsePolygon
    }

    
    [SerializeField]
    public ShapeSettings[] m_shapes;
    Dictionary<ShapeLayer, ShapeSettings> m_shapeSettingsLazy;
    /// <summary>
    /// Built once from m_shapes on first access. A duplicate layer in m_shapes makes Add throw.
    /// Replacing m_shapes afterwards does not rebuild this dictionary, so SetupShapesWithBounds has
    /// to run before the first lookup.
    /// </summary>
    Dictionary<ShapeLayer, ShapeSettings> m_shapeSettings
    {
        get
        {
            if (m_shapeSettingsLazy != null)
                return m_shapeSettingsLazy;
            
            m_shapeSettingsLazy = new Dictionary<ShapeLayer, ShapeSettings>(m_shapes.Length);
            
            for (var i = 0; i < m_shapes.Length; i++)
            {
                var shapeSetting = m_shapes[i];
                m_shapeSettingsLazy.Add(shapeSetting.layer, shapeSetting);
                
                //seed the cache
                GetCachedRendererDimensions(shapeSetting);
                GetCachedMeshBounds(shapeSetting);
            }

            return m_shapeSettingsLazy;
        }
    }

    /// <summary>
    /// Renderer bounds are world-space, so the object's local rotation is zeroed while they are
    /// read and then restored. Each size component is divided by lossyScale to undo scaling, while
    /// the center stays in world space. With no renderer assigned it returns an empty Bounds and
    /// caches nothing, so the read is retried on every call. A zero scale component divides by
    /// zero.
    /// </summary>
    private Bounds GetCachedRendererDimensions(ShapeSettings settings)
    {
        Bounds cachedBounds;

        if (!m_cachedRenderer.TryGetValue(settings.layer, out cachedBounds) && settings.boundsTargetRenderer != null)
        {
            var originalRotation = transform.localRotation;
         
            //don't want rotation to affect the bounds (AABB!)
            transform.localRotation = Quaternion.Euler(Vector3.zero);
            
            cachedBounds = settings.boundsTargetRenderer.bounds;
            var lossyScale = transform.lossyScale;
            cachedBounds.size = new Vector3(cachedBounds.size.x / lossyScale.x, cachedBounds.size.y / lossyScale.y, cachedBounds.size.z / lossyScale.z);
            
            transform.localRotation = originalRotation;
            
            m_cachedRenderer.Add(settings.layer, cachedBounds);
        }

        return cachedBounds;
    }
    
    /// <summary>
    /// Reads the shared mesh's own bounds, which are in mesh-local space with no scale or rotation.
    /// The renderer needs a MeshFilter with a mesh. A missing renderer returns an empty Bounds
    /// without caching it.
    /// </summary>
    private Bounds GetCachedMeshBounds(ShapeSettings settings)
    {
        Bounds cachedBounds;

        if (!m_cachedMeshRendererBounds.TryGetValue(settings.layer, out cachedBounds) && settings.boundsTargetRenderer != null)
        {
            cachedBounds = settings.boundsTargetRenderer.GetComponent<MeshFilter>().sharedMesh.bounds;

            m_cachedMeshRendererBounds.Add(settings.layer, cachedBounds);
        }

        return cachedBounds;
    }

    TransformInfo m_transformInfo;

    void Awake()
    {
        // Taken once here; the async shape paths read it instead of the live transform.
        m_transformInfo = new TransformInfo(transform);
    }
    
    /// <summary>
    /// Unknown layers fall back to the Default entry, so m_shapes needs a Default layer or the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    ShapeSettings GetSettings(ShapeLayer layer)
    {
        ShapeSettings settings;

        if (m_shapeSettings.ContainsKey(layer))
        {
            settings = m_shapeSettings[layer];
        }
        else
        {
            settings = m_shapeSettings[ShapeLayer.Default];
        }
        return settings;
    }

    /// <summary>
    /// Filled by LockShape. Nothing here removes entries, and locking the same layer twice stores
    /// it twice.
    /// </summary>
    List<ShapeLayer> m_lockedShaped = new List<ShapeLayer>();

    /// <summary>
    /// A locked layer returns Shape.Empty before any settings lookup.
    /// </summary>
    public virtual Shape GetShape(ShapeLayer layer, bool async = false)
    {
        if (m_lockedShaped.Contains(layer))
            return Shape.Empty;
        
        return GetShapeForSettings(GetSettings(layer), async);
    }

    /// <summary>
    /// Yields exactly one shape, treating the mask as a single layer.
    /// </summary>
    public virtual IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false)
    {
        yield return GetShape(mask, async);
    }
    
    /// <summary>
    /// Returns the same single shape, wrapped in a one-element array.
    /// </summary>
    public virtual Shape[] GetShapes(ShapeLayer mask, bool async = false)
    {
        return new []{GetShape(mask, async)};
    }

    public virtual bool IsShapeObjectFor(GameObject gameObject)
    {
        return gameObject == this.gameObject;
    }

    /// <summary>
    /// The placement destination is not consulted. An OverrideObstacleForLayer component on the
    /// same object decides the layer; without one, the result is Default.
    /// </summary>
    public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination)
    {
        Settings.OverrideObstacleForLayer overrideObstacleLayer = gameObject.GetComponent<Settings.OverrideObstacleForLayer>();
        if (overrideObstacleLayer != null)
        {
            return overrideObstacleLayer.shapeLayer;
        }
        
        return ShapeLayer.Default;
    }

    public Bounds GetBounds(ShapeLayer layer, bool worldBounds = false)
    {
        var dimensions = GetSettings(layer);

        return GetBounds(dimensions, worldBounds);
    }

    /// <summary>
    /// Returns the full local size along x, or along y when the layer's dimension is Height. Local
    /// bounds are used because worldBounds stays false.
    /// </summary>
    public float GetWidth(ShapeLayer layer)
    {
        var bounds = GetBounds(layer);
        if (GetSettings(layer).boundsDimension == BoundsDimension.Width)
        {
            return bounds.extents.x * 2;
        }
        else
        {
            return bounds.extents.y * 2;
        }
    }
    
    /// <summary>
    /// Mirrors GetWidth with the test inverted: a Height layer reports size.x, and a Width layer
    /// reports size.y.
    /// </summary>
    public float GetHeight(ShapeLayer layer)
    {
        var bounds = GetBounds(layer);
        if (GetSettings(layer).boundsDimension == BoundsDimension.Height)
        {
            return bounds.extents.x * 2;
        }
        else
        {
            return bounds.extents.y * 2;
        }
    }

    public enum BoundsDimension
    {
        Width,
        Height
    }

    [ShowOnly]
    bool m_isDiagonal = false;

    /// <summary>
    /// Drives the 1.4 snapping of UseBounds sizes and the scaling of the center in
    /// GetBoundsOriginal.
    /// </summary>
    public bool isDiagonal
    {
        get { return m_isDiagonal; }
        set { m_isDiagonal = value; }
    }
    
    /// <summary>
    /// Only UseBounds honours worldBounds. Mesh, renderer and polygon bounds come back as cached or
    /// computed, whatever the flag.
    /// </summary>
    Bounds GetBounds(ShapeSettings settings, bool worldBounds = false)
    {
        Bounds bounds = new Bounds();
        
        switch(settings.boundsSource)
        {
            case BoundsSource.UseMeshBounds:
                bounds = GetCachedMeshBounds(settings);
                break;
            case BoundsSource.UseRendererBounds:
                bounds = GetCachedRendererDimensions(settings);
                break;
            case BoundsSource.UseBounds:
                bounds = settings.bounds;
                
                if (isDiagonal)
                {
                    // Diagonal objects snap their x and z sizes to the nearest multiple of 1.4.
                    // For example, a size.x of 5 gives 5 / 1.4 ≈ 3.57, which rounds to 4, so the
                    // result is 5.6.
                    bounds.size = new Vector3(Mathf.Round(bounds.size.x / 1.4f) * 1.4f, bounds.size.y, Mathf.Round(bounds.size.z / 1.4f) * 1.4f); 
                }
                
                if (worldBounds)
                {
                    bounds = TransformBounds(transform, bounds);
                }

                break;
            case BoundsSource.UsePolygon:
                // Polygon bounds keep only the rectangle's width and depth, get a fixed height of
                // 10, and are centered at the origin rather than on the rectangle.
                Rect rect = Utils.PolygonBounds(settings.polygon);
                
                var size = new Vector3(rect.width, 10, rect.height);
                
                bounds = new Bounds(Vector3.zero, size);
                
                break;
        }

        return bounds;
    }
    
    /// <summary>
    /// Builds a world axis-aligned box that encloses the transformed local box. For example,
    /// extents (1,1,1) turned 45 degrees about Y at unit scale give axisX (0.707,0,-0.707) and
    /// axisZ (0.707,0,0.707), so the world extents.x is 1.414.
    /// </summary>
    static Bounds TransformBounds(Transform transform,Bounds localBounds) 
    {
        var center = transform.TransformPoint(localBounds.center);

        // transform the local extents' axes
        var extents = localBounds.extents;
        var axisX = transform.TransformVector(new Vector3(extents.x, 0, 0));
        var axisY = transform.TransformVector(new Vector3(0, extents.y, 0));
        var axisZ = transform.TransformVector(new Vector3(0, 0, extents.z));
        
        // sum their absolute value to get the world extents
        extents.x = Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x);
        extents.y = Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y);
        extents.z = Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z);

        return new Bounds {center = center, extents = extents};
    }


    /// <summary>
    /// Only UseBounds has a non-zero center. When isDiagonal is set, x and z are multiplied by 1.4,
    /// so a center of (1,0,2) becomes (1.4,0,2.8).
    /// </summary>
    private Vector3 GetBoundsOriginal(ShapeSettings settings)
    {
        Vector3 originalCenter = Vector3.zero;
        if (settings.boundsSource == BoundsSource.UseBounds)
        {
            originalCenter = settings.bounds.center;
        }
        
        if (isDiagonal)
        {
            originalCenter.x = originalCenter.x * 1.4f;
            originalCenter.z = originalCenter.z * 1.4f; 
        }

        return originalCenter;
    }

    /// <summary>
    /// Corners run (-x,+z), (+x,+z), (+x,-z), (-x,-z) around the center from GetBoundsOriginal. The
    /// half-sizes come from the layer's local bounds.
    /// </summary>
    Shape GetShapeForSettings(ShapeSettings settings, bool async = false)
    {
        if(settings.boundsSource == BoundsSource.UsePolygon)
        {
            return GetShapeFromPolygon(settings.polygon, async);
        }
        
        var points = new Vector2[4];

        //since bounds gives you width and height, and we want radius of vectors from the pivot, we divide by 2
        var bounds = GetBounds(settings.layer).size / 2; 

        // For Height layers the half x and y are swapped, so the corners take the y half-size as
        // their x-span while z keeps the z-span.
        if (settings.boundsDimension == BoundsDimension.Height)
        {
            var extentsWidth = bounds.x;
            bounds.x = bounds.y;
            bounds.y = extentsWidth;
        }
        
        Vector3 originalCenter = GetBoundsOriginal(settings);

        // The non-async path reads Unity's Transform directly; the async path uses the
        // TransformInfo built in Awake.
        if (!async)
        {
            points[0] = Utils.v2Fromv3(transform.TransformPoint(originalCenter + new Vector3(-bounds.x, 0, bounds.z)));
            points[1] = Utils.v2Fromv3(transform.TransformPoint(originalCenter + new Vector3(bounds.x, 0, bounds.z)));
            points[2] = Utils.v2Fromv3(transform.TransformPoint(originalCenter + new Vector3(bounds.x, 0, -bounds.z)));
            points[3] = Utils.v2Fromv3(transform.TransformPoint(originalCenter + new Vector3(-bounds.x, 0, -bounds.z)));
        }
        else
        {
            points[0] = Utils.v2Fromv3(m_transformInfo.TransformPoint(originalCenter + new Vector3(-bounds.x, 0, bounds.z)));
            points[1] = Utils.v2Fromv3(m_transformInfo.TransformPoint(originalCenter + new Vector3(bounds.x, 0, bounds.z)));
            points[2] = Utils.v2Fromv3(m_transformInfo.TransformPoint(originalCenter + new Vector3(bounds.x, 0, -bounds.z)));
            points[3] = Utils.v2Fromv3(m_transformInfo.TransformPoint(originalCenter + new Vector3(-bounds.x, 0, -bounds.z)));
        }
        
        if (truncateValues)
        {
            for (int i = 0; i < points.Length; i++)
            {
                // Rounds to one decimal place: 3.14159 becomes 31.4159, rounds to 31, and gives
                // 3.1.
                points[i] = new Vector2(Mathf.RoundToInt(points[i].x * 10) / 10f, Mathf.RoundToInt(points[i].y * 10) / 10f);
            }
        }
        

        // The shape is named after the GameObject.
        return new Shape(points){name = gameObject.name};
    }

    /// <summary>
    /// Polygon points are local and go through the live transform, or through its snapshot when
    /// async is requested.
    /// </summary>
    Shape GetShapeFromPolygon(List<Vector3> polygon, bool async)
    {
        List<Vector2> transformedPoints = new List<Vector2>();
        
        // An empty polygon yields a Shape with no points.
        foreach (var point in polygon)
        {
            transformedPoints.Add(Utils.v2Fromv3(async ? m_transformInfo.TransformPoint(point) : transform.TransformPoint(point)));
        }

        return new Shape(transformedPoints){name = gameObject.name};
    }
    
    /// <summary>
    /// Draws in a space with the object's position and rotation but unit scale, so sizes and
    /// polygon points appear unscaled. Default layers are drawn green and others white, and the
    /// previous Gizmos matrix is restored at the end.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        Matrix4x4 offset = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
        Matrix4x4 gizmosMatrixBefore = Gizmos.matrix;

        Gizmos.matrix *= offset;
            
        foreach (var shape in m_shapes)
        {
            var center = GetBoundsOriginal(shape);
            var size = GetBounds(shape).size;

            if (shape.layer == ShapeLayer.Default)
            {
                Gizmos.color = Color.green;
            }
            else
            {
                Gizmos.color = Color.white;
            }

            if(shape.boundsSource == BoundsSource.UsePolygon)
            {
                // The outline starts from the last point, so the first segment closes the loop
                // from last to first. Fewer than three points draws nothing.
                if (shape.polygon.Count >= 3)
                {
                    
                    var lastPoint = shape.polygon[shape.polygon.Count - 1];

                    for (var i = 0; i < shape.polygon.Count; i++)
                    {
                        var nextPoint = shape.polygon[i];
                        Gizmos.DrawLine(lastPoint, nextPoint);
                        lastPoint = nextPoint;
                    }
                }
            }
            else
            {
                // Cubes use local bounds, since GetBounds is called here without worldBounds.
                Gizmos.DrawWireCube(center, size);
            }
            
            
            
        }
            
        Gizmos.matrix = gizmosMatrixBefore;
    }

    /// <summary>
    /// Every later GetShape call for this layer returns Shape.Empty.
    /// </summary>
    public void LockShape(ShapeLayer layer)
    {
        m_lockedShaped.Add(layer);
    }

    /// <summary>
    /// Replaces all settings with a Default entry and a Road entry, both using the given bounds.
    /// Existing renderer and mesh caches and any already built lookup are left as they are.
    /// </summary>
    public void SetupShapesWithBounds(Bounds defaultBounds, Bounds roadBounds)
    {
        m_shapes = new[]
        {
            new ShapeSettings {bounds = defaultBounds, layer = ShapeLayer.Default, boundsSource = BoundsSource.UseBounds},
            new ShapeSettings {bounds = roadBounds, layer = ShapeLayer.Road, boundsSource = BoundsSource.UseBounds}
        };
    }
}
