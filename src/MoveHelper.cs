/*
 * Static shortcuts for building movement actions: a two-point straight path, or an asynchronous
 * move action either from ready path data or from the mover's current position to a target point.
 */
using System.Collections.Generic;
using DrateLix.Game.Actions;
using Pathfinding;
using DrateLix;
using UnityEngine;

public static class MoveHelper
{
	/// <summary>
	/// The path holds only the start and end, both as regular nodes.
	/// </summary>
	public static List<NodeInfo> GetStraightPath(Vector3 fromPosition, Vector3 toPosition)
	{
		return new List<NodeInfo>
		{
			NodeInfo.Create(fromPosition, PathNode.Type.Regular),
			NodeInfo.Create(toPosition, PathNode.Type.Regular)
		};
	}

	public static ActionMoveAsync GoToPointAction(IMover mover, Route route, ActionMoveAsync.ActionMoveAsyncEntity actionMoveEntity)
	{
		return ActionMoveAsync.Create(mover, route, actionMoveEntity);
	}


	public static ActionMoveAsync GoToPointAction(IMover mover, Route route, Vector3 targetPoint, PathNode.Mask mask, bool needFullPath = true)
	{
		// Path data starts at the mover's position when this is called, not when the action runs.
		var entity = PathInfo.Create(mover.GetTransform().position, targetPoint, needFullPath, mask);
		return ActionMoveAsync.Create(mover, route, entity);
	}
}
