/*
 * Gathers the IShapedObject components of the serialized GameObjects once, in InitForUsage. For a
 * given layer, GetShapes then lazily yields one shape enumerator per collected object.
 * InitForUsage must run before GetShapes is enumerated, because the list is created there.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Geometry;

public class ShapesController : MonoBehaviour
{
	[SerializeField]
	List<GameObject> m_gameObjects = new List<GameObject>();

	public List<GameObject> gameObjects { get { return m_gameObjects; } }

	List<IShapedObject> m_shapedObjects;

	private bool m_inited;
	public void InitForUsage()
	{
		if (m_inited)
		{
			return;
		}

		m_shapedObjects = new List<IShapedObject>();

		foreach(var go in m_gameObjects)
		{
			var s = go.GetComponents<IShapedObject>();
			if (s != null)
			{
				m_shapedObjects.AddRange(s);
			}
		}
		m_inited = true;
	}

	public IEnumerator<IEnumerator<Shape>> GetShapes(ShapeLayer shapeLayer, bool async = false)
	{
		foreach(var shape in m_shapedObjects)
		{
			yield return shape.GetShapesEnumerator(shapeLayer, async);
		}
	}
}
