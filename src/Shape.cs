/*
 * A generic serializable polygon that stores its points as T and converts them to and from
 * world-space Vector3 through four delegates fixed in the constructor. Reads pass a stored point
 * through the to-world adapter. Sets and inserts pass the world position through the from-world
 * adapter. Edge moves hand the whole list to MovePolygonEdge with the plane adapter and the point
 * factory. Indexes go straight to the List, so an out-of-range index throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Geometry.Utils;

[Serializable]
public class Shape<T> : IGenericShape
{
    [SerializeField] protected List<T> m_points = new List<T>();
    [SerializeField] private bool m_closed = false;

    /// <summary>
    /// These are assigned only in the constructor, and no member checks them for null before
    /// calling them, so a subclass must supply all four.
    /// </summary>
    private readonly PointAdapter<T, Vector2> m_toPointOnPlane;
    private readonly PointAdapter<T, Vector3> m_toWorldPoint;
    private readonly PointAdapter<Vector3, T> m_fromWorldPoint;
    private readonly CreatePoint<T> m_pointCreator;

    protected IGenericShape m_editingTargetOverride;

    public IReadOnlyList<T> points => m_points;
    public bool closed => m_closed;
    public bool renderObject { get; set; }

	public float shapePlaneHeight => 0;

	public Shape(PointAdapter<T, Vector2> toPointOnPlane, PointAdapter<T, Vector3> toWorldPoint, PointAdapter<Vector3, T> fromWorldPoint, CreatePoint<T> pointCreator)
	{
		m_toPointOnPlane = toPointOnPlane;
		m_toWorldPoint = toWorldPoint;
		m_fromWorldPoint = fromWorldPoint;
		m_pointCreator = pointCreator;
	}

	public ShapeCreator.SelectionInfo selectionInfo { get; set; }

	public int GetPointsCount()
	{
		return m_points.Count;
	}

	public Vector3 GetPointPosition(int pointIndex)
	{
		return m_toWorldPoint(m_points[pointIndex]);
	}

	public void SetPointPosition(int pointIndex, Vector3 newPointPosition)
	{
		m_points[pointIndex] = m_fromWorldPoint(newPointPosition);
	}

	public void RemovePointAt(int pointIndex)
	{
		m_points.RemoveAt(pointIndex);
	}

	public void InsertPoint(int atIndex, Vector3 pointPosition)
	{
		m_points.Insert(atIndex, m_fromWorldPoint(pointPosition));
	}

	/// <summary>
	/// The position comes back unchanged; no transform is applied between world and polygon space.
	/// </summary>
	public Vector3 GetPointInPolygonSpace(Vector3 pointPosition)
	{
		return pointPosition;
	}

	public UnityEngine.Object GetContainingUnityObject()
	{
		return null;
	}

	public void MoveEdge(int edgeIndex, float distance)
	{
		m_points.MovePolygonEdge(edgeIndex, distance, m_toPointOnPlane, m_pointCreator);
	}

	public void SetEditingTargetOverride(IGenericShape editingTargetOverride)
	{
		m_editingTargetOverride = editingTargetOverride;
	}
}
