/*
 * Models the room preview that a terminal drawing tool moves and reshapes before anything is
 * built. The constructor subscribes to floor changes, creates a fresh stencil room through NewRoom
 * and snaps every corner onto the start point, so the preview begins as a single point. Subclasses
 * decide how the end follows the cursor and when drawing moves to its next phase. Corners are kept
 * as a chain of connections, so the last corner is always the one that is moved or removed.
 * SetState recolours all corners and walls, and CanBuild hands the room entity to the builder.
 */
using System;
using System.Linq;
using ExtensionMethods;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	public abstract class TerminalBuilderStencil : Object
	{
		public ConstructionStencilState state;
		protected TerminalBuilder m_builder;
		protected TerminalContent m_terminalContent;

		public Room room;
		public abstract void MoveEnd(Vector3 position);
		public abstract bool HasNextPhase();
		public abstract void NextPhase();

		public float area => room.area;

		private Color m_colorAvailable = new Color(0.4f, 1f, 0.24f); //Green
		private Color m_colorUnavailable = new Color(1f, 0.16f, 0.22f); //Red
		private Color m_colorContinue = new Color(0f, 0.67f, 1f); //Blue

		/// <summary>
		/// NewRoom is virtual, so a subclass override runs here, inside the base constructor; its
		/// extra corners already exist when MoveStencil moves them all onto the start point.
		/// </summary>
		protected TerminalBuilderStencil(TerminalBuilder builder, TerminalContent terminalContent, Vector3 position)
		{
			m_builder = builder;
			m_terminalContent = terminalContent;

			TerminalBuilderSetup.ActiveFloorHasChangedEvent += FloorHasChangedEvent;
			NewRoom(position);
			MoveStencil(position);
		}

		public virtual void Init()
		{
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			room.terminal.builder.DestroyTerminal(room.terminal);
			TerminalBuilderSetup.ActiveFloorHasChangedEvent -= FloorHasChangedEvent;
		}

		/// <summary>
		/// Keeps the preview room on whichever floor is currently active.
		/// </summary>
		private void FloorHasChangedEvent(int floor)
		{
			room.floor = floor;
		}

		public virtual void Reset()
		{
		}

		public virtual void SetColor(Color color)
		{
			foreach (var corner in room.corners)
			{
				corner.SetColor(color);
			}

			foreach (var wall in room.walls)
			{
				wall.SetColor(color);
			}
		}

		public virtual BuildResult CanBuild()
		{
			return m_builder.CanBuild(room.terminal.content.typeId, room.entity);
		}

		/// <summary>
		/// Two checks run: the cursor must be inside the world, and the first corner must not snap
		/// onto a wall that already has holes. A snap to a corner, or no snap at all, passes.
		/// </summary>
		public virtual ErrorResult IsStartPositionValid(InputManager.WorldInput worldInput)
		{
			if (worldInput.isOutsideTheWorld)
			{
				return new ErrorResult(true, BuilderErrors.OutsideTheWorldBuildingError);
			}

			var snapResult = m_builder.SnapToNearest(null, room.corners.First().position);
			var wall = snapResult.snappedObject as IWall;
			if (wall != null)
			{
				if (wall.holesAmount > 0)
				{
					return new ErrorResult(true, BuilderErrors.CannotBeStartedOnAWallWithAnObjectOnIt);
				}
			}
			return ErrorResult.NoError;
		}

		/// <summary>
		/// Any state outside the four handled values throws, so a new enum value needs its own
		/// colour here.
		/// </summary>
		public void SetState(ConstructionStencilState state)
		{
			this.state = state;
			switch (state)
			{
				case ConstructionStencilState.Available:
					SetColor(m_colorAvailable);
					break;
				case ConstructionStencilState.Unavailable:
					SetColor(m_colorUnavailable);
					break;
				case ConstructionStencilState.Neutral:
					SetColor(Color.white);
					break;
				case ConstructionStencilState.Continue:
					SetColor(m_colorContinue);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(state), state, null);
			}
		}

		/// <summary>
		/// Snaps once and moves every corner to that one point, which keeps the whole stencil
		/// collapsed while drawing has not started.
		/// </summary>
		public virtual void MoveStencil(Vector3 position)
		{
			var snapResult = m_builder.SnapToNearest(null, position);
			for (var i = 0; i < room.corners.Count; i++)
			{
				room.corners[i].position = snapResult.position;
			}
		}

		/// <summary>
		/// The room is null on the first call, so the first stencil has no previous terminal to
		/// destroy. The floor is picked at random and is null when the content has no floors.
		/// </summary>
		public virtual void NewRoom(Vector3 position)
		{
			room?.terminal.Destroy(true);
			var terminal = m_builder.CreateTerminal(m_terminalContent, m_builder.stencilContentProvider);
			var content = new ComponentModel.GameObject("StencilRoom", terminal.transform);
			room = content.AddComponent(new Room(terminal, TerminalBuilderSetup.floor,
				m_terminalContent.internalSideMaterials.Random(), m_terminalContent.floors.Count > 0 ? m_terminalContent.floors.Random() : null));
			terminal.Add(room);
		}

		/// <summary>
		/// Each new corner is connected to the one before it. The first corner gets no connection,
		/// so n corners give n-1 walls until something closes the loop.
		/// </summary>
		protected Corner AddCorner(Vector3 position)
		{
			var corner = room.terminal.AddCorner(position);
			room.Add(corner);

			if (room.corners.Count > 1)
			{
				room.terminal.AddConnection(room, room.corners[room.corners.Count - 2], corner);
			}
			UpdateRenderQueue();
			return corner;
		}

		private void UpdateRenderQueue()
		{
			foreach (var wall in room.walls)
			{
			}
		}

		/// <summary>
		/// Removes nothing while only two corners remain, so a stencil keeps at least two corners,
		/// and the false result tells the caller there was nothing to pop.
		/// </summary>
		protected virtual bool RemoveLastCorner()
		{
			if (room.corners.Count > 2)
			{
				var corner = room.corners[room.corners.Count - 1];
				var corner1 = room.corners[room.corners.Count - 2];
				if (room.corners.Count > 1)
				{
					room.terminal.RemoveConnection(room, corner1, corner);
				}
				room.Remove(corner);
				room.terminal.RemoveAndDestroyCorner(corner);
				corner.Destroy(true);
				return true;
			}

			return false;
		}

		public virtual bool TryPopCorner()
		{
			return RemoveLastCorner();
		}
	}
}
