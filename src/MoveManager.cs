/*
 * Keeps a list of movers and pushes any mover out of a newly added obstacle shape. Positions are
 * compared in 2D and written back through the geometry utilities.
 */
using System.Collections.Generic;
using Geometry;
using Pathfinding;
using DrateLix;
using Settings;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.AI;



public class MoveManager
{
	List<IMover> m_movers = new List<IMover>();

	public void AddMover(IMover mover)
	{
		m_movers.Add(mover);
	}

	public void RemoveMover(IMover mover)
	{
		m_movers.Remove(mover);
	}

	/// <summary>
	/// Only movers whose position lies inside the polygon are moved; ones on or outside it are left
	/// as they are.
	/// </summary>
	public void AddObstacle(Shape shape)
	{
		foreach (var mover in m_movers)
		{
			Vector2 position = Geometry.Utils.v2Fromv3(mover.GetTransform().position);
			if (shape.ContainsPoint(position, PositionInPolygon.inPolygon))
			{
				var toProject = FindNearestPositionOutsideShape(shape, position);
				// The 2D point is turned back into a 3D position with 0 as the extra coordinate.
				mover.GetTransform().position = Geometry.Utils.v3Fromv2(toProject, 0f);
			}
		}
	}

	private Vector2 FindNearestPositionOutsideShape(Shape shape, Vector2 position)
	{
		// The closest point on the polygon outline is used.
		Geometry.Utils.GetClosestPointOnPolygon(shape.mutablePoints, position, out var result);
		return result;
	}
}
