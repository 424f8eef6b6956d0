/*
 * Keeps a static registry of gateways, keyed by entity id and by attached world points. Add and
 * Remove keep the list and the id map in step, and they notify every IGatewayChanges observer. The
 * point map is filled separately through AttachPoint and UnattachPoint, which Gateway calls with
 * its entry and exit positions.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Gateways
{
    public static class GatewaysManager
    {
        public static List<IGateway> gateways = new List<IGateway>();
        public static Dictionary<Vector3, IGateway> gatewayByPoint = new Dictionary<Vector3, IGateway>();
        public static Dictionary<ulong, IGateway> gatewayById = new Dictionary<ulong, IGateway>();

        public static void Add(IGateway gateway)
        {
            gateways.Add(gateway);
            // Dictionary.Add throws when an id is already registered.
            gatewayById.Add(gateway.GetEntityId(), gateway);

            ObserversManager<IGatewayChanges>
                .ForEach((item) => item.GatewayHasBeenAdded(gateway));
        }

        public static void Remove(IGateway gateway) 
        {
            gateways.Remove(gateway);
            gatewayById.Remove(gateway.GetEntityId());

            ObserversManager<IGatewayChanges>
                .ForEach((item) => item.GatewayHasBeenRemoved(gateway));
        }

        public static void AttachPoint(IGateway gateway, Vector3 point)
        {
            gatewayByPoint.Add(point, gateway);
        }

        public static void UnattachPoint(Vector3 point)
        {
            gatewayByPoint.Remove(point);
        }

        public static IGateway GetGateway(Vector3 point)
        {
            // The indexer throws KeyNotFoundException when the point is unknown. Vector3 keys
            // match only on exact component equality.
            return gatewayByPoint[point];
        }

        public static IGateway GetById(ulong id)
        {
            return gatewayById[id];
        }
    }
}
