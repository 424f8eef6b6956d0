/*
 * Builds the mesh for a wall junction at one corner. UpdateMesh turns the walls meeting there into
 * a flat outline polygon, and Generate extrudes it up by the floor height into one side sub-mesh
 * per group of outline points plus a top cap. With two or more walls, the walls are sorted by the
 * angle at which they leave the corner. Each neighbouring pair's edges are intersected, a trim
 * distance is worked out per wall and written back into that wall's line data, and each gap is
 * closed with straight segments or an 11-point Bezier curve. simplePolygon and subMeshSides are
 * rebuilt on each call and left public for callers and OnDrawGizmos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Geometry;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	public class CornerHelper
	{
		public Corner corner;

		/// <summary>
		/// Walls keyed by the angle from the corner to their far end, so Values walks them in
		/// angular order around the corner.
		/// </summary>
		public SortedList<float, IWall> sortedLineDatas => m_sortedLineDatas;
		private SortedList<float, IWall> m_sortedLineDatas = new SortedList<float, IWall>();
		/// <summary>
		/// Outline from the last UpdateMesh with two or more walls: per gap, the current wall's
		/// trimmed point, an optional edge crossing, then the next wall's trimmed point. In Simple
		/// style this is the polygon that gets extruded.
		/// </summary>
		public List<Vector3> simplePolygon { get; } = new List<Vector3>();

		/// <summary>
		/// Each gap gets accuracy + 1 Bezier samples (0..accuracy inclusive), which must match the
		/// 11 slots per wall reserved in UpdateMesh.
		/// </summary>
		private const int accuracy = 10;
		/// <summary>
		/// Reused for every gap; Setup overwrites its four control points before sampling.
		/// </summary>
		private CubicBezier3D m_bezier = new CubicBezier3D(new Vector3[4]);
		private Dictionary<IWall, List<Vector3>> m_sideByLine = new Dictionary<IWall, List<Vector3>>();

		/// <summary>
		/// Two edge points per wall, one from each neighbouring pair; the trim loop projects both
		/// and keeps the larger, so their order does not matter.
		/// </summary>
		private Dictionary<IWall, List<Vector3>> m_sideByLineData = new Dictionary<IWall, List<Vector3>>();
		/// <summary>
		/// Trim parameter per wall along its target line as seen from the corner, refined by the
		/// later loops in UpdateMesh.
		/// </summary>
		private Dictionary<IWall, float> m_tByLineData = new Dictionary<IWall, float>();

		/// <summary>
		/// One WallType per sorted wall: Inner when that wall has a room on its right toward this
		/// corner, else Outer; the single-wall case adds one Outer.
		/// </summary>
		public List<WallType> subMeshSides = new List<WallType>();
		private float m_floorHeight;
		private const float step = 1f / accuracy;

		public CornerHelper(Corner corner, float floorHeight)
		{
			this.corner = corner;
			m_floorHeight = floorHeight;
		}

		/// <summary>
		/// Resets the wall's line data relative to the corner and queues it for sorting, skipping
		/// walls whose target line collapses to one point.
		/// </summary>
		private void PrepareData(IWall wall)
		{
			wall.lineData.Reset(corner.position);

			if (wall.lineData.targetLine.p0 == wall.lineData.targetLine.p1)
			{
				/* It's a vertical line, so ignore it. */
				return;
			}

			AddDataToIntersectionInfo(wall, m_sortedLineDatas);
		}

		private void AddDataToIntersectionInfo(IWall line, SortedList<float, IWall> sortedLineDatas)
		{
			// Takes the endpoint that is not the corner, so the angle is the direction in which
			// the wall leaves the corner.
			var corner = this.corner.position != line.lineData.targetLine.p0 ? line.lineData.targetLine.p0 : line.lineData.targetLine.p1;
			var corner_x_y = MathHelper.GetAngle(this.corner.position, corner);

			// Put the lines in the list based on the angle with which they "look" at the intersection point
			if (!sortedLineDatas.ContainsKey(corner_x_y))
			{
				// On equal angles the first wall wins, and the later one gets no outline points,
				// side entry or trim.
				sortedLineDatas.Add(corner_x_y, line);
			}
		}

		/// <summary>
		/// Empties every per-call collection so UpdateMesh starts fresh; corner and floor height
		/// are kept.
		/// </summary>
		private void Clear()
		{
			m_sortedLineDatas.Clear();
			m_sideByLine.Clear();
			m_sideByLineData.Clear();
			m_tByLineData.Clear();
			simplePolygon.Clear();
			subMeshSides.Clear();
		}

		/// <summary>
		/// Rebuilds the corner mesh into meshInfo, with referenceLength scaling the horizontal
		/// texture coordinate. style only matters with two or more walls; with no walls meshInfo is
		/// left unchanged.
		/// </summary>
		public void UpdateMesh(MeshInfo meshInfo, float referenceLength, Style style = Style.Round)
		{
			Clear();

			int[] vertexesOnSide = null;
			Vector3[] polygon = null;
			var closed = false;
			
			var wallCount = corner.walls.Count;
			switch (wallCount)
			{
				case 0:
					return;
				case 1:
					var lineData = corner.walls.First().lineData;

					// It's vertical wall
					if (lineData.targetLine.p0 == lineData.targetLine.p1)
					{
						// Create polygon for closed wall
						polygon = new Vector3[5];
						// Five points, the last repeating the first, so one side loops all the way
						// round; closed tells Generate to drop the duplicate before capping.
						vertexesOnSide = new[] { 5 };

						lineData.Reset(corner.position);
						// Half of maxSize: the two ends of a horizontal segment centred on the
						// corner are offset by this amount at -90 and +90 degrees to give the four
						// outline points.
						var maxSize = lineData.maxSize / 2f;
						var line = new Line(corner.position - new Vector3(maxSize, 0, 0), corner.position + new Vector3(maxSize, 0, 0));
						polygon[0] = MathHelper.PointOnCircle(maxSize, -90, line.p0);
						polygon[1] = MathHelper.PointOnCircle(maxSize, -90, line.p1);
						polygon[2] = MathHelper.PointOnCircle(maxSize, 90, line.p1);
						polygon[3] = MathHelper.PointOnCircle(maxSize, 90, line.p0);
						polygon[4] = polygon[0];
						closed = true;
					}
					else
					{
						// Create polygon for opened wall
						polygon = new Vector3[2];
						// The start points of the wall's two compare lines, so the open end
						// becomes a single quad across the wall.
						vertexesOnSide = new[] { 2 };

						lineData.Reset(corner.position);
						var l1 = lineData.GetCompareLineRelatedToIntersection(0, corner.position, false);
						var l2 = lineData.GetCompareLineRelatedToIntersection(0, corner.position, true);
						polygon[0] = l1.p0;
						polygon[1] = l2.p0;
					}

					subMeshSides.Add(WallType.Outer);
					break;
				default:

					// Degenerate walls are skipped here, so the sorted count can be smaller than
					// wallCount.
					foreach (var wall in corner.walls)
					{
						PrepareData(wall);
					}

					m_sideByLineData.Clear();
					// Walks neighbouring pairs in angular order, wrapping the last wall back to
					// the first; for example, walls A, B and C give pairs A-B, B-C and C-A.
					for (var i = 0; i < m_sortedLineDatas.Count; i++)
					{
						var currentLine = m_sortedLineDatas.Values[i];
						var nextLine = m_sortedLineDatas.Values[(i + 1) % m_sortedLineDatas.Count];

						List<Vector3> currentLinePoints;
						if (!m_sideByLineData.TryGetValue(currentLine, out currentLinePoints))
						{
							currentLinePoints = new List<Vector3>();
							m_sideByLineData.Add(currentLine, currentLinePoints);
						}

						List<Vector3> nextLinePoints;
						if (!m_sideByLineData.TryGetValue(nextLine, out nextLinePoints))
						{
							nextLinePoints = new List<Vector3>();
							m_sideByLineData.Add(nextLine, nextLinePoints);
						}

						var line1 = currentLine.lineData.GetCompareLineRelatedToIntersection(0, corner.position);
						var line2 = nextLine.lineData.GetCompareLineRelatedToIntersection(0, corner.position, true);
						// Where the current wall's edge meets the facing edge of the next wall,
						// both walls share that point; otherwise each falls back to its own edge's
						// start point.
						if (Utils.CheckIntersections(line1, line2, out var newIntersection))
						{
							currentLinePoints.Add(newIntersection);
							nextLinePoints.Add(newIntersection);
						}
						else
						{
							currentLinePoints.Add(line1.p0);
							nextLinePoints.Add(line2.p0);
						}
						
						// Picks the wall's far corner so that HasRoom looks along the direction
						// from it toward this corner.
						var rightCorner = currentLine.lineData.IsNormalDirectionToIntersection(corner.position) 
										  ? currentLine.corner2 
										  : currentLine.corner1;

						var side = currentLine.HasRoom(rightCorner, corner, Side.Right) ? WallType.Inner : WallType.Outer;
						subMeshSides.Add(side);
					}

					m_tByLineData.Clear();
					// For each wall, both side points are projected onto the target line and the
					// larger t is kept. That t is passed to GetCorrectT with a shared multiplier,
					// and both walls' results are turned into distances from p0. The current wall
					// stores the t for the larger distance.
					for (var i = 0; i < m_sortedLineDatas.Count; i++)
					{
						var currentLine = m_sortedLineDatas.Values[i % m_sortedLineDatas.Count];
						var nextLine = m_sortedLineDatas.Values[(i + 1) % m_sortedLineDatas.Count];
						
						// Half of the larger sizes[0] of the two walls, so both walls in the pair
						// use the same value.
						var multiplier = Mathf.Max(currentLine.lineData.sizes[0], nextLine.lineData.sizes[0]) / 2;

						var currentSidesData = m_sideByLineData[currentLine];
						var currentSideLine = new Line(currentSidesData[0], currentSidesData[1]);
						var currentLineTargetLine = currentLine.lineData.GetTargetLineRelatedToIntersection(corner.position);
						var currentLineClosestPointToP0 = currentLineTargetLine.GetT(currentLineTargetLine.GetClosestPointToPoint(currentSideLine.p0, true), true);
						var currentLineClosestPointToP1 = currentLineTargetLine.GetT(currentLineTargetLine.GetClosestPointToPoint(currentSideLine.p1, true), true);
						// The larger t belongs to the side point lying farther along the target
						// line.
						var currentLineCorrectT = LineDataHelper.GetCorrectT(currentLineTargetLine, multiplier, currentLineClosestPointToP0 > currentLineClosestPointToP1 ? currentLineClosestPointToP0 : currentLineClosestPointToP1);

						var nextSidesData = m_sideByLineData[nextLine];
						var nextSideLine = new Line(nextSidesData[0], nextSidesData[1]);
						var nextLineTargetLine = nextLine.lineData.GetTargetLineRelatedToIntersection(corner.position);
						var nextLineClosestPointToP0 = nextLineTargetLine.GetT(nextLineTargetLine.GetClosestPointToPoint(nextSideLine.p0, true), true);
						var nextLineClosestPointToP1 = nextLineTargetLine.GetT(nextLineTargetLine.GetClosestPointToPoint(nextSideLine.p1, true), true);
						var nextLineCorrectT = LineDataHelper.GetCorrectT(nextLineTargetLine, multiplier, nextLineClosestPointToP0 > nextLineClosestPointToP1 ? nextLineClosestPointToP0 : nextLineClosestPointToP1);

						var currentLength = Vector3.Distance(currentLineTargetLine.GetPoint(currentLineCorrectT), currentLineTargetLine.p0);
						var nextLength = Vector3.Distance(nextLineTargetLine.GetPoint(nextLineCorrectT), nextLineTargetLine.p0);
						var maxLength = Mathf.Max(currentLength, nextLength);

						// Only the current wall's t is stored; the next wall's value served only
						// for the comparison and is recomputed when the loop reaches that wall.
						currentLineCorrectT = LineDataHelper.GetCorrectT(currentLineTargetLine, maxLength, 0);

						m_tByLineData[currentLine] = currentLineCorrectT;
					}

					// Equalises each neighbouring pair in order. A wall changed by one pair is
					// seen changed by the next, and the wrap-around pair updates the first wall
					// again, so results depend on the sorted order.
					for (var i = 0; i < m_sortedLineDatas.Count; i++)
					{
						var currentLine = m_sortedLineDatas.Values[i % m_sortedLineDatas.Count];
						var nextLine = m_sortedLineDatas.Values[(i + 1) % m_sortedLineDatas.Count];

						var currentLineTargetLine = currentLine.lineData.GetTargetLineRelatedToIntersection(corner.position);
						var nextLineTargetLine = nextLine.lineData.GetTargetLineRelatedToIntersection(corner.position);

						var currentLength = Vector3.Distance(currentLineTargetLine.GetPoint(m_tByLineData[currentLine]), currentLineTargetLine.p0);
						var nextLength = Vector3.Distance(nextLineTargetLine.GetPoint(m_tByLineData[nextLine]), nextLineTargetLine.p0);
						var maxLength = Mathf.Max(currentLength, nextLength);

						m_tByLineData[currentLine] = LineDataHelper.GetCorrectT(currentLineTargetLine, maxLength, 0);
						m_tByLineData[nextLine] = LineDataHelper.GetCorrectT(nextLineTargetLine, maxLength, 0);
					}

					{
						var vertexesForRoundStyle = 0;
						
						// round 
						if (style == Style.Round)
						{
							// 11 = accuracy + 1 Bezier samples per gap. Simple leaves this at 0,
							// so polygon stays null and the outline goes to simplePolygon instead.
							vertexesForRoundStyle = 11;
							polygon = new Vector3[m_sortedLineDatas.Count * vertexesForRoundStyle];
						}

						vertexesOnSide = new int[m_sortedLineDatas.Count];

						for (var i = 0; i < m_sortedLineDatas.Count; i++)
						{
							// Round keeps 11 here; Simple starts from 0 and adds 2 or 3 below.
							vertexesOnSide[i] = vertexesForRoundStyle;

							var currentLine = m_sortedLineDatas.Values[i];
							var nextLine = m_sortedLineDatas.Values[(i + 1) % m_sortedLineDatas.Count];

							var t1 = m_tByLineData[currentLine];
							var t2 = m_tByLineData[nextLine];

							var line1 = currentLine.lineData.GetTargetLineRelatedToIntersection(corner.position);
							var line2 = nextLine.lineData.GetTargetLineRelatedToIntersection(corner.position);

							var currentLength = Vector3.Distance(line1.GetPoint(t1), line1.p0);
							var nextLength = Vector3.Distance(line2.GetPoint(t2), line2.p0);
							// The same pairwise maximum as the previous loop, applied once more
							// with the current values.
							var maxLength = Mathf.Max(currentLength, nextLength);

							t1 = LineDataHelper.GetCorrectT(line1, maxLength, 0);
							t2 = LineDataHelper.GetCorrectT(line2, maxLength, 0);

							// Converts the trimmed point to a t on the wall's full target line and
							// writes it to t0 or t1, whichever end faces this corner. This
							// shortens the wall's own line data outside this class.
							var correctT = currentLine.lineData.targetLine.GetT(line1.GetPoint(t1), true);

							if (currentLine.lineData.IsNormalDirectionToIntersection(corner.position))
							{
								currentLine.lineData.t0 = correctT;
							}
							else
							{
								currentLine.lineData.t1 = correctT;
							}

							var longLine1 = currentLine.lineData.GetCompareLineRelatedToIntersection(0, corner.position);
							var longLine2 = nextLine.lineData.GetCompareLineRelatedToIntersection(0, corner.position, true);

							var index = i * vertexesForRoundStyle;

							switch (style)
							{
								case Style.Simple:
									var p1 = longLine1.GetPoint(t1);
									var p2 = longLine2.GetPoint(t2);
									
									simplePolygon.Add(p1);

									// Rays run from each trimmed point back through the compare
									// line's point at t = -100. The crossing becomes an extra
									// vertex only when the compare lines start at different
									// points, their angles modulo 180 differ by at least 0.01, and
									// the rays cross.
									var newLine1 = new Line(p1, longLine1.GetPoint(-100));
									var newLine2 = new Line(p2, longLine2.GetPoint(-100));
									var lineAngle = Math.Abs(newLine1.angle % 180 - newLine2.angle % 180);
									if (!longLine1.p0.Equals(longLine2.p0) && lineAngle >= 0.01f && Utils.CheckIntersections(newLine1, newLine2, out var intersection))
									{
										LineDataHelper.GetTForLines(longLine1, longLine2);
										simplePolygon.Add(intersection);
										vertexesOnSide[i]++;
									}
									
									simplePolygon.Add(p2);
									// Two endpoints always, plus one when the crossing was added;
									// these counts must sum to simplePolygon's length for
									// Generate.
									vertexesOnSide[i] += 2;

									break;
								case Style.Round:
									var p11 = longLine1.GetPoint(t1);
									var p22 = longLine2.GetPoint(t2);

									simplePolygon.Add(p11);

									var newLine11 = new Line(p11, longLine1.GetPoint(-100));
									var newLine22 = new Line(p22, longLine2.GetPoint(-100));
									var lineAngle2 = Math.Abs(newLine11.angle % 180 - newLine22.angle % 180);
									Vector3 p3, p4;
									// Without a usable crossing, the control points are the
									// compare lines' points at t = 0. Otherwise they move from
									// each end toward the crossing by the fraction GetTForLines
									// returns, pulling the curve toward the corner.
									if (longLine1.p0.Equals(longLine2.p0) 
									    || lineAngle2 < 0.01f 
									    || !Utils.CheckIntersections(newLine11, newLine22, out var intersection1))
									{
										p3 = longLine1.GetPoint(0f);
										p4 = longLine2.GetPoint(0f);
									}
									else
									{
										var t = LineDataHelper.GetTForLines(longLine1, longLine2);
										p3 = Vector3.Lerp(p11, intersection1, t);
										p4 = Vector3.Lerp(p22, intersection1, t);
										// Kept only for the gizmo outline; the round polygon comes
										// from the Bezier samples.
										simplePolygon.Add(intersection1);
									}
									
									simplePolygon.Add(p22);

									m_bezier.Setup(p11, p3, p4, p22);
									// Samples t = 0, 0.1, ..., 1.0 into this gap's 11 slots, from
									// p11 at index to p22 at index + 10.
									for (var j = 0; j <= accuracy; j++)
									{
										var pos = m_bezier.GetPoint(step * j);
										polygon[index + j] = pos;
									}
									break;
								default:
									continue;
							}
						}
					}

					break;
			}

			// Simple style extrudes the straight outline gathered above, since polygon was never
			// allocated for it.
			if (style == Style.Simple && wallCount > 1)
			{
				polygon = simplePolygon.ToArray();
			}

			// A zero offset and a finishOffset at floor height extrude the outline up by one
			// floor; independent indexes make each sub-mesh's triangles refer to its own vertex
			// slice.
			Generate(meshInfo, polygon, vertexesOnSide, Vector3.zero, new Vector3(0, m_floorHeight, 0), referenceLength, true, closed);
		}

		/// <summary>
		/// Vertex layout for n polygon points: each side of k points gets k base copies followed by
		/// k raised copies, filling 0..2n-1, and the cap copies fill 2n..3n-1. vertexesOnSide must
		/// sum to n, because the side loop consumes polygon in order.
		/// </summary>
		private static void Generate(MeshInfo meshInfo, Vector3[] polygon, IReadOnlyList<int> vertexesOnSide, Vector3 offset, Vector3 finishOffset, float textureLength, bool independentIndexes = false, bool closed = false)
		{
			var vertexesCount = polygon.Length * 3;
			var trianglesCount = TrianglesCount(polygon.Length, vertexesOnSide.Count);
			
			var vertexes = new Vector3[vertexesCount];
			var originalPolygon = new Vector2[polygon.Length];
			var normals = new Vector3[vertexesCount];
			var uvs = new Vector2[vertexesCount];
			var triangles = new int[trianglesCount];
			
			var textureLengths = new float[vertexesOnSide.Count];
			
			var polygonIndex = 0;
			var start = 0;
			var end = 0;
			var bottomOffset = polygon.Length * 2;
			for (var i = 0; i < vertexesOnSide.Count; i++)
			{
				var current = polygon.GetRange(polygonIndex, vertexesOnSide[i]);
				var side = current.Length;

				// With independent indexes, subtracting the side block's start makes triangle
				// indices local to that side's SubMesh.
				var independentOffset = independentIndexes ? end : 0;

				for (var y = 0; y < current.Length; y++)
				{
					var index = y + end;
					var bottomIndex = index + side;
					var hiddenIndex = polygonIndex + bottomOffset;

					vertexes[index] = current[y] + offset;
					vertexes[bottomIndex] = current[y] + finishOffset + offset;
					// The cap copy shares the raised position but gets its own upward normal and a
					// fixed centre UV.
					vertexes[hiddenIndex] = vertexes[bottomIndex];

					// U is the distance walked so far along this side divided by textureLength,
					// and V is 0 at the base and 1 at the top. For example, with textureLength 2
					// and segments 1 and 3 long, U runs 0, 0.5, 2.
					var length = textureLengths[i];

					uvs[index] = new Vector2(length, 0);
					uvs[bottomIndex] = new Vector2(length, 1);
					uvs[hiddenIndex] = new Vector2(0.5f, 0.5f);

					if (y < side - 1)
					{
						textureLengths[i] += Vector3.Distance(current[y], current[y + 1]) / textureLength;

						triangles[start++] = index - independentOffset;
						triangles[start++] = bottomIndex - independentOffset;
						triangles[start++] = 1 + index - independentOffset;

						triangles[start++] = 1 + index - independentOffset;
						triangles[start++] = bottomIndex - independentOffset;
						triangles[start++] = 1 + bottomIndex - independentOffset;

						var topIndex = index + 1;
						var bottomIndex2 = bottomIndex + 1;
						var current0 = vertexes[index];
						var current1 = vertexes[bottomIndex];
						var end0 = polygon[polygonIndex + 1] + offset;
						// Face normal from the base point, its raised copy and the next base
						// point. Each vertex's normal is summed with the previous segment's and
						// normalised, so interior points are smoothed while a side's two ends keep
						// a single segment's normal.
						var normal = MeshUtils.CalculateNormal(current0, current1, end0);

						normals[index] = (normal + normals[index]).normalized;
						normals[bottomIndex] = (normal + normals[bottomIndex]).normalized;
						normals[topIndex] = normal;
						normals[bottomIndex2] = normal;
					}

					normals[hiddenIndex] = Vector3.up;
					originalPolygon[polygonIndex] = polygon[polygonIndex].ToV2();
					polygonIndex++;
				}

				// Skips past this side's base and raised copies.
				end += current.Length + current.Length;
			}

			var startIndex = polygon.Length * 2;
			// A closed outline drops its repeated last point so the triangulator sees each corner
			// once.
			var triangulatorU = new TriangulatorU(originalPolygon.GetRange(0, originalPolygon.Length - (closed ? 1 : 0)));
			// Cap indices start at 0 in independent mode to match the cap SubMesh slice, or at 2n
			// when they index the whole array.
			var capIndexes = triangulatorU.Triangulate(independentIndexes ? 0 : startIndex);

			// meshInfo is emptied only once all arrays are built, then receives one SubMesh per
			// side in order and the cap last.
			meshInfo.Clear();

			var startTriangle = 0;
			var startVertex = 0;

			for (var i = 0; i < vertexesOnSide.Count; i++)
			{
				var sides = vertexesOnSide[i];
				// size covers this side's base and raised copies, and the triangle slice is 6 *
				// (sides - 1) long, matching what the first loop wrote.
				var size = sides * 2;
				var trianglesSize = TrianglesCount(sides, 1);

				var vertexes1 = vertexes.GetRange(startVertex, size);
				var normals1 = normals.GetRange(startVertex, size);
				var uvs1 = uvs.GetRange(startVertex, size);
				var triangles1 = triangles.GetRange(startTriangle, trianglesSize);

				var subMesh = new SubMesh
				{
					vertices = vertexes1,
					normals = normals1,
					uvs = uvs1,
					triangles = triangles1,
					length = textureLengths[i]
				};
				startTriangle += trianglesSize;
				startVertex += size;
				meshInfo.Add(subMesh);
			}

			// The cap vertices are the last n entries.
			var capStartIndex = vertexesCount - polygon.Length;
			var capSubMesh = new SubMesh
			{
				vertices = vertexes.GetRange(capStartIndex, polygon.Length),
				normals = normals.GetRange(capStartIndex, polygon.Length),
				uvs = uvs.GetRange(capStartIndex, polygon.Length),
				triangles = capIndexes
			};

			meshInfo.Add(capSubMesh);
		}

		/// <summary>
		/// Equals 6 * (vertexes - sides): each side of k points has k - 1 segments of two
		/// triangles. For example, two sides of 11 points give 6 * (22 - 2) = 120 indices.
		/// </summary>
		private static int TrianglesCount(int vertexes, int sides)
		{
			return ((vertexes - 1) * 6) - ((sides - 1) * 6);
		}

		/// <summary>
		/// Draws simplePolygon as a closed green loop, joining the last point back to the first.
		/// </summary>
		public void OnDrawGizmos()
		{
			Gizmos.color = Color.green;
			if (simplePolygon != null)
			{
				for (var i = 0; i < simplePolygon.Count; i++)
				{
					Gizmos.DrawLine(simplePolygon[i], simplePolygon[(i + 1) % simplePolygon.Count]);
				}
			}
		}
	}
}
