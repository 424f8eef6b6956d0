/*
 * Lets the user draw a polyline across a shape's markup, starting and ending on an existing point
 * or edge, and splices that polyline into a directed edge graph so the shape can be split into
 * pieces. UpdateCursor and Update refresh SelectionInfo by hit-testing markup points first and
 * then edges. CheckInput turns a left press-then-release into a start or finish request, and a
 * right click finishes. Start records the first polyline point, Update appends clicked interior
 * points, and Finish adds the last point, splits edges and adds paired opposite edges in
 * MarkupData. Finish then hands the graph to FindAllPolygons, which traces closed loops and gives
 * each a polygon id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Geometry;
using DrateLix.Structures;
using UnityEngine;
using Object = UnityEngine.Object;

public class ShapeMarkupTool : Tool {
    /// <summary>
    /// What is under the mouse. It is refreshed by UpdateCursor and by Update while started, and
    /// read by CheckInput, Start and Finish.
    /// </summary>
    private SelectionInfo m_selectionInfo;
    /// <summary>
    /// Points of the polyline being drawn: the first comes from Start, middle ones from Update, and
    /// the last from Finish. It is emptied after Finish and on Cancel.
    /// </summary>
    private List<PolylinePoint> m_newPolyline;
    private int m_startLineIndex;
    private ShapeMarkup m_shapeMarkup;
    /// <summary>
    /// Shared point list and edge graph. Finish appends points and edges to it in place, so edge
    /// and point indices grow over successive polylines.
    /// </summary>
    private MarkupData m_markupData;

    /// <summary>
    /// Remembers a press across frames, so a click is only reported on the frame the button is
    /// released.
    /// </summary>
    private bool m_leftButtonDown;
    /// <summary>
    /// True only for the frame in which a release follows a press; Update reads it to add an
    /// interior polyline point.
    /// </summary>
    private bool m_leftButtonClicked;

    public SelectionInfo selectionInfo {
        get => m_selectionInfo;
    }

    public IReadOnlyList<PolylinePoint> newPolyline {
        get => m_newPolyline;
    }

    public bool needsRepaint { get; set; }

    /// <summary>
    /// A polyline vertex and its relation to the markup: index is a point index for point, an
    /// edgeIndex for line, and -1 for inside or outside.
    /// </summary>
    [Serializable]
    public struct PolylinePoint {
        public Vector3          point;
        public PositionOnPolygon position;
        public int              index;

        public PolylinePoint(Vector3 point, PositionOnPolygon position, int index) {
            this.point    = point;
            this.position = position;
            this.index    = index;
        }
    }

    /// <summary>
    /// Hover state. pointIndex is -1 when no markup point is under the mouse.
    /// </summary>
    [Serializable]
    public class SelectionInfo {
        public bool     mouseIsOverPoint;
        public Vector3  mousePosition;
        public bool     mouseIsOverEdge;
        public PolyEdge polygonEdge;

        public int pointIndex = -1;

        /// <summary>
        /// Resets the hit flags but keeps mousePosition.
        /// </summary>
        public void Clear() {
            pointIndex       = -1;
            mouseIsOverPoint = false;
            polygonEdge      = null;
            mouseIsOverEdge  = false;
        }
    }

    /// <summary>
    /// Switching markups turns rendering off on the previous one and on for the new one, so only
    /// the assigned markup renders through this tool.
    /// </summary>
    public ShapeMarkup shapeMarkup {
        get { return m_shapeMarkup; }
        set {
            if (m_shapeMarkup != null) { m_shapeMarkup.renderObject   = false; }
            m_shapeMarkup = value;
            if (m_shapeMarkup != null) {
                m_shapeMarkup.renderObject = true;
            }
        }
    }

    public ShapeMarkupTool() {
        m_selectionInfo = new SelectionInfo();
        m_newPolyline   = new List<PolylinePoint>(4);
    }

    /// <summary>
    /// Vertex node for the point-based graph; neighbors are directed links to following nodes.
    /// </summary>
    private class PolyNode {
        public bool            belongsToContour;
        public int             index     { get; }
        public Vector2         point     { get; }
        public List<PolyNode> neighbors = new List<PolyNode>();

        public PolyNode(Vector2 point, int index, bool belongsToContour) {
            this.point           = point;
            this.index           = index;
            this.belongsToContour = belongsToContour;
        }
        /// <summary>
        /// The Vector3 overload keeps only the 2D projection given by ToV2.
        /// </summary>
        public PolyNode(Vector3 point, int index, bool belongsToContour) {
            this.point           = point.ToV2();
            this.index           = index;
            this.belongsToContour = belongsToContour;
        }
    }

    /// <summary>
    /// Walks consecutive point pairs, reusing the node already created for index i (as the previous
    /// iteration's next node) and creating the next one, then links current to next. The result is
    /// a directed chain in polygon order.
    /// </summary>
    private static List<PolyNode> NodesFromPoly(IList<Vector3> polygon) {
        var count = polygon.Count;
        var      nodes = new List<PolyNode>(count);
        for (var i = 0; i < count; i++) {
            var curr = polygon[i];
            var next = polygon[(i + 1) % count];
            // On every pass after the first, nodes[i] already exists because it was added as n_2
            // in the pass before.
            var n_1 = i >= nodes.Count ? new PolyNode(curr, i, true) : nodes[i];
            var n_2 = (i + 1) >= nodes.Count ? new PolyNode(next, i + 1, true) : nodes[i + 1];
            n_1.neighbors.Add(n_2);
            if (!nodes.Contains(n_1)) { nodes.Add(n_1); }
            if (!nodes.Contains(n_2)) { nodes.Add(n_2); }
        }

        return nodes;
    }

    /// <summary>
    /// Point positions plus the directed edges that refer to them by index; currentPolygonId is a
    /// counter for assigning piece ids.
    /// </summary>
    [Serializable]
    public class MarkupData {
        [SerializeField, HideInInspector]
        private int currentPolygonId;

        /// <summary>
        /// False only for data built through the constructor; Clear sets it back to true without
        /// discarding the lists.
        /// </summary>
        public bool          isEmpty {
            get { return m_isEmpty; }
        }
        public List<Vector3> points;
        public List<PolyEdge> edges;

        [SerializeField] private bool m_isEmpty = true;

        public MarkupData(List<Vector3> points, List<PolyEdge> edges) {
            m_isEmpty  = false;
            this.points = points;
            this.edges  = edges;
        }

        /// <summary>
        /// Looks up both endpoint positions through the edge's indices into points.
        /// </summary>
        public (Vector3, Vector3) GetEdgePoints(PolyEdge edge) {
            return (points[edge.p1Index], points[edge.p2Index]);
        }

        /// <summary>
        /// Returns the counter and then increments it, so the first call yields 0, the next 1, and
        /// so on. The counter is serialized, so it carries on across saves.
        /// </summary>
        public int GetNewPolygonId() {
            return currentPolygonId++;
        }

        public void Clear() {
            m_isEmpty = true;
        }
    }

    /// <summary>
    /// Directed link to an edge that can follow this one. FindAllPolygons uses visited to consume
    /// each link at most once per traced loop.
    /// </summary>
    [Serializable]
    public class PolyEdgeConnection {
        public PolyEdge neighbor;
        public bool     visited;

        public PolyEdgeConnection(PolyEdge neighbor) {
            this.neighbor = neighbor;
        }
    }

    /// <summary>
    /// Directed edge from points[p1Index] to points[p2Index]. neighbors lists edges that may follow
    /// it at p2, polygonId is -1 until a traced loop claims the edge, and oppositeEdge pairs the
    /// two directions of an interior edge.
    /// </summary>
    [Serializable]
    public class PolyEdge {
        [field: SerializeField]
        public int p1Index { get; private set; }
        [field: SerializeField]
        public int             p2Index              { get; private set; }
        public List<PolyEdgeConnection> neighbors = new List<PolyEdgeConnection>();
        [field: SerializeField]
        public int             edgeIndex { get; }
        public bool            modified             { get; private set; }

        [field: SerializeField, HideInInspector]
        public bool belongsToContour { get; }

        [field: SerializeField, HideInInspector]
        public PolyEdge oppositeEdge { get; set; }

        /// <summary>
        /// True while at least one outgoing link has not been consumed.
        /// </summary>
        public bool hasUnvisitedConnections {
            get {
                for (var i = 0; i < neighbors.Count; i++) {
                    if (!neighbors[i].visited) { return true; }
                }
                return false;
            }
        }

        [field: SerializeField, HideInInspector] public int polygonId { get; set; } = -1;

        public PolyEdge(int p1Index, int p2Index, int edgeIndex, bool belongsToContour) {
            this.p1Index          = p1Index;
            this.p2Index          = p2Index;
            this.edgeIndex        = edgeIndex;
            this.belongsToContour = belongsToContour;
        }

        public override string ToString() {
            return $"{p1Index}->{p2Index} edgeIndex:{edgeIndex} neighbors: {neighbors.Count}";
        }

        /// <summary>
        /// modified only reflects the latest call; calling it again with the current indices sets
        /// it back to false.
        /// </summary>
        public void Modify(int p1Index, int p2Index) {
            modified = this.p1Index != p1Index || this.p2Index != p2Index;
            this.p1Index = p1Index;
            this.p2Index = p2Index;
        }
    }

    /// <summary>
    /// Builds one contour edge per point, i to (i+1)%count with edgeIndex i, each linked to the
    /// next. For three points: pass 0 creates e0 (0-&gt;1) and e1 (1-&gt;2); pass 1 reuses e1 and
    /// creates e2 (2-&gt;0); pass 2 wraps to index 0, reuses e0 and links e2-&gt;e0, closing the
    /// ring. edges[i].edgeIndex equals i, which Finish relies on.
    /// </summary>
    private static List<PolyEdge> EdgeNodesFromPoly(IList<Vector3> polygon) {
        var count = polygon.Count;
        var      nodes = new List<PolyEdge>(count);
        for (var i = 0; i < count; i++) {
            var n_2 = (i + 1) % count;
            var n_1 = i >= nodes.Count ? new PolyEdge(i, n_2, i, true) : nodes[i];
            var n_3 = n_2 >= nodes.Count ? new PolyEdge(n_2, (n_2 + 1) % count, n_2, true) : nodes[n_2];

            n_1.neighbors.Add(new PolyEdgeConnection(n_3));
            if (!nodes.Contains(n_1)) { nodes.Add(n_1); }
            if (!nodes.Contains(n_3)) { nodes.Add(n_3); }
        }

        return nodes;
    }

    /// <summary>
    /// Linear search; returns null when no node carries the index.
    /// </summary>
    private static PolyNode FindPointWithIndex(IList<PolyNode> polygon, int index) {
        foreach (var polyNodeData in polygon) {
            if (polyNodeData.index == index) { return polyNodeData; }
        }

        return null;
    }

    /// <summary>
    /// By default returns the first edge ending at the point (p2Index); with indexOfStartPoint set,
    /// it returns the first edge starting there. Returns null if there is none. The &amp;&amp;
    /// terms bind before ||.
    /// </summary>
    private static PolyEdge FindEdgeForPointIndex(IList<PolyEdge> polygon, int index, bool indexOfStartPoint = false) {
        foreach (var polyEdge in polygon) {
            if (indexOfStartPoint && polyEdge.p1Index == index || !indexOfStartPoint && polyEdge.p2Index == index) {
                return polyEdge;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the list position of the first edge whose 2D segment contains the point within a
    /// 0.001 tolerance, or -1. Finish uses it to re-locate a point after its original edge was
    /// split.
    /// </summary>
    private static int FindEdgeIndexForPoint(IList<PolyEdge> polygonEdges, IList<Vector3> points, Vector3 point) {
        var i = 0;
        foreach (var polyEdge in polygonEdges) {
            if (Utils.IsPointOnLineSegment(points[polyEdge.p1Index].ToV2(), points[polyEdge.p2Index].ToV2(), point.ToV2(), 0.001)) {
                return i;
            }

            i++;
        }

        return -1;
    }

    /// <summary>
    /// Clears hover state so a selection from an earlier activation is not acted on.
    /// </summary>
    public override void Activate(IInputManager manager) {
        base.Activate(manager);
        m_selectionInfo.Clear();
    }

    /// <summary>
    /// A right click while started finishes the polyline. A left click only counts on the release
    /// frame after a tracked press.
    /// </summary>
    public override InputPhase CheckInput() {
        if (m_inputManager.GetMouseButtonDown(1) && started) {
            return InputPhase.ShouldFinish;
        }

        bool mouseClickLeft = m_inputManager.GetMouseButtonDown(0);
        bool mouseReleaseLeft = m_inputManager.GetMouseButtonUp(0);
        // Computed from the previous frame's m_leftButtonDown before it is updated below, so it is
        // true exactly on the release frame.
        bool mouseDownLeft = m_leftButtonDown & mouseReleaseLeft;
        if (!m_leftButtonDown & mouseClickLeft) {
            m_leftButtonDown = true;
        }
        else if (m_leftButtonDown & mouseReleaseLeft) {
            m_leftButtonDown = false;
        }

        m_leftButtonClicked = mouseDownLeft;
        // Before starting, a release over an edge or point asks CanStart with a 50 unit snapping
        // radius.
        if (!started && mouseDownLeft) {
            if (m_selectionInfo.mouseIsOverEdge || m_selectionInfo.mouseIsOverPoint) {
                return CanStart(m_selectionInfo, 50f);
            }
        }
        // While started, a release over a point or a snappable edge finishes. Any other release
        // returns NoInput, but m_leftButtonClicked stays set and Update may add the click as an
        // interior point.
        if (started && mouseDownLeft) {
            if (m_selectionInfo.mouseIsOverEdge || m_selectionInfo.mouseIsOverPoint) {
                if (CanStart(m_selectionInfo, 50f) == InputPhase.CanStart) {
                    return InputPhase.ShouldFinish;
                }
                return InputPhase.NoInput;
            }
        }


        return InputPhase.NoInput;
    }

    public override bool useGridSnapping => false;

    /// <summary>
    /// Acts only when a markup point is hovered.
    /// </summary>
    private void HandleShiftLeftMouseDown(Vector3 mousePosition) {
        if (m_selectionInfo.mouseIsOverPoint) {
            DeletePointUnderMouse();
        }
    }

    /// <summary>
    /// A hovered point always allows a start. A hovered edge does so only if the mouse is not
    /// outside the shape outline and lies within maxSnappingDistance of the closest point on the
    /// edge. Squared lengths are compared, so 50 becomes 2500.
    /// </summary>
    private InputPhase CanStart(SelectionInfo selectionInfo, float maxSnappingDistance) {
        var mousePosition = GetMousePosition(worldInput);
        var res = InputPhase.NoInput;
        if (selectionInfo.mouseIsOverEdge) {
            
            
            var markupDataPoints = m_markupData.points;
            // Tests the outOfPolygon flag bit in the result.
            if ((Utils.PolygonContainsPoint(m_shapeMarkup.shapeCreator.points, mousePosition.ToV2(), v3 => v3.ToV2()) & PositionInPolygon.outOfPolygon) == PositionInPolygon.outOfPolygon) {
                return res;
            }

            var edgeP1Point = markupDataPoints[selectionInfo.polygonEdge.p1Index];
            var edgeP2Point = markupDataPoints[selectionInfo.polygonEdge.p2Index];
            // If the closest-point helper reports false, the result stays NoInput.
            if (!Utils.GetClosestPointOnLineSegment(edgeP1Point.ToV2(), edgeP2Point.ToV2(), mousePosition.ToV2(), out var closestPoint)) {
                res = InputPhase.NoInput;
            } else {
                var dist = mousePosition.ToV2() - closestPoint;
                if (dist.sqrMagnitude <= maxSnappingDistance * maxSnappingDistance) {
                    res = InputPhase.CanStart;
                }
            }
        }
        else if (selectionInfo.mouseIsOverPoint) {
            res = InputPhase.CanStart;
        }

        return res;
    }

    /// <summary>
    /// Restarts the polyline. On an edge, the first point is snapped onto the segment, keeps the
    /// mouse height and is tagged with the edge's edgeIndex. On a point, the stored position and
    /// its index are used. Otherwise the polyline stays empty.
    /// </summary>
    public override void Start(IInputManager manager) {
        base.Start(manager);

        Debug.Log("New Polyline Started");

        m_newPolyline.Clear();

        var mousePosition = GetMousePosition(worldInput);
        if (m_selectionInfo.mouseIsOverEdge) {
            var edgePoints = m_markupData.GetEdgePoints(m_selectionInfo.polygonEdge);
            var edgeP1Point = edgePoints.Item1;
            var edgeP2Point = edgePoints.Item2;
            if (Utils.GetClosestPointOnLineSegment(edgeP1Point.ToV2(), edgeP2Point.ToV2(), mousePosition.ToV2(), out var point)) {
                // ToV3 with the mouse y puts the snapped 2D point back at the original height.
                mousePosition = point.ToV3(mousePosition.y);
            }
            m_newPolyline.Add(new PolylinePoint(mousePosition, PositionOnPolygon.line, m_selectionInfo.polygonEdge.edgeIndex));
            return;
        }

        if (m_selectionInfo.mouseIsOverPoint) {
            m_newPolyline.Add(new PolylinePoint(m_markupData.points[m_selectionInfo.pointIndex], PositionOnPolygon.point, m_selectionInfo.pointIndex));
        }
    }

    /// <summary>
    /// Adds the end point the same way Start adds the first, then splices the whole polyline into
    /// the edge graph and retraces the affected polygon.
    /// </summary>
    public override void Finish() {
        base.Finish();

        var mousePosition = GetMousePosition(worldInput);

        if (m_selectionInfo.mouseIsOverEdge) {
            var edgePoints = m_markupData.GetEdgePoints(m_selectionInfo.polygonEdge);
            var edgeP1Point = edgePoints.Item1;
            var edgeP2Point = edgePoints.Item2;
            if (Utils.GetClosestPointOnLineSegment(edgeP1Point.ToV2(), edgeP2Point.ToV2(), mousePosition.ToV2(), out var point)) {
                mousePosition = point.ToV3(mousePosition.y);
            }
            m_newPolyline.Add(new PolylinePoint(mousePosition, PositionOnPolygon.line, m_selectionInfo.polygonEdge.edgeIndex));
        } else {
            if (m_selectionInfo.mouseIsOverPoint) {
                m_newPolyline.Add(new PolylinePoint(m_markupData.points[m_selectionInfo.pointIndex], PositionOnPolygon.point, m_selectionInfo.pointIndex));
            }
        }

        // Relies on Start having added a first point.
        var edgeOfStartPoint = GetPolyEdgeForPolylinePoint(m_newPolyline[0], m_markupData);
        var edgeOfEndPoint   = GetPolyEdgeForPolylinePoint(m_newPolyline[^1], m_markupData);
        // If either end maps to no edge (only point and line ends do), the polyline is dropped and
        // the graph is left unchanged.
        if (edgeOfStartPoint == null || edgeOfEndPoint == null) {
            m_newPolyline.Clear();
            return;
        }
        // Both ends must refer to the same polygon. It tries the start's opposite edge, then the
        // end's, then both, to find a shared polygonId.
        if (edgeOfStartPoint.polygonId != edgeOfEndPoint.polygonId) {
            if (edgeOfStartPoint.oppositeEdge?.polygonId == edgeOfEndPoint.polygonId) {
                edgeOfStartPoint = edgeOfStartPoint.oppositeEdge;
            }
            else if (edgeOfStartPoint.polygonId == edgeOfEndPoint.oppositeEdge?.polygonId) {
                edgeOfEndPoint = edgeOfEndPoint.oppositeEdge;
            }
            else if(edgeOfStartPoint.oppositeEdge != null && edgeOfEndPoint.oppositeEdge != null && edgeOfStartPoint.oppositeEdge.polygonId == edgeOfEndPoint.oppositeEdge.polygonId) {
                edgeOfStartPoint = edgeOfStartPoint.oppositeEdge;
                edgeOfEndPoint = edgeOfEndPoint.oppositeEdge;
            }
        }
        var markupDataPoints = m_markupData.points;
        var markupDataEdges  = m_markupData.edges;
        // New edges continue numbering from the largest edgeIndex (at least 0). With edges 0
        // through 5, the first new edge gets 6. Since each new edge is appended with the next
        // number, edgeIndex keeps matching the list position.
        var edgeIndex        = new[] {0}.Concat(markupDataEdges.Select(polygonNode => polygonNode.edgeIndex)).Max();
        PolyEdge previousEdge = null;
        PolyEdge previousOtherEdge = null;
        // For each vertex, currentEdge arrives at the vertex and otherEdge leaves it. These are
        // linked to the previous vertex's pair below.
        for (var i = 0; i < m_newPolyline.Count; i++) {
            var polylinePoint = m_newPolyline[i];
            PolyEdge currentEdge = null;
            PolyEdge otherEdge = null;
            switch (polylinePoint.position) {
                case PositionOnPolygon.point:
                    // At an existing point, the arriving contour edge ends at it and the leaving
                    // one starts at it.
                    currentEdge = FindEdgeForPointIndex(markupDataEdges, polylinePoint.index);
                    otherEdge   = FindEdgeForPointIndex(markupDataEdges, polylinePoint.index, true);
                    break;
                case PositionOnPolygon.line: {
                    // index is an edgeIndex, which equals the list position as noted above.
                    var currentEdgeForPoint = markupDataEdges[polylinePoint.index];
                    // An edge split earlier by this polyline now covers only part of its old span,
                    // so the edge that actually contains the point is found geometrically.
                    if (currentEdgeForPoint.modified) {
                        polylinePoint.index =
                            FindEdgeIndexForPoint(markupDataEdges, markupDataPoints, polylinePoint.point);
                        currentEdgeForPoint = markupDataEdges[polylinePoint.index];
                    }

                    // Splits the edge at a new point P. For example, edge 3->4 with new point 9
                    // becomes 3->9 (the existing edge) plus a new 9->4 edge. The new half takes
                    // over the old outgoing links, and the old half links only to it.
                    markupDataPoints.Add(polylinePoint.point);
                    currentEdge = new PolyEdge(markupDataPoints.Count - 1, currentEdgeForPoint.p2Index, ++edgeIndex, true);
                    markupDataEdges.Add(currentEdge);
                    currentEdgeForPoint.Modify(currentEdgeForPoint.p1Index, markupDataPoints.Count - 1);

                    currentEdge.neighbors.AddRange(currentEdgeForPoint.neighbors);
                    currentEdgeForPoint.neighbors.Clear();
                    currentEdgeForPoint.neighbors.Add(new PolyEdgeConnection(currentEdge));
                    otherEdge = currentEdge;
                    currentEdge = currentEdgeForPoint;
                    break;
                }
                // Interior vertex: appends the point and a pair of non-contour edges in both
                // directions between the previous vertex and this one, marked as opposites. This
                // uses previousEdge, so the first polyline vertex must be a point or line vertex.
                case PositionOnPolygon.inside:
                case PositionOnPolygon.outside:
                    markupDataPoints.Add(polylinePoint.point);
                    currentEdge = new PolyEdge(previousEdge.p2Index, markupDataPoints.Count - 1, edgeIndex = edgeIndex + 1, false);
                    markupDataEdges.Add(currentEdge);
                    otherEdge = new PolyEdge(markupDataPoints.Count - 1, previousEdge.p2Index, edgeIndex = edgeIndex + 1, false);
                    markupDataEdges.Add(otherEdge);
                    currentEdge.oppositeEdge = otherEdge;
                    otherEdge.oppositeEdge = currentEdge;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }


            // When the current vertex lies on the contour, an extra pair of edges joins the
            // previous vertex to it. This chains previousEdge->extraEdge->otherEdge on one side
            // and currentEdge->extraEdgeOpposite->previousOtherEdge on the other, giving both
            // faces of the cut a path.
            if (previousEdge != null) {
                if (currentEdge.belongsToContour) {
                    var extraEdge = new PolyEdge(previousEdge.p2Index, currentEdge.p2Index, edgeIndex = edgeIndex + 1, false);
                    markupDataEdges.Add(extraEdge);
                    var extraEdgeOpposite = new PolyEdge(currentEdge.p2Index, previousEdge.p2Index, edgeIndex = edgeIndex + 1, false);
                    markupDataEdges.Add(extraEdgeOpposite);
                    extraEdge.oppositeEdge  = extraEdgeOpposite;
                    extraEdgeOpposite.oppositeEdge = extraEdge;
                    previousEdge.neighbors.Add(new PolyEdgeConnection(extraEdge));
                    currentEdge.neighbors.Add(new PolyEdgeConnection(extraEdgeOpposite));
                    extraEdge.neighbors.Add(new PolyEdgeConnection(otherEdge));
                    extraEdgeOpposite.neighbors.Add(new PolyEdgeConnection(previousOtherEdge));
                }
                else {
                    // Between interior vertices, forward edges chain forward and reverse edges
                    // chain backward.
                    previousEdge.neighbors.Add(new PolyEdgeConnection(currentEdge));
                    if (previousOtherEdge != null)
                    otherEdge.neighbors.Add(new PolyEdgeConnection(previousOtherEdge));
                }
            }

            previousEdge = currentEdge;
            previousOtherEdge = otherEdge;
        }

        // Keeps every existing piece except the split polygon, then adds the loops traced for that
        // polygon from the updated graph.
        m_newPolyline.Clear();
        var updatedPolygons = new List<(int, List<SerializableVector3>)>();
        foreach (var polygon in m_shapeMarkup.pieces) {
            if (polygon.polygonId == edgeOfStartPoint.polygonId) { continue; }
            updatedPolygons.Add((polygon.polygonId, polygon.polygon));
        }

        updatedPolygons.AddRange(FindAllPolygons(m_markupData, edgeOfStartPoint.polygonId));
    }
    
    /// <summary>
    /// First marks a link unvisited only if its target is unassigned, belongs to polygonIndex, or
    /// polygonIndex is -1; all other links count as visited, which confines tracing to that
    /// polygon. It then repeatedly walks unvisited links from a start edge, recording each edge's
    /// start point, until the walk returns to the first point. Each closed walk becomes a new piece
    /// with a fresh id.
    /// </summary>
    private List<(int, List<SerializableVector3>)> FindAllPolygons(MarkupData markupData, int polygonIndex) {
        var updatedPolygons = new List<(int, List<SerializableVector3>)>();
        
        var markupDataEdges  = markupData.edges;
        var markupDataPoints = markupData.points;
        foreach (var node in markupDataEdges) {
            foreach (var polyEdgeConnection in node.neighbors) {
                if (polygonIndex == -1 || polyEdgeConnection.neighbor.polygonId == -1 || polyEdgeConnection.neighbor.polygonId == polygonIndex) {
                    polyEdgeConnection.visited = false;
                } else {
                    polyEdgeConnection.visited = true;
                }
            }
        }
        while (true) {
            // Prefers an unassigned interior edge as the starting edge so loops along a new cut
            // are traced first, then falls back to any edge with unvisited links.
            var curEdge = markupDataEdges.FirstOrDefault(pn => pn.belongsToContour == false && pn.polygonId == -1 && pn.hasUnvisitedConnections);
            if (curEdge == null || curEdge.neighbors.Count == 0) {
                curEdge = markupDataEdges.FirstOrDefault(pn => pn.hasUnvisitedConnections);
            }
            if (curEdge == null || curEdge.neighbors.Count == 0) { break; }
            
            var path      = new List<PolyEdge>();
            var pathIndices = new List<int>();
            path.Add(curEdge);
            pathIndices.Add(curEdge.p1Index);
            PolyEdge prevEdge = curEdge;
            // The second edge of the path is the start edge's first link.
            var      edge     = curEdge.neighbors[0].neighbor;
            path.Add(edge);
            pathIndices.Add(edge.p1Index);
            PolyEdge nextEdge = null;
            while (true) {
                // An edge chosen by backtracking takes priority. Otherwise it takes the first
                // unvisited link that does not go back to prevEdge and whose target still has
                // unvisited links.
                var polyNode = nextEdge ?? edge.neighbors.FirstOrDefault(pn => !pn.visited && pn.neighbor != prevEdge && pn.neighbor.hasUnvisitedConnections)?.neighbor;
                nextEdge = null;
                // A dead end discards the path, and the outer loop then stops at the empty-path
                // check below.
                if (polyNode == null) {
                    path.Clear();
                    break;
                }

                // pathIndices holds each path edge's start point, so a match means this edge
                // closes a loop at a point already on the path.
                var idx = pathIndices.IndexOf(polyNode.p2Index);
                if (idx != -1) {
                    // Closing at the first point completes the loop.
                    if (idx == 0) {
                        path.Add(polyNode);
                        pathIndices.Add(polyNode.p1Index);
                        break;
                    }

                    // Otherwise it backtracks from the end. For each path edge, it looks for
                    // another unvisited link that is neither the edge just tried nor the preceding
                    // path edge. On success it truncates the path after that edge and resumes from
                    // the link it found.
                    var curNode = polyNode;
                    for (var i = path.Count - 1; i >= 1; i--) {
                        var lastPoint = path[i];
                        var nextNode  = path[i - 1];
                        nextEdge = lastPoint.neighbors.FirstOrDefault(pn => !pn.visited && pn.neighbor != curNode && pn.neighbor != nextNode)?.neighbor;
                        if (nextEdge != null) {
                            path.RemoveRange(i + 1, path.Count - (i + 1));
                            pathIndices.RemoveRange(i + 1, pathIndices.Count - (i + 1));
                            edge = lastPoint;
                            break;
                        }

                        curNode = lastPoint;
                    }

                    // With no alternative left, or after backtracking reaches the edge where the
                    // loop closed, the walk ends with the path as it stands.
                    if (nextEdge == null) { break; }
                    if (curNode == path[idx]) { break; }
                }
                else {
                    path.Add(polyNode);
                    pathIndices.Add(polyNode.p1Index);
                }

                prevEdge = edge;
                edge     = nextEdge ?? polyNode;
            }

            if (path.Count == 0) { break; }

            // The piece's vertices are the start points of the path edges in order, and every path
            // edge is stamped with the new id.
            var shapePiece = new List<SerializableVector3>();
            var newPolygonId = markupData.GetNewPolygonId();
            foreach (var edge2 in path) {
                edge2.polygonId = newPolygonId;
                shapePiece.Add(markupDataPoints[edge2.p1Index]);
            }

            updatedPolygons.Add((newPolygonId, shapePiece));

            // Consumes the link between each pair of consecutive path edges, including last to
            // first, so the same loop is not traced again.
            for (var i = 0; i < path.Count; i++) {
                var n1 = path[i];
                var n2 = path[(i + 1) % path.Count];
                foreach (var polyNodeData in n1.neighbors) {
                    if (polyNodeData.neighbor == n2) {
                        polyNodeData.visited = true;
                        break;
                    }
                }
            }

            path.Clear();
            pathIndices.Clear();
        }

        return updatedPolygons;
    }

    /// <summary>
    /// Point-graph version of the loop tracing: it starts preferably at a non-contour node, follows
    /// the first neighbor other than the one it came from, and backtracks on revisits. Traced links
    /// are consumed by removing them from neighbors rather than by flags.
    /// </summary>
    private List<List<Vector3>> FindAllPolygons(IList<PolyNode> nodes) {
        var convexPoints = nodes;

        var contours = new List<List<Vector3>>();
        while (true) {
            var curNode = convexPoints.FirstOrDefault(pn => pn.belongsToContour == false);
            if (curNode == null || curNode.neighbors.Count == 0) {
                curNode = convexPoints.FirstOrDefault(pn => pn.neighbors.Count > 0);
            }
            // Stops once no node has any outgoing link left.
            if (curNode == null || curNode.neighbors.Count == 0) { break; }
            var path      = new List<PolyNode>();
            path.Add(curNode);
            PolyNode prevNode = curNode;
            var      node     = curNode.neighbors[0];
            path.Add(node);
            while (true) {
                var polyNode = node.neighbors.FirstOrDefault(pn => pn != prevNode);
                if (polyNode == null) {
                    path.Clear();
                    break;
                }

                var idx = path.IndexOf(polyNode);
                if (idx != -1) {
                    if (idx == 0) { break; }

                    curNode = polyNode;
                    for (var i = path.Count - 1; i >= 1; i--) {
                        var lastPoint = path[i];
                        var nextNode  = path[i - 1];
                        polyNode = lastPoint.neighbors.FirstOrDefault(pn => pn != curNode && pn != nextNode);
                        if (polyNode != null) {
                            path.RemoveRange(i + 1, path.Count - (i + 1));
                            node = lastPoint;
                            break;
                        }

                        curNode = lastPoint;
                    }

                    // Ends the walk when backtracking found the first node again or returned to
                    // the node where the revisit happened.
                    if (path.Count > 0 && path[0] == polyNode || curNode == path[idx]) { break; }
                }

                path.Add(polyNode);
                prevNode = node;
                node     = polyNode;
            }

            if (path.Count == 0) { break; }

            // Positions are converted back to Vector3 through ToV3, so only the 2D coordinates of
            // the nodes survive.
            contours.Add(Utils.ConvertPoints(path, (pn => pn.point.ToV3())));

            // Removes every link along the loop, including the wrap from last to first.
            for (var i = 0; i < path.Count; i++) {
                var n1 = path[i];
                var n2 = path[(i + 1) % path.Count];
                n1.neighbors.Remove(n2);
            }

            path.Clear();
        }

        return contours;
    }

    /// <summary>
    /// Discards the partly drawn polyline; the markup graph is untouched because only Finish
    /// modifies it.
    /// </summary>
    public override void Cancel() {
        base.Cancel();
        m_newPolyline.Clear();
    }

    /// <summary>
    /// Removes the hovered point and clears the hover flag so it is not acted on again before the
    /// next selection refresh.
    /// </summary>
    private void DeletePointUnderMouse() {
        m_markupData.points.RemoveAt(m_selectionInfo.pointIndex);
        m_selectionInfo.mouseIsOverPoint = false;
        needsRepaint                     = true;
    }

    /// <summary>
    /// Intersects the input ray with the horizontal plane at shapePlaneHeight: t = (height -
    /// origin.y) / direction.y. For example, origin y 10, direction y -0.5 and height 0 give t =
    /// 20. The hit is then mapped into polygon space.
    /// </summary>
    private Vector3 GetMousePosition(InputManager.WorldInput worldInput) {
        var ray        = worldInput.inputRay;
        var distToPlane = (m_shapeMarkup.shapeCreator.shapePlaneHeight - ray.origin.y) / ray.direction.y;
        var point = ray.GetPoint(distToPlane);
        return m_shapeMarkup.shapeCreator.GetPointInPolygonSpace(point);
    }

    /// <summary>
    /// Refreshes selection here only while started, since UpdateCursor covers hovering. A
    /// registered click adds an interior vertex if it lies inside the outline or on it.
    /// </summary>
    public override void Update(bool isOverUI) {
        base.Update(isOverUI);

        if (started) { needsRepaint = UpdateSelectionInfo(worldInput, m_shapeMarkup.shapeCreator, m_markupData, ref m_selectionInfo); }

        var mousePosition = GetMousePosition(worldInput);

        if (m_leftButtonClicked && started) {
            Debug.Log("Added new point to polyline");
            var result = Utils.PolygonContainsPoint(m_shapeMarkup.shapeCreator.points, mousePosition.ToV2(), v3 => v3.ToV2());
            if ((result & PositionInPolygon.inPolygonOrOnEdge) != 0) {
                // Only an exact inPolygon result is tagged inside; any other match, such as on the
                // outline, is tagged outside.
                m_newPolyline.Add(new PolylinePoint(mousePosition,
                                                    result == PositionInPolygon.inPolygon ?
                                                        PositionOnPolygon.inside :
                                                        PositionOnPolygon.outside,
                                                    -1));
            }
        }

        // Overrides the value from the selection refresh, so a repaint is requested every Update.
        needsRepaint = true;
    }

    /// <summary>
    /// Hover refresh used while no polyline is in progress.
    /// </summary>
    public override void UpdateCursor(bool isOverUI) {
        base.UpdateCursor(isOverUI);
        needsRepaint = UpdateSelectionInfo(worldInput, m_shapeMarkup.shapeCreator, m_markupData, ref m_selectionInfo);
    }

    /// <summary>
    /// Copies the outline points into a new list, so edits to the markup do not alter
    /// shapeCreator.points, and builds the closed contour ring of edges over them.
    /// </summary>
    private MarkupData InitMarkupData() {
        Debug.Log("NEW MARKUP DATA CREATED");
        var points = new List<Vector3>(m_shapeMarkup.shapeCreator.points);
        var nodes  = EdgeNodesFromPoly(points);
        var output = new MarkupData(points, nodes);

        return output;
    }

    /// <summary>
    /// Maps a polyline end to an edge: a line end uses edges[index], a point end uses the first
    /// edge arriving at the point, and inside or outside ends give null.
    /// </summary>
    private PolyEdge GetPolyEdgeForPolylinePoint(PolylinePoint point, MarkupData markupData) {
        switch (point.position) {
            case PositionOnPolygon.line:
                return markupData.edges[point.index];
            case PositionOnPolygon.point:
                return FindEdgeForPointIndex(markupData.edges, point.index);
            default:
                return null;
        }
    }

    public enum PositionOnPolygon {
        point,
        line,
        inside,
        outside
    }

    /// <summary>
    /// Points win over edges: the first point within its own handle size is hovered, and a change
    /// of pointIndex requests a repaint. Without a point, the nearest edge closer than 50 units is
    /// chosen. Finding any such edge also requests a repaint, even when the choice is unchanged.
    /// </summary>
    private static bool UpdateSelectionInfo(Vector3 shapeSpacePosition, MarkupData markupData, ref SelectionInfo selectionInfo) {
        selectionInfo.mousePosition = shapeSpacePosition;
        bool needsRepaint    = false;
        int  newPointIndex   = -1;
        var  markupDataPoints = markupData.points;
        for (var i = 0; i < markupDataPoints.Count; i++) {
            var handleSize = ShapeCreator.GetHandleSize(markupDataPoints[i]);
            if ((shapeSpacePosition - markupDataPoints[i]).magnitude < handleSize) {
                newPointIndex = i;
                break;
            }
        }

        if (newPointIndex != selectionInfo.pointIndex) {
            selectionInfo.pointIndex = newPointIndex;
            selectionInfo.mouseIsOverPoint = newPointIndex != -1;
            needsRepaint                   = true;
        }

        if (selectionInfo.mouseIsOverPoint) {
            selectionInfo.mouseIsOverEdge = false;
            selectionInfo.polygonEdge     = null;
        }
        else {
            PolyEdge closestLine   = null;
            var      closestDistSqr = float.MaxValue;
            foreach (var node in markupData.edges) {
                var points = markupData.GetEdgePoints(node);
                var p1     = points.Item1;
                var p2     = points.Item2;
                float distance = ShapeCreator.DistancePointToLineSegment(shapeSpacePosition.ToV2(), p1.ToV2(), p2.ToV2());
                if (distance < closestDistSqr && distance < 50) {
                    closestDistSqr = distance;
                    closestLine              = node;
                    needsRepaint             = true;
                }
            }

            if (selectionInfo.polygonEdge != closestLine) {
                selectionInfo.polygonEdge    = closestLine;
                selectionInfo.mouseIsOverEdge = closestLine != null;
                needsRepaint                 = true;
            }
        }

        return needsRepaint;
    }

    /// <summary>
    /// Projects the ray onto the shape plane exactly as GetMousePosition does, then delegates.
    /// </summary>
    private static bool UpdateSelectionInfo(InputManager.WorldInput worldInput, ShapeCreator shapeCreator, MarkupData markupData, ref SelectionInfo selectionInfo) {
        var ray        = worldInput.inputRay;
        var distToPlane = (shapeCreator.shapePlaneHeight - ray.origin.y) / ray.direction.y;
        var point = ray.GetPoint(distToPlane);
        return UpdateSelectionInfo(
            shapeCreator.GetPointInPolygonSpace(point),
            markupData,
            ref selectionInfo);
    }
}
