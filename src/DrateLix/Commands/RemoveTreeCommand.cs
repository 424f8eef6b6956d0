/*
 * Clears terrain elements inside the area spanned by two stored corner points.
 */
using System;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Serialization;

namespace DrateLix.Commands
{
	[Serializable]
	public class RemoveTreeCommand : ICommand
	{
		private SerializableVector2 m_start;
		private SerializableVector2 m_finish;

		public RemoveTreeCommand(SerializableVector2 start, SerializableVector2 finish)
		{
			m_start = start;
			m_finish = finish;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			// The tree removing tool rebuilds the polygon from the two points, so a replay covers
			// the same area.
			var polygonPoints = TreeRemovingTool.UpdatePolygon(m_start, m_finish);
			var shape = new Shape(polygonPoints);
			var terrainManager = DependencyResolver.Get<TerrainManager>();
			terrainManager.DestroyElementInPolygon(shape);
		}

		/// <summary>
		/// Only positions are stored, so there is no entity id to remap.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
			
		}
	}
}
