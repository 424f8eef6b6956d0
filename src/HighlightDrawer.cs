/*
 * Builds and draws highlight geometry for a selected lane or junction, for pick targets and for an
 * optional cursor mesh. Setting highlightedLane or highlightedJunction rebuilds their meshes at
 * once, wrapping each in a HighlightedObject that pairs a mesh, a color callback and a material.
 * Draw then renders everything, calling the color callbacks each time so colors follow live lane
 * state. Lane meshes are flat ribbons from GenerateMeshForPath, while junction connection lanes
 * use Clipper outlines. Meshes from finalized HighlightedObjects go into a static concurrent queue
 * that Draw empties, and the static lineMaterial shared by all instances is assigned by the first
 * constructor.
 */
using Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;

using ClipperLib;
using TrafficSystem;
using UnityEngine.Rendering;

/// <summary>
/// This class holds the logic for drawing objects(lines, meshes) that are supposed to be highlighted.
/// </summary>
public class HighlightDrawer
{
    /// <summary>
    /// Lane path highlighting logic
    /// </summary>
    protected static Material lineMaterial;

    /// <summary>
    /// Meshes of finalized highlight objects, destroyed later on the main thread
    /// </summary>
    private static readonly ConcurrentQueue<Mesh> s_releasedMeshes = new ConcurrentQueue<Mesh>();

    /// <summary>
    /// Called at the start of Draw, so meshes released by finalizers are destroyed on the thread
    /// doing the drawing rather than the garbage collector's thread, since Unity objects must be
    /// destroyed on the main thread.
    /// </summary>
    private static void DestroyReleasedMeshes()
    {
        while (s_releasedMeshes.TryDequeue(out Mesh mesh))
        {
            if (mesh != null)
            {
                GameObject.Destroy(mesh);
            }
        }
    }

    /// <summary>
    /// Material used for the highlighted lanes
    /// </summary>
    private Material m_highlightedLaneMaterial;

    /// <summary>
    /// Material used for the junction polygon
    /// </summary>
    private Material m_highlightedJunctionMaterial;

    /// <summary>
    /// A list of highlighted meshes of the lanes of a lane
    /// <remarks>creates a highlighted object for itself as well</remarks>
    /// </summary>
    private IHighlightedObject[] m_highlightedLanes;

    /// <summary>
    /// The lane that is currently highlighted.
    /// </summary>
    public Lane highlightedLane
    {
        get
        {
            return m_highlightedLane;
        }
        set
        {
            if (m_highlightedLane != value)
            {
                m_highlightedLane = value;
                // Meshes are rebuilt only when the lane actually changes, so assigning the same
                // lane again costs nothing.
                GenerateHighlightedLaneMesh();
            }
        }
    }
    private Lane m_highlightedLane = null;

    private IHighlightedObject m_highlightedJunctionObject = null;
    private IHighlightedObject[] m_highlightedJunctionLanes = null;

    public Junction highlightedJunction
    {
        get
        {
            return m_highlightedJunction;
        }
        set
        {
            if (m_highlightedJunction == value)
            {
                return;
            }
            m_highlightedJunction = value;
            // Clearing drops the old HighlightedObjects, and their finalizers later queue the
            // meshes for destruction.
            if (m_highlightedJunction == null)
            {
                m_highlightedJunctionLanes = null;
                m_highlightedJunctionObject = null;
                return;
            }
            m_highlightedJunction = value;

            GenerateHighlightedJunctionData();
        }
    }
    private Junction m_highlightedJunction;

    public Material cursorMaterial;
    public Mesh cursorMesh;

    public Vector3 cursorPosition;
    public Quaternion cursorRotation = Quaternion.identity;
    public Vector3 cursorScale = Vector3.one;

    public bool showCursor = false;

