/*
 * Serializable path request with start and end positions, a mask that every link on the path must
 * fully contain, and a flag for whether the result must end exactly at the target position rather
 * than at its nearest node.
 */
using DrateLix.Structures;

namespace Pathfinding
{
    [System.Serializable]
    public class PathInfo
    {
        public SerializableVector3 fromPosition;
        public SerializableVector3 toPosition;
        public bool needFullPathToPoint;

        public PathNode.Mask mask;

        protected PathInfo(SerializableVector3 fromPosition, SerializableVector3 toPosition, bool needFullPathToPoint, PathNode.Mask mask)
        {
            this.fromPosition = fromPosition;
            this.toPosition = toPosition;
            this.mask = mask;
            this.needFullPathToPoint = needFullPathToPoint;
        }

        public static PathInfo Create(SerializableVector3 fromPosition, SerializableVector3 toPosition, bool needFullPathToPoint, PathNode.Mask mask)
        {
            return new PathInfo(fromPosition, toPosition, needFullPathToPoint, mask);
        }

        /// <summary>
        /// Makes an independent copy, so routes that rewrite a request's positions leave the
        /// original untouched.
        /// </summary>
        public static PathInfo Create(PathInfo other)
        {
            return Create(other.fromPosition, other.toPosition, other.needFullPathToPoint, other.mask);
        }
    }
}
