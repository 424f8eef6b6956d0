/*
 * Component that attaches a sub-route to a parent route. During Init it looks up the parent by
 * parentRouteType in the RoutesManager and registers itself, and it unregisters while being
 * destroyed. It exposes the assigned sub-route as mainRoute and its cached position as the
 * connection point.
 */
using UnityEngine;
using Classes;
using DrateLix.Utilities;

namespace Pathfinding
{
    public class SubRouteConnector : GameComponent, IRouteConnector
    {
        public ShapeLayer shapeLayer = ShapeLayer.Default;

        public Route.Type parentRouteType;
        public Route route;
        public ObjectBoundsShape objectBoundsShape;
        public Vector3 position;

        protected Route m_parentRoute;
        private PathNodeActor m_pathNodeActor;

        public Route mainRoute
        {
            get => route;
        }

        public Shape routeShape
        {
            get => objectBoundsShape.GetShape(shapeLayer, true);
        }

        public Vector3 connectionPosition
        {
            get => position;
        }

        public PathNode pathNode
        {
            get => m_pathNodeActor.pathNode;
        }

        protected override void Awake()
        {
            base.Awake();

            // Needs a PathNodeActor on the same GameObject and initializes its node here; without
            // one, only an error is logged.
            m_pathNodeActor = GetComponent<PathNodeActor>();

            if (m_pathNodeActor == null)
            {
                Debug.LogError("SubRouteConnector have to have a PathNodeActor");
            }
            else
            {
                m_pathNodeActor.InitPathNode();
            }
        }

        protected override void Init()
        {
            base.Init();

            // The position is captured once at Init, so later moves do not change
            // connectionPosition.
            position = transform.position;
            m_parentRoute = DependencyResolver.Get<RoutesManager>(true).Get(parentRouteType);

            if (m_parentRoute != null)
            {
                m_parentRoute.AddSubRoute(this);
            }
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();

            if (m_parentRoute != null)
            {
                m_parentRoute.RemoveSubRoute(this);
            }
        }
    }
}
