/*
 * Exposes each perimeter node of a sibling surround route as a connector on a shared parent route
 * chosen by type, so other routes can join the surround at those nodes. Connectors are created and
 * registered in Init, and removed from the parent in PrepareToDestroy.
 */
using System.Collections.Generic;
using Pathfinding;
using DrateLix;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

[RequireComponent(typeof(RouteSimpleSurround))]
public class RoutesSurroundConnector : GameComponent {

    [SerializeField] Route.Type m_type;
    [SerializeField] ShapeLayer m_layer = ShapeLayer.Default;
    [SerializeField] ObjectBoundsShape m_shape;
    [SerializeField] RouteSimpleSurround m_route;
    
    List<SubConnector> m_subConnectors = new List<SubConnector>();
    Route m_parentRoute;
    
    protected override void Start() {
        base.Start();
        m_parentRoute = DependencyResolver.Get<RoutesManager>().Get(m_type);
    }

    /// <summary>
    /// Init may run before Start, so the parent route is fetched here as well. Connectors are built
    /// from whatever externalConnections holds at this moment, so the surround route must already
    /// have scanned; an empty list registers nothing.
    /// </summary>
    protected override void Init() {
        base.Init();
        if (m_parentRoute == null) {
            m_parentRoute = DependencyResolver.Get<RoutesManager>().Get(m_type);
        }
        if (m_route == null) {
            Debug.LogError($"route is not defined");
            return;
        }

        foreach (var externalConnection in m_route.externalConnections) {
            var subConnection = new SubConnector(externalConnection, m_shape, m_layer, m_route);
            m_subConnectors.Add(subConnection);
            m_parentRoute.AddSubRoute(subConnection);
        }
    }

    protected override void PrepareToDestroy() {
        base.PrepareToDestroy();
        if (m_route == null) {
            Debug.LogError($"route is not defined");
            return;
        }
        foreach (SubConnector subConnector in m_subConnectors) {
            m_parentRoute.RemoveSubRoute(subConnector);
        }
        
        m_subConnectors.Clear();
    }
    
    /// <summary>
    /// A thin adapter: the position and shape are read live from the path node and the shape object
    /// on each access. mainRoute reports the surround route, not the parent route.
    /// </summary>
    class SubConnector : IRouteConnector {
        
        SerializableVector3 m_position;
        IShapedObject m_shape;
        ShapeLayer m_layer;
        Route m_route;
        PathNode m_pathNode;
        
        public SubConnector(PathNode pathNode, IShapedObject shape, ShapeLayer layer, Route route) {
            m_pathNode = pathNode;
            m_shape = shape;
            m_layer = layer;
            m_route = route;
        }
        
        public Route mainRoute => m_route;
        public Shape routeShape => m_shape.GetShape();
        public Vector3 connectionPosition => m_pathNode.position;
        public PathNode pathNode => m_pathNode;
    }
}
