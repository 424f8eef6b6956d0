/*
 * Tracks which rooms lie on each side of one wall. A room is stored under (from, to, side) keys in
 * both travel directions, so being on the right going corner1 to corner2 also means being on the
 * left going back. The direction comes from the room's corner order via IsSameDirection, the entry
 * count gives wallType, and Remove deletes the same key pair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	public class WallHelper
	{
		private IWall wall;

		public List<Room> rooms => m_rooms;
        private List<Room> m_rooms = new List<Room>();

		/// <summary>
		/// Each registered room adds two keys, so 2 entries means one side has a room (Outer) and 4
		/// means both do (Inner); any other count is Unknown.
		/// </summary>
		public WallType wallType
		{
			get
			{
				switch (m_roomByDirection.Count)
				{
					case 2:
						return WallType.Outer;
					case 4:
						return WallType.Inner;
					default:
						return WallType.Unknown;
				}
			}
		}
		private Dictionary<(Corner, Corner, Side), Room> m_roomByDirection = new Dictionary<(Corner, Corner, Side), Room>();

		public WallHelper(IWall wall)
		{
			this.wall = wall;
		}

		/// <summary>
		/// Only updates the rooms list; SetRoom must also be called for the room to count in
		/// wallType, HasRoom or GetSide.
		/// </summary>
		public void Add(Room room)
		{
			m_rooms.Add(room);
		}

		public void Remove(Room room)
		{
			m_rooms.Remove(room);

			GetCorners(room, out var corner1, out var corner2);

			// The Right key in the room's own direction shows which pair SetRoom wrote; that key
			// must exist, or the dictionary indexer throws.
			if (m_roomByDirection[(corner1, corner2, Side.Right)] == room)
			{
				m_roomByDirection.Remove((corner1, corner2, Side.Right));
				m_roomByDirection.Remove((corner2, corner1, Side.Left));
			}
			else
			{
				m_roomByDirection.Remove((corner1, corner2, Side.Left));
				m_roomByDirection.Remove((corner2, corner1, Side.Right));
			}
		}

		private void SetRoom(Room room, Corner corner1, Corner corner2)
		{
			m_roomByDirection[(corner1, corner2, Side.Right)] = room;
			m_roomByDirection[(corner2, corner1, Side.Left)] = room;
		}

		private void GetCorners(Room room, out Corner corner1, out Corner corner2)
		{
			if (IsSameDirection(room, wall.corner1, wall.corner2))
			{
				corner1 = wall.corner1;
				corner2 = wall.corner2;
			}
			else
			{
				corner1 = wall.corner2;
				corner2 = wall.corner1;
			}
		}

		/// <summary>
		/// True when corner2 follows corner1 in the room's corner list, counting last-to-first as
		/// following. For corners A, B, C, D: (B, C) and (D, A) give true, (A, D) gives false, and
		/// a two-corner room always gives true.
		/// </summary>
		public static bool IsSameDirection(Room room, Corner corner1, Corner corner2)
		{
			if (room.corners.Count == 2)
			{
				return true;
			}

			var p0 = room.corners.IndexOf(corner1);
			var p1 = room.corners.IndexOf(corner2);

			if (p0 == 0 && p1 == room.corners.Count - 1)
			{
				return false;
			}

			if (p0 == room.corners.Count - 1 && p1 == 0)
			{
				return true;
			}

			return p0 < p1;
		}

		public void SetRoom(Room room)
		{
			GetCorners(room, out var corner1, out var corner2);
			SetRoom(room, corner1, corner2);
		}

		public bool HasRoom(Corner corner1, Corner corner2, Side direction)
		{
			return m_roomByDirection.ContainsKey((corner1, corner2, direction));
		}

		public Room GetRoom(Corner corner1, Corner corner2, Side direction)
		{
			// Throws if no room is registered under that key; check with HasRoom first.
			return m_roomByDirection[(corner1, corner2, direction)];
		}

		public Side GetSide(Corner corner1, Corner corner2, Room room)
		{
			if (m_roomByDirection.TryGetValue((corner1, corner2, Side.Left), out var sideRoom) && sideRoom == room)
			{
				return Side.Left;
			}
			if (m_roomByDirection.TryGetValue((corner1, corner2, Side.Right), out var sideRoom2) && sideRoom2 == room)
			{
				return Side.Right;
			}

			// Left is checked before Right; Unknown means the room is on neither side for this
			// direction.
			return Side.Unknown;
		}
	}
}
