using System;
using UnityEngine;
using System.Collections.Generic;
using ClipperLib;
using TrafficSystem;
using Math = System.Math;
using Object = System.Object;

public static class PolygonScan
{
	public static bool drawDebugInfo = false;

	public struct PolyPoint
	{
		public long x;
		public long y;

		public bool visited;
		public bool touched;
		public int visitedCount;

		public IntPoint intPoint
		{
			get
			{
				return new IntPoint(this.x, this.y);
			}
		}

		public PolyPoint(long x, long y)
		{
			this.x = x;
			this.y = y;
			visited = false;
			touched = false;
			visitedCount = 0;
		}

		public PolyPoint(IntPoint p)
		{
			x = p.X;
			y = p.Y;
			visited = false;
			touched = false;
			visitedCount = 0;
		}
		
		public PolyPoint(Vector2 v2)
		{
			x = (long)v2.x;
			y = (long)v2.y;
			visited = false;
			touched = false;
			visitedCount = 0;
		}

		public static bool operator ==(PolyPoint a, PolyPoint b)
		{
			return a.x == b.x && a.y == b.y;
		}

		public static bool operator !=(PolyPoint a, PolyPoint b)
		{
			return a.x != b.x || a.y != b.y;
		}

		public static bool operator ==(PolyPoint a, IntPoint b)
		{
			return a.x == b.X && a.y == b.Y;
		}

		public static bool operator !=(PolyPoint a, IntPoint b)
		{
			return a.x != b.X || a.y != b.Y;
		}