    private IPickTarget m_highlightedPickTarget;
    /// <summary>
    /// Targets added through AddHighlightedTarget, kept apart from the single pick target so
    /// RebuildHighlightedObjects can regenerate both sets.
    /// </summary>
    private List<IPickTarget> m_highlightedTargets = new List<IPickTarget>();
    /// <summary>
    /// Flattened highlight objects of the pick target and every added target, drawn by
    /// DrawHighlightedObjects.
    /// </summary>
    private List<IHighlightedObject> m_highlightedObjects = new List<IHighlightedObject>();
    private IPickTarget highlightedPickTarget
    {
        get
        {
            return m_highlightedPickTarget;
        }
        set
        {
            if (m_highlightedPickTarget == value)
            {
                return;
            }
            m_highlightedPickTarget = value;
            RebuildHighlightedObjects();
        }
    }

    public HighlightDrawer(Material highlightedLaneMaterial, Material highlightedJunctionMaterial)
    {
        m_highlightedLaneMaterial = highlightedLaneMaterial;
        m_highlightedJunctionMaterial = highlightedJunctionMaterial;

        // Sets the static lineMaterial, which HighlightedObject falls back to when given no
        // material, so a drawer must exist before such objects are built.
        CreateHighlightedLaneMaterial();
    }

    public void SetHighlightedObject(TrafficSystem.TrafficAgentsParent trafficAgentsParent)
    {

        // Highlighting a junction clears the lane and the reverse, so at most one of the two is
        // drawn through these paths; any other parent type that is not a Road leaves both
        // unchanged.
        if (trafficAgentsParent is Junction junction)
        {
            highlightedJunction = junction;
            highlightedLane = null;
        }
        else if (trafficAgentsParent is Lane lane)
        {
            highlightedLane = lane;
            highlightedJunction = null;
        }
        else
        {
            if (trafficAgentsParent is Road road)
            {
                // A road is shown through one of its lanes, preferring the lane that runs with the
                // road's direction.
                highlightedLane = road.LaneWithRoadDirection() ?? road.LaneWithNonRoadDirection();
                highlightedJunction = null;
            }
            return;
        }
    }

    public void SetHighlightedTarget(IPickTarget pickTarget)
    {
        highlightedPickTarget = pickTarget;
    }

    private void RebuildHighlightedObjects()
    {
        // Rebuilds from scratch: the pick target's meshes come first, then those of each added
        // target.
        m_highlightedObjects.Clear();
        GenerateHighlightedObjectForPickTarget(m_highlightedPickTarget);
        if (m_highlightedTargets.Count == 0)
        {
            return;
        }
        foreach (var i in m_highlightedTargets)
        {
            m_highlightedObjects.AddRange(i.GetHighlightMesh());
        }

    }

    public void ClearHighlightedTargets()
    {
        m_highlightedTargets.Clear();
        RebuildHighlightedObjects();
    }
    public void AddHighlightedTarget(IPickTarget pickTarget)
    {
        if(pickTarget == null)
        {
            return;
        }
        m_highlightedTargets.Add(pickTarget);
        // Appends without a full rebuild, so adding a target does not regenerate the meshes of
        // targets already present.
        m_highlightedObjects.AddRange(pickTarget.GetHighlightMesh());
    }

    /// <summary>
    /// Create a material to border the highlighted Lane with.
    /// </summary>
    void CreateHighlightedLaneMaterial()
    {
        // lineMaterial is static, so only the first instance's lane material is configured and
        // used for lines; later instances keep the one already set.
        if (lineMaterial)
        {
            return;
        }
        lineMaterial = m_highlightedLaneMaterial;
        // Culling off shows the ribbon whichever way its triangles wind, and disabling depth
        // writes keeps overlapping highlights from hiding each other.
        lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        lineMaterial.SetInt("_ZWrite", 0);
    }


