/*
 * Registry that maps each route type to one route instance; the first route added for a type is
 * kept and later ones are ignored, and Get returns null for a type never added.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

namespace Pathfinding
{
    public class RoutesManager
    {
        private Dictionary<Route.Type, Route> m_routes = new Dictionary<Route.Type, Route>();

        public void Add(Route.Type type, Route route)
        {
            if (!m_routes.ContainsKey(type))
            {
                m_routes.Add(type, route);
            }
        }

        public Route Get(Route.Type type)
        {
            m_routes.TryGetValue(type, out var route);
            return route;
        }
    }
}