		public override bool Equals(Object obj)
		{
			if (obj == null)
				return false;

			if (obj is PolyPoint)
			{
				PolyPoint p = (PolyPoint)obj;
				return (x == p.x) && (y == p.y);
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}



	public static List<List<ISegment<Vector2>>> FindPolygonGroups(List<ISegment<Vector2>> segments)
	{
		if (segments == null)
			return null;
		if (segments.Count == 0)
			return null;

		List<List<ISegment<Vector2>>> simplePolygons = new List<List<ISegment<Vector2>>>();
		List<List<IntPoint>> polygons = new List<List<IntPoint>>();

		List<ISegment<Vector2>> segs = new List<ISegment<Vector2>>(segments);

		List<ISegment<Vector2>> newPolygon = new List<ISegment<Vector2>>();
		newPolygon.Add(segs[0]);
		simplePolygons.Add(newPolygon);

		List<IntPoint> newPolygon2 = new List<IntPoint>();
		newPolygon2.Add(segs[0].startPoint);
		newPolygon2.Add(segs[0].endPoint);
		segs.RemoveAt(0);
		polygons.Add(newPolygon2);

		List<IntPoint> currentPolygon = newPolygon2;
		List<ISegment<Vector2>> currentSimplePolygon = newPolygon;

		while (true)
		{
			bool foundNextLineSegment = false;

			for (int i = 0; i < segs.Count; i++)
			{
				ISegment<Vector2> segment = segs[i];
				if (currentPolygon.Contains(segment.startPoint))
				{
					currentPolygon.Add(segment.endPoint);
					foundNextLineSegment = true;
				}
				else if (currentPolygon.Contains(segment.endPoint))
				{
					currentPolygon.Add(segment.startPoint);
					foundNextLineSegment = true;
				}
				if (foundNextLineSegment)
				{
					currentSimplePolygon.Add(segment);
					segs.RemoveAt(i);
					break;
				}
			}

			if (!foundNextLineSegment)
			{
				if (segs.Count == 0)
					break;

				List<ISegment<Vector2>> simplePolygon = new List<ISegment<Vector2>>();
				simplePolygon.Add(segs[0]);
				simplePolygons.Add(simplePolygon);

				List<IntPoint> polygon = new List<IntPoint>();
				polygon.Add(segs[0].startPoint);
				polygon.Add(segs[0].endPoint);
				polygons.Add(polygon);
				segs.RemoveAt(0);

				currentPolygon = polygon;
				currentSimplePolygon = simplePolygon;
			}
		}

		return simplePolygons;
	}


	public static List<ISegment<Vector2>> ExcludeDeadEnds(List<ISegment<Vector2>> segments)
	{
		for (int i = 0; i < segments.Count; i++)
		{
			ISegment<Vector2> segment = segments[i];
			bool connectedAtStart = false;
			bool connectedAtEnd = false;
			if (segment != null)
			{
				for (int j = 0; j < segments.Count; j++)
				{
					if (i != j)
					{
						ISegment<Vector2> segment2 = segments[j];
						if (segment2 != null)
						{
							if (!connectedAtStart)
							{
								if (segment.startPoint == segment2.startPoint || segment.startPoint == segment2.endPoint)
								{
									connectedAtStart = true;
								}
							}

							if (!connectedAtEnd)
							{
								if (segment.endPoint == segment2.startPoint || segment.endPoint == segment2.endPoint)
								{
									connectedAtEnd = true;
								}
							}

							if (connectedAtStart && connectedAtEnd)
								break;
						}
					}
				}

				if (!connectedAtStart || !connectedAtEnd)
				{
					IntPoint connectedPoint;
					if (connectedAtStart)
						connectedPoint = segment.startPoint;
					else
						connectedPoint = segment.endPoint;
					List<int> foundConnectedSegments = new List<int>();
					IList<ISegment<Vector2>> connectedLineSegments = FindPolyline(segments, i, connectedPoint, ref foundConnectedSegments);
					if (connectedLineSegments != null || foundConnectedSegments.Count > 0)
					{
						for (int k = 0; k < foundConnectedSegments.Count; k++)
						{
							segments[foundConnectedSegments[k]] = null;
						}
					}
					if (foundConnectedSegments.Count == segments.Count)
						break;
					i = 0;
				}
			}
		}

		for (int i = segments.Count - 1; i >= 0; i--)
		{
			if (segments[i] == null)
				segments.RemoveAt(i);
		}

		return segments;
	}



	private static IList<ISegment<Vector2>> FindPolyline(List<ISegment<Vector2>> segments, int lastSegmentIndex, IntPoint lastConnectedPoint, ref List<int> segmentIndexes)
	{
		List<ISegment<Vector2>> lines = new List<ISegment<Vector2>>();
		lines.Add(segments[lastSegmentIndex]);
		if (segmentIndexes != null)
		{
			segmentIndexes.Add(lastSegmentIndex);
		}

		IntPoint nextConnection = lastConnectedPoint;
		IntPoint point = lastConnectedPoint;
		int nextIndex = -1;

		while (true)
		{
			int connectionCount = 0;
			for (int i = 0; i < segments.Count; i++)
			{
				if (i != lastSegmentIndex)
				{
					ISegment<Vector2> segment = segments[i];
					if (segment != null)
					{
						if (segment.startPoint == point)
						{
							connectionCount++;

							if (connectionCount > 1)
							{
								break;
							}
							lines.Add(segment);

							nextConnection = segment.endPoint;
							nextIndex = i;
							if (segmentIndexes != null)
								segmentIndexes.Add(i);
						}
						else if (segment.endPoint == point)
						{
							connectionCount++;

							if (connectionCount > 1)
							{
								break;
							}
							lines.Add(segment);

							nextConnection = segment.startPoint;
							nextIndex = i;
							if (segmentIndexes != null)
								segmentIndexes.Add(i);
						}
					}
				}
			}

			if (connectionCount > 1)
			{
				lines.RemoveAt(lines.Count - 1);
				if (segmentIndexes != null)
					segmentIndexes.RemoveAt(segmentIndexes.Count - 1);
				return lines;
			}
			else if (connectionCount == 0)
			{
				return null;
			}

			point = nextConnection;
			lastSegmentIndex = nextIndex;
		}
	}



	public static IList<IntPoint> FindClosedPolygon(List<ISegment<Vector2>> segments, out bool closed)
	{
		closed = false;
		if (segments == null || (segments != null && segments.Count == 0))
		{
			return null;
		}

		IList<IntPoint> innerPolyline = GrahamScane.GrahamScanCompute(segments);

		ISegment<Vector2> currentSegment = segments[0].Clone();
		currentSegment.startPoint = innerPolyline[0];

		Color debugRenderingColor;
		Vector3 debugRenderingP1 = new Vector3();
		Vector3 debugRenderingP2 = new Vector3();

		List<ISegment<Vector2>> virtualEdges = new List<ISegment<Vector2>>();
		List<ISegment<Vector2>> unusedSegmentsClone = new List<ISegment<Vector2>>(segments);

		for (int i = 1; i <= innerPolyline.Count; i++)
		{
			currentSegment.endPoint = innerPolyline[i == innerPolyline.Count ? 0 : i];

			int segmentIndex = 0;
			bool valid = false;
			while (segmentIndex != -1)
			{
				segmentIndex = GrahamScane.IndexOfLineSegment(unusedSegmentsClone, currentSegment);

				if (segmentIndex != -1)
				{
					unusedSegmentsClone.RemoveAt(segmentIndex);
					valid = true;
				}
			}

			if (valid)
			{
				debugRenderingColor = Color.green;
			}
			else
			{
				debugRenderingColor = Color.red;
				virtualEdges.Add(currentSegment.Clone());
			}
			debugRenderingP1.Set(currentSegment.startPoint.X, 5f + i * 1.5f, currentSegment.startPoint.Y);
			debugRenderingP2.Set(currentSegment.endPoint.X, 5f + i * 1.5f, currentSegment.endPoint.Y);

			if (drawDebugInfo)
				Debug.DrawLine(debugRenderingP1, debugRenderingP2, debugRenderingColor, 3f, false);

			currentSegment.startPoint = currentSegment.endPoint;
		}

		for (int i = 0; i < unusedSegmentsClone.Count; i++)
		{
			ISegment<Vector2> illegalSegment = unusedSegmentsClone[i];
			debugRenderingP1.Set(illegalSegment.startPoint.X, 5f + i * 0.5f, illegalSegment.startPoint.Y);
			debugRenderingP2.Set(illegalSegment.endPoint.X, 5f + i * 0.5f, illegalSegment.endPoint.Y);
			if (drawDebugInfo)
				Debug.DrawLine(debugRenderingP1, debugRenderingP2, Color.magenta, 3f, false);
		}
		
		if (virtualEdges.Count > 0)
		{
			List<List<IntPoint>> resolvedEdges = ResolveVirtualEdges(unusedSegmentsClone, virtualEdges);

			if (resolvedEdges.Count != virtualEdges.Count)
			{
				Debug.Log("Resolving of virtual edges fucked up");
				Debug.Log("resolvedEdges.Count = " + resolvedEdges.Count);
				Debug.Log("virtualEdges.Count = " + virtualEdges.Count);
			}

			int addOffset = 0;

			int nextIndex;
			int edgeIndex = 0;

			currentSegment.startPoint = innerPolyline[0];

			List<IntPoint> newPoly = new List<IntPoint>(innerPolyline);
			bool allEdgesResolved = true;
			for (int i = 1; i <= innerPolyline.Count; i++)
			{
				if (i == innerPolyline.Count)
					nextIndex = 0;
				else
					nextIndex = i;
				currentSegment.endPoint = innerPolyline[nextIndex];
				
				if (GrahamScane.IndexOfLineSegment(segments, currentSegment) == -1)
				{
					List<IntPoint> resolvedEdge = resolvedEdges[edgeIndex];
					int segmentStartIndex = i - 1;
					if (resolvedEdge != null)
					{
						if (resolvedEdge[0] != currentSegment.startPoint)
						{
							resolvedEdge.Reverse();
						}

						if (nextIndex > segmentStartIndex)
						{
							newPoly.RemoveRange(segmentStartIndex + addOffset, 2);
						}
						else
						{
							newPoly.RemoveAt(newPoly.Count - 1);
							resolvedEdge.RemoveAt(resolvedEdge.Count - 1);
						}
						
						newPoly.InsertRange(segmentStartIndex + addOffset, resolvedEdge);

						addOffset += resolvedEdge.Count - 2;
					}
					else
					{
						allEdgesResolved = false;
					}
					
					edgeIndex++;
				}

				currentSegment.startPoint = currentSegment.endPoint;
			}
			closed = allEdgesResolved;
			return newPoly;
		}

		closed = true;
		return innerPolyline;
	}

	private static List<List<IntPoint>>  ResolveVirtualEdges(IList<ISegment<Vector2>> unusedEdges, IList<ISegment<Vector2>> virtualEdges)
	{
		List<PolyPoint[]> allEdges = new List<PolyPoint[]>(unusedEdges.Count);
		for (int i = 0; i < unusedEdges.Count; i++)
		{
			PolyPoint[] foundEdge = new PolyPoint[2];
			foundEdge[0] = new PolyPoint(unusedEdges[i].startPoint);
			foundEdge[1] = new PolyPoint(unusedEdges[i].endPoint);
			allEdges.Add(foundEdge);
		}

		List<List<IntPoint>> newEdges = new List<List<IntPoint>>();

		for (int i = 0; i < virtualEdges.Count; i++)
		{
			IntPoint edgeStart = virtualEdges[i].startPoint;
			IntPoint edgeEnd = virtualEdges[i].endPoint;

			List<List<PolyPoint>> connectingPaths = FindPointsConnection(edgeStart, edgeEnd, allEdges);
			
			float currentSmallestPolyLentgh = float.MaxValue;
			int currentSmallestPolyIndex = -1;

			for (int j = 0; j < connectingPaths.Count; j++)
			{
				float polyLength = PolygonLength(connectingPaths[j], true);

				if (polyLength < currentSmallestPolyLentgh)
				{
					currentSmallestPolyLentgh = polyLength;
					currentSmallestPolyIndex = j;
				}
			}

			if (currentSmallestPolyIndex != -1)
			{
				List<PolyPoint> currentlySmallest = connectingPaths[currentSmallestPolyIndex];
				
				PolyPoint firstPoint = currentlySmallest[0];
				currentlySmallest = currentlySmallest.GetRange(1, currentlySmallest.Count - 1);
				currentlySmallest.Add(firstPoint);

				newEdges.Add(PolyPointListToIntPointList(currentlySmallest));
			}
			else
			{
				newEdges.Add(null);
			}
		}

		return newEdges;
	}

	public static List<List<IntPoint[]>> FindPolygonGroups(List<IntPoint[]> segments)
	{
		if (segments == null)
			return null;
		if (segments.Count == 0)
			return null;

		List<List<IntPoint[]>> simplePolygons = new List<List<IntPoint[]>>();
		List<List<IntPoint>> polygons = new List<List<IntPoint>>();

		List<IntPoint[]> segs = new List<IntPoint[]>(segments);

		List<IntPoint[]> newPolygon = new List<IntPoint[]>();
		newPolygon.Add(segs[0]);
		simplePolygons.Add(newPolygon);

		List<IntPoint> newPolygon2 = new List<IntPoint>();
		newPolygon2.AddRange(segs[0]);
		segs.RemoveAt(0);
		polygons.Add(newPolygon2);

		List<IntPoint> currentPolygon = newPolygon2;
		List<IntPoint[]> currentSimplePolygon = newPolygon;

		while (true)
		{
			bool foundNextLineSegment = false;

			for (int i = 0; i < segs.Count; i++)
			{
				IntPoint[] segment = segs[i];
				if (currentPolygon.Contains(segment[0]))
				{
					currentPolygon.Add(segment[1]);
					foundNextLineSegment = true;
				}
				else if (currentPolygon.Contains(segment[1]))
				{
					currentPolygon.Add(segment[0]);
					foundNextLineSegment = true;
				}
				if (foundNextLineSegment)
				{
					currentSimplePolygon.Add(segment);
					segs.RemoveAt(i);
					break;
				}
			}

			if (!foundNextLineSegment)
			{
				if (segs.Count == 0)
					break;
				
				List<IntPoint[]> simplePolygon = new List<IntPoint[]>();
				simplePolygon.Add(segs[0]);
				simplePolygons.Add(simplePolygon);

				List<IntPoint> polygon = new List<IntPoint>();
				polygon.AddRange(segs[0]);
				polygons.Add(polygon);
				segs.RemoveAt(0);

				currentPolygon = polygon;
				currentSimplePolygon = simplePolygon;
			}
		}

		return simplePolygons;
	}







	public static List<List<IntPoint>> FindClosedPolygon(List<IntPoint[]> segments, out bool closed)
	{
		closed = false;
		if (segments == null || (segments != null && segments.Count == 0))
		{
			return null;
		}

		IList<IntPoint> tempList = GrahamScane.GrahamScanCompute(segments);
		List<IntPoint> intersectedPoints = tempList as List<IntPoint>;

		IntPoint[] currentLineSegment = new IntPoint[] {intersectedPoints[0], new IntPoint()};

		Vector3 debugRenderingP1 = new Vector3();
		Vector3 debugRenderingP2 = new Vector3();

		Color debugRenderingColor;

		List<IntPoint[]> virtualEdges = new List<IntPoint[]>();
		List<IntPoint[]> unusedEdges = new List<IntPoint[]>(segments);

		for (int i = 1; i <= intersectedPoints.Count; i++)
		{
			currentLineSegment[1] = intersectedPoints[i == intersectedPoints.Count ? 0 : i];

			int segmentIndex = 0;
			bool valid = false;
			while (segmentIndex != -1)
			{
				segmentIndex = GrahamScane.IndexOfLineSegment(unusedEdges, currentLineSegment);

				if (segmentIndex != -1)
				{
					unusedEdges.RemoveAt(segmentIndex);
					valid = true;
				}
			}

			if (valid)
			{
				debugRenderingColor = Color.green;
			}
			else
			{
				debugRenderingColor = Color.red;

				IntPoint[] add = new IntPoint[2];
				currentLineSegment.CopyTo(add, 0);
				virtualEdges.Add(add);
			}
			debugRenderingP1.Set(currentLineSegment[0].X, 5f + i * 1.5f, currentLineSegment[0].Y);
			debugRenderingP2.Set(currentLineSegment[1].X, 5f + i * 1.5f, currentLineSegment[1].Y);
			
			if (drawDebugInfo)
				Debug.DrawLine(debugRenderingP1, debugRenderingP2, debugRenderingColor, 3f, false);

			currentLineSegment[0] = currentLineSegment[1];
		}

		for (int i = 0; i < unusedEdges.Count; i++)
		{
			IntPoint[] illegalSegment = unusedEdges[i];
			debugRenderingP1.Set(illegalSegment[0].X, 5f + i * 0.5f, illegalSegment[0].Y);
			debugRenderingP2.Set(illegalSegment[1].X, 5f + i * 0.5f, illegalSegment[1].Y);
			if (drawDebugInfo)
				Debug.DrawLine(debugRenderingP1, debugRenderingP2, Color.magenta, 3f, false);
		}
	
		List<List<IntPoint>> output = new List<List<IntPoint>>();
		if (virtualEdges.Count > 0)
		{
			List<List<IntPoint>> resolvedEdges = ResolveVirtualEdges(unusedEdges, virtualEdges);

			if (resolvedEdges.Count != virtualEdges.Count)
			{
				Debug.Log("Resolving of virtual edges fucked up");
				Debug.Log("resolvedEdges.Count = " + resolvedEdges.Count);
				Debug.Log("virtualEdges.Count = " + virtualEdges.Count);
			}

			if (drawDebugInfo)
			{
				for (int i = 0; i < resolvedEdges.Count; i++)
				{
					Geometry.Utils.DrawPoly(resolvedEdges[i], 50 + 2 * i, Color.red, 5f, false);
				}
			}
			int addOffset = 0;

			int nextIndex;
			int edgeIndex = 0;

			currentLineSegment[0] = intersectedPoints[0];

			List<IntPoint> newPoly = new List<IntPoint>(intersectedPoints);
			
			bool allEdgesResolved = true;
			List<IntPoint> newSegments = new List<IntPoint>();
			MeshClipper.DrawCross(new Vector2(newPoly[0].X, newPoly[0].Y), 2f, 5f, Color.blue, 2f);
			for (int i = 1; i <= intersectedPoints.Count; i++)
			{
				if (i == intersectedPoints.Count)
					nextIndex = 0;
				else
					nextIndex = i;
				currentLineSegment[1] = intersectedPoints[nextIndex];
				
				if (GrahamScane.IndexOfLineSegment(segments, currentLineSegment) == -1)
				{
					List<IntPoint> resolvedEdge = resolvedEdges[edgeIndex];
					int segmentStartIndex = i - 1;
					if (resolvedEdge != null)
					{
						if (resolvedEdge[0] != currentLineSegment[0])
						{
							resolvedEdge.Reverse();
						}

						for (int j = 1; j < resolvedEdge.Count - 1; j++)
						{
							int matchingPointIndex = newPoly.IndexOf(resolvedEdge[j]);
							if (matchingPointIndex >= 0)
							{
								int matchingPointIndex2 = segmentStartIndex + addOffset + j;
								if (matchingPointIndex > matchingPointIndex2)
									matchingPointIndex = matchingPointIndex.Swap(ref matchingPointIndex2);
								
								newSegments.Add(new IntPoint(matchingPointIndex, matchingPointIndex2));
							}
						}

						if (nextIndex > segmentStartIndex)
						{
							newPoly.RemoveRange(segmentStartIndex + addOffset, 2);
						}
						else
						{
							newPoly.RemoveAt(newPoly.Count - 1);
							resolvedEdge.RemoveAt(resolvedEdge.Count - 1);
						}
						
						newPoly.InsertRange(segmentStartIndex + addOffset, resolvedEdge);

						addOffset += resolvedEdge.Count - 2;
					}
					else
					{
						allEdgesResolved = false;
					}
					
					edgeIndex++;
				}

				currentLineSegment[0] = currentLineSegment[1];
			}
			closed = allEdgesResolved;
			if (allEdgesResolved && newSegments.Count > 0)
			{
				output.AddRange(GetClosedPolygons(newPoly, newSegments));
			}
			else
			{
				output.Add(newPoly);
			}			
		}
		else
		{
			closed = true;
			output.Add(intersectedPoints);
		}

		return output;
	}
	
	private static int GetFirstIntersectionIndex(IList<IntPoint> selfIntersections)
	{
		if (selfIntersections.Count == 1)
			return 0;
		
		int index = 0;

		IntPoint result = selfIntersections[index];

		for (int i = index + 1; i < selfIntersections.Count; i++)
		{
			IntPoint other = selfIntersections[i];
			if (result.X > other.X)
			{
				result = other;
				index = i;
			}
		}

		return index;
	}

	private static List<List<IntPoint>> GetClosedPolygons(IList<IntPoint> polygon, IList<IntPoint> selfIntersections)
	{
		List<List<IntPoint>> output = new List<List<IntPoint>>();
		List<IntPoint> polyline;

		int firstIndex = GetFirstIntersectionIndex(selfIntersections);
		
		for (int i = 0; i < selfIntersections.Count; i++)
		{
			IntPoint currentFrom = selfIntersections[i];
			IntPoint currentWrapper = new IntPoint();
			long minimalTo = int.MaxValue;
			for (int j = 0; j < selfIntersections.Count; j++)
			{
				if (i != j)
				{
					IntPoint current = selfIntersections[j];
					if (currentFrom.X < current.X && currentFrom.Y > current.Y && current.X < minimalTo)
					{
						minimalTo = current.X;
						currentWrapper = current;
					}
				}
			}
			
			polyline = new List<IntPoint>((int)Math.Abs(currentFrom.X - currentFrom.Y));

			if (minimalTo >= polygon.Count)
			{
				for (int w = (int) currentFrom.X; w < currentFrom.Y; w++)
				{
					polyline.Add(polygon[w]);
				}
			}
			else
			{
				for (int w = (int) currentFrom.X; w < currentWrapper.X; w++)
				{
					polyline.Add(polygon[w]);
				}
				for (int w = (int) currentWrapper.Y; w < currentFrom.Y; w++)
				{
					polyline.Add(polygon[w]);
				}
			}

			Geometry.Utils.DrawPoly(polyline, 45 + 2 * output.Count, Color.black, 5f, true);
			output.Add(polyline);
		}

		IntPoint c = selfIntersections[firstIndex];
		polyline = new List<IntPoint>((int)(c.X + polygon.Count - c.Y));
		
		for (int i = 0; i < c.X; i++)
		{
			polyline.Add(polygon[i]);
		}
		for (int i = (int) c.Y; i < polygon.Count; i++)
		{
			bool last = false;
			for (int j = 0; j < selfIntersections.Count; j++)
			{
				if (selfIntersections[j].X == i && selfIntersections[j].Y == polygon.Count - 1)
				{
					last = true;
				}
			}
			polyline.Add(polygon[i]);
			if (last)
				break;
		}
		
		Geometry.Utils.DrawPoly(polyline, 45 + 2 * output.Count, Color.black, 5f, true);
		output.Add(polyline);

		return output;
	}

	private static float PolygonLength(IList<PolyPoint> polygon, bool closed)
	{
		float length = 0;

		PolyPoint currentPoint = polygon[0];
		PolyPoint difference;
		for (int i = 1; i <= polygon.Count; i++)
		{
			if (i == polygon.Count)
			{
				if (!closed)
					break;
					
				difference.x = polygon[0].x - currentPoint.x;
				difference.y = polygon[0].y - currentPoint.y;
			}
			else
			{
				difference.x = polygon[i].x - currentPoint.x;
				difference.y = polygon[i].y - currentPoint.y;
			}
			length += Mathf.Sqrt(difference.x * difference.x + difference.y * difference.y);
			if (i < polygon.Count)
				currentPoint = polygon[i];
		}

		return length;
	}

	private static List<IntPoint> PolyPointListToIntPointList(List<PolyPoint> polyPointList)
	{
		if (polyPointList == null)
			return null;
		
		List<IntPoint> intPointList = new List<IntPoint>(polyPointList.Count);
		for (int i = 0; i < polyPointList.Count; i++)
		{
			intPointList.Add(polyPointList[i].intPoint);
		}
		return intPointList;
	}

	public static bool IsLineSegmentsEqual(PolyPoint[] segment1, PolyPoint[] segment2, bool useReverseCheck)
	{
		if (segment1 == null || segment2 == null) return false;
		if (segment1.Length != segment2.Length) return false;

		bool equal = true;

		int reverseCheckIndex = segment2.Length - 1;

		for (int i = 0; i < segment1.Length; i++)
		{
			if (segment1[i] != segment2[i])
			{
				if (!useReverseCheck || segment1[i] != segment2[reverseCheckIndex - i])
				{
					equal = false;
					break;
				}
			}
		}

		return equal;
	}
	
	private static List<List<IntPoint>> ResolveVirtualEdges(IList<IntPoint[]> unusedEdges, IList<IntPoint[]> virtualEdges)
	{
		List<PolyPoint[]> allEdges = new List<PolyPoint[]>(unusedEdges.Count);
		for (int i = 0; i < unusedEdges.Count; i++)
		{
			PolyPoint[] foundEdge = new PolyPoint[2];
			foundEdge[0] = new PolyPoint(unusedEdges[i][0]);
			foundEdge[1] = new PolyPoint(unusedEdges[i][1]);
			allEdges.Add(foundEdge);
		}
		

		List<List<IntPoint>> newEdges = new List<List<IntPoint>>();
		for (int i = 0; i < virtualEdges.Count; i++)
		{
			IntPoint edgeStart = virtualEdges[i][0];
			IntPoint edgeEnd = virtualEdges[i][1];

			List<List<PolyPoint>> connectingPaths = FindPointsConnection(edgeStart, edgeEnd, allEdges);
			
			float currentSmallestPolyArea = float.MaxValue;
			int currentSmallestPolyIndex = -1;

			for (int j = 0; j < connectingPaths.Count; j++)
			{
				float polyArea = Geometry.Utils.AreaOfPolygon(connectingPaths[j],point => new Vector2(point.x, point.y));
				
				if (polyArea < currentSmallestPolyArea)
				{
					currentSmallestPolyArea = polyArea;
					currentSmallestPolyIndex = j;
				}
			}
			
			if (currentSmallestPolyIndex != -1)
			{
				List<PolyPoint> currentlySmallest = connectingPaths[currentSmallestPolyIndex];

				PolyPoint firstPoint = currentlySmallest[0];
				currentlySmallest = currentlySmallest.GetRange(1, currentlySmallest.Count - 1);
				currentlySmallest.Add(firstPoint);

				newEdges.Add(PolyPointListToIntPointList(currentlySmallest));
			}
			else
			{
				newEdges.Add(null);
			}
		}
		return newEdges;
	}

	private static List<List<PolyPoint>> FindPointsConnection(IntPoint edgeStart,IntPoint edgeEnd, IList<PolyPoint[]> edges)
	{
		for (int i = 0; i < edges.Count; i++)
		{
			for (int j = 0; j < edges[i].Length; j++)
			{
				edges[i][j].visited = false;
				edges[i][j].touched = false;
			}
		}
		
	    List<List<PolyPoint>> polygons = new List<List<PolyPoint>>();
	    List<List<PolyPoint>> closedPolygons = new List<List<PolyPoint>>();

		List<PolyPoint> polygon = new List<PolyPoint>();
		polygon.Add(new PolyPoint(edgeEnd));
		polygon.Add(new PolyPoint(edgeStart));
		
		FindNextLineSegment(edges, polygon, polygons, closedPolygons);

		return closedPolygons;
	}
	
	private static bool FindNextLineSegment(IList<PolyPoint[]> lineSegments, List<PolyPoint> polygon, List<List<PolyPoint>> polygons, List<List<PolyPoint>> closedPolygons)
	{
		if (polygon.Count < 2)
			return false;
		
		int originalPolygonCount = polygon.Count;

		PolyPoint end = polygon[polygon.Count - 1];
		PolyPoint start = polygon[0];
		
		PolyPoint[] reverseLineSegment = { polygon[polygon.Count - 2], polygon[polygon.Count - 1] };
		
		bool foundClosedPolygon = false;
		bool anyoneConnected = true;

		List<IntPoint> visitedPoints = new List<IntPoint>();
		for (int l = 0; l < lineSegments.Count; l++)
		{
			PolyPoint[] nextLineSegment = lineSegments[l];

			if (IsLineSegmentsEqual(reverseLineSegment, nextLineSegment, true))
				continue;

			for (int i = 0; i < nextLineSegment.Length; i++)
			{
				if (nextLineSegment[i] == end)
				{
					anyoneConnected = false;
					if (!nextLineSegment[i].visited)
					{
						for (int j = 0; j < nextLineSegment.Length; j++)
						{
							nextLineSegment[j].visited = true;
							nextLineSegment[j].touched = true;
							nextLineSegment[j].visitedCount++;
							
							visitedPoints.Add(new IntPoint(l,j));
							
							if (j != i)
							{
								if (start == nextLineSegment[j])
								{
									closedPolygons.Add(polygon.GetRange(0, polygon.Count));
									foundClosedPolygon = true;
								}
#if true
								else if (polygon.IndexOf(nextLineSegment[j]) >= 0)
								{
									foundClosedPolygon = true;
								}
#endif
								
								if (foundClosedPolygon)
								{
									for (int k = 0; k < visitedPoints.Count; k++)
									{
										IntPoint p = visitedPoints[k];
										lineSegments[(int)p.X][(int) p.Y].visited = false;
									}
									
									return true;
								}
								
								polygon.Add(nextLineSegment[j]);
							}
						}

						if (!FindNextLineSegment(lineSegments, polygon, polygons, closedPolygons))
						{
							if (polygon.Count > originalPolygonCount)
							{
								polygons.Add(polygon.GetRange(0, polygon.Count));
								polygon.RemoveRange(originalPolygonCount, polygon.Count - originalPolygonCount);
							}
						}
						else
						{
							if (polygon.Count > originalPolygonCount)
							{
								polygon.RemoveRange(originalPolygonCount, polygon.Count - originalPolygonCount);
							}
						}
						for (int k = 0; k < visitedPoints.Count; k++)
						{
							IntPoint p = visitedPoints[k];
							lineSegments[(int) p.X][(int) p.Y].visited = false;
						}
					}
				}
			}
		}
		return foundClosedPolygon || !anyoneConnected;
	}

	public static List<IntPoint[]> ExcludeDeadEnds(List<IntPoint[]> segments)
	{
		for (int i = 0; i < segments.Count; i++)
		{
			IntPoint[] segment = segments[i];
			bool connectedAtStart = false;
			bool connectedAtEnd = false;
			if (segment != null)
			{
				for (int j = 0; j < segments.Count; j++)
				{
					if (i != j)
					{
						IntPoint[] segment2 = segments[j];
						if (segment2 != null)
						{
							if (!connectedAtStart)
							{
								if (segment[0] == segment2[0] || segment[0] == segment2[1])
								{
									connectedAtStart = true;
								}
							}

							if (!connectedAtEnd)
							{
								if (segment[1] == segment2[0] || segment[1] == segment2[1])
								{
									connectedAtEnd = true;
								}
							}

							if (connectedAtStart && connectedAtEnd)
								break;
						}
					}
				}

				if (!connectedAtStart || !connectedAtEnd)
				{
					IntPoint connectedPoint;
					if (connectedAtStart)
						connectedPoint = segment[0];
					else
						connectedPoint = segment[1];
					List<int> foundConnectedSegments = new List<int>();
					IList<IntPoint[]> connectedLineSegments = FindPolyline(segments, i, connectedPoint, ref foundConnectedSegments);
					if (drawDebugInfo)
						Geometry.Utils.DrawPoly(connectedLineSegments, 5f, Color.white, 5f);
					if (connectedLineSegments != null || foundConnectedSegments.Count > 0)
					{
						for (int k = 0; k < foundConnectedSegments.Count; k++)
						{
							segments[foundConnectedSegments[k]] = null;
						}
					}
					if (foundConnectedSegments.Count == segments.Count)
						break;
					i = 0;
				}
			}
		}

		for (int i = segments.Count - 1; i >= 0; i--)
		{
			if (segments[i] == null)
				segments.RemoveAt(i);
		}

		return segments;
	}
    
	private static IList<IntPoint[]> FindPolyline(List<IntPoint[]> segments, int lastSegmentIndex, IntPoint lastConnectedPoint, ref List<int> segmentIndexes)
	{
		List<IntPoint[]> lines = new List<IntPoint[]>();
		lines.Add(segments[lastSegmentIndex]);
		if (segmentIndexes != null)
		{
			segmentIndexes.Add(lastSegmentIndex);
		}

		IntPoint nextConnection = lastConnectedPoint;
		IntPoint point = lastConnectedPoint;
		int nextIndex = -1;

		while (true)
		{
			int connectionCount = 0;
			for (int i = 0; i < segments.Count; i++)
			{
				if (i != lastSegmentIndex)
				{
					IntPoint[] segment = segments[i];
					if (segment != null)
					{
						if (segment[0] == point)
						{
							connectionCount++;

							if (connectionCount > 1)
							{
								break;
							}
							lines.Add(segment);

							nextConnection = segment[1];
							nextIndex = i;
							if (segmentIndexes != null)
								segmentIndexes.Add(i);
						}
						else if (segment[1] == point)
						{
							connectionCount++;

							if (connectionCount > 1)
							{
								break;
							}
							lines.Add(segment);

							nextConnection = segment[0];
							nextIndex = i;
							if (segmentIndexes != null)
								segmentIndexes.Add(i);
						}
					}
				}
			}

			if (connectionCount > 1)
			{
				lines.RemoveAt(lines.Count - 1);
				if (segmentIndexes != null)
					segmentIndexes.RemoveAt(segmentIndexes.Count - 1);
				return lines;
			}
			else if (connectionCount == 0)
			{
				return null;
			}

			point = nextConnection;
			lastSegmentIndex = nextIndex;
		}
	}

}