    /// <summary>
    /// Builds a flat ribbon of width roadWidth along points, two vertices per point, with the
    /// texture repeating every segmentLength along the path. An empty list gives a negative
    /// triangle array size and throws; a single point gives a zero normal and no triangles.
    /// </summary>
    public static Mesh GenerateMeshForPath(IList<Vector3> points, float roadWidth, float roadLength, float segmentLength)
    {
        var vertices = new Vector3[points.Count * 2];
        var uv = new Vector2[vertices.Length];
        var triangles = new int[(points.Count - 1) * 2 * 3];

        int offset = 0;
        int triangleIndex = 0;

        float sumLeft = 0f;
        float sumRight = 0f;

        for (int i = 0; i < points.Count; i++)
        {
            // The side direction comes from the sum of the outgoing and incoming segment vectors,
            // so inner points use the average of both directions and end points use their single
            // segment.
            var normal = Vector2.zero;
            if (i < points.Count - 1)
            {
                normal += (Geometry.Utils.v2Fromv3(points[(i + 1) % points.Count]) - Geometry.Utils.v2Fromv3(points[i]));
            }

            if (i > 0)
            {
                normal += Geometry.Utils.v2Fromv3(points[i]) - Geometry.Utils.v2Fromv3(points[(i - 1 + points.Count) % points.Count]);
            }
            normal.Normalize();

            // Rotating the normalized direction 90 degrees gives the sideways offset, and the two
            // vertices sit half the width to each side; with width 3 each lies 1.5 units from the
            // point.
            Vector2 posOffset = new Vector2(-normal.y, normal.x);
            vertices[offset + 0] = points[i] + Geometry.Utils.v3Fromv2(posOffset * roadWidth * 0.5f, 0f);
            vertices[offset + 1] = points[i] - Geometry.Utils.v3Fromv2(posOffset * roadWidth * 0.5f, 0f);

            if (offset > 0)
            {
                sumLeft += (vertices[offset - 2] - vertices[offset]).magnitude;
                sumRight += (vertices[offset - 1] - vertices[offset + 1]).magnitude;
            }

            // The shorter of the two edge lengths is used so the texture does not stretch on the
            // outer side of curves; with segmentLength 3 and 6 units travelled, v is 2.
            float sum = sumLeft > sumRight ? sumRight : sumLeft;
            uv[offset + 0] = new Vector2(0.0f, sum / segmentLength);
            uv[offset + 1] = new Vector2(1.0f, sum / segmentLength);

            if (i < points.Count - 1)
            {
                // Each quad between point i and i+1 is two triangles (o, o+2, o+1) and (o+1, o+2,
                // o+3), where o is the left vertex of point i; the last point writes no triangles.
                triangles[triangleIndex + 0] = offset;
                triangles[triangleIndex + 1] = (offset + 2) % vertices.Length;
                triangles[triangleIndex + 2] = offset + 1;

                triangles[triangleIndex + 3] = offset + 1;
                triangles[triangleIndex + 4] = (offset + 2) % vertices.Length;
                triangles[triangleIndex + 5] = (offset + 3) % vertices.Length;
            }

            offset += 2;
            triangleIndex += 6;
        }

        Mesh planeMesh = new Mesh
        {
            vertices = vertices,
            triangles = triangles,
            uv = uv
        };
        return planeMesh;
    }
    /// <summary>
    /// Generates the highlight meshes for the highlighted lane and, for a maneuver lane, for the lanes it intersects
    /// </summary>
    void GenerateHighlightedLaneMesh()
    {
        if (m_highlightedLane == null)
        {
            return;
        }

        Mesh m;

        int index = 0;
        float scale = 3f;
        // Only a maneuver lane without a road also highlights the lanes it intersects; all lanes
        // use width 3 and texture repeat length 3.
        if (m_highlightedLane.road == null && m_highlightedLane is ManeuverLane maneuver)
        {
            var intersectedLanes = maneuver.intersectedLanes;
            // One slot per intersected lane plus one for the lane itself; with two intersected
            // lanes, slots 0 and 1 are red and slot 2 holds the lane in white.
            m_highlightedLanes = new IHighlightedObject[1 + intersectedLanes.Count];

            Func<Lane, Color> colorFunction = (l) =>
            {
                return Color.red;
            };

            foreach (var i in intersectedLanes)
            {
                m = GenerateMeshForPath(i.lanePath, scale, i.destination, scale);
                if (m != null)
                {
                    m_highlightedLanes[index++] = new HighlightedObject<Lane>(i, m, colorFunction);
                }
            }
        }
        else
        {
            m_highlightedLanes = new IHighlightedObject[1];
        }

        m = GenerateMeshForPath(m_highlightedLane.lanePath, scale, m_highlightedLane.destination, scale);
        // The lane itself goes into the slot after the intersected lanes, so it is drawn after
        // them.
        m_highlightedLanes[index] = new HighlightedObject<Lane>(m_highlightedLane, m, (l) => Color.white);
    }

