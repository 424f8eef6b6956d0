/*
 * Static 2D geometry helpers for polygons, segments, rectangles and circles on a ground plane,
 * where a Vector3's x and z map to a Vector2's x and y. Most algorithms are written once as
 * generics over a point type T: a PointAdapter turns each T into a Vector2, and a CreatePoint
 * builds a T from two floats. The Vector2 and Clipper IntPoint overloads only pass in the stock
 * adapters declared near the end of the class. Point-in-polygon, point-on-segment and
 * segment-intersection tests form the base layer, and the polygon-versus-line and
 * polygon-versus-polygon classifiers are built on top of them. Further helpers cover closest
 * points, grid snapping, Clipper offsetting, random polylines, area and centroid, circle crossings
 * and Debug.DrawLine drawing. The only shared state is the static colour palette and the adapter
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ClipperLib;
using Pathfinding;
using Newtonsoft.Json;
using DrateLix.Structures;
using Classes.Game.Builders.ConstructionBuilder.Additional;

namespace Geometry
{
	public static class Utils
	{
		/// <summary>
		/// Overlaps two axis-aligned rectangles by taking the larger of the minimums and the
		/// smaller of the maximums on each axis. For example, a=(0,0,4,4) and b=(2,1,5,5) give left
		/// 2, right 4, top 1, bottom 4, so the result is Rect(2,1,2,3).
		/// </summary>
		public static Rect Intersect(Rect a, Rect b)
		{
			float left = Math.Max(a.min.x, b.min.x);
			float right = Math.Min(a.max.x, b.max.x);
			float top = Math.Max(a.min.y, b.min.y);
			float bottom = Math.Min(a.max.y, b.max.y);


			// Uses >= so rectangles that only touch still return a zero-width or zero-height
			// rectangle on the shared edge.
			if (right >= left && bottom >= top)
			{
				return new Rect(new Vector3(left, top), new Vector3(right - left, bottom - top));
			}
			else
			{
				// When the rectangles are disjoint, the result is the all-zero Rect. A caller
				// cannot tell it apart from a real zero-size overlap at the origin.
				return default;
            }
        }
		/// <summary>
		/// Draws the outline of a 2D rectangle in the world. Rect x becomes world x, Rect y becomes
		/// world z, and every corner sits at height yOffset for duration seconds.
		/// </summary>
		public static void DrawRect(Rect rect, float yOffset, Color color, float duration)
		{
			Vector3 leftTop = new Vector3(rect.xMin, yOffset, rect.yMax);
			Vector3 rightTop = new Vector3(rect.xMax, yOffset, rect.yMax);
			Vector3 rightBottom = new Vector3(rect.xMax, yOffset, rect.yMin);
			Vector3 leftBottom = new Vector3(rect.xMin, yOffset, rect.yMin);
			Debug.DrawLine(leftTop, rightTop, color, duration);
			Debug.DrawLine(rightTop, rightBottom, color, duration);
			Debug.DrawLine(rightBottom, leftBottom, color, duration);
			Debug.DrawLine(leftBottom, leftTop, color, duration);
		}

		/// <summary>
		/// Palette that the generic DrawPoly cycles through when no colour is given. Each entry is
		/// resolved once, at type initialisation, through ColorFromHEX, which also accepts named
		/// HTML colours.
		/// </summary>
		static Color[] colors = { ColorFromHEX("red"),
								  ColorFromHEX("darkblue"),
								  ColorFromHEX("purple"),
								  ColorFromHEX("lime"),
								  ColorFromHEX("orange"),
								  ColorFromHEX("maroon"),
								  ColorFromHEX("olive"),
								  ColorFromHEX("navy"),
								  ColorFromHEX("teal")};
		#region Rect + Polygons relations
		/// <summary>
		/// Returns the four corners in the order top-left, top-right, bottom-right, bottom-left (y
		/// up). That order is clockwise, and PointsDirection reports it as Clockwise.
		/// </summary>
		public static List<T> PolygonFromRect<T>(Rect rect, CreatePoint<T> pointCreator)
		{			
			return new List<T>(4)
			{
				pointCreator(rect.xMin, rect.yMax),
				pointCreator(rect.xMax, rect.yMax),
				pointCreator(rect.xMax, rect.yMin),
				pointCreator(rect.xMin, rect.yMin),
			};
		}
		public static List<Vector2> PolygonFromRect(Rect rect)
		{
			return PolygonFromRect<Vector2>(rect, CreateVector2);
        }
		/// <summary>
		/// Stores the same list in the out parameter and returns it, so both references point to
		/// one list object.
		/// </summary>
		public static List<IntPoint> PolygonFromRect(Rect rect, out List<IntPoint> polygon)
		{			
			polygon = PolygonFromRect<IntPoint>(rect, CreateIntPoint);
            return polygon;
		}

		/// <summary>
		/// Builds a quad list in the argument order without reordering it or checking its winding.
		/// </summary>
		public static List<Vector2> PolygonFromPoints(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
		{
			return new List<Vector2>(4)
			{
				p0, p1, p2, p3,
			};
		}

		/// <summary>
		/// Each overload only chooses how a point becomes a Vector2 and then shares the generic
		/// min/max scan below.
		/// </summary>
		public static Rect PolygonBounds(IList<IntPoint> polygon)
		{
			return PolygonBounds<IntPoint>(polygon, IntPointAdapterV2D);
        }
		public static Rect PolygonBounds(IList<Vector2> polygon)
		{
			return PolygonBounds<Vector2>(polygon, (v2) => v2);
        }
		public static Rect PolygonBounds(IList<Vector3> polygon)
		{
			// Projects 3D points onto the ground plane by dropping height: x stays x and z becomes
			// the rect's y.
			return PolygonBounds<Vector3>(polygon, (v3) => new Vector2(v3.x,v3.z));
        }

		/// <summary>
		/// Computes the axis-aligned bounding rectangle in one pass, widening the min/max pair with
		/// each projected point.
		/// </summary>
		public static Rect PolygonBounds<T>(IList<T> polygon, PointAdapter<T,Vector2> pointAdapter)
		{
			// The sentinels start inverted. An empty list therefore leaves xmin at float.MaxValue
			// and xmax at float.MinValue, which gives an infinitely negative width and height
			// rather than an exception.
			var xmin = float.MaxValue;
			var ymin = float.MaxValue;
			var xmax = float.MinValue;
			var ymax = float.MinValue;

			for (var i = 0; i < polygon.Count; i++)
			{
				var point = pointAdapter(polygon[i]);

				if (point.x < xmin)
					xmin = point.x;
				if (point.x > xmax)
					xmax = point.x;

				if (point.y < ymin)
					ymin = point.y;
				if (point.y > ymax)
					ymax = point.y;
			}

			// For the points (1,5), (4,2) and (3,7) the scan yields x 1..4 and y 2..7, so the
			// result is Rect(1,2,3,5).
			return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

		/// <summary>
		/// Builds extrusion edges as index pairs between consecutive vertices, with both face
		/// indices set to 0. For four points, closed gives (3,0),(0,1),(1,2),(2,3). Open drops the
		/// wrap-around edge and gives (0,1),(1,2),(2,3).
		/// </summary>
		public static MeshExtrusion.Edge[] MeshEdgesOfPolygon<T>(IList<T> polygon, bool closed, PointAdapter<T, Vector2> pointAdapter)
		{
			MeshExtrusion.Edge[] sourceEdges =
				new MeshExtrusion.Edge[closed 
									   ? polygon.Count 
									   : polygon.Count - 1];

			var sourceEdgeCount = 0;

			// Starting at the last index lets the first iteration form the closing edge (n-1 → 0)
			// when closed is set.
			var edgeStartIndex = polygon.Count - 1;

			for (var edgeEndIndex = 0; edgeEndIndex < polygon.Count; edgeEndIndex++)
			{
				// On the first iteration of an open polyline no edge is emitted; the loop only
				// moves the start index to 0.
				if (edgeEndIndex != 0 || closed)
				{
					var edge = new MeshExtrusion.Edge();
					edge.vertexIndex[0] = edgeStartIndex;
					edge.vertexIndex[1] = edgeEndIndex;
					edge.faceIndex[0] = 0;
					edge.faceIndex[1] = 0;

					sourceEdges[sourceEdgeCount++] = edge;
				}

				edgeStartIndex = edgeEndIndex;
			}

			return sourceEdges;
		}

        /// <summary>
        /// With edgesAreSeparated the vertex list is read as independent two-point segments, so
        /// only every second consecutive pair becomes an edge. With four points, open gives
        /// (0,1),(2,3). Closed gives (3,0),(1,2), because the pairing starts from the wrap-around
        /// edge.
        /// </summary>
        public static MeshExtrusion.Edge[] MeshEdgesOfPolygon<T>(IList<T> polygon, bool edgesAreSeparated, bool closed, PointAdapter<T,Vector2> pointAdapter)
        {
			if(!edgesAreSeparated)
			{
				return MeshEdgesOfPolygon(polygon, closed, pointAdapter);
            }

			// Sized for one edge per pair of vertices, which matches the even point counts traced
			// above.
			MeshExtrusion.Edge[] sourceEdges = new MeshExtrusion.Edge[polygon.Count / 2];

			var sourceEdgeCount = 0;

			var edgeStartIndex = polygon.Count - 1;

			var skiped = false;
			for (var edgeEndIndex = 0; edgeEndIndex < polygon.Count; edgeEndIndex++)
			{
				// The skiped flag alternates, so after each emitted edge the next consecutive pair
				// is passed over.
				if ((edgeEndIndex == 0 && !closed) || skiped)
				{
					skiped = false;
                }
				else
				{
					var edge = new MeshExtrusion.Edge();
					edge.vertexIndex[0] = edgeStartIndex;
					edge.vertexIndex[1] = edgeEndIndex;
					edge.faceIndex[0] = 0;
					edge.faceIndex[1] = 0;

					sourceEdges[sourceEdgeCount++] = edge;
					skiped = true;
				}

				edgeStartIndex = edgeEndIndex;
			}

			return sourceEdges;
		}

        public static MeshExtrusion.Edge[] MeshEdgesOfPolygon(IList<Vector2> polygon, bool closed)
        {
			return MeshEdgesOfPolygon(polygon, closed, Vector2Adapter);
        }
		public static MeshExtrusion.Edge[] MeshEdgesOfPolygon(IList<IntPoint> polygon, bool closed)
		{
			return MeshEdgesOfPolygon(polygon, closed, IntPointAdapterV2D);
        }

        /// <summary>
        /// Orders the coordinates per axis so the rectangle always has non-negative size. For
        /// example, p1=(5,1) and p2=(2,4) give min (2,1), max (5,4) and Rect(2,1,3,3).
        /// </summary>
        public static Rect BoundRectForSegment(Vector2 p1, Vector2 p2)
		{
			var min = default(Vector2);
			var max = default(Vector2);
			if(p1.x > p2.x)
			{
				min.x = p2.x;
				max.x = p1.x;
			}
			else
			{
				min.x = p1.x;
				max.x = p2.x;
			}
			if(p1.y > p2.y)
			{
				min.y = p2.y;
				max.y = p1.y;
            }
			else
			{
				min.y = p1.y;
				max.y = p2.y;
            }

			return new Rect(min.x,min.y,max.x - min.x,max.y - min.y);
        }

        #region Stuff
        /// <summary>
        /// Every PolygonContainsPoint overload funnels into the generic Vector2-point version
        /// further down. They differ only in which adapter is used and whether the caller wants the
        /// edge index.
        /// </summary>
        public static PositionInPolygon PolygonContainsPoint(IList<Vector2> poly, Vector2 point)
        {
            return PolygonContainsPoint(poly, point, out _);
        }

        public static PositionInPolygon PolygonContainsPoint(IList<Vector2> poly, Vector2 point, out int edgeIndex)
        {
            return PolygonContainsPoint<Vector2>(poly, point, Vector2Adapter, out edgeIndex);
        }

        public static PositionInPolygon PolygonContainsPoint(IList<IntPoint> poly, IntPoint point)
        {
            return PolygonContainsPoint(poly, point, out _);
        }

        public static PositionInPolygon PolygonContainsPoint(IList<IntPoint> poly, IntPoint point, out int edgeIndex)
        {
            // The IntPoint query point is converted to Vector2 with the same adapter as the
            // polygon, so both sides are compared as floats.
            return PolygonContainsPoint<IntPoint>(poly, IntPointAdapterV2D(point), IntPointAdapterV2D, out edgeIndex);
        }

        public static PositionInPolygon PolygonContainsPoint<T>(IList<T> poly, T point, PointAdapter<T, Vector2> pointAdapter)
        {
            return PolygonContainsPoint(poly, pointAdapter(point), pointAdapter, out _);
        }

        public static PositionInPolygon PolygonContainsPoint<T>(IList<T> poly, T point, PointAdapter<T, Vector2> pointAdapter, out int edgeIndex)
        {
            return PolygonContainsPoint(poly, pointAdapter(point), pointAdapter, out edgeIndex);
        }

        public static PositionInPolygon PolygonContainsPoint(IList<IntPoint> poly, Vector2 point)
        {
            return PolygonContainsPoint<IntPoint>(poly, point, IntPointAdapterV2D);
        }

        public static PositionInPolygon PolygonContainsPoint<T>(IList<T> poly, Vector2 point, PointAdapter<T, Vector2> pointAdapter)
        {
            return PolygonContainsPoint(poly, point, pointAdapter, out _);
        }

        /// <summary>
        /// Even-odd ray test toward +x combined with an on-edge check that has a 0.001 tolerance.
        /// The polygon may be in either winding. An empty polygon yields outOfPolygon with
        /// edgeIndex -1.
        /// </summary>
        public static PositionInPolygon PolygonContainsPoint<T>(IList<T> poly, Vector2 point, PointAdapter<T, Vector2> pointAdapter, out int edgeIndex)
        {
            int i, j;
            bool result = false;
            int cnt = poly.Count;
            var point2 = point;
            var p1 = default(Vector2);
            var p2 = default(Vector2);

            // points must be ordered either clockwise or counterclockwise
            for (i = 0, j = cnt - 1; i < cnt; j = i++)
            {
                // define P1[i] and P1[j] for the segment analysis
                p1 = pointAdapter(poly[i]);
                p2 = pointAdapter(poly[j]);
                // Analyze the segment P1[i],P2[j], if the beam has common points with it
                if ((p1.y > point2.y) != (p2.y > point2.y)
                   && (point2.x < (p2.x - p1.x) * (point2.y - p1.y) / (p2.y - p1.y) + p1.x))
                {
                    // Reached only when the edge's y-span straddles the point's y and the crossing
                    // lies to the right of the point. Both y comparisons use strict >, so a vertex
                    // exactly at the point's height counts for only one of its two edges. The
                    // straddle also guarantees the divisor p2.y - p1.y is non-zero.
                    result = !result;
                }

                // An on-edge hit returns at once and discards the parity gathered so far. The
                // reported index is i, the end vertex of the edge j→i; for i=0 that edge is the
                // closing edge from the last vertex.
                if (IsPointOnLineSegment(p1, p2, point2, 0.001))
                {
                    edgeIndex = i;
                    return PositionInPolygon.onEdge;
                }
            }

            // edgeIndex is -1 whenever the point is not on an edge. Callers such as
            // RelationBetweenLineAndPolygon compare these indices directly.
            edgeIndex = -1;

            // An odd number of crossings means inside. For example, a point inside a square
            // crosses exactly one edge to its right.
            return result ? PositionInPolygon.inPolygon : PositionInPolygon.outOfPolygon;
        }

        public static bool PolygonContainsPointBool<T>(IList<T> poly, T point, PointAdapter<T, Vector2> pointAdapter)
        {
            // PositionInPolygon is used as a flag set, so masking with inPolygonOrOnEdge treats a
            // boundary point as contained.
            return (PolygonContainsPoint<T>(poly, pointAdapter(point), pointAdapter, out _) & PositionInPolygon.inPolygonOrOnEdge) != 0;
        }
        /// <summary>
        /// Boundary-only test. It uses the same j→i edge walk and 0.001 tolerance as
        /// PolygonContainsPoint, so an edge index from either method names the same edge.
        /// </summary>
        public static bool IsPointOnPolygonsEdge<T>(IList<T> poly, Vector2 point, PointAdapter<T, Vector2> pointAdapter,out int edgeIndex)
        {
            int i, j;
            int cnt = poly.Count;
            var p1 = default(Vector2);
            var p2 = default(Vector2);

            for (i = 0, j = cnt - 1; i < cnt; j = i++)
            {
                // define P1[i] and P1[j] for the segment analysis
                p1 = pointAdapter(poly[i]);                
                p2 = pointAdapter(poly[j]);

                if (IsPointOnLineSegment(p1, p2, point, 0.001))
                {
                    edgeIndex = i;
                    return true;
                }
            }

            edgeIndex = -1;

            return false;
        }
        public static bool IsPointOnPolygonsEdge(IList<IntPoint> poly, Vector2 point, out int edgeIndex)
        {
            return IsPointOnPolygonsEdge(poly, point, IntPointAdapterV2D, out edgeIndex);
        }
        public static bool IsPointOnPolygonsEdge(IList<IntPoint> poly, Vector2 point)
        {
			return IsPointOnPolygonsEdge(poly, point, out _);
        }

        /// <summary>
        /// Quick reject first: the corners of polygon2's bounding box must fall in polygon1's
        /// bounding box. After that, every vertex of polygon2 must be inside or on polygon1. Only
        /// vertices are tested, not the edges between them.
        /// </summary>
        public static bool PolygonContainsPolygon<T>(IList<T> polygon1, IList<T> polygon2, PointAdapter<T, Vector2> pointAdapter)
        {
            var bounds1 = PolygonBounds<T>(polygon1, pointAdapter);
            var bounds2 = PolygonBounds<T>(polygon2, pointAdapter);

            // Rect.Contains checks only the min and max corners, which is enough because the other
            // two corners of an axis-aligned box share their coordinates.
            if (!bounds1.Contains(new Vector2(bounds2.xMin, bounds2.yMin)) ||
                !bounds1.Contains(new Vector2(bounds2.xMax, bounds2.yMax)))
                return false;

            // Returns false at the first vertex that lies outside, so the cost ends at the first
            // failure.
            for (var i = 0; i < polygon2.Count; i++)
            {
                var point = polygon2[i];
                if (!PolygonContainsPointBool(polygon1, point, pointAdapter))
                    return false;
            }
            return true;
        }

        public static bool PolygonContainsPolygon(IList<IntPoint> polygon1, IList<IntPoint> polygon2)
        {
            return PolygonContainsPolygon(polygon1, polygon2, IntPointAdapterV2D);
        }

        public static bool PolygonContainsPolygon(IList<Vector2> polygon1, IList<Vector2> polygon2)
        {
            return PolygonContainsPolygon(polygon1, polygon2, Vector2Adapter);
        }

        /// <summary>
        /// First classifies the polygons edge by edge. Only when no edge interaction is found does
        /// it decide containment from bounding boxes and a single vertex test.
        /// </summary>
        public static PolygonsRelation RelationBetweenPolygons<T>(IList<T> polygon1, IList<T> polygon2, PointAdapter<T, Vector2> pointAdapter, CreatePoint<T> pointCreator)
        {
            var intersectionData = new IntersectionData();
            // A non-null IntersectionData makes ArePolygonsIntersects keep scanning after the
            // first crossing instead of returning early. It can then report Contains or Overlaps
            // even when some edges intersect.
            var intersectionRelation = ArePolygonsIntersects(polygon1, polygon2, pointAdapter, pointCreator, intersectionData);
            if (intersectionRelation != PolygonsRelation.DoNotIntersects)
                return intersectionRelation;

            var bounds1 = PolygonBounds<T>(polygon1, pointAdapter);
            var bounds2 = PolygonBounds<T>(polygon2, pointAdapter);

            Rect localBounds;
            IList<T> localPolygon;

            Rect globalBounds;
            IList<T> globalPolygon;

            // The polygon with the larger bounding-box area is treated as the possible container
            // ("local"), and the smaller one as the candidate inside it ("global").
            if (bounds1.width * bounds1.height > bounds2.width * bounds2.height)
            {
                localPolygon = polygon1;
                localBounds = bounds1;

                globalPolygon = polygon2;
                globalBounds = bounds2;
            }
            else
            {
                localPolygon = polygon2;
                localBounds = bounds2;

                globalPolygon = polygon1;
                globalBounds = bounds1;
            }
            // If the smaller box pokes out of the larger box on any side, the smaller polygon
            // cannot be enclosed.
            if (globalBounds.xMin < localBounds.xMin || globalBounds.xMax > localBounds.xMax ||
                globalBounds.yMin < localBounds.yMin || globalBounds.yMax > localBounds.yMax)
                return PolygonsRelation.DoNotIntersects;
            // Edge crossings were already ruled out above, so one vertex of the smaller polygon
            // inside or on the larger one is taken as containment of the whole polygon.
            if ((PolygonContainsPoint<T>(localPolygon, globalPolygon[0], pointAdapter) & PositionInPolygon.inPolygonOrOnEdge) != 0)
            {
                return PolygonsRelation.Contains;
            }
            return PolygonsRelation.DoNotIntersects;
        }

        /// <summary>
        /// Classifies a segment against a polygon and returns a flags value. A proper crossing wins
        /// outright. Otherwise the endpoint positions decide, with optional sampling along the
        /// segment for lines that run between boundary points.
        /// </summary>
        public static PolygonAndLineRelation RelationBetweenPolygonAndLine<T>(IList<T> polygon, T lineStart, T lineEnd, PointAdapter<T, Vector2> pointAdapter, CreatePoint<T> pointCreator, float gridStep)
        {
            var intersections = new List<SegmentsIntersection>();

            // includeStartAndEndAsIntersectionPoints is false, so a segment whose only contact is
            // at its own endpoints yields no intersection records.
            var intersect = GetPolygonIntersectionWithLine(polygon, lineStart, lineEnd, pointAdapter, false, ref intersections);
            var start = pointAdapter(lineStart);
            var end = pointAdapter(lineEnd);

            var startPos = PositionInPolygon.outOfPolygon;
            var endPos = PositionInPolygon.outOfPolygon;

			var layOnEdge = PolygonAndLineRelation.NotIntersects; 

            // Any true crossing returns immediately. An overlap only sets the LayOnEdge flag,
            // which is OR-ed into later results.
            for (int i = 0; i < intersections.Count; i++)
            {
                if (intersections[i].relation == SegmentsRelation.Intersects)
					return PolygonAndLineRelation.Intersects;
				if (intersections[i].relation == SegmentsRelation.Overlaps)
					layOnEdge = PolygonAndLineRelation.LayOnEdge;
            }

			// Endpoint positions are computed after the scan. Both feed the branch below.
			startPos = PolygonContainsPoint(polygon, lineStart, pointAdapter);
			endPos = PolygonContainsPoint(polygon, lineEnd, pointAdapter);

			// Both endpoints inside or on the boundary: the segment may be contained, but when
			// both ends are on the boundary a concave polygon can still take it outside.
			if ((startPos & PositionInPolygon.inPolygonOrOnEdge) != 0 && (endPos & PositionInPolygon.inPolygonOrOnEdge) != 0)
			{
				// With at least one endpoint strictly inside and no recorded intersection of any
				// kind, the segment is reported as Contains without sampling.
				if ((startPos & PositionInPolygon.inPolygon) != 0 || (endPos & PositionInPolygon.inPolygon) != 0)
				{
					if (!intersect)
						return PolygonAndLineRelation.Contains;
				}

				{
					// Samples points along the segment every gridStep, but only when the segment
					// spans at least one gridStep on x, or on y when x does not change.
					var direction = end - start;
					var doubleCheckIntersection = false;
					if (direction.x != 0 && Mathf.Abs(direction.x) >= gridStep)
					{
						doubleCheckIntersection = true;
					}
					else if (direction.y != 0 && Mathf.Abs(direction.y) >= gridStep)
					{
						doubleCheckIntersection = true;
					}

					var result = PolygonAndLineRelation.Contains;

					if (doubleCheckIntersection)
					{
						// The step count comes from the x span, or from the y span when x is zero.
						// For a segment from (0,0) to (10,0) with gridStep 2, steps = floor(5) - 1
						// = 4, and the loop tests x = 1, 3, 5, 7 and 9.
						var steps = Mathf.FloorToInt(Mathf.Abs(direction.x != 0 ? direction.x / gridStep : direction.y != 0 ? direction.y / gridStep : 0)) - 1;
						var bigStep = new Vector2(Math.Sign(direction.x) * gridStep,
							Math.Sign(direction.y) * gridStep);

                        // Sampling starts half a step in, so samples fall between grid points
                        // rather than on the endpoints, which are already known to be on or in the
                        // polygon.
                        var p = start + bigStep / 2;
                        for (int i = 0; i <= steps; i++)
                        {
                            var ppos = PolygonContainsPoint<T>(polygon, p, pointAdapter, out _);
                            if (ppos == PositionInPolygon.outOfPolygon)
                            {
                                result = PolygonAndLineRelation.Intersects;
                                break;
                            }
							p += bigStep;
                        }                        
					}

					// A sample outside with no recorded intersections means the segment left the
					// polygon between two boundary points. When both ends are on edges, that case
					// is tagged StartAndEndOnEdges.
					if (result == PolygonAndLineRelation.Intersects && intersections.Count == 0)
					{
						if ((startPos & PositionInPolygon.onEdge) != 0 && (endPos & PositionInPolygon.onEdge) != 0)
						{
							return PolygonAndLineRelation.StartAndEndOnEdges | layOnEdge;
                        }
                        return result | layOnEdge;
                    }

					return result | layOnEdge;

                }
            }
            else
            {
                // At least one endpoint is outside. The result only reports which endpoints touch
                // the boundary, and LayOnEdge is kept only when one of them does.
                var result = PolygonAndLineRelation.NotIntersects;
                if ((startPos & PositionInPolygon.onEdge) != 0)
                {
                    result = PolygonAndLineRelation.StartOnEdge;
                }
                if ((endPos & PositionInPolygon.onEdge) != 0)
                {
                    result |= PolygonAndLineRelation.EndOnEdge;
                }

                if(result != PolygonAndLineRelation.NotIntersects)
                    return result | layOnEdge;

                return PolygonAndLineRelation.NotIntersects;
            }
        }        

        /// <summary>
        /// Convenience overload that gives the full classifier a fresh list for the segment
        /// intersections.
        /// </summary>
        public static LineAndPolygonRelation RelationBetweenLineAndPolygon<T>(IList<T> polygon, T lineStart, T lineEnd, PointAdapter<T, Vector2> pointAdapter, CreatePoint<T> pointCreator, float gridStep)
        {			
			var intersections = new List<SegmentsIntersection>();
			return RelationBetweenLineAndPolygon(polygon, lineStart, lineEnd, pointAdapter, pointCreator, gridStep, ref intersections);
        }
        /// <summary>
        /// Linear search for the first vertex within 0.01 of the point (squared distance below
        /// 0.0001). Returns its index, or -1 when no vertex is that close.
        /// </summary>
        public static int FindPoint<T>(IList<T> polygon, T point, PointAdapter<T, Vector2> pointAdapter)
        {
            var p = pointAdapter(point);
			int pointIndex = 0;
			foreach (var poly in polygon)
			{
				var pp = pointAdapter(poly);
				// Compares squared lengths to avoid a square root. Points 0.005 apart match;
				// points 0.02 apart do not.
				if((p - pp).sqrMagnitude < 0.0001f)
                {
					return pointIndex;
                }
				pointIndex++;
            }
			return -1;
        }

		/// <summary>
		/// Builds a LineAndPolygonRelation that carries the relation plus overlap and
		/// endpoint-on-edge flags. The caller's list receives the segment intersections found.
		/// ArePolygonsIntersects calls it for each edge with gridStep 1.
		/// </summary>
		public static LineAndPolygonRelation RelationBetweenLineAndPolygon<T>(IList<T> polygon, T lineStart, T lineEnd, PointAdapter<T, Vector2> pointAdapter, CreatePoint<T> pointCreator, float gridStep, ref List<SegmentsIntersection> intersections)
        {
			// Starts as Intersects so that the early return on a proper crossing below needs no
			// further assignment.
			var result = new LineAndPolygonRelation(PolygonAndLineRelation.Intersects);
			var intersect = GetPolygonIntersectionWithLine(polygon, lineStart, lineEnd, pointAdapter, false, ref intersections);

			// No contact with any edge: the segment is either entirely inside or entirely outside,
			// so testing both endpoints is enough. startOnEdge and endOnEdge stay unset on this
			// path.
			if (!intersect)
			{
				if (PolygonContainsPointBool(polygon, lineStart, pointAdapter) && PolygonContainsPointBool<T>(polygon, lineEnd, pointAdapter))
				{
					result.relation = PolygonAndLineRelation.Contains;
				}
				else
				{
					result.relation = PolygonAndLineRelation.NotIntersects;
                }

				return result;
			}


			var start = pointAdapter(lineStart);
			var end = pointAdapter(lineEnd);

			PositionInPolygon startPos;
			PositionInPolygon endPos;
			int startEdgeIndex;
			int endEdgeIndex;

            var doubleCheck = true;
			// A proper crossing returns Intersects at once. Overlaps are remembered, and a single
			// touching point turns off the outside-endpoint re-check further down.
			for (int i = 0; i < intersections.Count; i++)
			{
				if (intersections[i].relation == SegmentsRelation.Intersects)
                {
					return result;
                }
				if (intersections[i].relation == SegmentsRelation.Overlaps)
				{
					result.overlaps = true;
                }
				else if(intersections[i].relation == SegmentsRelation.ContainsPoint)
				{
					doubleCheck = false;
				}
			}

			// From here the default answer is NotIntersects, and the endpoint analysis may raise
			// it.
			result.relation = PolygonAndLineRelation.NotIntersects;

			// Edge indices come from PolygonContainsPoint, so each one names the edge that ends at
			// that vertex index.
			startPos = PolygonContainsPoint<T>(polygon, lineStart, pointAdapter, out startEdgeIndex);
			endPos  = PolygonContainsPoint<T>(polygon, lineEnd, pointAdapter, out endEdgeIndex);

			result.startOnEdge = (startPos & PositionInPolygon.onEdge) != 0;
			result.endOnEdge = (endPos & PositionInPolygon.onEdge) != 0;

            // Both endpoints are inside or on the boundary.
            if ((startPos & PositionInPolygon.inPolygonOrOnEdge) != 0 && (endPos & PositionInPolygon.inPolygonOrOnEdge) != 0)
			{
				// One endpoint strictly inside, with no proper crossing found above, is enough for
				// Contains.
				if ((startPos & PositionInPolygon.inPolygon) != 0 || (endPos & PositionInPolygon.inPolygon) != 0)
				{
					result.relation = PolygonAndLineRelation.Contains;
					return result;
                }
				// Both endpoints are on the boundary. The segment lies along the boundary only if
				// both ends belong to the same polygon edge.
				if (result.startOnEdge && result.endOnEdge)
				{
					// Both endpoints on the same edge index means the segment is a piece of that
					// edge.
					if (startEdgeIndex == endEdgeIndex)
					{
						result.relation = PolygonAndLineRelation.LayOnEdge;
						return result;
                    }
					else
					{
						// Different edge indices can still be one edge when an endpoint sits
						// exactly on a vertex, because a vertex is reported as lying on whichever
						// adjacent edge the scan reaches first.
						var startPointIndex = FindPoint(polygon, lineStart, pointAdapter);
						var endPointIndex = FindPoint(polygon, lineEnd, pointAdapter);

						if(startPointIndex != -1)
						{
							if(endPointIndex != -1)
                            {
								// Two endpoints on vertices whose indices differ by 1 are the ends
								// of one polygon edge.
								var delta = Math.Abs(startPointIndex - endPointIndex);
								if(delta == 1 || delta == polygon.Count)
                                {
									result.relation = PolygonAndLineRelation.LayOnEdge;
									return result;
                                }								
                            }
                            else
                            {
								// An endpoint on vertex k shares the edge with the other endpoint
								// if that edge index is k (the edge k-1→k) or k+1 (the edge
								// k→k+1).
								if(startPointIndex + 1 == endEdgeIndex || startPointIndex == endEdgeIndex)
								{
									result.relation = PolygonAndLineRelation.LayOnEdge;
									return result;
                                }
                            }
						}
						else
						{
							if (endPointIndex != -1)
							{
								// Mirror of the check above, with the end point on a vertex and
								// the start on an edge.
								if (endPointIndex + 1 == startEdgeIndex || endPointIndex == startEdgeIndex)
								{
									result.relation = PolygonAndLineRelation.LayOnEdge;
									return result;
								}
							}
                        }
                    }
                }

				{
					// Boundary-to-boundary segments that do not lie on a single edge are sampled
					// every gridStep, in the same way as RelationBetweenPolygonAndLine.
					var direction = end - start;
					var doubleCheckIntersection = false;
					if (direction.x != 0 && Mathf.Abs(direction.x) >= gridStep)
					{
						doubleCheckIntersection = true;
					}
					else if (direction.y != 0 && Mathf.Abs(direction.y) >= gridStep)
					{
						doubleCheckIntersection = true;
					}

					var result2 = PolygonAndLineRelation.Contains;

					if (doubleCheckIntersection)
					{
						// For a horizontal segment of length 10 and gridStep 1 there are 9 + 1 =
						// 10 samples, at x offsets 0.5, 1.5, … 9.5.
						var steps = Mathf.FloorToInt(Mathf.Abs(direction.x != 0 ? direction.x / gridStep : direction.y != 0 ? direction.y / gridStep : 0)) - 1;
						var bigStep = new Vector2(Math.Sign(direction.x) * gridStep,
							Math.Sign(direction.y) * gridStep);

                        var p = start + bigStep / 2;
                        for (int i = 0; i <= steps; i++)
                        {
                            var ppos = PolygonContainsPoint<T>(polygon, p, pointAdapter, out _);
                            if (ppos == PositionInPolygon.outOfPolygon)
                            {
                                // Unlike RelationBetweenPolygonAndLine, a sample outside here
                                // classifies the segment as NotIntersects rather than Intersects.
                                result2 = PolygonAndLineRelation.NotIntersects;
                                break;
                            }
							p += bigStep;
                        }                        
					}
                    result.relation = result2;
                    return result;
                }
            }
			else
			{

				if (doubleCheck && result.overlaps)
                {
                    if (result.startOnEdge && endPos == PositionInPolygon.outOfPolygon)
					{
                        result.relation = PolygonAndLineRelation.NotIntersects;						
                    }
					else if (result.endOnEdge && startPos == PositionInPolygon.outOfPolygon)
					{
                        result.relation = PolygonAndLineRelation.NotIntersects;
                    }
                }
				
				// relation was already set to NotIntersects above, so a segment with an outside
				// endpoint is always NotIntersects. Its overlaps and endpoint flags are still
				// filled in for the caller.
				return result;

            }
        }
        #endregion



        #endregion
        /// <summary>
        /// Rotates the vector 90° counter-clockwise, so (1,0) becomes (0,1). When normalized, it
        /// divides by the original length, and a zero vector yields NaN components.
        /// </summary>
        public static Vector2 NormalForVector(this Vector2 vector, bool normalized = true)
        {
            var result = new Vector2(-vector.y, vector.x);
            if (normalized)
            {
                return result / vector.magnitude;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Tests whether pt projects onto the segment's span. The dot product must lie between 0
        /// and the squared segment length, which means the projection parameter lies in [0,1]. The
        /// distance from the line is not checked.
        /// </summary>
        public static bool IsPointProjectionInBetween(Vector3 pt1, Vector3 pt2, Vector3 pt, double epsilon = 0.001)
        {
            var seg = pt2 - pt1;
            var diff = pt - pt1;
            var dot = Vector3.Dot(seg, diff);
            if (dot < 0) return false;
            if (dot > seg.sqrMagnitude) return false;
            return true;
        }

        /// <summary>
        /// The cross product's magnitude equals the segment length times the point's distance from
        /// the line, so the epsilon test scales with segment length.
        /// </summary>
        public static bool IsPointOnLineSegment(Vector3 pt1, Vector3 pt2, Vector3 pt, double epsilon = 0.001)
        {
            Vector3 AB = pt2 - pt1;
            Vector3 AP = pt - pt1;
            // A point collinear but before pt1 gives a negative dot product, and one beyond pt2
            // gives a dot product above |AB|². Both fail the two range checks below.
            if (Vector3.Cross(AB, AP).magnitude > epsilon) return false;

            float ABAP = Vector3.Dot(AB, AP);
            if (ABAP < 0f) return false;

            if (ABAP > AB.sqrMagnitude) return false;

            return true;
        }

        /// <summary>
        /// Float tolerance test in 2D, different from the 3D overload. It first requires the point
        /// to lie in the segment's bounding box widened by epsilon, then checks that the point is
        /// close to the line.
        /// </summary>
        public static bool IsPointOnLineSegment(Vector2 pt1, Vector2 pt2, Vector2 pt, double epsilon = 0.001)
        {
            // Bounding box rejection. With segment (0,0)-(10,0) and epsilon 0.001, the point
            // (10.0005,0) passes and (10.01,0) fails.
            if (pt.x - Mathf.Max(pt1.x, pt2.x) > epsilon || Mathf.Min(pt1.x, pt2.x) - pt.x > epsilon || pt.y - Mathf.Max(pt1.y, pt2.y) > epsilon || Mathf.Min(pt1.y, pt2.y) - pt.y > epsilon)
                return false;

            // Near-vertical and near-horizontal segments avoid the slope divisions below. After
            // the bounding-box check, matching the shared x (or y) is enough.
            if (Mathf.Abs(pt2.x - pt1.x) < epsilon)
                return Mathf.Abs(pt1.x - pt.x) < epsilon || Mathf.Abs(pt2.x - pt.x) < epsilon;
            else if (Mathf.Abs(pt2.y - pt1.y) < epsilon)
                return Mathf.Abs(pt1.y - pt.y) < epsilon || Mathf.Abs(pt2.y - pt.y) < epsilon;
            else
            {
                // Finds where the line lies at the point's y and at the point's x, and accepts if
                // either is within epsilon. For (0,0)-(10,10) and point (5,5.0005), crossX is
                // 5.0005, which is 0.0005 from 5, so the result is true.
                var crossX = pt1.x + (pt.y - pt1.y) * (pt2.x - pt1.x) / (pt2.y - pt1.y);
                var crossY = pt1.y + (pt.x - pt1.x) * (pt2.y - pt1.y) / (pt2.x - pt1.x);
                return Mathf.Abs(pt.x - crossX) < epsilon || Mathf.Abs(pt.y - crossY) < epsilon;
            }
        }
        /// <summary>
        /// Segment-segment intersection that returns null for no contact, one point for a crossing
        /// or touch, and two points for the ends of a shared collinear stretch.
        /// </summary>
        public static Vector2[] GetLineSegmentsIntersectionExpermental(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            float a, b;
            float dx01 = p1.x - p0.x;
            float dy01 = p1.y - p0.y;
            float dx23 = p3.x - p2.x;
            float dy23 = p3.y - p2.y;

            // This is the 2D cross product of the two directions. Zero means the segments are
            // parallel and there is no unique crossing.
            float denominator = dx01 * dy23 - dx23 * dy01;
            // are they parallel?
            if (denominator == 0F)
            {
                // Parallel case: collects the endpoints of each segment that lie on the other
                // segment, up to two. For (0,0)-(10,0) against (5,0)-(15,0) it collects (5,0) and
                // then (10,0).
                var points = new Vector2[2];
                int counter = 0;
                if (IsPointOnLineSegment(p0, p1, p2, 0.001))
                {
                    points[counter++] = p2;
                }
                if (IsPointOnLineSegment(p0, p1, p3, 0.001))
                {
                    points[counter++] = p3;
                }
                if (counter < 2)
                {
                    // Skips p0 when it is already the single collected point, so a shared endpoint
                    // is not stored twice.
                    if (counter == 0 || (counter > 0 && points[0] != p0))
                    {
                        if (IsPointOnLineSegment(p2, p3, p0, 0.001))
                        {
                            points[counter++] = p0;
                        }
                    }
                    if (counter < 2)
                    {
                        if (IsPointOnLineSegment(p2, p3, p1, 0.001))
                        {
                            points[counter++] = p1;
                        }
                    }
                }
                // Two equal collected points collapse to one, which is the case when the segments
                // only meet end to end.
                if (counter > 0)
                {
                    if (points[0] == points[1])
                    {
                        return new Vector2[] { points[0] };
                    }
                    else if (counter == 1)
                    {
                        return new Vector2[] { points[0] };
                    }
                    else
                    {
                        return points;
                    }
                }
                return null;
            }
            // Together with the sign test below, this rejects the crossing early when the
            // parameter along the second segment would be negative.
            bool denominator_is_positive = denominator > 0;
            a = p0.x - p2.x;
            b = p0.y - p2.y;
            float numerator_for_sa = dx01 * b - dy01 * a;
            // The numerator is the cross of the first direction with p0 - p2. Zero means p2 lies
            // on the first segment's infinite line, so the same endpoint collection as the
            // parallel case is used.
            if (numerator_for_sa == 0F)
            {
                // must they be collinear at this point?  find points
                var points = new Vector2[2];
                int counter = 0;
                if (IsPointOnLineSegment(p0, p1, p2, 0.001))
                {
                    points[counter++] = p2;
                }
                if (IsPointOnLineSegment(p0, p1, p3, 0.001))
                {
                    points[counter++] = p3;
                }
                if (counter < 2)
                {
                    if (IsPointOnLineSegment(p2, p3, p0, 0.001))
                    {
                        points[counter++] = p0;
                    }
                    if (counter < 2 && IsPointOnLineSegment(p2, p3, p1, 0.001))
                    {
                        points[counter++] = p1;
                    }
                }
                if (counter > 0)
                {
                    if (points[0] == points[1])
                    {
                        return new Vector2[] { points[0] };
                    }
                    else if (counter == 1)
                    {
                        return new Vector2[] { points[0] };
                    }
                    else
                    {
                        return points;
                    }
                }
                return null;
            }
            // The parameter along the second segment is numerator_for_sa / denominator. Matching
            // signs here mean that quotient is negative.
            if ((numerator_for_sa < 0F) == denominator_is_positive)
            {
                return null; 
            }

            float numerator_for_sb = dx23 * b - dy23 * a;
            if (denominator == 0D && numerator_for_sa != 0D)
            {
                return null; // no intersection
            }
            // a becomes the parameter along the first segment and b the parameter along the
            // second; a crossing needs both in [0,1].
            a = numerator_for_sb / denominator;
            b = numerator_for_sa / denominator;
            // For (0,0)-(2,0) against (1,-1)-(1,1), a = 0.5 and b = 0.5, so the crossing is p0 +
            // 0.5·(2,0) = (1,0).
            if (a < 0F || a > 1F || b < 0F || b > 1F)
            {
                return null; 
            }
            // generate the intersection point
            return new Vector2[] { new Vector2(p0.x + (a * dx01), p0.y + (a * dy01)) };
        }
        /// <summary>
        /// Same intersection maths as the version above, but it returns a SegmentsIntersection. The
        /// parallel and collinear tests use an absolute tolerance of 0.1, and touching contacts are
        /// marked ContainsPoint.
        /// </summary>
        public static SegmentsIntersection GetSegmentsIntersection(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            float a, b;
            float dx01 = p1.x - p0.x;
            float dy01 = p1.y - p0.y;
            float dx23 = p3.x - p2.x;
            float dy23 = p3.y - p2.y;
            
            float denominator = dx01 * dy23 - dx23 * dy01;
            // The 0.1 limit applies to the unnormalised cross product. Two 100-unit segments count
            // as parallel only below about 1e-5 radians apart, while two 0.1-unit segments always
            // do.
            var intersection = new SegmentsIntersection();
            // are they parallel?
            if (Mathf.Abs(denominator) <= 0.1f)
            {
                // are they collinear?
                if (IsPointOnLineSegment(p0, p1, p2, 0.001))
                {
                    intersection.AddIntersectionPoint(p2);
                }
                if (IsPointOnLineSegment(p0, p1, p3, 0.001))
                {
                    intersection.AddIntersectionPoint(p3);                    
                }

                // Same dedup as the parallel branch: p0 is tried only when it is not already the
                // single stored point.
                if(intersection.PointsCount < 2)
                {
                    if (intersection.PointsCount == 0 || (intersection.PointsCount > 0 && intersection[0] != p0))
                    {
                        if (IsPointOnLineSegment(p2, p3, p0, 0.001))
                        {
                            intersection.AddIntersectionPoint(p0);
                        }
                    }                    
                    if (intersection.PointsCount < 2)
                    {
                        if (IsPointOnLineSegment(p2, p3, p1, 0.001))
                        {
                            intersection.AddIntersectionPoint(p1);
                        }
                    }
                }
                // Only ContainsPoint is assigned in this method. Every other relation comes from
                // the SegmentsIntersection itself, based on the points added.
                if (intersection.PointsCount == 1)
                    intersection.relation = SegmentsRelation.ContainsPoint;
                return intersection;
            }
            bool denominator_is_positive = denominator > 0;
            a = p0.x - p2.x;
            b = p0.y - p2.y;
            float numerator_for_sa = dx01 * b - dy01 * a;
            // Treats p2 lying within tolerance of the first segment's line as collinear and
            // collects shared endpoints instead of solving for a crossing.
            if (Mathf.Abs(numerator_for_sa) <= 0.1f)
            {
                // must they be collinear at this point?  find points
                if (IsPointOnLineSegment(p0, p1, p2, 0.001))
                {
                    intersection.AddIntersectionPoint(p2);
                }
                if (IsPointOnLineSegment(p0, p1, p3, 0.001))
                {
                    intersection.AddIntersectionPoint(p3);
                }
                if (intersection.PointsCount < 2)
                {
                    if (intersection.PointsCount == 0 || (intersection.PointsCount > 0 && intersection[0] != p0))
                    {
                        if (IsPointOnLineSegment(p2, p3, p0, 0.001))
                        {
                            intersection.AddIntersectionPoint(p0);
                        }
                    }
                    if (intersection.PointsCount < 2)
                    {
                        if (IsPointOnLineSegment(p2, p3, p1, 0.001))
                        {
                            intersection.AddIntersectionPoint(p1);
                        }
                    }
                }
                if(intersection.PointsCount == 1)
                    intersection.relation = SegmentsRelation.ContainsPoint;
                return intersection;
            }
            // A negative parameter along the second segment means no contact; the empty
            // intersection is returned.
            if ((numerator_for_sa < 0F) == denominator_is_positive)
            {
                // segments do not intersect
                return intersection; 
            }

            float numerator_for_sb = dx23 * b - dy23 * a;
            if (denominator == 0 && numerator_for_sa != 0D)
            {
                return intersection; // no intersection
            }
            // a is the parameter along the first segment and sb the parameter along the second;
            // both must lie in [0,1].
            a = numerator_for_sb / denominator;
            float sb = numerator_for_sa / denominator;
            if (a < 0F || a > 1F || sb < 0F || sb > 1F)
            {
                return intersection; 
            }
            // The crossing point is taken along the first segment.
            intersection.AddIntersectionPoint(new Vector2(p0.x + (a * dx01), p0.y + (a * dy01)));

            // A crossing within 1e-5 of either segment's start or end (in parameter terms) counts
            // as ContainsPoint rather than a proper crossing. This is how callers tell touching
            // from cutting.
            var epsilon = 1e-5f;
            if (Mathf.Abs(sb - 1) <= epsilon || Mathf.Abs(sb) <= epsilon || Mathf.Abs(a - 1) <= epsilon || Mathf.Abs(a) <= epsilon)
            {
                intersection.relation = SegmentsRelation.ContainsPoint;
            }

            return intersection;
        }

        /// <summary>
        /// Single-point segment intersection used by the polygon scans. Collinear cases return the
        /// first endpoint of the second segment found on the first. Crossings are accepted slightly
        /// past the segment ends.
        /// </summary>
        public static bool GetLineSegmentsIntersection(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, out Vector2 intersectionPoint)
        {
            // Lets the parameters reach from -0.001 to 1.001, so crossings lost to float rounding
            // at shared vertices still count.
            float EPS = 0.001f;
            float a, b;
            float dx01 = p1.x - p0.x;
            float dy01 = p1.y - p0.y;
            float dx23 = p3.x - p2.x;
            float dy23 = p3.y - p2.y;
			intersectionPoint = new Vector2(0, 0);

            float denominator = dx01 * dy23 - dx23 * dy01;
            // Exactly parallel: reports p2 when it lies on the first segment, otherwise p3 when it
            // does, otherwise no contact.
            if (denominator == 0F)
            {
                // are they collinear?
                if (IsPointOnLineSegment(p0, p1, p2, 0.001))
                {
                    intersectionPoint.Set(p2.x, p2.y);
                    return true;
                }
                else if (IsPointOnLineSegment(p0, p1, p3, 0.001))
                {
                    intersectionPoint.Set(p3.x, p3.y);
                    return true;
                }
                return false;
            }
            bool denominator_is_positive = denominator > 0;
            a = p0.x - p2.x;
            b = p0.y - p2.y;
            float numerator_for_sa = dx01 * b - dy01 * a;
            if (numerator_for_sa == 0D)
            {
                // must they be collinear at this point?  find points
                if (IsPointOnLineSegment(p0, p1, p2, 0.001))
                {
                    intersectionPoint.Set(p2.x, p2.y);
                    return true;
                }
                else if (IsPointOnLineSegment(p0, p1, p3, 0.001))
                {
                    intersectionPoint.Set(p3.x, p3.y);
                    return true;
                }
                return false;
            }
            if ((numerator_for_sa < 0F) == denominator_is_positive)
            {
                return false;
            }

            float numerator_for_sb = dx23 * b - dy23 * a;
            if (denominator == 0 && numerator_for_sa != 0)
            {
                return false;
            }

            float sa = numerator_for_sb / denominator;
            float sb = numerator_for_sa / denominator;

			// For (0,0)-(1,0) against a segment crossing at x = 1.0005, sa is 1.0005, which is
			// within 1 + EPS, so the crossing is accepted.
			if(sa < -EPS || sa > 1 + EPS || sb < -EPS || sb > 1 + EPS)
            {
                return false;
            }

            intersectionPoint.x = p0.x + sa * dx01;
            intersectionPoint.y = p0.y + sa * dy01;

            // generate the intersection point
            return true;
        }

        /// <summary>
        /// Projects both 3D lines onto the x/z plane and keeps only the relation, dropping the
        /// parameters.
        /// </summary>
        public static LineRelation GetLineIntersection(Line line1, Line line2, out Vector2 intersectionPoint, float epsilon = 0)
        {
            return GetLineIntersection(v2Fromv3(line1.p0), v2Fromv3(line1.p1), v2Fromv3(line2.p0), v2Fromv3(line2.p1), out intersectionPoint, epsilon).Item1;
        }
        /// <summary>
        /// Returns the relation of the two lines and the intersection parameters along each line
        /// </summary>
        public static (LineRelation,float,float) GetLineIntersection(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, out Vector2 intersectionPoint, float epsilon = 0)
        {
            // Intersects infinite lines rather than segments. The returned sa and sb are unclamped
            // parameters along the first and second line, so values outside [0,1] mean the
            // crossing lies beyond that segment.
            float a, b;
            float dx01 = p1.x - p0.x;
            float dy01 = p1.y - p0.y;
            float dx23 = p3.x - p2.x;
            float dy23 = p3.y - p2.y;
            intersectionPoint = new Vector2(0, 0);

            // With the default epsilon of 0, only exact zeros count as parallel or collinear.
            float denominator = dx01 * dy23 - dx23 * dy01;
            a = p0.x - p2.x;
            b = p0.y - p2.y;
            float numerator_for_sa = dx01 * b - dy01 * a;
            // A zero direction cross plus p2 on the first line means the lines coincide; the
            // parameters are returned as 0.
            if (Mathf.Abs(denominator) <= epsilon && Mathf.Abs(numerator_for_sa) <= epsilon)
            {
                return (LineRelation.Collinear, 0, 0);
            }

            float numerator_for_sb = dx23 * b - dy23 * a;
            // Parallel but not coincident lines never meet.
            if (Mathf.Abs(denominator) <= epsilon)
            {
                return (LineRelation.DoNotIntersects, 0, 0);
            }
            // For (0,0)-(2,0) and (1,1)-(1,3), sa = 0.5 and sb = -0.5. The point (1,0) is
            // therefore on the first segment but before the start of the second.
            float sa = numerator_for_sb / denominator;
            float sb = numerator_for_sa / denominator;

            intersectionPoint.x = p0.x + sa * dx01;
            intersectionPoint.y = p0.y + sa * dy01;

            return (LineRelation.Intersects, sa, sb);
        }
        /// <summary>
        /// Returns the two edges that meet at a vertex, each as [vertex, neighbour], wrapping
        /// around at index 0 and at the last index. The polygon needs at least two points.
        /// </summary>
        public static List<List<IntPoint>> GetPolygonEdgesForPointIndex(IList<IntPoint> polygon, int nearestPointIndex)
        {
            var result = new List<List<IntPoint>>();
            if (nearestPointIndex == 0)
            {
                result.Add(new List<IntPoint>() { polygon[nearestPointIndex], polygon[polygon.Count - 1] });
                result.Add(new List<IntPoint>() { polygon[nearestPointIndex], polygon[nearestPointIndex + 1] });
            }
            else if (nearestPointIndex == polygon.Count - 1)
            {
                result.Add(new List<IntPoint>() { polygon[nearestPointIndex], polygon[nearestPointIndex - 1] });
                result.Add(new List<IntPoint>() { polygon[nearestPointIndex], polygon[0] });
            }
            else
            {
                result.Add(new List<IntPoint>() { polygon[nearestPointIndex], polygon[nearestPointIndex - 1] });
                result.Add(new List<IntPoint>() { polygon[nearestPointIndex], polygon[nearestPointIndex + 1] });
            }

            return result;
        }

        public static bool CheckIntersections(Line line1, Line line2)
		{
			Vector3 intersection;
			return CheckIntersections(line1, line2, out intersection);
        }
		/// <summary>
		/// Projects both lines onto x/z, uses the tolerant segment test, and returns the hit at
		/// height 0, or Vector3.zero when there is no hit.
		/// </summary>
		public static bool CheckIntersections(Line line1, Line line2, out Vector3 intersection)
		{
			Vector2 point;
			if (GetLineSegmentsIntersection(new Vector2(line1.p0.x, line1.p0.z),
										   new Vector2(line1.p1.x, line1.p1.z), 
										   new Vector2(line2.p0.x, line2.p0.z), 
										   new Vector2(line2.p1.x, line2.p1.z), 
										   out point))
			{
				intersection = new Vector3(point.x, 0, point.y);
				return true;
			}
			intersection = Vector3.zero;
			return false;
        }

		/// <summary>
		/// Walks edges (0,1), (1,2), … and finally the closing edge (n-1,0), returning the first
		/// crossing found. The polygon needs at least one point.
		/// </summary>
		public static bool GetPolygonIntersectionWithLine(IList<Vector2> polygon, Vector2 start, Vector2 end, out Vector2 intersectionPoint)
		{
			var prevPoint = polygon[0];
			var currPoint = default(Vector2);
            intersectionPoint = default(Vector2);
			for(var i=1; i<polygon.Count; i++)
			{
				currPoint.Set(polygon[i].x, polygon[i].y);
				if(GetLineSegmentsIntersection(start, end, prevPoint, currPoint, out intersectionPoint))
				{
					return true;
                }
                prevPoint = currPoint;
            }
			// The closing edge is tested separately after the loop, so the polygon list does not
			// repeat its first point.
			currPoint.Set(polygon[0].x, polygon[0].y);
			if (GetLineSegmentsIntersection(start, end, prevPoint, currPoint, out intersectionPoint))
			{
				return true;
            }
			return false;
        }
        /// <summary>
        /// Collects crossings of the segment with every edge. A crossing is skipped only if it
        /// equals the point found on the edge just before it. This drops the duplicate produced
        /// when the line passes through a shared vertex.
        /// </summary>
        public static bool GetPolygonIntersectionWithLine(IList<Vector2> polygon, Vector2 start, Vector2 end, List<Vector2> intersectionPoints,bool polygonClosed = true)
		{
			var prevPoint = polygon[0];
			var currPoint = default(Vector2);
			var lastPoint = default(Vector2);
			var intersection = default(Vector2);
			for (var i = 1; i < polygon.Count; i++)
			{
				currPoint.Set(polygon[i].x, polygon[i].y);
				if (GetLineSegmentsIntersection(start, end, prevPoint, currPoint, out intersection))
				{
					// Only the immediately preceding hit is compared, so the same point reached
					// through non-adjacent edges is kept twice.
					if(intersectionPoints.Count == 0 || (intersectionPoints.Count > 0 && lastPoint != intersection))
						intersectionPoints.Add(intersection);
					lastPoint = intersection;
                }
                prevPoint = currPoint;
            }
			if (polygonClosed)
			{
				currPoint.Set(polygon[0].x, polygon[0].y);
				if (GetLineSegmentsIntersection(start, end, prevPoint, currPoint, out intersection))
				{
					if (intersectionPoints.Count == 0 || (intersectionPoints.Count > 0 && lastPoint != intersection))
						intersectionPoints.Add(intersection);
				}
            }
			return intersectionPoints.Count > 0;
        }

		/// <summary>
		/// IntPoint variant that computes in float and returns the first crossing.
		/// </summary>
		public static bool GetPolygonIntersectionWithLine(IList<IntPoint> polygon, IntPoint start, IntPoint end, out IntPoint intersectionPoint)
		{
			var prevPoint = new Vector2(polygon[0].X, polygon[0].Y);
			var currPoint = default(Vector2);
			var intersection = default(IntPoint);
			Vector2 intersectionP;
            var starty = new Vector2(start.X, start.Y);
            var endy = new Vector2(end.X, end.Y);

            for (var i = 1; i < polygon.Count; i++)
			{
				currPoint.Set(polygon[i].X, polygon[i].Y);				
				if (GetLineSegmentsIntersection(starty, endy, prevPoint, currPoint, out intersectionP))
				{
					// The cast to int truncates toward zero, so 3.7 becomes 3 and -3.7 becomes -3.
					intersection.X = (int)intersectionP.x;
					intersection.Y = (int)intersectionP.y;
					intersectionPoint = intersection;
					return true;
                }
                prevPoint = currPoint;
            }
            currPoint.Set(polygon[0].X, polygon[0].Y);
            if (GetLineSegmentsIntersection(starty, endy, prevPoint, currPoint, out intersectionP))
            {
                intersection.X = (int)intersectionP.x;
                intersection.Y = (int)intersectionP.y;
                intersectionPoint = intersection;
                return true;
            }
            intersectionPoint = new IntPoint();
            return false;
        }
        /// <summary>
        /// Collects only collinear overlaps, that is, intersections that return two points.
        /// Single-point crossings are ignored, so the list holds the ends of shared stretches
        /// between the segment and the polygon's edges.
        /// </summary>
        public static bool GetPolygonOverlapIntersectionWithLine(IList<IntPoint> polygon, IntPoint start, IntPoint end, List<IntPoint> intersectionPoints, bool polygonClosed = true)
        {
            var prevPoint = IntPointAdapterV2D(polygon[0]);
            var currPoint = default(Vector2);
            var lastPoint = default(Vector2);
            var starty = IntPointAdapterV2D(start);
            var endy = IntPointAdapterV2D(end);
            var intersectionP = default(Vector2);
			Vector2[] intersectionsP;
			var debug = false;
            for (var i = 1; i < polygon.Count; i++)
            {
                currPoint.Set(polygon[i].X, polygon[i].Y);

                    intersectionsP = GetLineSegmentsIntersectionExpermental(starty, endy, prevPoint, currPoint);
					if (intersectionsP != null && intersectionsP.Length > 1 && debug)
					{
						Debug.DrawLine(v3Fromv2(starty, 0), v3Fromv2(endy, 0), Color.blue, 5, false);
						Debug.DrawLine(v3Fromv2(prevPoint, 10f), v3Fromv2(currPoint, 10f), Color.red, 5, false);
						Debug.DrawLine(v3Fromv2(intersectionsP[0], 5f), v3Fromv2(intersectionsP[1], 5f), Color.green, 5, false);
                    }
                    // Each overlap's two points are added in reverse order, and a point equal to
                    // the last one added is skipped. This keeps consecutive overlaps joined
                    // without repeats.
                    if (intersectionsP != null && intersectionsP.Length > 1)
                    {
                        // Iterating from the last point pairs the overlap's end with the start of
                        // the next, so adjacent overlaps share a point that is stored once.
                        for (var j = intersectionsP.Length - 1; j >= 0; j--)
                        {
                            intersectionP = intersectionsP[j];
                            if (intersectionPoints.Count == 0 || (intersectionPoints.Count > 0 && lastPoint != intersectionP))
                                intersectionPoints.Add(new IntPoint(intersectionP.x, intersectionP.y));
                            lastPoint = intersectionP;
                        }

                    }
                prevPoint = currPoint;
            }
            if (polygonClosed)
            {
                currPoint.Set(polygon[0].X, polygon[0].Y);
                intersectionsP = GetLineSegmentsIntersectionExpermental(starty, endy, prevPoint, currPoint);
                if (intersectionsP != null && intersectionsP.Length > 1)
                {
                    Debug.DrawLine(v3Fromv2(starty, 0), v3Fromv2(endy, 0), Color.blue, 5, false);
                    Debug.DrawLine(v3Fromv2(prevPoint, 10f), v3Fromv2(currPoint, 10f), Color.red, 5, false);
                    Debug.DrawLine(v3Fromv2(intersectionsP[0], 5f), v3Fromv2(intersectionsP[1], 5f), Color.green, 5, false);
                }
                if (intersectionsP != null && intersectionsP.Length > 1)
                {
                    for (var j = intersectionsP.Length - 1; j >= 0; j--)
                    {
                        intersectionP = intersectionsP[j];
                        if (intersectionPoints.Count == 0 || (intersectionPoints.Count > 0 && lastPoint != intersectionP))
                            intersectionPoints.Add(new IntPoint(intersectionP.x, intersectionP.y));
                        lastPoint = intersectionP;
                    }

                }
            }
            return intersectionPoints.Count > 0;
        }


        /// <summary>
        /// Generic first-hit scan with the same edge order as the Vector2 overload: (0,1) …
        /// (n-1,0).
        /// </summary>
        public static bool GetPolygonIntersectionWithLine<T>(IList<T> polygon, T start, T end, PointAdapter<T, Vector2> pointAdapter, out Vector2 intersectionPoint)
		{
			var prevPoint = pointAdapter(polygon[0]);			
			var currPoint = default(Vector2);
			var intersection = default(Vector2);
			intersectionPoint = default(Vector2);
			var starty = pointAdapter(start);
			var endy = pointAdapter(end);
			for (var i = 1; i < polygon.Count; i++)
			{
				currPoint = pointAdapter(polygon[i]);
				if (GetLineSegmentsIntersection(starty, endy, prevPoint, currPoint, out intersection))
				{
					intersectionPoint = intersection;
					return true;
                }
                prevPoint = currPoint;
            }
			currPoint = pointAdapter(polygon[0]);
			if (GetLineSegmentsIntersection(starty, endy, prevPoint, currPoint, out intersection))
			{
				intersectionPoint = intersection;
				return true;
            }
			return false;
        }

		/// <summary>
		/// Appends every contact point, including both ends of collinear overlaps, to the caller's
		/// list without clearing it. The return value reflects everything in the list, including
		/// entries that were there before the call.
		/// </summary>
		public static bool GetPolygonIntersectionWithLineNoAlloc<T>(IList<T> polygon, T start, T end, PointAdapter<T, Vector2> pointAdapter, bool includeStartAndEndAsIntersectionPoints, ref List<Vector2> intersectionPoints)
		{
            var prevPoint = pointAdapter(polygon[0]);
            var currPoint = default(Vector2);
            var starty = pointAdapter(start);
			var endy = pointAdapter(end);
			// -1 because its closed polygon
			prevPoint = pointAdapter(polygon[polygon.Count - 1]);
            // Unlike the first-hit scans, this loop starts with the closing edge (n-1,0) and then
            // goes (0,1), (1,2) ….
            for (var i = 0; i < polygon.Count; i++)
            {
                currPoint = pointAdapter(polygon[i]);
                var pointsArray = GetLineSegmentsIntersectionExpermental(starty, endy, prevPoint, currPoint);
                if (pointsArray != null)
				{
					for(var j=0; j<pointsArray.Length; j++)
					{
						// When endpoints are excluded, contact points equal to the segment's own
						// start or end are dropped, so only contacts strictly between them remain.
						if (!includeStartAndEndAsIntersectionPoints && (pointsArray[j] == starty || pointsArray[j] == endy))
							continue;
						intersectionPoints.Add(pointsArray[j]);
                    }
                }
                prevPoint = currPoint;
            }
			return intersectionPoints.Count > 0;
        }
        /// <summary>
        /// Allocating wrapper: creates a new list and returns it through the out parameter.
        /// </summary>
        public static bool GetPolygonIntersectionWithLine<T>(IList<T> polygon, T start, T end, PointAdapter<T,Vector2> pointAdapter, bool includeStartAndEndAsIntersectionPoints, out List<Vector2> intersectionPoints)
        {
			intersectionPoints = new List<Vector2>();
            return GetPolygonIntersectionWithLineNoAlloc(polygon, start, end, pointAdapter, includeStartAndEndAsIntersectionPoints, ref intersectionPoints);
        }

        /// <summary>
        /// Scans every edge with GetSegmentsIntersection and records each contact except a touch at
        /// the segment's own endpoints. A null list still gives the boolean answer.
        /// </summary>
        public static bool GetPolygonIntersectionWithLine<T>(IList<T> polygon, T start, T end, PointAdapter<T,Vector2> pointAdapter, bool includeStartAndEndAsIntersectionPoints, ref List<SegmentsIntersection> intersections)
		{
		    var prevPoint = pointAdapter(polygon[0]);
		    var currPoint = default(Vector2);
			var returnIntersections = intersections != null;
			var starty = pointAdapter(start);
			var endy = pointAdapter(end);
			var ret = false;
			// -1 because its closed polygon
			prevPoint = pointAdapter(polygon[polygon.Count - 1]);
			for (var i = 0; i < polygon.Count; i++)
		    {
		        currPoint = pointAdapter(polygon[i]);
				var r = GetSegmentsIntersection(starty, endy, prevPoint, currPoint);
				var rRelation = r.relation;
				if (rRelation != SegmentsRelation.DoNotIntersects)
				{
					// Keeps proper crossings and overlaps. A ContainsPoint is kept only when its
					// point is more than 0.01 from both segment endpoints, so a segment starting
					// on the boundary is not counted as hitting it.
					if(rRelation != SegmentsRelation.ContainsPoint || (!((r[0] - starty).sqrMagnitude < 0.0001f) && !((r[0] - endy).sqrMagnitude < 0.0001f)))
                    {
						// List.Contains prevents adding an intersection equal to one already
						// recorded, as decided by SegmentsIntersection's equality.
						if (returnIntersections && !intersections.Contains(r))
							intersections.Add(r);
						ret = true;
                    }
		        }
		        prevPoint = currPoint;
		    }
		    return ret;
        }

        /// <summary>
        /// Tests each polyline segment, projected to x/z, against the polygon and returns the first
        /// hit.
        /// </summary>
        public static bool GetPolygonIntersectionWithPolyLine(IList<Vector2> polygon, IList<Vector3> polyline, out Vector3 intersectionPoint)
		{
			Vector2 point;
			for (var i = 0; i < polyline.Count - 1; i++)
			{
				if(GetPolygonIntersectionWithLine(polygon, v2Fromv3(polyline[i]), v2Fromv3(polyline[i + 1]),out point))
                {
					// The hit's height is taken from the midpoint of the segment that was hit, not
					// interpolated at the crossing.
					intersectionPoint = v3Fromv2(point, Vector3.Lerp(polyline[i], polyline[i + 1], 0.5f).y);
					return true;
                }
            }
			intersectionPoint = Vector3.zero;
			return false;
        }

        /// <summary>
        /// Projects P onto AB and clamps to the ends. For A(0,0), B(10,0), P(4,3): dot = 40, |AB|²
        /// = 100, t = 0.4, result (4,0). When A equals B the division is 0/0, giving NaN.
        /// </summary>
        public static Vector2 GetClosestPointOnLineSegment(Vector2 A, Vector2 B, Vector2 P)
        {
            Vector2 AP = P - A;       //Vector from A to P   
            Vector2 AB = B - A;       //Vector from A to B  

            float magnitudeAB = AB.sqrMagnitude;     //Magnitude of AB vector (it's length squared)     
            float ABAPproduct = Vector2.Dot(AP, AB);    //The DOT product of a_to_p and a_to_b     
            // distance is the projection parameter t: t < 0 clamps to A and t > 1 clamps to B.
            float distance = ABAPproduct / magnitudeAB; //The normalized "distance" from a to your closest point  

            Vector2 closestPoint;
            if (distance < 0)     //Check if P projection is over vectorAB     
            {
                closestPoint = A;

            }
            else if (distance > 1)
            {
                closestPoint = B;

            }
            else
            {
                closestPoint = A + AB * distance;
            }

            return closestPoint;
        }

        /// <summary>
        /// Returns true when the projection falls within the segment. A clamped projection returns
        /// false, with the nearer endpoint as closestPoint.
        /// </summary>
        public static bool GetClosestPointOnLineSegment(Vector2 A, Vector2 B, Vector2 P, out Vector2 closestPoint)
        {
            Vector2 AP = P - A;       //Vector from A to P                                                               
            Vector2 AB = B - A; ;       //Vector from A to B 
            float magnitudeAB = AB.sqrMagnitude;
            // A degenerate segment returns P itself and true, which avoids the 0/0 division.
            if (Mathf.Abs(magnitudeAB) < float.Epsilon) //Magnitude of AB vector (it's length squared)  
            {
                closestPoint = P;
                return true;
            }
            float ABAPproduct = Vector2.Dot(AP, AB); //The DOT product of a_to_p and a_to_b                     
            float distance = ABAPproduct / magnitudeAB; //The normalized "distance" from a to your closest point  
            if (distance < 0)     //Check if P projection is over vectorAB     
            {
                closestPoint = A;
                return false;
            }
            else if (distance > 1)
            {
                closestPoint = B;
                return false;
            }
            else
            {
                closestPoint = A + AB * distance;
                return true;
            }
        }
        /// <summary>
        /// Gets the closest point on line segment.
        /// </summary>
        /// <returns>True: closest point on line</returns>
        /// <returns>False: closest point outside line</returns>
        public static bool GetClosestPointOnLineSegment(Vector3 A, Vector3 B, Vector3 P, out Vector3 closestPoint)
        {
            // Thin wrapper that drops the scalar position.
            float scalarPosition;
            return GetClosestPointOnLineSegment(A, B, P, out closestPoint, out scalarPosition);
        }
        /// <summary>
        /// 3D overload that also reports the raw projection parameter, unclamped, so a caller can
        /// tell how far before or after the segment P projects.
        /// </summary>
        public static bool GetClosestPointOnLineSegment(Vector3 A, Vector3 B, Vector3 P, out Vector3 closestPoint, out float scalarPosition)
        {
            Vector3 AP = P - A;       //Vector from A to P                                                               
            Vector3 AB = B - A;       //Vector from A to B 
            float magnitudeAB = AB.sqrMagnitude;     //Magnitude of AB vector (it's length squared)  
            // For a zero-length segment the closest point is A, and the result is true only if P
            // is exactly A.
            if (magnitudeAB == 0) {
                closestPoint = A;
                scalarPosition = 0;
                return closestPoint == P;
            }
            float ABAPproduct = Vector3.Dot(AP, AB); //The DOT product of a_to_p and a_to_b                     
            float distance = ABAPproduct / magnitudeAB; //The normalized "distance" from a to your closest point  
            // The parameter is stored before clamping. For P beyond B it exceeds 1, even though
            // closestPoint becomes B.
            scalarPosition = distance;
            if (distance < 0)     //Check if P projection is over vectorAB     
            {
                closestPoint = A;
                return false;
            }
            else if (distance > 1)
            {
                closestPoint = B;
                return false;
            }
            else
            {
                closestPoint = A + AB * distance;
                return true;
            }
        }

        /// <summary>
        /// Returns the closest point over all edges, plus the closing edge when closed is set. A
        /// single point on an open polyline has no edges and returns Vector2.zero.
        /// </summary>
        public static Vector2 GetClosestPointOnPolyline<T>(IList<T> polygon, Vector2 point, PointAdapter<T,Vector2> pointAdapter, bool closed)
        {
            var edge = new Classes.Game.Builders.ConstructionBuilder.Additional.Edge();
            edge.start = pointAdapter(polygon[0]);
            Vector2 intersection,projection = default;
            float distance,distanceTemp;
            Vector2 closestPoint;
            distance = float.MaxValue;
            closestPoint = Vector2.zero;
            for (int i = 1;i < polygon.Count;i++)
            {
                edge.end = pointAdapter(polygon[i]);
                intersection = GetClosestPointOnLineSegment(edge.start, edge.end, point);
                projection = point - intersection;
                distanceTemp = projection.sqrMagnitude;
                // The strict > keeps the earliest edge when two edges are equally close.
                if (distance > distanceTemp)
                {
                    distance = distanceTemp;
                    closestPoint.Set(intersection.x, intersection.y);
                }
                edge.start = edge.end;
            }

            // Closing edge from the last vertex back to the first, checked only for closed shapes.
            if (closed)
            {
                edge.end = pointAdapter(polygon[0]);
                intersection = GetClosestPointOnLineSegment(edge.start, edge.end, point);
                projection = point - intersection;
                distanceTemp = projection.sqrMagnitude;
                if (distance > distanceTemp)
                {
                    distance = distanceTemp;
                    closestPoint.Set(intersection.x, intersection.y);
                }
            }
            return closestPoint;
        }

        /// <summary>
        /// Always includes the closing edge. The return value is true as soon as any edge yields a
        /// finite squared distance; it does not say whether the projection landed inside an edge.
        /// </summary>
        public static bool GetClosestPointOnPolygonArray(Vector2[] polygon, Vector2 point, out Vector2 closestPoint)
        {

            var edge = new Classes.Game.Builders.ConstructionBuilder.Additional.Edge();
            edge.start = polygon[0];
            Vector2 intersection, projection = default;
            float distance, distanceTemp;
            bool firstTemp;
            bool first;
            first = false;
            distance = float.MaxValue;
            distanceTemp = 0;
            closestPoint = Vector2.zero;
            for (int i = 1; i < polygon.Length; i++)
            {
                edge.end = polygon[i];
                firstTemp = GetClosestPointOnLineSegment(edge.start, edge.end, point, out intersection);
                projection = point - intersection;
                distanceTemp = projection.sqrMagnitude;
                if (distance > distanceTemp)
                {
                    distance = distanceTemp;
                    closestPoint.Set(intersection.x, intersection.y);
                    first = true;
                }
                edge.start = edge.end;
            }
            edge.end = polygon[0];
            firstTemp = GetClosestPointOnLineSegment(edge.start, edge.end, point, out intersection);
            projection = point - intersection;
            distanceTemp = projection.sqrMagnitude;
            if (distance > distanceTemp)
            {
                distance = distanceTemp;
                closestPoint.Set(intersection.x, intersection.y);
                first = true;
            }
            // first tells whether any candidate replaced the initial float.MaxValue, not whether
            // the closest point is a projection rather than an endpoint.
            return first;
        }
        /// <summary>
        /// Generic closest point on the closed polygon's outline. It works in the same way as the
        /// array version, and pointCreator is accepted but not called.
        /// </summary>
        public static bool GetClosestPointOnPolygon<T>(IList<T> polygon, Vector2 point, out Vector2 closestPoint, PointAdapter<T,Vector2> pointAdapter, CreatePoint<T> pointCreator)
        {
            var edge = new Edge();
            edge.start = pointAdapter(polygon[0]);
            Vector2 intersection,projection = default;
            float distance,distanceTemp;
            bool firstTemp;
            bool first;
            first = false;
            distance = float.MaxValue;
            distanceTemp = 0;
            closestPoint = Vector2.zero;
            for (int i = 1;i < polygon.Count;i++)
            {
                edge.end = pointAdapter(polygon[i]);
                firstTemp = GetClosestPointOnLineSegment(edge.start, edge.end, point, out intersection);
                projection = point - intersection;
                distanceTemp = projection.sqrMagnitude;
                if (distance > distanceTemp)
                {
                    distance = distanceTemp;
                    closestPoint.Set(intersection.x, intersection.y);
                    first = true;
                }
                edge.start = edge.end;
            }
            edge.end = pointAdapter(polygon[0]);
            firstTemp = GetClosestPointOnLineSegment(edge.start,edge.end, point, out intersection);
            projection = point - intersection;
            distanceTemp = projection.sqrMagnitude;
            if (distance > distanceTemp)
            {
                distance = distanceTemp;
                closestPoint.Set(intersection.x, intersection.y);
                first = true;
            }
            return first;
        }

        /// <summary>
        /// IntPoint wrapper that runs the float search and converts the closest point back to
        /// IntPoint.
        /// </summary>
        public static bool GetClosestPointOnPolygon(IList<IntPoint> polygon, IntPoint point, out IntPoint closestPoint)
        {
            Vector2 conv;
            var result = GetClosestPointOnPolygon<IntPoint>(polygon, IntPointAdapterV2D(point), out conv, IntPointAdapterV2D,CreateIntPoint);
            closestPoint = new IntPoint(conv.x, conv.y);

			return result;
        }

        public static Vector2 GetClosestPointOnPolyline(IList<IntPoint> polygon, Vector2 point, bool closed)
        {
            return GetClosestPointOnPolyline<IntPoint>(polygon, point, IntPointAdapterV2D, closed);
        }

        public static bool GetClosestPointOnPolygon(IList<IntPoint> polygon, Vector2 point, out Vector2 closestPoint)
        {
            return GetClosestPointOnPolygon<IntPoint>(polygon, point, out closestPoint, IntPointAdapterV2D, CreateIntPoint);
        }       

        public static bool GetClosestPointOnPolygon(IList<Vector2> polygon, Vector2 point, out Vector2 closestPoint)
        {
            return GetClosestPointOnPolygon<Vector2>(polygon, point, out closestPoint, Vector2Adapter, CreateVector2);
        }        

        #region Adapters
        /// <summary>
        /// Stock adapters shared by all overloads. IntPoint X/Y map to Vector2 x/y, and
        /// Vector2Adapter is the identity.
        /// </summary>
        public static PointAdapter<IntPoint, Vector2> IntPointAdapterV2D = (p) => new Vector2(p.X, p.Y);
        /// <summary>
        /// Projects a world position to grid coordinates by rounding x and z. Mathf.RoundToInt
        /// sends halves to the even integer, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static PointAdapter<Vector3, IntPoint> Vector3AdapterIntPoint = (v) => new IntPoint(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.z));
        public static PointAdapter<Vector2, Vector2> Vector2Adapter = (v) => v;
        public static CreatePoint<IntPoint> CreateIntPoint = (x, y) => new IntPoint(x, y);
        public static CreatePoint<Vector2> CreateVector2 = (x, y) => new Vector2(x,y);
        #endregion
        /// <summary>
        /// Ground-plane projection: height is dropped and z becomes y.
        /// </summary>
        public static Vector2 v2Fromv3(this Vector3 v3)
        {
            return new Vector2(v3.x, v3.z);
        }
        /// <summary>
        /// Inverse of v2Fromv3: y becomes z, and the given height goes into Y.
        /// </summary>
        public static Vector3 v3Fromv2(this Vector2 v2, float Y = 0)
        {
            return new Vector3(v2.x, Y, v2.y);
        }

        /// <summary>
        /// Places an IntPoint on the ground plane at an integer height.
        /// </summary>
        public static Vector3 Vector3FromIntPoint(IntPoint intPoint, int y)
        {
            return new Vector3(intPoint.X, y, intPoint.Y);
        }

        #region GEOMETRY_CHECKS

        /// <summary>
        /// Reports only whether any edge of polygon2 crosses or touches an edge of polygon1. A
        /// polygon entirely inside the other returns false. Null polygons return false.
        /// </summary>
        public static bool IsPolygonsIntersects(IList<IntPoint> polygon1, IList<IntPoint> polygon2)
        {
            if(polygon1 == null || polygon2== null)
            {
                return false;
            }
            // polygon2 must have at least one point, because its first point seeds the edge walk.
            var prevPoint = polygon2[0];
            var currPoint = default(IntPoint);
            var intersectionPoint = default(IntPoint);

            for (var i = 1; i < polygon2.Count; i++)
            {
                currPoint = polygon2[i];
                if (GetPolygonIntersectionWithLine(polygon1, prevPoint, currPoint, out intersectionPoint))
                {
                    return true;
                }
                prevPoint = currPoint;
            }
            currPoint = polygon2[0];
            if (GetPolygonIntersectionWithLine(polygon1, prevPoint, currPoint, out intersectionPoint))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Generic edge-crossing test with an added guard, so empty polygons also return false.
        /// </summary>
        public static bool IsPolygonsIntersects<T>(IList<T> polygon1, IList<T> polygon2, PointAdapter<T,Vector2> pointAdapter)
        {
            if(polygon1 == null || polygon2== null || polygon1.Count == 0 || polygon2.Count == 0)
            {
                return false;
            }
            var prevPoint = polygon2[0];
            var currPoint = default(T);
            var intersectionPoint = default(Vector2);

            for (var i = 1; i < polygon2.Count; i++)
            {
                currPoint = polygon2[i];
                if (GetPolygonIntersectionWithLine(polygon1, prevPoint, currPoint,pointAdapter, out intersectionPoint))
                {
                    return true;
                }
                prevPoint = currPoint;
            }
            currPoint = polygon2[0];
            if (GetPolygonIntersectionWithLine(polygon1, prevPoint, currPoint,pointAdapter, out intersectionPoint))
            {
                return true;
            }
            return false;
        }

        public static bool IsPolygonsIntersects(IList<Vector2> polygon1, IList<Vector2> polygon2)
        {
            return IsPolygonsIntersects(polygon1, polygon2, Vector2Adapter);
        }

        /// <summary>
        /// Classifies every edge of polygon1 against polygon2 and combines the counts into one
        /// relation. Contains here means polygon1 lies inside polygon2, possibly sharing boundary.
        /// </summary>
        public static PolygonsRelation ArePolygonsIntersects<T>(IList<T> polygon1, IList<T> polygon2, PointAdapter<T, Vector2> pointAdapter, CreatePoint<T> pointCreator, IntersectionData intersectionData)
        {
            if (polygon1 == null || polygon2 == null)
            {
                return PolygonsRelation.DoNotIntersects;
            }

            if (polygon1.Count <= 1 || polygon2.Count <= 1)
            {
                return PolygonsRelation.DoNotIntersects;
            }
            var isOverlaping = false;
            var isIntersections = false;

            // Only nullness matters: a non-null IntersectionData turns off the early return on the
            // first crossing edge.
            var returnIntersections = intersectionData != null;

            LineAndPolygonRelation polRel;


            var lay = 0;
            var contains = 0;

            // Edges run from the previous vertex to the current one, so the first one examined is
            // the closing edge (n-1,0).
            var prevPoint = polygon1.Count - 1;
            prevPoint = polygon1.Count - 1;
            for (var i = 0; i < polygon1.Count; i++)
            {
                // Sampling uses a fixed gridStep of 1, so boundary-to-boundary edges are probed at
                // one-unit spacing.
                polRel = RelationBetweenLineAndPolygon(polygon2, polygon1[prevPoint], polygon1[i], pointAdapter, pointCreator, 1f);

                switch (polRel.relation)
                {
                    case PolygonAndLineRelation.Contains:
                        contains++;
                        break;
                    case PolygonAndLineRelation.Intersects:
                        isIntersections = true;
                        if (!returnIntersections)
                            return PolygonsRelation.Intersects;
                        break;
                    case PolygonAndLineRelation.LayOnEdge:
                        if (polRel.startOnEdge && polRel.endOnEdge)
                        {
                            lay++;
                        }
                        break;
                    case PolygonAndLineRelation.NotIntersects:
                        break;
                }

                if (polRel.overlaps)
                    isOverlaping = true;

				prevPoint = i;
            }

            // Every edge contained or lying along polygon2's boundary makes polygon1 enclosed. For
            // example, a square with three contained edges and one edge on the boundary gives 3 +
            // 1 = 4, which is Contains.
            if (contains + lay == polygon1.Count)
            {
                return PolygonsRelation.Contains;
            }

            if (isIntersections)
            {
                return PolygonsRelation.Intersects;
            }

            // Shared boundary with some edges inside polygon2 counts as Intersects. Shared
            // boundary with no edges inside is reported as Overlaps, meaning the polygons touch
            // along an edge.
            if (isOverlaping)
            {
                if (contains > 0)
                {
                    return PolygonsRelation.Intersects;
                }
                return PolygonsRelation.Overlaps;
            }

            return PolygonsRelation.DoNotIntersects;
        }
        /// <summary>
        /// For each edge of polygon2, gathers the collinear overlap points with polygon1's outline
        /// into its own list. Only non-empty lists are added. Null input returns false with an
        /// empty result list.
        /// </summary>
        public static bool PolygonsCommonEdges(IList<IntPoint> polygon1, IList<IntPoint> polygon2, out List<List<IntPoint>> edgesPoints)
        {
            edgesPoints = new List<List<IntPoint>>();
            if (polygon1 == null || polygon2 == null)
            {
                return false;
            }

            var prevPoint = polygon2[0];
            var currPoint = default(IntPoint);
            var returnVal = false;
			var overlap = false;
			List<IntPoint> temp;
            for (var i = 1; i < polygon2.Count; i++)
            {
                currPoint = polygon2[i];
                // A fresh list per edge keeps each edge's overlap points grouped separately in
                // edgesPoints.
                temp = new List<IntPoint>();
                overlap = GetPolygonOverlapIntersectionWithLine(polygon1, prevPoint, currPoint, temp);
                if (overlap)
                {
                    edgesPoints.Add(temp);
                }
                returnVal |= overlap;
                prevPoint = currPoint;
            }
            currPoint = polygon2[0];
            temp = new List<IntPoint>();
            overlap = GetPolygonOverlapIntersectionWithLine(polygon1, prevPoint, currPoint, temp);
            if (overlap)
            {
                edgesPoints.Add(temp);
            }
            returnVal |= overlap;
            return returnVal;
        }

        /// <summary>
        /// Closed-loop perimeter. It starts from the last point, so the closing segment is
        /// included; a unit square gives 4, not 3. An empty list throws from Last().
        /// </summary>
        public static float LengthOfPolyline(IList<Vector2> polyline)
		{
			var result = 0f;
			// Seeding with the last point makes the first iteration add the segment from the last
			// point to the first.
			var prevPoint = polyline.Last();
			Vector2 currPoint;
			for(var i=0; i<polyline.Count; i++)
			{
				currPoint = polyline[i];
				result += Vector2.Distance(prevPoint, currPoint);
				prevPoint = currPoint;
            }

			return result;
        }
        /// <summary>
        /// Open-path length over path nodes, measured on the ground plane only, so changes in
        /// height add nothing.
        /// </summary>
        public static float LengthOfPolyline(this IList<NodeInfo> polyline)
        {
            var prevPoint = (Vector3)polyline[0].position;
            var delta = default(Vector2);
            var result = 0f;

            for (var i = 1; i < polyline.Count; i++)
            {
                var currPoint = (Vector3)polyline[i].position;
                // Height is removed before measuring. A step from (0,0,0) to (3,10,4) adds 5.
                delta = v2Fromv3(currPoint - prevPoint);
                result += delta.magnitude;
                prevPoint = currPoint;
            }

            return result;
        }
		#endregion


		/// <summary>
		/// Snaps the min corner down (toLower) or to the nearest step, and always snaps the max
		/// corner to the nearest step. With step 5, xMin 7 and xMax 18, toLower gives 5 and 20.
		/// </summary>
		public static Rect SnapRectangle(Rect srcRect, bool toLower, float step)
		{
			var xStart = SnapScalar(srcRect.xMin, toLower, step);
			var yStart = SnapScalar(srcRect.yMin, toLower, step);
			var xEnd = SnapScalar(srcRect.xMax, false, step);
			var yEnd = SnapScalar(srcRect.yMax, false, step);

			return new Rect(xStart, yStart, xEnd - xStart, yEnd - yStart);
        }

		/// <summary>
		/// Smallest grid-aligned rectangle that encloses the source: mins are floored and maxes
		/// ceiled. With gridStep 2, x from 3 to 7 becomes 2 to 8.
		/// </summary>
		public static Rect SmallestRectangleOnGrid(Rect srcRect, float gridStep)
		{
			var xStart = Mathf.Floor(srcRect.xMin / gridStep) * gridStep;
			var yStart = Mathf.Floor(srcRect.yMin / gridStep) * gridStep;
			var xEnd = Mathf.Ceil(srcRect.xMax / gridStep) * gridStep;
			var yEnd = Mathf.Ceil(srcRect.yMax / gridStep) * gridStep;
			return new Rect(xStart, yStart, xEnd - xStart, yEnd - yStart);
		}

		/// <summary>
		/// Serializable min/max pair used as the bounds for random ranges. min is not checked to be
		/// at most max.
		/// </summary>
		[Serializable]
		public struct Range<T>
		{
			public T min;
			public T max;

			public Range(T min, T max)
			{
				this.min = min;
				this.max = max;
			}
		}

		/// <summary>
		/// Point factory and point conversion delegates that let one generic algorithm serve
		/// IntPoint, Vector2 and other point types.
		/// </summary>
		public delegate T CreatePoint<T>(float x,float y);
		public delegate J PointAdapter<T,J>(T p);
		public static Vector2 SnapPoint(Vector2 point, float step)
        {
			return SnapPoint(point, false, new Vector2(step, step));
        }
		public static Vector2 SnapPoint(Vector2 point, bool toLower,Vector2 step)
        {
			var result = point;
			result.x = SnapScalar(result.x, toLower, step.x);
			result.y = SnapScalar(result.y, toLower, step.y);
			return result;
        }
		public static Vector3 SnapPoint(Vector3 point, float step)
		{
			return SnapPoint(point, false, new Vector2(step, step));
		}
		/// <summary>
		/// Snaps only the ground-plane axes: step.x applies to x and step.y applies to z, and
		/// height is left unchanged.
		/// </summary>
		public static Vector3 SnapPoint(Vector3 point, bool toLower, Vector2 step)
		{
			var result = point;
			result.x = SnapScalar(result.x, toLower, step.x);
			result.z = SnapScalar(result.z, toLower, step.y);
			return result;
		}
		public static float SnapScalar(float scalar, float step)
        {
			return SnapScalar(scalar, false, step);
        }
		/// <summary>
		/// Floors to a multiple of step when toLower is set, otherwise rounds to the nearest
		/// multiple. With step 5, 12.6 becomes 10 when flooring and 15 when rounding (2.52 rounds
		/// to 3). A step of 0 divides by zero.
		/// </summary>
		public static float SnapScalar(float scalar, bool toLower, float step)
        {
			if (toLower)
			{
				return Mathf.Floor(scalar / step) * step;
			}
			else
			{
				return Mathf.Round(scalar / step) * step;
			}
        }
		/// <summary>
		/// The success flag of TryParseHtmlString is ignored, and the out value is returned either
		/// way.
		/// </summary>
		public static Color ColorFromHEX(string hexString)
        {
			Color color;
			ColorUtility.TryParseHtmlString(hexString, out color);
			return color;
        }
		/// <summary>
		/// Draws a closed outline in world space. The modulo index joins the last point back to the
		/// first.
		/// </summary>
		public static void DrawPoly(this IList<Vector3> polygon, Color color, float duration = 0f)
		{
			
            for (var i = 0; i < polygon.Count; i++)
			{
				var prevPoint = polygon[(i + 1) % polygon.Count];
				var currPoint = polygon[i];
				Debug.DrawLine(currPoint, prevPoint,color, duration);
			}
		}		

		/// <summary>
		/// Debug-draws a polygon at height Y. Unless flat is set, each vertex is raised by 0.2 more
		/// than the last, so overlapping edges stay distinguishable.
		/// </summary>
		public static void DrawPoly<T>(IList<T> polygon,float Y,Color? c,float duration,bool closed,PointAdapter<T,Vector2> pointAdapter,bool flat = false)
		{
			if(polygon.Count == 0)
			{
				return;
            }
			var prevPoint = pointAdapter(polygon[0]);
            var currPoint = default(Vector2);
			var currentPoint = new Vector3(prevPoint.x, Y, prevPoint.y);
            var nextPoint = default(Vector3);
			var derivationstep = 0.2f;
            var j = 1;
            var v = 0;
			Color color;

            for (j = 1; j < polygon.Count; j++)
			{
				currPoint = pointAdapter(polygon[j]);
				// With four points and flat off, the drawn vertices sit at Y+0.2, Y+0.4 and Y+0.6.
				// The closing edge ends at Y+0.8 above the first point, so the outline does not
				// rejoin itself visually.
				nextPoint.Set(currPoint.x,Y+(flat ? 0 : j * derivationstep), currPoint.y);
				if (c == null)
				{
					if (v == colors.Length)
					{
						v = 0;
					}
					color = colors[v++];
				}
				else
				{
					color = c.Value;
				}
				Debug.DrawLine(currentPoint, nextPoint, color, duration, false);

				currentPoint = nextPoint;
			}
            if (closed)
            {
                currPoint = pointAdapter(polygon[0]);
                nextPoint.Set(currPoint.x, Y + (flat ? 0 : j * derivationstep), currPoint.y);
				if (c == null)
				{

					if (v == colors.Length)
					{
						v = 0;
					}
					// After a wrap the next index would be 0, and index 0 is the first edge's
					// colour. Bumping to 1 keeps the closing edge a different colour from the
					// first edge.
					if (v == 0)
					{
						v = 1;
					}
					color = colors[v++];
				}
				else
				{
					color = c.Value;
				}
				Debug.DrawLine(currentPoint, nextPoint, color, duration, false);
			}
		}

		public static void DrawPoly(IList<IntPoint> polygon, float Y, Color? c, float duration, bool closed, bool flat = false)
		{
			DrawPoly<IntPoint>(polygon, Y, c, duration, closed, IntPointAdapterV2D,flat);
		}

		public static void DrawPoly(this IList<Vector2> polygon, float Y, Color c, float duration, bool closed, bool flat = false)
		{
			DrawPoly<Vector2>(polygon, Y, c, duration, closed, Vector2Adapter, flat);
		}

		public static void DrawPoly(IList<IntPoint[]> polygonSegments, float Y, Color c, float duration)
		{            
			if (polygonSegments == null)
			{
				return;
			}
			var realSegmentStart = default(Vector3);
			var realSegmentEnd = default(Vector3);
            for (var i = 0; i < polygonSegments.Count; i++)
			{
				var segment = polygonSegments[i];

                realSegmentStart.Set((float)segment[0].X, Y, (float)segment[0].Y);
                realSegmentEnd.Set((float)segment[1].X, Y, (float)segment[1].Y);
			}
		}
        #region Polygon convertion
        /// <summary>
        /// Maps each point through the adapter, keeping order and count. A null list or null
        /// adapter returns null instead of throwing.
        /// </summary>
        public static List<V> ConvertPoints<T, V>(this IList<T> sourceArray, PointAdapter<T, V> pointAdapter)
        {
            if (sourceArray == null || pointAdapter == null)
            {
                return null;
            }

            var destArray = new List<V>(sourceArray.Count);
            for (var i = 0; i < sourceArray.Count; i++)
            {
                destArray.Add(pointAdapter(sourceArray[i]));
            }

            return destArray;
        }        

		/// <summary>
		/// Index of the vertex nearest to p by squared distance. The first of several equally near
		/// vertices wins, and an empty polyline returns -1.
		/// </summary>
		public static int FindNearestPolylinePointIndex(IList<IntPoint> polyline, IntPoint p)
		{
			var nearestPointIndex = -1;
			var minimalDistance = float.MaxValue;

			for (var i = 0; i < polyline.Count; i++)
			{
				var distance = Mathf.Pow(polyline[i].X - p.X, 2) + Mathf.Pow(polyline[i].Y - p.Y, 2);

				if (minimalDistance > distance)
				{
					minimalDistance = distance;
					nearestPointIndex = i;
				}
			}

			return nearestPointIndex;
		}

		#endregion

		#region RANDOM_POLYLINE_GENERATION

		/// <summary>
		/// Places six vertices every 60° around the centre, counter-clockwise in a y-up frame,
		/// starting at angle 0. Radius 10 about (0,0) starts at (10,0), then about (5,8.66).
		/// </summary>
		public static T[] GenerateHexagon<T>(T center, float radius, PointAdapter<T,Vector2> pointAdapter, CreatePoint<T> pointCreator)
        {
            var result = new T[6];
			var centerV2 = pointAdapter(center);
			for (var i = 0; i < 6; i++)
			{
				result[i] = pointCreator(centerV2.x + radius * Mathf.Cos(i * 60 * Mathf.Deg2Rad),
										 centerV2.y + radius * Mathf.Sin(i * 60 * Mathf.Deg2Rad));
			}
			return result;
        }
		public static IntPoint[] GenerateHexagon(IntPoint center,float radius)
        {
			return GenerateHexagon(center, radius, IntPointAdapterV2D, CreateIntPoint);
        }

        /// <summary>
        /// Builds segmentsCount+1 points. Each step has a random length and an angle measured from
        /// startAngle, not from the previous segment. Passing the returned angle array back in
        /// replays the same directions; lengths stay random.
        /// </summary>
        public static T[] GenerateRandomPolyline<T>(T startPosition, float startAngle, Range<float> segmentLength, Range<float> angle, int segmentsCount,PointAdapter<T,Vector2> pointAdapter,CreatePoint<T> pointCreator, float[] sourceAnglesSequence, out float[] randomAnglesSequence)
        {
            var points = new List<T>();
            var currentPosition = pointAdapter(startPosition);
            var currentDelta = new IntPoint();
            points.Add(startPosition);

            // Supplied angles are used only when there is exactly one per segment; otherwise fresh
            // random angles fill a new array.
            var useSourceAngles = true;

            if (sourceAnglesSequence == null)
            {
                sourceAnglesSequence = new float[segmentsCount];
                useSourceAngles = false;
            }
            else
            {
                if (sourceAnglesSequence.Length != segmentsCount)
                {
                    sourceAnglesSequence = new float[segmentsCount];
                    useSourceAngles = false;
                }
            }

            for (var segmentIndex = 0; segmentIndex < segmentsCount; segmentIndex++)
            {
                float distance = UnityEngine.Random.Range(segmentLength.min, segmentLength.max);

                float pointAngle;
                if (useSourceAngles)
                {
                    pointAngle = sourceAnglesSequence[segmentIndex];
                }
                else
                {
                    pointAngle = UnityEngine.Random.Range(angle.min, angle.max);
                    sourceAnglesSequence[segmentIndex] = pointAngle;
                }
                // Each step is rounded to whole units even for Vector2 output, so every point
                // stays at an integer offset from the start. A length of 5 at 30° gives (4,2).
                currentDelta.X = Mathf.RoundToInt(distance * Mathf.Cos((pointAngle + startAngle) * Mathf.Deg2Rad));
                currentDelta.Y = Mathf.RoundToInt(distance * Mathf.Sin((pointAngle + startAngle) * Mathf.Deg2Rad));

                currentPosition.x += currentDelta.X;
                currentPosition.y += currentDelta.Y;

                points.Add(pointCreator(currentPosition.x, currentPosition.y));
            }

            // Hands back the angles actually used, either the caller's array or the newly
            // generated one.
            randomAnglesSequence = sourceAnglesSequence;
            return points.ToArray();
        }
        public static IntPoint[] GenerateRandomPolyline(IntPoint startPosition, float startAngle, Range<float> segmentLength, Range<float> angle, int segmentsCount, float[] sourceAnglesSequence, out float[] randomAnglesSequence)
        {
            return GenerateRandomPolyline(startPosition, startAngle, segmentLength, angle, segmentsCount, IntPointAdapterV2D, CreateIntPoint, sourceAnglesSequence, out randomAnglesSequence);
        }

        public static Vector2[] GenerateRandomPolyline(Vector2 startPosition, float startAngle, Range<float> segmentLength, Range<float> angle, int segmentsCount, float[] sourceAnglesSequence, out float[] randomAnglesSequence)
        {
            return GenerateRandomPolyline(startPosition, startAngle, segmentLength, angle, segmentsCount, Vector2Adapter, CreateVector2, sourceAnglesSequence, out randomAnglesSequence);
        }

        #endregion

        #region POLYGON_OFFSET
        /// <summary>
        /// Offsets a closed polygon with Clipper using mitered joins. A positive offset grows the
        /// polygon and a negative one shrinks it. Only the first resulting polygon is returned.
        /// </summary>
        public static List<IntPoint> OffsetPolygon(IList<IntPoint> polygon,float offset,bool snapPoints = false,bool drawDebugInfo = false)
        {
            var result = new List<List<IntPoint>>();
            // The miter limit passed to the constructor (2) is replaced by the MiterLimit of 5 set
            // just after. 0.25 is the arc tolerance.
            var clperOffset = new ClipperOffset(2, 0.25);
            clperOffset.AddPath(polygon as List<IntPoint>, JoinType.jtMiter, EndType.etClosedPolygon);
            clperOffset.MiterLimit = 5;
            clperOffset.Execute(ref result, offset);
            if (drawDebugInfo)
            {
                DrawPoly(polygon, 5f, Color.magenta, 5f, true);
            }
            // If the offset removes the polygon entirely, result is empty and indexing it throws.
            // When the offset splits it, only the first piece is kept.
            var offseted = result[0];

            // Snapping floors each coordinate to a multiple of 5 in place inside result[0], which
            // is the list returned. X = 13 becomes 10, and -3 becomes -5.
            if (snapPoints)
            {
                for (int i = 0; i < offseted.Count; i++)
                {
                    var orig = offseted[i];
                    orig.X = (long)SnapScalar(offseted[i].X, true, 5);
                    orig.Y = (long)SnapScalar(offseted[i].Y, true, 5);
                    offseted[i] = orig;
                }
            }
            return result[0];
        }
        #endregion

        /// <summary>
        /// Decides winding by majority vote over the turn at each vertex: left turns count +1, and
        /// right or straight turns count -1. Fewer than three points, or a tie, gives Unknown.
        /// </summary>
        public static PolygonDirection PointsDirection(this IList<Vector2> points)
		{
			var direction = 0;

			int p2;
			int p3;
			float cross;
			var count = points.Count;

            if (count < 3)
            {
                return PolygonDirection.Unknown;
            }

            for (var p1 = 0; p1 < count; p1++)
            {
                p2 = (p1 + 1) % count;
                p3 = (p1 + 2) % count;
                // Cross product of the edge into the middle vertex and the edge out of it. For
                // (0,0),(1,0),(1,1) it is 1·1 - 0·0 = 1, a left turn.
                cross = (points[p2].x - points[p1].x) * (points[p3].y - points[p2].y) - (points[p2].y - points[p1].y) * (points[p3].x - points[p2].x);
                if (cross > 0)
                    direction += 1;
                else
                    direction -= 1;
            }

            // A square listed (0,0),(1,0),(1,1),(0,1) has four left turns, so the total is +4 and
            // the result is Count_Clockwise.
            if (direction < 0)
                return PolygonDirection.Clockwise;
            else if (direction > 0)
                return PolygonDirection.Count_Clockwise;
            else
                return PolygonDirection.Unknown;
        }

        /// <summary>
        /// Chains two-point segments into one polyline, consuming the caller's list. Used segments
        /// are removed, and any that do not connect to the chain stay in the list.
        /// </summary>
        public static List<IntPoint> CreatePolyline(List<IntPoint[]> segments, bool segmentsHaveDifferentOrientation)
        {
            var firstIndex = -1;
            IntPoint[] firstSegment = null;

            // The chain starts at the first segment whose start point is not the end of any other
            // segment. This check uses stored orientation only, even when reversed segments are
            // allowed.
            for (var i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                var hasConnection = true;
                for (var j = 0; j < segments.Count; j++)
                {
                    if (j != i)
                    {
                        var checkSegment = segments[j];
                        if (segment[0] == checkSegment[1])
                        {
                            hasConnection = false;
                            break;
                        }
                    }
                }
                if (hasConnection)
                {
                    firstIndex = i;
                    firstSegment = segment;
                    break;
                }
            }

            var result = new List<IntPoint>();
            // From the head, repeatedly appends the segment starting where the chain ends, or,
            // when orientations differ, one ending there, whose start is then used. For
            // [(B,C),(A,B)] the head is (A,B), and the result is A, B, C.
            if (firstIndex != -1)
            {
                var created = 1;
                var toCreate = segments.Count;
                result.AddRange(firstSegment);
                segments.RemoveAt(firstIndex);

                IntPoint currPointInPolyline = result[1];
                // The loop stops once the number of chained segments reaches the original count,
                // or when a full pass finds no segment that connects.
                for (var i = 0; i < segments.Count; i++)
                {
                    if (segments[i][0] == currPointInPolyline)
                    {
                        currPointInPolyline = segments[i][1];
                        result.Add(currPointInPolyline);
                        segments.RemoveAt(i);
                        if (++created == toCreate)
                        {
                            break;
                        }
                        // Resetting i to -1 restarts the scan from index 0 after each removal,
                        // because the next matching segment may sit before the current position.
                        i = -1;
                    }
					else if(segmentsHaveDifferentOrientation && segments[i][1] == currPointInPolyline)
					{
						currPointInPolyline = segments[i][0];
                        result.Add(currPointInPolyline);
                        segments.RemoveAt(i);
                        if (++created == toCreate)
                        {
                            break;
                        }
                        i = -1;
                    }
                }

                return result;
            }
            else
            {
                // No head exists when every start is also some end, for example a closed loop. The
                // list order is then trusted: each start point plus the last segment's end point,
                // and the list is cleared.
                for (var i = 0; i < segments.Count; i++)
                {
                    result.Add(segments[i][0]);
                }
                result.Add(segments[segments.Count - 1][1]);
                segments.Clear();

                return result;
            }
        }

        #region POLYGON_HAS_EDGE_INTERSECTION
        /// <summary>
        /// Self intersecting simple - polygon is self intersecting by its own point.
        /// It must't iterse by its edges so this method won't work for complex polygons
        /// </summary>
        public static bool IsPolygonSelfIntersectingSimple<T>(List<T> polygon, PointAdapter<T, Vector2> pointAdapter)
        {
            var p1 = default(Vector2);
            var p2 = default(Vector2);

            // Compares every pair of vertices with exact Vector2 equality, in O(n²). A polygon
            // that repeats its first point at the end therefore counts as self-intersecting.
            for (var i = 0; i < polygon.Count; i++)
            {
                p1 = pointAdapter(polygon[i]);
                for (var j = i + 1; j < polygon.Count; j++)
                {
                    p2 = pointAdapter(polygon[j]);

                    if (p1 == p2)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        public static bool IsPolygonSelfintersectingSimple(List<IntPoint> polygon)
        {
            return IsPolygonSelfIntersectingSimple(polygon, IntPointAdapterV2D);
		}
		public static bool IsPolygonSelfintersectingSimple(List<Vector2> polygon)
		{
			return IsPolygonSelfIntersectingSimple(polygon, Vector2Adapter);
		}
        #endregion

		/// <summary>
		/// Shifts one edge sideways by distance and slides its two endpoints along the neighbouring
		/// sides, so those sides keep their direction. edgeIndex names the edge ending at that
		/// vertex, as in PolygonContainsPoint. A negative index or null polygon does nothing.
		/// </summary>
		public static void MovePolygonEdge<T>(this List<T> polygon, int edgeIndex, float distance, PointAdapter<T, Vector2> pointAdapter, CreatePoint<T> pointCreator)
		{
			if (polygon == null || edgeIndex < 0)
			{
				return;
			}
			// Edge k runs from vertex k-1 to vertex k, wrapping at 0. The neighbours on either
			// side are the vertex before the start and the vertex after the end.
			var edgeStartIndex = edgeIndex == 0 ? polygon.Count - 1 : edgeIndex - 1;
			var edgeEndIndex = edgeIndex;
			var prevPointIndex = edgeStartIndex == 0 ? polygon.Count - 1 : edgeStartIndex - 1;
			var nextPointIndex = edgeEndIndex == polygon.Count - 1 ? 0 : edgeEndIndex + 1;

			var prevSide = pointAdapter(polygon[edgeStartIndex]) - pointAdapter(polygon[prevPointIndex]);
			var nextSide = pointAdapter(polygon[edgeEndIndex]) - pointAdapter(polygon[nextPointIndex]);
			var edge = pointAdapter(polygon[edgeEndIndex]) - pointAdapter(polygon[edgeStartIndex]);
			var normal = NormalForVector(edge, true);

			// Moving the edge by distance along its normal moves each endpoint along its side by
			// distance/sin(angle). At a right angle sin is 1, so the side changes length by
			// exactly distance.
			var angle = Vector2.Angle(edge, prevSide);
			var prevSideDelta = distance / Mathf.Sin(angle * Mathf.Deg2Rad);
			angle = Vector2.Angle(edge * -1f, nextSide);
			var nextSideDelta = distance / Mathf.Sin(angle * Mathf.Deg2Rad);

			// A side pointing along the edge's left normal would grow in the wrong direction, so
			// its change is negated. Both endpoints then move to the same side of the edge.
			if (Vector2.Dot(prevSide, normal) > 0)
			{
				prevSideDelta *= -1;
			}
			if (Vector2.Dot(nextSide, normal) > 0)
			{
				nextSideDelta *= -1;
			}

			// Each endpoint is rebuilt from its outer neighbour along the side direction at the
			// new length. For the square (0,0),(1,0),(1,1),(0,1) with edgeIndex 1 and distance 1,
			// the bottom edge moves to y = -1.
			var newPrevSide = prevSide.normalized * (prevSide.magnitude + prevSideDelta);
			var newNextSide = nextSide.normalized * (nextSide.magnitude + nextSideDelta);
			var prevPoint = pointAdapter(polygon[prevPointIndex]);
			var nextPoint = pointAdapter(polygon[nextPointIndex]);
			polygon[edgeStartIndex] = pointCreator(prevPoint.x + newPrevSide.x, prevPoint.y + newPrevSide.y);
			polygon[edgeEndIndex] = pointCreator(nextPoint.x + newNextSide.x, nextPoint.y + newNextSide.y);
		}
		public static void MovePolygonEdge(List<IntPoint> polygon, int edgeIndex, float distance)
		{
			// IntPoint variant rounds the moved endpoints to the nearest integer.
			MovePolygonEdge<IntPoint>(polygon, edgeIndex, distance, IntPointAdapterV2D, (x, y) => new IntPoint(Mathf.RoundToInt(x), Mathf.RoundToInt(y)));
		}
		public static void MovePolygonEdge(List<Vector2> polygon, int edgeIndex, float distance)
		{
			MovePolygonEdge<Vector2>(polygon, edgeIndex, distance, Vector2Adapter, CreateVector2);
		}

		/// <summary>
		/// Parses text shaped like Vector3.ToString, such as "(1.5, 2, 3)". Missing components
		/// become 0 and extra ones are ignored. An empty string throws from float.Parse.
		/// </summary>
		public static Vector3 StringToVector3(string sVector)
		{
			if (sVector.StartsWith("(") && sVector.EndsWith(")"))
			{
				sVector = sVector.Substring(1, sVector.Length - 2);
			}
			// Leading spaces after each comma are accepted because float.Parse allows surrounding
			// whitespace by default.
			var values = sVector.Split(',');
			return new Vector3(values.Length >= 1 ? float.Parse(values[0]) : 0,
							   values.Length >= 2 ? float.Parse(values[1]) : 0,
							   values.Length >= 3 ? float.Parse(values[2]) : 0);
		}

        /// <summary>
        /// Shoelace formula with the absolute value taken, so the area is the same for either
        /// winding. A square of side 2 sums to 8 and gives 4.
        /// </summary>
        public static float AreaOfPolygon<T>(IList<T> polygon, PointAdapter<T,Vector2> pointAdapter)
        {
            var result = 0.0f;
            var count = polygon.Count;
            for (int i = 0; i < count; i++)
            {
                var p1 = pointAdapter(polygon[i]);
                var p2 = pointAdapter(polygon[(i + 1) % count]);
                float dp = p1.x * p2.y - p1.y * p2.x;
                result += dp;
            }
            return Mathf.Abs(result) / 2F;
        }
        public static float AreaOfPolygon(IList<IntPoint> polygon)
        {
            return AreaOfPolygon(polygon, IntPointAdapterV2D);
        }
        public static float AreaOfPolygon(IList<Vector2> polygon)
        {
            return AreaOfPolygon(polygon, Vector2Adapter);
        }
                
        /// <summary>
        /// Moves point onto the sphere of the given radius around anchor, along the anchor-to-point
        /// direction. If point equals anchor, normalized returns zero and the result is anchor
        /// itself.
        /// </summary>
        public static Vector3 ConstrainDistance(Vector3 point, Vector3 anchor, float distance)
        {
            Vector3 constrainedPoint = (point - anchor).normalized * distance + anchor;
            return constrainedPoint;
        }

        /// <summary>
        /// Area-weighted centroid by the shoelace method over edges j→i. The signs of the area and
        /// the moments cancel, so winding does not matter. For the square (0,0),(2,0),(2,2),(0,2)
        /// it returns (1,1).
        /// </summary>
        public static Vector2 GetCentroid(IList<Vector2> points)
        {
            float accumulatedArea = 0.0f;
            float centerX = 0.0f;
            float centerY = 0.0f;
            
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                float temp = points[i].x * points[j].y - points[j].x * points[i].y;
                accumulatedArea += temp;
                centerX += (points[i].x + points[j].x)*temp;
                centerY += (points[i].y + points[j].y)*temp;
            }
            
            if (Math.Abs (accumulatedArea) < 1E-7f)
            {
                return Vector2.zero;  // Avoid division by zero
            }
            // accumulatedArea holds twice the signed area, so multiplying by 3 gives the 6A
            // denominator of the centroid formula.
            accumulatedArea *= 3f;
            return new Vector2(centerX / accumulatedArea, centerY / accumulatedArea);
        }
        #region Math
        /// <summary>
        /// The z component of the 3D cross product. It is positive when b lies counter-clockwise
        /// from a; (1,0) with (0,1) gives 1.
        /// </summary>
        public static float CrossProduct2D(Vector2 a, Vector2 b)
        {
            return (a.x * b.y) - (b.x * a.y);
        }
        #endregion

        #region Circles
        /// <summary>
        /// Returns the segment-circle crossing nearest to lineStart, or false when there is none.
        /// </summary>
        public static bool GetClosestLineCircleIntersection(Vector2 circleCenter,float radius, Vector2 lineStart, Vector2 lineEnd, out Vector2 closesIntersectionPoint)
        {
            var count = GetLineCircleIntersections(circleCenter, radius, lineStart, lineEnd, out var intersection1, out var intersection2);
            if(count == 1)
            {
                closesIntersectionPoint = intersection1;
                return true;
            }
            if(count == 2)
            {
                // Select a correct intersection point.
                var delta = intersection1 - lineStart;
                var distanceFromStart = delta.sqrMagnitude;

                delta = intersection2 - lineStart;
                var distanceFromEnd = delta.sqrMagnitude;

                if (distanceFromStart < distanceFromEnd)
                    closesIntersectionPoint = intersection1;
                else
                {
                    closesIntersectionPoint = intersection2;
                }
                return true;
            }
            closesIntersectionPoint = Vector2.zero;
            return false;
        }

        // Returns the number of intersections of the segment with the circle
        public static int GetLineCircleIntersections(Vector2 circleCenter, float radius, Vector2 point1, Vector2 point2, out Vector2 intersection1, out Vector2 intersection2)
        {
            // Solves |point1 + t·d - center|² = r² for t. Only roots with t in [0,1] lie on the
            // segment; 0, 1 or 2 such points are returned.
            intersection1 = Vector2.zero;
            intersection2 = Vector2.zero;

            var EPSILON = 0.0000001f;

            Vector2 direction = point2 - point1;
            var lineMangitude = direction.sqrMagnitude;
            // Despite the names, this is the linear coefficient b = 2·d·(point1 - center) and the
            // next line is c = |point1 - center|² - r². The true discriminant is b² - 4ac,
            // computed on the line after.
            var discriminant = 2 * (direction.x * (point1.x - circleCenter.x) + direction.y * (point1.y - circleCenter.y));
            var intersectRadius = (point1.x - circleCenter.x) * (point1.x - circleCenter.x) + (point1.y - circleCenter.y) * (point1.y - circleCenter.y) - radius * radius;
            var discriminant2 = discriminant * discriminant - 4 * lineMangitude * intersectRadius;

            // A zero-length segment or a negative discriminant means no crossing. Both outputs
            // stay zero.
            if (lineMangitude <= EPSILON || discriminant2 < 0)
            {
                return 0;
            }

            // zero means the line is tangent
            var circleLineCrossingFactor = 0f;
            // An exactly zero discriminant is a tangent, with the single root t = -b/(2a).
            if (discriminant2 == 0)
            {
                circleLineCrossingFactor = -discriminant / (2 * lineMangitude);
                if (Mathf.Abs(circleLineCrossingFactor) > 1)
                {
                    return 0;
                }
                intersection1 = new Vector2(point1.x + circleLineCrossingFactor * direction.x, point1.y + circleLineCrossingFactor * direction.y);
                return 1;
            }

            var count = 0;

            // The larger root goes into intersection1 first. For centre (0,0), r 5, segment
            // (-10,0)-(10,0): a = 400, b = -400, disc = 40000, so t = 0.75 gives (5,0) here and t
            // = 0.25 gives (-5,0) next.
            circleLineCrossingFactor = (-discriminant + Mathf.Sqrt(discriminant2)) / (2 * lineMangitude);
            if (circleLineCrossingFactor >= 0 && circleLineCrossingFactor <= 1)
            {
                intersection1 = new Vector2(point1.x + circleLineCrossingFactor * direction.x, point1.y + circleLineCrossingFactor * direction.y);
                count++;
            }

            // The second root fills intersection1 if the first root fell outside the segment, so
            // intersection1 always holds a point when the count is at least 1.
            circleLineCrossingFactor = (-discriminant - Mathf.Sqrt(discriminant2)) / (2 * lineMangitude);
            if (circleLineCrossingFactor >= 0 && circleLineCrossingFactor <= 1)
            {
                if (count == 0)
                {
                    intersection1 = new Vector2(point1.x + circleLineCrossingFactor * direction.x, point1.y + circleLineCrossingFactor * direction.y);
                }
                else
                {
                    intersection2 = new Vector2(point1.x + circleLineCrossingFactor * direction.x, point1.y + circleLineCrossingFactor * direction.y);
                }
                count++;
            }

            return count;
        }

        /// <summary>
        /// Counts a segment-circle crossing only when it lies on the arc's side of the chord from
        /// arcStart to arcEnd. Clockwise arcs take positive cross products, and other arcs take
        /// zero or negative.
        /// </summary>
        public static bool ArcIntersectsLineSegment(Vector2 arcStart, Vector2 arcEnd,Circle.Data circle, Vector2 p1, Vector2 p2)
        {
            int c = GetLineCircleIntersections(circle.center, circle.radius, p1, p2, out Vector2 intersection1, out Vector2 intersection2);
            // The side test runs even when there are no crossings, but its result matters only
            // behind the c > 0 and c > 1 checks below.
            bool pointIsOnTheRightSideOfArc = CrossProduct2D(arcEnd - arcStart, intersection1 - arcStart) > 0;
            pointIsOnTheRightSideOfArc = circle.direction == Circle.Direction.CW ? pointIsOnTheRightSideOfArc : !pointIsOnTheRightSideOfArc;
            if (c > 0 && pointIsOnTheRightSideOfArc)
            {
                return true;
            }
            pointIsOnTheRightSideOfArc = CrossProduct2D(arcEnd - arcStart, intersection2 - arcStart) > 0;
            pointIsOnTheRightSideOfArc = circle.direction == Circle.Direction.CW ? pointIsOnTheRightSideOfArc : !pointIsOnTheRightSideOfArc;
            if (c > 1 && pointIsOnTheRightSideOfArc)
            {
                return true;
            }
            return false;
        }
#endregion
    }
}
