/*
 * Wires three node actors into a one-way road-staff chain from entry through refill to exit, and a
 * companion component holds a list of such lines together with its own entry and exit actors.
 */
using System.Collections.Generic;
using DrateLix.Structures;
using UnityEngine;

namespace Pathfinding
{
    public class FuelStorageLine : GameComponent
    {
        public PathNodeActor entry;
        public PathNodeActor refill;
        public PathNodeActor exit;

        public void Scan()
        {
            entry.pathNode.AddConnection(refill.pathNode, PathNode.Mask.RoadStaff);
            refill.pathNode.AddConnection(exit.pathNode, PathNode.Mask.RoadStaff);
        }

        public void Clear()
        {
            // Resetting leaves any actor whose node was never created untouched.
            entry.Reset();
            refill.Reset();
            exit.Reset();
        }
    }

    public class FuelStorageRoute : GameComponent
    {
        public PathNodeActor entry;
        public PathNodeActor exit;

        public List<FuelStorageLine> lines;
    }
}