    public static List<Vector2> GenerateOutlineForPath(IList<Vector3> path)
    {
        // Clipper works on integers, so x and z are scaled by 100 and rounded; the point (1.234,
        // y, 5.678) becomes (123, 568).
        float precision = 100;
        var clipperPath = Geometry.Utils.ConvertPoints(path, (Vector3 v3) => { return new IntPoint(Mathf.RoundToInt(v3.x * precision), Mathf.RoundToInt(v3.z * precision)); });

        // Miter limit 2 and arc tolerance 0.25, with square joins and butt ends on the open path
        // so the outline stops flush with the path's ends.
        ClipperOffset clipperOffset = new ClipperOffset(2d, 0.25);
        clipperOffset.AddPath(clipperPath, JoinType.jtSquare, EndType.etOpenButt);

        List<List<IntPoint>> solution = new List<List<IntPoint>>();
        // The offset of 0.2 times the scale widens the path by 0.2 world units on each side.
        clipperOffset.Execute(ref solution, 0.2f * precision);

        if (solution.Count > 0)
        {
            // Only the first resulting polygon is returned, scaled back to world units as (x, z)
            // pairs; no result gives null.
            return Geometry.Utils.ConvertPoints(solution[0], (ip) => { return new Vector2(ip.X / precision, ip.Y / precision); });
        }
        return null;
    }

    /// <summary>
    /// Draws the line mesh that was generated for the highlighted Lane. 
    /// </summary>
    private void DrawHighlightedLaneMesh()
    {
        if (m_highlightedLane == null)
        {
            return;
        }

        // The lane check guards against an array left over from a lane that has since been
        // cleared.
        for (int i = 0; i < m_highlightedLanes.Length; i++)
        {
            m_highlightedLanes[i].Draw();
        }
    }

    /// <summary>
    /// Junction highlight logic - here we highlight lanes in a junction
    /// </summary>
    void GenerateHighlightedJunctionData()
    {
        if (m_highlightedJunction == null)
        {
            return;
        }

        List<Junction.LaneConnections> connections = m_highlightedJunction.laneConnections;

        // Entries stay null for connections whose outline could not be built, which is why
        // DrawHighlightedJunctionData uses a null-conditional call.
        m_highlightedJunctionLanes = new IHighlightedObject[connections.Count];


        // Inactive lanes show black, active lanes carrying agents green, and other active lanes
        // white; it runs on every draw, so colors track the simulation.
        Func<Lane, Color> colorFunction = (l) =>
        {
            return l.isActive ? (l.agents.Count > 0 ? Color.green : Color.white) : Color.black;
        };

        for (int i = 0; i < connections.Count; i++)
        {
            var connectionLane = connections[i].connectionLane;
            Mesh connectionMesh = null;

            var outline = GenerateOutlineForPath(connectionLane.lanePath);

            if (outline != null)
            {
                connectionMesh = new Mesh();
                MeshUtils.Generate(connectionMesh, outline, new Vector3(0f, 0.5f, 0f));
            }

            if (connectionMesh != null)
            {
                m_highlightedJunctionLanes[i] = new HighlightedObject<Lane>(connectionLane, connectionMesh, colorFunction);
            }
        }

        if (m_highlightedJunction.junctionPolygon != null)
        {
            Mesh junctionMesh = new Mesh();
            MeshUtils.Generate(junctionMesh, m_highlightedJunction.junctionPolygon, new Vector3(0f, 1f, 0f));
            m_highlightedJunctionObject = new HighlightedObject<Junction>(m_highlightedJunction, junctionMesh, (j) => Color.cyan, m_highlightedJunctionMaterial);
        }
        else
        {
            m_highlightedJunctionObject = null;
        }
    }

