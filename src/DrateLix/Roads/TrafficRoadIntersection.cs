/*
 * After the base update, rebuilds the path-node mask from zero by merging in each connected road's
 * allowed-movers mask; with no roads the mask stays empty.
 */
using DrateLix.Builders;
using DrateLix.Utilities;
using UnityEngine;
using Pathfinding;

namespace DrateLix.Roads
{
    public class TrafficRoadIntersection : LineIntersection
    {
 
        public TrafficRoadIntersection(LineIntersectionContent content, TransformObject parent, Vector3 position) : base(content, parent, position)
        {
        }
        
        public override void UpdateData()
        {
            base.UpdateData();
            var mask = (PathNode.Mask)0;

            // Each line object is cast to TrafficRoadObject, so any other kind of line object
            // throws here.
            foreach (TrafficRoadObject lineObject in lineObjects)
            {
                EnumUtils.SetStat(ref mask, lineObject.content.allowedObjectsToMoveHere);
            }
            pathNode.mask = mask;
        }
    }

}
