using System;
using System.Collections.Generic;
using ClipperLib;
using Geometry;
using UnityEngine;
using static Geometry.Utils;

/// <summary>
/// The game's working polygon on the ground plane: point (x, y) is world (x, 0, y). The point list
/// is its own copy, edited in place through mutablePoints and the list-like members.
/// </summary>
[Serializable]
public class Shape : Shape2D
{
	/// <summary>
	/// Clipper works on integers: coordinates are multiplied by this on the way in and divided on
	/// the way out.
	/// </summary>
	public const float clipperScale = 1000f;

	public string name;

	public static Shape Empty => new Shape();

	public List<Vector2> mutablePoints => m_points;
	/// <summary>
	/// The live point list, for callers that rewrite the points in place (e.g. to world space).
	/// </summary>
	public List<Vector2> debugPoints => m_points;

	public float area => AreaOfPolygon(m_points);
	public Vector2 centroid => GetCentroid(m_points);

	public Shape() { }

	public Shape(IEnumerable<Vector2> points)
	{
		m_points.AddRange(points);
	}

	public static List<Vector2> PolygonFromClipperPath(List<IntPoint> path)
	{
		return path.ConvertAll(p => new Vector2(p.X / clipperScale, p.Y / clipperScale));
	}

	public Vector2[] GetV2Points() => m_points.ToArray();

	public void Add(Vector2 point) => m_points.Add(point);
	public void Set(int index, Vector2 point) => m_points[index] = point;
	public void Clear() => m_points.Clear();
	public void Reverse() => m_points.Reverse();

	/// <summary>
	/// quiet matches Zone's AddHole/RemoveHole; a plain shape has no listeners, so it changes nothing.
	/// </summary>
	public void Insert(int index, Vector2 point, bool quiet = false) => m_points.Insert(index, point);
	public void RemoveAt(int index, bool quiet = false) => m_points.RemoveAt(index);

	/// <summary>
	/// By default a point on an edge counts as contained.
	/// </summary>
	public bool ContainsPoint(Vector2 point, PositionInPolygon mask = PositionInPolygon.inPolygonOrOnEdge)
	{
		return (PolygonContainsPoint(m_points, point) & mask) != 0;
	}

	/// <summary>
	/// Contains means this shape holds the polygon (its edges lie inside or on this outline).
	/// </summary>
	public PolygonsRelation RelationWithPolygon(IList<Vector2> polygon)
	{
		return RelationBetweenPolygons(polygon, m_points, Vector2Adapter, CreateVector2);
	}

	public PolygonsRelation RelationWithShape(Shape shape) => RelationWithPolygon(shape.m_points);

	public bool IntersectsWith(IList<Vector2> polygon, PolygonsRelation mask = PolygonsRelation.Intersects | PolygonsRelation.Contains)
	{
		return (RelationWithPolygon(polygon) & mask) != 0;
	}

	public bool IntersectsWith(Shape shape, PolygonsRelation mask) => IntersectsWith(shape.m_points, mask);

	/// <summary>
	/// Every point of the other shape lies inside this one, none on the outline, and no edge leaves it.
	/// </summary>
	public bool StrictlyContains(Shape shape)
	{
		return shape.m_points.TrueForAll(p => ContainsPoint(p, PositionInPolygon.inPolygon)) && RelationWithShape(shape) == PolygonsRelation.Contains;
	}

	public bool IntersectsWithLine(Vector2 start, Vector2 end, PolygonAndLineRelation mask)
	{
		return (RelationBetweenPolygonAndLine(m_points, start, end, Vector2Adapter, CreateVector2, 1f) & mask) != 0;
	}

	/// <summary>
	/// Grows (positive) or shrinks (negative) the outline by distance with mitered corners. Null
	/// when nothing is left.
	/// </summary>
	public Shape Offset(float distance)
	{
		var result = new List<List<IntPoint>>();
		var offset = new ClipperOffset();
		offset.AddPath(m_points.ConvertAll(p => new IntPoint(p.x * clipperScale, p.y * clipperScale)), JoinType.jtMiter, EndType.etClosedPolygon);
		offset.Execute(ref result, distance * clipperScale);
		return result.Count == 0 ? null : new Shape(PolygonFromClipperPath(result[0])) { name = name };
	}
}
