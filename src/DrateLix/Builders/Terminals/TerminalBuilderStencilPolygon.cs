using System.Linq;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	/// <summary>
	/// Polygon stencil: the last corner follows the cursor, and the outline is closed once that
	/// corner lands exactly on the first one.
	/// </summary>
	public class TerminalBuilderStencilPolygon : TerminalBuilderStencil
	{
		public TerminalBuilderStencilPolygon(TerminalBuilder builder, TerminalContent terminalContent, Vector3 position) : base(builder, terminalContent, position)
		{
		}

		public override void Init()
		{
			base.Init();
			DependencyResolver.Get<CursorManager>(true).ActivateCursor(Global.TerminalPolygonToolCursorIndex);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			DependencyResolver.Get<CursorManager>(true).ActivateDefaultCursor();
		}

		public override BuildResult CanBuild()
		{
			// if currently building profile - return result, because we should allow to add more corners
			if (HasNextPhase())
			{
				return base.CanBuild();
			}
			// remove last corner
			// because when we define polygon - we have to create at least one additional corner at the  very beginning 
			// but this action leads to cover the first wall by the last one
			// [a]--[b]--[c] <= add one more point
			// to
			// [a1][a2]--[b]--??[c]?? remove since it's equal to the first corner
			var roomEntity = new Room.RoomEntity
			{
				floor = room.entity.floor,
				corners = new System.Collections.Generic.List<Structures.SerializableVector2>(room.entity.corners)
			};
			roomEntity.corners.RemoveAt(roomEntity.corners.Count - 1);
			return m_builder.CanBuild(room.terminal.content.typeId, roomEntity, true);
		}

		public override void MoveEnd(Vector3 position)
		{
			// The first corner is tried before general snapping, so the end can sit exactly on it
			// and HasNextPhase sees the outline as closed.
			var snapResult = room.corners.First().TryToSnap(null, position, false, false);
			var snapResultInfo = snapResult.isSnapped ? new SnappingInfo(snapResult, position, 0f) : m_builder.SnapToNearest(null, position);
			room.corners.Last().position = snapResultInfo.position;
		}

		public override bool HasNextPhase()
		{
			// This is an exact equality test. It holds only because MoveEnd copies the first
			// corner's snapped position into the last corner.
			return room.corners.First().position != room.corners.Last().position;
		}

		public override void NextPhase()
		{
			AddCorner(room.corners.Last().position);
		}

		public override void NewRoom(Vector3 position)
		{
			base.NewRoom(position);
			// Two corners at one point give a fixed start and a moving end, joined by one wall.
			AddCorner(position);
			AddCorner(position);
		}

		public override void Reset()
		{
			base.Reset();

			var count = room.corners.Count;
			// RemoveLastCorner stops at two corners, so this leaves the start and the moving end
			// rather than emptying the room.
			for (var i = 0; i < count - 1; i++)
			{
				RemoveLastCorner();
			}
		}
	}
}
