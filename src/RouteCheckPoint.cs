/*
 * Builds a route graph from hand-placed child node actors. Each child's path node becomes a route
 * node and is connected to the node actors it lists as nearest, using each neighbour's own mask.
 */
using Pathfinding;
using DrateLix;
using UnityEngine;

[ExecuteInEditMode]
public class RouteCheckPoint : Route {

    public override PathNode.Mask mask => PathNode.Mask.Passenger | PathNode.Mask.TerminalStaff;

    /// <summary>
    /// Scans here directly after base setup, while ScanOnAwake reports false.
    /// </summary>
    protected override void Awake() {
        base.Awake();
        Scan();
    }

    public override bool ScanOnAwake() {
        return false;
    }

    /// <summary>
    /// After the base cleanup, each child node actor is reset too.
    /// </summary>
    public override void ClearConnections() {
        base.ClearConnections();
        foreach (PathNodeActor nodeActor in GetComponentsInChildren<PathNodeActor>()) {
            nodeActor.Reset();
        }
    }

    public override void Scan() {
        base.Scan();
        
        foreach (PathNodeActor nodeActor in GetComponentsInChildren<PathNodeActor>()) {
            m_nodes.Add(nodeActor.pathNode);

            foreach (PathNodeActor connected in nodeActor.nearestPathNodes) {
                nodeActor.pathNode.AddConnections(connected.pathNode, connected.mask);
            }
        }
    }

    protected override Color GetGizmoColor() {
        return new Color(0.1f, 0.3f, 1);
    }
}
