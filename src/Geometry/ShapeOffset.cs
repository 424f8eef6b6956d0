/*
 * Offsets integer paths by a distance. Execute grows or shrinks a closed polygon, and
 * ExecuteLineOffset turns an open polyline into one closed outline around it. Both store the input
 * and output lists in fields, set m_delta and the miter threshold, and put one normal per edge
 * into m_normals. They then walk the vertices with OffsetPoint or OffsetPointOriginal, which pass
 * the previous vertex index k by reference and append join points through DoMiter or a square-join
 * method. Normals with two non-zero components are scaled by about 1.414, so a 45° edge moves
 * delta along each axis. Because all working state sits in fields, calls on one instance must not
 * overlap.
 */
using ClipperLib;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Geometry
{
    public class ShapeOffset
    {
        /// <summary>
        /// One normal per source vertex; entry j belongs to the edge from vertex j to vertex j+1.
        /// In DoOffset the last entry is the closing edge back to vertex 0, while in DoLineOffset
        /// it repeats the final edge's normal.
        /// </summary>
        List<DoublePoint> m_normals = new List<DoublePoint>();
        List<IntPoint> m_sourcePath;
        List<IntPoint> m_resultPath;
        /// <summary>
        /// Offset distance for the current run; its sign picks the side, and the join methods read
        /// it from here rather than taking it as a parameter.
        /// </summary>
        double m_delta;
        /// <summary>
        /// Threshold compared with r = 1 + dot(normal j, normal k): a convex corner gets a miter
        /// when r is at least this value, otherwise a square join.
        /// </summary>
        double m_miterLim;
        double m_StepsPerRad;
        /// <summary>
        /// Cross product of the two normals at the current vertex, written by the OffsetPoint
        /// methods; DoSquareOriginal reads it, so it must run straight after the OffsetPoint call
        /// that set it.
        /// </summary>
        double m_sinA;
        bool m_drawDebugInfos = false;

        /// <summary>
        /// Values at or below 2, including the default 0, give a threshold of 0.5; above 2 the
        /// threshold is 2 / MiterLimit², e.g. 4 gives 0.125, so sharper corners still get miters.
        /// </summary>
        public double MiterLimit { get; set; }

        /// <summary>
        /// Offsets the closed polygon by delta and assigns a new list to resultPath; the list
        /// passed in is not filled.
        /// </summary>
        public void Execute(List<IntPoint> sourcePath, ref List<IntPoint> resultPath, double delta)
        {
            m_sourcePath = sourcePath;
            // After ExecuteLineOffset m_resultPath refers to the caller's list, so a new list is
            // taken here instead of clearing that one.
            m_resultPath = new List<IntPoint>();

            DoOffset(delta);

            if (m_drawDebugInfos)
            {
                Utils.DrawPoly(m_resultPath, 5, UnityEngine.Color.magenta, 0f, true);
            }

            // The outline and a rectangle lying 10 units beyond its bounds on every side are
            // unioned under the negative fill rule, with output orientation reversed.
            var clipSolutions = new List<List<IntPoint>>();
            var clipper = new Clipper(0);
            clipper.AddPath(m_resultPath, PolyType.ptSubject, true);
            // add bounding rect
            var bounds = ClipperBase.GetBounds(new List<List<IntPoint>>() { m_resultPath });
            List<IntPoint> boundingRect = new List<IntPoint>(4);
            boundingRect.Add(new IntPoint(bounds.left - 10, bounds.bottom + 10));
            boundingRect.Add(new IntPoint(bounds.right + 10, bounds.bottom + 10));
            boundingRect.Add(new IntPoint(bounds.right + 10, bounds.top - 10));
            boundingRect.Add(new IntPoint(bounds.left - 10, bounds.top - 10));
            clipper.AddPath(boundingRect, PolyType.ptSubject, true);
            clipper.ReverseSolution = true;
            clipper.Execute(ClipType.ctUnion, clipSolutions, PolyFillType.pftNegative, PolyFillType.pftNegative);

            // Solution polygon 0 is dropped and polygon 1 becomes the result; with one solution or
            // none the result is an empty list.
            if (clipSolutions.Count > 0)
            {
                clipSolutions.RemoveAt(0);
            }
            resultPath = clipSolutions.Count > 0 ? clipSolutions[0] : new List<IntPoint>();
        }

        /// <summary>
        /// Builds a closed outline delta to each side of the open polyline. Unlike Execute it fills
        /// the caller's list in place, creating it when null, and applies no Clipper pass.
        /// </summary>
        public void ExecuteLineOffset(List<IntPoint> sourcePath, ref List<IntPoint> resultPath, double delta)
        {
            m_sourcePath = sourcePath;
            if (resultPath == null)
            {
                resultPath = new List<IntPoint>();
            }
            else
            {
                resultPath.Clear();
            }
            m_resultPath = resultPath;

            DoLineOffset(delta);
        }

        /// <summary>
        /// Walks the positive-normal side from the second to the second-to-last vertex and adds two
        /// end points at the last vertex. It then negates and shifts the normals and walks back
        /// along the other side, finishing with two points at the first vertex, so the output is
        /// one ring. The path needs at least two points, since m_normals[sourceCount - 2] is read.
        /// </summary>
        private void DoLineOffset(double delta)
        {
            var sourceCount = m_sourcePath.Count;
            m_delta = delta;

            if (MiterLimit > 2)
            {
                m_miterLim = 2 / (MiterLimit * MiterLimit);
            }
            else
            {
                m_miterLim = 0.5;
            }

            m_normals.Clear();
            m_normals.Capacity = sourceCount;
            for (int j = 0; j < sourceCount - 1; ++j)
            {
                var normal = GetUnitNormal(m_sourcePath[j], m_sourcePath[j + 1]);
                // A normal with both components non-zero is scaled by about 1.414, and a component
                // within 1e-5 of ±1 is snapped to exactly ±1; e.g. edge (0,0)→(10,10) gives
                // (0.7071, -0.7071), then (1, -1).
                if (normal.X != 0 && normal.Y != 0)
                {
                    normal.X *= 1.414213f;
                    normal.Y *= 1.414213f;
                    if (Math.Abs(Math.Abs(normal.X) - 1) < 0.00001f)
                    {
                        normal.X = Math.Sign(normal.X) * 1;
                    }
                    if (Math.Abs(Math.Abs(normal.Y) - 1) < 0.00001f)
                    {
                        normal.Y = Math.Sign(normal.Y) * 1;
                    }
                }

                m_normals.Add(normal);
                DrawNormalForEdge(m_sourcePath[j], m_sourcePath[j + 1], normal);
            }
            // The last vertex has no outgoing edge, so it reuses the final edge's normal for the
            // end points.
            m_normals.Add(new DoublePoint(m_normals[sourceCount - 2]));

            // k is the previous vertex index; starting at 0 makes vertex 1 compare its outgoing
            // normal with the normal of edge 0→1.
            var k = 0;
            for (int j = 1; j < sourceCount - 1; ++j)
            {
                OffsetPointOriginal(j, ref k);
            }

            // End cap: the last vertex pushed delta along its normal and then against it joins the
            // two sides with a straight cut. These points use Math.Round, which rounds halves to
            // even, while Round rounds halves away from zero.
            var sourceIndex = sourceCount - 1;
            IntPoint currentPoint = new IntPoint(
                (Int64)Math.Round((m_sourcePath[sourceIndex].X + m_normals[sourceIndex].X * delta)),
                (Int64)Math.Round(m_sourcePath[sourceIndex].Y + m_normals[sourceIndex].Y * delta));
            m_resultPath.Add(currentPoint);
            currentPoint = new IntPoint(
                (Int64)Math.Round((m_sourcePath[sourceIndex].X - m_normals[sourceIndex].X * delta)),
                (Int64)Math.Round(m_sourcePath[sourceIndex].Y - m_normals[sourceIndex].Y * delta));
            m_resultPath.Add(currentPoint);

            {
                // Descending order reads m_normals[j - 1] before it is overwritten. Afterwards
                // entry j is the negated normal of edge j-1→j, the normal of that edge walked
                // backwards, so OffsetPointOriginal offsets toward the other side. Entry 0 ends up
                // equal to the original normal of edge 0→1.
                for (int j = sourceCount - 1; j > 0; --j)
                {
                    m_normals[j] = new DoublePoint(-m_normals[j - 1].X, -m_normals[j - 1].Y);
                }
                m_normals[0] = new DoublePoint(-m_normals[1].X, -m_normals[1].Y);

                // k starts at the last vertex, so the walk runs from sourceCount-2 down to 1 with
                // k as the vertex just visited.
                k = sourceCount - 1;
                for (int j = k - 1; j > 0; --j)
                {
                    OffsetPointOriginal(j, ref k);
                }

                // Start cap, which closes the ring; e.g. (0,0)→(10,0) with delta 2 has normal
                // (0,-1) and yields (10,-2), (10,2), (0,2), (0,-2).
                currentPoint = new IntPoint(
                (Int64)Math.Round((m_sourcePath[0].X - m_normals[0].X * delta)),
                (Int64)Math.Round(m_sourcePath[0].Y - m_normals[0].Y * delta));
                m_resultPath.Add(currentPoint);
                currentPoint = new IntPoint(
                (Int64)Math.Round((m_sourcePath[0].X + m_normals[0].X * delta)),
                (Int64)Math.Round(m_sourcePath[0].Y + m_normals[0].Y * delta));
                m_resultPath.Add(currentPoint);
            }
        }

        /// <summary>
        /// Scales the direction pt1→pt2 to length 1 and returns it rotated as (dy, -dx); e.g.
        /// (0,0)→(10,0) gives (0,-1). Coincident points give (0,0).
        /// </summary>
        internal static DoublePoint GetUnitNormal(IntPoint pt1, IntPoint pt2)
        {
            double dx = (pt2.X - pt1.X);
            double dy = (pt2.Y - pt1.Y);
            if (dx == 0 && dy == 0)
                return new DoublePoint();

            double f = 1 * 1.0 / Math.Sqrt(dx * dx + dy * dy);
            dx *= f;
            dy *= f;

            return new DoublePoint(dy, -dx);
        }

        /// <summary>
        /// Rounds halves away from zero: 2.5 gives 3, -2.5 gives -3, 2.4 gives 2.
        /// </summary>
        internal static Int64 Round(double value)
        {
            return value < 0 ? (Int64)(value - 0.5) : (Int64)(value + 0.5);
        }

        /// <summary>
        /// Fills m_resultPath with the offset of the closed source polygon. A near-zero delta
        /// copies the source unchanged, and an empty path, or fewer than three points with delta at
        /// or below zero, leaves it empty.
        /// </summary>
        private void DoOffset(double delta)
        {
            m_delta = delta;

            //if the Delta's too small ...
            if (ClipperBase.near_zero(delta))
            {
                m_resultPath.Capacity = m_sourcePath.Capacity;
                m_resultPath.AddRange(m_sourcePath);
                return;
            }

            if (MiterLimit > 2)
            {
                m_miterLim = 2 / (MiterLimit * MiterLimit);
            }
            else
            {
                m_miterLim = 0.5;
            }

            double arcTolerance = 0.25f;
            double stepsPer360 = Math.PI / Math.Acos(1 - arcTolerance / Math.Abs(delta));
            double sinA = Math.Sin((2 * Math.PI) / stepsPer360);
            if (delta < 0.0) sinA = -sinA;

            int sourceCount = m_sourcePath.Count;

            if (sourceCount == 0 || (delta <= 0 && (sourceCount < 3)))
            {
                return;
            }

            m_normals.Clear();
            m_normals.Capacity = sourceCount;
            // Normals for every edge, including the closing edge from the last vertex back to the
            // first; diagonal normals get the 1.414 scale but, unlike DoLineOffset, no snap to ±1.
            for (int j = 0; j < sourceCount - 1; ++j)
            {
                var normal = GetUnitNormal(m_sourcePath[j], m_sourcePath[j + 1]);
                if (normal.X != 0 && normal.Y != 0)
                {
                    normal.X *= 1.414213f;
                    normal.Y *= 1.414213f;
                }
                DrawNormalForEdge(m_sourcePath[j], m_sourcePath[j + 1], normal);
                m_normals.Add(normal);
            }
            var normal2 = GetUnitNormal(m_sourcePath[sourceCount - 1], m_sourcePath[0]);
            if (normal2.X != 0 && normal2.Y != 0)
            {
                normal2.X *= 1.414213f;
                normal2.Y *= 1.414213f;
            }
            DrawNormalForEdge(m_sourcePath[sourceCount - 1], m_sourcePath[0], normal2);
            m_normals.Add(normal2);

            // Starting k at the last vertex pairs vertex 0 with the closing edge's normal.
            var k = sourceCount - 1;
            for (int j = 0; j < sourceCount; ++j)
            {
                OffsetPoint(j, ref k);
            }
        }

        /// <summary>
        /// Debug drawing: when enabled, draws the normal scaled by 5 from the edge midpoint for 5
        /// seconds, mapping path Y onto Unity's Z axis.
        /// </summary>
        private void DrawNormalForEdge(IntPoint edgeStart, IntPoint edgeEnd, DoublePoint normal)
        {
            if (!m_drawDebugInfos)
                return;

            var start = new UnityEngine.Vector3(edgeStart.X + (edgeEnd.X - edgeStart.X) / 2, 0, edgeStart.Y + (edgeEnd.Y - edgeStart.Y) / 2);
            var end = v3(normal) * 5;
            Debug.DrawLine(start, start + end, UnityEngine.Color.red, 5f);
        }

        /// <summary>
        /// Adds one miter point at vertex j from incoming normal k and outgoing normal j, where r =
        /// 1 + their dot product. When both or neither are diagonal, the point is p + (nk +
        /// nj)·delta/r; e.g. nk = (1,0), nj = (0,1) gives r = 1 and p + (delta, delta). When only
        /// one is diagonal, the point is p plus that normal times delta.
        /// </summary>
        internal void DoMiter(int j, int k, double r)
        {
            double q = m_delta / r;

            bool normalIsDiagonal = m_normals[k].X != 0 && m_normals[k].Y != 0;
            bool normalIsDiagonalPrev = m_normals[j].X != 0 && m_normals[j].Y != 0;
            bool anyNormalIsDiagonal = normalIsDiagonal | normalIsDiagonalPrev;

            if ((normalIsDiagonal & normalIsDiagonalPrev) || !anyNormalIsDiagonal)
            {
                IntPoint currentPoint = new IntPoint(
                Round(m_sourcePath[j].X + (m_normals[k].X + m_normals[j].X) * q),
                Round(m_sourcePath[j].Y + (m_normals[k].Y + m_normals[j].Y) * q));

                m_resultPath.Add(currentPoint);
            }
            else
            {
                if (normalIsDiagonal)
                {
                    IntPoint currentPoint = new IntPoint(
                        Round(m_sourcePath[j].X + m_normals[k].X * m_delta),
                        Round(m_sourcePath[j].Y + m_normals[k].Y * m_delta));
                    m_resultPath.Add(currentPoint);
                }
                else if (normalIsDiagonalPrev)
                {
                    IntPoint currentPoint = new IntPoint(
                        Round(m_sourcePath[j].X + m_normals[j].X * m_delta),
                        Round(m_sourcePath[j].Y + m_normals[j].Y * m_delta));

                    m_resultPath.Add(currentPoint);
                }
            }
        }

        /// <summary>
        /// Square join by line intersection. One line passes through vertices k and j pushed along
        /// normal k, and the other through vertex j and the next vertex pushed along normal j; the
        /// next vertex wraps to 0 after the last. With tan zero, point2 and point3 are just vertex
        /// j pushed delta along each normal. If the lines meet, their crossing is the single join
        /// point; otherwise both pushed points are added.
        /// </summary>
        internal void DoSquare(int j, int k)
        {
            double tan = 0;

            var point1 = new Vector2(m_sourcePath[k].X + (float)(m_normals[k].X * m_delta), m_sourcePath[k].Y + (float)(m_normals[k].Y * m_delta));
            var point2 = new Vector2((float)Round(m_sourcePath[j].X + m_delta * (m_normals[k].X - m_normals[k].Y * tan)), (float)Round(m_sourcePath[j].Y + m_delta * (m_normals[k].Y + m_normals[k].X * tan)));

            var nextJ = j + 1 < m_sourcePath.Count ? j + 1 : 0;
            var point3 = new Vector2((float)Round(m_sourcePath[j].X + m_delta * (m_normals[j].X + m_normals[j].Y * tan)), (float)Round(m_sourcePath[j].Y + m_delta * (m_normals[j].Y - m_normals[j].X * tan)));
            var point4 = new Vector2(m_sourcePath[nextJ].X + (float)(m_normals[j].X * m_delta), m_sourcePath[nextJ].Y + (float)(m_normals[j].Y * m_delta));

            if (m_drawDebugInfos)
            {
                Debug.DrawLine(Utils.v3Fromv2(point1, 20), Utils.v3Fromv2(point2, 20), UnityEngine.Color.blue, 5f);
                Debug.DrawLine(Utils.v3Fromv2(point3, 20), Utils.v3Fromv2(point4, 20), UnityEngine.Color.blue, 5f);
            }

            Vector2 intersection;
            if (Utils.GetLineIntersection(point1, point2, point3, point4, out intersection, 0f).Item1 == LineRelation.Intersects)
            {
                m_resultPath.Add(new IntPoint(intersection.x, intersection.y));
            }
            else
            {
                m_resultPath.Add(new IntPoint(Round(m_sourcePath[j].X + m_delta * (m_normals[k].X - m_normals[k].Y * tan)), Round(m_sourcePath[j].Y + m_delta * (m_normals[k].Y + m_normals[k].X * tan))));
                m_resultPath.Add(new IntPoint(Round(m_sourcePath[j].X + m_delta * (m_normals[j].X + m_normals[j].Y * tan)), Round(m_sourcePath[j].Y + m_delta * (m_normals[j].Y - m_normals[j].X * tan))));
            }
        }

        internal void DoSquareOriginal(int j, int k)
        {
            // tan is tan(θ/4), where θ is the angle between the normals taken from atan2(m_sinA,
            // dot). Each added point is vertex j pushed delta along one normal and then sideways
            // by delta·tan, giving a flat cut across the corner.
            var tan = Math.Tan(Math.Atan2(m_sinA, (m_normals[k].X * m_normals[j].X + m_normals[k].Y * m_normals[j].Y)) / 4);

            var currentPoint = new IntPoint(
                Round(m_sourcePath[j].X + m_delta * (m_normals[k].X - m_normals[k].Y * tan)),
                Round(m_sourcePath[j].Y + m_delta * (m_normals[k].Y + m_normals[k].X * tan)));
            m_resultPath.Add(currentPoint);

            currentPoint = new IntPoint(
                Round(m_sourcePath[j].X + m_delta * (m_normals[j].X + m_normals[j].Y * tan)),
                Round(m_sourcePath[j].Y + m_delta * (m_normals[j].Y - m_normals[j].X * tan)));
            m_resultPath.Add(currentPoint);
        }

        /// <summary>
        /// Maps a 2D point onto Unity's XZ plane with Y = 0.
        /// </summary>
        internal UnityEngine.Vector3 v3(ClipperLib.DoublePoint dp)
        {
            return new UnityEngine.Vector3((float)dp.X, 0, (float)dp.Y);
        }

        private void OffsetPointN(int j, ref int k)
        {
            //cross product
            double delta = m_delta;
            m_sinA = (m_normals[k].X * m_normals[j].Y - m_normals[j].X * m_normals[k].Y);
            if (Math.Abs(m_sinA * delta) < 1.0)
            {
                //dot product
                if ((m_normals[k].X * m_normals[j].X + m_normals[j].Y * m_normals[k].Y) > 0)
                {
                    var currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[k].X * delta),
                    Round(m_sourcePath[j].Y + m_normals[k].Y * delta));
                    m_resultPath.Add(currentPoint);
                    return;
                }
            }
            else
            {
                if (m_sinA > 1.0)
                {
                    m_sinA = 1.0;
                }
                else if (m_sinA < -1.0)
                {
                    m_sinA = -1.0;
                }
            }
            if (m_sinA * delta < 0.0)
            {
                IntPoint currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[k].X * delta),
                    Round(m_sourcePath[j].Y + m_normals[k].Y * delta));
                m_resultPath.Add(currentPoint);
                m_resultPath.Add(m_sourcePath[j]);
                currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[j].X * delta),
                    Round(m_sourcePath[j].Y + m_normals[j].Y * delta));
                m_resultPath.Add(currentPoint);
            }
            k = j;
        }

        /// <summary>
        /// Emits the join at vertex j between incoming normal k and outgoing normal j, then
        /// advances k to j.
        /// </summary>
        void OffsetPoint(int j, ref int k)
        {
            double delta = m_delta;

            //cross product
            m_sinA = (m_normals[k].X * m_normals[j].Y - m_normals[j].X * m_normals[k].Y);
            // |sinA·delta| < 1 means the corner barely turns at this offset. If the normals also
            // point the same way, one point along normal k is enough and k is not advanced, so the
            // next vertex is measured against the same incoming normal.
            if (Math.Abs(m_sinA * delta) < 1.0)
            {
                //dot product
                if ((m_normals[k].X * m_normals[j].X + m_normals[j].Y * m_normals[k].Y) > 0)
                {
                    var currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[k].X * delta),
                    Round(m_sourcePath[j].Y + m_normals[k].Y * delta));
                    m_resultPath.Add(currentPoint);
                    return;
                }
            }
            else
            {
                // Scaled diagonal normals can push the cross product past 1; e.g. normal k =
                // (1,-1) and normal j = (1,1) give 2, which is clamped to 1.
                if (m_sinA > 1.0)
                {
                    m_sinA = 1.0;
                }
                else if (m_sinA < -1.0)
                {
                    m_sinA = -1.0;
                }
            }

            // A negative sinA·delta marks a corner on the inner side of the offset: the offsets
            // along both normals are added with the vertex itself between them.
            if (m_sinA * delta < 0.0)
            {
                IntPoint currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[k].X * delta),
                    Round(m_sourcePath[j].Y + m_normals[k].Y * delta));
                m_resultPath.Add(currentPoint);
                m_resultPath.Add(m_sourcePath[j]);
                currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[j].X * delta),
                    Round(m_sourcePath[j].Y + m_normals[j].Y * delta));
                m_resultPath.Add(currentPoint);
            }
            else
            {
                // Convex corner: r is 2 for equal unit normals and falls toward 0 as they turn
                // apart. E.g. unit normals 150° apart give r ≈ 0.134, under the default 0.5, so
                // DoSquare is used; a right angle gives r = 1 and a miter.
                var r = 1 + (m_normals[j].X * m_normals[k].X + m_normals[j].Y * m_normals[k].Y);
                if (r >= m_miterLim)
                {
                    DoMiter(j, k, r);
                }
                else
                {
                    DoSquare(j, k);
                }
            }
            k = j;
        }

        /// <summary>
        /// Same corner logic as OffsetPoint, except that a convex corner below the miter threshold
        /// uses DoSquareOriginal; DoLineOffset uses this variant.
        /// </summary>
        void OffsetPointOriginal(int j, ref int k)
        {
            //cross product
            m_sinA = (m_normals[k].X * m_normals[j].Y - m_normals[j].X * m_normals[k].Y);
            if (Math.Abs(m_sinA * m_delta) < 1.0)
            {
                //dot product
                if ((m_normals[k].X * m_normals[j].X + m_normals[j].Y * m_normals[k].Y) > 0)
                {
                    var currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[k].X * m_delta),
                    Round(m_sourcePath[j].Y + m_normals[k].Y * m_delta));
                    m_resultPath.Add(currentPoint);
                    return;
                }
            }
            else
            {
                if (m_sinA > 1.0)
                {
                    m_sinA = 1.0;
                }
                else if (m_sinA < -1.0)
                {
                    m_sinA = -1.0;
                }
            }

            if (m_sinA * m_delta < 0.0)
            {
                IntPoint currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[k].X * m_delta),
                    Round(m_sourcePath[j].Y + m_normals[k].Y * m_delta));
                m_resultPath.Add(currentPoint);
                m_resultPath.Add(m_sourcePath[j]);
                currentPoint = new IntPoint(
                    Round(m_sourcePath[j].X + m_normals[j].X * m_delta),
                    Round(m_sourcePath[j].Y + m_normals[j].Y * m_delta));
                m_resultPath.Add(currentPoint);
            }
            else
            {
                var r = 1 + (m_normals[j].X * m_normals[k].X + m_normals[j].Y * m_normals[k].Y);
                if (r >= m_miterLim)
                {
                    DoMiter(j, k, r);
                }
                else
                {
                    DoSquareOriginal(j, k);
                }
            }
            k = j;
        }
    }
}