    void DrawHighlightedJunctionData()
    {
        if (m_highlightedJunction == null)
        {
            return;
        }

        // The junction polygon is drawn after its connection lanes.
        for (int i = 0; i < m_highlightedJunctionLanes.Length; i++)
        {
            m_highlightedJunctionLanes[i]?.Draw();
        }

        m_highlightedJunctionObject?.Draw();
    }

    private void DrawCursorMesh()
    {
        if (!showCursor || cursorMesh == null)
        {
            return;
        }
        // A missing cursor material leaves whatever pass was last set active for the cursor draw.
        cursorMaterial?.SetPass(0);

        var cursorTransform = Matrix4x4.TRS(cursorPosition, cursorRotation, cursorScale);
        Graphics.DrawMeshNow(cursorMesh, cursorTransform);
    }
    public void Draw()
    {
        // Order matters: released meshes are destroyed before anything draws, and since several
        // parts use Graphics.DrawMeshNow, Draw belongs in a rendering callback.
        DestroyReleasedMeshes();
        DrawHighlightedLaneMesh();
        DrawHighlightedJunctionData();
        DrawCursorMesh();
        DrawHighlightedObjects();
    }

    public void HideCursor()
    {
        showCursor = false;
    }

    private void GenerateHighlightedObjectForPickTarget(IPickTarget pickTarget)
    {
        if (pickTarget == null)
        {
            return;
        }
        m_highlightedObjects.AddRange(pickTarget.GetHighlightMesh());
    }

    private void DrawHighlightedObjects()
    {
        // Skips drawing when neither a pick target nor added targets exist, even if objects remain
        // in the list.
        if(m_highlightedObjects == null || (m_highlightedTargets.Count == 0 && m_highlightedPickTarget == null))
        {
            return;
        }
        foreach(var i in m_highlightedObjects)
        {
            i.Draw();
        }
    }

    public interface IHighlightedObject
    {
        void Draw();
    }

    public class HighlightedObject<T> : IHighlightedObject
    {
        public T sourceObject
        {
            get
            {
                return m_sourceObject;
            }
        }

        private T m_sourceObject;
        private Func<T, Color> m_objectColor;
        private Mesh m_objectMesh { get; }
        private Material m_material;

        private bool m_useDrawMeshNow = true;

        public HighlightedObject(T sourceObject, Mesh objectMesh, Func<T, Color> objectColor, Material material = null, bool useDrawMeshNow = true)
        {

            m_material = material;
            // Without an explicit material the shared static lineMaterial is used, so all such
            // objects overwrite the same _Color before drawing.
            if (m_material == null)
            {
                m_material = lineMaterial;
            }

            m_sourceObject = sourceObject;
            m_objectMesh = objectMesh;
            m_objectColor = objectColor;
            m_useDrawMeshNow = useDrawMeshNow;
        }

        /// <summary>
        /// Finalizers run on the garbage collector's thread, so the mesh is only queued here and
        /// destroyed later by DestroyReleasedMeshes.
        /// </summary>
        ~HighlightedObject()
        {
            s_releasedMeshes.Enqueue(m_objectMesh);
        }

        public void Draw()
        {
            // The color is set right before each draw because the material is often shared with
            // other highlighted objects.
            m_material.SetColor("_Color", m_objectColor(m_sourceObject));
            // DrawMeshNow renders immediately with the pass just set, while DrawMesh queues the
            // mesh for the normal render on layer 0; both lift it 0.1 units.
            if(m_useDrawMeshNow)
            {
                m_material.SetPass(0);
                Graphics.DrawMeshNow(m_objectMesh, new Vector3(0f, 0.1f, 0f), Quaternion.identity);
            }
            else
            {
                Graphics.DrawMesh(m_objectMesh, new Vector3(0f, 0.1f, 0f), Quaternion.identity, m_material, 0);
            }
            
        }
    }
}
