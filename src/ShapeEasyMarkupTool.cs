/*
 * Provides an editing tool that lets the user draw a closed polyline across a shape's outline and
 * records it as new points, edges and a polygon id in a shared markup graph. Activate loads the
 * MarkupData (points plus PolyEdge records, seeded from the shape outline) or builds it, then
 * hands the tool's polyline and selection objects to the ShapeMarkup for display. CheckInput turns
 * raw mouse buttons into start, cancel and finish signals. UpdateCursor and Update keep
 * SelectionInfo on the nearest point or edge, with angle and edge snapping, and append clicked
 * points to the polyline. Finish then converts the polyline into markup points and edges,
 * splitting non-outline edges it lands on, and tags each resulting edge with a new polygon id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using ExtensionMethods;
using DrateLix.Structures;
using UnityEngine;
using Random = System.Random;
using Object = UnityEngine.Object;


public class ShapeEasyMarkupTool : Tool
{
    /// <summary>
    /// Says how a polyline entry relates to the markup: an existing markup point, a spot on an
    /// edge, a free spot inside the shape, or a repeat of an earlier polyline entry. Finish
    /// switches on it to decide whether to add a point, split an edge or copy an index.
    /// </summary>
    public enum PositionOnPolygon
    {
        point,
        line,
        inside,
        newPoint
    }

    /// <summary>
    /// Serializable store of the markup graph: points addressed by index, edges that refer to
    /// points by index, and a free list so released point slots are reused and other indices stay
    /// stable.
    /// </summary>
    [Serializable]

    public class MarkupData
    {
        /// <summary>
        /// Next polygon id to hand out; it is serialized, so ids keep counting up across saves
        /// instead of restarting at zero.
        /// </summary>
        [SerializeField] [HideInInspector] int currentPolygonId;
        /// <summary>
        /// Released slots stay in the list holding Vector3.positiveInfinity, so a point's index
        /// never changes while edges refer to it.
        /// </summary>
        public List<SerializableVector3> points;
        /// <summary>
        /// Marked NonSerialized, so edges are not stored with the points and the free list.
        /// </summary>
        [NonSerialized] public List<PolyEdge> edges;
        public List<int> freePointIndices;

        /// <summary>
        /// Defaults to true and only the constructor sets it false, so Activate treats a default or
        /// cleared instance as needing InitMarkupData.
        /// </summary>
        [SerializeField] private bool m_isEmpty = true;
        public bool isEmpty => m_isEmpty;
        /// <summary>
        /// Example: 10 slots with 2 released gives 8 points in use.
        /// </summary>
        public int usedPointsCount => points.Count - freePointIndices.Count;

        public MarkupData(List<SerializableVector3> points, List<PolyEdge> edges)
        {
            m_isEmpty = false;
            this.points = points;
            this.edges = edges;
            freePointIndices = new List<int>();
        }

        /// <summary>
        /// Looks up both endpoints by the edge's indices; the points list must still hold those
        /// indices.
        /// </summary>
        public (Vector3, Vector3) GetEdgePoints(PolyEdge edge)
        {
            return (points[edge.p1Index], points[edge.p2Index]);
        }

        /// <summary>
        /// Post-increment: the first call returns 0, the next 1, and so on.
        /// </summary>
        public int GetNewPolygonId()
        {
            return currentPolygonId++;
        }

        /// <summary>
        /// Linear scan for an edge running p1Index to p2Index, or either way when
        /// searchForOppositeEdgeAlso is set; the first match wins and (null, false) means none.
        /// </summary>
        public (PolyEdge, bool) FindEdge(int p1Index, int p2Index, bool searchForOppositeEdgeAlso)
        {
            foreach (var edge in edges)
            {
                if ((edge.p1Index == p1Index && edge.p2Index == p2Index) ||
                    (searchForOppositeEdgeAlso && edge.p2Index == p1Index && edge.p1Index == p2Index))
                {
                    // The second item is true only when the match is stored reversed, so a caller
                    // walking p1Index to p2Index knows it runs that edge backwards.
                    return (edge, edge.p2Index == p1Index && edge.p1Index == p2Index);
                }
            }

            return (null, false);
        }

        /// <summary>
        /// Only flags the data as empty; points and edges stay in memory, and the next Activate
        /// replaces the whole object with one rebuilt from the shape outline.
        /// </summary>
        public void Clear()
        {
            m_isEmpty = true;
        }

        /// <summary>
        /// A point still named by any edge cannot be released and false is returned; otherwise its
        /// slot is kept, filled with positiveInfinity and queued for reuse by AddPoint.
        /// </summary>
        public bool ReleasePointByIndex(int pointIndex)
        {
            foreach (var edge in edges)
            {
                if (edge.p1Index == pointIndex || edge.p2Index == pointIndex)
                {
                    return false;
                }
            }

            points[pointIndex] = Vector3.positiveInfinity;
            freePointIndices.Add(pointIndex);
            return true;
        }

        /// <summary>
        /// Reuses the most recently released slot first and grows the list only when none are free.
        /// Example: after releasing 3 and then 7, the next two calls return 7 and then 3.
        /// </summary>
        public int AddPoint(Vector3 point)
        {
            if (freePointIndices.Count == 0)
            {
                points.Add(point);
                return points.Count - 1;
            }

            int index = freePointIndices[freePointIndices.Count - 1];
            freePointIndices.RemoveAt(freePointIndices.Count - 1);
            points[index] = point;
            return index;
        }
    }

    //------------------------- Edges data ----------------------
    [Serializable]
    public class PolyEdgeConnection
    {
        /// <summary>
        /// One directed link from the owning edge to the edge that follows it; visited is the
        /// per-link mark that FindAllPolygons resets and sets while tracing cycles.
        /// </summary>
        public PolyEdge neighbor;
        public bool visited;

        public PolyEdgeConnection(PolyEdge neighbor)
        {
            this.neighbor = neighbor;
        }
    }

    /// <summary>
    /// Directed edge between two markup points, stored by index, carrying the ids of polygons that
    /// use it, outgoing links to following edges, and the polygonId assigned by FindAllPolygons.
    /// </summary>
    [Serializable]
    public class PolyEdge
    {
        [field: SerializeField] public int p1Index { get; private set; }
        [field: SerializeField] public int p2Index { get; private set; }
        [field: SerializeField] public int edgeId { get; set; }
        /// <summary>
        /// Reflects only the latest Modify call: true if that call changed either endpoint, false
        /// if it passed the same pair.
        /// </summary>
        [field: SerializeField] [field: HideInInspector] public bool modified { get; private set; }
        /// <summary>
        /// Set only at construction; true for edges built from the shape outline, which Finish
        /// never splits and SnapToEdges ignores.
        /// </summary>
        [field: SerializeField] [field: HideInInspector] public bool belongsToContour { get; private set; }

        /// <summary>
        /// Ids of polygons using this edge. Finish adds the new polygon id and copies the list onto
        /// the half created by a split; duplicates are not checked, and NotUsedAnymore removes a
        /// single occurrence.
        /// </summary>
        [SerializeField] private List<int> m_polygons;
        public IReadOnlyList<int> polygons => m_polygons;
        public bool notUsedByPolygons => m_polygons.Count == 0;

        public List<PolyEdgeConnection> neighbors = new List<PolyEdgeConnection>();
        /// <summary>
        /// -1 means no cycle from FindAllPolygons has claimed this edge yet.
        /// </summary>
        [field: SerializeField] [field: HideInInspector] public int polygonId { get; set; } = -1;

        /// <summary>
        /// True while at least one outgoing link is unmarked; an edge with no links reports false.
        /// </summary>
        public bool hasUnvisitedConnections
        {
            get
            {
                foreach (var connection in neighbors)
                {
                    if (!connection.visited)
                        return true;
                }

                return false;
            }
        }

        public PolyEdge(int p1Index, int p2Index, int edgeId, bool belongsToContour)
        {
            this.p1Index = p1Index;
            this.p2Index = p2Index;
            this.edgeId = edgeId;
            this.belongsToContour = belongsToContour;
            m_polygons = new List<int>(2);
        }

        public void UsedInPolygon(int polygonId)
        {
            m_polygons.Add(polygonId);
        }

        public void NotUsedAnymore(int polygonId)
        {
            m_polygons.Remove(polygonId);
        }

        public override string ToString()
        {
            return $"{p1Index}->{p2Index} edgeId:{edgeId} neighbors: {neighbors.Count}";
        }

        /// <summary>
        /// Used to shorten an edge when a point is inserted on it; edgeId and polygon ids are kept.
        /// </summary>
        public void Modify(int p1Index, int p2Index)
        {
            modified = this.p1Index != p1Index || this.p2Index != p2Index;
            this.p1Index = p1Index;
            this.p2Index = p2Index;
        }
    }

    /// <summary>
    /// Point-based graph node with a 2D position and links to following nodes; NodesFromPoly builds
    /// these as a ring.
    /// </summary>
    private class PolyNode
    {
        public bool belongsToContour;
        public List<PolyNode> neighbors = new List<PolyNode>();
        public int index { get; }
        public Vector2 point { get; }

        public PolyNode(Vector2 point, int index, bool belongsToContour)
        {
            this.point = point;
            this.index = index;
            this.belongsToContour = belongsToContour;
        }

        /// <summary>
        /// The Vector3 is flattened with ToV2, so both constructors store the same 2D form.
        /// </summary>
        public PolyNode(Vector3 point, int index, bool belongsToContour)
        {
            this.point = point.ToV2();
            this.index = index;
            this.belongsToContour = belongsToContour;
        }
    }


    //------------------------- Edges data ----------------------

    private static List<PolyNode> NodesFromPoly(IList<Vector3> polygon)
    {
        // Builds a ring where node i links to node (i + 1) % count; each node is created once, as
        // a step's next node, and the last step reuses node 0. Example with 3 points: 0→1, 1→2,
        // 2→0. An empty polygon gives an empty list.
        int count = polygon.Count;
        List<PolyNode> contourNodes = new List<PolyNode>(count);
        for (int i = 0; i < count; i++)
        {
            Vector3 curPoint = polygon[i];
            int nextIndex = (i + 1) % count;
            Vector3 nextPoint = polygon[nextIndex];
            PolyNode curNode = i >= contourNodes.Count ? new PolyNode(curPoint, i, true) : contourNodes[i];
            PolyNode nextNode = nextIndex >= contourNodes.Count
                ? new PolyNode(nextPoint, nextIndex, true)
                : contourNodes[nextIndex];

            curNode.neighbors.Add(nextNode);
            // Contains keeps each node once, since consecutive steps share a node; the search
            // makes building quadratic in the point count.
            if (!contourNodes.Contains(curNode))
            {
                contourNodes.Add(curNode);
            }

            if (!contourNodes.Contains(nextNode))
            {
                contourNodes.Add(nextNode);
            }
        }

        return contourNodes;
    }

    private static List<PolyEdge> EdgeNodesFromPoly(IList<SerializableVector3> polygon)
    {
        // Same ring construction over edges: edge i runs from point i to point (i + 1) % count
        // with edgeId i and the outline flag, and links to edge i + 1, the last one back to edge
        // 0. Example with 4 points: 0→1, 1→2, 2→3, 3→0, so edgeId equals list position for these
        // edges.
        int count = polygon.Count;
        List<PolyEdge> contourNodes = new List<PolyEdge>(count);
        for (int i = 0; i < count; i++)
        {
            int nextIndex = (i + 1) % count;
            PolyEdge curNode = i >= contourNodes.Count ? new PolyEdge(i, nextIndex, i, true) : contourNodes[i];
            PolyEdge nextNode = nextIndex >= contourNodes.Count
                ? new PolyEdge(nextIndex, (nextIndex + 1) % count, nextIndex, true)
                : contourNodes[nextIndex];

            curNode.neighbors.Add(new PolyEdgeConnection(nextNode));
            if (!contourNodes.Contains(curNode))
            {
                contourNodes.Add(curNode);
            }

            if (!contourNodes.Contains(nextNode))
            {
                contourNodes.Add(nextNode);
            }
        }

        return contourNodes;
    }

    /// <summary>
    /// Linear search by stored index; null when absent.
    /// </summary>
    private static PolyNode FindPointWithIndex(IList<PolyNode> polygon, int index)
    {
        foreach (var polyNode in polygon)
        {
            if (polyNode.index == index)
            {
                return polyNode;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first edge ending at index, or starting at it when indexOfStartPoint is true;
    /// null when none does.
    /// </summary>
    private static PolyEdge FindEdgeForPointIndex(IList<PolyEdge> polygon, int index, bool indexOfStartPoint = false)
    {
        foreach (var polyNode in polygon)
        {
            if ((indexOfStartPoint && polyNode.p1Index == index) || (!indexOfStartPoint && polyNode.p2Index == index))
            {
                return polyNode;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the list position, not the edgeId, of the first edge whose 2D segment
    /// Utils.IsPointOnLineSegment accepts for the point with tolerance 0.001, or -1 if none.
    /// </summary>
    private static int FindEdgeIndexForPoint(IList<PolyEdge> polygonEdges, IList<Vector3> points, Vector3 point)
    {
        int curEdgeIndex = 0;
        foreach (var polyNode in polygonEdges)
        {
            if (Utils.IsPointOnLineSegment(points[polyNode.p1Index].ToV2(), points[polyNode.p2Index].ToV2(),
                    point.ToV2(), 0.001))
            {
                return curEdgeIndex;
            }

            curEdgeIndex++;
        }

        return -1;
    }

    #region Editing

    /// <summary>
    /// Live hover state, shared with the ShapeMarkup in Activate and rewritten by
    /// UpdateSelectionInfo on every cursor update.
    /// </summary>
    private SelectionInfo m_selectionInfo;
    public SelectionInfo selectionInfo => m_selectionInfo;

    /// <summary>
    /// pointIndex indexes markupData.points when pointIsOnPolyline is false and the new polyline
    /// when it is true; -1 means no point is hovered. mousePosition holds the snapped cursor
    /// position.
    /// </summary>
    [Serializable]
    public class SelectionInfo
    {
        public bool mouseIsOverPoint;
        public Vector3 mousePosition;
        public bool mouseIsOverEdge;
        public PolyEdge polygonEdge;
        public bool pointIsOnPolyline;
        public int pointIndex = -1;

        /// <summary>
        /// Resets everything except mousePosition, which the next selection update overwrites.
        /// </summary>
        public void Clear()
        {
            pointIndex = -1;
            mouseIsOverPoint = false;
            polygonEdge = null;
            mouseIsOverEdge = false;
            pointIsOnPolyline = false;
        }
    }

    [Serializable]
    public struct PolylinePoint
    {
        public SerializableVector3 point;
        public PositionOnPolygon position;
        /// <summary>
        /// For point, index is a markup point. For line, it is the crossed edge. For inside, it is
        /// set when Finish adds the point. For newPoint, it is an earlier polyline entry until
        /// Finish replaces it with that entry's point index.
        /// </summary>
        public int index;

        public PolylinePoint(Vector3 point, PositionOnPolygon position, int index)
        {
            this.point = point;
            this.position = position;
            this.index = index;
        }
    }

    /// <summary>
    /// Points clicked since Start, in order; Finish joins them into a loop, closing from the last
    /// entry back to the first.
    /// </summary>
    private List<PolylinePoint> m_newPolyline;
    public IReadOnlyList<PolylinePoint> newPolyline => m_newPolyline;

    private int m_startLineIndex;

    public ShapeEasyMarkupTool()
    {
        m_selectionInfo = new SelectionInfo();
        m_newPolyline = new List<PolylinePoint>(4);
    }

    /// <summary>
    /// UpdateCursor overwrites it with whether the selection changed, while Update sets it true at
    /// its end.
    /// </summary>
    public bool needsRepaint { get; set; }

    private ShapeMarkup m_shapeMarkup;

    /// <summary>
    /// Only the assigned markup renders: the previous one is switched off before the new one is
    /// switched on. It must be set before Activate, which reads its markupData directly.
    /// </summary>
    public ShapeMarkup shapeMarkup
    {
        get => m_shapeMarkup;
        set
        {
            if (m_shapeMarkup != null)
            {
                m_shapeMarkup.renderObject = false;
            }

            m_shapeMarkup = value;
            if (m_shapeMarkup != null)
            {
                m_shapeMarkup.renderObject = true;
            }
        }
    }

    private MarkupData m_markupData;

    /// <summary>
    /// Reuses the markup's saved data unless it is flagged empty; then a fresh graph is built from
    /// the shape outline and stored back on the markup, so both refer to the same object.
    /// </summary>
    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);

        m_selectionInfo.Clear();

        if (m_shapeMarkup.markupData.isEmpty)
        {
            m_markupData = m_shapeMarkup.markupData = InitMarkupData();
        }
        else
        {
            m_markupData = m_shapeMarkup.markupData;
        }

        // The markup receives the tool's own polyline list and selection object, so it renders
        // them as the tool edits them.
        m_shapeMarkup.newPolyline = m_newPolyline;
        m_shapeMarkup.selectionInfo = m_selectionInfo;
    }

    /// <summary>
    /// m_leftButtonDown remembers a press seen by this tool; m_leftButtonClicked is true only for
    /// the CheckInput pass where the matching release arrives, and Update reads it.
    /// </summary>
    bool m_leftButtonDown;
    bool m_leftButtonClicked;

    /// <summary>
    /// Returns ShouldCancel on a right-button press during a polyline. Otherwise a click is a left
    /// press followed by release: before starting it asks CanStart only when hovering an edge or
    /// point, and during a polyline it finishes only on the first entry (pointIndex 0), ignoring
    /// other polyline entries.
    /// </summary>
    public override Tool.InputPhase CheckInput()
    {
        if (m_inputManager.GetMouseButtonDown(1) && started)
        {
            return InputPhase.ShouldCancel;
        }

        bool isMouseDown = m_inputManager.GetMouseButtonDown(0);
        bool isMouseUp = m_inputManager.GetMouseButtonUp(0);
        // Computed before the flag update, so the release frame still sees the earlier press.
        bool isPointClicked = m_leftButtonDown && isMouseUp;
        if (!m_leftButtonDown && isMouseDown)
        {
            m_leftButtonDown = true;
        }
        else if (m_leftButtonDown && isMouseUp)
        {
            m_leftButtonDown = false;
        }

        m_leftButtonClicked = isPointClicked;
        if (isPointClicked && !started)
        {
            if (m_selectionInfo.mouseIsOverEdge || m_selectionInfo.mouseIsOverPoint)
            {
                return CanStart(m_selectionInfo, 50f);
            }
        }

        if (isPointClicked && started)
        {
            if (m_selectionInfo.mouseIsOverPoint && m_selectionInfo.pointIsOnPolyline)
            {
                if (m_selectionInfo.pointIndex != 0)
                {
                    return InputPhase.NoInput;
                }

                return InputPhase.ShouldFinish;
            }
        }

        return InputPhase.NoInput;
    }

    public override bool useGridSnapping => false;

    /// <summary>
    /// Hovering an edge can start only when the cursor is inside the shape outline and within
    /// maxSnappingDistance of the edge; hovering a point always can. Distances are compared
    /// squared: 50 becomes 2500.
    /// </summary>
    private InputPhase CanStart(SelectionInfo selectionInfo, float maxSnappingDistance)
    {
        Vector3 mousePosition = GetMousePosition(worldInput);
        InputPhase result = InputPhase.NoInput;
        if (selectionInfo.mouseIsOverEdge)
        {
            var points = m_markupData.points;

            var positionInPolygon = Utils.PolygonContainsPoint(m_shapeMarkup.shapeCreator.points, mousePosition.ToV2(),
                v3 => v3.ToV2());
            // Tests the outOfPolygon bit, so any result carrying that flag blocks the start.
            if ((positionInPolygon & PositionInPolygon.outOfPolygon) == PositionInPolygon.outOfPolygon)
            {
                return result;
            }

            var p1 = points[m_selectionInfo.polygonEdge.p1Index];
            var p2 = points[m_selectionInfo.polygonEdge.p2Index];
            // When no closest point is reported the result stays NoInput.
            if (!Utils.GetClosestPointOnLineSegment(p1.ToV2(), p2.ToV2(), mousePosition.ToV2(),
                    out var closestPoint))
            {
                result = InputPhase.NoInput;
            }
            else if ((mousePosition.ToV2() - closestPoint).sqrMagnitude <=
                     maxSnappingDistance * maxSnappingDistance)
            {
                result = InputPhase.CanStart;
            }
        }
        else if (selectionInfo.mouseIsOverPoint)
        {
            result = InputPhase.CanStart;
        }

        return result;
    }

    /// <summary>
    /// Begins a polyline with one entry. On an edge the cursor is projected onto the segment,
    /// passing the cursor's y to ToV3, and the edge's edgeId is stored as the index; on a point,
    /// that markup point and its index are stored.
    /// </summary>
    public override void Start(IInputManager manager)
    {
        base.Start(manager);
        Debug.Log("New Polyline Started");
        m_newPolyline.Clear();

        Vector3 mousePosition = GetMousePosition(worldInput);
        if (m_selectionInfo.mouseIsOverEdge)
        {
            (Vector3 p1, Vector3 p2) = m_markupData.GetEdgePoints(m_selectionInfo.polygonEdge);
            if (Utils.GetClosestPointOnLineSegment(p1.ToV2(), p2.ToV2(), mousePosition.ToV2(), out Vector2 closestPoint))
            {
                mousePosition = closestPoint.ToV3(mousePosition.y);
            }
            m_newPolyline.Add(new PolylinePoint(mousePosition, PositionOnPolygon.line, m_selectionInfo.polygonEdge.edgeId));
        }
        else if (m_selectionInfo.mouseIsOverPoint)
        {
            m_newPolyline.Add(new PolylinePoint(m_markupData.points[m_selectionInfo.pointIndex],
                PositionOnPolygon.point, m_selectionInfo.pointIndex));
        }
    }

    /// <summary>
    /// Works in two passes: the first turns each polyline entry into a markup point index, the
    /// second joins each entry to the next, wrapping last to first, reusing an edge found in either
    /// direction or creating one, and records the new polygon id on it.
    /// </summary>
    public override void Finish()
    {
        base.Finish();
        var edges = m_markupData.edges;
        // Highest existing edgeId, or 0 when there are no edges or all are negative (Prepend(0));
        // new edges take ++curEditId. Example: ids 0 to 5 give new ids from 6.
        int curEditId = edges.Select(polygonNode => polygonNode.edgeId).Prepend(0).Max();
        int newPolygonId = m_markupData.GetNewPolygonId();
        List<(PolyEdge, bool)> polylineEdges = new List<(PolyEdge, bool)>();
        for (int i = 0; i < m_newPolyline.Count; i++)
        {
            var point = m_newPolyline[i];
            switch (point.position)
            {
                case PositionOnPolygon.point:
                    break;
                case PositionOnPolygon.line:
                    // point.index is read as a position in edges.
                    var edge = edges[point.index];
                    int lastPointIndex = m_markupData.AddPoint(point.point);
                    point.index = lastPointIndex;
                    m_newPolyline[i] = point;
                    
                    // Outline edges are not split; the new point is added but the outline edge
                    // keeps its endpoints.
                    if (edge.belongsToContour)
                    {
                        break;
                    }
                    
                    // Splits p1→p2 at the new point q: the new edge runs q→p2 and the old one is
                    // shortened to p1→q, keeping its edgeId. The new half copies the old polygon
                    // ids, and each piece found for them is told about the split.
                    var newEdge = new PolyEdge(lastPointIndex, edge.p2Index, ++curEditId, false);
                    edges.Add(newEdge);
                    edge.Modify(edge.p1Index, lastPointIndex);

                    foreach (var pl in edge.polygons)
                    {
                        newEdge.UsedInPolygon(pl);
                        ShapeMarkup.ShapePiece piece = m_shapeMarkup.GetPieceWithId(pl);
                        if (piece != null)
                        {
                            piece.SplitEdge(edge, newEdge);
                        }
                    }
                    break;
                case PositionOnPolygon.inside:
                    int index = m_markupData.AddPoint(point.point);
                    point.index = index;
                    m_newPolyline[i] = point;
                    break;
                // The index names an earlier polyline entry, already resolved in this pass because
                // it sits at a lower position, so its markup point index is copied.
                case PositionOnPolygon.newPoint:
                    point.index = m_newPolyline[point.index].index;
                    m_newPolyline[i] = point;
                    break;
            }
        }

        for (int i = 0; i < m_newPolyline.Count; i++)
        {
            var curPoint = m_newPolyline[i];
            var nextPoint = m_newPolyline[(i + 1) % m_newPolyline.Count];

            (PolyEdge foundEdge, bool isOpposite) = m_markupData.FindEdge(curPoint.index, nextPoint.index, true);

            if (foundEdge == null)
            {
                foundEdge = new PolyEdge(curPoint.index, nextPoint.index, ++curEditId, false);
                m_markupData.edges.Add(foundEdge);
            }

            foundEdge.UsedInPolygon(newPolygonId);
            polylineEdges.Add((foundEdge, isOpposite));
        }

        m_newPolyline.Clear();
    }


    /// <summary>
    /// Traces closed cycles through the edge-link graph and returns each as a new polygon id with
    /// its contour, one point per edge (the edge's start). Each round claims one cycle and marks
    /// its links so later rounds skip it.
    /// </summary>
    private List<(int polygonId, List<Vector3> contour)> FindAllPolygons(MarkupData markupData, int polygonIndex)
    {
        var result = new List<(int polygonId, List<Vector3> contour)>();
        var polyEdges = markupData.edges;
        var points = markupData.points;

        foreach (var pn in polyEdges)
        {
            foreach (var polyEdgeConnection in pn.neighbors)
            {
                // With polygonIndex -1 every link is eligible; otherwise links into edges already
                // claimed by another polygon are pre-marked visited and skipped.
                if (polygonIndex == -1 || polyEdgeConnection.neighbor.polygonId == -1 ||
                    polyEdgeConnection.neighbor.polygonId == polygonIndex)
                {
                    polyEdgeConnection.visited = false;
                    continue;
                }

                polyEdgeConnection.visited = true;
            }
        }

        while (true)
        {
            // Prefers an unclaimed non-outline edge with an open link, else any edge with an open
            // link; the search ends when neither exists.
            var curEdge = polyEdges.FirstOrDefault(pn => !pn.belongsToContour && pn.polygonId == -1 && pn.hasUnvisitedConnections);
            if (curEdge == null || curEdge.neighbors.Count == 0)
            {
                curEdge = polyEdges.FirstOrDefault(pn => pn.hasUnvisitedConnections);
            }

            if (curEdge == null || curEdge.neighbors.Count == 0)
            {
                break;
            }
            
            List<PolyEdge> path = new List<PolyEdge>();
            List<int> visitedPoints = new List<int>();
            
            path.Add(curEdge);
            visitedPoints.Add(curEdge.p1Index);
            PolyEdge prev = curEdge;
            // The second edge is always the start edge's first link, whether or not that link was
            // marked.
            PolyEdge curNode = curEdge.neighbors[0].neighbor;
            path.Add(curNode);
            visitedPoints.Add(curNode.p1Index);
            PolyEdge nextNode = null;
            do
            {
                // nextNode is non-null here only after backtracking chose a branch; otherwise the
                // current edge's first open link is taken that does not lead straight back and
                // whose target still has open links.
                nextNode = nextNode ??
                           curNode.neighbors.FirstOrDefault(pn => !pn.visited && pn.neighbor != prev && pn.neighbor.hasUnvisitedConnections)?.neighbor;
                prev = curNode;
                if (nextNode == null)
                {
                    // A dead end empties the path, and the empty path below ends the whole search,
                    // not just this attempt.
                    path.Clear();
                    break;
                }

                // visitedPoints holds each path edge's start point, so finding nextNode's end
                // point there means the path would close on itself.
                int firstIndex = visitedPoints.IndexOf(nextNode.p2Index);
                if (firstIndex == -1)
                {
                    path.Add(nextNode);
                    visitedPoints.Add(nextNode.p1Index);
                    curNode = nextNode;
                    nextNode = null;
                    continue;
                }
                
                // Closing onto the very first start point completes the cycle.
                if (firstIndex == 0)
                {
                    path.Add(nextNode);
                    visitedPoints.Add(nextNode.p1Index);
                    break;
                }

                // The loop would close partway along the path, so the walk steps back from the end
                // looking for an edge with another open branch, trims everything after it and
                // continues from that branch; if none is found the walk stops with the path as it
                // stands.
                var resultEdge = nextNode;
                for (int i = path.Count - 1; i >= 1; i--)
                {
                    var edge = path[i];
                    var prevEdge = path[i - 1];
                    nextNode = edge.neighbors.FirstOrDefault(pn => !pn.visited && pn.neighbor != resultEdge && pn.neighbor != prevEdge)?.neighbor;
                    if (nextNode != null)
                    {
                        path.RemoveRange(i + 1, path.Count - (i + 1));
                        visitedPoints.RemoveRange(i + 1, visitedPoints.Count - (i + 1));
                        
                        curNode = nextNode;
                        break;
                    }
                    resultEdge = edge;
                }

                if (nextNode == null)
                {
                    break;
                }

                if (resultEdge == path[firstIndex])
                {
                    break;
                }
                
            } while (true);

            if (path.Count == 0)
            {
                break;
            }

            // Each path edge is claimed with a fresh polygon id, and the contour lists the start
            // point of each edge in path order.
            List<Vector3> resultContour = new List<Vector3>();
            int polyId = markupData.GetNewPolygonId();
            foreach (var edge in path)
            {
                edge.polygonId = polyId;
                resultContour.Add(points[edge.p1Index]);
            }
            result.Add((polyId, resultContour));

            // Marks the link from each path edge to the next, including last to first, so later
            // rounds do not trace the same cycle again.
            for (int i = 0; i < path.Count; i++)
            {
                var pathPoint = path[i];
                var nextPathPoint = path[(i + 1) % path.Count];
                foreach (var connection in pathPoint.neighbors)
                {
                    if (connection.neighbor == nextPathPoint)
                    {
                        connection.visited = true;
                        break;
                    }
                }
            }

            path.Clear();
            visitedPoints.Clear();
        }
        
        return result;
    }

    /// <summary>
    /// Drops the unfinished polyline; markup data is untouched because nothing is written to it
    /// before Finish.
    /// </summary>
    public override void Cancel()
    {
        base.Cancel();
        m_newPolyline.Clear();
    }

    /// <summary>
    /// Removes the hovered markup point with RemoveAt, so later points move down one index, and
    /// clears the point hover flag.
    /// </summary>
    private void DeletePointUnderMouse()
    {
        m_markupData.points.RemoveAt(m_selectionInfo.pointIndex);
        m_selectionInfo.mouseIsOverPoint = false;
        needsRepaint = true;
    }

    /// <summary>
    /// Intersects the input ray with the horizontal plane at shapePlaneHeight, with k solving
    /// origin.y + k·direction.y = height. Example: origin y 10, direction y -0.5, height 0 gives k
    /// 20. The hit is converted into polygon space.
    /// </summary>
    private Vector3 GetMousePosition(InputManager.WorldInput worldInput)
    {
        var ray = worldInput.inputRay;
        float k = (m_shapeMarkup.shapeCreator.shapePlaneHeight - ray.origin.y) / ray.direction.y;
        var worldSpacePosition = ray.GetPoint(k);
        var shapeSpacePosition = m_shapeMarkup.shapeCreator.GetPointInPolygonSpace(worldSpacePosition);
        return shapeSpacePosition;
    }

    /// <summary>
    /// While a polyline is in progress, refreshes hover state and, on a click, appends one entry
    /// typed by what is under the cursor: an edge (by list position), a polyline entry, a markup
    /// point, or a free spot inside the shape.
    /// </summary>
    public override void Update(bool isOverUI)
    {
        base.Update(isOverUI);
        if (started)
        {
            needsRepaint = UpdateSelectionInfo(worldInput, m_shapeMarkup.shapeCreator, m_markupData, m_newPolyline,
                ref m_selectionInfo);
        }

        var position = m_selectionInfo.mousePosition;
        if (m_leftButtonClicked && started)
        {
            int pointIndex = -1;
            PositionOnPolygon newPointType = PositionOnPolygon.inside;
            if (m_selectionInfo.mouseIsOverEdge)
            {
                newPointType = PositionOnPolygon.line;
                pointIndex = m_markupData.edges.IndexOf(m_selectionInfo.polygonEdge);
            }
            else if (m_selectionInfo.mouseIsOverPoint)
            {
                if (m_selectionInfo.pointIsOnPolyline)
                {
                    // Uses the stored position so the repeated entry lands exactly on the earlier
                    // one.
                    position = (Vector3)m_newPolyline[m_selectionInfo.pointIndex].point;
                    pointIndex = m_selectionInfo.pointIndex;
                    newPointType = PositionOnPolygon.newPoint;
                }
                else
                {
                    position = m_markupData.points[m_selectionInfo.pointIndex];
                    pointIndex = m_selectionInfo.pointIndex;
                    newPointType = PositionOnPolygon.point;
                }
            }
            else
            {
                var positionInPolygon = Utils.PolygonContainsPoint(m_shapeMarkup.shapeCreator.points,
                    position.ToV2(), v3 => v3.ToV2());
                // Only a result equal to outOfPolygon drops the click.
                if (positionInPolygon == PositionInPolygon.outOfPolygon)
                {
                    return;
                }
            }

            if (m_newPolyline.Count > 0)
            {
                // A click within 0.00001 of the previous entry is ignored, so no zero-length
                // segment is added.
                if ((m_newPolyline.Last().point - position).magnitude < 0.00001f)
                {
                    Debug.Log("Point in too close to previous point.");
                    return;
                }
            }
            
            Debug.Log("Added new point to polyline");
            m_newPolyline.Add(new PolylinePoint(position, newPointType, pointIndex));
        }

        needsRepaint = true;
    }

    /// <summary>
    /// Runs on every cursor update, started or not, so hover and snapping are current when the
    /// first click arrives.
    /// </summary>
    public override void UpdateCursor(bool isOverUI)
    {
        base.UpdateCursor(isOverUI);
        needsRepaint = UpdateSelectionInfo(worldInput, m_shapeMarkup.shapeCreator, m_markupData, m_newPolyline,
            ref m_selectionInfo);
    }

    /// <summary>
    /// Seeds the graph from the shape's outline: each outline point becomes a markup point and
    /// consecutive points become outline edges in a ring.
    /// </summary>
    private MarkupData InitMarkupData()
    {
        Debug.Log("NEW MARKUP DATA CREATED");
        var newPoints = new List<SerializableVector3>(
            Utils.ConvertPoints<Vector3, SerializableVector3>(m_shapeMarkup.shapeCreator.points, v3 => v3));
        var newContourNodes = EdgeNodesFromPoly(newPoints);

        MarkupData result = new MarkupData(newPoints, newContourNodes);

        return result;
    }

    /// <summary>
    /// Requires at least one polyline entry, since the last one is read first; UpdateSelectionInfo
    /// calls it only then. The reference angle is the hovered edge's direction for a single edge
    /// entry, the last segment's direction for two or more entries, and 0 otherwise. Angle snapping
    /// runs first and edge snapping starts from its result; an edge snap wins when both apply.
    /// </summary>
    private static Vector3 ApplySnappingToMousePosition(MarkupData markupData, List<PolylinePoint> newPolygon, Vector3 point)
    {
        var lastCreatedPoint = newPolygon[newPolygon.Count - 1];
        float objAngle = 0;
        if (newPolygon.Count > 0)
        {
            if (newPolygon.Count == 1 && lastCreatedPoint.position == PositionOnPolygon.line)
            {
                var curEdge = markupData.edges[lastCreatedPoint.index];
                (Vector3 s, Vector3 e) = markupData.GetEdgePoints(curEdge);
                objAngle = MathHelper.GetAngle(s, e);
            }
            else if(newPolygon.Count >= 2)
            {
                objAngle = MathHelper.GetAngle(newPolygon[newPolygon.Count - 2].point, lastCreatedPoint.point);
            }
        }

        bool snappedToAngle = SnapToAngle(objAngle, lastCreatedPoint.point, point,
            out Vector3 positionToAngle, 100f);
        bool snappedToEdge = SnapToEdges(markupData, lastCreatedPoint.point, snappedToAngle ? positionToAngle : point,
            out Vector3 positionToEdge, 100f);
        Vector3 result;
        if (snappedToAngle && snappedToEdge)
        {
            result = positionToEdge;
        }
        else if (snappedToAngle)
        {
            result = positionToAngle;
        }
        else if (snappedToEdge)
        {
            result = positionToEdge;
        }
        else
        {
            result = point;
        }

        return result;
    }

    /// <summary>
    /// Snaps the start→end direction to the nearest multiple of snappingRange from objectAngle when
    /// it lies within snappingDeadZone of it, keeping the distance. Example: objectAngle 0,
    /// eventAngle 93 gives (93 + 400) % 45 = 43, minus 40 is 3, under 5, so the point moves to
    /// angle 90; eventAngle 100 gives -35 and no snap. On failure newPosition is Vector3.zero.
    /// </summary>
    private static bool SnapToAngle(float objectAngle, Vector3 startPosition, Vector3 endPosition, out Vector3 newPosition,
        float maxDistance)
    {
        float snappingRange = 45;
        float snappingDeadZone = 5;
        float distance = Vector3.Distance(startPosition, endPosition);
        float eventAngle = MathHelper.GetAngle(startPosition, endPosition);
        float angleDiff = (eventAngle - objectAngle + 360 + snappingRange - snappingDeadZone) %
            snappingRange - (snappingRange - snappingDeadZone);

        if (Math.Abs(angleDiff) < snappingDeadZone)
        {
            newPosition = MathHelper.PointOnCircle(distance, eventAngle - angleDiff, startPosition);
            
            
            // The snap is also rejected when it would move the point by maxDistance or more.
            if(Vector3.Distance(endPosition, newPosition) < maxDistance)
            {
                return true;
            }
        }

        newPosition = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Considers only non-outline edges, asking Utils.GetLineIntersection for each edge's crossing
    /// with the new segment and rejecting results with negative q. The crossing nearest newEdgeEnd
    /// within maxDistance wins (compared squared: 100 becomes 10000); on equal distances a later
    /// edge replaces an earlier one.
    /// </summary>
    private static bool SnapToEdges(MarkupData markupData, Vector3 newEdgeStart, Vector3 newEdgeEnd, out Vector3 snappedPoint, float maxDistance)
    {
        PolyEdge foundEdge = null;
        float minSnappingDistance = maxDistance * maxDistance;
        float minFoundDistance = float.MaxValue;
        snappedPoint = Vector3.zero;
        foreach (var edge in markupData.edges)
        {
            if (edge.belongsToContour)
            {
                continue;
            }
            
            (Vector3 p1, Vector3 p2) = markupData.GetEdgePoints(edge);
            var (result, t, q) = Utils.GetLineIntersection(p1.ToV2(), p2.ToV2(), newEdgeStart.ToV2(),
                newEdgeEnd.ToV2(), out var intersection, 0);
            if (result == LineRelation.Intersects && !(q < 0))
            {
                var distance = (intersection - newEdgeEnd.ToV2()).sqrMagnitude;
                if (distance <= minSnappingDistance)
                {
                    if (minFoundDistance >= distance)
                    {
                        minFoundDistance = distance;
                        foundEdge = edge;
                        snappedPoint = intersection.ToV3();
                    }
                }
            }
        }

        return foundEdge != null;
    }

    /// <summary>
    /// Hover priority: markup points, then polyline entries, which override a markup match, then
    /// the nearest edge under 50 only when no point is hovered. Hit tests use the raw position; the
    /// snapped position is only what mousePosition reports. Returns true when the hover target
    /// changed.
    /// </summary>
    private static bool UpdateSelectionInfo(Vector3 shapeSpacePosition, MarkupData markupData,
        List<PolylinePoint> newPolygon, ref SelectionInfo selectionInfo)
    {
        selectionInfo.mousePosition = shapeSpacePosition;
        if (newPolygon.Count > 0)
        {
            selectionInfo.mousePosition = ApplySnappingToMousePosition(markupData, newPolygon, selectionInfo.mousePosition);
        }

        bool selectionChanged = false;
        int pointIndex = -1;
        var points = markupData.points;
        selectionInfo.pointIsOnPolyline = false;
        for (int i = 0; i < points.Count; i++)
        {
            // The hover radius comes from ShapeCreator.GetHandleSize at that point; the first
            // point in list order within it wins.
            float magnitude = ShapeCreator.GetHandleSize(points[i]);
            if ((shapeSpacePosition - points[i]).magnitude < magnitude)
            {
                pointIndex = i;
                selectionInfo.mousePosition = points[i];
                break;
            }
        }

        for (int i = 0; i < newPolygon.Count; i++)
        {
            var point = newPolygon[i];
            float magnitude = ShapeCreator.GetHandleSize(point.point);
            if ((shapeSpacePosition - point.point).magnitude < magnitude)
            {
                // Shares pointIndex with the markup loop; pointIsOnPolyline tells which list the
                // index belongs to.
                pointIndex = i;
                selectionInfo.pointIsOnPolyline = true;
                selectionInfo.mousePosition = point.point;
                break;
            }
        }

        // mouseIsOverPoint is updated only when the index changes.
        if (pointIndex != selectionInfo.pointIndex)
        {
            selectionInfo.pointIndex = pointIndex;
            selectionInfo.mouseIsOverPoint = pointIndex != -1;
            selectionChanged = true;
        }

        if (selectionInfo.mouseIsOverPoint)
        {
            selectionInfo.mouseIsOverEdge = false;
            selectionInfo.polygonEdge = null;
        }
        else
        {
            PolyEdge foundEdge = null;
            float foundDistance = float.MaxValue;
            foreach (var edge in markupData.edges)
            {
                (Vector3 p1, Vector3 p2) = markupData.GetEdgePoints(edge);
                float distance =
                    ShapeCreator.DistancePointToLineSegment(shapeSpacePosition.ToV2(), p1.ToV2(), p2.ToV2());
                // The strictly nearest edge under 50 wins, the first in list order on ties;
                // selectionChanged is set whenever any edge is in range, even the one already
                // hovered.
                if (distance < foundDistance && distance < 50)
                {
                    foundDistance = distance;
                    foundEdge = edge;
                    selectionChanged = true;
                }
            }

            if (foundEdge != null)
            {
                (Vector3 p1, Vector3 p2) = markupData.GetEdgePoints(foundEdge);
                // The reported position is pulled onto the edge, starting from the snapped
                // position.
                selectionInfo.mousePosition = Utils.GetClosestPointOnLineSegment(p1.ToV2(), p2.ToV2(), selectionInfo.mousePosition.ToV2()).ToV3();
            }

            if (selectionInfo.polygonEdge != foundEdge)
            {
                selectionInfo.polygonEdge = foundEdge;
                selectionInfo.mouseIsOverEdge = foundEdge != null;
                selectionChanged = true;
            }
        }

        return selectionChanged;
    }

    /// <summary>
    /// Same ray-to-plane projection as GetMousePosition, then defers to the position-based
    /// overload.
    /// </summary>
    private static bool UpdateSelectionInfo(InputManager.WorldInput worldInput, ShapeCreator shapeCreator,
        MarkupData markupData, List<PolylinePoint> newPolygon, ref SelectionInfo selectionInfo)
    {
        var ray = worldInput.inputRay;
        float k = (shapeCreator.shapePlaneHeight - ray.origin.y) / ray.direction.y;
        var worldSpacePosition = ray.GetPoint(k);
        var shapeSpacePosition = shapeCreator.GetPointInPolygonSpace(worldSpacePosition);
        return UpdateSelectionInfo(shapeSpacePosition, markupData, newPolygon, ref selectionInfo);
    }

    #endregion
}
