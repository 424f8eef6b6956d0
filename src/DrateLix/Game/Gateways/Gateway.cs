/*
 * Links pairs of pathfinding nodes in a scene. Each sub-gateway joins an entry node to an exit
 * node through graph connections that carry a mask and a weight. On Init the gateway registers
 * with the human route. It also records each entry and exit position in the static GatewaysManager
 * point map, against the IGateway component found on iGateway. PrepareToDestroy undoes both steps.
 * AddToZones hands the entry and exit nodes to the zones they lie in, and SetWeightForMask
 * rebuilds one sub-gateway's connections with a new weight.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Pathfinding;
using DrateLix.Utilities;
using UnityEngine;
using DrateLix.Game.Zones;

namespace DrateLix.Game.Gateways
{
    public class Gateway : GameComponent
    {
        public enum Type
        {
            SecurityCheck,
            BorderControl,
            OneWayCorridor,
            Door,
        }

        /// <summary>
        /// Must hold a component that implements IGateway, because Init looks it up with
        /// GetComponent and registers it for every entry and exit position.
        /// </summary>
        public MonoBehaviour iGateway;

        [SerializeField]
        private GateWayInstance[] m_subGateways;

        public const float nominalWeight = 1.0f;

        /// <summary>
        /// Needs a sub-gateway whose mask covers the requested mask, because GetGetwayForMask
        /// returns null when none does. Existing entry-to-exit connections are removed before the
        /// new weight is applied and the connections are added again.
        /// </summary>
        public void SetWeightForMask(PathNode.Mask mask, float weight)
        {
            var gw = GetGetwayForMask(mask);
            gw.entry.pathNode.RemoveConnections(gw.exit.pathNode);
            gw.weight = weight;
            gw.SetupConnections();
        }

        public void SetupConnections()
        {
            foreach (var subGateway in m_subGateways)
            {
                subGateway.SetupConnections();
            }
        }

        /// <summary>
        /// A sub-gateway counts only if both ends fall inside zones and those zones differ. For
        /// example, with the entry in zone A and the exit in zone B, the calls are zoneAdder(A,
        /// entry node) and zoneAdder(B, exit node). With both ends in A, nothing is added.
        /// </summary>
        public void AddToZones(Func<Vector3, Zone> zoneFinder, Action<Zone, PathNode> zoneAdder)
        {
            foreach (var subGateway in m_subGateways)
            {
                var entryZone = zoneFinder(subGateway.entry.position);
                var exitZone = zoneFinder(subGateway.exit.position);
                if (entryZone == null || exitZone == null || entryZone == exitZone)
                    continue;
                zoneAdder(entryZone, subGateway.entry.pathNode);
                zoneAdder(exitZone, subGateway.exit.pathNode);
            }
        }

        /// <summary>
        /// Returns two nodes per sub-gateway, entry first and then exit, in array order.
        /// </summary>
        public List<PathNode> GetAllPathNodes()
        {
            List<PathNode> pathNodes = new();
            foreach (var subGateway in m_subGateways)
            {
                pathNodes.Add(subGateway.entry.pathNode);
                pathNodes.Add(subGateway.exit.pathNode);
            }

            return pathNodes;
        }

        protected override void Init()
        {
            base.Init();
            (DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human)
                    as RouteHumans)!.AddGateway(this);

            foreach (var subGateway in m_subGateways)
            {
                // AttachPoint uses Dictionary.Add, so an entry or exit position equal to a point
                // already registered throws.
                IGateway iGwComponent = iGateway.GetComponent<IGateway>();
                GatewaysManager.AttachPoint(iGwComponent, subGateway.entry.position);
                GatewaysManager.AttachPoint(iGwComponent, subGateway.exit.position);
            }
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();

            (DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human)
                as RouteHumans)!.RemoveGateway(this);

            foreach (var subGateway in m_subGateways)
            {
                // Keys are removed by position, so the positions must still equal the values
                // registered in Init.
                GatewaysManager.UnattachPoint(subGateway.entry.position);
                GatewaysManager.UnattachPoint(subGateway.exit.position);
            }
        }

        private GateWayInstance GetGetwayForMask(PathNode.Mask mask)
        {
            GateWayInstance gw = null;
            foreach (var subGateway in m_subGateways)
            {
                // A sub-gateway matches only if it has every requested bit. A sub mask of 0b0110
                // matches a request of 0b0100 but not 0b0001. The first match wins.
                if ((subGateway.mask & mask) == mask)
                {
                    gw = subGateway;
                    break;
                }
            }

            return gw;
        }

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();
            foreach (var subGateway in m_subGateways)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawLine(subGateway.entry.position, subGateway.exit.position);
            }
        }

        [Serializable]
        public class GateWayInstance
        {
            public PathNodeActor entry;
            public PathNodeActor exit;
            public bool bothWays;
            public PathNode.Mask mask;
            public float weight;


            /// <summary>
            /// bothWays picks AddConnections over the single AddConnection. Note that their weight
            /// and mask arguments come in opposite orders.
            /// </summary>
            public void SetupConnections()
            {
                if (bothWays)
                {
                    entry.pathNode.AddConnections(exit.pathNode, weight, mask);
                }
                else
                {
                    entry.pathNode.AddConnection(exit.pathNode, mask, weight);
                }
            }
        }
    }
}
