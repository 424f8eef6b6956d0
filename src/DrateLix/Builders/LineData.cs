/*
 * Describes one road line for intersection building: a centre line flattened to y = 0, plus a left
 * and a right offset line for each width layer, cached in m_linesBySide. The constructor and
 * OnAfterDeserialize both call Initialize to create the unserialized state, and UpdatePoints
 * flattens the endpoints, stores the angle and refills the side-line cache through UpdateData.
 * Query methods read that cache and reorient results so they start at the end nearest a given
 * intersection position. GetShape turns one layer into a 2D outline trimmed by t0 and t1.
 */
using Geometry;
using ExtensionMethods;
using DrateLix.Roads;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
    [Serializable]
    public class LineData : Data, ISerializationCallbackReceiver
    {
        public TypeId typeId;
        public List<float> sizes;
        [NonSerialized] public Line targetLine;
        /// <summary>
        /// Per side, one offset line for each entry in sizes, at the same index as the layer; only
        /// UpdateData fills it.
        /// </summary>
        [NonSerialized] private Dictionary<Side, List<Line>> m_linesBySide;
        [NonSerialized] public float angle;
        /// <summary>
        /// t0 and t1 trim the line as parameters along it, set to 0 and 1 by Initialize; GetShape
        /// samples the outline between them.
        /// </summary>
        [NonSerialized] public float t0;
        [NonSerialized] public float t1;
        public bool canBeSplit = false;
        public bool ignoreSnapping;
        /// <summary>
        /// Embedded indicates if this line is not visible in road drawer.
        /// Embedded because it is embedded in intersection geometry.
        /// </summary>
        public bool embedded { get; private set; }

        /// <summary>
        /// minSize and maxSize read the first and last entries, so they are the extremes only while
        /// sizes is kept ascending; an empty list throws.
        /// </summary>
        public float minSize => sizes[0];
        public float maxSize => sizes[indexOfBiggestLayer];
        public int indexOfBiggestLayer => sizes.Count - 1;

        /// <summary>
        /// Resets only the trim at the end nearest the intersection: t0 when p0 is closer,
        /// otherwise t1.
        /// </summary>
        public void Reset(Vector3 intersectionPosition)
        {
            if (IsNormalDirectionToIntersection(intersectionPosition))
                t0 = 0;
            else
                t1 = 1f;
            ResetCache();
        }

        public void SetEmbedded(bool embedded)
        {
            this.embedded = embedded;
            // Turning embedding off also allows splitting; turning it on leaves canBeSplit
            // unchanged.
            if (!embedded)
            {
                canBeSplit = true;
            }
        }

        public LineData(Vector3 p0, Vector3 p1, TypeId typeId, IList<float> sizes)
        {
            this.typeId = typeId;
            this.sizes = new List<float>(sizes);
            ResetCache();
            // Initialize must run before UpdatePoints, because UpdateData writes into the
            // dictionary it creates.
            Initialize();

            UpdatePoints(p0, p1);
        }


        private void ResetCache()
        {
            /*===============================t0 for line============================ 

              p0 -----0.................t0.......1...... p1
            
            ===============================t1 for line============================= 

               p0 -----0.................t1.......1...... p1 */
        }

        public void UpdatePoints()
        {
            UpdatePoints(targetLine.p0, targetLine.p1);
        }

        public void UpdatePoints(Vector3 p0, Vector3 p1)
        {
            ResetCache();
            targetLine = new Line(p0, p1);
            // Heights are dropped, so every distance and angle below is measured in the horizontal
            // plane.
            targetLine.p0.y = 0f;
            targetLine.p1.y = 0f;

            var targetLineAngle = MathHelper.GetAngle(targetLine.p0, targetLine.p1);
            // Any angle below 0.01, negative values included, is stored as 0.
            angle = targetLineAngle < 0.01f ? 0 : targetLineAngle;

            UpdateData();
        }

        /// <summary>
        /// Rebuilds both side lists from scratch, so it must run again whenever sizes or the centre
        /// line change.
        /// </summary>
        public void UpdateData()
        {
            m_linesBySide[Side.Left].Clear();
            m_linesBySide[Side.Right].Clear();
            for (int i = 0; i < sizes.Count; i++)
            {
                m_linesBySide[Side.Left].Add(GetLinePrivate(i, Side.Left));
                m_linesBySide[Side.Right].Add(GetLinePrivate(i, Side.Right));
            }
        }

        public Line GetLine(float radius, float angle, Vector3 offset)
        {
            // Moves both endpoints by radius in the direction of the stored angle plus the given
            // angle, which gives a parallel line; offset shifts the endpoints before the move.
            return new Line(
                MathHelper.PointOnCircle(radius, this.angle + angle, targetLine.p0 + offset),
                MathHelper.PointOnCircle(radius, this.angle + angle, targetLine.p1 + offset));
        }

        public Line GetLine(float radius, float angle)
        {
            return GetLine(radius, angle, Vector3.zero);
        }

        public Line GetLine(int layerIndex, Side side)
        {
            return m_linesBySide[side][layerIndex];
        }

        private Line GetLinePrivate(int layerIndex, Side side)
        {
            // Uses half the layer width, rotated +90 for Left and -90 for Right; for example,
            // sizes [4, 8] give offsets of 2 and 4 on each side.
            return GetLine(sizes[layerIndex] / 2f, (int)side == 0 ? 90 : -90);
        }

        public bool IsNormalDirectionToIntersection(Vector3 roadIntersectionPosition)
        {
            var d1 = Vector3.Distance(targetLine.p0, roadIntersectionPosition);
            var d2 = Vector3.Distance(targetLine.p1, roadIntersectionPosition);
            // On a tie this returns false, so p1 counts as the nearer end.
            return d1 < d2;
        }

        /// <summary>
        /// Этот метод нужен для того, чтобы где бы линия не была расположена, 
        /// ориентирована она должна была всегда ориентирована на перекрёсток.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public Line GetTargetLineRelatedToIntersection(Vector3 position)
        {
            // Returns the line with its start at the end nearest position, reversing a copy when
            // p1 is nearer.
            if (!IsNormalDirectionToIntersection(position))
                return new Line(targetLine.p0, targetLine.p1).Inverse();
            return targetLine;
        }

        public Line GetCompareLineRelatedToIntersection(int layerIndex, Vector3 position, bool inverse = false)
        {
            var isNormalDirectionToIntersection = IsNormalDirectionToIntersection(position);

            // Reversing a line swaps its left and right, so taking Right when p1 is nearer keeps
            // the same hand relative to the direction pointing away from the intersection; inverse
            // picks the other hand.
            var compareLine = (inverse ? !isNormalDirectionToIntersection : isNormalDirectionToIntersection) ?
                m_linesBySide[Side.Left][layerIndex] :
                m_linesBySide[Side.Right][layerIndex];

            if (isNormalDirectionToIntersection)
                return compareLine;
            else
                return new Line(compareLine.p1, compareLine.p0);
        }

        public Shape GetShape(int layerIndex = 0, bool extendP0 = true, bool extendP1 = true, Matrix4x4? mtx = null)
        {
            Line GetCorrectLine(Line line)
            {
                // A zero-length side line is given unit length along x, so parameters outside 0
                // and 1 still move the point.
                if (line.length == 0)
                    return new Line(line.p0 - Vector3.left * 0.5f, line.p1 + Vector3.left * 0.5f);
                else
                    return line;
            }

            var line1 = GetCorrectLine(m_linesBySide[Side.Left][layerIndex]);
            var line2 = GetCorrectLine(m_linesBySide[Side.Right][layerIndex]);

            // offset outside
            var normalOffset = 1f / (targetLine.length == 0 ? 1f : targetLine.length) * (sizes[layerIndex] / 2f);
            var mainOffset = normalOffset * 0.4f;
            var p0Offset = extendP0 ? mainOffset : 0f;
            var p1Offset = extendP1 ? mainOffset : 0f;

            var track1 = new Line(Utils.v2Fromv3(line1.GetPoint(0f - p0Offset)), Utils.v2Fromv3(line1.GetPoint(1f + p1Offset)));
            var track2 = new Line(Utils.v2Fromv3(line2.GetPoint(0f - p0Offset)), Utils.v2Fromv3(line2.GetPoint(1f + p1Offset)));
            var verticalTrack1 = new Line(Utils.v2Fromv3(line1.GetPoint(0f - normalOffset)), Utils.v2Fromv3(line1.GetPoint(1f + normalOffset)));
            var verticalTrack2 = new Line(Utils.v2Fromv3(line2.GetPoint(0f - normalOffset)), Utils.v2Fromv3(line2.GetPoint(1f + normalOffset)));

            var count = 0;
            var extendedP0 = extendP0 ? 2 : 0;
            var extendedP1 = extendP1 ? 2 : 0;

            // Points run along the first side, across the p1 cap, back along the second side, then
            // across the p0 cap, so the outline keeps one winding order; each extended end adds
            // two cap points at 30% and 70% of the way between the sides.
            var points = new Vector2[4 + extendedP0 + extendedP1];
            points[count++] = (Vector2)track1.GetPoint(t0);
            points[count++] = (Vector2)track1.GetPoint(t1);
            if (extendP1)
            {
                var verticalTrack1End = new Line(verticalTrack1.p1, verticalTrack2.p1);
                points[count++] = (Vector2)verticalTrack1End.GetPoint(0.3f);
                points[count++] = (Vector2)verticalTrack1End.GetPoint(0.7f);
            }
            points[count++] = (Vector2)track2.GetPoint(t1);
            points[count++] = (Vector2)track2.GetPoint(t0);
            if (extendP0)
            {
                var verticalTrack1End = new Line(verticalTrack1.p0, verticalTrack2.p0);
                points[count++] = (Vector2)verticalTrack1End.GetPoint(0.7f);
                points[count++] = (Vector2)verticalTrack1End.GetPoint(0.3f);
            }

            if (mtx.HasValue)
            {
                var _mtx = mtx.Value;
                for (int i = 0; i < points.Length; i++)
                {
                    // Each point is lifted to 3D with 0 as its third component, transformed, and
                    // dropped back to 2D.
                    points[i] = _mtx.MultiplyPoint(points[i].ToV3(0f)).ToV2();
                }
            }

            return new Shape(points);
        }

        public void OnBeforeSerialize()
        {

        }

        public void OnAfterDeserialize()
        {
            // Only the empty side lists and the default trims are restored here; the cache stays
            // empty until UpdatePoints runs, because targetLine is not serialized.
            Initialize();
        }

        private void Initialize()
        {
            m_linesBySide = new Dictionary<Side, List<Line>>();
            m_linesBySide[Side.Left] = new List<Line>();
            m_linesBySide[Side.Right] = new List<Line>();
            t0 = 0f;
            t1 = 1f;
        }

        public enum Side
        {
            /// <summary>
            /// Left maps to the +90 rotation in GetLinePrivate, which tests the numeric value.
            /// </summary>
            Left 	= 0,
            Right 	= 1,
        }
    }
}
