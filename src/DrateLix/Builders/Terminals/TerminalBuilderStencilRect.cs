/*
 * Draws a rectangular stencil in two phases. While the direction is being chosen, corner 0 stays
 * at the start and corner 1 follows the snapped cursor. The next phase adds two corners at corner
 * 1's position and closes the loop from the last corner back to corner 0. It also freezes a
 * rotation, and from then on the cursor sets the opposite corner while the two side corners are
 * placed along the rotated axes. Going back to the first phase undoes all of this.
 */
using System;
using System.Linq;
using DrateLix.Utilities;

namespace DrateLix.Builders.Terminals
{
	using UnityEngine;

	public class TerminalBuilderStencilRect : TerminalBuilderStencil
	{
		public enum State
		{
			Unknown,
			ChoseDirection,
			DrawRectangle
		}

		private Quaternion m_rotation;

		/// <summary>
		/// Set here and not through SetState, so at construction no corners are removed and no
		/// cursor is changed.
		/// </summary>
		private State m_state = State.ChoseDirection;

		public TerminalBuilderStencilRect(TerminalBuilder builder, TerminalContent terminalContent, Vector3 position) : base(builder, terminalContent, position)
		{
		}

		/// <summary>
		/// ChoseDirection removes the closing connection first and then pops twice, which takes
		/// four corners back to two. DrawRectangle reads the rotation after adding corners, while
		/// corner 2 still sits on corner 1's position, so the angle comes from the start to the
		/// chosen direction point.
		/// </summary>
		private void SetState(State state)
		{
			m_state = state;
			switch (state)
			{
				case State.Unknown:
					DependencyResolver.Get<CursorManager>(true).ActivateDefaultCursor();
					break;
				case State.ChoseDirection:
					room.terminal.RemoveConnection(room, room.corners.First(), room.corners.Last());
					RemoveLastCorner();
					RemoveLastCorner();
					DependencyResolver.Get<CursorManager>(true).ActivateCursor(Global.TerminalRectToolCursorIndex1);
					break;
				case State.DrawRectangle:
					var p = room.corners.Last().position;
					AddCorner(p);
					AddCorner(p);
					room.terminal.AddConnection(room, room.corners.First(), room.corners.Last());
					m_rotation = Quaternion.Euler(0, MathHelper.GetAngle(GetStartCorner().transform.localPosition, GetEndCorner().transform.localPosition), 0);
					DependencyResolver.Get<CursorManager>(true).ActivateCursor(Global.TerminalRectToolCursorIndex2);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(state), state, null);
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			SetState(State.Unknown);
		}

		/// <summary>
		/// Corner 0 is never snapped here, and the other corners move only when the snap actually
		/// hits something; otherwise they keep their computed rectangle positions.
		/// </summary>
		public override void MoveEnd(Vector3 position)
		{
			if (m_state == State.DrawRectangle)
			{
				UpdatePositions(position);

				for (var i = 1; i < room.corners.Count; i++)
				{
					var corner = room.corners[i];

					var snapInfo = m_builder.SnapToNearest(corner.data, corner.position);
					Snap(corner, snapInfo);
				}
			}
			else
			{
				room.corners[1].position = m_builder.SnapToNearest(null, position).position;
			}
		}

		private void Snap(Corner corner, SnappingInfo snappingInfo)
		{
			if (snappingInfo.isSnapped)
			{
				corner.position = snappingInfo.position;
			}
		}

		/// <summary>
		/// With an identity rotation, a start at (0,0,0) and the cursor at (10,0,6), corner 1
		/// becomes (10,0,0), corner 2 becomes (10,0,6) and corner 3 becomes (0,0,6). With another
		/// rotation, the cursor offset is split along the rotated axes in the same way.
		/// </summary>
		private void UpdatePositions(Vector3 position)
		{
			var inverseRotation = Quaternion.Inverse(m_rotation);
			var calculatedVector = m_rotation * (position - room.corners[0].position);

			var pos = new Vector3(room.corners[0].position.x, 0, room.corners[0].position.z);

			room.corners[1].position = inverseRotation * new Vector3(calculatedVector.x, position.y, 0) + pos;
			room.corners[2].position = position;
			room.corners[3].position =  inverseRotation * new Vector3(0, position.y, calculatedVector.z) + pos;
		}

		private Corner GetStartCorner()
		{
			return room.corners[0];
		}

		private Corner GetEndCorner()
		{
			return room.corners[2];
		}

		public override bool HasNextPhase()
		{
			return m_state == State.ChoseDirection;
		}

		public override void NextPhase()
		{
			SetState(State.DrawRectangle);
		}

		public override void NewRoom(Vector3 position)
		{
			base.NewRoom(position);
			AddCorner(position);
			AddCorner(position);
		}

		/// <summary>
		/// Returning true keeps the tool running after a right click; false lets CheckInput finish
		/// the tool.
		/// </summary>
		public override bool TryPopCorner()
		{
			if (m_state == State.DrawRectangle)
			{
				SetState(State.ChoseDirection);
				return true;
			}

			return false;
		}

		public override void Reset()
		{
			base.Reset();

			if (m_state == State.DrawRectangle)
			{
				SetState(State.ChoseDirection);
			}
		}
	}
}
