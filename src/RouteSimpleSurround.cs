/*
 * Generates a walkable ring of path nodes inside an outer box, with a hole cut out by an inner
 * box, laid out as a square grid or a triangular lattice. Scan fills the grid column by column and
 * links each node to neighbours already built. It records two kinds of border nodes:
 * grid-perimeter nodes that RoutesSurroundConnector exposes to other routes, and nodes beside the
 * hole, which are optionally pulled toward a spline. The gizmo pass draws both boxes and these
 * border nodes.
 */
using System;
using System.Collections.Generic;
using BansheeGz.BGSpline.Components;
using Pathfinding;
using DrateLix;
using DrateLix.Structures;
using UnityEngine;

[ExecuteInEditMode]
public class RouteSimpleSurround : Route {

    /// <summary>
    /// When this is false, generated nodes carry only the staff mask; the grid links in Scan are
    /// still added with the passenger mask.
    /// </summary>
    [SerializeField] bool m_allowsPassengers = true;
    [SerializeField] Bounds m_externalBorder;
    [SerializeField] Bounds m_internalBorder;
    [SerializeField] float m_nodeInterval;
    [SerializeField] BGCcMath m_splineForInternals;
    [SerializeField] float m_distanceFromSpline;
    [SerializeField] bool m_trianglesPattern;
    [SerializeField] bool m_restrictExternalsWithBounds;
    [SerializeField] Bounds m_boundsForExternalConnections;

    private List<PathNode> m_externalConnections       = new List<PathNode>();
    /// <summary>
    /// Points beside the hole; lookAt and distance are filled only when a spline is set.
    /// </summary>
    private List<InternalPoint> m_internalConnections = new List<InternalPoint>();

    public List<PathNode> externalConnections => m_externalConnections;
    public List<InternalPoint> internalConnections => m_internalConnections;
    
    public override PathNode.Mask mask {
        get {
            if (m_allowsPassengers) {
                return PathNode.Mask.Passenger | PathNode.Mask.TerminalStaff;
            }
            
            return PathNode.Mask.TerminalStaff;
        }
    }

    public float CellSize => m_nodeInterval;

    public struct InternalPoint {
        public PathNode pathNode;
        public Vector3 lookAt;
        public float distance;
    }

    public override void Scan() {
        base.Scan();
        
        m_nodes.Clear();
        m_externalConnections.Clear();
        m_internalConnections.Clear();
        
        // An interval near zero would give enormous or infinite column counts, so it is forced to
        // 1, which overwrites the serialized value.
        if (m_nodeInterval < 0.01f) {
            m_nodeInterval = 1;
        }

        // In the triangular layout, columns are interval·√3/2 apart while rows keep the full
        // interval. GetRowOffset shifts even columns by +interval/4 and odd columns by
        // -interval/4, so neighbouring columns are staggered by half an interval. For example,
        // interval 1 gives a column spacing of about 0.866.
        float cellSize = m_trianglesPattern ? m_nodeInterval * Mathf.Sqrt(3f) / 2 : m_nodeInterval;

        // Counts the whole steps that fit and splits the leftover evenly on both sides to centre
        // the grid. Example: width 10, interval 1, triangular: 10/0.866 floors to 11, the leftover
        // of about 0.474 gives colLeft of about 0.237, and 12 columns are built.
        int collCountF = Mathf.FloorToInt(m_externalBorder.size.x / cellSize);
        int rowCountF = Mathf.FloorToInt(m_externalBorder.size.z / m_nodeInterval);
        
        float colLeft = (m_externalBorder.size.x - cellSize * collCountF) / 2;
        float rowLeft = (m_externalBorder.size.z - m_nodeInterval * rowCountF) / 2;

        int collCount = collCountF + 1;
        int rowCount = rowCountF + 1;

        float x = m_externalBorder.min.x + colLeft;
        // These are two reusable buffers. previousCol receives the column being built and
        // currentCol holds the one built just before; they swap after each column. Both start
        // filled with nulls so that indexing works on the first column.
        List<PathNode> currentCol = new List<PathNode>(rowCount);
        List<PathNode> previousCol = new List<PathNode>(rowCount);

        for (int i = 0; i < rowCount; i++) {
            previousCol.Add(null);
            currentCol.Add(null);
        }

        for (int col = 0; col < collCount; col++) {
            float rowOffset = GetRowOffset(col, m_nodeInterval, m_trianglesPattern);
            float z = m_externalBorder.min.z + rowLeft + rowOffset;

            for (int row = 0; row < rowCount; row++) {
                Vector3 position = new Vector3(x, 0, z);
                // Positions are tested against the inner box in local space. A slot inside it
                // stays null and forms the hole; any other slot gets a node at its world position.
                if (m_internalBorder.Contains(position)) {
                    previousCol[row] = null;
                } else {
                    var serPosition = (SerializableVector3) transform.TransformPoint(position);
                    var newNode = new PathNode(mask, serPosition);
                    previousCol[row] = newNode;
                }

                z += m_nodeInterval;
            }

            for (int row = 0; row < rowCount; row++) {
                var node = previousCol[row];
                var neighbour = currentCol[row];
                if (node != null) {
                    m_nodes.Add(node);
                }
                // Where a null slot sits next to a non-null one across columns, that pair marks
                // the hole edge, and the node on the non-hole side is recorded as an internal
                // point.
                if (col > 0) {
                    if (node != null && neighbour == null) {
                        AddInternalConnectionNode(node);
                    }
                    else if (node == null && neighbour != null) {
                        AddInternalConnectionNode(neighbour);
                    }
                }
                // Applies the same edge test along the column, between this slot and the one below
                // it. A node bordering the hole in two directions is recorded twice.
                if (row > 0 && col > 0) {// row > 0 because the node check up
                    if (node == null && previousCol[row - 1] != null) {
                        AddInternalConnectionNode(previousCol[row - 1]);
                    }
                    else if (node != null && previousCol[row-1] == null ) {
                        AddInternalConnectionNode(node);
                    }
                }
                // Links the node to its left, lower, lower-left and upper-left neighbours, all of
                // which already exist. The remaining neighbours make these calls toward this node
                // on their own turn. AddConnection skips null ends, so hole slots get no links.
                if (node != null) {
                    if (col > 0) {
                        AddConnection(node, currentCol[row], PathNode.Mask.Passenger);
                    }
                    if (row > 0) {
                        AddConnection(node, previousCol[row - 1], PathNode.Mask.Passenger);
                        if (col > 0) {
                            AddConnection(node, currentCol[row-1], PathNode.Mask.Passenger);
                        }
                    }
                    if (row + 1 < rowCount && col > 0) {
                        AddConnection(node, currentCol[row+1], PathNode.Mask.Passenger);
                    }
                }
            }

            // Only perimeter slots become external: every slot of the first and last columns, and
            // the bottom and top slots of each column in between.
            if (col == 0 || col == collCount - 1) {
                TryAddExternalConnections(previousCol);
            }
            else {
                TryAddExternalConnection(previousCol[0]);
                TryAddExternalConnection(previousCol[previousCol.Count - 1]);
            }

            // swap columns
            var temp = previousCol;
            previousCol = currentCol;
            currentCol = temp;
                
            x += cellSize;
        }
    }

