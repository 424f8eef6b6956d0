/*
 * Lets shape data live in ScriptableObject assets. ShapeSO is the abstract asset base that
 * satisfies IGenericShape. ShapeSOT<T> keeps one serialized inner shape and forwards point, count
 * and edge calls to it. On enable, the wrapper registers itself with the inner shape as its
 * editing target override. GetContainingUnityObject returns the asset itself, so callers reach a
 * Unity object rather than the plain inner shape.
 */
using System;
using UnityEngine;

// Implemented by the scriptable objects
// Serves as an interface so that components attached to the GameObject can act on the ScriptableObject
public abstract class ShapeSO : ScriptableObject , IGenericShape
{
	public abstract int GetPointsCount();
	public abstract void SetPointPosition(int pointIndex, Vector3 newPointPosition);
	public abstract Vector3 GetPointPosition(int pointIndex);
	public abstract void RemovePointAt(int pointIndex);
	public abstract void InsertPoint(int AtIndex, Vector3 pointPosition);
	public abstract UnityEngine.Object GetContainingUnityObject();
	public abstract Vector3 GetPointInPolygonSpace(Vector3 pointPosition);
	public abstract void MoveEdge(int edgeIndex, float distance);
	public abstract bool closed { get; }
	public abstract float shapePlaneHeight{ get; }

	/// <summary>
	/// This does nothing at this level: the asset never takes an override, only its inner shape
	/// does.
	/// </summary>
	public void SetEditingTargetOverride(IGenericShape targetEditingOverride){}
	public ShapeCreator.SelectionInfo selectionInfo { get; set; }
	public bool renderObject { get; set; }
}

public class ShapeSOT<T> : ShapeSO, IGenericShapeWrapper where T : IGenericShape
{
	[SerializeField] private T m_shape;

	/* Wrapper inteface */
	public Type GetGenericShapeType()
	{
		return typeof(T);
	}

	public IGenericShape GetGenericShape()
	{
		return m_shape;
	}

	/// <summary>
	/// This reads the inner shape's value, but it hides the base auto-property instead of
	/// overriding it. Callers holding a ShapeSO reference therefore get the base class's separately
	/// stored value.
	/// </summary>
	public ShapeCreator.SelectionInfo selectionInfo {
		get	{
			return m_shape.selectionInfo;
		}
	}

	public override bool closed { get { return m_shape.closed; } }
	
	public override float shapePlaneHeight { get { return m_shape.shapePlaneHeight; } }

	
	private void OnEnable()
	{
		// The null-conditional call lets an asset with no shape assigned still enable. The
		// forwarding members below have no such check and throw in that case.
		m_shape?.SetEditingTargetOverride(this);
	}

	public override int GetPointsCount()
	{
		return m_shape.GetPointsCount();
	}

	public override Vector3 GetPointPosition(int pointIndex)
	{
		return m_shape.GetPointPosition(pointIndex);
	}

	public override void SetPointPosition(int pointIndex, Vector3 newPointPosition)
	{
		m_shape.SetPointPosition(pointIndex, newPointPosition);
	}
	
	public override void RemovePointAt(int pointIndex)
	{
		m_shape.RemovePointAt(pointIndex);
	}

	public override void InsertPoint(int atIndex, Vector3 pointPosition)
	{
		m_shape.InsertPoint(atIndex, pointPosition);
	}

	/// <summary>
	/// Not forwarded to the inner shape: the position is returned as given.
	/// </summary>
	public override Vector3 GetPointInPolygonSpace(Vector3 pointPosition)
	{
		return pointPosition;
	}

	public override UnityEngine.Object GetContainingUnityObject()
	{
		return this;
	}

	public override void MoveEdge(int edgeIndex, float distance)
	{
		m_shape.MoveEdge(edgeIndex, distance);
	}
}
