using System;
using System.Linq;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	public class TerminalBuilderToolPolygon : TerminalBuilderTool
	{	
		public TerminalBuilderToolPolygon(TerminalBuilder builder) : base(builder)
		{
		}

		protected override ErrorResult CanBuildInternalCheck()
		{
			return base.CanBuildInternalCheck();
		}

		protected override void ShowStencil(Vector3 position)
		{
			m_stencil = new TerminalBuilderStencilPolygon(m_builder, m_builder.stencilContentProvider.Random(), position);
			m_stencil.Init();
		}
		
		/// <summary>
		/// The moving end must stay 5 units from every earlier wall, and the last wall 5 units from
		/// every earlier corner. The only exception is the first wall or corner when the distance
		/// is under 0.01, which is how the outline closes.
		/// </summary>
		protected override ErrorResult CheckDistances()
		{
			var polyEndPosition = m_stencil.room.corners.Last().position;

			// The last wall is left out because it ends at the moving corner itself.
			for (var i = 0; i < m_stencil.room.walls.Count - 1; i++)
			{
				var dist = Vector3.Distance(m_stencil.room.walls[i].lineData.targetLine.GetClosestPointToPoint(polyEndPosition), polyEndPosition);
				// check for the very beginning of the poly
				// because when we try to add additional corners to complicated wall - we will face with default restricted condition check
				// that prevents us to build any walls that are too close to already existing
				if (dist < 5f)
				{
					// final corner of poly should be completely equal to the first one
					// if we try to finish current poly we must at least 
					if (Math.Abs(dist) < 0.01f && i == 0)
					{
						continue;
					}
					return new ErrorResult(true, BuilderErrors.WallTooCloseToCornerError);
				}
			}

			// The two newest corners are left out because they are the ends of the newest wall.
			for (var i = 0; i < m_stencil.room.corners.Count - 2; i++)
			{
				var corner = m_stencil.room.corners[i];
				var line = m_stencil.room.walls.Last().lineData.targetLine;
				var dist = Vector3.Distance(line.GetClosestPointToPoint(corner.position), corner.position);
				if (dist < 5f)
				{
					// final corner of poly should be completely equal to the first one
					// if we try to finish current poly we must at least 
					if (Math.Abs(dist) < 0.01f && i == 0)
					{
						continue;
					}
					return new ErrorResult(true, BuilderErrors.WallTooCloseToCornerError);
				}
			}
			return base.CheckDistances();
		}
		
		public override bool useGridSnapping => true;
	}
}
