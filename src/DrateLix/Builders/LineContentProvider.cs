/*
 * Holds line content definitions by type id and answers compatibility questions between types,
 * along with geometry helpers used by the builder. The abstract base carries the angle-snapping
 * settings and SnapToAngle. The generic class keeps the content list, builds lookup tables in
 * Refresh, and answers combining and crossing questions from them. Refresh must run before any
 * lookup, since the dictionaries start empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace DrateLix.Builders
{
    public abstract class LineContentProvider : MonoBehaviour
    {
        /// <summary>
        /// Angles snap to multiples of SnappingInterval when they lie within SnapAngleTo45 degrees
        /// of one.
        /// </summary>
        public float SnappingInterval = 45f;
        public float SnapAngleTo45 = 5f;

        public float AllowedAngleBetweenLines = 44.99f;
        public float RoundAngleMinValue = 0.01f;

        public LineIntersectionContent lineIntersection;

        public abstract bool CanBeCombined(TypeId first, TypeId second);
        public abstract bool CanBeCrossed(TypeId first, TypeId second);
        public abstract bool CanBeCombinedOrCrossing(TypeId first, TypeId second);
        
        public bool SnapToAngle(float objectAngle, Vector3 startPosition, Vector3 endPosition, out Vector3 newPosition, float maxDistance)
        {
            float distance = Vector3.Distance(startPosition, endPosition);
            float angle = MathHelper.GetAngle(startPosition, endPosition);
            // Finds the signed offset from the nearest multiple of the interval, relative to
            // objectAngle. With the defaults 45 and 5, an angle of 47 gives 447 % 45 = 42, then 42
            // - 40 = 2, so the line snaps back to 45. An angle of 43 gives -2 and also snaps to
            // 45, while 50 gives -40 and is rejected.
            float delta = ((angle - objectAngle + 360f + SnappingInterval - SnapAngleTo45) % SnappingInterval) - (SnappingInterval - SnapAngleTo45);
            if (Math.Abs(delta) < SnapAngleTo45)
            {
                newPosition = MathHelper.PointOnCircle(distance, angle - delta, startPosition);
                // The snap is only accepted if it moves the end by less than maxDistance, so long
                // lines can fail even at small angle offsets.
                if (Vector3.Distance(endPosition, newPosition) < maxDistance)
                {
                    return true;
                }
            }

            // On failure the out value is zero and must not be used.
            newPosition = Vector3.zero;
            return false;
        }

        public abstract T GetContent<T>(TypeId typeId) where T : Content;
    }

    public class LineContentProvider<TLineObjectContent> : LineContentProvider where TLineObjectContent: LineObjectContent
    {
        [SerializeField]
        protected List<TLineObjectContent> m_lineObjectContents;

        /// <summary>
        /// Symmetric lookup tables built by Refresh, mapping each type id to the ids it may be
        /// joined with or crossed by.
        /// </summary>
        private Dictionary<TypeId, List<TypeId>> m_combinedWithRoads = new Dictionary<TypeId, List<TypeId>>();
        private Dictionary<TypeId, List<TypeId>> m_crossingWithRoads = new Dictionary<TypeId, List<TypeId>>();
        
        private Dictionary<TypeId, TLineObjectContent> m_contentById = new Dictionary<TypeId, TLineObjectContent>();

        public override bool CanBeCombined(TypeId first, TypeId second)
        {
            // An id that is not in the table gives false rather than throwing.
            return m_combinedWithRoads.TryGetValue(first, out var values) && values.Contains(second);
        }

        public override bool CanBeCrossed(TypeId first, TypeId second)
        {
            return m_crossingWithRoads.TryGetValue(first, out var values) && values.Contains(second);
        }

        public override bool CanBeCombinedOrCrossing(TypeId first, TypeId second)
        {
            return CanBeCombined(first, second) || CanBeCrossed(first, second);
        }
        
        public override T GetContent<T>(TypeId typeId) => GetContentByTypeId(typeId) as T;

        /// <summary>
        /// Throws for unknown ids or before Refresh has filled the map.
        /// </summary>
        public TLineObjectContent GetContentByTypeId(TypeId typeId) => m_contentById[typeId];

        public float GetLineSize(TypeId typeId, int layerIndex)
        {
            return GetContentByTypeId(typeId).layers[layerIndex].size;
        }

        public IList<float> GetLineSizes(TypeId typeId)
        {
            return GetContentByTypeId(typeId).sizes;
        }

        public void Refresh()
        {
            m_contentById.Clear();
            foreach (TLineObjectContent road in m_lineObjectContents)
            {
                // Duplicate type ids in the list make Dictionary.Add throw, which leaves the
                // refresh half done.
                m_contentById.Add(road.typeId, road);
                road.Refresh();
            }

            m_combinedWithRoads.Clear();
            m_crossingWithRoads.Clear();
            foreach (KeyValuePair<TypeId, TLineObjectContent> pair in m_contentById)
            {
                m_combinedWithRoads.Add(pair.Key, new List<TypeId>());
                m_crossingWithRoads.Add(pair.Key, new List<TypeId>());
            }

            foreach (KeyValuePair<TypeId, TLineObjectContent> first in m_contentById)
            {
                foreach (KeyValuePair<TypeId, TLineObjectContent> second in m_contentById)
                {
                    // Either side listing the other is enough, and both directions are recorded.
                    // Each pair is visited in both orders, so an id can appear more than once in a
                    // list; the Contains lookups are unaffected.
                    if (first.Value.combiningWith.Contains(second.Key) || second.Value.combiningWith.Contains(first.Key))
                    {
                        m_combinedWithRoads[first.Key].Add(second.Key);
                        m_combinedWithRoads[second.Key].Add(first.Key);
                    }
                    if (first.Value.crossinggWith.Contains(second.Key) || second.Value.crossinggWith.Contains(first.Key))
                    {
                        m_crossingWithRoads[first.Key].Add(second.Key);
                        m_crossingWithRoads[second.Key].Add(first.Key);
                    }
                }
            }
        }

        public Line GetLineToRemove(LineData data, Vector3 point)
        {
            float maxDistance = data.maxSize * 2.0f;
            float t = data.targetLine.GetT(point);
            // Converts twice the line's maxSize into a fraction of the line's length. For example,
            // length 100 and maxSize 5 give a window of 0.1. A point at t 0.5 yields 0.45 to 0.55,
            // while a point at t 0.02 yields 0 to 0.07, because a window that would start before
            // the line start is cut at that end rather than shifted.
            float partT = 1.0f / data.targetLine.length * maxDistance;
            float centralT = partT / 2.0f;
            float startT = t - centralT;
            float startOverflow = Math.Max(0, startT);
            if (startT > 0)
            {
                startT = 0;
            }
            float finishT = Math.Min(1, startOverflow + partT + startT);
            
            Vector3 p0 = data.targetLine.GetPoint(startOverflow);
            Vector3 p1 = data.targetLine.GetPoint(finishT);
            // Window ends that fall within maxDistance of the line's own ends are pushed out to
            // those ends, so no short leftover piece remains.
            if (Vector3.Distance(data.targetLine.p0, p0) < maxDistance)
            {
                p0 = data.targetLine.p0;
            }
            if (Vector3.Distance(data.targetLine.p1, p1) < maxDistance)
            {
                p1 = data.targetLine.p1;
            }

            return new Line(p0, p1);
        }

        /// <summary>
        /// Picks the two endpoints, one from each line, that lie farthest apart. On ties the
        /// earlier pair in the order p0-p0, p0-p1, p1-p0, p1-p1 wins, and if every distance is zero
        /// both outputs stay zero.
        /// </summary>
        public void GetBorderPoints(Line line1, Line line2, out Vector3 p0, out Vector3 p1)
        {
            p0 = Vector3.zero;
            p1 = Vector3.zero;
            float maxDistance = 0;
            float distance = Vector3.Distance(line1.p0, line2.p0);
            if (maxDistance < distance)
            {
                maxDistance = distance;
                p0 = line1.p0;
                p1 = line2.p0;
            }
            distance = Vector3.Distance(line1.p0, line2.p1);
            if (maxDistance < distance)
            {
                maxDistance = distance;
                p0 = line1.p0;
                p1 = line2.p1;
            }
            distance = Vector3.Distance(line1.p1, line2.p0);
            if (maxDistance < distance)
            {
                maxDistance = distance;
                p0 = line1.p1;
                p1 = line2.p0;
            }
            distance = Vector3.Distance(line1.p1, line2.p1);
            if (maxDistance < distance)
            {
                maxDistance = distance;
                p0 = line1.p1;
                p1 = line2.p1;
            }
        }

        public bool NeedUnionObject(LineObject lineObject1, LineObject lineObject2)
        {
            if (Global.isLoading || Global.isClearing)
            {
                return false;
            }
            // Embedded lines and lines of different types are never merged.
            if (lineObject1.entity.embedded || lineObject2.entity.embedded || lineObject1.typeId != lineObject2.typeId)
            {
                return false;
            }
            LineIntersection intersection = null;
            if (lineObject1.intersections[0] == lineObject2.intersections[0] || lineObject1.intersections[0] == lineObject2.intersections[1])
            {
                intersection = lineObject1.intersections[0];
            }
            else
            {
                intersection = lineObject1.intersections[1];
            }
            if (!intersection.canBeUnion)
            {
                return false;
            }
            // Directions are compared modulo 180, so opposite directions such as 10 and 190 count
            // as parallel when within RoundAngleMinValue.
            return Math.Abs(lineObject1.data.angle % 180 - lineObject2.data.angle % 180) <= RoundAngleMinValue;
        }

        public void AddPathNodeConnections(LineIntersection from, LineIntersection to, Pathfinding.PathNode.Mask mask)
        {
            // Adds connections only from the first node to the second; a two-way link needs a
            // second call with the arguments swapped.
            from.pathNode.AddConnections(to.pathNode, mask);
        }
        
        public void RemovePathNodeConnections(LineIntersection from, LineIntersection to)
        {
            from.pathNode.RemoveConnections(to.pathNode);
        }
    }
}
