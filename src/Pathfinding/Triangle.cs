/*
 * Represents one triangle of a navigation mesh as a three-element list of 2D vertices, read
 * through a, b and c. Neighbours are stored both ways, triangle by portal and portal by triangle,
 * and GetSharedPortal finds the edge two triangles have in common. Path nodes are kept in a map
 * keyed by their x and z coordinates, so lookups by a 2D point compare against each node's
 * horizontal position. ConnectPathNode links an outside node to every node stored here; the
 * remaining members are geometric queries for containment, random sampling and distance to the
 * edges.
 */
using Geometry;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
	public class Triangle : List<Vector2>
	{
		/// <summary>
		/// AddRelatedTriangle keeps these two maps in step, so writing to one directly leaves the
		/// other out of date.
		/// </summary>
		public Dictionary<Portal, Triangle> relatedTriangles = new Dictionary<Portal, Triangle>();
		public Dictionary<Triangle, Portal> relatedPortals = new Dictionary<Triangle, Portal>();

		/// <summary>
		/// Keys are (position.x, position.z) of each node, so the node's height is ignored.
		/// </summary>
		private Dictionary<Vector2, PathNode> m_pathNodesByPoint = new Dictionary<Vector2, PathNode>(3);

		#region Properties
		public Vector2 a => this[0];
		public Vector2 b => this[1];
		public Vector2 c => this[2];
		#endregion

		/// <summary>
		/// An exact key match returns that node. Otherwise the node whose key is nearest by
		/// Euclidean distance is returned, or null when no nodes have been added.
		/// </summary>
		public PathNode GetPathNode(Vector2 position)
		{
			if (!m_pathNodesByPoint.ContainsKey(position))
			{
				float sqrMagnitude = float.MaxValue;
				PathNode closestPoint = null;
				foreach (var item in m_pathNodesByPoint)
				{
					float magnitude = Vector2.Distance(position, item.Key);

					if (magnitude < sqrMagnitude)
					{
						sqrMagnitude = magnitude;
						closestPoint = item.Value;
					}
				}
				return closestPoint;
			}
			return m_pathNodesByPoint[position];
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException if a node with the same x and z is already
		/// stored.
		/// </summary>
		public void AddPathNode(PathNode pathNode)
		{
			m_pathNodesByPoint.Add(new Vector2(pathNode.position.x, pathNode.position.z), pathNode);
		}

		/// <summary>
		/// Adds a connection from pathNode to every stored node, using the 3D distance as the
		/// weight and the destination's mask. This includes pathNode itself if it is stored here.
		/// </summary>
		public void ConnectPathNode(PathNode pathNode)
		{
			foreach (var destinationNode in m_pathNodesByPoint.Values)
			{
				pathNode.AddConnection(destinationNode, destinationNode.mask, Vector3.Distance(destinationNode.position, pathNode.position));
			}
		}

		/// <summary>
		/// Returns the nearest stored node by full 3D distance, unlike GetPathNode, which compares
		/// only x and z; returns null when no nodes are stored.
		/// </summary>
		public PathNode GetClosesNode(Vector3 position)
		{
			PathNode closestPoint = null;
			float sqrMagnitude = float.MaxValue;
			foreach (var pathNode in m_pathNodesByPoint.Values)
			{
				float magnitude = Vector3.Distance(position, pathNode.position);

				if (magnitude < sqrMagnitude)
				{
					sqrMagnitude = magnitude;
					closestPoint = pathNode;
				}
			}
			return closestPoint;
		}

		public Triangle(IList<Vector2> points)
			: base(points)
		{
		}

		public void AddRelatedTriangle(Portal portal, Triangle triangle)
		{
			relatedTriangles[portal] = triangle;
			relatedPortals[triangle] = portal;
		}

		/// <summary>
		/// Walks t1's vertices against t2's and returns at the second exact match, so the portal's
		/// endpoints follow t1's vertex order. With fewer than two matches the out value is
		/// Portal.zero.
		/// </summary>
		public static bool GetSharedPortal(Triangle t1, Triangle t2, out Portal sharedPortal)
		{
			// Note: This only supports triangle meshes for now. Not quads.
			List<Vector2> vertices = new List<Vector2>(2);

			foreach (var t1Vertex in t1)
			{
				foreach (var t2Vertex in t2)
				{
					if (t1Vertex == t2Vertex)
					{
						vertices.Add(t1Vertex);

						if (vertices.Count == 2)
						{
							sharedPortal = new Portal(vertices[0], vertices[1]);
							return true;
						}
					}
				}
			}

			sharedPortal = Portal.zero;
			return false;
		}

		/// <summary>
		/// Finds the vertex that is not on the portal and rebuilds the portal from the vertices
		/// before and after it in list order. Example: portal (b, c) leaves a at index 0, so indexL
		/// wraps to 2 and indexR is 1, giving Portal(c, b).
		/// </summary>
		public Portal GetCWPortal(Portal portal)
		{
			int index = 0;

			if (portal.left != a && portal.right != a)
				index = 0;
			else if (portal.left != b && portal.right != b)
				index = 1;
			else if (portal.left != c && portal.right != c)
				index = 2;

			int indexL = FixIndex(index - 1);
			int indexR = FixIndex(index + 1);

			portal = new Portal(this[indexL], this[indexR]);

			return portal;
		}

		/// <summary>
		/// Wraps one step past either end: 3 becomes 0 and -1 becomes 2.
		/// </summary>
		private static int FixIndex(int index)
		{
			if (index > 2)
				index = 0;
			if (index < 0)
				index = 2;
			return index;
		}

		private Vector2 CalculateCentroid()
		{
			float x = (a.x + b.x + c.x) / 3;
			float y = (a.y + b.y + c.y) / 3;

			return new Vector2(x, y);
		}

		public bool ContainsPoint(Vector2 point)
		{
			return MathHelper.PointInTriangle(point, a, b, c);
		}

		/// <summary>
		/// Draws barycentric weights. When r1 + r2 exceeds 1, both are reflected so the point falls
		/// inside the triangle rather than in its mirror image. Example: 0.8 and 0.6 become 0.2 and
		/// 0.4, leaving r3 = 0.4.
		/// </summary>
		public Vector2 GetRandomPoint()
		{
			float r1 = Random.Range(0f, 1f);
			float r2 = Random.Range(0f, 1f);
			if (r1 + r2 > 1)
			{
				r1 = 1 - r1;
				r2 = 1 - r2;
			}
			float r3 = 1f - r1 - r2;

			return new Vector2(r1 * a.x + r2 * b.x + r3 * c.x, r1 * a.y + r2 * b.y + r3 * c.y);
		}

		/// <summary>
		/// Returns the smallest squared distance from point to the three edges. A point inside the
		/// triangle still gets the distance to its nearest edge, not zero.
		/// </summary>
		public float SqrDistanceFrom(Vector2 point)
		{
			var sqrDist1 = Vector2.SqrMagnitude(point - Geometry.Utils.GetClosestPointOnLineSegment(a, b, point));
			var sqrDist2 = Vector2.SqrMagnitude(point - Geometry.Utils.GetClosestPointOnLineSegment(b, c, point));
			var sqrDist3 = Vector2.SqrMagnitude(point - Geometry.Utils.GetClosestPointOnLineSegment(c, a, point));

			return Mathf.Min(sqrDist1, Mathf.Min(sqrDist2, sqrDist3));
		}
	} // class Triangle
} // namespace Pathfinding