    void AddConnection(PathNode first, PathNode second, PathNode.Mask mask) {
        if (first != null && second != null) {
            first.AddConnections(second, mask);
        }
    }
    
    protected override Color GetGizmoColor() {
        return new Color(0.1f, 0.3f, 1f);
    }

    /// <summary>
    /// The boxes are placed by adding transform.position only, so the object's rotation and scale
    /// are not applied. External nodes are drawn green and internal points blue.
    /// </summary>
    protected override void OnDrawGizmos() {
        base.OnDrawGizmos();

        if (m_needGizmo) {
            Gizmos.DrawWireCube(transform.position + m_internalBorder.center, m_internalBorder.size);
            Gizmos.DrawWireCube(transform.position + m_externalBorder.center, m_externalBorder.size);
            
            if (m_restrictExternalsWithBounds) {
                Gizmos.DrawWireCube(transform.position + m_boundsForExternalConnections .center, m_boundsForExternalConnections .size);
            }

            Vector3 pointSize = new Vector3(0.1f, 0.1f, 0.1f);

            Gizmos.color = Color.green;
            
            foreach (PathNode node in m_externalConnections) {
                Gizmos.DrawCube((Vector3)node.position, pointSize);
            }

            Gizmos.color = Color.blue;
            foreach (InternalPoint point in m_internalConnections) {
                Gizmos.DrawCube((Vector3)point.pathNode.position, pointSize);
            }
        }
    }

    /// <summary>
    /// The parameter named row receives the column index from Scan.
    /// </summary>
    float GetRowOffset(int row, float cellSize, bool trianlgePattern) {
        float rowOffset = 0;
        if (trianlgePattern) {
            rowOffset = row % 2 == 0 ? cellSize / 4 : -cellSize / 4;
        }

        return rowOffset;
    }

    /// <summary>
    /// With a spline, the existing node is moved: the closest spline point is taken at the node's
    /// height, and the node is set m_distanceFromSpline from that point toward its old spot, or
    /// left in place if it is already nearer. Without a spline, a new node is made at the closest
    /// point of the inner box, found in local space, and is not added to m_nodes or linked here.
    /// </summary>
    void AddInternalConnectionNode(PathNode internalNode) {
        if (m_splineForInternals != null) {
            var internalPoint = new InternalPoint();
            var lookAt = m_splineForInternals.CalcPositionByClosestPoint(internalNode.position, out internalPoint.distance);
            internalPoint.lookAt = lookAt;
            internalPoint.pathNode = internalNode;
            lookAt.y = internalPoint.pathNode.position.y;
            internalPoint.pathNode.position = Vector3.MoveTowards(lookAt, internalPoint.pathNode.position, m_distanceFromSpline);
            m_internalConnections.Add(internalPoint);
        }
        else {
            var internalPoint = new InternalPoint();
            SerializableVector3 localPosition = transform.TransformPoint(m_internalBorder.ClosestPoint(transform.InverseTransformPoint(( Vector3 ) internalNode.position)));
            internalPoint.pathNode = new PathNode(mask, localPosition);
            m_internalConnections.Add(internalPoint);
        }
    }

    void TryAddExternalConnections(IList<PathNode> nodes) {
        foreach (PathNode node in nodes) {
            TryAddExternalConnection(node);
        }
    }

    /// <summary>
    /// Null slots are ignored. When the restriction is on, the world position is converted back to
    /// local space before the bounds test.
    /// </summary>
    void TryAddExternalConnection(PathNode node) {
        if (node == null) {
            return;
        }
        if (!m_restrictExternalsWithBounds) {
            m_externalConnections.Add(node);
            return;
        }
        
        if (m_boundsForExternalConnections.Contains(transform.InverseTransformPoint((Vector3)node.position))) {
            m_externalConnections.Add(node);
        }
        
    }
}
