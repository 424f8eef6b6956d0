/*
 * Pairs a path node with its mask and a weight that is fixed at construction and exposed through a
 * virtual read-only property.
 */
using Geometry;

namespace Pathfinding
{
    public class RelativeNodeInfo {
	
		public PathNode pathNode;
		public PathNode.Mask mask;

		public virtual float weight { get; }

		public RelativeNodeInfo(PathNode pathNode, float weight, PathNode.Mask mask) {
			this.pathNode = pathNode;
			this.weight = weight;
			this.mask = mask;
		}
	}
}
